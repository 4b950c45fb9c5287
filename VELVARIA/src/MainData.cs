/*
 * Static state and entry points that connect the cash-register client's windows to the
 * fiscal-server API (LANLARELApi), the local store and the signing library. Login builds
 * certificate lists from a directory or a token, checks the key and password, and then restores
 * the user's last open shift. OpenShift, RegisterCheck and CloseShift each first try to leave
 * offline mode and check the offline lock. They then take the IsRunningLanlarelOpr flag, so a
 * second fiscal-server operation started meanwhile returns false. While offline, a ten-second
 * timer pings the server and, after repeated successful pings, RunReturnToOnlineProc sends the
 * offline documents; GetLostOprByShift reconciles local shifts and receipts with the server state.
 * Work that touches windows goes to the UI thread through RunSafeMetodInMainProc.
 */
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Services;
using VELVARIA.Core.Utils;
using VELVARIA.Crypt;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.MainHelpers;
using VELVARIA.UC;
using VELVARIA.ViewModels;
using VELVARIA.Views;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

#nullable enable

namespace VELVARIA
{
    #region MainData Class
    public class MainData
    {
        #region Константы
        private const int EtalonCountTrySuccessPing = 2; //Будем считать, что связь есть, если она есть 2 раза подряд
        /// <summary>
        /// Set by OfflineTimedEvent while one check is running, so an overlapping timer tick, or
        /// the direct call from RunOfflineTimer, returns without starting a second check.
        /// </summary>
        private static bool IsRunning = false;
        /// <summary>
        /// Ensures RunOfflineTimer subscribes OfflineTimedEvent to SrvSttTimer only once; later
        /// calls only re-enable the timer, so the handler is not attached twice.
        /// </summary>
        private static bool TimerInited = false;
        /// <summary>
        /// Milliseconds passed to LANLARELApi.CmdServerState by CheckIsCanTryReturnToOnline;
        /// OpenShift, CloseShift and RegisterCheck also pass it to TryReturnToOnline.
        /// </summary>
        public const int TimeoutTryRetToOnline = 3000;
        #endregion // Константы

        #region Статические переменные
        /// <summary>
        /// Guards IsRunning in OfflineTimedEvent and the OfflineMode switch after a successful
        /// offline send; RunOfflineTimer also passes it as the sender when it calls the handler
        /// directly.
        /// </summary>
        private static object MainLocker = new object();
        /// <summary>
        /// Guards IsRunningLanlarelOpr. CloseShift also sends the Z-report while holding it.
        /// </summary>
        private static object LANLARELOperationLocker = new object();
        /// <summary>
        /// Taken by TryReturnToOnline when it disables SrvSttTimer before a return attempt and
        /// re-enables it afterwards.
        /// </summary>
        private static object ServerStateTimerLocker = new object();
        /// <summary>
        /// DateTime.MinValue means no return-to-online check cycle is running.
        /// RunReturnToOnlineProc sets it to the current time on its first attempt, and
        /// CheckIsCanTryReturnToOnline measures its one- and two-minute waits from it. A failed
        /// ping or the end of an attempt sets it back to MinValue.
        /// </summary>
        private static DateTime LastSuccessPingFSKOTime = DateTime.MinValue;
        /// <summary>
        /// Successful pings counted in the current check cycle. CheckIsCanTryReturnToOnline resets
        /// it to zero when it finds the cycle start at MinValue.
        /// </summary>
        private static int TrySuccessPingCounter = 0;
        private static object TimeCheckLocker = new object();
        private static object LoadLostOperationsLocker = new object();
        /// <summary>
        /// True while one fiscal-server operation (return to online, open shift, close shift,
        /// register check) is running. A caller that finds it set returns false at once instead of
        /// waiting, and it clears the flag in its finally block only if it set the flag itself.
        /// </summary>
        private static bool IsRunningLanlarelOpr = false;
        private static object SignOperationLocker = new object();
        /// <summary>
        /// Password entered for an operation by GetOprPwd. It is kept until ClearOprTmpInfo clears
        /// it, and it is written under SignOperationLocker.
        /// </summary>
        private static SecureString? oprPwd = null;
        public static bool NoUseTokenMode = false;
        public static bool ShowReportAdditionInfo;
        public static bool NoInterfaceMode;
        public static bool NoPrintMode;
        /// <summary>
        /// Set to the RRO fiscal number by OpenShift and CloseShift before they start their work.
        /// </summary>
        public static long CurrentUpdateRROID = 0;
        public static bool grpsign_no_ask;
        /// <summary>
        /// Bytes of the last certificate that GetCertLst listed for file keys; GetCertPairs matches
        /// container certificates against it, and SaveParam stores it as CERTIF. mCertBufferToken
        /// plays the same role for tokens.
        /// </summary>
        public static byte[]? mCertBuffer;
        public static byte[]? mCertBufferToken;
        private static byte[]? certSKeyBuffer;
        private static string? certSKeyPwd;
        private static ACSKType signCertType;
        private static UACertInfo? certInfo;
        #endregion // Статические переменные

        #region Статические поля
        /// <summary>
        /// Ten-second timer that runs OfflineTimedEvent while the register is offline.
        /// RunOfflineTimer creates and wires it once.
        /// </summary>
        public static System.Timers.Timer SrvSttTimer;
        public static CultureInfo CultureEnUS = CultureInfo.CreateSpecificCulture("en-US");
        /// <summary>
        /// Holds two single-instance mutexes: InitInstance and TermInstance use slot 0 for type 1
        /// and slot 1 for type 3.
        /// </summary>
        private static object[] MtxDuplicateStartApp = new object[2];
        /// <summary>
        /// Tax objects received from the server after login, or the stored copy if that request
        /// fails. OpenShift copies the receipt settings of the matching entity from here into
        /// LoginData.TaxItem.
        /// </summary>
        public static TaxObjectItem[]? TaxObjectItems = null;
        public static LANLARELLoginData LoginData = new LANLARELLoginData();
        /// <summary>
        /// Receipt that RegisterCheck is currently sending. A forced close of the offline session
        /// deletes it if it is still fiscalising, and RegisterCheck's finally block sets it back to
        /// null.
        /// </summary>
        private static Receipt? CurrentFiscalisingReceipt = null;
        public static bool isForceCloseOfflineMode = false; //Ознака, що було примусове закриття офлайн режиму на іншому пристрої

        /// <summary>
        /// Display names for the file and token certificate lists. They are index-aligned with
        /// mLstCerts and mLstCertsToken and are changed only under _itemsLock.
        /// </summary>
        public static ObservableCollection<NameViewModel> mLstCertCmb = new ObservableCollection<NameViewModel>();
        public static ObservableCollection<NameViewModel> mLstCertTokenCmb = new ObservableCollection<NameViewModel>();
        public static object _itemsLock = new object();
        /// <summary>
        /// Certificates found by the last GetCertLst call. Indexes chosen in the UI point into
        /// these lists, so they are rebuilt together with the name collections.
        /// </summary>
        public static List<CertPair>? mLstCerts = new List<CertPair>();
        public static List<CertPair>? mLstCertsToken = new List<CertPair>();
        /// <summary>
        /// Token that holds the key of the selected token certificate. FindToken sets it, and it is
        /// null when no token is found.
        /// </summary>
        public static UADonglesTokenInfo? _Token = null;
        /// <summary>
        /// Runs WorkerTokenProc. Setting StopTokenThread ends that loop after the next signal of
        /// evtThToken.
        /// </summary>
        public static Thread? TokenThread = null;
        public static bool StopTokenThread = false;
        /// <summary>
        /// Created signalled, so the token worker's first wait returns at once. Each Set lets
        /// exactly one FindToken call run.
        /// </summary>
        public static AutoResetEvent evtThToken = new AutoResetEvent(true);
        /// <summary>
        /// Number of retries FindToken has made while the certificate parser returned code 2.
        /// Retries stop after five.
        /// </summary>
        private static int cntWaitLoadTokenLib = 0;

        /// <summary>
        /// Статическое поле делегата вызова процедуры отображения найденного токена (т.к. в рамках одного потока искать его нельзя)
        /// </summary>
        public static SafeShowTokenNmDlg? SafeShowTokenNm;
        #endregion // Статические поля

        #region Статические свойства
        private static RroError _lastError = new RroError();

        public static BarcodeScanerManager? BarcodeScanerManager { get; set; }

        /// <summary>
        /// Остання помилка
        /// </summary>
        public static RroError LastError { get => _lastError; set => _lastError = value; }
        #endregion // Статические свойства

        #region Статические команды   

        /// <summary>
        /// Shows LastError's message on the UI thread when its state is anything other than
        /// ErrorStt.None. SignFuncEx replaces LastError with a new RroError after each successful
        /// signature.
        /// </summary>
        public static void ShowMsgIfNoAccBySignErr()
        {
            if (LastError!.State != ErrorStt.None)
            {
                RunSafeMetodInMainProc(() =>
                {
                    LANLARELMessageBox.Show(LastError.errMsg);

                });


            }

        }

        /// <summary>
        /// Drops the per-operation password unless the ISSTORESEANSPWD parameter parses as true.
        /// For example, "true" keeps oprPwd, while "false", an empty value or an unparsable value
        /// clears it. IsForced, used by LoginEx, clears it regardless of the parameter. The lock is
        /// the one GetOprPwd uses when it stores a new password.
        /// </summary>
        public static void ClearOprTmpInfo(bool IsForced = false)
        {
            lock (SignOperationLocker)
            {
                bool IsStopSavePass = false;
                string strSavePwd = string.Empty;
                if (!IsForced && GetCrtParam(0, "ISSTORESEANSPWD", out strSavePwd) && strSavePwd.Length > 0)
                {
                    bool.TryParse(strSavePwd, out IsStopSavePass);
                }
                if (!IsStopSavePass || IsForced)
                {
                    // Clear wipes the secure string's content before the reference is dropped, so
                    // any other holder of the same instance also sees it empty.
                    oprPwd?.Clear();
                    oprPwd = null;
                }
            }
        }

        /// <summary>
        /// Looks the user up by ID together with the first logged-in certificate's key identifier
        /// and type; with no certificates it passes null and 0. A found user's FIO is reformatted
        /// by TextUtil.GenerateFIO before it is returned.
        /// </summary>
        public static User? GetUserByID(string userID)
        {
            UserEngine serv = ServiceLocator.Get<UserEngine>();
            bool IsUseCert = LoginData?.Certs != null && LoginData.Certs.Count > 0 ? true : false;
            User? user = serv.GetUserByID(userID, IsUseCert ? LoginData.Certs[0].CertInfo.subjectKeyIdentifier : null, IsUseCert ? LoginData.Certs[0].CertInfo.Type : 0);
            if (user != null)
                user.FIO = TextUtil.GenerateFIO(user.FIO);
            return user;
        }

        /// <summary>
        /// Runs act on the UI thread. On that thread a synchronous call runs act directly, while an
        /// asynchronous call posts it through MainHelper. From other threads the call is sent
        /// (waiting) or posted. With isAsync the caller returns before act runs, so variables that
        /// act sets are still at their defaults.
        /// </summary>
        public static void RunSafeMetodInMainProc(Action act, bool isAsync = false)
        {
            try
            {
                // Application.Current is null when no WPF application object exists. In that case
                // the call goes through the MainHelper dispatcher path below.
                if (Application.Current != null && Application.Current.Dispatcher.CheckAccess())
                {
                    if (isAsync)
                        MainHelper.Instance.Post(act);
                    else
                        act();
                }
                else
                {
                    if (isAsync)
                        MainHelper.Instance.Post(act);
                    else
                        MainHelper.Instance.Send(act);
                }
            }
            catch (Exception ex)
            {
                // Exceptions that reach here are logged and not rethrown, so a caller that reads a
                // result captured by act sees its initial value, such as false.
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Вывод сообщения
        /// </summary>
        /// <param name="message">Текст сообщения</param>
        /// <returns>Результат</returns>
        private static bool UserMessageBoxCallbackEx(string message)
        {
            // Returns true only when the message box closes with OK.
            bool ret = false;

            if (LANLARELMessageBox.Show(message.ToString()!, App.UVAGA_MESSAGE, MessageBoxButton.OK) == MessageBoxResult.OK)
                ret = true;

            return ret;
        }
        /// <summary>
        /// Shows the box synchronously on the UI thread from any thread. If showing it throws, the
        /// exception is logged and false is returned.
        /// </summary>
        public static bool UserMessageBoxCallback(string message)
        {
            bool ret = false;

            RunSafeMetodInMainProc(() =>
            {
                ret = UserMessageBoxCallbackEx(message);
            });

            return ret;
        }

        /// <summary>
        /// Запрос информации от пользователя
        /// </summary>
        /// <param name="message">Текст запроса</param>
        /// <returns>True - согласен, false - отказ</returns>
        private static bool UserQueryBoxCallbackEx(string message, MessageBoxImage image = MessageBoxImage.Information, bool OkWithTimerNoQuestion = false)
        {
            // With OkWithTimerNoQuestion set, nothing is asked: ShowOkTimer shows the text with a
            // 60000 ms timer and true is returned. Otherwise the result is true only for a Yes
            // answer.
            bool ret = false;

            if (!OkWithTimerNoQuestion)
            {
                if (LANLARELMessageBox.Show(message.ToString()!, App.UVAGA_MESSAGE, MessageBoxButton.YesNo, image) == MessageBoxResult.Yes)
                    ret = true;
            }
            else
            {
                LANLARELMessageBox.ShowOkTimer(message.ToString()!, 60000);

                return true;
            }



            return ret;
        }

        /// <summary>
        /// imgType is matched against the numeric values of MessageBoxImage, and values that match
        /// nothing fall back to Information. For example, 64 gives Information and 32 gives
        /// Question, the value TryReturnToOnline passes for its question about ending the offline
        /// session.
        /// </summary>
        public static bool UserQueryBoxCallback(string message, int imgType = 64, bool OkWithTimerNotQuestion = false)
        {
            bool ret = false;
            MessageBoxImage img = MessageBoxImage.Information;

            foreach (var i in Enum.GetValues(typeof(MessageBoxImage)))
            {
                if ((int)i == imgType)
                {
                    img = (MessageBoxImage)i;
                    break;
                }
            }

            RunSafeMetodInMainProc(() =>
            {
                ret = UserQueryBoxCallbackEx(message, img, OkWithTimerNotQuestion);
            });

            return ret;
        }

        /// <summary>
        /// Shows an animated wait window on the UI thread while action runs on a worker task. An
        /// empty strWaitText is replaced by a default wait message. Errors from the action or the
        /// window are logged here and do not reach the caller.
        /// </summary>
        public static bool RunActionWithWaitBox(Action action, string strWaitText)
        {
            bool ret = false;

            try
            {
                RunSafeMetodInMainProc(() =>
                {
                    IWaiter? waitWindow = ServiceLocator.Get<IWaitWindowFactory>().CreateAnimatedWaitWindow(string.IsNullOrEmpty(strWaitText) ? "Зачекайте..." : strWaitText);

                    try
                    {
                        if (waitWindow != null)
                            waitWindow.ShowWaiter();

                        // The UI thread polls the task every 10 ms and pumps messages with
                        // DoEvents, so the wait window keeps drawing. An exception thrown by the
                        // action comes out of Wait and is logged by the catch below.
                        Task? load_docs_task = Task.Run(action);
                        while (!load_docs_task.Wait(10))
                            WPFHelper.DoEvents();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                    finally
                    {
                        try
                        {
                            // Closing runs in finally with its own empty catch, so the window is
                            // closed even when the action failed, and a failure to close is
                            // ignored.
                            if (waitWindow != null)
                                waitWindow.CloseWaiter();

                            waitWindow = null;
                        }
                        catch
                        {
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return ret;
        }

        /// <summary>
        /// Reads a cash-register parameter through CrtParams, with its stored type. Any exception
        /// is logged with the arguments and gives false with empty out values.
        /// </summary>
        public static bool GetCrtParam(long CashId, string prmName, out string prmVal, out string prmType)
        {
            string retText = string.Empty;
            prmVal = prmType = string.Empty;
            bool ret = false;

            try
            {
                ret = new CrtParams().GetCrtParam(CashId, prmName, out prmVal, out prmType);
            }
            catch (Exception ex)
            {
                Logger.LogError("GetCrtParam(" + CashId + "," + prmName + ")", ex.GetBaseException().Message);
            }

            return ret;
        }

        /// <summary>
        /// Two-argument reads, used throughout this class with cash ID 0, go to LANLARELApi rather
        /// than CrtParams.
        /// </summary>
        public static bool GetCrtParam(long fiscalNumberRRO, string prmName, out string prmVal)
        {
            return VELVARIA.LANLAREL.LANLARELApi.GetCrtParam(fiscalNumberRRO, prmName, out prmVal);
        }
        /// <summary>
        /// The cast to dynamic makes the choice of LANLARELApi.SetCrtParam overload depend on the
        /// runtime type of prmVal. SaveParam and LoginEx rely on this when they pass strings, byte
        /// arrays and booleans through this one method.
        /// </summary>
        public static bool SetCrtParam(long fiscalNumberRRO, string prmName, object prmVal)
        {
            return VELVARIA.LANLAREL.LANLARELApi.SetCrtParam(fiscalNumberRRO, prmName, (dynamic)prmVal);
        }

        /// <summary>
        /// Typed write through CrtParams. On an exception it logs the name, value and type and
        /// returns false.
        /// </summary>
        public static bool SetCrtParam(long fiscalNumberRRO, string prmName, string prmVal, string prmType)
        {
            bool ret = false;

            try
            {
                ret = new CrtParams().SetCrtParam(fiscalNumberRRO, prmName, prmVal, prmType);
            }
            catch (Exception ex)
            {
                Logger.LogError("SetCrtParam(" + fiscalNumberRRO + "," + prmName + "," + prmVal + "," + prmType + ")", ex.GetBaseException().Message);
            }

            return ret;
        }

        public static bool GetUserParam(string userID, string prmName, out string prmVal)
        {
            return VELVARIA.LANLAREL.LANLARELApi.GetUserParam(userID, prmName, out prmVal);
        }

        /// <summary>
        /// This helper and the user-parameter helpers below wrap UserParamsEngine the same way: a
        /// new engine for each call, and any exception logged with the arguments and turned into
        /// false.
        /// </summary>
        public static bool GetUserParamByBusinessUnitId(int businessUnitId, string prmName, out string prmVal)
        {
            prmVal = string.Empty;
            bool ret = false;

            try
            {
                ret = new UserParamsEngine().GetUserParamByBusinessUnitId(businessUnitId, prmName, out prmVal);
            }
            catch (Exception ex)
            {
                Logger.LogError("GetUserParamByBusinessUnitID(" + businessUnitId + "," + prmName + ")", ex.GetBaseException().Message);
            }

            return ret;
        }

        public static bool SetUserParam(string userID, string prmName, string prmVal)
        {
            bool ret = false;

            try
            {
                ret = new UserParamsEngine().SetUserParam(userID, prmName, prmVal);
            }
            catch (Exception ex)
            {
                Logger.LogError("SetUserParam(" + userID + "," + prmName + "," + prmVal + ")", ex.GetBaseException().Message);
            }

            return ret;
        }

        public static bool SetUserParamByBusinessUnitId(int businessUnitId, string prmName, string prmVal)
        {
            bool ret = false;

            try
            {
                ret = new UserParamsEngine().SetUserParamByBusinessUnitId(businessUnitId, prmName, prmVal);
            }
            catch (Exception ex)
            {
                Logger.LogError("SetUserParamByBusinessUnitId(" + businessUnitId + "," + prmName + "," + prmVal + ")", ex.GetBaseException().Message);
            }

            return ret;
        }

        public static bool ClearUserParamByBusinessUnitId(int businessUnitId, string prmName)
        {
            bool ret = false;

            try
            {
                ret = new UserParamsEngine().ClearParamByBusinessUnitId(businessUnitId, prmName);
            }
            catch (Exception ex)
            {
                Logger.LogError("ClearUserParamByBusinessUnitId(" + businessUnitId + "," + prmName + ")", ex.GetBaseException().Message);
            }

            return ret;
        }

        /// <summary>
        /// Доотримати стан зміни з ДФС, по зміні з RRO
        /// </summary>
        /// <param name="FiscalNumberRRO">Фіскальний номер РРО</param>
        /// <param name="state">Стан ПРРО</param>
        /// <param name="LastShiftID">Ідентифікатор зміни (якщо не задано - береться остання зміна по ПРРО)</param>
        private static void FixCloseShiftStatus(long FiscalNumberRRO, CmdCashRegisterStateResp state, Guid? LastShiftID = null)
        {
            // Reopens the local record of the last shift (DateEnd set back to null) when the
            // server reports the shift open and the store flags that shift as offline. When
            // LastShiftID is null or empty, both the shift ID and the offline flag come from
            // Store.GetLastShiftId.
            IShiftEngine shiftEng = ServiceLocator.Get<IShiftEngine>();
            bool isOffline = false;

            Guid? curDBLastShiftID = (LastShiftID == null || LastShiftID == Guid.Empty) ? (Guid?)Core.DataAccess.Store.GetLastShiftId(FiscalNumberRRO, out isOffline, true) : LastShiftID;


            if (state.ShiftState == ShiftState.Opened && isOffline && curDBLastShiftID != null && curDBLastShiftID != Guid.Empty)
            {
                var shift = shiftEng.GetRecord(curDBLastShiftID.Value);
                if (shift != null)
                {
                    shift.DateEnd = null;
                    shiftEng.UpdateRecord(shift);
                }
            }


        }
        #endregion // Статические команды   
        #region Обработка и проверки перед проведением операций
        /// <summary>
        /// Runs on the UI thread. When offline, it first refreshes the offline-timer panel for the
        /// RRO (0 means the current register's RRO). It then refuses with an error box and false if
        /// the main window is in lock mode, meaning the offline time limit has been used up.
        /// </summary>
        private static bool CheckRROLockMode(long rroID = 0)
        {
            bool ret = true;
            RunSafeMetodInMainProc(() =>
            {
                try
                {
                    long checkRroId = rroID == 0 ? LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0 : rroID;
                    if (LANLARELApi.CurrentRegister.OfflineMode && MainHelper.Instance.MainWindowViewModel != null && !MainHelper.Instance.MainWindowViewModel.IsLockMode)
                    {
                        MainHelper.Instance.MainWindowViewModel.FillOfflineTimerPanelData(checkRroId);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }

                // This is read after the panel refresh, so a lock that the refresh applies takes
                // effect on this same call.
                if (MainHelper.Instance.MainWindowViewModel?.IsLockMode ?? false)
                {
                    LANLARELApi.LastError = "Проведення розрахункових операцій заблоковано у зв’язку з використаним лімітом часу у офлайн режимі. Реєстрація розрахункових операцій буде можлива за умови відновлення зв’язку між ПРРО та фіскальним сервером";
                    LANLARELMessageBox.Show(LANLARELApi.LastError, "", MessageBoxButton.OK, MessageBoxImage.Error);
                    ret = false;
                }
            });

            return ret;
        }

        /// <summary>
        /// Проверить, не означает ли ошибка, что ПРРО снят с регистрации, и сообщить об этом пользователю
        /// </summary>
        /// <param name="msg">Текст ошибки</param>
        /// <returns>True - ПРРО снят с регистрации</returns>
        private static bool ParseErrIfRroDeactivate(string msg)
        {
            // Lost-connection messages are never treated as deregistration. Other messages count
            // when they contain the not-registered text for the current RRO while a DB shift is
            // set, or when LANLARELApi.IsRRODeactivate reports the RRO deactivated. Errors during
            // the check are logged and give false.
            IShiftEngine shiftEngine = ServiceLocator.Get<IShiftEngine>();
            long currentRROid = LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0;
            try
            {
                if (!msg.Contains("Відсутній зв'язок з фіскальним сервером"))
                {
                    if ((msg.Contains(ConstStrings.RRONotRegister(currentRROid)) && LANLARELApi.CurrentRegister.DbShiftId != Guid.Empty) || LANLARELApi.IsRRODeactivate(currentRROid))
                    {
                        LANLARELApi.LastError = ConstStrings.RROCloseRegister(currentRROid);
                        RunSafeMetodInMainProc(() =>
                        {
                            LANLARELMessageBox.Show(LANLARELApi.LastError);
                        });

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Passed to LANLARELApi.CloseShift. It shows the Z-report confirmation dialog and returns
        /// the dialog service's result.
        /// </summary>
        private static bool? ShowZReportCallbackFunc(Report zrep)
        {
            return ServiceLocator.Get<IWindowDialogService>().ShowDialog("Z-звіт", new ZReportConfirmViewModel(zrep));
        }
        /// <summary>
        /// Resets the register's counters, marks the shift closed and drops MainHelper's shift,
        /// register and business unit, then shows the shop list so the user must open a new shift.
        /// </summary>
        public static void ForceCloseClosedShift()
        {
            //Примусове закриття зміни та реєстрам каси
            Logger.LogInfo("ForceCloseClosedShift");
            MainHelper.Instance.CurrentCashRegister?.Reset();
            if (MainHelper.Instance.OpenedShift != null)
            {
                MainHelper.Instance.OpenedShift.IsOpened = false;
            }

            MainHelper.Instance.OpenedShiftRRONmae = null;
            MainHelper.Instance.OpenedShift = null;
            MainHelper.Instance.CurrentCashRegister = null;
            MainHelper.Instance.CurrentBusinessUnit = null;
            MainHelper.Instance.MainWindowViewModel.CurrentViewModel = ServiceLocator.Get<UCListOfShops>();
        }


        /// <summary>
        /// Returns false when no RRO is selected (fiscal number 0) or when the RRO is reported
        /// deactivated; in the second case it also shows the closed-registration message.
        /// </summary>
        public static bool IsCurrentRroRegisterOnFSCO()
        {
            long rroID = LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0;
            if (rroID == 0)
                return false;

            if (LANLARELApi.IsRRODeactivate(rroID))
            {
                RunSafeMetodInMainProc(() =>
                {
                    LANLARELMessageBox.Show(ConstStrings.RROCloseRegister(rroID));
                });
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the current shift's last service-issue receipt still in Fiscalising status and, if
        /// there is none, the last service-deposit one. The loop makes at most two queries, and
        /// null means neither kind is pending.
        /// </summary>
        public static Receipt? CheckNoSendLastReceiptServiceInputOutput()
        {
            var receiptEngine = ServiceLocator.Get<IReceiptEngine>();
            Receipt? ret = null;

            LANLARELCheckDocumentSubType stype = LANLARELCheckDocumentSubType.ServiceIssue;
            bool bIsRepeat = false;
            do
            {
                ret = receiptEngine.GetLastReceiptByDocType(LANLARELApi.CurrentRegister.DbShiftId, LANLARELCheckDocumentType.SaleGoods, stype, DocumentStatus.Fiscalising);
                if (ret == null)
                {
                    if (!bIsRepeat)
                    {
                        stype = LANLARELCheckDocumentSubType.ServiceDeposit;
                        bIsRepeat = true;
                    }
                    else
                        bIsRepeat = false;
                }
                else
                    bIsRepeat = false;

            } while (bIsRepeat);

            return ret;
        }

        /// <summary>
        /// Завантажити з ДПС відсутні документи по зміні ПРРО
        /// </summary>
        /// <param name="fiscalNumberRRO">Фискальный номер ПРРО</param>
        /// <param name="curShiftStt">Поточний стан ПРРО (якщо не задано - запитується з ДПС)</param>
        /// <returns>Признак успешного выполнения</returns>
        public static bool GetLostOprByShift(long fiscalNumberRRO, CmdCashRegisterStateResp? curShiftStt = null, bool saveRROStt = false, Guid? shiftID = null, bool asysncMode = false)
        {
            // With asysncMode the load runs on a pool thread and true is returned at once, without
            // its result. In that mode the worker also gets noShowWaitBox, so no wait window
            // appears. Either way, if no register view model exists and the given state shows an
            // open shift, one is built from LoginData's RRO.
            bool ret = false;

            if (asysncMode)
            {
                Task.Run(() =>
                {
                    GetLostOprByShiftEx(fiscalNumberRRO, curShiftStt, saveRROStt, shiftID, asysncMode);
                });
                ret = true;
            }
            else
                ret = GetLostOprByShiftEx(fiscalNumberRRO, curShiftStt, saveRROStt, shiftID, asysncMode);

            if (MainHelper.Instance.CurrentCashRegister == null && curShiftStt?.ShiftState == ShiftState.Opened)
            {
                if (LoginData?.RRO?.info != null)
                    MainHelper.Instance.CurrentCashRegister = new RROViewModel(LoginData.RRO.info);
            }
            return ret;
        }

        /// <summary>
        /// Brings the local shift and receipts in line with the server. It needs a reachable server
        /// and returns false at once when offline or when the ping fails. It takes
        /// LoadLostOperationsLocker and compares the server's current shift with the last local
        /// one. If they differ, it loads the missing shifts and enters the open one. Otherwise it
        /// loads missing documents of the current shift when a receipt number is missing or the
        /// open/closed states disagree.
        /// </summary>
        private static bool GetLostOprByShiftEx(long fiscalNumberRRO, CmdCashRegisterStateResp? curShiftStt = null, bool saveRROStt = false, Guid? shiftID = null, bool noShowWaitBox = false)
        {
            if (LANLARELApi.CurrentRegister.OfflineMode || !LANLARELApi.PingLANLARELSrw())
            {
                return false;
            }

            string sShowMsgWait = "Завантаження даних з фіскального сервера";
            bool ret = false;


            bool bIsEnter = false;
            long cntTry = 0;
            // Monitor ownership belongs to the thread that entered it. That is why both this
            // TryEnter and the Exit in finally go through STAWorkerThread.RunAction instead of the
            // calling thread. Each try waits up to one second for the lock.
            Action act = () =>
            {
                if (!bIsEnter)
                    STAWorkerThread.RunAction(() =>
                    {
                        try
                        {
                            bIsEnter = Monitor.TryEnter(LoadLostOperationsLocker, 1000);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                        }
                    });
            };
            while (!bIsEnter)
            {
                // The first two tries run inline. From the third on, a wait window is shown and
                // the tries repeat inside it until the lock is taken. There is no upper limit on
                // tries.
                if (cntTry >= 2)
                {
                    RunActionWithWaitBox(() =>
                    {
                        try
                        {
                            while (!bIsEnter)
                            {
                                act();
                                cntTry++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                        }
                    }, sShowMsgWait);

                }
                else
                {
                    act();
                    cntTry++;


                }
            }

            IShiftEngine shiftEng = ServiceLocator.Get<IShiftEngine>();
            IReceiptEngine receiptEng = ServiceLocator.Get<IReceiptEngine>();

            bool isOffline = false;
            // An explicit shiftID is used as given. Otherwise the store's last shift for this RRO
            // is used.
            Guid? curDBLastShiftID = (shiftID == null || shiftID == Guid.Empty) ? (Guid?)Core.DataAccess.Store.GetLastShiftId(fiscalNumberRRO, out isOffline, true) : shiftID;

            try
            {
                using (PrgUniqueLocker locker = new PrgUniqueLocker(true))
                {
                    _ = LANLARELApi.CurrentRegister.RROState.ShiftId;

                    var dbLastShift = curDBLastShiftID != null && curDBLastShiftID != Guid.Empty ? Core.DataAccess.Store.GetShiftByShiftId(curDBLastShiftID.Value) : null;
                    CmdCashRegisterStateResp state = (curShiftStt != null ? curShiftStt : LANLARELApi.GetRRODFSState(fiscalNumberRRO, saveRROStt));
                    CmdCashRegisterStateResp dbSTT = Core.DataAccess.Store.GetRROState(fiscalNumberRRO);

                    //Перевірка актуальності даних з сервера стосовно першого, останнього номера чеку для поточної зміни по РРО
                    if (dbSTT != null && dbSTT.NextLocalNum > state.NextLocalNum)
                        state = dbSTT;

                    // The chosen state is the newer of the server and stored states by
                    // NextLocalNum. For example, server 5 and store 7 keep the stored state.
                    LANLARELApi.CurrentRegister.RROState = state;

                    // First receipt of the server's current shift, looked up locally by its local
                    // number.
                    var dpp = receiptEng.GetReceiptsByLocalNumber(state.FirstLocalNum, fiscalNumberRRO, true);

                    bool needReload = false;
                    // Two cases need a reload of whole shifts. In the first, that receipt is
                    // missing locally while the local last shift is still open. In the second, the
                    // receipt is stored under a different shift than the local last one. Both
                    // branches guarantee dbLastShift is not null.
                    if ((dpp == null && dbLastShift != null && dbLastShift.DateEnd == null) || (dpp != null && dbLastShift != null && dpp.ShiftID != dbLastShift.DBId))
                    {
                        Guid lastShiftID = Guid.Empty;

                        //Спробувати отримати перелік змін для відвантаження з періоду
                        CmdRROShiftsByPeriodResp? shiftList = null;
                        long i = 0;
                        // The search starts ten minutes before the local shift began and moves
                        // back further on each pass while the server returns nothing. Each pass
                        // moves back cumulatively by i days (0, 1, 3, 6 … days), so 30 passes
                        // reach 435 days back. It stops at the first non-null response unless that
                        // response carries an empty shift list.
                        DateTime dtf = dbLastShift.DateBeg.GetValueOrDefault().AddMinutes(-10);
                        do
                        {
                            dtf = dtf.AddDays(i * -1);
                            shiftList = LANLARELApi.GetRROShiftsByPeriod(fiscalNumberRRO, dtf, DateTime.Now);
                            i++;
                            if (shiftList != null && shiftList.Shifts?.Count != 0)
                                break;
                        } while (i < 30);

                        if (shiftList?.Shifts?.Count > 0)
                        {
                            // Each returned shift is loaded with lastShiftID still Guid.Empty.
                            // Errors are logged, and needReload is then set so the current-shift
                            // check below runs too.
                            Action wAct = () =>
                            {
                                Logger.LogInfo($"Кількість змін для завантаження {shiftList.Shifts.Count}");
                                try
                                {
                                    foreach (var shift in shiftList.Shifts)
                                    {
                                        LANLARELApi.GetNotLoadedShiftDocumentsFromLANLARELByRRO(fiscalNumberRRO, lastShiftID, shift.ShiftId);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogException(ex);
                                }
                                needReload = true;
                            };

                            if (!noShowWaitBox)
                                RunActionWithWaitBox(wAct, sShowMsgWait);
                            else
                                wAct();

                        }
                        else
                        {
                            // With no shifts found, the user is told to load the missing receipts
                            // by hand, and the method returns false.
                            RunSafeMetodInMainProc(() =>
                            {
                                try
                                {
                                    LANLARELMessageBox.Show("Поточна зміна була закрита. Не вдалося автоматично завантажити відсутні дані. Необхідно дозавантажити відсутні чеки в історії операцій.");
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogException(ex);
                                }
                            });

                            return false;
                        }

                        //Спробувати відкрити зміну, якщо вона є відкритою
                        if (lastShiftID == Guid.Empty)
                        {
                            var dbOpenedShift = shiftEng.GetOpenedShiftByRRO(fiscalNumberRRO);
                            if (dbOpenedShift != null)
                                lastShiftID = dbOpenedShift.ID;
                        }

                        // lastShiftID was still empty after the loads, so this is the shift
                        // engine's open shift for the RRO, if any. Entering it sets the register's
                        // DB shift, the main window's shift and the duration timer, then returns
                        // true and skips the per-receipt check below.
                        Shift? sh = shiftEng.GetRecord(lastShiftID);
                        if (sh != null)
                        {
                            //Вход в смену и ККМ
                            RunSafeMetodInMainProc(() =>
                            {
                                try
                                {
                                    LANLARELApi.CurrentRegister.DbShiftId = lastShiftID;
                                    MainHelper.Instance.OpenedShift = sh;
                                    MainHelper.Instance.UpdateRRONameForOpenedShift(sh.RROID);
                                    MainHelper.Instance.InitDurationChecker(sh.DateBeg);
                                    ServiceLocator.Get<UCListOfShops>().UpdateRroShiftStatus(0);
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogException(ex);
                                }
                            });
                            return true;
                        }
                    }

                    // Scans the server's local-number range for the shift (FirstLocalNum to
                    // NextLocalNum - 1, built by DataHelper.GetRangeLst) for numbers missing from
                    // the local shift. A gap followed by a local OfflineBegin document is not
                    // counted.
                    bool foundLostDocInShift = false;
                    if (curDBLastShiftID != null && curDBLastShiftID != Guid.Empty)
                    {
                        var cmdSrvShiftReceiptsLst = Core.DataAccess.Store.GetReceiptLocalNumberListByShiftId((Guid)curDBLastShiftID);
                        var rangeReceipts = DataHelper.GetRangeLst(state.FirstLocalNum, state.NextLocalNum - 1);

                        foreach (var l in rangeReceipts)
                        {
                            if (!cmdSrvShiftReceiptsLst.Contains(l))
                            {
                                var doc = receiptEng.GetReceiptsByLocalNumber(l + 1, fiscalNumberRRO, true);
                                if (doc != null && doc?.DocType == LANLARELCheckDocumentType.OfflineBegin)
                                    continue;

                                foundLostDocInShift = true;
                                break;
                            }
                        }
                    }


                    // This dereferences curDBLastShiftID.Value, so the method relies on a shift ID
                    // being available at this point.
                    var rtrct = Core.DataAccess.Store.GetReceipInFiscalizingProcess(curDBLastShiftID.Value);
                    // Reload runs in any of these cases: the server shift is open but no local
                    // shift, a locally closed shift, or receipts stuck fiscalising; a missing
                    // number was found; whole shifts were just loaded; or the server shift is
                    // closed while the local one is missing or still open.
                    if ((state?.ShiftState == ShiftState.Opened && (dbLastShift == null || dbLastShift.DateEnd != null || rtrct?.Count > 0)) || foundLostDocInShift || needReload
                        || (state?.ShiftState == ShiftState.Closed && (dbLastShift == null || dbLastShift.DateEnd == null)))
                    {
                        Action go = () =>
                        {
                            try
                            {

                                ret = LANLARELApi.GetNotLoadedShiftDocumentsFromLANLARELByRRO(fiscalNumberRRO, curDBLastShiftID, state.ShiftId.ToString());
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex);
                            }
                        };

                        if (!noShowWaitBox)
                            RunActionWithWaitBox(go, sShowMsgWait);
                        else
                            go();
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing certificate password is shown with its own message; any other failure
                // gets a general message. Both are also logged.
                string err = (ex.GetBaseException().Message.Contains("Неможливо виконати операцію, необхідно ввести пароль до сертифікату користувача")) ? "Неможливо виконати операцію, необхідно ввести пароль до сертифікату користувача" : "Під час перевірки відсутності та завантаження чеків по зміні сталася помилка.";
                RunSafeMetodInMainProc(() =>
                {
                    LANLARELMessageBox.Show(err);
                });
                Logger.LogException(ex);
            }
            finally
            {
                // Released in finally through the same worker thread, so an early return inside
                // the try also frees the lock. bIsEnter is reset for the captured closure.
                STAWorkerThread.RunAction(() =>
                {
                    try
                    {
                        Monitor.Exit(LoadLostOperationsLocker);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                });
                bIsEnter = false;
            }

            return ret;
        }
        /// <summary>
        /// Перевірка чи є додатково введені суми по різними ставками/збору для одної літери (проти lstRT)
        /// </summary>
        /// <param name="lstRT">Перелік ставок зі зміни</param>
        /// <param name="goods">Товар, що додається/редагується</param>
        /// <param name="throwIfDubl">Кидати помилку якщо є задвоєння</param>
        /// <returns>Чи задублювалось</returns>
        public static bool TryCheckDuplGoodsRateLetterAndAmmount(List<RateLT> lstRT, Goods? goods, bool throwIfDubl = false)
        {
            // Checks each rate of the goods against the shift's rates with the same letter and
            // type. A rate with a different amount is a conflict. A letter not yet in lstRT is
            // added to it, so later goods in the same pass are checked against it too. For
            // example, with letter A at 20 listed, goods with letter A at 7 conflict. Returns true
            // if any conflict was reported. In throw mode it throws at the first conflict.
            bool ret = false;
            foreach (var rt in goods?.Rates)
            {
                var rtl = lstRT?.Where(x => x.Letter == rt.Letter && x.TypeID == rt.TypeID).ToList();
                var rtc = rtl?.Where(x => x.Amount != rt.Amount).FirstOrDefault();

                if (rtc != null)
                {
                    string strErr = $"У картці товару «{goods?.Name}» для літери «{rt.Letter}» зазначено ставку {rt.TypeName} «{rt.AmountText}». У чеках в межах зміни літера «{rt.Letter}» використовується для ставки {rt.TypeName} «{rtc.Amount}%»";
                    if (throwIfDubl)
                        throw new Exception($"{strErr}. Реєстрація чека з різними ставками податку/збору для літери «{rt.Letter}» в межах зміни неможлива");
                    else
                    {
                        ret = true;
                        LANLARELMessageBox.Show($"{strErr}. Для додавання товару в чек відкоригуйте літерне позначення або ставку податку");
                    }
                }
                else if (rtl.Count == 0)
                    lstRT.Add(new RateLT { Amount = rt.Amount, Letter = rt.Letter, TypeID = rt.TypeID });

            }
            return ret;
        }

        /// <summary>
        /// Returns false, or throws when throwIfDupl is set, as soon as any excise stamp code
        /// appears twice across all positions of the receipt. The dictionary maps each code to its
        /// goods' vendor code and name.
        /// </summary>
        private static bool CheckPositionsExiseStampReceipt(Receipt receipt, bool throwIfDupl)
        {
            bool ret = true;

            Dictionary<string, string> dctAkz = new Dictionary<string, string>();

            foreach (var acc in receipt?.Sales?.Where(x => !string.IsNullOrEmpty(x.ExciseStamps))!)
            {
                // Spaces are removed before splitting on commas, and empty parts are dropped. For
                // example, positions "AB1, AB2" and "AB2" give a duplicate AB2.
                var lst = acc.ExciseStamps?.Replace(" ", "").Split(',').Where(x => !string.IsNullOrEmpty(x)).ToList();
                if (lst != null)
                {
                    for (int i = 0; i < lst.Count; i++)
                    {
                        if (dctAkz.TryGetValue(lst[i], out _))
                        {
                            ret = false;

                            if (throwIfDupl)
                                throw new Exception($"Штрихкод акцизної марки \"{lst[i]}\" не може дублюватись у чеку. Перевірте правильність введенного значення");
                            else
                                break;
                        }
                        else
                            dctAkz.Add(lst[i], acc.CurGood?.VendorCode + " " + acc.CurGood?.Name);
                    }
                }

                if (!ret)
                    break;
            }


            return ret;
        }
        /// <summary>
        /// Loads the rate letters already used in the current shift once and checks each position's
        /// goods against them, stopping at the first conflict. The list grows as positions are
        /// checked, so two positions of the same receipt that disagree also conflict.
        /// </summary>
        public static bool TryCheckReceiptRates(Receipt receipt, bool throwIfDupl)
        {
            bool ret = true;

            var rtl = ServiceLocator.Get<IReceiptEngine>().GetReceiptsRateLettersListByShift(LANLARELApi.CurrentRegister.DbShiftId);
            foreach (var acc in receipt?.Sales!)
            {
                ret = !TryCheckDuplGoodsRateLetterAndAmmount(rtl, acc.CurGood, throwIfDupl);

                if (!ret)
                    break;
            }

            return ret;
        }
        /// <summary>
        /// Runs the rate check in throw mode and turns the first conflict into a message box and
        /// false.
        /// </summary>
        public static bool TryCheckReceiptRatesWithMsg(Receipt receipt)
        {
            try
            {
                TryCheckReceiptRates(receipt, true);
            }
            catch (Exception ex)
            {
                LANLARELMessageBox.Show(ex.Message);
                return false;

            }

            return true;
        }

        /// <summary>
        /// On the UI thread: tells the user the shift was closed, optionally loads the shift's
        /// missing documents first, then drops the local shift and register state and shows the
        /// shop list. Reset errors are logged so the view switch still happens.
        /// </summary>
        private static void ClousingClousedShift(bool isNeedLoadLost, Receipt? receipt)
        {
            RunSafeMetodInMainProc(() =>
            {
                LANLARELMessageBox.ShowOK("Поточну зміну на ПРРО уже було закрито. Для продовження роботи необхідно відкрити зміну");

                if (isNeedLoadLost)
                    GetLostOprByShift(LANLARELApi.CurrentRegister.RRO!.NumFiscal, LANLARELApi.CurrentRegister.RROState, false, receipt?.ShiftID);

                try
                {
                    MainHelper.Instance.CurrentCashRegister?.Reset();
                    if (MainHelper.Instance.OpenedShift != null)
                    {
                        MainHelper.Instance.OpenedShift.IsOpened = false;
                    }

                    MainHelper.Instance.OpenedShiftRRONmae = null;
                    MainHelper.Instance.OpenedShift = null;
                    MainHelper.Instance.CurrentCashRegister = null;
                    MainHelper.Instance.CurrentBusinessUnit = null;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }

                if (MainHelper.Instance.MainWindowViewModel != null)
                    MainHelper.Instance.MainWindowViewModel.CurrentViewModel = ServiceLocator.Get<UCListOfShops>();
            });
        }
        /// <summary>
        /// Keeps the stored XML only for receipts whose fiscal number contains a dot, the form this
        /// class treats as an offline number. All others lose it, so they are built again on the
        /// next send.
        /// </summary>
        private static void SetReceiptXMLNULL(Receipt receipt)
        {
            if (receipt.FiscalNumber == null || !receipt.FiscalNumber.Contains("."))
                receipt.XMLBlob = null;
        }

        #endregion // Обработка и проверки перед проведением операций

        #region Работа с ДПС (сигнатурным сервером)
        /// <summary>
        /// Starts a return attempt and discards the error text.
        /// </summary>
        public static bool RunReturnToOnlineProc()
        {
            return RunReturnToOnlineProc(out _);
        }

        /// <summary>
        /// Повернення з офлайн режиму: передача офлайн документів до ДПС
        /// </summary>
        /// <param name="retErrMsg">Текст помилки</param>
        /// <returns>Признак успешного выполнения</returns>
        private static bool RunReturnToOnlineProc(out string retErrMsg)
        {
            // Sends the documents collected offline, in this order. It waits for the ping cycle to
            // allow an attempt and takes the operation flag. It skips work if already online,
            // shows a splash screen and runs LANLARELReturnToOnline on a pool thread while pumping
            // UI messages. On failure it offers to force-close the offline session. The finally
            // block updates the UI, frees the flag, clears the per-operation password and restarts
            // the timer if still offline.
            string errMsg = retErrMsg = string.Empty;
            bool ret = false;

            // The first call of a cycle records its start time. The first attempt therefore waits
            // the minute that CheckIsCanTryReturnToOnline counts from here.
            if (LastSuccessPingFSKOTime == DateTime.MinValue)
            {
                LastSuccessPingFSKOTime = DateTime.Now;
                Logger.LogInfo("Запуск циклу перевірок на вихід з офлайну.");
            }

            if (!CheckIsCanTryReturnToOnline())
                return false;

            bool noShowMsg = false;
            LANLARELReturnToOnline? retToOnline = null;
            bool bLANLARELOprFlagIsStarted = true;
            // IsRunningLanlarelOpr serialises fiscal-server operations across OpenShift, CloseShift,
            // RegisterCheck and this method. bLANLARELOprFlagIsStarted stays true when the flag was
            // already taken, so the finally block clears the flag only if this call set it.
            lock (LANLARELOperationLocker)
            {
                if (IsRunningLanlarelOpr)
                    return false;

                IsRunningLanlarelOpr = true;
                bLANLARELOprFlagIsStarted = false;
            }

            SplashScreen? splash = null;
            Logger.LogDebug("Запуск RunReturnToOnlineProc");
            try
            {
                // The register's RRO is replaced by the login RRO when it is missing or differs,
                // so the offline documents are sent for the RRO the user logged in with.
                if ((LANLARELApi.CurrentRegister.RRO == null && LoginData.RRO != null) || (LANLARELApi.CurrentRegister.RRO != null && LoginData.RRO != null && LANLARELApi.CurrentRegister.RRO != LoginData.RRO))
                    LANLARELApi.CurrentRegister.RRO = LoginData.RRO;

                // Already online: true is returned, and noShowMsg makes the finally block skip the
                // offline-state UI changes.
                if (!LANLARELApi.CurrentRegister.OfflineMode)
                {
                    noShowMsg = true;
                    return true;
                }

                RunSafeMetodInMainProc(() =>
                {
                    try
                    {
                        splash = new SplashScreen("Зачекайте,\nвиконується повернення\nдо режиму онлайн");
                        splash.Show();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                });

                // The send runs on a pool thread while this thread pumps messages every 10 ms. Its
                // exceptions come out through Wait and reach the catch blocks below. OfflineMode
                // is cleared only after the send completes.
                retToOnline = new LANLARELReturnToOnline();
                try
                {
                    using (PrgUniqueLocker locker = new PrgUniqueLocker(true))
                    {
                        Logger.LogInfo("Запуск передачі офлайн чеків до ДПС!");
                        Task? sendTask = Task.Run(() =>
                        {
                            retToOnline.Run();
                        });
                        while (!sendTask.Wait(10))
                            WPFHelper.DoEvents();

                        Logger.LogInfo("Повернення до режиму онлайн виконано вдало!");
                        lock (MainLocker)
                        {
                            LANLARELApi.CurrentRegister.OfflineMode = false;
                        }
                        ret = true;
                    }
                }
                catch (ServerDataError ex)
                {
                    errMsg = ex.GetBaseException().Message;
                    Logger.LogInfo("Помилка повернення в режим онлайн: " + errMsg);
                    MessageBoxResult dr = MessageBoxResult.None;
                    RunSafeMetodInMainProc(() =>
                    {
                        dr = LANLARELMessageBox.Show(errMsg, "", MessageBoxButton.OK);
                    });
                    // LANLARELMessageBox.Show is called with MessageBoxButton.OK here, so the Yes
                    // branch can be reached only if Show returns Yes for an OK box.
                    if (dr == MessageBoxResult.Yes)
                    {
                        Logger.LogError(errMsg);
                        RunSafeMetodInMainProc(() =>
                        {
                            LANLARELApi.CurrentRegister.OfflineMode = false;
                            MainHelper.Instance.MainWindowViewModel.IsOffline = false;
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Builds the user-facing text, with the RRO fiscal number when one is set, and
                    // stores it in LANLARELApi.LastError before showing it in the sync result
                    // dialog.
                    errMsg = ex.GetBaseException().GetBaseException().Message;
                    errMsg = "Документи сформовані в офлайн режимі " + ((LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0) > 0 ? $", по ПРРО з ФН {LANLARELApi.CurrentRegister.RRO!.NumFiscal}," : "") + " не вдалось відправити на фіскальний сервер.\n" + ex.GetBaseException().GetBaseException().Message;
                    LANLARELApi.LastError = errMsg;
                    Logger.LogError("Помилка повернення в режим онлайн: " + errMsg);
                    Logger.LogException(ex);
                    // The offline documents did not reach the server: the sync result dialog shows
                    // the error in its details.
                    RunSafeMetodInMainProc(() =>
                    {
                        ServiceLocator.Get<IWindowDialogService>().ShowDialog("", new ViewModels.Common.SynchReceiptsProtoViewModel(errMsg));
                    });
                }
            }
            finally
            {
                try
                {
                    using (PrgUniqueLocker locker = new PrgUniqueLocker(true))
                    {
                        RunSafeMetodInMainProc(() =>
                        {
                            try
                            {
                                // Runs on the UI thread. OfflineMode and the window's offline flag
                                // follow the outcome: off when the send succeeded, on otherwise.
                                if (!noShowMsg)
                                {
                                    try
                                    {
                                        if (splash != null)
                                            splash.Close();
                                    }
                                    catch
                                    {
                                    }

                                    LANLARELApi.CurrentRegister.OfflineMode = !ret;
                                    if (MainHelper.Instance.MainWindowViewModel != null)
                                    {
                                        MainHelper.Instance.MainWindowViewModel.IsOffline = !ret;
                                        MainHelper.Instance.MainWindowViewModel.UpdateOfflineTimer();
                                    }

                                    if (ret)
                                    {
                                        string strOk = "Офлайн сесію успішно завершено!";
                                        Logger.LogDebug(strOk);
                                        LANLARELMessageBox.ShowOkTimer(strOk, 60000);
                                        MainHelper.Instance.MainWindowViewModel?.ShowOfflinePanel(true, 1);
                                        // If the send met a duplicated service receipt, the
                                        // shift's documents are reloaded from the server right
                                        // after success.
                                        if (retToOnline?.IsDuplServiceReceipt ?? false)
                                            GetLostOprByShift(LANLARELApi.CurrentRegister.RRO!.NumFiscal, LANLARELApi.CurrentRegister.RROState, false, null, false);
                                    }
                                    else
                                    {
                                        // Missing access, a missing password or no server
                                        // connection are treated as no-access cases, and then the
                                        // user is not offered the forced close. A broken session
                                        // (no start document first, or shift not opened) is passed
                                        // to ForceFinalizeOfflineProc.
                                        bool isNoAccess = LastError.State == ErrorStt.NoAcc || LastError.State == ErrorStt.NoPwd || errMsg.Contains("Не вдалося відновити режим онлайн.\nВідсутній зв’язок з сервером ФСКО");
                                        bool isBrokenOfflineSession = errMsg.Contains("\"Початок офлайн сесії\" повинен бути першим у першому пакеті документів офлайн сесії") || errMsg.Contains("ShiftNotOpened");
                                        errMsg = "Не вдалося повернутися до онлайн режиму.";
                                        if (retToOnline != null)
                                        {
                                            if (!isNoAccess && LANLARELMessageBox.ShowYesNo("Для повернення до режиму онлайн необхідно закрити офлайн сесію.\nВиконати закриття офлайн сесії ? ") == MessageBoxResult.Yes)
                                            {
                                                try
                                                {
                                                    if (LANLARELReturnToOnline.ForceFinalizeOfflineProc(null, isBrokenOfflineSession))
                                                    {
                                                        try
                                                        {
                                                            // Only a receipt still being fiscalised is deleted, so a
                                                            // receipt that was being fiscalised when the session
                                                            // was force-closed is not left pending. A receipt
                                                            // already sent is kept.
                                                            if (CurrentFiscalisingReceipt != null && CurrentFiscalisingReceipt.Status == DocumentStatus.Fiscalising)
                                                                ServiceLocator.Get<IReceiptEngine>().DeleteRecord(CurrentFiscalisingReceipt);

                                                            // The register view model is rebuilt from LoginData
                                                            // if missing, then reset, and the shop list is shown
                                                            // before the shift status is fixed.
                                                            if (MainHelper.Instance.CurrentCashRegister == null)
                                                                MainHelper.Instance.CurrentCashRegister = new RROViewModel(LoginData.RRO.info);

                                                            MainHelper.Instance.CurrentCashRegister.Reset();
                                                            MainHelper.Instance.MainWindowViewModel.CurrentViewModel = ServiceLocator.Get<UCListOfShops>();
                                                            GC.Collect(2, GCCollectionMode.Forced);
                                                            GC.WaitForPendingFinalizers();
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            Logger.LogException(ex);
                                                        }

                                                        // After the forced close, the local last shift is
                                                        // reopened if the server still reports it open. Then
                                                        // the user is told to log in again and the main
                                                        // window is closed without asking.
                                                        if (LANLARELApi.CurrentRegister.RRO != null)
                                                            FixCloseShiftStatus(LANLARELApi.CurrentRegister.RRO.NumFiscal, LANLARELApi.CurrentRegister.RROState);

                                                        LANLARELApi.CurrentRegister.OfflineMode = false;
                                                        MainHelper.Instance.MainWindowViewModel.IsOffline = false;
                                                        MainHelper.Instance.MainWindowViewModel.UpdateOfflineTimer();
                                                        LANLARELMessageBox.Show("Офлайн сесія закрита.\nНеобхідно виконати повторний вхід\nв програму.");
                                                        isForceCloseOfflineMode = true;
                                                        Logger.LogError("Було здійсненно примусове закриття офлайн сесії");
                                                        // The ping cycle is reset, so a later session starts
                                                        // counting successful pings again.
                                                        LastSuccessPingFSKOTime = DateTime.MinValue;
                                                        MainHelper.Instance.CloseMainWindowWithoutAsking();
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failed forced close leaves the register offline
                                                    // and shows the base error text.
                                                    LANLARELApi.CurrentRegister.OfflineMode = true;
                                                    Logger.LogException(ex);
                                                    LANLARELMessageBox.Show(ex.GetBaseException().GetBaseException().Message);
                                                }
                                            }
                                            else
                                                LANLARELApi.CurrentRegister.OfflineMode = true;
                                        }
                                        else
                                            LANLARELMessageBox.Show(errMsg);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex);
                            }
                        });

                        // The flag is freed only if this call set it. Freeing it under the same
                        // lock stops another operation from taking it between the check and the
                        // reset.
                        lock (LANLARELOperationLocker)
                        {
                            if (!bLANLARELOprFlagIsStarted)
                                IsRunningLanlarelOpr = false;

                            ClearOprTmpInfo(false);
                        }

                        retErrMsg = errMsg;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }

                // Every finished attempt resets the ping cycle. If the register is still offline,
                // RunOfflineTimer restarts the timer and runs one check straight away.
                LastSuccessPingFSKOTime = DateTime.MinValue;
                if (LANLARELApi.CurrentRegister.OfflineMode)
                    RunOfflineTimer();
            }

            if (LastSuccessPingFSKOTime != DateTime.MinValue)
                LastSuccessPingFSKOTime = DateTime.MinValue;

            return ret;
        }

        /// <summary>
        /// Does nothing without an RRO fiscal number. The first call creates SrvSttTimer with a
        /// 10-second interval and attaches OfflineTimedEvent. Later calls only make sure it is
        /// enabled. In every case one check runs synchronously on the calling thread before
        /// returning.
        /// </summary>
        public static void RunOfflineTimer()
        {
            if ((LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0) <= 0)
                return;

            if (LANLARELApi.CurrentRegister.OfflineMode)
                RunSafeMetodInMainProc(() => { MainHelper.Instance.MainWindowViewModel.IsOffline = true; });

            if (!TimerInited)
            {
                if (SrvSttTimer == null)
                    SrvSttTimer = new System.Timers.Timer();
                TimerInited = true;
                SrvSttTimer.Elapsed += new ElapsedEventHandler(OfflineTimedEvent);
                SrvSttTimer.Interval = ((double)10000);
            }

            if (!SrvSttTimer.Enabled)
                SrvSttTimer.Enabled = true;

            OfflineTimedEvent(MainData.MainLocker, null);
        }

        /// <summary>
        /// First brings the stored RRO state into the register. If still offline, it makes one
        /// return attempt with the timer paused, so no timer tick starts a second attempt. It
        /// returns false with an empty errStr when nothing needed doing, and callers treat that as
        /// permission to go on.
        /// </summary>
        private static bool TryReturnToOnline(long FiscalNumberRRO, out string errStr, int timeoutMillisecond = 3000)
        {
            bool ret = false;

            errStr = string.Empty;

            CheckRroSttAndOfflineMode(FiscalNumberRRO);

            //Проверить, может ФСКО появился снова и можно уже вернутьься?
            if (VELVARIA.LANLAREL.LANLARELApi.CurrentRegister.OfflineMode)
            {
                // A ping cycle that is not ready yet returns false with an empty errStr, which
                // callers also treat as permission to go on.
                if (!CheckIsCanTryReturnToOnline())
                    return false;

                try
                {
                    lock (ServerStateTimerLocker)
                    {
                        if (SrvSttTimer != null && SrvSttTimer.Enabled)
                            SrvSttTimer.Enabled = false;
                    }


                    ret = RunReturnToOnlineProc(out errStr);

                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.GetBaseException().Message);
                }
                finally
                {
                    lock (ServerStateTimerLocker)
                    {
                        // The timer is re-enabled only while the register is still offline.
                        if (SrvSttTimer != null)
                            SrvSttTimer.Enabled = LANLARELApi.CurrentRegister.OfflineMode;
                    }

                    if (!ret && errStr.Length > 0 && LANLARELApi.CurrentRegister.RRO != null)
                    {
                        long fiscalNumberRRO = LANLARELApi.CurrentRegister.RRO.NumFiscal;
                        bool isOffline = false;
                        long? reg = null;
                        long? local = null;
                        // After a failed attempt that produced a message, the server is asked
                        // whether an offline session is still open there. OfflineNextLocalNum
                        // greater than 1 means it is, and the user is then offered to end it.
                        var sttSrv = LANLARELApi.GetRRODFSState(fiscalNumberRRO, isOffline, reg, local);
                        if (sttSrv != null && sttSrv?.OfflineNextLocalNum > 1)
                        {
                            if (UserQueryBoxCallback($"На РРО з фіскальним номером {LANLARELApi.CurrentRegister.RRO.NumFiscal} не завершено офлайн сесію.\r\nЗавершити офлайн сесію?", 32, false))
                            {
                                try
                                {
                                    RunSafeMetodInMainProc(() =>
                                    {

                                        // Ending the session sets the next offline number from the
                                        // server and sends the end-of-offline document with the
                                        // server's next local number. The register and window then
                                        // switch to online, and the ping cycle is reset.
                                        LANLARELApi.SetNextOfflineCheckNum((long)sttSrv?.OfflineNextLocalNum!);
                                        LANLARELReturnToOnline.SendDocForEndOffline(DateTime.Now, sttSrv.NextLocalNum);
                                        LANLARELApi.CurrentRegister.OfflineMode = false;
                                        MainHelper.Instance.MainWindowViewModel.IsOffline = false;
                                        MainHelper.Instance.MainWindowViewModel.UpdateOfflineTimer();
                                    });
                                    ret = true;
                                    LastSuccessPingFSKOTime = DateTime.MinValue;
                                }
                                catch
                                {
                                    ret = false;
                                }
                            }
                        }
                    }
                    // After a forced close on this device the result is false. If no other message
                    // was set, errStr says the offline shift was forcibly closed, so callers stop.
                    if (MainData.isForceCloseOfflineMode)
                    {
                        ret = false;
                        if (string.IsNullOrEmpty(errStr))
                        {
                            errStr = "Офлайн зміна примусово закрита";
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Each tick updates the offline timer display under MainLocker, even when another check is
        /// already running. The timer is paused during the check and re-enabled when the ping cycle
        /// is not ready, when the return attempt fails, or on any exception. When the register has
        /// no RRO the timer is switched off.
        /// </summary>
        private static void OfflineTimedEvent(object? sender, ElapsedEventArgs e)
        {
            if ((LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0) > 0)
            {
                // Only the call that set IsRunning clears it: an overlapping call (a failed request
                // of the probe itself runs RunOfflineTimer) returns without ending the probe's run.
                bool started = false;

                try
                {
                    lock (MainData.MainLocker)
                    {
                        RunSafeMetodInMainProc(() => { MainHelper.Instance.MainWindowViewModel?.UpdateOfflineTimer(); });

                        if (IsRunning)
                            return;

                        IsRunning = started = true;
                    }

                    SrvSttTimer.Enabled = false;

                    if (CheckIsCanTryReturnToOnline())
                    {
                        // The stored state is synced first, because a state newer than the
                        // register's can switch offline mode on or off before the attempt.
                        CheckRroSttAndOfflineMode(0);
                        if (LANLARELApi.CurrentRegister.OfflineMode)
                        {
                            if (!RunReturnToOnlineProc())
                                SrvSttTimer.Enabled = true;
                        }
                    }
                    else
                        SrvSttTimer.Enabled = true;
                }
                catch
                {


                    SrvSttTimer.Enabled = true;
                }
                finally
                {
                    if (started)
                        IsRunning = false;
                }
                return;
            }

            SrvSttTimer.Enabled = false;
        }


        /// <summary>
        /// Signs signDAta with the first logged-in certificate; isSetTimeStamp asks for a timestamp
        /// when online.
        /// </summary>
        public static byte[] SignFunc(byte[] signDAta, bool isSetTimeStamp = false)
        {
            return SignFuncEx(signDAta, isSetTimeStamp);
        }
        /// <summary>
        /// The key's password for an operation: the one kept for the session, else the one entered
        /// for the operation (oprPwd, until ClearOprTmpInfo), else asked for now. A cancelled or
        /// empty answer throws AbortOprPwdIsEmpty.
        /// </summary>
        private static SecureString GetOprPwd(CertKeyPair cert)
        {
            // A password kept for the session on the certificate wins, then the one held in
            // oprPwd. Only when neither exists is the dialog shown, on the UI thread.
            if (cert.Pass != null)
                return cert.Pass;
            SecureString? pwd = oprPwd;
            if (pwd == null)
            {
                var vm = new OprPasswordViewModel();
                bool? ok = null;
                RunSafeMetodInMainProc(() => ok = ServiceLocator.Get<IWindowDialogService>().ShowDialog("Пароль до ключа", vm));
                pwd = vm.Password;
                if (ok != true || pwd == null || pwd.Length == 0)
                    throw new Exception(ConstStrings.AbortOprPwdIsEmpty);
                lock (SignOperationLocker)
                    oprPwd = pwd;
            }
            return pwd;
        }

        /// <summary>
        /// Signs with the first logged-in key. A file key is used directly. For a token, the
        /// token's keys must first enumerate with code 0, otherwise "key not found" is thrown. A
        /// result that decodes to nothing but NUL characters leads to one repeat through
        /// isTryAgain. Errors are rethrown to the caller. Null is returned when no certificate is
        /// logged in.
        /// </summary>
        private static byte[] SignFuncEx(byte[] signDAta, bool isSetTimeStamp = false, bool isTryAgain=false)
        {
            byte[]? retData = null;

            byte[]? ret = signDAta;

            var LoginData=MainData.LoginData;
            if (LoginData == null || LoginData.Certs == null || LoginData.Certs.Count <= 0)
                return null;

            // The password is resolved before signing, so a cancelled or empty password dialog
            // throws before any signing call.
            SecureString pass = GetOprPwd(LoginData.Certs[0]);
            try
            {
                if (LoginData.Certs[0].token == null)
                {
                    UniCryptWrapper.MakeSign(ret, out retData, LoginData.Certs[0].Key, LoginData.Certs[0].Cert, TextUtil.ConvertSecureStringToString(pass), false, 0, true, false, true, PrgInteropMode.PrgNone, false);
                }
                else
                {
                    var dongleId = UADongleId.FromInfo(LoginData.Certs[0].token.Value);
                    var dongleIdChk = false;
                    try
                    {
                        if (UniCryptWrapper.Dongles_EnumTokenKeys(dongleId, true, out var _) == 0)
                            dongleIdChk = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogInfo($"Помилка визначення токену 1 Code={ex.HResult} Name={ex.GetBaseException().Message}");
                        Logger.LogException(ex);
                    }
                    if (!dongleIdChk)
                        throw new Exception("Апаратний ключ не знайдено");
                    try
                    {
                        UniCryptWrapper.MakeSign(ret, out retData, LoginData.Certs[0].Key, dongleId, LoginData.Certs[0].Cert, TextUtil.ConvertSecureStringToString(pass), false, 0, true, false, true, PrgInteropMode.PrgNone, false);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogInfo($"Помилка визначення токену 2 Code={ex.HResult} Name={ex.GetBaseException().Message}");
                        Logger.LogException(ex);
                        throw ex;
                    }
                }


                // The bytes are decoded with code page 1251 only to test for an all-NUL result.
                // For example, a returned buffer of zeros gives an empty string after removing
                // "\0" and triggers the single retry.
                string str_test = Encoding.GetEncoding(1251).GetString(retData!);
                if (str_test.Replace("\0", "").Length == 0 && !isTryAgain)
                {
                    return SignFuncEx(signDAta, isSetTimeStamp, true);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            LastError = new RroError();
            // A timestamp is added only when online and requested. If that fails, the error is
            // logged and the untimestamped signature is returned.
            if (!LANLARELApi.CurrentRegister.OfflineMode && isSetTimeStamp)
            {
                try
                {
                    UniCryptWrapper.AddTimestampToSignedData(retData, LoginData.Certs[0], out var signWithTimestamp);
                    if (signWithTimestamp != null)
                        retData = signWithTimestamp;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }

            if (retData == null)
                return null;

            return retData;
        }

        /// <summary>
        /// Выполнить снятие подписи
        /// </summary>
        /// <param name="signDAta">Данные для снятия подписи</param>
        /// <returns>Данные с сиюятой подписи или <b>null</b> в случае неудачи</returns>
        public static byte[]? UnSignFunc(byte[] signDAta)
        {
            // Records the signer's key identifier from the CAdES data when it can be read. It then
            // tries, in order, signature verification, a validity check that also returns the
            // content, and decryption with the logged-in key and password (file or token). The
            // first call that returns 0 with data wins, and null means all failed.
            if (signDAta == null)
                return null;

            LANLARELApi.LastUnsignXMLSignerSubjectKeyId = null;
            try
            {
                if (UniCryptWrapper.CadesCheckSign(signDAta, out var _, out var info, out var _) == 0 && info != null && info.Any())
                {
                    LANLARELApi.LastUnsignXMLSignerSubjectKeyId = info[0].signerKeyIdentifier;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Не вдалося отримати інформацію про підпис, при знятті підпису");
                Logger.LogException(ex);
            }

            byte[]? data = null;
            if (UniCryptWrapper.VerifySign(signDAta, out data) == 0 && data != null)
            {
                return data;
            }
            else if (UniCryptWrapper.SignCheckValid(signDAta, out data) == 0 && data != null)
            {
                return data;
            }
            else
            {
                var LoginData = MainData.LoginData;
                if (LoginData == null || LoginData.Certs == null || LoginData.Certs.Count <= 0)
                    return null;

                // Only this last step needs the key, so only decryption may bring up the password
                // dialog.
                SecureString pass = GetOprPwd(LoginData.Certs[0]);
                if (LoginData.Certs[0].token == null)
                {
                    if (UniCryptWrapper.Decrypt(signDAta, out data, LoginData.Certs[0].Cert, LoginData.Certs[0].Key, TextUtil.ConvertSecureStringToString(pass)) == 0 && data != null)
                        return data;
                }
                else
                {
                    var dongleId = UADongleId.FromInfo(LoginData.Certs[0].token.Value);
                    if (UniCryptWrapper.Decrypt(signDAta, out data, LoginData.Certs[0].Cert, LoginData.Certs[0].Key, dongleId, TextUtil.ConvertSecureStringToString(pass)) == 0 && data != null)
                        return data;
                }
            }

            return null;
        }
        #endregion // Работа с ДПС (сигнатурным сервером)

        #region Достаточно функциональные вызовы        
        /// <summary>
        /// Открыть смену
        /// </summary>
        /// <param name="FiscalNumberRRO">Фискальный номер ПРРО</param>
        /// <returns>Признак успешного выполнения</returns>
        public static bool OpenShift( long FiscalNumberRRO, string userID, ref Guid shiftID)
        {
            // Opens or re-enters a shift for the RRO. shiftID is both input (a non-empty value
            // means the caller wants an earlier shift) and output (the entered or opened shift).
            // It returns false after showing or logging the reason. An already open server shift
            // whose records are missing locally is rebuilt from the server's open-shift document.
            MainData.CurrentUpdateRROID = FiscalNumberRRO;

            bool ret = false;
            string retMessage = string.Empty;

            IShiftEngine shiftEng = ServiceLocator.Get<IShiftEngine>();
            //Сначала нужно открыть вход в смену в самом POS
            bool IsOldShift = shiftID != Guid.Empty;

            CmdCashRegisterStateResp state = Core.DataAccess.Store.GetRROState(FiscalNumberRRO);

            bool bLANLARELOprFlagIsStarted = true;

            try
            {
                using (PrgUniqueLocker locker = new PrgUniqueLocker(true))
                {
                    // Fails early, by throwing into the catch below, when the stored state shows
                    // the RRO in an offline session of another user.
                    if (LANLARELApi.IsRROUsedAnotherUserOffline(FiscalNumberRRO, state))
                        LANLARELApi.ThrowIfRROUsedAnotherUserOffline(FiscalNumberRRO, state);


                    // While offline, a shift can be opened only on the RRO whose offline session
                    // is running.
                    if (LANLARELApi.CurrentRegister.OfflineMode)
                    {
                        if (LANLARELApi.CurrentRegister.RRO != null && LANLARELApi.CurrentRegister.RRO.NumFiscal != FiscalNumberRRO)
                        {
                            RunSafeMetodInMainProc(() =>
                            {

                                LANLARELMessageBox.Show($"Неможливо відкрити зміну на іншій касі,  поки не завершено офлайн сесію на ПРРО з ФН {LANLARELApi.CurrentRegister.RRO.NumFiscal}", App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Information);
                            });
                            return false;
                        }
                    }

                    // false with an empty message means no return was needed or none was possible
                    // yet, and opening goes on. false with a message stops here.
                    if (!TryReturnToOnline(FiscalNumberRRO, out retMessage, TimeoutTryRetToOnline))
                        if (retMessage.Length > 0)
                            return false;

                    if (!CheckRROLockMode(FiscalNumberRRO))
                        return false;


                    lock (LANLARELOperationLocker)
                    {
                        if (IsRunningLanlarelOpr)
                            return false;


                        IsRunningLanlarelOpr = true;
                        bLANLARELOprFlagIsStarted = false;
                    }

                    // TaxItem is cleared before LANLARELApi.OpenShift. LoginData.TaxItem is later
                    // copied from it, so it reflects only this opening.
                    LANLARELApi.CurrentRegister.TaxItem = null;

                    // Fresh server state, then the local last shift is reopened if the server
                    // still has it open and the store flags it as offline.
                    state = LANLARELApi.GetRROState(FiscalNumberRRO);
                    Guid dbShiftid = Core.DataAccess.Store.GetLastShiftId(FiscalNumberRRO, out bool dbIsOfflineSttShf, true);
                    FixCloseShiftStatus(FiscalNumberRRO, state, dbShiftid);

                    var receiptEng = ServiceLocator.Get<IReceiptEngine>();
                    // The server shift is open but its first receipt is missing locally. The local
                    // last shift's end date is first set to its latest fiscalised receipt time.
                    // Then the server shift's documents are loaded, and the shift is found from
                    // the open-shift document.
                    if ((state != null ? receiptEng.GetReceiptsByLocalNumber(state.FirstLocalNum, FiscalNumberRRO, true) : null) == null && state?.ShiftState == ShiftState.Opened)
                    {
                        if (dbShiftid != Guid.Empty)
                        {
                            var sh = shiftEng.GetRecord(dbShiftid);
                            if (sh != null)
                            {
                                // For example, a local shift ending at 10:00 with a last
                                // fiscalised receipt at 10:05 gets DateEnd 10:05. A shift with no
                                // end date gets the receipt time too.
                                var b = receiptEng.GetFiscalisedReceipts(dbShiftid, false)?.OrderByDescending(x => x.OrderDate).FirstOrDefault();
                                if (b != null && (sh.DateEnd == null || sh.DateEnd < b.OrderDate))
                                {
                                    sh.DateEnd = b.OrderDate;
                                    shiftEng.UpdateRecord(sh);
                                }
                            }
                        }
                        var recLst = LANLARELApi.GetDocumentsByShift(FiscalNumberRRO, null, state.ShiftId.ToString());
                        if (recLst?.Documents?.Count>0)//Зміна є, можливо в ПРРО локально не записані чеки по зміні
                        {
                            var cF = recLst.Documents.Where(x => x.CheckDocType == LANLARELCheckDocumentType.OpenShift).FirstOrDefault();
                            // Assumes the server shift list contains the open-shift document. If it does not,
                            // cF is null and the dereference throws into the catch below.
                            var data = VELVARIA.LANLAREL.LANLARELApi.GetCheckXMLFromFSKOByFiscalNum(FiscalNumberRRO, cF!.NumFiscal, cF.DocClass);
                            if (data == null)
                            {
                                LANLARELApi.LastError = "Не вдалося відновити чек відкриття зміни. Необхідно завантажити відсутні чеки по зміні";
                                Logger.LogError(LANLARELApi.LastError);
                                return false;
                            }

                            // The open-shift document's XML gives its date. When the XML lacks the
                            // fiscal number, the server list's number is used, so
                            // GetShiftByDateReceipt can find or create the matching local shift.
                            LANLARELCheck? x = new LANLARELCheck().ReadXml(data);

                            if (x != null && x.OrderTaxNum == null)
                                x.OrderTaxNum = cF?.NumFiscal;

                            Shift? sh = LANLARELApi.GetShiftByDateReceipt(FiscalNumberRRO,x.OrderTaxNum, x.OrderDate, recLst, state.ShiftId.ToString());
                            if (sh != null)
                                shiftID = sh.ID;
                            else
                            {
                                LANLARELApi.LastError = "Не вдалося увійти до відкритої зміни. Повторіть спробу";
                                Logger.LogError("Не вдалося відновити чек відкриття зміни. Необхідно завантажити відсутні чеки по останнім змінам");
                                return false;
                            }
                        }
                    }

                    // The caller asked for an earlier shift that the server reports closed, and
                    // the local shift is not offline. The missing documents are loaded instead and
                    // opening fails.
                    if (IsOldShift && state?.ShiftState == ShiftState.Closed && dbShiftid != Guid.Empty && !dbIsOfflineSttShf)
                    {
                        Logger.LogError("Спроба увійти до закритої зміни, запущено завантаження відсутніх чеків");
                        GetLostOprByShift(FiscalNumberRRO, state, false, dbShiftid);
                        return false;
                    }

                    bool isOldShift = state?.ShiftState == ShiftState.Opened;

                    ret = LANLARELApi.OpenShift(FiscalNumberRRO, userID, LoginData.Certs[0].CertInfo.subjectKeyIdentifier, LoginData.Certs[0].CertInfo.Type, out shiftID, out retMessage);

                    if (!ret || shiftID == Guid.Empty)
                    {
                        if (retMessage != string.Empty)
                        {
                            LANLARELApi.LastError = retMessage;
                            // The error naming another RRO with an open shift is rewritten to show
                            // that RRO's local number. The text after the phrase must parse as a
                            // long. For example, a message ending in "… з номером 123" has "ПРРО"
                            // replaced by "ПРРО №<local number>,".
                            string strf = "наразі відкрито зміну на ПРРО з номером ";
                            int ix = retMessage.IndexOf(strf);
                            if (ix >= 0)
                            {
                                string snoRro = retMessage.Substring(ix + strf.Length);
                                if (snoRro.Length > 0)
                                {
                                    var aRROStt = ServiceLocator.Get<IRroEngine>().GetRecord(long.Parse(snoRro));
                                    retMessage = retMessage.Replace("ПРРО", $"ПРРО №{aRROStt.LocalNumber},");
                                    LANLARELApi.LastError = retMessage;
                                }

                            }


                            Logger.LogError("OpenShift: " + retMessage);
                            RunSafeMetodInMainProc(() =>
                            {
                                LANLARELMessageBox.Show(retMessage, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Error);
                            });
                        }
                        else
                        {
                            string msg = "Не вдалося відкрити зміну";
                            LANLARELApi.LastError = msg;
                            Logger.LogError(msg);

                            LANLARELMessageBox.Show(msg);
                        }
                        return false;
                    }

                    // If the state has no cashier key yet, the current user's key and cashier name
                    // are saved into the stored RRO state.
                    if (ret && LANLARELApi.CurrentRegister.RROState.SubjectKeyId == null)
                    {
                        LANLARELApi.CurrentRegister.RROState.SubjectKeyId = LANLARELApi.CurrentUserSubjectKeyId;
                        LANLARELApi.CurrentRegister.RROState.Name = LANLARELApi.GetCashier();
                        Core.DataAccess.Store.SetRROState(LANLARELApi.CurrentRegister.RRO!.NumFiscal, LANLARELApi.CurrentRegister.RROState);
                    }

                    LANLARELApi.CurrentRegister.DbShiftId = shiftID;

                    // The receipt settings come from TaxObjectItems by matching entity, because
                    // the server's tax item on the register may not carry them.
                    LoginData.TaxItem = LANLARELApi.CurrentRegister.TaxItem;
                    if (TaxObjectItems != null)
                    {
                        var tx = TaxObjectItems.Where(t => t.Entity == LoginData.TaxItem.Entity).FirstOrDefault();
                        if (tx != null)
                            LoginData.TaxItem.ReceiptSetting = tx.ReceiptSetting;
                    }

                    LoginData.RRO = LANLARELApi.CurrentRegister.RRO;

                    // The register's firm ID is set from the RRO's business unit, looked up
                    // locally.
                    var bunServ = ServiceLocator.Get<BusinessUnitEngine>();
                    BusinessUnit curBusinessUnit = bunServ.GetBusinessUnit(LoginData.RRO.info.BusinessUnitID);
                    LANLARELApi.CurrentRegister.FirmId = curBusinessUnit.FirmID;

                    // When re-entering a shift the server already had open, the cash totals are
                    // recalculated from that shift's receipts.
                    if (isOldShift)
                    {
                        RecalcCashAmmountByShift();
                    }

                    lock (LANLARELOperationLocker)
                    {
                        IsRunningLanlarelOpr = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Deregistration errors are reported by ParseErrIfRroDeactivate with their own
                // message. Other errors are stored in LastError and shown.
                string msg = ex.GetBaseException().Message;
                Logger.LogError("OpenShift: " + msg);
                Logger.LogException(ex);
                if (ParseErrIfRroDeactivate(msg))
                {
                    return false;
                }

                LANLARELApi.LastError = msg;
                RunSafeMetodInMainProc(() =>
                {
                    LANLARELMessageBox.Show(msg, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            finally
            {
                lock (LANLARELOperationLocker)
                {
                    if (!bLANLARELOprFlagIsStarted)
                        IsRunningLanlarelOpr = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Closes the current shift on the server with a Z-report confirmed in a dialog. It first
        /// tries to return online, checks the lock and forced-close state, and loads missing
        /// documents. A shift already closed on the server ends the local session. Known server
        /// errors lead to a reload, a forced local close or an application exit.
        /// </summary>
        public static bool CloseShift(Guid? shiftID, out Report? zrep)
        {
            zrep = null;
            bool ret = false;
            bool bLANLARELOprFlagIsStarted = true;
            MainData.CurrentUpdateRROID = LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0;

            string retMessage = string.Empty;

            try
            {
                using (PrgUniqueLocker locker = new PrgUniqueLocker(true))
                {
                    //Завершить офлайн режим
                    if (!TryReturnToOnline(LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0, out retMessage, TimeoutTryRetToOnline))
                        if (retMessage.Length > 0)
                            return false;

                    // A forced offline close on this device also blocks closing, because the user
                    // must log in again.
                    if (!CheckRROLockMode(LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0) || isForceCloseOfflineMode)

                        return false;

                    // Missing documents are loaded before the state is checked, so local totals
                    // and the Z-report match the server.
                    var rroStt = LANLARELApi.GetRROState(LANLARELApi.CurrentRegister.RRO.NumFiscal);
                    GetLostOprByShift(LANLARELApi.CurrentRegister.RRO.NumFiscal, rroStt, false, shiftID);
                    
                    //Якщо смена уже закрыта!
                    if (rroStt.ShiftState == ShiftState.Closed)
                    {
                        retMessage = "Зміна була закрита на іншому пристрої.\nДля продовження роботи необхідно відкрити нову зміну";
                        LANLARELApi.LastError = retMessage;
                        LANLARELMessageBox.Show(retMessage);
                        Logger.LogError(retMessage);
                        ForceCloseClosedShift();
                        return false;
                    }
                    // Cash totals are recalculated from the shift's receipts before the Z-report
                    // is built.
                    RecalcCashAmmountByShift();


                    lock (LANLARELOperationLocker)
                    {
                        if (IsRunningLanlarelOpr)
                            return false;


                        IsRunningLanlarelOpr = true;
                        bLANLARELOprFlagIsStarted = false;

                        // The Z-report is sent while LANLARELOperationLocker is held, so no other LANLAREL
                        // operation can check the flag in between.
                        ret = LANLARELApi.CloseShift(shiftID, LoginData.UserId, new VELVARIA.LANLAREL.ShowZReportCallbackFunc(ShowZReportCallbackFunc), out zrep, out retMessage);

                        // When online and successful, the register forgets the shift and the RRO,
                        // so the next operation starts from the shop list. In offline mode both
                        // are kept.
                        if (ret)
                            if (!LANLARELApi.CurrentRegister.OfflineMode)
                            {
                                LANLARELApi.CurrentRegister.DbShiftId = Guid.Empty;
                                MainData.LoginData.RRO = LANLARELApi.CurrentRegister.RRO = null;
                            }
                    }


                    if (retMessage != string.Empty)
                    {
                        Logger.LogError("CloseShift: " + retMessage);
                        // The server wants a Z-report as the last document. Documents are
                        // reloaded, the local shift is ended at the current time, and the program
                        // closes so the user logs in again.
                        if (retMessage.Contains("LastDocumentMustBeZRep"))
                        {
                            RunSafeMetodInMainProc(() =>
                            {
                                LANLARELApi.LastError = retMessage;

                                LANLARELMessageBox.Show(retMessage);

                                GetLostOprByShift(LANLARELApi.CurrentRegister.RRO!.NumFiscal, null, false, shiftID);
                            });

                            var shiftEngine = ServiceLocator.Get<IShiftEngine>();
                            Shift? shift = shiftEngine.GetRecord(LANLARELApi.CurrentRegister.DbShiftId);
                            if (shift != null)
                            {
                                shift.DateEnd = DateTime.Now;
                                shiftEngine.UpdateRecord(shift);
                                RunSafeMetodInMainProc(() =>
                                {
                                    LANLARELMessageBox.Show("Зміна була примусово закрита.\nПрограма буде закрита, необхідно здійснити повторний вхід");
                                    MainHelper.Instance.CloseMainWindowWithoutAsking();
                                });
                                LANLARELApi.LastError = $"Було здійсненно примусове закриття зміни, через можливе використання на іншому пристрої\n";
                                Logger.LogError(LANLARELApi.LastError + retMessage);
                            }
                            return false;
                        }
                        // The server says the shift is not open. After reloading its documents the
                        // local session is dropped. Any other message is shown as an error.
                        if (retMessage.Contains("5 ShiftNotOpened"))
                        {
                            RunSafeMetodInMainProc(() =>
                            {
                                LANLARELApi.LastError = retMessage;
                                LANLARELMessageBox.Show(LANLARELApi.LastError);
                                GetLostOprByShift(LANLARELApi.CurrentRegister.RRO!.NumFiscal, LANLARELApi.CurrentRegister.RROState, false, shiftID);
                                ForceCloseClosedShift();
                            });
                            Logger.LogError(retMessage);
                        }
                        else
                        {
                            RunSafeMetodInMainProc(() =>
                            {
                                LANLARELApi.LastError = retMessage;
                                LANLARELMessageBox.Show(retMessage, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Error);
                            });
                        }
                    }

                    if (ret)
                    {
                        Logger.LogInfo($"Зміна {shiftID} успішно закрита");
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ex.GetBaseException().Message;
                LANLARELApi.LastError = msg;
                Logger.LogError("CloseShift: " + msg);
                if (ParseErrIfRroDeactivate(msg))
                {
                    return false;
                }

                RunSafeMetodInMainProc(() =>
                {
                    LANLARELMessageBox.Show(msg, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            finally
            {
                lock (LANLARELOperationLocker)
                {
                    if (!bLANLARELOprFlagIsStarted)
                        IsRunningLanlarelOpr = false;
                }
            }
            return ret;
        }
        /// <summary>
        /// Withdraws the whole cash balance (viewModel.CashAmount) as a service output before
        /// closing. A server state marked Closed returns true, because nothing remains to withdraw.
        /// A shift closed on the server ends the local session and returns false. An exception on a
        /// deactivated RRO also returns true.
        /// </summary>
        public static bool ServiceOutput(RROViewModel viewModel, bool noInterfaceMode = false)
        {
            if (LANLARELApi.CurrentRegister.RRO == null || viewModel == null || MainHelper.Instance.CurrentCashRegister == null)
                return false;

            bool ret = false;
            try
            {
                using (PrgUniqueLocker locker = new PrgUniqueLocker(true))
                {
                    var rroStt = LANLARELApi.GetRROState(LANLARELApi.CurrentRegister.RRO.NumFiscal);

                    if (rroStt?.Closed == true)
                        return true;
          
                    GetLostOprByShift(LANLARELApi.CurrentRegister.RRO.NumFiscal, rroStt,false, LANLARELApi.CurrentRegister.DbShiftId);
 
                    //Якщо смена уже закрыта!
                    if (rroStt?.ShiftState == ShiftState.Closed)
                    {
                        LANLARELMessageBox.Show("Зміна була закрита на іншому пристрої.\nДля продовження роботи необхідно відкрити нову зміну");
                        Logger.LogError("Зміна була закрита на іншому пристрої.\nДля продовження роботи необхідно відкрити нову зміну");
                        ForceCloseClosedShift();

                        return false;
                    }


                    // Totals are refreshed before the output, so the amount reflects documents
                    // just loaded.
                    MainHelper.Instance.CurrentCashRegister.OnRecalculated();
                    ret = ServiceInputOutput(ServiceOperationType.Output, viewModel.CashAmount, true, false, noInterfaceMode);
                }
            }
            catch (Exception ex)
            {
                string msg = ex.GetBaseException().Message;
                if (LANLARELApi.IsRRODeactivate(LANLARELApi.CurrentRegister.RRO.NumFiscal))
                {
                    return true;
                }


                Logger.LogException(ex);

                RunSafeMetodInMainProc(() =>
                {
                    LANLARELMessageBox.Show(msg, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }

            return ret;
        }

        /// <summary>
        /// Starts the service input or output and returns true no matter how the dialog or send
        /// ends.
        /// </summary>
        private static bool ServiceInputOutput(ServiceOperationType type, decimal sum, bool closeShiftMode = true, bool isEnableChoseTypeOprAndSumMode = false, bool noInterfaceMode = false)
        {
            ServiceInputOutputEx(type, sum, closeShiftMode, isEnableChoseTypeOprAndSumMode, noInterfaceMode);
            return true;
        }
        /// <summary>
        /// Zero or negative sums do nothing. Validation errors for OperationSum are joined with
        /// line breaks and shown. With an interface the operation window handles sending. Without
        /// one, the operation is sent directly, and the receipt print preview is shown unless
        /// NoPrintMode is set.
        /// </summary>
        private static void ServiceInputOutputEx(ServiceOperationType type, decimal sum, bool closeShiftMode = true, bool isEnableChoseTypeOprAndSumMode = false, bool noInterfaceMode = false)
        {
            if (sum > 0)
            {
                NewTransactionViewModel oprVM = new NewTransactionViewModel(type, sum, closeShiftMode, isEnableChoseTypeOprAndSumMode);

                if (!oprVM.IsOperationSumValid(oprVM.OperationSum))
                {
                    const string propertyToCheck = "OperationSum";
                    var msgs = oprVM.GetErrors(propertyToCheck);
                    string strErr = string.Empty;
                    foreach (var msg in msgs)
                        strErr += msg.ToString() + "\n";

                    RunSafeMetodInMainProc(() => { LANLARELMessageBox.Show(strErr); });
                    return;
                }
                if (!noInterfaceMode)
                {
                    ServiceLocator.Get<IWindowDialogService>().ShowDialog("", oprVM);
                }
                else
                {

                    try
                    {
                        using (PrgUniqueLocker locker = new PrgUniqueLocker(true))
                        {
                            // The send runs on a pool thread while this thread pumps messages
                            // every 10 ms. A failure is logged and shown, and no print dialog
                            // follows.
                            Task? load_docs_task = Task.Run(async () =>
                           {
                               await oprVM.SendToLanlarel(true);
                           });
                            while (!load_docs_task.Wait(10))
                            WPFHelper.DoEvents();

                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                        LANLARELMessageBox.Show(ex.Message);
                        return;
                    }

                    var winController = ServiceLocator.Get<IWindowDialogService>();
                    // TemporarySetIntefaceMode(true) is held only while the print dialog is shown.
                    DocumentForPrintViewModel docReceipt = new DocumentForPrintViewModel(oprVM.ReceiptVM, false);
                    if (!VELVARIA.MainData.NoPrintMode)
                        using (new TemporarySetIntefaceMode(true))
                        {
                            try
                            {
                                winController.ShowDialog("", docReceipt);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex);
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Fiscalises one receipt. The receipt's number and shift are fixed up, and a receipt the
        /// server already has is detected by comparing XML. Rate and excise checks run, then the
        /// check is sent and the server's numbers are copied back. false with errorText means an
        /// expected refusal. Exceptions for validation and other unknown errors propagate to the
        /// caller.
        /// </summary>
        public static bool RegisterCheck(Receipt receipt, out string errorText)
        {
            // Goods, return and storno receipts start with the per-operation password cleared,
            // unless ISSTORESEANSPWD keeps it. Each such receipt may therefore ask for the
            // password.
            if (receipt.DocSubType == LANLARELCheckDocumentSubType.CheckGoods || receipt.DocSubType == LANLARELCheckDocumentSubType.CheckReturn || receipt.DocSubType==LANLARELCheckDocumentSubType.CheckStorno)
            {
                ClearOprTmpInfo();
            }
            LANLARELCheck? lanlarelCheck = null;
            var shfId = LANLARELApi.CurrentRegister.DbShiftId;
            var sFirstShift = shfId.ToString();
            var receiptEng = ServiceLocator.Get<IReceiptEngine>();
            var receiptService = ServiceLocator.Get<IReceiptService>();
            errorText = string.Empty;
            bool bLANLARELOprFlagIsStarted = true;

            try
            {
                using (PrgUniqueLocker locker = new PrgUniqueLocker(true))
                {
                    // The shift ID is captured before the return to online. If that return
                    // switched the register to another shift, the receipt is moved to it below.
                    shfId = LANLARELApi.CurrentRegister.DbShiftId;
                    sFirstShift = shfId.ToString();


                    // Published so a forced offline close can delete this receipt while it is
                    // still fiscalising.
                    CurrentFiscalisingReceipt = receipt;
                    if (!TryReturnToOnline(LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0, out errorText, TimeoutTryRetToOnline))
                        if (errorText.Length > 0)
                            return false;

                    if (!CheckRROLockMode())
                        return false;

                    if (sFirstShift != LANLARELApi.CurrentRegister.DbShiftId.ToString())
                        receipt.ShiftID = LANLARELApi.CurrentRegister.DbShiftId;

                    lock (LANLARELOperationLocker)
                    {
                        if (IsRunningLanlarelOpr)
                            return false;


                        IsRunningLanlarelOpr = true;
                        bLANLARELOprFlagIsStarted = false;

                        // The receipt gets an ID before any comparison, because the server copy is
                        // matched by this ID below.
                        if (receipt.ID == Guid.Empty)
                            receipt.ID = Guid.NewGuid();

                        var rroStt = LANLARELApi.GetRROState(LANLARELApi.CurrentRegister.RRO.NumFiscal);
                        if (rroStt == null)
                        {
                            string msgErr = "Відсутня інформація по касі, продовження роботи неможливе!";
                            Logger.LogError(msgErr);
                            RunSafeMetodInMainProc(() =>
                            {
                                LANLARELMessageBox.Show(msgErr);
                            });
                            return false;
                        }

                        // A server state marked Closed ends the local shift first and then throws,
                        // so the message also reaches the caller.
                        if (rroStt?.Closed == true)
                        {
                            ClousingClousedShift(true, receipt);
                            throw new Exception("Поточну зміну на ПРРО уже було закрито. Для продовження роботи необхідно відкрити зміну");
                        }

                        // A receipt whose number equals the next check number is treated as new. A
                        // receipt without XML whose number is already stored locally is renumbered
                        // to the next number.
                        bool isFirstInNewShift = receipt.Ordernum == LANLARELApi.GetNextCheckNum();
                        if (!isFirstInNewShift && receipt.XMLBlob == null)
                        {
                            if (receiptEng.GetReceiptsByLocalNumber(receipt.Ordernum, LANLARELApi.CurrentRegister.RRO.NumFiscal, true) != null)
                            {
                                receipt.Ordernum = LANLARELApi.GetNextCheckNum();
                                isFirstInNewShift = true;
                            }
                        }
                        // The server's first receipt of the open shift is missing locally, so the
                        // shift was replaced elsewhere. Its documents are loaded, the receipt
                        // moves to the new last shift and, if it has no XML yet, gets the next
                        // number.
                        if (!isFirstInNewShift && rroStt!.ShiftState == ShiftState.Opened && receipt.CanHavePositions)
                        {

                            if (receiptEng.GetReceiptsByLocalNumber(rroStt!.FirstLocalNum, LANLARELApi.CurrentRegister.RRO.NumFiscal, true) == null)
                            {
                                RunSafeMetodInMainProc(() =>
                                {
                                    LANLARELMessageBox.ShowOK("За даними ФСКО поточну зміну було закрито та відкрито нову. Дані поточної зміни будуть оновлені");
                                });

                                GetLostOprByShift(LANLARELApi.CurrentRegister.RRO.NumFiscal, rroStt, false, receipt.ShiftID);
                                LANLARELApi.CurrentRegister.DbShiftId = shfId = Core.DataAccess.Store.GetLastShiftId(LANLARELApi.CurrentRegister.RRO.NumFiscal);
                                receipt.ShiftID = shfId;
                                if (receipt.XMLBlob == null)
                                {
                                    receipt.Ordernum = LANLARELApi.GetNextCheckNum();
                                    isFirstInNewShift = true;
                                }
                            }


                        }



                        // An old number, or existing XML, means this receipt may already have
                        // reached the server. When online, the server is asked for a document with
                        // this local number.
                        if (!isFirstInNewShift || receipt.XMLBlob != null)
                        {
                            if (!LANLARELApi.CurrentRegister.OfflineMode)
                            {
                                string? fiscalNumber = LANLARELApi.GetFiscalNumberByLocalNumberFromLANLAREL(LANLARELApi.CurrentRegister.RRO.NumFiscal, receipt.Ordernum, LANLARELDocumentClass.Check);
                                if (fiscalNumber != null)
                                {
                                    byte[]? data = LANLARELApi.GetCheckXMLFromFSKOByFiscalNum(LANLARELApi.CurrentRegister.RRO.NumFiscal, fiscalNumber, LANLARELDocumentClass.Check);
                                    if (data != null)
                                    {
                                        var blob = receipt.XMLBlob;
                                        // The local XML is unsigned before comparing. When
                                        // unsigning returns null, the raw blob is compared
                                        // instead.
                                        var signData = LANLARELApi.UnSignData(blob);
                                        if (signData != null)
                                            blob = signData;

                                        bool sameData = false;
                                        if (blob != null)
                                        {
                                            if (data.Length == blob.Length)
                                            {
                                                sameData = true;
                                                for (long i = 0; i < data.Length; i++)
                                                {
                                                    if (data[i] != blob[i])
                                                    {
                                                        sameData = false;
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        LANLARELCheck? x = null;
                                        bool retOk = false;

                                        // When the bytes differ, the server XML still counts as
                                        // this receipt in two cases. The first is the same DB ID
                                        // with the same total. The second is a storno whose parent
                                        // fiscal number matches, and then the server copy's ID is
                                        // taken over.
                                        if (!sameData)
                                        {
                                            x = new LANLARELCheck().ReadXml(data);
                                            retOk = (x != null && receipt.DocSubType == LANLARELCheckDocumentSubType.CheckStorno && x.DocSubType == LANLARELCheckDocumentSubType.CheckStorno && receipt.ParentFiscalNumber == x.OrderStorNum);


                                            if (x != null && (x.DBId == receipt.ID && receipt.Sum == x.TotalSum) || retOk)
                                                sameData = true;
                                        }



                                        // Same receipt: it is marked sent and fiscalised with the
                                        // server's fiscal number and its XML dropped, without
                                        // sending again.
                                        if (sameData)
                                        {
                                            if (retOk && x != null && receipt.ID != x.DBId)
                                            {
                                                receipt.ID = x.DBId;
                                            }

                                            receipt.FiscalNumber = fiscalNumber;
                                            receipt.XMLBlob = null;
                                            receipt.Sent = true;
                                            receiptService.SetStatus(receipt, DocumentStatus.Fiscalised);

                                            return true;
                                        }
                                        else
                                        {
                                            // A different document under this number: the user may
                                            // renumber the receipt to the next free number after
                                            // reloading the shift. Refusing returns false.
                                            if (rroStt!.ShiftState == ShiftState.Opened)
                                            {
                                                bool res = false;
                                                RunSafeMetodInMainProc(() =>
                                                {
                                                    var ansRes = LANLARELMessageBox.ShowOKCancel("Чек з таким локальним номером присутній на фіскальному сервері. Зареєструвати чек з новим локальним номером?", "");
                                                    var curGuid = Guid.NewGuid();
                                                    if (ansRes == MessageBoxResult.OK)
                                                    {
                                                        GetLostOprByShift(LANLARELApi.CurrentRegister.RRO!.NumFiscal, rroStt, false, receipt.ShiftID);
                                                        if (receipt.ShiftID != LANLARELApi.CurrentRegister.DbShiftId && LANLARELApi.CurrentRegister.DbShiftId != Guid.Empty)
                                                            receipt.ShiftID = LANLARELApi.CurrentRegister.DbShiftId;
                                                        receipt.XMLBlob = null;
                                                        receipt.Ordernum = LANLARELApi.GetNextCheckNum();
                                                        if (rroStt!.ShiftState == ShiftState.Opened)
                                                            receiptService.SetStatus(receipt, DocumentStatus.Fiscalising);
                                                    }

                                                    res = ansRes == MessageBoxResult.OK;
                                                });

                                                if (!res)
                                                    return false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // A closed server shift stops registration. Receipts that can have
                        // positions are deleted, the user is told, and the local shift is dropped.
                        if (rroStt?.ShiftState == ShiftState.Closed)
                        {
                            GetLostOprByShift(LANLARELApi.CurrentRegister.RRO.NumFiscal, rroStt, false, receipt.ShiftID);
                            RunSafeMetodInMainProc(() =>
                            {
                                bool cnrec = receipt.CanHavePositions;
                                string strerr;
                                if (cnrec)
                                {
                                    strerr = "Поточна зміна закрита.\nПродовження роботи\nв закритій зміні неможливе.\nСтворений чек не буде збережено.";
                                }
                                else
                                {
                                    strerr = "Зміна була закрита на іншому пристрої. Для продовження роботи необхідно відкрити нову зміну";
                                }


                                LANLARELApi.LastError = strerr;
                                LANLARELMessageBox.Show(strerr);
                                Logger.LogError(strerr);
                                if (cnrec)
                                    receiptEng.DeleteRecord(receipt);
                                ForceCloseClosedShift();
                            });

                            return false;
                        }

                        // A return whose parent receipt is cancelled is refused by throwing.
                        if (receipt.DocSubType == LANLARELCheckDocumentSubType.CheckReturn)
                        {
                            var rt = receiptEng.GetRecord(receipt.ParentReceiptID ?? Guid.Empty);
                            if (rt?.Status == DocumentStatus.Canceled)
                            {
                                LANLARELApi.LastError = "Спроба виконати повернення сторнованого чеку. Операція неможлива.";
                                throw new Exception(LANLARELApi.LastError);
                            }
                        }


                        // Both checks throw on conflict, so a receipt with mixed rates per letter
                        // or repeated excise stamps is never sent.
                        TryCheckReceiptRates(receipt, true);
                        CheckPositionsExiseStampReceipt(receipt, true);

                        // Existing XML means the document was built before. It keeps its own
                        // number; otherwise the next check number is assigned.
                        var bFirstInNewshift = receipt.XMLBlob != null;

                        lanlarelCheck = Core.DataAccess.Store.MapReceiptToLANLARELCheck(receipt);
                        if (!bFirstInNewshift)
                        {
                            lanlarelCheck.OrderNum = LANLARELApi.GetNextCheckNum();
                        }

                        // On a send error the built XML stays on the receipt, so a later retry can
                        // resend the same document.
                        var ret = LANLARELApi.SendCheck(lanlarelCheck);
                        if (ret.IsError)
                        {
                            receipt.XMLBlob = lanlarelCheck.XML;
                            errorText = ret.ToString();
                            LANLARELApi.LastError = errorText;
                            return false;
                        }

                        // On success the server's fiscal number, XML, sent flag and source are
                        // stored. A control number is set only for offline documents (an offline
                        // ID, or a fiscal number containing a dot), taken from the previous
                        // document hash or computed from the local number.
                        receipt.SubjectKeyID = LANLARELApi.CurrentUserSubjectKeyId;
                        receipt.Ordernum = lanlarelCheck.OrderNum;
                        receipt.FiscalNumber = ret.OrderTaxNum;
                        receipt.XMLBlob = ret.XML;
                        receipt.OflsID = lanlarelCheck.OFLSID;
                        receipt.Sent = ret.Sent;
                        receipt.Source = LANLARELApi.GetDocumentSource();
                        receipt.ControlNumber = (receipt.OflsID != null || (receipt.FiscalNumber?.Contains(".") ?? false)) ? lanlarelCheck.PrevDocHash ?? LANLARELApi.GetOfflControlNumber(receipt.Ordernum, LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0) : null;



                        receiptService.SetStatus(receipt, DocumentStatus.Fiscalised);
                    }
                }
            }
            catch (Exception ex)
            {
                // A signing failure for missing access drops the XML and returns its message
                // without showing anything.
                if (LastError.State == ErrorStt.NoAcc)
                {
                    receipt.XMLBlob = null;
                    errorText = LastError.errMsg;
                    LANLARELApi.LastError = errorText;
                    return false;
                }

                // The built XML is kept so the specific handlers below can decide whether to drop
                // it.
                if (lanlarelCheck != null && receipt.XMLBlob == null)
                {
                    receipt.XMLBlob = lanlarelCheck.XML;
                }

                string msg = ex.GetBaseException().Message;

                if (ParseErrIfRroDeactivate(msg))
                {
                    return false;
                }

                // The shift already has a Z-report on the server. The flag is freed first, because
                // RequestToCloseShift starts a new LANLAREL operation.
                if (msg.Contains("ZRepAlreadyRegistered"))
                {
                    // The shift already has a Z-report on the server. The documents are reloaded
                    // and a shift close is requested. The XML is dropped unless the fiscal number
                    // is offline.
                    RunSafeMetodInMainProc(() =>
                     {
                         LANLARELApi.LastError = msg;
                         LANLARELMessageBox.Show(msg);
                         GetLostOprByShift(LANLARELApi.CurrentRegister.RRO!.NumFiscal, null, false, receipt.ShiftID);
                         lock (LANLARELOperationLocker)
                         {
                             IsRunningLanlarelOpr = false;
                         }
                         MainHelper.Instance.RequestToCloseShift(true);
                     });

                    SetReceiptXMLNULL(receipt);
                    return false;
                }

                // On validation or cryptography errors, an online receipt loses its fiscal number,
                // and XML that is not offline is dropped. The change is saved before rethrowing,
                // so the next send builds a fresh document.
                if (msg.Contains("DocumentValidationError") || msg.Contains("CryptographyError"))
                {

                    if (!LANLARELApi.CurrentRegister.OfflineMode && (!string.IsNullOrEmpty(receipt.FiscalNumber)))
                    {
                        receipt.FiscalNumber = null;
                    }
                    SetReceiptXMLNULL(receipt);
                    receiptEng.UpdateRecord(receipt);


                    LANLARELApi.LastError = msg;
                    Logger.LogException(ex);
                    throw ex;
                }

                // An invalid local number means another device used the register. Documents are
                // reloaded and the program closes for a new login.
                if (msg.Contains("CheckLocalNumberInvalid"))
                {
                    RunSafeMetodInMainProc(() =>
                    {
                        LANLARELApi.LastError = $"Помилка під час реєстрації чека.\nНе коректний локальний номер.\nМожливо каса використовувалася на іншому пристрої.\nЗміна буде примусово закрита\n";
                        GetLostOprByShift(LANLARELApi.CurrentRegister.RRO!.NumFiscal, null, false, receipt.ShiftID);
                        LANLARELMessageBox.Show("Зміна була примусово закрита.\nПрограма буде закрита, необхідно здійснити повторний вхід");
                        MainHelper.Instance.CloseMainWindowWithoutAsking();
                    });
                    Logger.LogError($"Було здійсненно примусове закриття зміни, через можливе використання на іншому пристрої\n" + ex.GetBaseException().Message);
                    return false;
                }

                // A return whose parent receipt is unknown to the server becomes an exception
                // naming the parent fiscal number and the register.
                if (msg.Contains("Документ, що повертається, відсутній"))
                {
                    errorText = $"Фіскальний чек №{receipt.ParentFiscalNumber}, \nна підставі якого реєструється видатковий чек на ПРРО з ФН {receipt.AdditionalInfo.CashRegisterNum}, \nвідсутній на фіскальному сервері ДПС";
                    SetReceiptXMLNULL(receipt);
                    LANLARELApi.LastError = errorText;
                    throw new Exception(errorText);
                }

                if (msg.Contains("Некоректне значення елементу XML '/CHECK/CHECKHEAD/ORDERRETNUM'"))
                {
                    errorText = $"Введено некоректний фіскальний номер чека, на підставі якого здійснюється повернення";
                    SetReceiptXMLNULL(receipt);
                    throw new Exception(errorText);
                }

                // The shift is not open on the server: the XML is dropped where allowed, the local
                // shift is closed after reloading, and false is returned.
                if (msg.Contains("Код помилки: 5 ShiftNotOpened"))
                {
                    SetReceiptXMLNULL(receipt);
                    ClousingClousedShift(true, receipt);

                    LANLARELApi.LastError = ex.GetBaseException().Message;
                    Logger.LogError(ex.GetBaseException().Message);
                    return false;
                }
                Logger.LogException(ex);
                throw ex;
            }
            finally
            {
                // The LANLAREL flag is cleared here only if this call set it. The early return after
                // the lock also reaches this point.
                ClearOprTmpInfo();
                lock (LANLARELOperationLocker)
                    if (!bLANLARELOprFlagIsStarted)
                        IsRunningLanlarelOpr = false;

                // The receipt is no longer published as being fiscalised once the call ends, in
                // every outcome.
                CurrentFiscalisingReceipt = null;
            }

            return true;
        }

	
        #endregion // Достаточно функциональные вызовы

        #region Операции с ключами и сертификатами

        /// <summary>
        /// Decides whether a return to online may be tried now. A cycle that starts at MinValue
        /// resets the counter and succeeds on the first good ping. Otherwise, with the start at T0,
        /// calls before T0+1 min return false without pinging. The first good ping after that
        /// counts 1 and still returns false. After T0+2 min a good ping returns true, and so does
        /// each later one. A failed ping resets the start, so counting begins again.
        /// </summary>
        public static bool CheckIsCanTryReturnToOnline()
        {
			bool nIsNeedInitLastSuccessPing = LastSuccessPingFSKOTime == DateTime.MinValue;

			if (nIsNeedInitLastSuccessPing)
				TrySuccessPingCounter = 0;

			DateTime dtNow = DateTime.Now;
			// tCnt is the number of the next ping and also its wait in minutes, capped at
			// EtalonCountTrySuccessPing. For example, counter 0 gives 1 and counter 1 gives 2.
			int tCnt = (TrySuccessPingCounter >= EtalonCountTrySuccessPing) ? EtalonCountTrySuccessPing : TrySuccessPingCounter + 1;

			if (!nIsNeedInitLastSuccessPing)
			{
				if (dtNow <= LastSuccessPingFSKOTime.AddMinutes(tCnt))
					return false;
			}


			// The start time is not moved on success, so the waits are measured from the first
			// attempt of the cycle.
			var ret = LANLARELApi.CmdServerState(MainData.TimeoutTryRetToOnline, out string errorText);
            if (ret == null)
            {
                LastSuccessPingFSKOTime = DateTime.MinValue;
                if (!nIsNeedInitLastSuccessPing)
					Logger.LogInfo($"Перевірка зв'язку з ФСКО. Спроба № {tCnt}. Неуспішно.");

				return false;
            }

			if ((tCnt <= EtalonCountTrySuccessPing) && !nIsNeedInitLastSuccessPing)
			{
				Logger.LogInfo($"Перевірка зв'язку з ФСКО. Спроба № {tCnt}. Успішно.");
				if (tCnt != EtalonCountTrySuccessPing)
				{
					++TrySuccessPingCounter;
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Обновление нверий статуса РРО, с проверками на офлайн и проведенные чеки, которые еще не получены
		/// </summary>
		/// <param name="FiscalNumberRRO">Фискальный номер ПРРО, если не задан - берется текущий считанный</param>
		public static void CheckRroSttAndOfflineMode(long FiscalNumberRRO)
        {
            // Brings the stored RRO state into the register when it is ahead of the register's
            // state or differs in offline number. Offline mode then follows OfflineNextLocalNum
            // greater than 1. The start-of-offline document ID is set while offline and cleared
            // when online. Errors are logged and ignored.
            if (FiscalNumberRRO == 0 && VELVARIA.LANLAREL.LANLARELApi.CurrentRegister.RRO != null)
                FiscalNumberRRO = LANLARELApi.CurrentRegister.RRO.NumFiscal;

            try
            {
                CmdCashRegisterStateResp? baseStt = FiscalNumberRRO != 0 ? Core.DataAccess.Store.GetRROState(FiscalNumberRRO) : null;

                var receiptEng = ServiceLocator.Get<IReceiptEngine>();
                var reportEng= ServiceLocator.Get<IReportEngine>();
                // Pushes the stored next numbers past the last locally saved receipt, or past a
                // later Z-report, which can be ahead of the stored state. For example, with stored
                // NextLocalNum 10 and a last receipt 12, NextLocalNum becomes 13. A Z-report
                // numbered 14 would give 15 instead.
                Action unSaveCheckAct = () =>
                {
                    try
                    {
                        var lastRec = receiptEng.GetLastReceiptByRRO(FiscalNumberRRO, false);
                        Report zrep = reportEng.GetZReportByShift(lastRec.ShiftID ?? Guid.Empty);
                        long nFNumZRep=(zrep!=null && zrep.OrderNum > baseStt!.NextLocalNum)? zrep.OrderNum: 0;
                        if (baseStt != null && lastRec != null && (lastRec.Ordernum >= baseStt.NextLocalNum || nFNumZRep>0))
                        {
                            string strFiscalNumber = nFNumZRep>lastRec.Ordernum? zrep.OrderTaxNum: lastRec.FiscalNumber!;
                            long ordNumAft = (nFNumZRep>lastRec.Ordernum)? nFNumZRep: lastRec.Ordernum;
                            baseStt.NextLocalNum = ordNumAft + 1;
                            // The part of the fiscal number after the first dot is read as the
                            // offline number. For example, a number ending in ".7" sets
                            // OfflineNextLocalNum to 8. Numbers without a dot leave it unchanged.
                            var a = strFiscalNumber.Split('.');
                            if (a != null && a.Count() > 1 && long.TryParse(a[1], out long oflNumAft) && oflNumAft > 0)
                                baseStt.OfflineNextLocalNum = oflNumAft + 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                };

                if (LANLARELApi.CurrentRegister.OfflineMode)
                    unSaveCheckAct();

                if (baseStt != null)
                {
                    if (VELVARIA.LANLAREL.LANLARELApi.CurrentRegister.RROState?.NextLocalNum < baseStt.NextLocalNum || VELVARIA.LANLAREL.LANLARELApi.CurrentRegister.RROState!.OfflineNextLocalNum != baseStt.OfflineNextLocalNum)
                    {
                        // When an online register finds an open offline sequence in the store, the
                        // next numbers are corrected from local receipts before they are adopted.
                        if (!VELVARIA.LANLAREL.LANLARELApi.CurrentRegister.OfflineMode && (baseStt.OfflineNextLocalNum ?? 0) > 1)
                            unSaveCheckAct();

                        LANLARELApi.CurrentRegister.RROState = baseStt;
                        LANLARELApi.SetNextOfflineCheckNum((long)baseStt.OfflineNextLocalNum!);

                        LANLARELApi.CurrentRegister.OfflineMode = baseStt.OfflineNextLocalNum > 1;
                        RunSafeMetodInMainProc(() =>
                        {
                            if (MainHelper.Instance.MainWindowViewModel != null)
                                MainHelper.Instance.MainWindowViewModel.IsOffline = LANLARELApi.CurrentRegister.OfflineMode;
                        });
                    }
                }

                //Ручной режим
                if (LANLARELApi.CurrentRegister.OfflineMode)
                {
                    if (LANLARELApi.CurrentRegister.BeginOfflineCheckUID == Guid.Empty)
                        LANLARELApi.CurrentRegister.BeginOfflineCheckUID = Core.DataAccess.Store.GetUIDToBeginOfflineCheck(LANLARELApi.CurrentRegister.RROState.OfflineSessionId);


                }

                if (!LANLARELApi.CurrentRegister.OfflineMode)
                {
                    if (LANLARELApi.CurrentRegister.BeginOfflineCheckUID != Guid.Empty)
                        LANLARELApi.CurrentRegister.BeginOfflineCheckUID = Guid.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
        /// <summary>
        /// The bitmap is saved as BMP into a memory stream. OnLoad caching reads it fully during
        /// EndInit, so the stream can be disposed on return. Freeze lets the image be used from any
        /// thread.
        /// </summary>
        private static BitmapImage? BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Bmp);
                memory.Position = 0;
                BitmapImage? bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();
                bitmapimage.Freeze();

                return bitmapimage;
            }
        }

        /// <summary>
        /// Closes the window that contains the keyboard-focused control and sets DialogResult when
        /// one is given. It returns false when nothing has focus, when the focus is not in a
        /// window, or when closing throws.
        /// </summary>
        public static bool CloseCurrentWindow(bool? dialogResult = null)
        {
            bool ret = false;

            try
            {
                System.Windows.Window? wind = null;
                var elFocused = Keyboard.FocusedElement as System.Windows.Controls.Control;

                if (elFocused != null)
                    wind = System.Windows.Window.GetWindow(elFocused);

                if (wind != null)
                {
                    ret = true;
                    if (dialogResult != null)
                        wind.DialogResult = dialogResult;

                    wind.Close();
                }

                return ret;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Creates a named mutex per data directory and type. Only types 1 and 3 are handled;
        /// others return false. The result is true only when this process created the mutex. For
        /// example, data path "C:\Pos Data" gives the name "VELVARIA_3_C__Pos_Data_".
        /// </summary>
        public static bool InitInstance(int tp = 3)
        {
            bool ret = false;
            if (tp == 1 || tp == 3)
            {
                var mtex = $"VELVARIA_{tp}_{(Cfg.App.DataPath + "\\").Replace("\\\\", "\\").Replace(" ", "_").Replace(@"\", "_").Replace(":", "_").Replace("/", "_")}";

                MainData.MtxDuplicateStartApp[tp == 1 ? 0 : 1] = new Mutex(true, mtex, out ret);
            }
            return ret;
        }

        /// <summary>
        /// Releases and disposes the mutex of type 1 or 3 if it is still open. Release must run on
        /// the thread that owns the mutex, and a failure is logged.
        /// </summary>
        public static void TermInstance(int tp)
        {
            if (tp == 1 || tp == 3)
                if (MainData.MtxDuplicateStartApp != null)
                {
                    try
                    {
                        if (MainData.MtxDuplicateStartApp[tp == 1 ? 0 : 1] is Mutex mtx && !mtx.SafeWaitHandle.IsClosed)
                        {
                            mtx.ReleaseMutex();
                            mtx.Dispose();
                        }
                    }
                    catch
                    {
                        Logger.LogError("Не вдалося закрити екземпляр унікальності");
                    }
                }
        }
        /// <summary>
        /// Recalculates the login RRO's totals for the current DB shift into LoginData.RRO.info,
        /// then copies the balance, inputs and outputs to the register view model. Errors are
        /// logged.
        /// </summary>
        public static void RecalcCashAmmountByShift()
        {
            try
            {
                if (MainData.LoginData?.RRO != null)
                {
                    ICashRegisterService CRService = ServiceLocator.Get<ICashRegisterService>();
                    CRService.ReCalcCashRegister(MainData.LoginData.RRO.info, LANLARELApi.CurrentRegister.DbShiftId);
                    if (MainHelper.Instance.CurrentCashRegister != null)
                    {
                        MainHelper.Instance.CurrentCashRegister.CashAmount = MainData.LoginData.RRO.info.CashAmount;
                        MainHelper.Instance.CurrentCashRegister.ServiceInputedMoney = MainData.LoginData.RRO.info.ServiceInputedMoney;
                        MainHelper.Instance.CurrentCashRegister.ServiceOutputedMoney = MainData.LoginData.RRO.info.ServiceOutputedMoney;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
        /// <summary>
        /// Builds a QR code for the tax service's receipt check page and returns it as a frozen WPF
        /// image.
        /// </summary>
        public static BitmapImage FormQRCode(string rroFiscalNum, string receiptFiscalNum, DateTime dt, decimal sum, string mac)
        {
            // The amount uses the current culture's decimal separator, which is then changed to a
            // dot, and zero fractions are cut. For example, 12.00 gives "12", and 12.50 stays
            // "12.50".
            string sm = sum.Round2().ToString().Replace(",", ".");

            if (sm.EndsWith(".00"))
            {
                sm = sm.Replace(".00", "");
            }

            if (sm.EndsWith(".0"))
            {
                sm = sm.Replace(".0", "");
            }

            // The query holds the optional mac, the date as yyyyMMdd, the time as HH:mm:ss, the
            // receipt's fiscal number, the amount and the register's fiscal number, in that order.
            string link = @"https://cabinet.tax.gov.ua/cashregs/check?" + (string.IsNullOrEmpty(mac) ? "" : "mac=" + mac + "&") + @"date=" + dt.Date.ToString("yyyyMMdd") + @"&time=" + dt.ToString("HH:mm:ss") + @"&id=" + receiptFiscalNum + @"&sm=" + sm + @"&fn=" + rroFiscalNum;

            QRCodeGenerator? generator = new QRCodeGenerator();
            // Low error-correction level, drawn at 50 pixels per module.
            QRCodeData? data = generator.CreateQrCode(link, QRCodeGenerator.ECCLevel.L);
            using (QRCode code = new QRCode(data))
            using (var image = code.GetGraphic(50))
            {
                return BitmapToImageSource(image);
            }
        }
        /// <summary>
        /// Вход в программу по сертификату: загружает список сертификатов из каталога и выполняет авторизацию
        /// </summary>
        /// <param name="certPath">Каталог с сертификатами (для токена - каталог сертификатов токена)</param>
        /// <param name="pwd">Пароль</param>
        /// <param name="useToken">Флаг использования токена, если (<b>false</b>) то используется файловый ключ</param>
        /// <param name="savePwdToSeanse">Сохранять пароль в сессии (<c>true</c> сохранять, по завершению работы - удаляется, 
        /// <c>false</c> пароль не сохраняется и нужно вводить для каждой операции)
        /// </param>
        /// <returns>Результат</returns>
        public static bool Login(string certPath, string pwd, bool useToken, bool savePwdToSeanse, long fixedRROID = 0)
        {
            // Reads the stored file and token paths first. After a successful login, only the path
            // for the key type used is replaced by certPath, and both paths are saved with the
            // session-password choice.
            int certInd = 0;
            GetCrtParam(0, "CERTPATHTOKEN", out string strCertPathToken);
            GetCrtParam(0, "CERTPATH", out string strCertPath);

            if (!GetCertLst(certPath, useToken, ref certInd, false))
            {
                LANLARELApi.LastError = "Не вдалося завантажити сертифікати до ПРРО";
                LANLARELMessageBox.Show(LANLARELApi.LastError);
                return false;
            }

            // For a token, the background search is started. If the dongle library is not
            // initialised, one search runs here under the library's init lock when no token has
            // been found yet.
            if (useToken)
            {
                StartFindToken();
                if (!UniCryptWrapper.IsUniCryptDongleInited)
                {
                    lock (UniCryptWrapper._lockerInit)
                        if (MainData._Token == null)
                            FindToken();
                }

                Logger.LogDebug($@"Токен = {MainData._Token} Global.mCertBufferToken={(MainData.mCertBufferToken == null ? 0 : 1)}");
            }
            bool isLoginOk = LoginEx(certPath, pwd, useToken, savePwdToSeanse, certInd, fixedRROID);
            if (isLoginOk)
            {
                if (useToken)
                {
                    strCertPathToken = certPath;
                }
                else
                {
                    strCertPath = certPath;
                }

                SaveParam(strCertPath, strCertPathToken, savePwdToSeanse);
            }

            return isLoginOk;
        }

        /// <summary>
        /// Fetches the tax objects from the server. The first one gives the chief cashier. Business
        /// units, RROs and users are created from them. If the request fails, the stored tax
        /// objects for the user are used, and the error is rethrown only when none are stored.
        /// </summary>
        public static void UpdateGOAndRROByUser()
        {
            TaxObjectItem[]? tx = null;

            try
            {
                tx = LANLARELApi.CmdObjects();
                var t = tx != null && tx.Count() > 0 ? tx[0] : null;

                if (t != null)
                {
                    ServiceLocator.Get<UserEngine>().SetUserChiefCashier(LANLARELApi.CurrentUserSubjectKeyId, t.ChiefCashier);
                    MainHelper.Instance.ActualChiefCashier = t.ChiefCashier;
                }

                LANLARELApi.CreateBusinesUnitRROAndUserByTaxObjectItems(tx, LANLARELApi.CurrentUserID);
                if (tx != null)
                    TaxObjectItems = tx;
            }
            catch (Exception ex)
            {
                TaxObjectItems = Core.DataAccess.Store.GetTaxObjectItemsFromUser(LANLARELApi.CurrentUserID);

                if (TaxObjectItems == null)
                    throw ex;
            }
        }

        /// <summary>
        /// Выполняет аторизацию пользователя. может слететь при запуске программы из-за того, что требуется проверка сертификата при запросе (например запрос перечня касс на ключ удален из ДПС или ключ еще не введен в дсию)
        /// </summary>
        /// <param name="certPath">Полный путь к сертификату</param>
        /// <param name="pwd">Пароль</param>
        /// <param name="useToken">Использовать токен?</param>
        /// <param name="savePwdToSeanse">Сохранять пароль для анонимных операции через сервис</param>
        /// <param name="certInd">Индекс сертификата из списка</param>
        /// <returns>Результат выполнения авторизации</returns>
        public static bool LoginEx(string certPath, string pwd, bool useToken, bool savePwdToSeanse, int certInd, long fixedRROID = 0)
        {
            // Full login. The certificate and key are checked. Register state and offline flags
            // are reset. The user is found or created from the certificate, tax objects are
            // refreshed, and the firm is set. The user's last open shift is entered or reconciled,
            // or an RRO with unsent offline data is selected. The offline timer starts when
            // needed. Any exception is shown and gives false.
            LANLARELApi.LastError = string.Empty;
            if (LoginData == null)
            {
                LoginData = new LANLARELLoginData();
            }

            Logger.LogInfo($"Спроба авторизації, початок");
            Logger.LogDebug($"Спроба авторизації. LoginEx( certPath={certPath}, ???, useToken={useToken}, savePwdToSeanse={savePwdToSeanse}, certInd={certInd}, RROID={fixedRROID})");
            try
            {
                // A forced clear drops any password left from a previous login.
                ClearOprTmpInfo(true);
                if (LoginCheck(!useToken, certInd, certPath, pwd))
                {

                    //Примусове закриття зміни та чистка реєстрам каси
                    LANLARELApi.CurrentRegister.DbShiftId = Guid.Empty;
                    LANLARELApi.CurrentRegister.RRO = null;
                    LoginData.RRO = null;
                    LANLARELApi.CurrentRegister.FirmId = 0;
                    TaxObjectItems = null;
                    LANLARELApi.CurrentRegister.OfflineMode = false;
                    if (MainHelper.Instance != null && MainHelper.Instance.MainWindowViewModel?.IsShowOfflinePanel == true)
                    {
                        MainHelper.Instance.MainWindowViewModel.IsShowOfflinePanel = false;
                    }

                    Logger.LogInfo("Авторизація виконано вдало");

                    // While login runs, this makes ClearOprTmpInfo keep the per-operation
                    // password. The parameter is set back to false at the end of a successful
                    // login.
                    if (!savePwdToSeanse)
                        SetCrtParam(0, "ISSTORESEANSPWD", true);


                    // A reply with server time means the server is reachable and offline mode is
                    // switched off. Null leaves the decision to the stored state below.
                    DateTime? dt = LANLARELApi.CmdServerState(2000, out string textMsg);
                    CmdCashRegisterStateResp state = new CmdCashRegisterStateResp();



                    var certSign = LoginData.Certs[0];

                    // A user unknown locally is created from the certificate, and the
                    // certificate's key and name are set as the cashier.
                    string sUsrId = MainHelper.Instance.GetUsrByCert(certSign);
                    if (sUsrId == String.Empty)
                    {
                        sUsrId = MainHelper.Instance.CreateUserByCert(certSign);
                    }

                    LoginData.UserId = sUsrId;

                    string sFio = ((!String.IsNullOrWhiteSpace(LoginData.Certs[0].CertInfo.Surname)) ? LoginData.Certs[0].CertInfo.Surname + " " + LoginData.Certs[0].CertInfo.GivenName : LoginData.Certs[0].CertInfo.Name);
                    LANLARELApi.SetCashier(LoginData.UserId, LoginData.Certs[0].CertInfo.subjectKeyIdentifier, sFio);

                    Logger.LogInfo("Login user " + sUsrId);
                    IShiftEngine shiftEng = ServiceLocator.Get<IShiftEngine>();
                    Shift? lastOpenedShift = shiftEng.GetOpenedShiftByUser(sUsrId);//Проверить, есть ли самая последняя открытая  смена этого  пользователя
                    if (dt == null)
                    {
                        Logger.LogInfo("Не вдалося отримати тимчасову мітку від ДПС.");
                    }
                    else
                    {
                        LANLARELApi.CurrentRegister.OfflineMode = false;
                    }

                    //Последнее, Обновить реестр для пользователя из ДФС
                    UpdateGOAndRROByUser();

                    // The firm comes from the first tax object's tax ID. If that gives 0, it comes
                    // from the business unit of the user's first linked RRO, and failures there
                    // are ignored.
                    if (TaxObjectItems != null && TaxObjectItems.Count() > 0)
                    {
                        long firmId = DataHelper.GetFirmIDByTin(TaxObjectItems[0].Tin);
                        LANLARELApi.CurrentRegister.FirmId = firmId;
                    }


                    IRroEngine rroEng = ServiceLocator.Get<IRroEngine>();
                    var rroUserLinks = rroEng.GetAllRroUserLinks(sUsrId);
                    // Without linked RROs the user cannot work, so login is refused with a
                    // message.
                    if (rroUserLinks == null || rroUserLinks.Count == 0)
                    {
                        string strMsg = $"Для даного користувача відсутні доступні\nгосподарські одиниці та ПРРО.\nВхід у програму неможливий";

                        Logger.LogInfo(strMsg);
                        LANLARELMessageBox.Show(strMsg, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Information);
                        return false;
                    }

                    if (LANLARELApi.CurrentRegister.FirmId == 0 && rroUserLinks != null && rroUserLinks.Count > 0)
                    {

                        try
                        {
                            BusinessUnitEngine busEng = ServiceLocator.Get<BusinessUnitEngine>();
                            var rroItem = rroEng.GetRecord(rroUserLinks[0].RroID);
                            var curBusinessUnit = busEng.GetBusinessUnit(rroItem.BusinessUnitID);
                            LANLARELApi.CurrentRegister.FirmId = curBusinessUnit.FirmID;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // With no open shift and online, the chief cashier comes from the server state
                    // of fixedRROID, or of the first registrar of the first tax object.
                    if (lastOpenedShift == null && !LANLARELApi.CurrentRegister.OfflineMode)
                    {
                        if (TaxObjectItems != null && TaxObjectItems.Length > 0 && TaxObjectItems[0].TransactionsRegistrars != null && TaxObjectItems[0].TransactionsRegistrars.Length > 0)
                        {
                            try
                            {
                                long p = fixedRROID > 0 ? fixedRROID : TaxObjectItems[0].TransactionsRegistrars[0].NumFiscal;

                                CmdCashRegisterStateResp stSrv1 = LANLARELApi.GetRRODFSState(p);
                                if (stSrv1 != null)
                                    MainHelper.Instance.ActualChiefCashier = stSrv1.ChiefCashier;
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex);
                            }
                        }
                    }
                    //Проверить статус смены
                    if (lastOpenedShift != null)
                    {
                        // isNotClosedAfterPrevReg is set when the server now reports a different
                        // shift than the stored one while the local shift has no end date.
                        bool isNotClosedAfterPrevReg = false;
                        LANLARELApi.CurrentRegister.DbShiftId = lastOpenedShift.ID;

                        CmdCashRegisterStateResp? stSrv = null;

                        // The RRO parameters of the shift are loaded, with the offline flag when
                        // the server gave no time. On success, the register's RRO and state become
                        // the login ones.
                        if (LANLARELApi.GetBasePrmFromRro(lastOpenedShift.RROID, sUsrId, TaxObjectItems, dt == null))
                        {
                            LoginData.RRO = LANLARELApi.CurrentRegister.RRO;
                            state = LANLARELApi.CurrentRegister.RROState;
                        }


                        if (dt != null)
                        {
                            try
                            {
                                stSrv = LANLARELApi.GetRRODFSState(LANLARELApi.CurrentRegister.RRO.NumFiscal, false);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex);
                            }

                            if (stSrv != null)
                            {
                                MainHelper.Instance.ActualChiefCashier = stSrv.ChiefCashier;
                                if (state.ShiftId != stSrv.ShiftId)
                                {
                                    if (lastOpenedShift.DateEnd == null)
                                        isNotClosedAfterPrevReg = true;
                                }
                                state = stSrv;
                            }
                        }
                        else
                        {
                            // Without server time, offline mode and the tax objects come from the
                            // stored state.
                            LANLARELApi.CurrentRegister.OfflineMode = state?.OfflineNextLocalNum > 1;
                            TaxObjectItems = state?.taxObjectItems;
                        }

                        // Unless switching to offline is blocked, offline mode follows the
                        // register state's OfflineNextLocalNum.
                        if (!LANLARELApi.CurrentRegister.CannotSwitchToOffline)
                            LANLARELApi.CurrentRegister.OfflineMode = LANLARELApi.CurrentRegister.RROState?.OfflineNextLocalNum > 1;

                        // isNotMyShift is true when the certificate's key identifier equals the
                        // state's SubjectKeyId, ignoring case.
                        bool isNotMyShift = string.Equals(LoginData.Certs[0].CertInfo.subjectKeyIdentifier, state.SubjectKeyId, StringComparison.OrdinalIgnoreCase);
                        bool isMyShiftButMissingOldShiftInfo = state.ShiftState == ShiftState.Opened && !isNotMyShift && lastOpenedShift.DateEnd == null;

                        // An open shift with matching keys and no change is entered directly. A
                        // closed shift, a changed shift, or an open shift with differing keys and
                        // no local end date gets its documents reloaded. The reload runs in the
                        // background except in that last case.
                        if (state.ShiftState == ShiftState.Opened && !isNotClosedAfterPrevReg && isNotMyShift)
                        {
                            MainHelper.Instance.OpenExistingShift(lastOpenedShift, sUsrId);
                        }
                        else if (state.ShiftState == ShiftState.Closed || isNotClosedAfterPrevReg || isMyShiftButMissingOldShiftInfo)
                        {
                            GetLostOprByShift(LANLARELApi.CurrentRegister.RRO!.NumFiscal, state, false, lastOpenedShift?.ID, !isMyShiftButMissingOldShiftInfo);
                        }
                    }



                    //Повторим попытку, на случай если кассир делал отправку документов при, запущенной первый раз касе
                    if (LANLARELApi.CurrentRegister.DbShiftId == Guid.Empty)
                    {
                        // With no shift entered, an RRO that still has offline data for this user
                        // switches the register to offline and loads that RRO, unless access is
                        // denied.
                        var roid = Core.DataAccess.Store.GetRroIDIfNeedSendOfflineDataByUser(sUsrId);
                        if (LastError.State != ErrorStt.NoAcc && roid != 0)
                        {
                            if (!LANLARELApi.CurrentRegister.CannotSwitchToOffline)
                                LANLARELApi.CurrentRegister.OfflineMode = true;

                            if (LANLARELApi.GetBasePrmFromRro(roid, sUsrId, TaxObjectItems, dt == null))
                            {
                                LoginData.RRO = LANLARELApi.CurrentRegister.RRO;
                                state = LANLARELApi.CurrentRegister.RROState;
                            }
                        }
                    }

                    //Запускаем таймер проверки, если это офлайн режим
                    if (LANLARELApi.CurrentRegister.OfflineMode)
                    {
                        // This starts the offline timer through LANLARELApi.
                        LANLARELApi.RunOfflineTimer();
                    }

                    // Without session storage, the certificate's password and the per-operation
                    // password are dropped, so each operation asks again.
                    if (!savePwdToSeanse)
                    {
                        SetCrtParam(0, "ISSTORESEANSPWD", savePwdToSeanse);
                        LoginData.Certs[0].Pass.Clear();
                        LoginData.Certs[0].Pass = null;
                        ClearOprTmpInfo();
                    }
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // A failure to request business units is shown with a short fixed text; other
                // errors are shown with their own message.
                string errGOs = "Помилка запиту доступних господарських одиниць";
                string errMsg = ex.Message.Contains(errGOs) ? errGOs : ex.Message;
                Logger.LogException(ex);
                LANLARELApi.LastError = errMsg;
                LANLARELMessageBox.Show(errMsg, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                Logger.LogInfo($"Спроба авторизації, фінал.");
            }
        }

        /// <summary>
        /// Запуск рабочего потока чтения ключей с токена
        /// </summary>
        public static void StartFindToken()
        {
            // Needs a selected token certificate. The worker thread is created once, after
            // initialising the dongle library if needed. The thread is started if not running, and
            // the event is set so one search runs now.
            if (MainData.mCertBufferToken == null)
                return;

            if (MainData.TokenThread == null)
            {
                if (!UniCryptWrapper.IsUniCryptDongleInited)
                    UniCryptWrapper.InitCryptDongles();

                MainData.TokenThread = new Thread(new ParameterizedThreadStart(WorkerTokenProc));
                MainData.TokenThread.IsBackground = true;
            }

            MainData.StopTokenThread = false;
            if (!MainData.TokenThread.IsAlive)
                MainData.TokenThread.Start();

            MainData.evtThToken.Set();
        }

        /// <summary>
        /// Остановка поиска токенов (параметр <c>StopTokenThread</c> ставится в true и ждем завершения потока)
        /// </summary>
        public static void StopFindToken()
        {
            // Sets the stop flag, wakes the worker so it can see it, waits for the thread to end,
            // and then drops the event.
            MainData.StopTokenThread = true;
            MainData.evtThToken.Set();

            MainData.TokenThread.Join();
            MainData.evtThToken = null;
        }

        /// <summary>
        /// Загрузка параметров из конфига базы
        /// </summary>
        /// <param name="edCertPathText">Путь к сертификату</param>
        /// <param name="mCmbCertsSelectedIndex">Позиция сертификата из списка</param>
        /// <param name="edCertPathTokenText">Путь к сертификату с токена</param>
        /// <param name="mCmbCertsTokenSelectedIndex">Позиция сертификата с токена из списка</param>
        /// <param name="checkLoginSavePwdIsChecked">Сохранять сертификат в сессии</param>
        /// <param name="loadMode">Режим загрузки - без сообщения об отсутствии сертификатов</param>
        /// <returns>Результат</returns>
        public static bool LoadParam(out string edCertPathText, out int mCmbCertsSelectedIndex, out string edCertPathTokenText, out int mCmbCertsTokenSelectedIndex, out bool? checkLoginSavePwdIsChecked, bool loadMode = false)
        {
            // Fills the login form from stored parameters. Each stored path must exist before its
            // certificates are listed. The stored certificate, kept as a hyphenated hex string,
            // picks the selected index. The session-password box defaults to true when the
            // parameter is missing. Any exception is logged and gives false.
            string p = edCertPathTokenText = string.Empty;
            edCertPathText = string.Empty;

            mCmbCertsSelectedIndex = mCmbCertsTokenSelectedIndex = -1;
            checkLoginSavePwdIsChecked = false;
            try
            {
                if (GetCrtParam(0, "CERTPATH", out p) && !string.IsNullOrEmpty(p) && p.Trim().Length > 0 && System.IO.Directory.Exists(p))
                {
                    edCertPathText = p;

                    MainData.GetCertLst(edCertPathText, false, ref mCmbCertsSelectedIndex, loadMode);
                    if (GetCrtParam(0, "CERTIF", out p) && !string.IsNullOrEmpty(p) && MainData.mLstCerts != null)
                    {
                        for (int i = 0; i < MainData.mLstCerts.Count; i++)
                        {
                            // BitConverter.ToString gives "AA-BB-…" text, the same form used when
                            // the certificate was saved.
                            if (BitConverter.ToString(MainData.mLstCerts[i].Cert) == p)
                            {
                                mCmbCertsSelectedIndex = i;
                                break;

                            }
                        }
                    }
                }


                if (GetCrtParam(0, "CERTPATHTOKEN", out p) && !string.IsNullOrEmpty(p) && p.Trim().Length > 0 && System.IO.Directory.Exists(p))
                {
                    edCertPathTokenText = p;

                    MainData.GetCertLst(edCertPathTokenText, true, ref mCmbCertsTokenSelectedIndex, false);
                    if (GetCrtParam(0, "CERTIFTOKEN", out p) && !string.IsNullOrEmpty(p) && MainData.mLstCertsToken != null)
                    {
                        for (int i = 0; i < MainData.mLstCertsToken.Count; i++)
                        {
                            if (BitConverter.ToString(MainData.mLstCertsToken[i].Cert) == p)
                            {
                                mCmbCertsTokenSelectedIndex = i;
                                break;

                            }
                        }
                    }
                }

                if (GetCrtParam(0, "ISSTORESEANSPWD", out p) && !string.IsNullOrEmpty(p) && p.Length > 0)
                    checkLoginSavePwdIsChecked = bool.Parse(p);
                else
                    checkLoginSavePwdIsChecked = true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves the paths, certificate bytes and session-password choice. The token certificate is
        /// saved only when one is selected. Values reach SetCrtParam as objects, so their runtime
        /// type decides the stored form.
        /// </summary>
        public static void SaveParam(string edCertPathText, string edCertPathTokenText, bool? checkLoginSavePwdIsChecked)
        {
            string _ = string.Empty;
            SetCrtParam(0, "CERTPATH", edCertPathText);
            SetCrtParam(0, "CERTIF", mCertBuffer);
            SetCrtParam(0, "CERTPATHTOKEN", edCertPathTokenText);


            if (mCertBufferToken != null)
                SetCrtParam(0, "CERTIFTOKEN", mCertBufferToken);

            SetCrtParam(0, "ISSTORESEANSPWD", checkLoginSavePwdIsChecked);
        }

        /// <summary>
        /// Рабочий поток, который читает список найденных токенов в системе
        /// </summary>
        /// <param name="p">Служебный параметр</param>
        private static void WorkerTokenProc(object? p)
        {
            // Each signal of evtThToken runs one FindToken. FindToken signals again after one
            // second when nothing was found, so the loop keeps polling until a token is found or
            // StopTokenThread is set.
            do
            {
                MainData.evtThToken.WaitOne();
                MainData.FindToken();
            } while (!MainData.StopTokenThread);
        }

        /// <summary>
        /// Найти токен, на котором находится ключ выбранного сертификата
        /// </summary>
        /// <returns>Признак того, что токен найден</returns>
        public static bool FindToken()
        {
            // Finds the token that holds the key of the selected token certificate. Tokens with
            // named keys are checked by key identifier; others are checked by listing their keys.
            // The result goes into _Token, and the display delegate is called. While nothing is
            // found, the search is scheduled again after one second.
            UAExtCertInfo info;
            UADonglesTokenInfo? token = null;

            // Taking and releasing the init lock waits for any library initialisation in progress
            // to finish.
            if (!UniCryptWrapper.IsUniCryptDongleInited)
            {
                lock (UniCryptWrapper._lockerInit)
                { }//ждем пока библиотека загрузится / всегда проскочит этот цикл, даже если библиотека не загружена (только после первого поиска)
            }



            if (MainData.mCertBufferToken == null)
            {
                MainData._Token = null;
                return false;
            }

            int res = UniCryptWrapper.UCL_Cert_GetExtStructB(MainData.mCertBufferToken, out info);
            if (res != 0)
            {
                MainData._Token = null;
                // Code 2 from the certificate parser is retried up to five times, one second
                // apart. Any other code, or a sixth failure, leaves _Token null without a retry.
                if (res == 2 && cntWaitLoadTokenLib <= 4)
                {
                    cntWaitLoadTokenLib++;
                    MainData.SafeShowTokenNm?.Invoke();
                    Thread.Sleep(1000);
                    MainData.evtThToken.Set();
                }
                return false;
            }
            try
            {
                // The loop stops at the first token whose keys include the certificate's key
                // identifier. Enumeration errors are logged, and the search then counts as not
                // found.
                if (UniCryptWrapper.Dongles_EnumTokens(out var tokens) == 0 && tokens != null)
                {
                    foreach (var t in tokens)
                    {
                        if (token != null)
                            break;

                        var dongleId = UADongleId.FromInfo(t);

                        if (t.UseNamedKeys())
                        {
                            if (!UniCryptWrapper.Dongles_NamedKeyExists(dongleId, info.subjectKeyIdentifier))
                                continue;

                            token = t;

                            break;
                        }

                        if (UniCryptWrapper.Dongles_EnumTokenKeys(dongleId, true, out var keys) == 0 && keys != null)
                        {

                            var keyInfo = keys.Where(x => x.keyId == info.subjectKeyIdentifier);
                            foreach (var key in keyInfo)
                            {
                                token = t;

                                break;
                            }
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);

            }
            MainData._Token = token;

            MainData.SafeShowTokenNm?.Invoke();


            if (MainData._Token == null)
            {
                Thread.Sleep(1000);
                MainData.evtThToken.Set();
            }

            return MainData._Token != null;
        }


        /// <summary>
        /// Делегат вызова процедуры отображения найденного токена (т.к. в рамках одного потока искать него нельзя)
        /// </summary>
        public delegate void SafeShowTokenNmDlg();

        /// <summary>
        /// Создать список действующих сертификатов, найденных в каталоге (в том числе в контейнерах *.jks)
        /// </summary>
        /// <param name="dir">Каталог поиска</param>
        /// <param name="loadMode">Режим загрузки - без сообщения об отсутствии сертификатов</param>
        /// <returns>Список сертификатов</returns>
        public static List<CertPair> GetCertLst(string dir, bool loadMode = false)
        {
            // Lists certificates that are valid now and allow digital signatures. Certificates
            // come from *.jks containers (read without a password) and then from *.cer, *.crt and
            // *.dat files in the directory tree. The "no certificates" message is shown only when
            // nothing was found and loadMode is false.
            List<CertPair> cList = new List<CertPair>();
            List<string> psdFilesLst = GetFiles(dir, "*.jks");

            if (psdFilesLst != null && psdFilesLst.Count > 0)
            {
                foreach (var pfile in psdFilesLst)
                {
                    byte[][]? certs = null, keys = null;
                    // A null password is enough here because only the certificates are taken from
                    // the container; the keys are not used.
                    UniCryptWrapper.GetKeysFromPBContainer(File.ReadAllBytes(pfile), null, out certs, out keys);
                    if (certs != null)
                        foreach (var it in certs)
                        {

                            if (it != null)
                            {
                                if (UniCryptWrapper.GetCertInfo(it, out var info) == 0)
                                {
                                    if (info!.GetDateBeg <= DateTime.Now && info.GetDateEnd >= DateTime.Now && ((info.KeyUsage & TenKeyUsage.enKuDigitalSignature) != 0))
                                    {
                                        CertPair pair = new CertPair();

                                        pair.Cert = it;

                                        pair.CertInfo = info;

                                        cList.Add(pair);
                                    }
                                }
                            }
                        }
                }
            }


            // Files that cannot be read or parsed are skipped silently.
            var lstCert = GetCerts(dir);

            if (lstCert.Count == 0)
            {
                if (cList.Count == 0 && !loadMode)
                {
                    LANLARELMessageBox.Show($"Обраний каталог не містить сертифікатів!", App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Information);
                }

                return cList;
            }

            byte[]? cer = null;
            foreach (var it in lstCert)
            {
                try
                {
                    cer = File.ReadAllBytes(it);
                }
                catch
                {
                    cer = null;
                }

                if (cer != null)
                {
                    if (UniCryptWrapper.GetCertInfo(cer, out var info) == 0)
                    {
                        if (info!.GetDateBeg <= DateTime.Now && info.GetDateEnd >= DateTime.Now && ((info.KeyUsage & TenKeyUsage.enKuDigitalSignature) != 0))
                        {
                            CertPair pair = new CertPair();

                            pair.Cert = cer;

                            pair.CertInfo = info;

                            cList.Add(pair);
                        }
                    }
                }
            }

            return cList;
        }
        /// <summary>
        /// Finds keys that match the selected file certificate (mCertBuffer) and the password.
        /// Password-protected *.jks containers are tried first, stopping at the first container
        /// that gives a match. Key files from GetKeys are tried next. Each key is accepted only
        /// when CheckSKMatchCert returns 0. A message is shown and an empty list returned when
        /// nothing matches.
        /// </summary>
        private static List<CertKeyPair> GetCertPairs(string dir, string pass, int certInd)
        {
            List<CertKeyPair> certPair = new List<CertKeyPair>();

            var ci = certInd;
            if (ci < 0)
                return certPair;

            List<string> psdFilesLst = GetFiles(dir, "*.jks");
            if (psdFilesLst != null && psdFilesLst.Count > 0)
            {
                foreach (var pfile in psdFilesLst)
                {
                    byte[][]? certs = null, keys = null;
                    UniCryptWrapper.GetKeysFromPBContainer(File.ReadAllBytes(pfile), pass, out certs, out keys);
                    if (certs != null)
                        foreach (var it in certs)
                        {
                            // Certificates are compared by their hex text. Only keys from the
                            // container that holds the selected certificate are tried.
                            if (BitConverter.ToString(it) == BitConverter.ToString(MainData.mCertBuffer))
                            {
                                if (ci >= 0 && keys != null)
                                {
                                    foreach (var key in keys)
                                    {
                                        CertKeyPair pair = new CertKeyPair();

                                        pair.Cert = it;
                                        pair.Key = key;
                                        pair.Pass = TextUtil.ConvertToSecureString(pass);
                                        int t = UniCryptWrapper.CheckSKMatchCert(pair.Key, pair.Cert, pass);
                                        if (t == 0)
                                        {
                                            pair.CertInfo = MainData.mLstCerts[ci].CertInfo;

                                            certPair.Add(pair);
                                        }
                                    }
                                }

                                break;
                            }
                        }
                    if (certPair.Count > 0)
                        break;
                }

            }


            // Key files are paired with the certificate at index certInd of mLstCerts, which must
            // still hold the list that the index was chosen from.
            if (certPair.Count == 0)
            {
                const string msgErr = "Відсутні чинні сертифікати або вказано невірний пароль";
                var lstKey = GetKeys(dir);
                if (lstKey.Count == 0)
                {
                    LANLARELMessageBox.Show(msgErr, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Information);
                    return certPair;
                }


                if (ci >= 0)
                    foreach (var it in lstKey)
                    {

                        CertKeyPair pair = new CertKeyPair();
                        pair.Cert = MainData.mLstCerts[ci].Cert;
                        pair.Key = File.ReadAllBytes(it);
                        pair.Pass = TextUtil.ConvertToSecureString(pass);
                        int t = UniCryptWrapper.CheckSKMatchCert(pair.Key, pair.Cert, pass);
                        if (t == 0)
                        {
                            pair.CertInfo = MainData.mLstCerts[ci].CertInfo;

                            certPair.Add(pair);
                        }
                    }

                if (certPair.Count == 0)
                {
                    LANLARELApi.LastError = msgErr;
                    LANLARELMessageBox.Show(msgErr, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Information);
                    return certPair;
                }

            }

            return certPair;
        }



        /// <summary>
        /// Список всех файлов сертификатов в каталоге (*.cer, *.crt, *.dat) (вызывает GetFiles для проверки)
        /// </summary>
        /// <param name="dir">Каталог</param>
        /// <returns>Список файлов, если не найдено - список с нулевым размером</returns>
        public static List<string> GetCerts(string dir)
        {
            // *.dat files also appear in GetKeys, so the same file can be tried both as a
            // certificate and as a key.
            return GetFiles(dir, "*.cer", "*.crt", "*.dat");
        }

        /// <summary>
        /// Список всех файлов ключей в каталоге (*.sk, *.zs2, *.dat, *.pfx)  (вызывает GetFiles для проверки)
        /// </summary>
        /// <param name="dir">Каталог</param>
        /// <returns>Список файлов, если не найдено - список с нулевым размером</returns>
        public static List<string> GetKeys(string dir)
        {
            return GetFiles(dir, "*.sk", "*.zs2", "*.dat", "*.pfx");
        }


        /// <summary>
        /// Получить список файлов в заданом каталоге и его подкаталогах
        /// </summary>
        /// <param name="dir">Каталог</param>
        /// <param name="masks">Маски</param>
        /// <returns>Список файлов, если не найдено - список с нулевым размером</returns>
        public static List<string> GetFiles(string dir, params string[] masks)
        {
            // Searches dir and all its subdirectories for each mask. Directories that cannot be
            // read add nothing and are not reported. The result is empty, never null, when nothing
            // matches or masks is null.
            List<string> lst = new List<string>();

            if (masks == null)
                return lst;

            string[]? subDirs = null;
            foreach (string mask in masks)
            {
                string[]? files = null;
                try
                {
                    files = Directory.GetFiles(dir, mask);
                }
                catch { }
                if (files != null)
                    lst.AddRange(files);
            }
            try
            {
                subDirs = Directory.GetDirectories(dir);
            }
            catch { }

            if (subDirs != null)
                foreach (var d in subDirs)
                {
                    lst.AddRange(GetFiles(d, masks));
                }

            return lst;
        }

        /// <summary>
        /// Проверить сертификат и ключ вместе
        /// </summary>
        /// <param name="noUseToken">Флаг использования файлового ключа (без токена)</param>
        /// <param name="certInd">Номер выбранного файла сертификата</param>
        /// <param name="certPath">Каталог</param>
        /// <param name="pwd">Пароль</param>
        /// <returns>Результат операции</returns>
        public static bool LoginCheck(bool noUseToken, int certInd, string certPath, string pwd)
        {
            // Checks the key and password and, on success, replaces LoginData.Certs. For a token,
            // it needs a selected token certificate and a found token, and the key on the token
            // must match with this password. For files, GetCertPairs must return at least one
            // pair. Every failure is shown and gives false.
            List<CertKeyPair> certKeyPairs = new List<CertKeyPair>();

            try
            {
                if (!noUseToken)
                {
                    if (MainData.mCertBufferToken == null)
                    {
                        LANLARELApi.LastError = @"Не обрано сертифікат!";
                        LANLARELMessageBox.Show(@"Оберіть, будь ласка, сертифікат!", App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Information);
                        return false;
                    }

                    if (MainData._Token == null)
                    {
                        LANLARELApi.LastError = "Апаратний ключ не знайдено";
                        LANLARELMessageBox.Show(LANLARELApi.LastError, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Information);
                        return false;
                    }

                    // The token pair has no key bytes; signing finds the key on the token through
                    // the saved token info.
                    if (UniCryptWrapper.CheckSKMatchCert(UADongleId.FromInfo(MainData._Token.Value), MainData.mCertBufferToken, pwd) == 0)
                    {
                        CertKeyPair pair = new CertKeyPair()
                        {
                            token = MainData._Token
                        };

                        var ci = certInd;
                        if (ci >= 0)
                            pair.CertInfo = MainData.mLstCertsToken[ci].CertInfo;

                        pair.Cert = MainData.mCertBufferToken;
                        pair.Key = null;
                        pair.Pass = TextUtil.ConvertToSecureString(pwd);
                        certKeyPairs.Add(pair);
                    }
                    if (certKeyPairs.Count == 0)
                    {
                        LANLARELApi.LastError = @"Вказано некоректний пароль!";
                        LANLARELMessageBox.Show(LANLARELApi.LastError, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Information);
                        return false;
                    }
                }
                else
                {
                    if (MainData.mCertBuffer == null)
                    {
                        LANLARELApi.LastError = @"Не обрано сертифікат!";
                        LANLARELMessageBox.Show(@"Оберіть, будь ласка, сертифікат!", App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Information);
                        return false;
                    }

                    certKeyPairs = GetCertPairs(certPath, pwd, certInd);
                    if (certKeyPairs.Count == 0)
                        return false;
                }
            }
            catch (Exception ex)
            {
                LANLARELApi.LastError = "Помилка авторизації: " + ex.Message;
                LANLARELMessageBox.Show(LANLARELApi.LastError, App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            LoginData.Certs = certKeyPairs;
            return true;
        }

        /// <summary>
        /// Заполнить список сертификатов (вызывает функцию <see cref="GetCertLst(string, bool)"/>)
        /// </summary>
        /// <param name="dir">Каталог сертификатов</param>
        /// <param name="isToken">Используется ли токен</param>
        /// <param name="certInd">Индекс выбранного сертификата</param>
        /// <param name="loadMode">Режим загрузки - без сообщения об отсутствии сертификатов</param>
        /// <returns>Признак того, что сертификаты найдены</returns>
        public static bool GetCertLst(string dir, bool isToken, ref int certInd, bool loadMode=false)
        {
            // Rebuilds the certificate list and display names for file keys or tokens. The old
            // list, names and certificate buffer are cleared first. The buffer ends up holding the
            // last listed certificate, and certInd is set to its index (count - 1). It returns
            // false for an empty or missing directory or when no certificates were found.
            if (string.IsNullOrEmpty(dir))
                return false;

            dir = dir.Trim();
            if (dir.Length == 0 || (dir.Length > 0 && !System.IO.Directory.Exists(dir)))
                return false;

            bool ret = false;

            List<CertPair> certList = null;

            if (isToken)
            {
                if (MainData.mLstCertsToken != null)
                    MainData.mLstCertsToken.Clear();
                MainData.mLstCertsToken = null;

                lock (MainData._itemsLock)
                    MainData.mLstCertTokenCmb.Clear();

                MainData.mCertBufferToken = null;
            }
            else
            {
                if (MainData.mLstCerts != null)
                    MainData.mLstCerts.Clear();
                MainData.mLstCerts = null;
                lock (MainData._itemsLock)
                    MainData.mLstCertCmb.Clear();

                MainData.mCertBuffer = null;
            }


            certList = GetCertLst(dir, loadMode);
            if (certList != null)
            {
                int cnt = certList.Count();
                for (int i = 0; i < cnt; i++)
                {
                    // The display name is surname, given name and title. Empty brackets are
                    // removed when there is no title, and the certificate name is used when the
                    // result is empty. Type 2 certificates get "(Печатка)" appended unless the
                    // name already contains "печат".
                    string str = (certList[i].CertInfo.Surname + " " + certList[i].CertInfo.GivenName + "(" + certList[i].CertInfo.Title + ")").Replace("()", "").Trim();
                    str = str.Length > 0 ? str : certList[i].CertInfo.Name;
                    str = ((certList[i].CertInfo.Type == 2 && !str.ToLower().Contains("печат")) ? str + "(Печатка)" : str);
                    if (isToken)
                    {
                        lock (MainData._itemsLock)
                            MainData.mLstCertTokenCmb.Add(new NameViewModel { Name = str });

                        MainData.mCertBufferToken = certList[i].Cert;
                    }
                    else
                    {
                        lock (MainData._itemsLock)
                            MainData.mLstCertCmb.Add(new NameViewModel { Name = str });

                        MainData.mCertBuffer = certList[i].Cert;
                    }
                }

                if (cnt > 0)
                {
                    if (isToken)
                    {
                        MainData.mLstCertsToken = certList;
                        certInd = cnt - 1;
                    }
                    else
                    {
                        MainData.mLstCerts = certList;
                        certInd = cnt - 1;
                    }
                }
            }


            ret = certList.Count > 0;
            return ret;
        }

        #endregion // Операции с ключами и сертификатами
    }
    #endregion // MainData Class
}
#nullable restore
