/*
 * Hosts the settings tabs and swaps the content area whenever the selected tab changes. Each tab's
 * Tag, lower-cased, chooses which settings view model is created and placed into
 * borderWithContent. A new instance is built on every selection, so unsaved state in a tab's view
 * model does not survive switching away and back. The close button sends the main window back to
 * the shop list.
 */
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.MainHelpers;
using VELVARIA.ViewModels;
using VELVARIA.ViewModels.Settings;
using System;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.Settings
{
    /// <summary>
    /// Interaction logic for UCSettingsMainWindow.xaml
    /// </summary>
    public partial class UCSettingsMainWindow : UserControl
    {
        public UCSettingsMainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Модифікувала для того щоб при заходженні у вкладку настройки було вибрано поточну вкладку та контент
        /// </summary>  
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Null selection is skipped below, for example while the tab items are being cleared.
            var tabitem = (TabItem)(sender as TabControl).SelectedItem;
            if(tabitem != null)
            {
                // Lower-casing makes the match case-insensitive, so a Tag of "MailSettings" still
                // hits "mailsettings".
                string currentTab = tabitem.Tag.ToString().ToLower();

                switch (currentTab)
                {
                    case "users":
                        {
                            borderWithContent.Content = new ViewModels.Settings.UsersViewModel();
                            break;
                        }
                    case "autocloseshifts":
                        {
                            borderWithContent.Content = new ViewModels.Settings.AutoCloseShiftsViewModel();
                            break;
                        }
                    case "offlinelimits":
                        {
                            borderWithContent.Content = new ViewModels.Settings.LimitsOfflineViewModel();
                            break;
                        }
                    case "mailsettings":
                        {
                            borderWithContent.Content = new ViewModels.Settings.MailSettingsViewModel();
                            break;
                        }
                    case "testmodesetting":
                        {
                            borderWithContent.Content = new ViewModels.Settings.TestModeSettingsViewModel();
                            break;
                        }
                    // An unknown Tag leaves whatever content is already shown.
                    default:
                        break;
                }
            }
        }

        //Закриття вікна настроек
        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the main window's current view with the shop list obtained from
            // ServiceLocator.
            MainHelper.Instance.MainWindowViewModel.CurrentViewModel = ServiceLocator.Get<UCListOfShops>();
        }
    }
}
