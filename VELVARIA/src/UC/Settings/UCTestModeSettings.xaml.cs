/*
 * Test-mode settings control that attaches its filter event in the constructor and relays each
 * selection list to TestModeSettingsViewModel.FilterChangedCommand. The relay works only once the
 * externally assigned DataContext is that view model type; otherwise selections are dropped.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VELVARIA.Helpers;
using VELVARIA.MainHelpers;
using VELVARIA.ViewModels.Settings;
using VELVARIA.Core;

namespace VELVARIA.UC.Settings
{
    /// <summary>
    /// Interaction logic for UCTestModeSettings.xaml
    /// </summary>
    public partial class UCTestModeSettings : UserControl
    {
        public UCTestModeSettings()
        {
            InitializeComponent();
            // the filter reports its picks through a plain event, hooked here
            FilterGo.OnFilterPropetyChanged += FilterGo_OnFilterPropetyChanged;

        }
        #region Фільтры
        /// <summary>
        /// The pattern match also binds the typed view model, and ?. skips execution when
        /// FilterChangedCommand is null.
        /// </summary>
        private void FilterGo_OnFilterPropetyChanged(object arg1, List<string> listOfIndexesFullLcFc)
        {
            if (DataContext is TestModeSettingsViewModel viewModel)
                viewModel.FilterChangedCommand?.Execute(listOfIndexesFullLcFc);

        }
        #endregion
    }
}
