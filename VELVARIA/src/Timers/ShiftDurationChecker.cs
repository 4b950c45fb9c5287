/*
 * Watches an open cash register shift once a minute and closes it automatically late on the day
 * the shift started. DetermineCurrentPeriod classifies the current moment from the start time
 * passed to Start and a configured time of day. In that alert window, the tick handler runs at
 * most once every five minutes. It first calls GetLostOprByShift when the register is online.
 * Then, if the register info allows auto closing and the shift is open, it warns the user and
 * closes the shift behind a wait box, with interface and printing modes switched on. After a
 * successful close it resets the register state and shows the shop list. A per-day marker limits
 * this to one attempt per calendar day.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using VELVARIA.LANLAREL;
using VELVARIA.Core.Utils;
using VELVARIA.Core.Infrastructure;
using VELVARIA.MainHelpers;
using VELVARIA.Core.Models;
using VELVARIA.ViewModels;
using Newtonsoft.Json;

namespace VELVARIA.Timers
{

    public class ShiftDurationChecker
    {
        readonly DispatcherTimer timer;
        /// <summary>
        /// Keeps a second tick from starting while one is still running; it is cleared in the outer
        /// finally, so an early return or an exception cannot leave it set.
        /// </summary>
        bool timerInProgress;
        DateTime shiftStartTime;
        /// <summary>
        /// Time of day from which the alert period begins; with the defaults 23 and 54 it is
        /// 23:54:00.
        /// </summary>
        readonly TimeSpan alertStartTime;
        /// <summary>
        /// Date of the last auto-close attempt; it starts at DateTime.MinValue, which no real date
        /// equals, so the first day qualifies.
        /// </summary>
        DateTime autoClosedDay;
        /// <summary>
        /// alertPeriod and penalPeriod are recomputed at the start of every tick by
        /// DetermineCurrentPeriod.
        /// </summary>
        bool alertPeriod;
        bool penalPeriod;
        /// <summary>
        /// Left at DateTime.MinValue until the first alert pass, so the five-minute check lets that
        /// first pass through.
        /// </summary>
        DateTime lastTimeMessageShowed;
        string WarningText = "Увага!\nЗміна буде закрита автоматично о 23:55.\nНе зареєстрований чек в ДПС\nбуде видалено";

        public ShiftDurationChecker()
        {
            timer = new DispatcherTimer(DispatcherPriority.Background);
            timer.Interval = TimeSpan.FromMinutes(1);
            timer.Tick += Timer_Tick;
            // Defaults used when a register parameter is missing or not an integer; the hour and
            // the minute are overridden independently of each other.
            long autoCloseHour = 23;
            long autoCloseMinute = 54;

            string strVal;
            if (LANLARELApi.GetCrtParam(0, "AUTOCLOSING_HOUR", out strVal))
            {
                if (long.TryParse(strVal, out long localVal))
                    autoCloseHour = localVal;
            }
            if (LANLARELApi.GetCrtParam(0, "AUTOCLOSING_TIME", out strVal))
            {
                if (long.TryParse(strVal, out long localVal))
                    autoCloseMinute = localVal;
            }



            autoClosedDay = DateTime.MinValue;
            // E.g. AUTOCLOSING_HOUR "22" with AUTOCLOSING_TIME missing gives 22:54:00; an hour of
            // 24 or more gives a span no TimeOfDay can exceed, so the alert period never starts.
            alertStartTime = TimeSpan.FromHours(autoCloseHour) + TimeSpan.FromMinutes(autoCloseMinute);
        }

        /// <summary>
        /// The start time fixes the shift's calendar day; once the date moves past it, the penal
        /// period stops all auto-close work.
        /// </summary>
        public void Start(DateTime startTime)
        {
            timer.Start();
            shiftStartTime = startTime;
        }

        public void Stop()
        {
            timer.Stop();
        }

        void Timer_Tick(object sender, EventArgs e)
        {
            if (timerInProgress)
                return; // overlapped calls are denied
            timerInProgress = true;

            try
            {
                DetermineCurrentPeriod();
                if (!penalPeriod && alertPeriod)
                {
                    // Показываем сообщение только через 5 минут после последнего
                    TimeSpan diffLM = DateTime.Now - lastTimeMessageShowed;
                    // Returning here still runs the finally block that clears timerInProgress, and
                    // lastTimeMessageShowed is left unchanged, so later ticks keep comparing
                    // against the same moment.
                    if (diffLM.TotalMinutes < 5)
                        return;

                    // Если сегодня ещё не закрывали кассу автоматически то закрываем
                    if (autoClosedDay != DateTime.Now.Date)
                    {
                        // Falls back to 0 when no RRO is loaded, and 0 skips the GetLostOprByShift
                        // step below.
                        var NumFiscal = LANLARELApi.CurrentRegister?.RRO?.NumFiscal ?? 0;
                        // Сначала проверяем, нет ли непереданных операций по смене
                        if (NumFiscal != 0 && !LANLARELApi.CurrentRegister.OfflineMode)
                        {
                            CmdCashRegisterStateResp rroStat = LANLARELApi.GetRROState(NumFiscal);
                            MainData.GetLostOprByShift(NumFiscal, rroStat, false, null, false);
                        }

                        if (LANLARELApi.CurrentRegister.RRO?.info != null)
                        {
                            if (LANLARELApi.CurrentRegister.RROState?.ShiftState == ShiftState.Opened)
                            {
                                if (LANLARELApi.CurrentRegister.RRO?.info?.AutoClosing == true
                                    && LANLARELApi.CurrentRegister.RROState?.ShiftState == ShiftState.Opened)
                                {
                                    // Показываем пользователю предупреждение, что в 23:55 закроется автоматически
                                    WarningText = "Увага!\nЗміна буде закрита автоматично о 23:55.\nНе зареєстрований чек в ДПС\nбуде видалено";
                                    Logger.LogInfo(WarningText);

                                    MainData.RunSafeMetodInMainProc(() => { LANLARELMessageBox.ShowOkTimer(WarningText, 60000); });

                                    // The current modes are saved so the finally block can restore
                                    // them whatever happens during the close.
                                    bool noPrintMode = MainData.NoPrintMode;
                                    bool noIntMode = MainData.NoInterfaceMode;
                                    try
                                    {
                                        // The shift id is copied first because an online close
                                        // clears DbShiftId below, while ResetCashRegisterState
                                        // still needs the original value.
                                        string guid_shift = LANLARELApi.CurrentRegister.DbShiftId.ToString();
                                        bool ret = false;
                                        RROViewModel CurrentCashRegister = null;

                                        MainData.NoInterfaceMode = true;
                                        MainData.NoPrintMode = true;
                                        // ret stays false if CloseShift fails or throws inside the
                                        // wait box, which skips the success branch.
                                        MainData.RunActionWithWaitBox(() =>
                                        {
                                            try
                                            {
                                                MainData.RunSafeMetodInMainProc(() =>
                                                {
                                                    CurrentCashRegister = new RROViewModel(LANLARELApi.CurrentRegister.RRO.info);
                                                    MainData.ServiceOutput(CurrentCashRegister, true);
                                                });
                                                // Only the boolean result is used; the report and
                                                // error outputs are discarded.
                                                ret = LANLARELApi.CloseShift(LANLARELApi.CurrentRegister.DbShiftId, MainData.LoginData.UserId, null, out Report report, out string stringError);
                                            }

                                            catch (Exception ex)
                                            {
                                                Logger.LogException(ex);
                                            }
                                        }, $"Зачекайте, будь ласка, відбувається автоматичне закриття зміни");

                                        if (ret)
                                        {
                                            string strRes = $"Зміна для каси з фіскальним номером \"{NumFiscal}\" закрита автоматично";
                                            Logger.LogInfo(strRes);
                                            if (!LANLARELApi.CurrentRegister.OfflineMode)
                                            {
                                                // In offline mode the register keeps its shift id
                                                // and RRO reference; they are cleared only online,
                                                // where the login data's RRO is also cleared.
                                                LANLARELApi.CurrentRegister.DbShiftId = Guid.Empty;
                                                MainData.LoginData.RRO = LANLARELApi.CurrentRegister.RRO = null;
                                            }
                                            MainHelper.Instance.ResetCashRegisterState(NumFiscal, Guid.Parse(guid_shift));
                                            MainData.RunSafeMetodInMainProc(() =>
                                            {
                                                // Interface mode is restored here on the main thread
                                                // before the shop list is shown, and the finally
                                                // block restores it again.
                                                MainData.NoInterfaceMode = noIntMode;
                                                var vm = ServiceLocator.Get<UC.UCListOfShops>();
                                                MainHelper.Instance.MainWindowViewModel.CurrentViewModel = null;
                                                vm.IsNeedUpdate = true;
                                                MainHelper.Instance.MainWindowViewModel.CurrentViewModel = vm;
                                                LANLARELMessageBox.ShowOK(strRes);
                                            });
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.LogException(ex);
                                    }
                                    finally
                                    {
                                        // Set in finally, so a close that failed or threw still
                                        // counts as today's attempt and is not retried until the
                                        // next day.
                                        autoClosedDay = DateTime.Now.Date;

                                        MainData.NoPrintMode = noPrintMode;
                                        MainData.NoInterfaceMode = noIntMode;
                                    }
                                }
                            }
                        }
                    }

                    // Reached after every alert pass that got past the five-minute check, whether
                    // or not a close was attempted.
                    lastTimeMessageShowed = DateTime.Now;
                }
            }
            finally
            {
                timerInProgress = false;
            }
        }

        void DetermineCurrentPeriod()
        {
            // Any date other than the shift's start date counts as penal; for example, a shift
            // opened yesterday and checked after midnight turns the alert period off.
            penalPeriod = DateTime.Now.Date != shiftStartTime.Date;
            if (penalPeriod)
            {
                alertPeriod = false;
                return;
            }

            // With alertStartTime 23:54:00, a tick at 23:54:30 enters the alert period, while one
            // at exactly 23:54:00 does not, because the comparison is strict.
            alertPeriod = DateTime.Now.TimeOfDay > alertStartTime;
        }
    }
}
