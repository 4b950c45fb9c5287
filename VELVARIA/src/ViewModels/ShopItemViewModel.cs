/*
 * Shows one cash register (Rro) as a bindable card. InitRRo copies the register's name, fiscal
 * number, cash amount and receipt counters into notifying properties. UpdateShiftStatus sets
 * IsShiftOpened from the list of opened shifts, and that setter drives StateOfWorkingPeriod. The
 * StateOfWorkingPeriod setter then picks the button image, the opened-register image, the
 * highlight and the enabled flag. UpdateShiftStatus goes on to refine that state from DPFState,
 * the logged-in certificate, the chief-cashier flag, lock mode and offline mode, and also sets the
 * cashier name and the active-mode start time.
 */
using VELVARIA.Core;
using VELVARIA.MainHelpers;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Core.Utils;
using VELVARIA.Core.DataAccess;
using VELVARIA.Crypt;
using VELVARIA.Properties;

namespace VELVARIA.ViewModels
{
    public class ShopItemViewModel : ViewModelBaseWithOfflineOnlineLockPanel
    {
        /// <summary>
        /// Holds the last record passed to InitRRo and is replaced on every non-null refresh. It is
        /// a plain field, so bindings get no notification when it changes.
        /// </summary>
        public Rro Model;

        /// <summary>
        /// Defaults shared by both constructors, since the Rro constructor chains here first:
        /// information shown, add-register button hidden, and active mode off with the start time
        /// taken at construction.
        /// </summary>
        public ShopItemViewModel()
        {
            IsInformationVisible = true;
            IsButtonAddRRO = false;

            IsActiveModeOn = false;
            ActiveModeStartTime = DateTime.Now;
        }

        private bool isButtonIlluminated;
        /// <summary>
        /// Goes through SetField, which notifies only when the value actually changes, unlike the
        /// other setters here, which always notify.
        /// </summary>
        public bool IsButtonIlluminated { get { return isButtonIlluminated; } set { SetField(ref isButtonIlluminated, value, "IsButtonIlluminated"); } }

        private WorkPeriodStatus stateOfWorkingPeriod;
        /// <summary>
        /// Стан робочого періоду на даному пристрої
        /// </summary>
        public WorkPeriodStatus StateOfWorkingPeriod
        {
            get => stateOfWorkingPeriod;
            // Stores the state without raising a notification for StateOfWorkingPeriod itself, so
            // bindings see only the derived properties set below. A value not handled by the
            // switch leaves those properties as they were.
            set
            {
                stateOfWorkingPeriod = value;
                switch (stateOfWorkingPeriod)
                {
                    case WorkPeriodStatus.OpenWorkingPeriod:
                        BtnShiftImage = WPFHelper.GetImage("openShiftBtnImg_svg");
                        // A null image hides the opened-register marker, because no shift is open.
                        OpenedRroImg = null;
                        IsButtonOpenWorkPeriodEnabled = true;
                        IsButtonIlluminated = false;
                        break;
                    case WorkPeriodStatus.EnterOpenedPeriod:
                        BtnShiftImage = WPFHelper.GetImage("returnToOpenedShiftBtn_svg");
                        OpenedRroImg = WPFHelper.GetImage("openedRroImg_svg");
                        IsButtonOpenWorkPeriodEnabled = true;
                        IsButtonIlluminated = true;
                        break;
                    case WorkPeriodStatus.PeriodIsOpened:
                        BtnShiftImage = WPFHelper.GetImage("returnToOpenedShiftBtn_svg");
                        // This case is the only one that changes the button text, and the other
                        // cases leave it as they find it.
                        TextOpenWorkPeriodButton = "Зміна відкрита";
                        OpenedRroImg = WPFHelper.GetImage("openedRroImg_svg");
                        IsButtonOpenWorkPeriodEnabled = true;
                        IsButtonIlluminated = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Set only by the Rro constructor, so the parameterless constructor leaves it at 0.
        /// UpdateShiftStatus uses it both to reload the record and to match shifts.
        /// </summary>
        public long RroID { get; }


        private string shopName;
        public string ShopName {
            get => shopName;
            set
            {
                shopName = value;
                OnPropertyChanged("ShopName");
            }
        }

        private string rROName;
        public string RROName
        {
            get => rROName;
            set
            {
                rROName = value;
                OnPropertyChanged("RROName");
            }
        }

        private string fiscalNumber;
        public string FiscalNumber
        {
            get => fiscalNumber;
            set
            {
                fiscalNumber = value;
                OnPropertyChanged("FiscalNumber");
            }
        }

        private decimal ostatok;
        public decimal Ostatok
        {
            get => ostatok;
            set
            {
                ostatok = value;
                OnPropertyChanged("Ostatok");
            }
        }

        private ImageSource btnShiftImage;
        public ImageSource BtnShiftImage
        {
            get => btnShiftImage;
            set
            {
                btnShiftImage = value;
                OnPropertyChanged("BtnShiftImage");
            }
        }

        private ImageSource openedRroImg;
        public ImageSource OpenedRroImg
        {
            get => openedRroImg;
            set
            {
                openedRroImg = value;
                OnPropertyChanged("OpenedRroImg");
            }
        }

        /// <summary>
        /// These four auto-properties raise nothing themselves, so InitRRo raises their
        /// notifications explicitly.
        /// </summary>
        public string ServiceInput { get; set; }
        public string ServiceOutput { get; set; }
        public int NumberOfChecks { get; set; }
        public int NumberOfPostponedChecks { get; set; }

        #region Data
        private string kassirFIO = string.Empty;
        public string KassirFIO
        {
            get => kassirFIO;
            set
            {
                kassirFIO = value;
                OnPropertyChanged("KassirFIO");
            }
        }

        /// <summary>
        /// Assigned from outside. UpdateShiftStatus reads its Name, ShiftState and SubjectKeyId to
        /// spot a shift that is open on the register but missing from the local list, and to tell
        /// who opened it.
        /// </summary>
        public CmdCashRegisterStateResp DPFState { get; set; }

        private bool isButtonAddRRO;

        public bool IsButtonAddRRO
        {
            get => isButtonAddRRO;
            set
            {
                isButtonAddRRO = value;
                OnPropertyChanged("IsButtonAddRRO");
            }
        }
        private bool isButtonOpenWorkPeriodEnabled = true;
        public bool IsButtonOpenWorkPeriodEnabled
        {
            get => isButtonOpenWorkPeriodEnabled;
            set
            {
                isButtonOpenWorkPeriodEnabled = value;
                OnPropertyChanged("IsButtonOpenWorkPeriodEnabled");
            }
        }

        private string textOpenWorkPeriodButton = "Відкрити зміну";
        public string TextOpenWorkPeriodButton
        {
            get => textOpenWorkPeriodButton; 
            set
            {
                textOpenWorkPeriodButton = value;
                OnPropertyChanged("TextOpenWorkPeriodButton");
            }
        }
        #endregion
        private bool isInformationVisible;
        public bool IsInformationVisible
        {
            get => isInformationVisible; set
            {
                isInformationVisible = value;
                OnPropertyChanged("IsInformationVisible");
            }
        }

        private bool isActiveModeOn;
        public bool IsActiveModeOn 
        { 
            get => isActiveModeOn;
            set
            {
                isActiveModeOn = value;
                OnPropertyChanged("IsActiveModeOn");
            }
        }
        public DateTime ActiveModeStartTime { get; set; }

        private bool isShiftOpened;

        public bool IsShiftOpened
        {
            get => isShiftOpened; 
            // Raises no notification of its own. It maps true to PeriodIsOpened and false to
            // OpenWorkingPeriod, and UpdateShiftStatus then overrides that where needed.
            set
            {
                isShiftOpened = value;
                if (isShiftOpened)
                    StateOfWorkingPeriod = WorkPeriodStatus.PeriodIsOpened;
                else
                    StateOfWorkingPeriod = WorkPeriodStatus.OpenWorkingPeriod;
            }
        }

        /// <summary>
        /// The record must not be null, because rro.ID is read before InitRRo's null check.
        /// </summary>
        public ShopItemViewModel(Rro rro) : this()
        {
            RroID = rro.ID;
            InitRRo(rro);
        }       

        /// <summary>
        /// Nothing changes while the main window view model is absent. When rro is null the record
        /// is reloaded by RroID, and openedshifts must not be null because Any and Where enumerate
        /// it.
        /// </summary>
        internal void UpdateShiftStatus(IEnumerable<Shift> openedshifts, Rro rro = null)
        {
            try
            {
                if (MainHelper.Instance.MainWindowViewModel == null)
                    return;

                var rroEngine = ServiceLocator.Get<RroEngine>();

                var shiftEngine = ServiceLocator.Get<ShiftEngine>();
                var openedShift = MainHelper.Instance.OpenedShift;

                if (rro == null)
                    rro = rroEngine.GetRecord(RroID);

                InitRRo(rro);

                // A shift counts as open for this card only when its RROID equals this card's
                // RroID.
                if (!openedshifts.Any(sh => sh.RROID == RroID))
                {
                    IsShiftOpened = false;
                }
                else
                {
                    IsShiftOpened = true;                    
                }
                // A closed shift is handled entirely in this branch, which returns. The one
                // exception is lock mode for this very register: that case falls through to the
                // opened-shift path below with shift null.
                if (!IsShiftOpened)
                {
                    if (!MainHelper.Instance.MainWindowViewModel.IsLockMode ||
                        (MainHelper.Instance.MainWindowViewModel.IsLockMode && MainHelper.Instance.MainWindowViewModel.LockRROId != RroID))
                    {
                        //якщо є відповідний запис в базі то меняємо відображення на відкриття/вхід в зміну
                        KassirFIO = "";
                        // Resets the cashier name, active mode and state before checking the
                        // remote state, so a previous shift's data does not linger.
                        IsActiveModeOn = false;
                        StateOfWorkingPeriod = WorkPeriodStatus.OpenWorkingPeriod;

                        // This branch covers a shift that DPFState reports as opened with a name
                        // while the local list has none. If the certificate key matches or the
                        // user is chief cashier, the user may enter the shift, but only online;
                        // offline the card falls back to OpenWorkingPeriod. If neither holds, the
                        // card shows the shift as opened by someone else.
                        if (DPFState != null && !string.IsNullOrEmpty(DPFState.Name) && DPFState.ShiftState == ShiftState.Opened)
                        {
                            // Reads the first login certificate, so at least one must be present.
                            UAExtCertInfo cert = MainData.LoginData.Certs[0].CertInfo;
                            string KeyId = cert.subjectKeyIdentifier;
                            KassirFIO = TextUtil.GenerateFIO(DPFState.Name);
                            // The key comparison ignores case.
                            if (string.Equals(KeyId, DPFState.SubjectKeyId, StringComparison.OrdinalIgnoreCase)
                                || MainHelper.Instance.ActualChiefCashier)
                            {
                                if (LANLARELApi.CurrentRegister.OfflineMode)
                                    StateOfWorkingPeriod = WorkPeriodStatus.OpenWorkingPeriod;
                                else
                                    StateOfWorkingPeriod = WorkPeriodStatus.EnterOpenedPeriod;
                            }
                            else
                                StateOfWorkingPeriod = WorkPeriodStatus.PeriodIsOpened;
                        }
                        return;
                    }
                }
                
                // Null on the lock-mode fall-through path, where no matching shift exists.
                var shift = openedshifts.Where(sh => sh.RROID == RroID).FirstOrDefault();
                //Внесено в локальну базу з DtBegOfflineMode  в якому внесено час відкриття зміни
                if (DtBegOfflineMode != DateTime.MinValue)
                {
                    // DtBegOfflineMode wins whenever it differs from DateTime.MinValue.
                    ActiveModeStartTime= DtBegOfflineMode;
                }
                else
                {
                    // Otherwise the app-wide opened shift's begin time is used when it has one,
                    // and the current time when it does not.
                    if (openedShift != null && openedShift.DateBeg != null)
                        ActiveModeStartTime = openedShift.DateBeg.Value;
                    else
                        ActiveModeStartTime = DateTime.Now;
                }

                IsActiveModeOn = true;
                var currentUser = MainHelper.Instance.CurrentUser;
                // Prefers the shift's cashier name, then the current user's FIO. If both are null,
                // the result is null.
                KassirFIO = shift?.CashierName ?? currentUser?.FIO;
                // Entering the shift is the default, and a chief cashier always keeps it. Any
                // other user is downgraded to PeriodIsOpened when the current user's ID differs
                // from MainHelper's UserID. They are also downgraded to OpenWorkingPeriod when
                // offline with IsShiftOpened false, which can happen only on the lock-mode path.
                StateOfWorkingPeriod = WorkPeriodStatus.EnterOpenedPeriod;
                if (!MainHelper.Instance.ActualChiefCashier)
                {
                    if (currentUser?.ID != MainHelper.Instance?.UserID)
                        StateOfWorkingPeriod = WorkPeriodStatus.PeriodIsOpened;
                    // Якщо ми в офлайн режимі і нашої зміни не знайдено, не дозволяємо відкрити продажі
                    else if (LANLARELApi.CurrentRegister.OfflineMode && !IsShiftOpened)
                        StateOfWorkingPeriod = WorkPeriodStatus.OpenWorkingPeriod;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gives the prefixed fiscal number, or an empty string before InitRRo has run.
        /// </summary>
        public override string ToString()
        {
            return FiscalNumber ?? "";
        }

        /// <summary>
        /// A null record leaves every property unchanged. For example, a FiscalNumber of 123
        /// displays as "ФН 123".
        /// </summary>
        private void InitRRo(Rro rro)
        {
            if (rro == null)
                return;

            Model = rro;
            RROName = rro.Name;             
            
            FiscalNumber = "ФН " + rro.FiscalNumber;
            Ostatok = rro.CashAmount;
            // Money amounts are stored here as formatted strings, not as numbers.
            ServiceInput = rro.ServiceInputedMoney.UIStyleToD2();
            ServiceOutput = rro.ServiceOutputedMoney.UIStyleToD2();
            NumberOfChecks = rro.ReceiptCount;
            NumberOfPostponedChecks = rro.PostponedReceiptCount;
            OnPropertyChanged("Ostatok");
            // Ostatok's setter has already notified. These four are needed because the
            // auto-properties above raise nothing when set.
            OnPropertyChanged("ServiceInput");
            OnPropertyChanged("ServiceOutput");
            OnPropertyChanged("NumberOfChecks");
            OnPropertyChanged("NumberOfPostponedChecks");
        }
    }
}
