/*
 * Code-behind for a settings control that loads its XAML layout and subscribes to its own
 * DataContextChanged event. Every handler body here is empty, so clicks, checkbox changes and
 * DataContext changes have no effect from code, and the behaviour comes from the markup and its
 * bindings.
 */
using System.Windows;
using System.Windows.Controls;
using VELVARIA.MainHelpers;
using VELVARIA.Core.Models;
using VELVARIA.ViewModels;
using VELVARIA.ViewModels.Settings;

namespace VELVARIA.UC.Settings
{
    /// <summary>
    /// Interaction logic for UCBusinessUnitSettings.xaml
    /// </summary>
    public partial class UCBusinessUnitSettings : UserControl
    {
        public UCBusinessUnitSettings()
        {
            InitializeComponent();
            // The handlers below are referenced from the XAML, so their names and signatures must
            // stay unchanged.
            DataContextChanged += UCBusinessUnitSettings_DataContextChanged;
        }
        /// <summary>
        /// Attached in the constructor after InitializeComponent, so it also runs when the parent
        /// first assigns a DataContext.
        /// </summary>
        private void UCBusinessUnitSettings_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {          
        }

        private void CloseSettingsBtn_Click(object sender, RoutedEventArgs e)
        {
        }

        private void OpenSettingsBtn_Click(object sender, RoutedEventArgs e)
        {


        }

        private void CheckBoxChanged(object sender, RoutedEventArgs e)
        {
           

        }
        private void ChangeSizeGOSettings(double actualSize, bool param = false)
        {
        }
    }
}
