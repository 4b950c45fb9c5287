/*
 * Prepares what a single cash register's offline-status panel shows: its fiscal number, business
 * unit, icon, and the offline usage counters checked against 36-hour and 168-hour limits. The
 * constructor calls FillOfflineTimerInfo first, because that call sets IsOffline, and the icon
 * choice that follows depends on it. FillOfflineTimerInfo combines the register's state response
 * with offline check dates read from the store to work out the current and monthly offline time,
 * the blocked flag, and the display strings. The two mode-name properties resolve an empty
 * assignment according to whether the current register is in offline mode.
 */
using System;
using System.Windows.Media;
using VELVARIA.Core;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;

namespace VELVARIA.ViewModels.Settings
{
    public class RroOfflineInfoViewModel : ViewModelBase
    {
        const string RRO_OFFLINE_IMG = "cashregisteroffline_svg";
        const string RRO_ONLINE_IMG = "cashregisteronline_svg";
        const string RRO_CLOSED_IMG = "cashregisterclosed_svg";
        /// <summary>
        /// Registers that are not open keep this closed-register icon, since the constructor
        /// replaces it only when rro.IsOpened is true.
        /// </summary>
        ImageSource registerImg = WPFHelper.GetImage("cashregisterclosed_svg");
        private string fiscalNumber;
        private string offlineTime;
        private string timerUsing36Hours;
        private string timerUsing168Hours;
        bool IsOffline;
        VELVARIA.Core.Models.Rro rro;
        bool isBlocked = false;
        string onlineModeName;
        string strTmpPtrMdNmEmpty;
        DateTime dtBegOfflineMode;
        string offlineModeName;
        bool isLockMode;
        string buName = string.Empty; 
        long cntOfflineCheck;
        string offlineUsingTimerStr;
        public ImageSource RegisterImg
        {
            get => registerImg;
            set => SetField(ref registerImg, value);
        }
        public bool IsBlocked
        {
            get => isBlocked;
            set => SetField(ref isBlocked, value);
        }
        public string BuName
        {
            get => buName;
            set => SetField(ref buName, value);
        }
        public string FiscalNumber
        {
            get => fiscalNumber;
            set => SetField(ref fiscalNumber, value);
        }

        public string OfflineUsingTimerStr
        {
            get => offlineUsingTimerStr;
            set
            {
                offlineUsingTimerStr = value;
                OnPropertyChanged("OfflineUsingTimerStr");
            }
        }
        public long CntOfflineCheck
        {
            get => cntOfflineCheck;
            set
            {
                cntOfflineCheck = value;
                OnPropertyChanged("CntOfflineCheck");
            }
        }

        public string OnlineModeName
        {
            get
            {
                // A stored empty string is resolved through the setter, which turns "" into either
                // the label or the strTmpPtrMdNmEmpty marker; the marker then reads as "".
                if (onlineModeName == string.Empty)
                    OnlineModeName = "";
                return onlineModeName == strTmpPtrMdNmEmpty ? "" : onlineModeName;
            }
            set
            {
                // With an empty value this stores strTmpPtrMdNmEmpty when the current register is
                // offline and "Онлайн" otherwise; OfflineModeName does the opposite, so only one
                // of the two names reads as non-empty.
                onlineModeName = value == "" ? LANLARELApi.CurrentRegister.OfflineMode ? strTmpPtrMdNmEmpty : "Онлайн" : value;
                OnPropertyChanged("OnlineModeName");
            }
        }

        public DateTime DtBegOfflineMode
        {
            get => dtBegOfflineMode;
            set
            {
                dtBegOfflineMode = value;
                OnPropertyChanged("DtBegOfflineMode");
            }
        }
        public string OfflineModeName
        {
            get
            {
                if (offlineModeName == string.Empty)
                    OfflineModeName = "";
                return offlineModeName == strTmpPtrMdNmEmpty ? "" : offlineModeName;
            }
            set
            {
                offlineModeName = value == "" ? LANLARELApi.CurrentRegister.OfflineMode ? "Офлайн" : strTmpPtrMdNmEmpty : value;
                OnPropertyChanged("OfflineModeName");
            }
        }

        public string OfflineTime
        {
            get => offlineTime;
            set => SetField(ref offlineTime, value);
        }

        public string TimerUsing36Hours 
        { 
            get => timerUsing36Hours;
            set => SetField(ref timerUsing36Hours, value);
        }
        public string TimerUsing168Hours 
        { 
            get => timerUsing168Hours;
            set => SetField(ref timerUsing168Hours, value);
        }


        public RroOfflineInfoViewModel(VELVARIA.Core.Models.Rro rro)
        {
            this.rro = rro;
            FiscalNumber = rro.FiscalNumber.ToString();
            FillOfflineTimerInfo(rro.ID, rro.StateResponse);
            BuName = rro.BuName;
            if (rro.IsOpened)
            {
                if (IsOffline)
                {
                    RegisterImg = WPFHelper.GetImage(RRO_OFFLINE_IMG);
                }
                else
                {
                    RegisterImg = WPFHelper.GetImage(RRO_ONLINE_IMG);
                }
            }
        }

        /// <summary>
        /// Folds days into hours and pads each part to two digits: 1 day 3 h 5 min gives "27 год 05
        /// хв", while 170 h stays "170".
        /// </summary>
        private string FormStrFromTime(TimeSpan dtVal)
        {
            string sh = (dtVal.Days * 24 + dtVal.Hours).ToString(), sm = dtVal.Minutes.ToString();
            if (sh.Length < 2)
                sh = "0" + sh;
            if (sm.Length < 2)
                sm = "0" + sm;
            return sh + " год " + sm + " хв";
        }

        private void FillOfflineTimerInfo(long RroID, VELVARIA.LANLAREL.CmdCashRegisterStateResp sttRro)
        {
            OfflineModeName = OnlineModeName = string.Empty;
            DateTime dt = DateTime.Now;
            TimeSpan tsOfflineMin;
            // Starts from the month's recorded offline duration in minutes, or zero when there is
            // no state response.
            tsOfflineMin = TimeSpan.FromMinutes(sttRro?.OfflineSessionsMonthlyDuration ?? 0);
            if (sttRro != null && sttRro.OfflineSupported)
            {
                // The register counts as offline when its next local offline number is above 1; a
                // null number compares false.
                IsOffline = rro.StateResponse.OfflineNextLocalNum > 1;

                DateTime dtBeg, dtLastBeg, dtLastEnd, dtTmp;
                bool isUsing;

                // Missing store dates become DateTime.MinValue, so comparisons still work and an
                // absent last start can be detected below.
                dtBeg = Core.DataAccess.Store.GetDateBeginOfflineCheckByRRO(RroID) ?? DateTime.MinValue;
                dtLastBeg = Core.DataAccess.Store.GetLastDateBeginOfflineCheckByRRO(RroID) ?? DateTime.MinValue;
                dtLastEnd = Core.DataAccess.Store.GetLastDateEndOfflineCheckByRRO(RroID) ?? DateTime.MinValue;

                // Takes the later of the offline-check start and the last end. If the last end is
                // later or equal, the current span is zero; otherwise the span runs from the start
                // to now, e.g. start 10:00, last end 09:00, now 22:00 gives 12 h, which is also
                // added to the monthly total.
                dtTmp = dtBeg > dtLastEnd ? dtBeg : dtLastEnd;

                isUsing = dtTmp.Equals(dtLastEnd);

                DtBegOfflineMode = dtTmp;

                TimeSpan cur_tsOfflineHr = dt - (isUsing ? dt : DtBegOfflineMode);

                tsOfflineMin = tsOfflineMin + (dt - (isUsing ? dt : DtBegOfflineMode));

                // The 36 h limit applies to the current span and the 168 h limit to the monthly
                // total; the start date is pushed forward by 168 h when the monthly limit is
                // reached, otherwise by 36 h.
                if (IsOffline && (cur_tsOfflineHr >= TimeSpan.FromHours(36) || tsOfflineMin >= TimeSpan.FromHours(168)))
                {
                    DtBegOfflineMode = DtBegOfflineMode.AddHours(tsOfflineMin >= TimeSpan.FromHours(168) ? 168 : 36);
                    if (!IsBlocked)
                    {
                        IsBlocked = true;
                    }
                }

                TimerUsing36Hours = FormStrFromTime(cur_tsOfflineHr);
                TimerUsing168Hours = FormStrFromTime(tsOfflineMin);

                // Shows only the time when the last offline start was today, otherwise the date as
                // well; while still offline only the start is shown.
                string tStr = dtLastBeg.Date == DateTime.Now.Date ? "HH:mm" : "dd.MM.yy HH:mm";
                OfflineTime = dtLastBeg == DateTime.MinValue ? "" : IsOffline ? "з " + dtLastBeg.ToString(tStr) : "з " + dtLastBeg.ToString(tStr) + " по " + dtLastEnd.ToString(tStr);
                // The count is the next local number minus one, with null or 0 giving 0.
                CntOfflineCheck = (sttRro.OfflineNextLocalNum == null || sttRro.OfflineNextLocalNum == 0) ? 0 : (sttRro.OfflineNextLocalNum - 1).Value;
                OfflineUsingTimerStr = (IsBlocked || IsOffline) ? "Використано " + TimerUsing36Hours + "/36 год, " + TimerUsing168Hours + "/168 год " : string.Empty;
                return;
            }
            else
            {
                // Without offline support, the 36 h counter and the usage string both show zero
                // time, while the 168 h counter still reflects the monthly duration.
                OfflineUsingTimerStr = TimerUsing36Hours = "00 год 00 хв";
                TimerUsing168Hours = FormStrFromTime(tsOfflineMin);
                OfflineTime = "";
                CntOfflineCheck = 0;
            }
        }
    }
}
