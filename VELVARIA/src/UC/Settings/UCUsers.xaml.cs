/*
 * User-settings control that forwards selections from its FilterUser control to the UsersViewModel
 * in its DataContext. The constructor attaches the handler in code, so the filter must exist in
 * the markup under that name. The handler calls FilterItemChangedCommand, not FilterChangedCommand
 * as the other settings controls do.
 */
using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.Helpers.CustomControls;
using VELVARIA.MainHelpers;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using DataTable = System.Data.DataTable;
using VELVARIA.ViewModels.Settings;

namespace VELVARIA.UC.Settings
{
    /// <summary>
    /// Interaction logic for UCUsers.xaml
    /// </summary>
    public partial class UCUsers : UserControl  
    {
        #region Конструктор
        public UCUsers()
        {
            InitializeComponent();
            // the filter reports its picks through a plain event, hooked here
            FilterUser.OnFilterPropetyChanged += FilterUser_OnFilterPropetyChanged;            
        }
        #endregion        

        
        #region Фільтр
        private void FilterUser_OnFilterPropetyChanged(object arg1, List<string> listOfIndexesFullLcFc)
        {
            // Silently ignores changes when the DataContext is not a UsersViewModel or the command
            // is null.
            if (DataContext is UsersViewModel viewModel)
                viewModel.FilterItemChangedCommand?.Execute(listOfIndexesFullLcFc);
        }
        #endregion
    }
}
