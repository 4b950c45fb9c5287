/*
 * Base view model for the offline, online and lock status panel. FillOfflineTimerPanelData
 * recomputes its labels for one register from the stored register state and the offline begin and
 * end dates. It counts the current offline session against a 36 hour limit and the month's offline
 * time against a 168 hour limit. Crossing either limit while offline locks MainHelper's main
 * window view model, and the last ten minutes before a limit bring a warning. The mode labels use
 * "." as a hidden marker and recompute themselves when set to an empty string.
 */
using System;
using System.IO.Compression;
using System.Windows;

using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers.Interfaces;
using VELVARIA.MainHelpers;
using VELVARIA.UC;
using VELVARIA.ViewModels.Common;
using VELVARIA.ViewModels.Settings;

namespace VELVARIA.ViewModels
{
    public class ViewModelBaseWithOfflineOnlineLockPanel : ViewModelBase
    {
        private DateTime dtBegOfflineMode;
        /// <summary>
        /// Стартове время обмеження доступа онлайн
        /// </summary>
        public DateTime DtBegOfflineMode
        {
            get { return dtBegOfflineMode; }
            set
            {
                dtBegOfflineMode = value;
                OnPropertyChanged("DtBegOfflineMode");
            }
        }
        private DateTime dtBegOfflineModeL;
        /// <summary>
        /// Последняя дата время обмеження доступа онлайн
        /// </summary>
        public DateTime DtBegOfflineModeL
        {
            get { return dtBegOfflineModeL; }
            set
            {
                dtBegOfflineModeL = value;
                OnPropertyChanged("DtBegOfflineModeL");
            }
        }
        private DateTime dtEndOfflineModeL;
        /// <summary>
        /// Последняя дата время окончания обмеження доступа онлайн
        /// </summary>
        public DateTime DtEndOfflineModeL
        {
            get { return dtEndOfflineModeL; }
            set
            {
                dtEndOfflineModeL = value;
                OnPropertyChanged("DtEndOfflineModeL");
            }
        }

        private String timerUsing36Hours;
        /// <summary>
        /// Пройденный таймер 36 часів
        /// </summary>
        public String TimerUsing36Hours
        {
            get { return timerUsing36Hours; }
            set {
                timerUsing36Hours = value;
                OnPropertyChanged("TimerUsing36Hours");
            }
        }

        private String timerUsing168Hours;
        /// <summary>
        /// Пройденный таймер 168 часів
        /// </summary>
        public String TimerUsing168Hours
        {
            get { return timerUsing168Hours; }
            set
            {
                timerUsing168Hours = value;
                OnPropertyChanged("TimerUsing168Hours");
            }
        }

        private Int64 cntOfflineCheck;
        /// <summary>
        /// Количество использованных фиск чеков в офлайн
        /// </summary>
        public Int64 CntOfflineCheck
        {
            get { return cntOfflineCheck; }
            set
            {
                cntOfflineCheck = value;
                OnPropertyChanged("CntOfflineCheck");
            }
        }

        private String offlineUsingTimerStr;
        /// <summary>
        /// Отображаемая строка использованного офлайн времени.
        /// </summary>
        public String OfflineUsingTimerStr
        {
            get { return offlineUsingTimerStr; }
            set
            {
                offlineUsingTimerStr = value;
                OnPropertyChanged("OfflineUsingTimerStr");
            }
        }
        public string offlineOrOnlineModeName = string.Empty;
        public string OfflineOrOnlineModeName
        {
            get
            {
                if (offlineOrOnlineModeName == String.Empty)
                    OfflineOrOnlineModeName = "";
                return offlineOrOnlineModeName;
            }
            set
            {
                offlineOrOnlineModeName = (LANLARELApi.CurrentRegister.OfflineMode) ? "Офлайн" : "Онлайн";
                OnPropertyChanged("OfflineOrOnlineModeName");
            }
        }

        private string lockModeName = string.Empty;
        /// <summary>
        /// Shows "Заблоковано" while MainHelper's main window view model is in lock mode, and an
        /// empty string otherwise.
        /// </summary>
        public string LockModeName
        {
            get
            {
                if (!MainHelper.Instance.MainWindowViewModel.IsLockMode)
                    return "";
                else
                    return "Заблоковано";
            }
            set { }
        }

        private string onlineModeName = string.Empty;
        public string OnlineModeName
        {
            get
            {
                // An empty field, as on the first read, is filled by calling the setter with "",
                // so the label is computed lazily from the register's current mode.
                if (onlineModeName == String.Empty)
                    OnlineModeName = "";
                return (onlineModeName == ".") ? "" : onlineModeName;
            }
            set
            {
                // An empty value becomes "Онлайн" when the register is online and the hidden
                // marker "." when it is offline. Any other value is stored as given.
                onlineModeName = (value == "") ? (LANLARELApi.CurrentRegister.OfflineMode) ? "." : "Онлайн" : value;
                OnPropertyChanged("OnlineModeName");
            }
        }


        /// <summary>
        /// Залишок офлайн часу (хв)
        /// </summary>
        private String restOfflineTime;
        public String RestOfflineTime
        {
            get { return restOfflineTime; }
            set
            {
                restOfflineTime = value;
                OnPropertyChanged("RestOfflineTime");
            }
        }
        /// <summary>
        /// Повідомлення про залишок офлайн часу
        /// </summary>
        private String restOfflineTimeMsg;
        public String RestOfflineTimeMsg
        {
            get { return restOfflineTimeMsg; }
            set
            {
                restOfflineTimeMsg = value;
                OnPropertyChanged("RestOfflineTimeMsg");
            }
        }
        protected const String strTmpPtrMdNmEmpty = ".";
        private string offlineModeName = string.Empty;
        public string OfflineModeName
        {
            get
            {
                if (offlineModeName == String.Empty)
                    OfflineModeName = "";
                return (offlineModeName == ".") ? "" : offlineModeName;
            }
            set
            {
                // Mirror of OnlineModeName: an empty value becomes "Офлайн" when offline and "."
                // when online. After both labels are reset, at most one of them shows text.
                offlineModeName = (value == "") ? (LANLARELApi.CurrentRegister.OfflineMode) ? "Офлайн" : "." : value;
                OnPropertyChanged("OfflineModeName");
            }
        }

        private string offlinePanelMessage;
        /// <summary>
        /// Отображаемая строка
        /// </summary>
        public String OfflinePanelMessage
        {
            get { return offlinePanelMessage; }
            set
            {
                offlinePanelMessage = value;
                OnPropertyChanged("OfflinePanelMessage");
            }
        }

        private int lockModeType;

        private bool isShowRestTimeMsg;
        public bool IsShowRestTimeMsg
        {
            get { return isShowRestTimeMsg; }
            set
            {
                isShowRestTimeMsg = value;
                OnPropertyChanged("IsShowRestTimeMsg");
            }
        }

        private bool isShowOfflinePanel;
        public bool IsShowOfflinePanel
        {
            get { return isShowOfflinePanel; }
            set
            {
                isShowOfflinePanel = value;
                OnPropertyChanged("IsShowOfflinePanel");
            }
        }




        public void UpdateOfflineTimer()
        {
            try
            {
                // Refreshes the shift status through the shop list view model with argument 0. Any
                // exception is logged rather than thrown.
                ServiceLocator.Get<UCListOfShops>().UpdateRroShiftStatus(0);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// This flag is static and is only ever set to true, so the ten-minute warning box appears
        /// at most once per run of the program across all instances.
        /// </summary>
        private static bool isShowOnseRest10minutsMsg = false;
        private String FormStrFromTime(TimeSpan dtVal)
        {
            // Hours include whole days, so the value can exceed 24, and both parts are padded to
            // two digits. For example, 1 day 3 h 5 min gives "27 год 05 хв".
            String resStr = (dtVal.Days * 24 + dtVal.Hours).ToString();
            if (resStr.Length < 2)
                resStr = "0" + resStr;
            String hours = dtVal.Minutes.ToString();
            if (hours.Length < 2)
                hours = "0" + hours;
            return resStr + " год " + hours + " хв";
        }
        public void FillOfflineTimerPanelData(long RroID)
        {
            // In lock mode the locked register's id replaces the argument, so the panel keeps
            // showing the register that was locked.
            if (MainHelper.Instance.MainWindowViewModel.IsLockMode) RroID = MainHelper.Instance.MainWindowViewModel.LockRROId;
            // Resetting both labels to an empty string makes them recompute from the register's
            // offline flag.
            OfflineModeName = OnlineModeName = string.Empty;
            CmdCashRegisterStateResp data = Core.DataAccess.Store.GetRROState(RroID);
            DateTime curDateTime = DateTime.Now;

            // Offline minutes already used this month form the base of the 168 hour count. The
            // base is 0 when no state is stored.
            TimeSpan tempTimeSpan = TimeSpan.FromMinutes(data?.OfflineSessionsMonthlyDuration ?? 0);

            if (data != null && data.OfflineSupported)
            {
                DateTime dtBegOffModeDB = Core.DataAccess.Store.GetDateBeginOfflineCheckByRRO(RroID, MainData.LoginData.UserId) ?? DateTime.MinValue;

                DtBegOfflineModeL =
                  Core.DataAccess.Store.GetLastDateBeginOfflineCheckByRRO(RroID) ?? DateTime.MinValue;
                DtEndOfflineModeL =
                    Core.DataAccess.Store.GetDateEndOfflineCheckByRRO(RroID, MainData.LoginData.UserId) ?? DateTime.MinValue;
                DateTime dtEndOffModeDB = DtEndOfflineModeL;

                // The later of the last begin and end dates decides whether an offline session is
                // running. When the end date is later or equal, as when both are missing,
                // bIsMaxDtEnd is true and the current session counts as zero.
                DateTime maxDateTime = (dtBegOffModeDB > dtEndOffModeDB) ? dtBegOffModeDB : dtEndOffModeDB;
                Boolean bIsMaxDtEnd = maxDateTime == dtEndOffModeDB;

                // Evaluates to maxDateTime, the later of the two dates.
                DtBegOfflineMode = (maxDateTime > dtEndOffModeDB) ? maxDateTime : dtEndOffModeDB;

                // Example: a session began 30 h ago with no later end date and the month already
                // has 100 h. The 36 hour span is then 30 h and the monthly span is 130 h, so no
                // lock happens yet.
                TimeSpan offline36HoursTS = (curDateTime - ((bIsMaxDtEnd) ? curDateTime : DtBegOfflineMode));
                tempTimeSpan += curDateTime - ((bIsMaxDtEnd) ? curDateTime : DtBegOfflineMode);

                if (MainHelper.Instance.MainWindowViewModel?.IsOffline == true)
                    if (offline36HoursTS >= TimeSpan.FromHours(36.0d) || tempTimeSpan >= TimeSpan.FromHours(168.0d))
                    {
                        // On locking, the start date is moved forward by the limit that was hit,
                        // and 168 takes precedence over 36.
                        DtBegOfflineMode = DtBegOfflineMode.AddHours((tempTimeSpan >= TimeSpan.FromHours(168.0d)) ? 168 : 36);
                        // The lock state and the locked register id are kept on MainHelper's main
                        // window view model.
                        if (MainHelper.Instance.MainWindowViewModel.LockRROId != RroID)
                            MainHelper.Instance.MainWindowViewModel.LockRROId = RroID;
                        if (!MainHelper.Instance.MainWindowViewModel.IsLockMode)
                            MainHelper.Instance.MainWindowViewModel.IsLockMode = true;
                    }

                if (MainHelper.Instance.MainWindowViewModel?.IsOffline == true)
                {
                    // за 10 хв до блокування виводимо повідомлення
                    TimeSpan ts36hr = TimeSpan.FromHours(36.0d) - offline36HoursTS;
                    TimeSpan ts168 = TimeSpan.FromHours(168.0d) - tempTimeSpan;
                    // A warning applies only while more than 0 and at most 10 minutes remain. For
                    // example, 35 h 52 min used leaves 8 min, so RestOfflineTime becomes "8".
                    bool isShow36hr = ts36hr.TotalMinutes <= 10 && ts36hr.TotalMinutes > 0.0d;
                    bool isShow168hr = ts168.TotalMinutes <= 10 && ts168.TotalMinutes > 0.0d;
                    if (isShow36hr || isShow168hr)
                    {
                        MainHelper.Instance.MainWindowViewModel.IsShowRestTimeMsg = true;
                        // When both limits are within ten minutes, the 168 hour figure and its
                        // month-end wording are used.
                        MainHelper.Instance.MainWindowViewModel.RestOfflineTime = (isShow168hr) ? ((int)ts168.TotalMinutes).ToString() : ((int)ts36hr.TotalMinutes).ToString();
                        MainHelper.Instance.MainWindowViewModel.RestOfflineTimeMsg = (!isShow168hr) ? "Увага! Залишилось " + MainHelper.Instance.MainWindowViewModel.RestOfflineTime + " хв офлайн часу.\nПроведення розрахункових операцій в режимі офлайн буде заблоковано.\nРекомендуємо сформувати Z-звіт та закрити зміну!" : "Увага! Залишилось " + MainHelper.Instance.MainWindowViewModel.RestOfflineTime + " хв офлайн часу.\nПроведення розрахункових операцій в режимі офлайн буде заблоковано\nдо початку наступного календарного місяця.\nРекомендуємо сформувати Z-звіт та закрити зміну!";
                        if (!isShowOnseRest10minutsMsg)
                        {
                            MainData.RunSafeMetodInMainProc(() => LANLARELMessageBox.Show(MainHelper.Instance.MainWindowViewModel?.RestOfflineTimeMsg), false);
                            isShowOnseRest10minutsMsg = true;
                        }
                    }
                    else
                    {
                        // Outside the warning window, the message is hidden and its texts are
                        // cleared.
                        MainHelper.Instance.MainWindowViewModel.IsShowRestTimeMsg = false;
                        MainHelper.Instance.MainWindowViewModel.RestOfflineTimeMsg = MainHelper.Instance.MainWindowViewModel.RestOfflineTime = string.Empty;
                    }
                }

                TimerUsing36Hours = FormStrFromTime(offline36HoursTS);
                TimerUsing168Hours = FormStrFromTime(tempTimeSpan);
                // The next local number minus one gives the count of offline receipts. For
                // example, 5 gives 4, and a missing or zero number gives 0.
                CntOfflineCheck = (data.OfflineNextLocalNum ?? 0) == 0 ? 0L : (data.OfflineNextLocalNum ?? 0) - 1;
                // The usage text is set on both this instance and MainHelper's main window view
                // model. It is empty unless the app is offline or locked.
                OfflineUsingTimerStr = MainHelper.Instance.MainWindowViewModel.OfflineUsingTimerStr = (MainHelper.Instance.MainWindowViewModel.IsLockMode || MainHelper.Instance.MainWindowViewModel.IsOffline) ? "Використано " + TimerUsing36Hours + "/36 год, " + TimerUsing168Hours + "/168 год " : String.Empty;
            }
            else
            {
                // A register without offline support, or with no stored state, shows a fixed zero
                // session time, the monthly total as the 168 hour figure, and a zero count.
                OfflineUsingTimerStr = TimerUsing36Hours = "0 год 0 хв";
                TimerUsing168Hours = FormStrFromTime(tempTimeSpan);
                CntOfflineCheck = 0; // кол-во чеков
            }
        }
    }
}
