/*
 * Edits the mail settings of the firm selected in the main window. The constructor loads the
 * settings, marks them as new when the returned FirmID is 0, and keeps a shallow copy as the last
 * saved state. Edit, Cancel and SaveSettings switch the editing flags and button visibility.
 * Cancel restores the saved copy, while SaveSettings stores the model, refreshes the copy and then
 * reuses Cancel to leave editing. Bound properties read and write the model directly, with
 * placeholder text and port parsing in between, and UpdateView raises their change notifications
 * after each switch.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.Helpers.Commands;
using VELVARIA.Helpers.Validation;
using VELVARIA.MainHelpers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Security;
using System.Windows;
using System.Windows.Input;

namespace VELVARIA.ViewModels.Settings
{
    public class MailSettingsViewModel : ViewModelBase
    {
        #region Properties
        #region Const

        #endregion
        #region Private Fields

        /// <summary>
        /// Working copy that all bound properties read and write; changes reach storage only
        /// through SaveSettings.
        /// </summary>
        private MailSettings model;
        /// <summary>
        /// Snapshot of the last loaded or saved settings, used by Cancel to discard unsaved edits.
        /// </summary>
        private MailSettings storedModel;
        private IFirmEngine firmEngine;
        private bool editMode;
        private bool saveCancelBtnVis;
        private bool isNew;
        private bool emptyField;
        private bool passwordFieldVis;

        #endregion
        #region External Properties

        #endregion
        #region Computed And Getter Properties
        /// <summary>
        /// Read on every access through the main window's firm selector, so it expects a firm to be
        /// selected.
        /// </summary>
        private long currentFirmId { get { return MainHelper.Instance.MainWindowViewModel.FirmSelect.SelectedFirm.ID; } }
        private bool editBtnVis = true;
        #endregion
        #region Public Fields
        #endregion
        /// <summary>
        /// Holds the raw text last set through PortString; the PortString getter does not read it
        /// and formats ServerPort instead.
        /// </summary>
        private string portString = string.Empty;

        #region Commands
        public ICommand EditCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand SaveSettingsCommand { get; }
        public ICommand CheckConnectionCommand { get; }
        #endregion

        #endregion

        #region Constructors
        public MailSettingsViewModel()
        {
            firmEngine = ServiceLocator.Get<IFirmEngine>();
            model = firmEngine.GetMailSettings(currentFirmId);
            if (model.FirmID == 0)
            {
                IsNew = true;
            }
            CheckConnectionCommand = new RelayCommand(CheckConnection);
            EditCommand = new RelayCommand(Edit);
            CancelCommand = new RelayCommand(Cancel);
            SaveSettingsCommand = new RelayCommand(SaveSettings);
            // Taken right after loading, so a Cancel before any save restores the loaded values.
            storedModel = model.ShallowCopy();

        }

        #endregion

        #region Methods
        /// <summary>
        /// Makes the model a fresh shallow copy of storedModel, so later edits to the working model
        /// do not reach the snapshot. It then clears validation errors, resets the edit flags and
        /// buttons, and raises the change notifications.
        /// </summary>
        private void Cancel()
        {
            model = new MailSettings();
            model = storedModel.ShallowCopy();
            RemoveAllErrors();
            EditMode = false;
            EditBtnVis = true;
            SaveCancelBtnVis = false;
            UpdateView();
        }


        #region Update Data
        /// <summary>
        /// Raises change notifications for the bound setting properties; the flag properties notify
        /// themselves through SetField. It then sets EmptyField from the password length under the
        /// EditMode condition, which also sets PasswordFieldVis to the opposite value.
        /// </summary>
        private void UpdateView()
        {
            OnPropertyChanged("ChangeSSLEnabled");
            OnPropertyChanged("SSLEnabled");
            OnPropertyChanged("PortString");
            OnPropertyChanged("UserName");
            OnPropertyChanged("EmailAddress");
            OnPropertyChanged("ServerAddress");
            OnPropertyChanged("EmailPassword");
            if (EditMode && model.EmailPassword.Length == 0)
            {


                EmptyField = true;
                return;
            }
            EmptyField = false;
        }
        #endregion

        private void Edit()
        {
            EditMode = true;
            EditBtnVis = false;
            SaveCancelBtnVis = true;
            UpdateView();
        }
        #endregion

        #region Properties

        #region Ready Binders

        public bool IsNew
        {
            get => isNew;
            set => SetField(ref isNew, value);
        }

        public bool EditMode
        {
            get => !editMode;
            set => SetField(ref editMode, value);
        }
        /// <summary>
        /// Derived from EditMode, so the view only sees a new value when UpdateView raises this
        /// name.
        /// </summary>
        public bool ChangeSSLEnabled => !EditMode;

        public bool SaveCancelBtnVis
        {
            get => saveCancelBtnVis;
            set => SetField(ref saveCancelBtnVis, value);
        }
        public bool EditBtnVis
        {
            get => editBtnVis;
            set => SetField(ref editBtnVis, value);
        }

        /// <summary>
        /// When EditMode is true and the model value is blank, a placeholder is returned instead.
        /// The setter writes straight to the model and raises no notification; EmailAddress and
        /// UserName follow the same pattern.
        /// </summary>
        public string ServerAddress
        {
            get
            {
                if (EditMode && String.IsNullOrWhiteSpace(model.ServerAddress))
                {
                    return "Не задано";
                }
                return model.ServerAddress;
            }
            set => model.ServerAddress = value;
        }
        public bool IsDialogMode { get; set; }
        /// <summary>
        /// Setting this also sets PasswordFieldVis to the opposite value, so the two always change
        /// together.
        /// </summary>
        public bool EmptyField
        {
            get => emptyField;
            set
            {
                SetField(ref emptyField, value);
                PasswordFieldVis = !value;
            }
        }

        public bool PasswordFieldVis
        {
            get => passwordFieldVis;
            set => SetField(ref passwordFieldVis, value);
        }

        /// <summary>
        /// Under EditMode, an unset port (ServerPort null) shows a placeholder; otherwise the
        /// formatted port is shown, or an empty string when it is null. Setting parses the text:
        /// "587" sets port 587, while "abc" or empty text sets null, which the model stores as 0.
        /// </summary>
        public string PortString
        {
            get
            {
                if (EditMode)
                {
                    if (!ServerPort.HasValue)
                    {
                        return "не задано";
                    }
                }
                return ServerPort.ToString();
            }
            set
            {

                if (int.TryParse(value, out int res))
                {
                    ServerPort = res;
                }
                else
                {
                    ServerPort = null;
                }

                SetField(ref portString, value);
            }
        }

        /// <summary>
        /// A stored 0 is reported as null, so 0 and unset mean the same. The setter records a
        /// validation error for a negative value but still writes it; null is written as 0.
        /// </summary>
        public int? ServerPort
        {
            get
            {
                if (model.ServerPort == 0)
                {
                    return null;
                }
                return model.ServerPort;
            }
            set
            {
                Validate("Значення повинне бути більше нуля", () => (value.HasValue && value.Value < 0), nameof(ServerPort));
                model.ServerPort = value ?? 0;
            }
        }

        public bool SSLEnabled
        {
            get => model.SSLEnabled;
            set => model.SSLEnabled = value;
        }

        public string EmailAddress
        {
            get
            {
                if (EditMode && string.IsNullOrWhiteSpace(model.EmailAddress))
                {
                    return "не задано";
                }
                return model.EmailAddress;
            }
            set => model.EmailAddress = value;
        }
        public string UserName
        {
            get
            {
                if (EditMode && string.IsNullOrWhiteSpace(model.UserName))
                {
                    return "не задано";
                }
                return model.UserName;
            }
            set => model.UserName = value;
        }

        /// <summary>
        /// Reading the password also updates EmptyField, and with it PasswordFieldVis, from the
        /// password length, so each binding read keeps the placeholder state current.
        /// </summary>
        public SecureString EmailPassword
        {
            get
            {
                if (EditMode && model.EmailPassword.Length == 0)
                {
                    EmptyField = true;
                }
                else
                {
                    EmptyField = false;
                }
                return model.EmailPassword;
            }
            set => model.EmailPassword = value;
        }

        #endregion


        /// <summary>
        /// async void command handler. Settings that fail WeCanUseThisSettings stop here with a
        /// warning. If EmailValidationRule.IsRejectEmail returns false for the address,
        /// MailHelper.TestConnection is awaited: any exception message is shown as an error, and
        /// success is reported otherwise. A rejected address gets the same warning as invalid
        /// settings.
        /// </summary>
        private async void CheckConnection()
        {
            bool res = true;
            if (!model.WeCanUseThisSettings())
            {
                LANLARELMessageBox.ShowOK("З'єднання з поштовим\nсервером не встановлено!\nПеревірте правильність налаштувань");
                return;
            }

            if (!EmailValidationRule.IsRejectEmail(model.EmailAddress))
            {

                try
                {
                    await MailHelper.TestConnection(model);
                }
                catch (Exception ex)
                {
                    LANLARELMessageBox.ShowOK(ex.Message, MessageBoxImage.Error);
                    res = false;
                }
                if (res)
                {
                    LANLARELMessageBox.ShowOK("Встановлено з'єднання\nз поштовим сервером", MessageBoxImage.Information);
                }
            }
            else
            {
                LANLARELMessageBox.ShowOK("З'єднання з поштовим\nсервером не встановлено!\nПеревірте правильність налаштувань");

            }
        }

        /// <summary>
        /// Stamps the current firm id onto the model before saving, so a new record is tied to the
        /// selected firm. The snapshot is refreshed before Cancel, so Cancel restores exactly what
        /// was saved.
        /// </summary>
        private void SaveSettings()
        {
            model.FirmID = currentFirmId;
            firmEngine.SaveMailSettings(model);
            storedModel = model.ShallowCopy();

            Cancel();

        }
        #endregion
    }
}
