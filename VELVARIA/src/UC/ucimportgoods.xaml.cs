/*
 * Code-behind that maps two radio buttons onto ImportGoodsViewModel.IsDelAllBefImportType, using
 * true for the replace option and false for the add option.
 */
using VELVARIA.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC
{
    /// <summary>
    /// Логика взаимодействия для UCImportGoods.xaml
    /// </summary>
    public partial class UCImportGoods : UserControl
    {
        /// <summary>
        /// This field is captured once in UserControl_Loaded. It stays null before then, or if
        /// DataContext is not an ImportGoodsViewModel.
        /// </summary>
        private ImportGoodsViewModel vm;

        public UCImportGoods()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A Checked event raised before Loaded, such as one from an initial IsChecked value, is
        /// ignored here because vm is still null.
        /// </summary>
        private void RdReplaceGoodsImportNst_Checked(object sender, RoutedEventArgs e)
        {
            if (vm != null)
                vm.IsDelAllBefImportType = true;
        }

        private void RdAddNewGoodsImportNst_Checked(object sender, RoutedEventArgs e)
        {
            if (vm != null)
                vm.IsDelAllBefImportType = false;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            vm = this.DataContext as ImportGoodsViewModel;
        }
    }
}
