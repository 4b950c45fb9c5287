/*
 * Settings screen that creates and owns its view model and supplies the main window's title
 * through an explicit IMainWindowTitle implementation. The constructor initializes the view model
 * before assigning it as DataContext, so bindings see loaded data on first evaluation. A
 * tunnelling mouse-wheel handler scrolls the outer ScrollViewer itself.
 */
using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.Helpers.CustomControls;
using VELVARIA.MainHelpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VELVARIA.ViewModels.Settings;

namespace VELVARIA.UC.Settings
{
    /// <summary>
    /// Interaction logic for UCFirmSettings.xaml
    /// </summary>
    public partial class UCFirmSettings : UserControl, IMainWindowTitle
    {
        /// <summary>
        /// Created here in the constructor and never replaced, so the bindings always target this
        /// one instance.
        /// </summary>
        FirmSettingsViewModel vm = null;
        
        /// <summary>
        /// Explicit implementation, so the title is reachable only through an IMainWindowTitle
        /// reference.
        /// </summary>
        string IMainWindowTitle.WindowTitle => "Загальні налаштування";

        public UCFirmSettings()
        {
            InitializeComponent();
            vm = new FirmSettingsViewModel();            
            // Runs before DataContext is set, so the first binding pass reads initialized values
            // rather than defaults.
            vm.Initialization();
            DataContext = vm;            
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // Delta is positive when the wheel rolls up. For example, offset 300 with Delta 120
            // becomes 180, moving the view up.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            // Marking the preview event handled stops inner controls from consuming the bubbling
            // wheel event, so the whole page scrolls instead.
            e.Handled = true;
        }
    }
}
