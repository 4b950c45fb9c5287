/*
 * Builds the goods-group filter for an export screen. On load it reads the goods groups of the
 * current register's firm and puts an all-groups entry in front of them. It then hands that same
 * list to the filter combo and to the view model found in DataContext. Picks made in the combo
 * come back through its change event and replace SelectedGroupsFilterValues.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using static VELVARIA.Helpers.CustomControls.FilterBoxGroups;
using VELVARIA.ViewModels;
using System;
using System.Collections.Generic;
using VELVARIA.Core.Infrastructure;
using System.Windows;

namespace VELVARIA.UC
{
    /// <summary>
    /// Interaction logic for UCExportGoods.xaml
    /// </summary>
    public partial class UCExportGoods
    {
        private ExportGoodsViewModel viewModel;

        private const string AllGrp = "Всі групи";

        private List<GoodsGroup> goodsGroupDB;
        public List<FilterBoxItem> goodsGroupsLst;
        /// <summary>
        /// Starts out holding only the all-groups name, so before any pick the selection stands for
        /// every group.
        /// </summary>
        public List<string> SelectedGroupsFilterValues { get; set; } = new List<string>() { AllGrp };
        
        public UCExportGoods()
        {
            InitializeComponent();
            // the filter reports its picks through a plain event, hooked here
            cmbGoodsGroups.OnFilterPropetyChanged += CmbGoodsGroups_OnFilterPropetyChanged;
        }
        

        private void CmbGoodsGroups_OnFilterPropetyChanged(object arg1, List<string> selectedValues)
        {
            // The reported list replaces the old selection wholesale; nothing is merged into it.
            this.SelectedGroupsFilterValues = selectedValues;
        }
     

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            goodsGroupsLst = new List<FilterBoxItem>();

            var rroEngine = ServiceLocator.Get<IRroEngine>();
            var goodsGroupEngine = ServiceLocator.Get<IGoodsGroupEngine>();
            goodsGroupDB = goodsGroupEngine.GetRecords(LANLARELApi.CurrentRegister.FirmId);

            // The all-items entry goes first and starts active, and it carries Guid.Empty instead
            // of a group ID.
            goodsGroupsLst.Add(new FilterBoxItem() { Activate = true, AllItemsFilterOption = true, GUID = Guid.Empty, DisplayName = AllGrp });
            // With no group records the filter still offers the all-groups entry on its own.
            if (goodsGroupDB != null)
            {
                foreach (var item in goodsGroupDB)
                {
                    goodsGroupsLst.Add(new FilterBoxItem() { Activate = false, GUID = item.ID, DisplayName = item.Name });
                }
            }

            cmbGoodsGroups.FilterSource = goodsGroupsLst;

            viewModel = DataContext as ExportGoodsViewModel;

            // The list reaches the view model only when DataContext is an ExportGoodsViewModel;
            // otherwise only the combo gets it.
            if (viewModel != null)
            {
                viewModel.goodsGroupsLst = goodsGroupsLst;
            }
        }
    }
}
