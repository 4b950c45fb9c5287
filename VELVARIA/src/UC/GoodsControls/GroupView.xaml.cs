/*
 * Pairs a WPF user control, whose code-behind only loads its XAML, with a view model for one goods
 * group. The view model raises IsSelectedChanged only on a real change of selection, and treats a
 * group as a system group only when GroupObj is set and has FirmID 0.
 */
using VELVARIA.Core.Models;
using VELVARIA.ViewModels;
using VELVARIA.Views;
using System;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.GoodsControls
{
    /// <summary>
    /// Interaction logic for GroupView.xaml
    /// </summary>
    public partial class GroupView : UserControl
    {
        public GroupView()
        {
            InitializeComponent();
        }
    }

    public class GroupViewModel : ViewModelBase
    {
        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                // SetField returns true only when the stored value changed, so setting the same
                // value again raises no event.
                if (SetField(ref isSelected, value))
                {
                    IsSelectedChanged?.Invoke(value);
                }
            }
        }

        public bool IsNotSystemGroup
        {
            get
            {
                // A null GroupObj or FirmID 5 gives true; FirmID 0 gives false.
                return !(GroupObj != null && GroupObj.FirmID == 0);
            }
        }
        public GoodsGroup GroupObj { get; set; }

        public event Action<bool> IsSelectedChanged;
    }
}
