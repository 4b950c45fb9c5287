/*
 * Drives a grid's column-settings toggle button. A command flips ShowSettingColumns, and each
 * assignment of that flag swaps the button image between the active and inactive icons. The column
 * list is the collection passed in, not a copy, and it is presented with AlwaysVisible columns
 * last.
 */
namespace VELVARIA.ViewModels.UtilityViewModels
{
    using VELVARIA.Helpers;
    using VELVARIA.Helpers.Commands;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using System.Windows.Media;

    public class GridColumnSettingsViewModel : ViewModelBase
    {
        private const string SETTING_ACTIVATE_IMAGE = "columnSettingctivate_svg";
        private const string SETTING_DEACTIVATE_IMAGE = "columnSetting_icon_svg";

        /// <summary>
        /// Starts with the inactive icon, matching the initial false value of ShowSettingColumns.
        /// </summary>
        private ImageSource btnImage = WPFHelper.GetImage(SETTING_DEACTIVATE_IMAGE);

        private bool showSettingColumns;
        private ObservableCollection<ColumnSettingViewModel> columns;

        public GridColumnSettingsViewModel(ObservableCollection<ColumnSettingViewModel> columns) : base()
        {
            this.columns = columns;
            ShowSettingsPopupCommand = new RelayCommand(ShowSettingsPopup);
        }

        public ImageSource BtnImage
        {
            get => btnImage;
            set => SetField(ref btnImage, value);
        }

        public bool ShowSettingColumns
        {
            get => showSettingColumns;
            set
            {
                SetField(ref showSettingColumns, value);
                // The image is picked from the new value even when SetField reports no change:
                // true selects the active icon and false the inactive one.
                BtnImage = value ? WPFHelper.GetImage(SETTING_ACTIVATE_IMAGE) : WPFHelper.GetImage(SETTING_DEACTIVATE_IMAGE);
            }
        }

        public IEnumerable<ColumnSettingViewModel> Columns
        {
            // OrderBy on a bool puts false before true and is stable, so columns with
            // AlwaysVisible false come first in their original order, followed by the rest. The
            // ordering is recomputed on every read.
            get => columns.OrderBy(c => c.AlwaysVisible);
        }

        public ICommand ShowSettingsPopupCommand { get; }

        protected void ShowSettingsPopup()
        {
            ShowSettingColumns = !ShowSettingColumns;
        }
    }
}
