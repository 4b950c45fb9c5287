/*
 * Offline-limits settings control that attaches its filter's event in the constructor and forwards
 * each selection to LimitsOfflineViewModel.FilterChangedCommand. The view model comes from the
 * DataContext assigned from outside, so filter changes are ignored until a LimitsOfflineViewModel
 * is set. A preview mouse-wheel handler scrolls the outer ScrollViewer by the wheel delta and
 * marks the event handled.
 */
using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.Helpers.CustomControls;
using VELVARIA.MainHelpers;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using WpfAnimatedGif;
using VELVARIA.ViewModels.Settings;

namespace VELVARIA.UC.Settings
{
    /// <summary>
    /// Interaction logic for UCLimitsOffline.xaml
    /// </summary>
    public partial class UCLimitsOffline : UserControl
    {
        public UCLimitsOffline()
        {
            InitializeComponent();
            // the filter reports its picks through a plain event, hooked here
            FilterGo.OnFilterPropetyChanged += FilterGo_OnFilterPropetyChanged;            
        }

        #region Фільтр
        /// <summary>
        /// The type check makes the handler a no-op for a null or foreign DataContext, and ?. skips
        /// an unset command.
        /// </summary>
        private void FilterGo_OnFilterPropetyChanged(object arg1, List<string> listOfIndexesFullLcFc)
        {
            if (DataContext is LimitsOfflineViewModel viewModel)
                viewModel.FilterChangedCommand?.Execute(listOfIndexesFullLcFc);
        }
        #endregion

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // Subtracting Delta maps a wheel-up (positive) to a smaller offset; for example, 0
            // with Delta -120 gives 120, scrolling down.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            // Handling the tunnelling event keeps nested controls from scrolling themselves.
            e.Handled = true;
        }
    }
}
