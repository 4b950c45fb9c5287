/*
 * Lays out the firm info panel through one row height: 0 hides it, 85 shows it collapsed, 330
 * expanded and 380 expanded with the email and phone panel. The height setter chooses the arrow
 * image and the main column width. CloseGoSettingBtnVis moves the height between 330 and 380 while
 * toggling the other buttons, so the public methods work mostly by setting these two properties.
 * The business unit list is queried anew on each read, and UpdateListOfShopInfo makes the view
 * read it again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.MainHelpers;

namespace VELVARIA.ViewModels.Common
{
    public class FirmInfoPanelViewModel : ViewModelBase
    {
        private IBusinessUnitEngine buEngine { get; }

        private bool showHideInfoButtonVis = true;
        private bool gOSettingsBtnVis = true;
        private bool closeGoSettingBtnVis;
        private bool emailAndPhoneNumberPanelVis;
        private bool editMode;
        private bool acceptDeclineBtnVis;

        private ImageSource showHideInfoButtonImage = WPFHelper.GetImage("rozgornuti_svg");
        private GridLength infoPanelRowHeigth = new GridLength(85);
        private GridLength mainInfoColWidth = new GridLength(0);
        private bool editBtnVisible = true;

        /// <summary>
        /// Set to false when the user has no firms; IsEmptyGO and GOSettingsBtnVis both depend on
        /// it, and its setter re-announces them.
        /// </summary>
        private bool isntEmptyGO = true;

        public FirmInfoPanelViewModel()
        {
            buEngine = ServiceLocator.Get<IBusinessUnitEngine>();
            EditCommand = new RelayCommand(Edit);
        }


        public IEnumerable<BusinessUnit> ListOfShopInfo
        {
            // Runs a new query with the current user and the register's firm on every read.
            get => GetBusinessUnits(MainHelper.Instance.UserID, LANLARELApi.CurrentRegister.FirmId);
        }


        private List<BusinessUnit> GetBusinessUnits(string userID, long firmID) {
            // When either the selected firm's EDRPOU or the register's firm id equals this fixed
            // value, only two fixed business unit ids of that firm are returned.
            if (MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU == "34554363"
                || LANLARELApi.CurrentRegister.FirmId == 34554363)
            {
                // спеціально для окремої фірми
                return buEngine.GetBusinessUnitsByUserID(userID)
                    .Where(b => b.FirmID == firmID && (b.ID == 333418 || b.ID == 333422)).ToList();
            }

            return buEngine.GetBusinessUnitsByUserID(userID).Where(b => b.FirmID == firmID).ToList();
        }
        
        
        public GridLength InfoPanelRowHeigth
        {
            get => infoPanelRowHeigth;
            set
            {
                SetField(ref infoPanelRowHeigth, value, "InfoPanelRowHeigth");
                // The field is stored before these checks, so the image and the column width
                // follow the new height; only 330 gets the other arrow image.
                if (infoPanelRowHeigth == new GridLength(330))
                {
                    //статус меню - відкрито - меню йде вгору
                    ShowHideInfoButtonImage = WPFHelper.GetImage("zgornuti_svg");
                }
                else
                {
                    //статус меню - закрито - меню йде вниз
                    ShowHideInfoButtonImage = WPFHelper.GetImage("rozgornuti_svg");
                }

                if (infoPanelRowHeigth == new GridLength(0) || infoPanelRowHeigth == new GridLength(85))
                {
                    //зкриття меню, anchor меню не робимо
                    if (infoPanelRowHeigth == new GridLength(0))
                    {
                        CloseGoSettingBtnVis = false;
                    }

                    MainInfoColWidth = new GridLength(0);
                }
                else
                {
                    MainInfoColWidth = new GridLength(1, GridUnitType.Star);
                }
            }
        }

        public bool IsntEmptyGo
        {
            get => isntEmptyGO;
            set
            {
                SetField(ref isntEmptyGO, value, "IsntEmptyGo");
                OnPropertyChanged("IsEmptyGO");
                OnPropertyChanged("GOSettingsBtnVis");
            }
        }

        public bool IsEmptyGO => !IsntEmptyGo;

        public GridLength MainInfoColWidth
        {
            get => mainInfoColWidth;
            set => SetField(ref mainInfoColWidth, value, "MainInfoColWidth");
        }


        public ImageSource ShowHideInfoButtonImage
        {
            get => showHideInfoButtonImage;
            set => SetField(ref showHideInfoButtonImage, value, "ShowHideInfoButtonImage");
        }

        public ICommand EditCommand { get; }

        private void Edit()
        {
            EditMode = true;
            AcceptDeclineBtnVis = true;
            EditBtnVisible = false;
        }

        public bool AcceptDeclineBtnVis
        {
            get => acceptDeclineBtnVis;
            set => SetField(ref acceptDeclineBtnVis, value, "AcceptDeclineBtnVis");
        }

        public bool EditMode
        {
            // The getter returns the inverse of the stored flag: after Edit sets it true, bindings
            // read false.
            get => !editMode;
            set { SetField(ref editMode, value, "EditMode"); }
        }

        public bool EditBtnVisible
        {
            // Shown only while the email and phone panel is visible; that panel's setter
            // re-announces this property.
            get => editBtnVisible && EmailAndPhoneNumberPanelVis;
            set => SetField(ref editBtnVisible, value, "EditBtnVisible");
        }

        public bool ShowHideInfoButtonVis
        {
            get { return showHideInfoButtonVis; }
            set { SetField(ref showHideInfoButtonVis, value, "ShowHideInfoButtonVis"); }
        }


        public bool EmailAndPhoneNumberPanelVis
        {
            get { return emailAndPhoneNumberPanelVis; }
            set
            {
                SetField(ref emailAndPhoneNumberPanelVis, value, "EmailAndPhoneNumberPanelVis");
                OnPropertyChanged("EditBtnVisible");
            }
        }

        public bool CloseGoSettingBtnVis
        {
            get { return closeGoSettingBtnVis; }
            set
            {
                // Example: true at height 85 hides the settings and show/hide buttons, shows the
                // email and phone panel and sets height 380. False at 380 sets 330. A hidden panel
                // keeps height 0.
                GOSettingsBtnVis = !value;
                ShowHideInfoButtonVis = !value;
                EmailAndPhoneNumberPanelVis = value;
                if (InfoPanelRowHeigth != new GridLength(0))
                    InfoPanelRowHeigth = value ? new GridLength(380) : new GridLength(330);

                SetField(ref closeGoSettingBtnVis, value, "CloseGoSettingBtnVis");
            }
        }

        public bool GOSettingsBtnVis
        {
            // Also hidden whenever the user has no firms.
            get { return gOSettingsBtnVis && !IsEmptyGO; }
            set { SetField(ref gOSettingsBtnVis, value, "GOSettingsBtnVis"); }
        }


        /// <summary>
        /// A visible panel drops back to 330 and leaves the email and phone mode.
        /// </summary>
        public void ResetPanel() => CloseGoSettingBtnVis = false;


        public void ShowPanel(bool firmSet = false)
        {
            // Example with firmSet false at 380: the height goes to 85, then CloseGoSettingBtnVis
            // false raises it to 330, and the check below returns it to 85. With firmSet true, a
            // panel at 330 or 380 keeps its height and only a hidden one opens at 85.
            if (InfoPanelRowHeigth.Value == 0 || (!firmSet && InfoPanelRowHeigth.Value == 380))
                InfoPanelRowHeigth = new GridLength(85);

            if (!firmSet)
            {
                CloseGoSettingBtnVis = false;
                if (InfoPanelRowHeigth.Value == 330)
                    InfoPanelRowHeigth = new GridLength(85);
                AcceptDeclineBtnVis = false;
            }
        }

        public void HidePanel()
        {
            // The height is set to 0 first, so the following call does not resize the panel.
            InfoPanelRowHeigth = new GridLength(0);
            CloseGoSettingBtnVis = false;
        }

        public void UpdateListOfShopInfo() => OnPropertyChanged("ListOfShopInfo");
    }
}
