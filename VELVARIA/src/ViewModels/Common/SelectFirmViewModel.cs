/*
 * Holds the firm chosen for the current user and register. LoadFirms fills the list and picks the
 * register's firm, or builds one from the first login certificate when the user has no firms.
 * FirmChanged stores a new choice in the user's parameters and on the register. Each selection
 * snapshots the phone, email and site; CloseChanges restores them to discard edits, and
 * AcceptChanges saves and re-snapshots first. The logo view model is rebuilt whenever the firm
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;

namespace VELVARIA.ViewModels.Common
{
    public class SelectFirmViewModel : ViewModelBase
    {
        IFirmEngine firmEngine;

        string currentFirmName;
        bool canUserSelectFirm;
        bool firmListPopupIsOpen;
        List<Firm> firmList;
        string userID;

        FirmLogoViewModel logoViewModel;
        Firm selectedFirm;

        public bool IsLoaded;
        /// <summary>
        /// Snapshot of the editable contact fields, retaken on each change of SelectedFirm and
        /// after a save.
        /// </summary>
        string oldTel = string.Empty;
        string oldEmail = string.Empty;
        string oldSite = string.Empty;


        public SelectFirmViewModel()
        {
            firmEngine = ServiceLocator.Get<IFirmEngine>();
            InfoPanel = new FirmInfoPanelViewModel();
            AcceptChangesCommand = new RelayCommand(AcceptChanges);
            CloseChangesCommand = new RelayCommand(CloseChanges);
        }


        public ICommand AcceptChangesCommand { get; }

        public ICommand CloseChangesCommand { get; }

        private void AcceptChanges()
        {
            // The snapshot is retaken after saving, so the restore in CloseChanges puts back the
            // saved values.
            firmEngine.UpdateRecord(SelectedFirm);
            oldTel = SelectedFirm.PhoneNumber;
            oldEmail = SelectedFirm.Email;
            oldSite = SelectedFirm.Site;
            CloseChanges();
        }

        /// <summary>
        /// Used both to discard edits and, after a save, to leave edit mode; EditMode false makes
        /// the panel's inverted getter read true.
        /// </summary>
        private void CloseChanges()
        {
            InfoPanel.AcceptDeclineBtnVis = false;
            InfoPanel.EditBtnVisible = true;
            InfoPanel.EditMode = false;
            SelectedFirm.PhoneNumber = oldTel;
            SelectedFirm.Email = oldEmail;
            SelectedFirm.Site = oldSite;
            OnPropertyChanged("SelectedFirm");
        }

        
        public FirmLogoViewModel FirmLogo
        {
            get { return logoViewModel; }
            set { SetField(ref logoViewModel, value, "FirmLogo"); }
        }

        public FirmInfoPanelViewModel InfoPanel { get; }

        public Firm SelectedFirm
        {
            get => selectedFirm;
            set
            {
                if (SetField(ref selectedFirm, value, "SelectedFirm"))
                {
                    // A null firm leaves null snapshots.
                    oldTel = value?.PhoneNumber;
                    oldEmail = value?.Email;
                    oldSite = value?.Site;
                }
            }
        }

        public List<Firm> FirmList
        {
            get
            {
                return firmList;
            }
            set
            {
                SetField(ref firmList, value, "FirmList");
            }
        }

        public string SingleTaxProperty
        {
            get
            {
                // Depends only on whether INN is blank. It is re-announced in LoadFirms and
                // FirmChanged, not by the SelectedFirm setter.
                return string.IsNullOrWhiteSpace(SelectedFirm?.INN) ? "не є платником" : "є платником";
            }
        }

        public bool CanUserSelectFirm
        {
            get
            {
                return canUserSelectFirm;
            }
            set
            {
                if (value == true)
                {
                    // A list of exactly one firm forces false, whatever the caller asks.
                    if (FirmList?.Count == 1) value = false;
                }
                SetField(ref canUserSelectFirm, value, "CanUserSelectFirm");
            }
        }

        public string CurrentFirmName
        {
            get
            {
                return currentFirmName;
            }
            set
            {
                SetField(ref currentFirmName, value, "CurrentFirmName");
            }
        }

        public bool FirmListPopupIsOpen
        {
            get { return firmListPopupIsOpen; }
            set { SetField(ref firmListPopupIsOpen, value, "FirmListPopupIsOpen"); }
        }

        public void LoadFirms(string UserID)
        {
            userID = UserID;
            IsLoaded = true;
            FirmList = firmEngine.GetFirmListByUserID(userID.ToString());
            if (FirmList.Count > 0)
            {
                // Example: two firms and a register that allows selection give true; one firm, or
                // a register with CanSelectFirm false, gives false.
                CanUserSelectFirm = (FirmList.Count == 1 || (LANLARELApi.CurrentRegister.CanSelectFirm == false)) ? false : true;
                // Null when no firm in the list matches the register's firm id.
                SelectedFirm = FirmList.Where(f => f.ID == LANLARELApi.CurrentRegister.FirmId).FirstOrDefault();
                CurrentFirmName = SelectedFirm?.NameShort;

                InfoPanel.UpdateListOfShopInfo();
                OnPropertyChanged("SingleTaxProperty");
            }
            else
            {
                // With no firms the panel is told the list is empty, and when a certificate exists
                // a firm with name, EDRPOU and address is built from the first one.
                InfoPanel.IsntEmptyGo = false;
                if (MainData.LoginData.Certs.Count() > 0)
                {
                    var certInfo = MainData.LoginData.Certs[0].CertInfo;
                    SelectedFirm = new Firm() { Name = certInfo.OrganizationName, EDRPOU = certInfo.EDRPOU, JurAdress = certInfo.Adres };
                    CurrentFirmName = certInfo.OrganizationName;
                    OnPropertyChanged("InfoPanel");
                }
            }

            // Built after the branches above; a null SelectedFirm gets the default logo.
            FirmLogo = new FirmLogoViewModel(SelectedFirm);
            OnPropertyChanged("SelectedFirm");
        }

        /// <summary>
        /// A new command is created on each read; arguments that are not a Firm are ignored.
        /// </summary>
        public ICommand SelectedFirmChangedCommand => new RelayCommand(p => true, FirmChanged);

        private void FirmChanged(object firm)
        {
            if (firm is Firm f)
            {
                //Зберегти обрану фірму
                MainData.SetUserParam(userID, "SELECTED_FIRM_BY_USER", f.ID.ToString());
                // Set before the shop lists refresh, because ListOfShopInfo reads the register's
                // firm id.
                LANLARELApi.CurrentRegister.FirmId = f.ID;

                FirmListPopupIsOpen = false;
                CurrentFirmName = f.NameShort;
                // This also retakes the contact snapshot for the new firm.
                SelectedFirm = f;

                InfoPanel.UpdateListOfShopInfo();
                // The register list on screen is the shared one, which reloads only when told.
                ServiceLocator.Get<UC.UCListOfShops>().InitializeShopsByUser(userID, true);
                FirmLogo = new FirmLogoViewModel(f);
                OnPropertyChanged("SelectedFirm");
                OnPropertyChanged("SingleTaxProperty");
            }
        }

        public ICommand ShowFirmListPopupCmd
        {
            get
            {
                return new RelayCommand(
                    o =>
                    {
                        // The popup opens only when selection is allowed; otherwise the command
                        // does nothing.
                        if (CanUserSelectFirm)
                        {
                            FirmListPopupIsOpen = true;
                        }
                    }
                    );
            }
        }
    }
}
