/*
 * Bridges a filter control in the markup to the auto-close-shifts view model. When the filter
 * reports a new selection, the handler passes the list of picked entries to the view model's
 * FilterChangedCommand. The constructor attaches no handler, so the filter event must be wired in
 * XAML for this to run.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using VELVARIA.ViewModels.Settings;

namespace VELVARIA.UC.Settings
{
    /// <summary>
    /// Interaction logic for UCAutoCloseShiftsView.xaml
    /// </summary>
    public partial class UCAutoCloseShiftsView : UserControl
    {
        public UCAutoCloseShiftsView()
        {
            InitializeComponent();                    
        }
               
        #region Фільтр
        /// <summary>
        /// Does nothing if the DataContext is another type or null. The null-conditional call also
        /// skips the step when the command is unset.
        /// </summary>
        private void FilterGo_OnFilterPropetyChanged(object arg1, List<string> listOfIndexesFullLcFc)
        {
            if (DataContext is AutoCloseShiftsViewModel viewModel)
                viewModel.FilterChangedCommand?.Execute(listOfIndexesFullLcFc);
        }
        #endregion


    }

}
