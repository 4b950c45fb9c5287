/*
 * Provides a static gateway between the cash-register application and the fiscal server. It keeps
 * the current register, the cashier and two receipt counters in shared static state, sends shift,
 * check and Z-report documents, and signs documents locally with offline numbers when the server
 * does not answer. The host must call Init with the signing and user-interface callbacks, and
 * SetCashier, before documents are built, because SignData, the query boxes and GetCashier throw
 * otherwise. OpenShift and CloseShift drive the shift life cycle through SendCheck and
 * SendZReport, which advance CurrentCheckNum and CurrentOfflineCheckNum and persist them through
 * Store. The download methods fetch shift lists, document lists and original XML back from the
 * server and reconcile them with local receipts, reports and shifts. Offline documents are
 * chained: each carries the SHA-256 of the previous document's XML and a fiscal number built from
 * the session id, the offline counter and a CRC.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Data;
using System.Globalization;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.Utils;
using System.Text;
using VELVARIA.Core.Models;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Generic;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Services;
using Newtonsoft.Json;
using System.IO;
using System.Threading;
using Receipt = VELVARIA.Core.Models.Receipt;
using Report = VELVARIA.Core.Models.Report;
using ZReport = VELVARIA.Core.Models.Report;

#pragma warning disable CS8604
#pragma warning disable CS8629
#pragma warning disable CS8601
#pragma warning disable CS8625


namespace VELVARIA.LANLAREL
{
    /// <summary>
    /// Every member is static, so all callers in a process share one selected register, one pair of
    /// counters and one set of host callbacks.
    /// </summary>
    public static class LANLARELApi
    {
        /// <summary>
        /// OpenShift clears this value at its start, and GetShiftByDateReceipt fills it when it
        /// fails. Callers read it after a method has returned null or false.
        /// </summary>
        public static string LastError { get; set; } = string.Empty;
        /// <summary>
        /// Shared session state: the selected register, its cached server state, its tax object,
        /// the local shift id and the offline flags. Most methods here read or change it instead of
        /// taking parameters.
        /// </summary>
        public static CurrentRegister CurrentRegister = new();
        public static bool NoInterfaceMode = false;

        /// <summary>
        /// Next local document number. Zero means it has not been loaded yet, and GetNextCheckNum
        /// then fetches it from the register state.
        /// </summary>
        private static long CurrentCheckNum;
        /// <summary>
        /// Next number inside an offline session. It starts at 1, and GetRROState overwrites it
        /// from the register state (1 when the state has none).
        /// </summary>
        private static long CurrentOfflineCheckNum = 1;
        private static RunOfflineTimer runOfflineTimer = null;
        /// <summary>
        /// The callback receives the bytes to sign and a timestamp flag. SignData returns its
        /// result unchanged, so a null result reaches the offline send paths, which then return an
        /// empty ticket.
        /// </summary>
        private static SignFunc SignFuncCallBack = null;           // Цей делегат реалізовано в програмі, який встановлює криптографію для бібіліотеки
        private static UnSignFunc UnSignFuncCallBack = null;       // Цей делегат реалізовано в програмі, який встановлює криптографію для бібіліотеки
        /// <summary>
        /// Called with the question text, an image code and a flag. IsSetOfflineMode passes true
        /// for the flag and QueryBoxCallback passes false.
        /// </summary>
        private static UserQueryBoxCallbackFunc UserQueryBoxCallbackFunc = null;      // Цей делегат реалізовано в програмі, який встановлює делегат для запиту користувачу по логіці бібіліотеки
        private static UserMessageCallbackFunc UserMessageCallbackFunc = null;        // Цей делегат реалізовано в програмі, який встановлює делегат для інформації користувачу по логіці бібіліотеки
        private static UserRunActionWithWaitBoxCallbackFunc UserRunActionWithWaitBoxCallbackFunc = null;  // Цей делегат реалізовано в програмі, який встановлює делегат для виклику методу з вікном очікування
        /// <summary>
        /// Set by SetCashier. The subject key id is compared with the key stored in the register
        /// state to detect a shift or offline session that belongs to another user.
        /// </summary>
        public static string CurrentUserID = string.Empty;
        public static string CurrentUserSubjectKeyId = string.Empty;
        /// <summary>
        /// Read only through GetCashier, which throws while this value is null or empty.
        /// </summary>
        private static string CashierNm = string.Empty;

        public static string LastUnsignXMLSignerSubjectKeyId = string.Empty;

        public static bool IsEmptyGO = false;

        /// <summary>
        /// Assigned as Source to the shift, Z-report and offline service documents created here.
        /// Documents downloaded from the server get DocumentSource.LANLAREL instead.
        /// </summary>
        public static DocumentSource DefaultDocumentSource { get; set; } = DocumentSource.Program;
        #region Offline

        /// <summary>
        ///  Перевірка фею РРО на офлайн сесії не закінчені іншими користувачами 
        /// </summary>
        /// <param name="rroID">Фіскальний номер РРО</param>
        /// <param name="locStt"></param>
        /// <returns></returns>
        public static bool IsRROUsedAnotherUserOffline(long rroID, CmdCashRegisterStateResp locStt = null)
        {
            // A fiscal number of 0 means no register, so the answer is false and stored state is
            // not read.
            if (rroID != 0)
            {
                // A state passed in by the caller avoids a second Store read. Otherwise the
                // locally saved state is used; the server is not queried here.
                var rroState = locStt ?? Store.GetRROState(rroID);
                // True when offline documents already exist in the session (offline counter above
                // 1), both key ids are known and differ, and the shift is either closed or open
                // with no open local shift for the current user on this register. Example:
                // OfflineNextLocalNum 3, state key A, current key B and a closed shift give true;
                // an OfflineNextLocalNum of 1 gives false.
                if (rroState != null
                    && rroState.OfflineNextLocalNum > 1
                    && !string.IsNullOrEmpty(CurrentUserSubjectKeyId)
                    && !string.IsNullOrEmpty(rroState.SubjectKeyId)
                    && rroState.SubjectKeyId != CurrentUserSubjectKeyId
                    && (ServiceLocator.Get<IShiftEngine>().GetOpenedShiftByUserEx(CurrentUserID, rroID) == null && rroState.ShiftState == ShiftState.Opened || rroState.ShiftState == ShiftState.Closed)
                    )
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Перевірка фею РРО на офлайн сесії не закінчені іншими користувачами.
        /// Видає помилку яка грунтується на результаті
        /// </summary>
        /// <param name="rroID">Фіскальний номер РРО</param>
        /// <param name="locStt">Локальний стан РРО</param>
        /// <exception cref="Exception"></exception>
        public static void ThrowIfRROUsedAnotherUserOffline(long rroID, CmdCashRegisterStateResp locStt = null)
        {
            // The state is resolved once here and passed on, so the test and the error message use
            // the same record.
            var rroState = locStt ?? Store.GetRROState(rroID);
            // While the register is in offline mode no exception is raised, even when the
            // unfinished session belongs to another user.
            if (IsRROUsedAnotherUserOffline(rroID, rroState) && !CurrentRegister.OfflineMode)
            {
                // The message names the user stored in the state, who is the one that must log in
                // to send the pending offline package.
                throw new Exception($"На ПРРО з ФН {rroID} незавершена офлайн сесія. Для успішної відправки пакету офлайн сесії необхідно здійснити вхід користувачем: {rroState.Name}");
            }
        }


        /// <summary>
        /// Запрашивает у пользователя переход в режим офлайн
        /// </summary>
        /// <returns>true - выбран режим офлайн</returns>
        public static bool IsSetOfflineMode()
        {
            // Throws when Init supplied no query callback. It returns false without asking when no
            // register is selected, when offline switching is forbidden, or when Store finds no
            // open shift for this register among the receipts.
            if (UserQueryBoxCallbackFunc != null)
            {
                bool bOffline = false;
                if (CurrentRegister.RRO!=null
                    && !CurrentRegister.CannotSwitchToOffline
                    && Store.IsPresentOpenShiftInReceipt(CurrentRegister.RRO.NumFiscal) 
                )
                {
                    // CannotSwitchToOffline is tested again right before the prompt. The user's
                    // answer is logged and becomes the result.
                    bOffline = !CurrentRegister.CannotSwitchToOffline && UserQueryBoxCallbackFunc("Відсутній зв'язок з фіскальним сервером.\nРозпочато офлайн сесію.\nПовернення в режим онлайн буде виконано автоматично при відновленні зв'язку з фіскальним сервером.", 32, true);
                    Logger.LogInfo($"Вибір користувача на перехід в режим офлайн {bOffline}");
                }
                return bOffline;
            }
            else
            {
                throw new Exception("Не ініціалізована функція запиту переходу в офлайн");
            }
        }


        #endregion Offline

        /// <summary>
        /// Asks the user a yes/no question through the host callback. An exception thrown by the
        /// callback is logged and gives false, but a missing callback throws.
        /// </summary>
        public static bool QueryBoxCallback(string strQuery, int imgCode = 64)
        {
            bool bRes = false;
            if (UserQueryBoxCallbackFunc != null)
            {
                try
                {
                    bRes = UserQueryBoxCallbackFunc(strQuery, imgCode, false);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }
            else
            {
                throw new Exception("Не ініціалізована функція запиту інформації від користувача");
            }

            return bRes;
        }

        /// <summary>
        /// Returns the process-wide DefaultDocumentSource. Every Source assignment in this class
        /// for locally created documents goes through here.
        /// </summary>
        public static DocumentSource GetDocumentSource()
        { 
            return DefaultDocumentSource;
        }

        /// <summary>
        /// Shows a message through the callback from Init and returns its answer. Unlike
        /// QueryBoxCallback, exceptions thrown by the callback propagate to the caller.
        /// </summary>
        public static bool MessageBoxCallback(string strQuery, int imgCode = 64)
        {
            bool bRes = false;
            if (UserMessageCallbackFunc != null)
            {
                bRes = UserMessageCallbackFunc(strQuery);
            }
            else
            {
                throw new Exception("Не ініціалізована функція відображення повідомлення користувачу");
            }
            return bRes;
        }

        /// <summary>
        /// Вызов метода с показом окна ожидания
        /// </summary>
        /// <param name="action">Метод для вызова</param>
        /// <param name="strWaitText">Текст окна ожидания</param>
        /// <returns></returns>
        public static bool RunActionWithWaitBoxCallbackFunc(Action action, string strWaitText)
        {
            bool bRes = false;
            if (UserRunActionWithWaitBoxCallbackFunc != null)
            {
                bRes = UserRunActionWithWaitBoxCallbackFunc(action, strWaitText);
            }
            else
            {
                throw new Exception("Не ініціалізована функція виклику методу з відображенням вікна очікування");
            }
            return bRes;
        }

        /// <summary>
        /// Starts the host's offline timer. It throws when Init was given no timer function.
        /// </summary>
        public static void RunOfflineTimer()
        {
            if (runOfflineTimer != null)
                runOfflineTimer();
            else
                throw new Exception ("Не ініціалізована функція запиту переходу в офлайн");
        }

        /// <summary>
        /// Получить значение параметра из БД по ИД РРО
        /// </summary>
        /// <param name="fiscalNumberRRO">ИД РРО</param>
        /// <param name="prmName">Имя параметра</param>
        /// <param name="prmVal">Получаемое значение параметра</param>
        /// <returns>true, если параметр найден в БД</returns>
        public static bool GetCrtParam(long fiscalNumberRRO, string prmName, out string prmVal)
        {
            prmVal = string.Empty;
            bool bRes = false;
            try
            {
                CrtParams crtParams = new CrtParams();
                bRes = crtParams.GetCrtParam(fiscalNumberRRO, prmName, out prmVal);
            }
            catch (Exception exc)
            {
                Logger.LogError($"GetCrtParam({fiscalNumberRRO},{prmName})", exc.GetBaseException().Message);
            }
            return bRes;
        }
        /// <summary>
        /// Установить значение параметра БД по ИД РРО
        /// </summary>
        /// <param name="fiscalNumberRRO">ИД РРО</param>
        /// <param name="prmName">Имя параметра</param>
        /// <param name="prmVal">Устанавливаемое значение</param>
        /// <returns>true, если установка выполнена успешно</returns>
        public static bool SetCrtParam(long fiscalNumberRRO, string prmName, object prmVal)
        {
            bool bRes = false;
            try
            {
                // The dynamic cast makes the call bind at run time to the SetCrtParam overload
                // that matches the actual type of prmVal, not to object.
                bRes = new CrtParams().SetCrtParam(fiscalNumberRRO, prmName, (dynamic)prmVal);
            }
            catch (Exception exc)
            {
                Logger.LogError($"SetCrtParam({fiscalNumberRRO},{prmName},{prmVal})", exc.GetBaseException().Message);
            }
            return bRes;
        }

        /// <summary>
        /// Получить значение параметра по ИД пользователя
        /// </summary>
        /// <param name="userID">ИД пользователя</param>
        /// <param name="prmName">Имя параметра</param>
        /// <param name="prmVal">Получаемое значение параметра</param>
        /// <returns>true, если параметр найден в БД</returns>
        public static bool GetUserParam(string userID, string prmName, out string prmVal)
        {
            prmVal = string.Empty;
            bool bRes = false;
            try
            {
                UserParamsEngine userParams = new UserParamsEngine();
                bRes = userParams.GetUserParam(userID, prmName, out prmVal);
            }
            catch (Exception exc)
            {
                Logger.LogError("GetUserParam(" + userID + "," + prmName + ")", exc.GetBaseException().Message);
            }
            return bRes;
        }
        /// <summary>
        /// Установить значение параметра по ИД пользователя
        /// </summary>
        /// <param name="userID">ИД пользователя</param>
        /// <param name="prmName">Имя параметра</param>
        /// <param name="prmVal">Устанавливаемое значение</param>
        /// <returns></returns>
        public static bool SetUserParam(string userID, string prmName, string prmVal)
        {
            bool bRes = false;
            try
            {
                UserParamsEngine userParams = new UserParamsEngine();
                bRes = userParams.SetUserParam(userID, prmName, prmVal);
            }
            catch (Exception exc)
            {
                Logger.LogError("SetUserParam(" + userID + "," + prmName + "," + prmVal + ")", exc.GetBaseException().Message);
            }
            return bRes;
        }

        /// <summary>
        /// Подписать квитанцию
        /// </summary>
        /// <param name="data">Квитанция</param>
        /// <returns>Возвращает подписанную квитанцию в виде массива байт, NULL - если ошибка</returns>
        public static byte[] SignData(byte[] data, bool isSetTimeStamp = false)
        {
            byte[] ret = null;
            if (SignFuncCallBack != null)
            {
                ret = SignFuncCallBack(data, isSetTimeStamp);
            }
            else
            {
                throw new Exception("Не ініціалізована функція криптографії: LANLARELApi.InitCrypt");
            }
            return ret;
        }
        /// <summary>
        /// Delegates to the host callback that strips the signature. It throws under the same
        /// condition as SignData.
        /// </summary>
        public static byte[] UnSignData(byte[] data)
        {
            byte[] ret = null;
            if (UnSignFuncCallBack != null)
            {
                ret = UnSignFuncCallBack(data);
            }
            else
            {
                throw new Exception("Не ініціалізована функція криптографії: LANLARELApi.InitCrypt");
            }
            return ret;
        }

        /// <summary>
        /// Проверка доступности сервера аудита
        /// </summary>
        /// <returns>True - если сервер доступен</returns>
        public static bool PingLANLARELSrw()
        {
            bool bRes = false;
            try
            {
                DateTime? t = CmdServerState(5000, out _);
                if (t != null)
                {
                    bRes = true;
                }
            }
            catch
            {
                bRes = false;
            }
            return bRes;
        }
        
        /// <summary>
        /// Must run before GetCashier is used and before CloseShift builds a Z report. The user id
        /// and key set here also decide the ownership checks for shifts and offline sessions.
        /// </summary>
        public static void SetCashier(string userID, string userSubjectKeyId, string cashierNm)
        {
            CurrentUserID = userID;
            CurrentUserSubjectKeyId = userSubjectKeyId;
            CashierNm = cashierNm;
        }

        /// <summary>
        /// Throws when the name is null or empty, so CloseShift cannot build a Z report without a
        /// cashier.
        /// </summary>
        public static string GetCashier()
        {
            if(CashierNm == null || (CashierNm != null && CashierNm == string.Empty))
            {
                throw new Exception("Не вказано касира викличте LANLARELApi.SetCashier");
            }
            return CashierNm;
        }


        /// <summary>
        /// Registers all host callbacks at once. A null argument leaves the matching feature
        /// throwing its "not initialised" error. Call it before any signing, user query or
        /// offline-timer use.
        /// </summary>
        public static void Init(SignFunc ptrSignFuncCallBack, UnSignFunc ptrUnSignFuncCallBack, RunOfflineTimer ofllineTimerFunc,
            UserQueryBoxCallbackFunc _queryFunc, UserMessageCallbackFunc _messageFunc, UserRunActionWithWaitBoxCallbackFunc _runWaitAction)
        {
            SignFuncCallBack = ptrSignFuncCallBack;
            UnSignFuncCallBack = ptrUnSignFuncCallBack;
            UserQueryBoxCallbackFunc = _queryFunc;
            UserMessageCallbackFunc = _messageFunc;
            runOfflineTimer = ofllineTimerFunc;
            UserRunActionWithWaitBoxCallbackFunc = _runWaitAction;
        }
        /// <summary>
        /// Получить следующий локальный номер квитанции
        /// </summary>
        /// <returns>Локальный номер квитанции</returns>
        public static long GetNextCheckNum()
        {
            if (CurrentCheckNum == 0 && CurrentRegister.RRO != null)
            {
                CurrentCheckNum = GetRROState(CurrentRegister.RRO.NumFiscal).NextLocalNum;
                if (CurrentCheckNum == 0)
                    throw new Exception("Не коректний наступний локальний номер: \"0\"!");
            }
            return CurrentCheckNum;
        }

        /// <summary>
        /// Получить следующий локальный номер квитанции офлайн
        /// </summary>
        /// <returns>Локальный номер квитанции офлайн</returns>
        public static long GetNextOfflineCheckNum()
        {
            return CurrentOfflineCheckNum;
        }

        /// <summary>
        /// Установить следующий локальный номер квитанции
        /// </summary>
        public static void SetNextCheckNum(long num)
        {
            CurrentCheckNum = num;
            CurrentRegister.RROState.NextLocalNum = CurrentCheckNum;
            Store.SetNextLocalNum(CurrentRegister.RROState.OfflineSessionId, CurrentCheckNum);
        }

        /// <summary>
        /// Установить следующий локальный номер квитанции офлайн
        /// </summary>
        public static void SetNextOfflineCheckNum(long num)
        {
            CurrentOfflineCheckNum = num;
            CurrentRegister.RROState.OfflineNextLocalNum = CurrentOfflineCheckNum;
            Store.SetNextOfflineLocalNum(CurrentRegister.RROState.OfflineSessionId, CurrentOfflineCheckNum);
        }

        /// <summary>
        /// Увеличить следующий локальный номер квитанции
        /// </summary>
        public static void IncNextCheckNum()
        {
            SetNextCheckNum(CurrentCheckNum + 1);
        }

        /// <summary>
        /// Увеличить следующий локальный номер квитанции офлайн
        /// </summary>
        public static void IncNextOfflineCheckNum()
        {
            SetNextOfflineCheckNum(CurrentOfflineCheckNum + 1);
        }

        /// <summary>
        /// Получить состояние РРО
        /// </summary>
        /// <param name="FiscalNumberRRO">ФН РРО</param>
        /// <returns>Состояние РРО</returns>
        public static CmdCashRegisterStateResp GetRROState(long FiscalNumberRRO)
        {
            CmdCashRegisterStateResp rroState;
            if (CurrentRegister.OfflineMode)
            {
                rroState = CurrentRegister.RROState;
            }
            else
            {
                rroState = CmdCashRegisterState(FiscalNumberRRO);
            }
            if (rroState != null)
            {
                // Called without the fresh state, so this ownership check reads the state saved in
                // Store.
                ThrowIfRROUsedAnotherUserOffline(FiscalNumberRRO);

                SetNextCheckNum(rroState.NextLocalNum);
                // A missing offline counter restarts at 1. The stored fallback below does not
                // update either counter.
                SetNextOfflineCheckNum(rroState.OfflineNextLocalNum ?? 1);
            }
            rroState = rroState ?? Store.GetRROState(FiscalNumberRRO);
            if(rroState == null)
            {
                throw new Exception("Не вдалося отримати інформацію про стан зміни. Відсутній зв'язок з фіскальним сервером.");
            }
            return rroState;
        }

        /// <summary>
        /// Получить состояние РРО ПРРО по номеру
        /// </summary>
        /// <param name="numFiscal">(Фискальный номер РРО, по которому идет формирование кассового чека)</param>
        /// <returns></returns>
        public static CmdCashRegisterStateResp GetRRODFSState(long numFiscal, bool autoSaveStt = false, long? OfflineSessionId = null, long? OfflineSeed = null)
        {
            Logger.LogInfo($"GetRRODFSState({numFiscal},{autoSaveStt},{OfflineSessionId},{OfflineSeed})");

            var rroState = CmdCashRegisterState(numFiscal, OfflineSessionId, OfflineSeed);
            if(rroState != null && autoSaveStt)
            {
                Store.SetRROState(numFiscal, rroState);
            }
            return rroState;
        }

        /// <summary>
        /// Получить состояние сервера аудита
        /// </summary>
        /// <param name="retErr">Возможная ошибка</param>
        /// <returns>Дата/время или NULL</returns>
        public static DateTime? CmdServerState(out string retErr)
        {
            return CmdServerState(0, out retErr);
        }

        /// <summary>
        /// Получить состояние сервера аудита
        /// </summary>
        /// <param name="Timeout">Таймаут в миллисек, для проверки состояния. 0 - не определен.</param>
        /// <param name="retErr">Возможная ошибка</param>
        /// <returns>Дата/время или NULL</returns>
        public static DateTime? CmdServerState(int Timeout, out string retErr)
        {
            retErr = string.Empty;
            try
            {
                CmdServerStateResp info;
                using (LANLARELWebClient webClient = new LANLARELWebClient())
                {
                    webClient.Timeout = Timeout;
                    webClient.PostCmd<CmdServerStateReq, CmdServerStateResp>(new CmdServerStateReq(), out info);
                }
                if (info != null)
                    return info.Timestamp;
            }
            catch (System.Net.WebException ex) when (ex.Status == System.Net.WebExceptionStatus.ProtocolError)
            {
                retErr = "ProtocolError";
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    retErr = ex.InnerException + "\n" + ex.Message;
                }
                else
                {
                    retErr = ex.Message;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a cache key: the prefix followed by a CRC-64 of a key made from the current
        /// user's subject key id, or from an empty value when bIsUseSubjKeyID is false. Each
        /// certificate therefore gets its own cache entry under the same prefix.
        /// </summary>
        public static string GetUserCashDataKey (bool bIsUseSubjKeyID, string keyPrefix)
        {
            return keyPrefix + Crc64.GetCrc64Hash(TextUtil.GetMultyPrmKey(bIsUseSubjKeyID ? LANLARELApi.CurrentUserSubjectKeyId : string.Empty));
        }

        /// <summary>
        /// Получить список доступных объектов методом CmdObjects.
        /// </summary>
        /// <returns>Массив TaxObjectItem</returns>
        public static TaxObjectItem[] CmdObjects()
        {
            string _strLastError = string.Empty;
            try
            {
                CmdObjectsResp info = null;
                try
                {
                    using (LANLARELWebClient webClient = new LANLARELWebClient())
                    {
                        webClient.PostCmd<CmdObjectsReq, CmdObjectsResp>(new CmdObjectsReq(), false, out info);
                    }
                }
                catch (Exception ex)
                {
                    // The server error is kept rather than thrown, so the cache can still be
                    // tried.
                    _strLastError = "Помилка запиту доступних господарських одиниць" + ex.Message;
                }
                var isFromCache = false;
                if (info == null)
                {
                    // The cache lookup uses the user id together with the key based on the subject
                    // key, so another certificate of the same user reads a separate entry.
                    if (GetUserParam(CurrentUserID, GetUserCashDataKey(true, "TaxObjectItems_"), out var cachedObjectsJson))
                    {
                        if (!string.IsNullOrEmpty(cachedObjectsJson))
                        {
                            try
                            {
                                info = JsonConvert.DeserializeObject<CmdObjectsResp>(cachedObjectsJson);
                                // Marks the data as cached so it is not written back unchanged
                                // below.
                                isFromCache = true;
                            }
                            catch(Exception ex)
                            {
                                Logger.LogException(ex);
                            }
                        }
                    }
                }

                if (info != null)
                {
                    // В базе может не быть пользователя подключенного. При этом мы точно знаем, что подключился и теперь в него запишем
                    if (!isFromCache)
                    {
                        SetUserParam(CurrentUserID, GetUserCashDataKey(true, "TaxObjectItems_"), JsonConvert.SerializeObject(info));
                    }
                    CurrentRegister.TaxObjectItems = info.TaxObjects;
                }
                else
                {
                    // Neither the server nor the cache gave data, so this throws with the server
                    // error text. That text is empty if the server returned nothing without
                    // raising an exception.
                    throw new Exception(_strLastError);
                }

                return info?.TaxObjects;
            }
            catch (Exception)
            {
                throw;
            } 
        }

        /// <summary>
        /// Fetches the operator list from the server. Any failure is rethrown with a prefixed
        /// message; no cache is used.
        /// </summary>
        public static CmdOperatorItemResp CmdGetOperatorsLst()
        {
            try
            {
                CmdOperatorItemResp info = null;

                using (LANLARELWebClient webClient = new LANLARELWebClient())
                {
                    webClient.PostCmd<CmdOperatorsReq, CmdOperatorItemResp>(new CmdOperatorsReq(), false, out info);
                }

                return info;
            }
            catch (Exception ex)
            {
                throw new Exception("Помилка запиту доступних користувачів " + ex.Message);
            }
        }

        /// <summary>
        /// Кассовый аппарат деактивирован?
        /// </summary>
        /// <param name="numFiscalRRO">ИД кассового аппарата</param>
        /// <returns></returns>
        public static bool IsRRODeactivate(long numFiscalRRO)
        {
            if (!LANLARELApi.PingLANLARELSrw() || numFiscalRRO == 0)
            {
                return false;
            }

            bool findRRO = false;
            try
            {
                TaxObjectItem[] taxObjectsItems = LANLARELApi.CmdObjects();
                if (taxObjectsItems != null)
                {
                    // Only the first tax object that lists the register is examined. A Closed
                    // entry there gives true.
                    foreach (TaxObjectItem taxObjectItem in taxObjectsItems)
                    {
                        var cashReg = taxObjectItem.TransactionsRegistrars
                            ?.Where(x => x.NumFiscal == numFiscalRRO);

                        if (cashReg != null && cashReg.Count() > 0)
                        {
                            findRRO = true;
                            if (cashReg.Where(r => r.Closed == true).Count() > 0)
                            {
                                return true;
                            }
                            break;
                        }
                    }
                    // A register absent from every tax object counts as deactivated. A null list
                    // skips this test and the method returns false.
                    if (!findRRO)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);

                // An error whose base message contains the not-registered text for this number
                // also means deactivated. Other errors give false.
                if (ex.GetBaseException().Message
                .Contains(ConstStrings.RRONotRegister(numFiscalRRO)))
                {
                    return true;
                }
            }
            return false;
        }        

        /// <summary>
        /// Вызвать команду состояния кассового аппарата
        /// </summary>
        /// <param name="numFiscal">(Фискальный номер РРО, по которому идет формирование кассового чека)</param>
        /// <returns>Состояние РРО или null</returns>
        public static CmdCashRegisterStateResp CmdCashRegisterState(long numFiscal, long? offlineSessionId = null, long? offlineSeed = null)
        {
            string retMessage = string.Empty;
            try
            {
                CmdCashRegisterStateResp info = null;
                 using (LANLARELWebClient webClient = new LANLARELWebClient())
                 {
                    webClient.Timeout = 5000;
                    webClient.PostCmd<CmdCashRegisterStateReq, CmdCashRegisterStateResp>(new CmdCashRegisterStateReq() { NumFiscal = numFiscal, OfflineSessionId = offlineSessionId, OfflineSeed = offlineSeed }, false, out info);
                 }
                return info;
            }
            catch (System.Net.WebException ex) when (ex.Status == System.Net.WebExceptionStatus.ProtocolError){}
            catch (Exception ex)
            {
                Logger.LogException(ex);
                string exMessage = ex.GetBaseException().Message;
                // The not-registered text is built for the currently selected register, or for 0
                // when none is selected, and not for numFiscal.
                long currRRO = CurrentRegister.RRO?.NumFiscal ?? 0;
                if (exMessage.Contains("Неможливо виконати операцію, необхідно ввести пароль до сертифікату користувача")||
                    exMessage.Contains("Відсутній доступ до ПРРО") ||
                    exMessage.Contains(ConstStrings.RRONotRegister(currRRO)))
                {
                    throw ex;
                }
            }
            return null;
        }


        /// <summary>
        /// Delegates to Store, passing the server's tax objects together with the user id.
        /// </summary>
        public static bool CreateBusinesUnitRROAndUserByTaxObjectItems(TaxObjectItem[] taxObjectItems, string userID)
        {
            return Store.CreateBusinesUnitRROAndUserByTaxObjectItems(taxObjectItems, userID);
        }

        /// <summary>
        /// Получить основные параметры из БД.
        /// </summary>
        /// <param name="rroID">Фискальный номер РРО</param>
        /// <param name="userID">Ид пользователя</param>
        /// <returns>true - если все параметры установлены</returns>
        public static bool GetBasePrmFromRro(long rroID, string userID, TaxObjectItem[] taxObjectItemsOnline, bool offlMode)
        {
            Rro lRro = ServiceLocator.Get<IRroEngine>().GetRecord(rroID);
            CurrentRegister.RRO = new TransactionsRegistrarItem { NumFiscal = lRro.FiscalNumber, NumLocal = lRro.LocalNumber };
            CmdCashRegisterStateResp st = CurrentRegister.RROState;
            if (!offlMode && taxObjectItemsOnline != null)
            {
                st.taxObjectItems = taxObjectItemsOnline;
            }
            // Offline switching is allowed only when the state says offline is supported.
            CurrentRegister.CannotSwitchToOffline = !st.OfflineSupported;
            if (st.taxObjectItems == null) //Если объектов нету, то берем из бд
            {
                st.taxObjectItems = Store.GetTaxObjectItemFromRRO(rroID);
            }
            // Cleared first, so a previous register's tax item cannot remain when no object
            // matches.
            CurrentRegister.TaxItem = null;
            // Find Tax Object by RRO
            if (st.taxObjectItems != null)
            {
                foreach (TaxObjectItem taxObjectItem in st.taxObjectItems)
                {
                    if (CurrentRegister.TaxItem != null)
                        break;

                    foreach (TransactionsRegistrarItem rro1 in taxObjectItem.TransactionsRegistrars)
                    {
                        if (rro1.NumFiscal == lRro.FiscalNumber)
                        {
                            CurrentRegister.TaxItem = taxObjectItem;
                            break;
                        }
                    }
                }
            }
            CurrentRegister.RROState = st;
            return st != null;
        }




        /// <summary>
        /// Вызвать команду открытия смены с занесением результатов в БД
        /// </summary>
        /// <param name="FiscalNumberRRO">Фискальный номер РРО</param>
        /// <param name="userID">ID пользователя из User</param>
        /// <param name="retMessage">Возможная ошибка</param>
        /// <returns>true - смена открыта</returns>
        public static bool OpenShift(long FiscalNumberRRO, string userID, string userSubjectKeyIdentifier, int certType, out Guid shiftID, out string retMessage)
        {
            // Cleared so that callers reading LastError after this call do not see an older
            // failure.
            LANLARELApi.LastError = string.Empty;
            var l = "Початок OpenShift:";
            DateTime t = DateTime.Now;

            Logger.LogInfo(l + t.ToString());
            try
            {
                shiftID = Guid.Empty;
                retMessage = string.Empty;
                Rro rro = ServiceLocator.Get<IRroEngine>().GetRecord(FiscalNumberRRO);
                User user = ServiceLocator.Get<UserEngine>().GetUserByID(userID, userSubjectKeyIdentifier, certType);
                user.FIO = TextUtil.GenerateFIO(user.FIO);
                CmdCashRegisterStateResp rroState = new CmdCashRegisterStateResp();

                // The register must be selected before GetRROState runs, because counter loading
                // and the tax-object search read CurrentRegister.RRO.
                CurrentRegister.RRO = new TransactionsRegistrarItem { NumFiscal = rro.FiscalNumber, NumLocal = rro.LocalNumber };
                try
                {
                    // Starts from the cached state, so offline support is known even if the server
                    // query fails.
                    rroState = CurrentRegister.RROState;
                    CurrentRegister.CannotSwitchToOffline = !rroState.OfflineSupported;
                    var newRRORroState = GetRROState(FiscalNumberRRO);
                    if (newRRORroState != null)
                    {
                        // A state without an owner key is treated as belonging to the user who is
                        // opening the shift, so the ownership check below does not reject it.
                        if(newRRORroState.SubjectKeyId == null)
                            newRRORroState.SubjectKeyId = userSubjectKeyIdentifier;
                        CurrentRegister.RROState = rroState = newRRORroState;
                        CurrentRegister.CannotSwitchToOffline = !rroState.OfflineSupported;
                    }
                }
                catch (Exception ex)
                {
                    // The error text is cut down for display. A message containing the marker only
                    // loses the marker; otherwise just the last line is kept. Example: "connect
                    // failed\nno access" becomes "no access".
                    string errMsg = ex.Message;
                    string sep = "ERRORFLINE:";
                    if (errMsg.Contains(sep))
                    {
                        errMsg = errMsg.Replace(sep, string.Empty);
                    }
                    else
                    {
                        string[] errtokens = errMsg.Split('\n');
                        int lErr = errtokens.Length;
                        errMsg = (lErr > 0 ? errtokens[lErr - 1] : errMsg);
                    }
                    retMessage = errMsg;
                    return false;
                }
                // Load target TaxObjectItem, TransactionsRegistrarItem
                if (CurrentRegister.TaxObjectItems == null)
                {
                    CmdObjects();
                }
                TaxObjectItem resultTaxObjectItem = null;
                TransactionsRegistrarItem resultRegItem = null;

                if (CurrentRegister.TaxObjectItems != null)
                {
                    foreach (TaxObjectItem tax in CurrentRegister.TaxObjectItems)
                    {
                        // The first tax object that lists this register is cloned, and the clone's
                        // registrar list is replaced with this single register. The clone then
                        // becomes both TaxItem and the state's only tax object.
                        resultRegItem = tax.TransactionsRegistrars.Where(tr => tr.NumFiscal == FiscalNumberRRO).FirstOrDefault();
                        if (resultRegItem != null)
                        {
                            resultTaxObjectItem = tax;
                            rroState.taxObjectItems = new[] { tax.Clone() };
                            rroState.taxObjectItems[0].TransactionsRegistrars = new[] { resultRegItem };
                            CurrentRegister.TaxItem = rroState.taxObjectItems[0];
                            CurrentRegister.RROState = rroState;
                            break;
                        }
                    }
                }

                // A shift held open by another key blocks the login unless the chief-cashier flag
                // allows it. The flag comes from the matched tax object, or from the state when no
                // object matched. Keys are compared case-insensitively.
                if (rroState?.ShiftState == ShiftState.Opened && !string.Equals(userSubjectKeyIdentifier, rroState.SubjectKeyId, StringComparison.OrdinalIgnoreCase))
                {
                    if ((resultTaxObjectItem != null && !resultTaxObjectItem.ChiefCashier) ||
                        (resultTaxObjectItem == null && !rroState.ChiefCashier))
                    {
                        retMessage = $"Зміну у ПРРО з ФН {FiscalNumberRRO} наразі відкрито користувачем {rroState.Name}, ідентифікатор ключа {rroState.SubjectKeyId}. " +
                            $"Увійти у відкриту зміну може тільки цей користувач або старший касир";
                        return false;
                    }
                }
                // The server gave no objects, so those stored for the register are used.
                if (rroState.taxObjectItems == null)
                {
                    // Якщо з сервера не прийшов, то подивитися в БД
                    rroState.taxObjectItems = Store.GetTaxObjectItemFromRRO(FiscalNumberRRO);
                    CurrentRegister.RROState = rroState;
                }

                // A second search over whatever objects the state now holds, run only when the
                // first search found nothing.
                if (rroState.taxObjectItems != null && CurrentRegister.TaxItem == null)
                {
                    foreach (TaxObjectItem taxObjectItem in rroState?.taxObjectItems)
                    {
                        if (CurrentRegister.TaxItem != null)
                            break;

                        foreach (TransactionsRegistrarItem rro1 in taxObjectItem.TransactionsRegistrars)
                        {
                            if (rro1.NumFiscal == FiscalNumberRRO)
                            {
                                CurrentRegister.TaxItem = taxObjectItem;
                                break;
                            }
                        }
                    }
                }

                // Without a tax object the open-shift document cannot be built, so the register is
                // reported as inaccessible or absent.
                if (CurrentRegister.TaxItem == null)
                {
                    retMessage = ConstStrings.RRONoAccOrAbsent(rro.FiscalNumber);
                    return false;
                }

                CurrentRegister.RROState = rroState;

                // The server already reports an open shift, so it is joined through the local
                // shift id instead of opening a new one.
                if (rroState?.ShiftState == ShiftState.Opened)
                {
                    ServiceLocator.Get<IReceiptEngine>();
                    _ = shiftID = Store.GetLastShiftId(FiscalNumberRRO, out bool isShiftClosed, false);

                    // An already open shift is joined only when a local shift id exists and
                    // GetLastShiftId does not report it closed.
                    if (shiftID != Guid.Empty && !isShiftClosed)
                    {
                        CurrentRegister.RROState.OfflineSessionId = rroState.OfflineSessionId;
                        CurrentRegister.RROState.OfflineSeed = rroState.OfflineSeed;
                        CurrentRegister.ChangeShiftStt(ShiftState.Opened);
                    }
                    else
                    {
                        // No matching local open shift means the server shift cannot be joined.
                        // This exception is not caught here and reaches the caller.
                        throw new Exception("Не вдалося увійти до відкритої зміни");
                    }
                    CurrentRegister.DbShiftId = shiftID;
                    return true;
                }

                // The open-shift document takes the next local number. SendCheck advances the
                // counter only on acceptance or after offline signing.
                long OrderNum = GetNextCheckNum();
                Tuple<LANLARELTicket, LANLARELCheck> ticket;
                try
                {
                    ticket = OpenShift(OrderNum);
                }
                catch (Exception ex)
                {
                    retMessage = ex.Message;
                    return false;
                }

                // A server-side error ticket is reported through retMessage, and the method ends
                // with false.
                if (ticket.Item1.IsError)
                {
                    retMessage = $"{ticket.Item1}";
                }
                else
                {
                    // The new local shift takes the ticket's Uid as its id, along with the tax
                    // object's identity, address and firm name and the register numbers, so later
                    // documents can be tied to it.
                    var _insShft = Store.AddShift(new DBShift
                    {
                        DBId = ticket.Item1.Uid,
                        LANLARELNumber = ticket.Item1.OrderTaxNum,
                        DateBeg = DateTime.Now,
                        UserID = userID,
                        OpenSubjectKeyID = userSubjectKeyIdentifier,
                        TaxTin = CurrentRegister.TaxItem.Tin.ToString(),
                        TaxName = CurrentRegister.TaxItem.Name,
                        RROFiscal = CurrentRegister.RRO.NumFiscal,
                        RROLocal = CurrentRegister.RRO.NumLocal,
                        TaxAddress = CurrentRegister.TaxItem.Address,
                        TaxFirmName = CurrentRegister.TaxItem.OrgName,
                        OperNAME = user.Login,
                        TestMode = ticket.Item2.TestMode

                    });

                    ticket.Item2.OrderTaxNum = ticket.Item1.OrderTaxNum;
                    // The service check is tied to the shift id that Store returned, which becomes
                    // its Uid, DBId and ShiftId.
                    ticket.Item2.Uid = ticket.Item2.DBId = ticket.Item2.ShiftId = _insShft.DBId;
                    ticket.Item2.XML = ticket.Item1.XML;
                    ticket.Item2.Sent = ticket.Item1.Sent;
                    ticket.Item2.Source = LANLARELApi.GetDocumentSource();

                    // If an offline session began before this shift existed, its offline-begin
                    // check is moved onto the new shift.
                    if (CurrentRegister.BeginOfflineCheckUID != null && CurrentRegister.BeginOfflineCheckUID != Guid.Empty)
                    {
                        Store.UpdateShiftId((Guid)CurrentRegister.BeginOfflineCheckUID, _insShft.DBId);
                    }

                    // The offline session id and seed from the ticket become current, so a later
                    // switch to offline numbers documents within this session.
                    CurrentRegister.RROState.OfflineSessionId = ticket.Item1.OfflineSessionId;
                    CurrentRegister.RROState.OfflineSeed = ticket.Item1.OfflineSeed;

                    Store.AddServiceCheck(ticket.Item2);
                    CurrentRegister.ChangeShiftStt(ShiftState.Opened);
                    shiftID = _insShft.DBId;
                    CurrentRegister.DbShiftId = shiftID;
                    // A failed state refresh is only logged. The shift is already open and the
                    // method still succeeds.
                    try
                    {
                        CmdCashRegisterStateResp new_rroState = GetRROState(FiscalNumberRRO);
                        if (new_rroState != null)
                        {
                            CurrentRegister.RROState = new_rroState;
                            CurrentRegister.CannotSwitchToOffline = !rroState.OfflineSupported;
                        }
                    }
                    catch
                    {
                        Logger.LogError("Не вдалося отримати поновлений статус зміни після відкриття");
                    }
                    return true;
                }

                return false;
            }
            finally
            {
                // Runs on every exit path, including early returns and exceptions, so every start
                // entry has an end entry.
                var s2 = "Закінчення OpenShift: ";
                t = DateTime.Now;
                Logger.LogInfo(s2 + t.ToString());
            }
        }

        /// <summary>
        /// Открыть смену
        /// </summary>
        /// <param name="checkNum">Локальный номер квитанции</param>
        /// <returns>Квитанция вида LANLARELTicket</returns>
        private static Tuple<LANLARELTicket, LANLARELCheck> OpenShift(long checkNum)
        {
            LANLARELTicket ret;
            var chk = new LANLARELCheck(LANLARELDocumentClass.Check,
                LANLARELCheckDocumentType.OpenShift, LANLARELCheckDocumentSubType.CheckGoods, CurrentRegister.TaxItem, CurrentRegister.RRO)
            { OrderNum = checkNum, Uid = Guid.NewGuid(), OrderDate = DateTime.Now };
            try
            {
                ret = SendCheck(chk, false, false);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            return new Tuple<LANLARELTicket, LANLARELCheck>(ret, chk);
        }

        /// <summary>
        /// Закрыть смену
        /// </summary>
        /// <param name="shiftID">ИД зміни</param>
        /// <param name="userID">ИД пользователя</param>
        /// <param name="retMessage">Ошибка при выполнении</param>
        /// <param name="showZReportCallbackFunc">лямбда відображення Z-Звіту для фісказації</param>
        /// <returns></returns>
        public static bool CloseShift(Guid? shiftID, string userID, ShowZReportCallbackFunc showZReportCallbackFunc, out  ZReport zrep, out string retMessage)
        {
            retMessage = string.Empty;
            zrep = null;
            Tuple<LANLARELTicket, LANLARELCheck> tt = null;

            var sidg = Guid.Empty;

            // A null or empty shift id fails at once; both are treated the same.
            if (shiftID == null || shiftID == Guid.Empty)
            {
                retMessage = "Не вказано ідентифікатор зміни при закритті.\nНе вдалося закрити зміну.";
                return false;
            }
            IShiftEngine shiftEngine = ServiceLocator.Get<IShiftEngine>();
            sidg = (Guid) shiftID;
            // An already stored Z report skips building and sending; only the close-shift document
            // is sent.
            zrep = Store.GetZReport((Guid) shiftID);
            bool retriedAfterMissingZRep = false;
            do{
                if (zrep == null)
                {
                    var shift = shiftEngine.GetRecord((Guid)shiftID);
                    zrep = new ZReport(shift, CurrentRegister.TaxItem, CurrentRegister.RRO);
                    // GetCashier throws when SetCashier was not called, and that exception is not
                    // caught here.
                    string cashier = LANLARELApi.GetCashier();
                    if (!string.IsNullOrEmpty(cashier))
                        zrep.Cashier = cashier;

                    // The report takes the next local number. If the server already holds a
                    // report, this number is reduced by one below.
                    zrep.OrderNum = GetNextCheckNum();
                    zrep.OrderDate = DateTime.Now;

                    CmdLastShiftTotalsResp totalsResp = null;

                    try
                    {
                        // In offline mode the totals are not requested, so the report is filled
                        // from local data.
                        if (!CurrentRegister.OfflineMode) //Если офлайн - инфо тягнем с базы
                        totalsResp = LANLARELApi.GetLastShiftTotals();
                    }
                    catch (Exception ex)
                    {
                        retMessage = ex.Message;
                        return false;
                    }

                    IReportEngine reportEngine = ServiceLocator.Get<IReportEngine>();

                    // Проверка на наличие Z-отчета из ФС через команду CmdLastShiftTotals.
                    // Если Z-отчет есть (Present =true) , то заполнение информацией о Z-отчете из ФС.
                    if (totalsResp != null)
                    {
                        zrep.Present = totalsResp.ZRepPresent;
                        if (totalsResp.Totals != null)
                            zrep = Store.FillZReport(zrep, totalsResp.Totals);
                        else
                            reportEngine.FillReport(shiftID.Value, zrep); ;

                    }
                    else
                        reportEngine.FillReport(shiftID.Value, zrep);

                    if (zrep.Present)
                    {
                        // The server already has a Z report, which must be the previous local
                        // document. Example: a next number of 42 means the existing report is 41,
                        // and its fiscal number and date are then fetched from the server.
                        zrep.OrderNum--;

                        string fiscZRepNumber = GetFiscalNumberByLocalNumberFromLANLAREL(CurrentRegister.RRO.NumFiscal, zrep.OrderNum, LANLARELDocumentClass.ZRep);
                        if (!string.IsNullOrEmpty(fiscZRepNumber))
                        {
                            if (!string.IsNullOrEmpty(GetCheckAndDateByFiscalNum(CurrentRegister.RRO.NumFiscal, fiscZRepNumber, LANLARELDocumentClass.ZRep, out DateTime dtZRep)))
                            {
                                zrep.OrderDate = dtZRep;
                            }
                            zrep.OrderTaxNum = fiscZRepNumber;
                        }
                    }
                    else
                    {
                        // With no callback there is no confirmation step and the report is sent
                        // directly.
                        if (showZReportCallbackFunc != null)
                        {
                            // Only a confirmed report is sent; it is dated after the dialog.
                            if (showZReportCallbackFunc(zrep) != true)
                            {
                                retMessage = "Z-звіт не підтверджено.\nЗміну не закрито.";
                                return false;
                            }
                            if (zrep != null)
                            {
                                zrep.OrderDate = DateTime.Now;
                            }
                        }
                    }

                    // A new report gets a new id and the test flag copied from its shift, then it
                    // is sent. An error ticket or an exception ends with false before anything is
                    // saved.
                    if (!zrep.Present)
                    {
                        zrep.ShiftId = (Guid)shiftID;
                        zrep.ID = Guid.NewGuid();

                        try
                        {
                            zrep.TestMode = CheckIsTestingShiftMode(zrep.ShiftId);
                            LANLARELTicket ticket = SendZReport(zrep, false);
                            if (ticket.IsError)
                            {
                                retMessage = ticket.ToString();
                                return false;
                            }
                            zrep.OrderTaxNum = ticket.OrderTaxNum;
                            zrep.Status = DocumentStatus.Fiscalised;
                            zrep.XML = ticket.XML;
                            zrep.Sent = ticket.Sent;
                            zrep.Source = LANLARELApi.GetDocumentSource();
                        }
                        catch (Exception ex)
                        {
                            retMessage = ex.Message;
                            return false;
                        }

                        // Saved only after a successful send, with the fiscal number, XML and
                        // Fiscalised status taken from the ticket.
                        reportEngine.InsertRecord(zrep);
                    }
                    else
                    {
                        // A report the server already had is saved locally as a Z report under a
                        // new id, without being sent.
                        zrep.ID = Guid.NewGuid();
                        zrep.Type = ReportType.ZReport;
                        zrep.Source = LANLARELApi.GetDocumentSource();
                        reportEngine.InsertRecord(zrep);
                    }
                }



                try
                {
                    // Breaking here leaves the loop after a successful send, whatever the retry
                    // flag says.
                    tt = CloseShift((Guid) shiftID);
                    break;
                }
                catch (Exception ex)
                {
                    // Matched by message text. The first such failure resets the report so the
                    // next pass builds and sends a new one; a second failure returns false.
                    if (ex.Message.Contains("LastDocumentMustBeZRep") && !retriedAfterMissingZRep) {
                        zrep = null;
                        retriedAfterMissingZRep = true; //Повторна спроба виконується лише один раз
                    }
                    else
                    {
                        retMessage = ex.Message;
                        return false;
                    }
                } 
            } while (retriedAfterMissingZRep);

            // An error ticket from the server leaves the shift open and returns false with the
            // ticket text.
            if (tt.Item1.IsError)
            {
                retMessage = $"Зміну не закрито:{Environment.NewLine}{tt.Item1}";

            }
            else
            {
                tt.Item2.OrderTaxNum = tt.Item1.OrderTaxNum;
                tt.Item2.ShiftId = (Guid)shiftID;
                tt.Item2.XML = tt.Item1.XML;
                tt.Item2.Sent = tt.Item1.Sent;
                tt.Item2.Source = LANLARELApi.GetDocumentSource();
                // The close-shift check is saved, and the shift end date is set from the check's
                // date and the closing key.
                Store.AddServiceCheck(tt.Item2);

                Store.SetShiftDateEnd(shiftID.Value, tt.Item2.OrderDate, tt.Item2.SubjectKeyID);
                CurrentRegister.ChangeShiftStt(ShiftState.Closed);

                ServiceLocator.Get<IReceiptEngine>();
                
                
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// True only when the shift record exists and is marked as a test shift; a missing shift
        /// gives false.
        /// </summary>
        public static bool CheckIsTestingShiftMode(Guid shiftID)
        {

            return ServiceLocator.Get<IShiftEngine>().GetRecord(shiftID)?.TestMode == true;
        }

        /// <summary>
        /// Вернуть квитанцию о закрытии смены
        /// </summary>
        /// <param name="shiftID">ИД смены</param>
        /// <returns>Квитанция</returns>
        private static Tuple<LANLARELTicket, LANLARELCheck> CloseShift(Guid shiftID)
        {
            LANLARELTicket ret;
            var chk = new LANLARELCheck(LANLARELDocumentClass.Check,
                LANLARELCheckDocumentType.CloseShift, LANLARELCheckDocumentSubType.CheckGoods, CurrentRegister.TaxItem, CurrentRegister.RRO)
            { OrderNum = GetNextCheckNum(), Uid = Guid.NewGuid(), OrderDate = DateTime.Now, ShiftId = shiftID, SubjectKeyID = LANLARELApi.CurrentUserSubjectKeyId };

            try
            {
                ret = SendCheck(chk, false, false);
            }
            catch (Exception ex)
            {
                throw new Exception($"Зміну не закрито: " + ex.Message);
            }

            return new Tuple<LANLARELTicket, LANLARELCheck>(ret, chk);
        }

        /// <summary>
        /// Returns an empty string when there is no part payment and for returns. After-payment
        /// gets the advance already paid; other part-payment types get the remaining amount. Both
        /// use two decimals in invariant culture. Example: LeftToPay 1234.5 gives 1234.50, and a
        /// null amount prints 0.00.
        /// </summary>
        public static string GetPartPayComment(PartPaymentType partPaymentType, LANLARELCheckDocumentSubType lanlaRelCheckDocumentSubType, decimal? AlreadyPayed, decimal? LeftToPay)
        {
            string strComment = string.Empty;
            if (partPaymentType != PartPaymentType.None && lanlaRelCheckDocumentSubType != LANLARELCheckDocumentSubType.CheckReturn)
            {
                if (partPaymentType == PartPaymentType.PartPayAfterpayment)
                {
                    strComment = "Сума сплаченого авансу: " + string.Format(CultureInfo.InvariantCulture, "{0:#0.00}", AlreadyPayed ?? 0) + " грн";
                }
                else
                {
                    strComment = "Залишок до сплати: " + string.Format(CultureInfo.InvariantCulture, "{0:#0.00}", LeftToPay ?? 0) + " грн";
                }
            }

            return strComment;
        }

        /// <summary>
        /// Отправить квитанцию на фискализацию
        /// </summary>
        /// <param name="check">Квитанция</param>
        /// <param name="showError">true - отображать ошибки</param>
        /// <returns>LANLARELTicket</returns>
        public static LANLARELTicket SendCheck(LANLARELCheck check, bool showError = true, bool noTryReSendCheck = false)
        {
            LANLARELTicket ticket = new LANLARELTicket();

            // An open-shift check has no shift record yet, so its test flag comes from the
            // register info; other checks take it from their shift.
            if (check.DocType == LANLARELCheckDocumentType.OpenShift)
                check.TestMode = CurrentRegister.RRO?.info?.TestMode ?? false;
            else
                check.TestMode = CheckIsTestingShiftMode(check.ShiftId);

            byte[] unsignedXml = check.WriteByteArray();

            var dbRcp = ServiceLocator.Get<IReceiptEngine>();
            Receipt repRcp = dbRcp.GetRecord(check.DBId);
            // The unsigned XML is saved on an existing receipt record before sending, so it is
            // kept even if sending fails. Offline-begin checks are skipped.
            if (repRcp != null && check.DocType != LANLARELCheckDocumentType.OfflineBegin)
            {
                repRcp.XMLBlob = unsignedXml;
                dbRcp.UpdateRecord(repRcp);
            }

            try
            {
                byte[] responseBytes;
                using (LANLARELWebClient webClient = new LANLARELWebClient())
                {
                    webClient.PostXml<LANLARELCheck>(check, unsignedXml, out responseBytes, out byte[] sendXml);
                }

                // Missing response bytes are treated as a lost server, and the check takes the
                // offline path.
                if (CurrentRegister.OfflineMode || responseBytes == null)
                {
                    // An offline counter of zero means no offline session yet, so it starts at 1.
                    if (CurrentRegister.RROState.OfflineNextLocalNum == 0)
                        SetNextOfflineCheckNum(1);//Create start offline session!!!

                    // A new offline session begins when no begin check is known or the offline
                    // counter is still 1. Example: local counter 10 and offline counter 1. Number
                    // 10 is skipped, the begin check gets 11, the counters become 12 and 2, and
                    // the check below gets local number 12 with offline counter 2.
                    if (CurrentRegister.BeginOfflineCheckUID == null ||  CurrentRegister.BeginOfflineCheckUID == Guid.Empty || CurrentRegister.RROState.OfflineNextLocalNum == 1)
                    {
                        IncNextCheckNum();//пропускаем 1 номре (он из команды НачалоОфлайн)

                        LANLARELCheck offlBegin = MakeOfflineSessionCkeck(LANLARELCheckDocumentType.OfflineBegin, check.OrderDate, check.ShiftId);

                        // The begin check is only stored as a service check here; it is not sent.
                        Store.AddServiceCheck(offlBegin);
                        IncNextCheckNum();
                        IncNextOfflineCheckNum();
                        CurrentRegister.BeginOfflineCheckUID = offlBegin.Uid;
                        // The check's original local number is recorded before the check is
                        // renumbered.
                        CurrentRegister.DocNumToCheck = check.OrderNum;
                    }

                    check.OrderNum = GetNextCheckNum();

                    long prev_chk_num = check.OrderNum - 1;
                    // The document just before a close-shift is the Z report, so its XML is taken
                    // from the report store; other documents read the previous check's XML.
                    var xml_prev_check = check.DocType == LANLARELCheckDocumentType.CloseShift
                        ? Store.GetZRepXML(prev_chk_num, check.CashRegisterNum)
                        : Store.GetCheckXML(prev_chk_num, check.CashRegisterNum);
                    // When the previous check has no stored XML, its hash is computed from the
                    // receipt record, with unsigned XML rebuilt if needed. For close-shift and
                    // offline-begin checks the hash of whatever was found is used, which is null
                    // when nothing was found.
                    if (xml_prev_check == null && check.DocType != LANLARELCheckDocumentType.CloseShift && check.DocType != LANLARELCheckDocumentType.OfflineBegin)
                    {
                        check.PrevDocHash = GetOfflControlNumber(prev_chk_num + 1, check.CashRegisterNum);
                    }
                    else
                    {
                        check.PrevDocHash = GetHash(xml_prev_check);
                    }

                    // Built after PrevDocHash is set, because the CRC inside the offline number
                    // covers that hash.
                    check.OrderTaxNum = MakeOfflineNum<LANLARELCheck>(check);

                    check.OFLSID = CurrentRegister.RROState.OfflineSessionId;
                    check.Offline = true;
                    // The XML is written again because the number, hash and offline fields have
                    // changed. It is then signed with a timestamp.
                    byte[] sign1 = LANLARELApi.SignData(check.WriteByteArray(), true);
                    // If signing gives nothing, an empty ticket is returned and both counters stay
                    // unchanged, so the same numbers are used next time.
                    if (sign1 == null)
                        return ticket;
                    ticket.XML = sign1;
                    ticket.OrderTaxNum = check.OrderTaxNum;

                    // Both counters move only after a successful local signature.
                    IncNextOfflineCheckNum();
                    IncNextCheckNum();

                    ticket.OfflineSessionId = CurrentRegister.RROState.OfflineSessionId;
                    ticket.OfflineSeed = CurrentRegister.RROState.OfflineSeed;
                    return ticket;
                }
                else
                {
                    // The ticket is read from the server's reply. Its IsError flag decides whether
                    // the document counts as registered.
                    ticket.ReadBytes(responseBytes);
                    // Online, the local counter moves only for a ticket that is not an error; an
                    // error ticket is returned for the caller to report.
                    if (!ticket.IsError)
                    {
                        IncNextCheckNum();
                        ticket.Sent = true;
                    }
                }
            }
            catch (ServerDataError ex) when (ex.Code == ServerErrorCode.CheckLocalNumberInvalid)
            {
                // An invalid local number from the server becomes a plain retry message. Unlike
                // SendZReport, the counter is not resynchronised here.
                throw new Exception("Чек не зареєстровано. Повторіть будь-ласка спробу! ");
            }
            catch (Exception ex)
            {
                // With showError the exception is replaced by a plain one carrying the same
                // message; otherwise it is rethrown unchanged.
                if (showError)
                {
                    throw new Exception(ex.Message);
                }
                throw;
            }
            return ticket;
        }
        /// <summary>
        /// Отправить Z-отчет
        /// </summary>
        /// <param name="zRep">ZReport (Z-отчет)</param>
        /// <param name="noTryReSendCheck">true - не пытаться переотправить Z-отчет</param>
        /// <returns>LANLARELTicket</returns>
        public static LANLARELTicket SendZReport(Report zRep, bool noTryReSendCheck = false)
        {
            LANLARELTicket ticket = new LANLARELTicket();
            try
            {
                byte[] unsignedXml = zRep.WriteByteArray();

                byte[] responseBytes = null;
                using (LANLARELWebClient webClient = new LANLARELWebClient())
                {
                    webClient.PostXml<Report>(zRep, unsignedXml, out responseBytes, out byte[] sendXml);
                }

                if (CurrentRegister.OfflineMode || responseBytes == null)  // Offline
                {
                    //Create begin offline session!!!
                    if (CurrentRegister.RROState.OfflineNextLocalNum == 0)
                        SetNextOfflineCheckNum(1);

                    if (CurrentRegister.BeginOfflineCheckUID == null || CurrentRegister.BeginOfflineCheckUID == Guid.Empty)
                    {
                        IncNextCheckNum();//пропускаем 1 номре (он из команды НачалоОфлайн)

                        Guid shiftId = Store.GetLastShiftId(CurrentRegister.RRO.NumFiscal, out _, true);
                        LANLARELCheck offlBegin = MakeOfflineSessionCkeck(LANLARELCheckDocumentType.OfflineBegin, zRep.OrderDate, shiftId);

                        Store.AddServiceCheck(offlBegin);
                        IncNextCheckNum();
                        IncNextOfflineCheckNum();
                        CurrentRegister.BeginOfflineCheckUID = offlBegin.Uid;
                        CurrentRegister.DocNumToCheck = zRep.OrderNum;
                    }

                    zRep.OrderNum = GetNextCheckNum();
                    // The previous document's XML is always read from the check store, and its
                    // hash is built before the offline number that covers it.
                    zRep.PrevDocHash = GetHash(Store.GetCheckXML(zRep.OrderNum - 1, zRep.CashRegisterNum));
                    zRep.OrderTaxNum = MakeOfflineNum<Report>(zRep);
                    zRep.OFLSID = CurrentRegister.RROState.OfflineSessionId;

                    zRep.Offline = true;
                    byte[] signZ = LANLARELApi.SignData(zRep.WriteByteArray(), true);
                    if (signZ == null)
                        return ticket;


                    ticket.XML = signZ;
                    ticket.OrderTaxNum = zRep.OrderTaxNum;

                    IncNextOfflineCheckNum();
                    IncNextCheckNum();
                    // Both counters advance only once the report has been signed; a null signature
                    // returns an empty ticket earlier.
                    return ticket;
                }

                ticket.ReadBytes(responseBytes);

                SignData(zRep.WriteByteArray(), true);
                if (!ticket.IsError)
                {
                    IncNextCheckNum();
                    ticket.Sent = true;
                }


            }
            catch (ServerDataError ex) when (ex.Code == ServerErrorCode.CheckLocalNumberInvalid)
            {
                // GetRROState refreshes the counter from the server. The report takes the fresh
                // number and is resent once with noTryReSendCheck set, so a second failure ends in
                // this error message.
                string erM = "Помилка реєстрації Z-звіту. Повторіть будь-ласка спробу!";
                var ctl = LANLARELApi.GetRROState(zRep.CashRegisterNum);
                if (ctl != null && !noTryReSendCheck)
                {
                    zRep.OrderNum = LANLARELApi.GetNextCheckNum();
                    return SendZReport(zRep, true);
                }
                throw new Exception(erM);
            }
            catch (Exception ex)
            {
                // Any other error is wrapped in a message with a Z-report registration prefix.
                throw new Exception("Помилка реєстрації Z-звіту: " + ex.Message);
            }
            return ticket;
        }

        /// <summary>
        /// Asks the server which document has this local number and returns its fiscal number only
        /// when the document class matches. A mismatch, no reply or any error gives null.
        /// </summary>
        public static string GetFiscalNumberByLocalNumberFromLANLAREL(long fiscalNumberRRO, long numLocal, LANLARELDocumentClass documentClass)
        {
            try
            {
                CmdDocumentInfoByLocalNumResp info;
                using (LANLARELWebClient webClient = new LANLARELWebClient())
                {
                    webClient.PostCmd<CmdDocumentInfoByLocalNumReq, CmdDocumentInfoByLocalNumResp>(
                        new CmdDocumentInfoByLocalNumReq()
                        {
                            NumFiscal = fiscalNumberRRO,
                            NumLocal = numLocal
                        }, false, out info);
                }

                if (documentClass == info?.DocClass)
                    return info.NumFiscal;
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the date and time from the ZREPHEAD element of a Z-report XML. dtZrep stays at its
        /// default when the head or either field is missing, or when the joined "ddMMyyyy HHmmss"
        /// text does not parse exactly.
        /// </summary>
        public static void ReadZREPXMLBytes(byte[] data, out DateTime dtZrep)
        {
            XmlDocument docZRepXml = new XmlDocument();
            // A null resolver stops the loader from fetching external resources such as DTDs while
            // it parses server data.
            docZRepXml.XmlResolver = null;
            using (MemoryStream memoryStream = new MemoryStream(data))
            {
                docZRepXml.Load(memoryStream);
            }

            dtZrep = default;
            XmlNode zRepHead = docZRepXml.SelectSingleNode("/ZREP/ZREPHEAD");
            if (zRepHead == null)
                return;

            string orderDate = null;
            string suborderTime = null;

            foreach (XmlNode xmlNode in zRepHead.ChildNodes)
            {
                if (xmlNode.NodeType == XmlNodeType.Element)
                {
                    switch (xmlNode.Name)
                    {
                        case "ORDERDATE":
                            orderDate = xmlNode.FirstChild.Value;
                            break;
                        case "ORDERTIME":
                            suborderTime = xmlNode.FirstChild.Value;
                            break;
                    }
                }
            }
            if (!string.IsNullOrEmpty(orderDate) &&
                !string.IsNullOrEmpty(suborderTime) &&
                DateTime.TryParseExact(orderDate + " " + suborderTime, "ddMMyyyy HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime dateTime))
            {
                dtZrep = dateTime;
            }
        }

        /// <summary>
        /// Получить чек по номеру
        /// </summary>
        /// <param name="fiscalNumber">Фискальный номер чека</param>
        /// <param name="rroID">ИД РРО</param>
        /// <param name="noCreateFromLANLARELIfNoExistLocal">Не загружать из ФС при переносе</param>
        /// <returns>Чек или null</returns>
        public static Receipt GetReceiptByFiscalNum(string fiscalNumber, long rroID, bool noCreateFromLANLARELIfNoExistLocal = false)
        {
            var rcpEngine = ServiceLocator.Get<IReceiptEngine>();
            if (rroID == 0)
                rroID = CurrentRegister.RRO?.NumFiscal ?? 0;
            var rcp = rcpEngine.GetReceiptsByFiscalNumber(fiscalNumber, rroID);
            if (rcp == null)
                rcp = GetCheckFromFSKO(rroID, 0, fiscalNumber, LANLARELDocumentClass.Check, noCreateFromLANLARELIfNoExistLocal) as Receipt;
            return rcp;
        }

        /// <summary>
        /// Получить чеки смены по ФН РРО и порядковому номеру чека из БД ФСКО
        /// </summary>
        /// <param name="rroFiscalNum">ФН РРО</param>
        /// <param name="shiftID">Ид текущей смены на локальном ПК</param>
        /// <param name="lanlarelShiftID">Ид смены на сервере</param>
        /// <returns>true - загрузка произведена</returns>
        public static bool GetNotLoadedShiftDocumentsFromLANLARELByRRO(long rroFiscalNum, Guid? shiftID, string lanlarelShiftID)
        {
            if (!shiftID.HasValue) shiftID = Guid.Empty;
            if (CurrentRegister.OfflineMode)
                return false;

            bool retVal = false;
            VELVARIA.Core.Utils.PrgUniqueLocker locker = null;
            try
            {
                // The locker is disposed in the finally block on every path.
                locker = new VELVARIA.Core.Utils.PrgUniqueLocker(true, true);

                var reportEngine = ServiceLocator.Get<IReportEngine>();
                var rcpEngine = ServiceLocator.Get<IReceiptEngine>();
                var shiftEngine = ServiceLocator.Get<IShiftEngine>();

                var lstDocs = LANLARELApi.GetDocumentsByShift(rroFiscalNum, null, lanlarelShiftID);
                if (lstDocs?.Documents?.Count > 0)
                {
                    var xmlCheck = new LANLARELCheck();
                    LANLARELCheck checkInfo = null;
                    bool ZRep = false;
                    // Ищем команду открытия смены в присланном с ФСКО списке
                    var first = lstDocs.Documents.Where(x => x.CheckDocType == LANLARELCheckDocumentType.OpenShift).FirstOrDefault();
                    // The local shift is first sought by the fiscal number of the open-shift
                    // document. When the caller gave no shift id, that shift is used.
                    var findedShift = shiftEngine.GetShiftByFiscalNum(rroFiscalNum, first.NumFiscal);
                    if (shiftID == Guid.Empty && findedShift != null)
                    {
                        shiftID = findedShift.ID;
                    }
                    else if(first != null) {
                        // Otherwise the open-shift document is downloaded and its date is used to
                        // find or create the shift. If no shift can be determined, the method
                        // stops without changes.
                        byte[] responseXML = GetCheckXMLFromFSKOByFiscalNum(rroFiscalNum, first.NumFiscal, first.DocClass);
                        if (responseXML != null)
                        {
                            checkInfo = xmlCheck.ReadXml(responseXML);
                            if (checkInfo != null)
                            {
                                // The downloaded XML may lack the fiscal number, so the one from
                                // the list is used.
                                if (checkInfo != null && checkInfo.OrderTaxNum == null)
                                {
                                    checkInfo.OrderTaxNum = first?.NumFiscal;
                                }
                                

                                findedShift = GetShiftByDateReceipt(rroFiscalNum, checkInfo.OrderTaxNum, checkInfo.OrderDate, lstDocs, lanlarelShiftID);
                                if (findedShift != null)
                                {
                                    shiftID = findedShift.ID;
                                }
                                else
                                {
                                    Logger.LogError("Не вдалося відновити чеки оскільки не змогли визначити зміну до якої вони відносяться");
                                    return false;
                                }
                                
                            }
                        }
                    }

                    Logger.LogInfo(
                        $"Завантаження відсутніх документів зміни РРО:{rroFiscalNum} LANLARELShiftID:{lanlarelShiftID} ShiftID = {findedShift.ID} Час відкриття:{findedShift.DateBeg}");
                    Logger.LogInfo($"Кількість документів в зміні: {lstDocs.Documents.Count}");
                    LANLARELCheck check = null;
                    bool fndShiftEnd = false;
                    foreach (var cur in lstDocs.Documents)
                    {
                        // A close-shift document in the list means the shift is finished on the
                        // server. If there is none, the local shift is reopened after the loop.
                        if (cur.CheckDocType == LANLARELCheckDocumentType.CloseShift)
                        {
                            ZRep = true;
                        }

                        if (cur.DocClass == LANLARELDocumentClass.Check)
                        {
                            var localReceipt = rcpEngine.GetReceiptsByFiscalNumber(cur.NumFiscal, rroFiscalNum);
                            // A locally known storno cancels the receipt it refers to, unless that
                            // receipt is already cancelled.
                            if (localReceipt != null && localReceipt.DocSubType == LANLARELCheckDocumentSubType.CheckStorno && localReceipt.ParentReceiptID != null)
                            {
                                var parentRcp = rcpEngine.GetRecord((Guid)localReceipt.ParentReceiptID);
                                if (parentRcp != null && parentRcp.Status != DocumentStatus.Canceled)
                                {
                                    parentRcp.Status = DocumentStatus.Canceled;
                                    rcpEngine.UpdateRecord(parentRcp);
                                }
                            }

                            // Offline sale checks (a fiscal number containing a dot) that have no
                            // control number get one: the previous-document hash from the server
                            // copy, or a locally computed hash when the copy carries only an
                            // offline session id. It is saved only if a value was found.
                            bool updKontrolSum = localReceipt != null && string.IsNullOrEmpty(localReceipt.ControlNumber) &&
                                                cur.NumFiscal.Contains(".") && cur.CheckDocType == LANLARELCheckDocumentType.SaleGoods;

                            if (updKontrolSum)
                            {
                                byte[] receivedCheck = LANLARELApi.GetCheckXMLFromFSKOByFiscalNum(rroFiscalNum, cur.NumFiscal, cur.DocClass);
                                check = xmlCheck.ReadXml(receivedCheck);
                                localReceipt.ControlNumber = check?.PrevDocHash ?? (check?.OFLSID != null ? GetOfflControlNumber(localReceipt.Ordernum, rroFiscalNum) : null);
                                if (string.IsNullOrEmpty(localReceipt.ControlNumber)) updKontrolSum = false;
                            }

                            if (localReceipt == null)
                            {
                                byte[] responseXML;
                                // The open-shift check downloaded earlier is reused instead of
                                // being fetched again.
                                if (cur.CheckDocType == LANLARELCheckDocumentType.OpenShift && checkInfo != null)
                                {
                                    check = checkInfo;
                                }
                                else
                                {
                                    responseXML = GetCheckXMLFromFSKOByFiscalNum(rroFiscalNum, cur.NumFiscal, cur.DocClass);
                                    check = xmlCheck.ReadXml(responseXML);
                                }
                                check.OrderTaxNum = cur.NumFiscal;
                                check.Sent = true;
                                if (shiftID != null && shiftID != Guid.Empty && shiftID != null)
                                {
                                    check.ShiftId = shiftID.Value;
                                }

                                // Inserting a close-shift check also closes the local shift, and
                                // sets the flag that raises the shift-closed event at the end.
                                if (check.DocType == LANLARELCheckDocumentType.CloseShift)
                                {
                                    fndShiftEnd = true;
                                    Store.SetShiftDateEnd(check.ShiftId, check.OrderDate, check.SubjectKeyID);
                                }

                                if (check.DocSubType == LANLARELCheckDocumentSubType.CheckStorno)
                                {
                                    var parentRcp = rcpEngine.GetReceiptsByFiscalNumber(check.OrderStorNum, rroFiscalNum);
                                    if (parentRcp != null && parentRcp.Status != DocumentStatus.Canceled)
                                    {
                                        parentRcp.Status = DocumentStatus.Canceled;
                                        rcpEngine.UpdateRecord(parentRcp);
                                    }
                                }

                                var dbRcp = rcpEngine.GetRecord(check.DBId);
                                if (dbRcp != null)
                                {
                                    // A stored record with the same id that is an offline storno,
                                    // or an offline error receipt, is moved to a new id so the
                                    // server copy can be inserted under the original id.
                                    if (dbRcp.DocSubType == LANLARELCheckDocumentSubType.CheckStorno &&
                                            check.OrderTaxNum?.Contains(".") == true ||
                                        dbRcp.Status == DocumentStatus.OfflineErrorReceipt)
                                    {
                                        rcpEngine.UpdateReceiptID(dbRcp, Guid.NewGuid());
                                        dbRcp = null;
                                    }
                                }

                                Guid uidTemp = Guid.Empty;
                                // The same id with a different local number means two documents
                                // share a GUID. The incremented GUID is tried instead, and if it
                                // is free the server copy is inserted under it.
                                if (dbRcp != null && dbRcp.Ordernum != check.OrderNum)
                                {
                                    try
                                    {
                                        uidTemp = DataHelper.GetGuidIncrement(check.DBId);
                                        dbRcp = rcpEngine.GetRecord(uidTemp);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.LogException(e);
                                    }
                                }

                                if (dbRcp == null)
                                {
                                    var rcp = Store.MapLANLARELCheckToReceipt(check, true);
                                    if (uidTemp != Guid.Empty)
                                    {
                                        rcp.ID = uidTemp;
                                        Logger.LogInfo($"Дублювання GUID! При завантаженні з ФСКО виявлено два чека з однаковим GUID, та різними локальними номерами. Виконано інкремент GUID для завантаження чеку");
                                    }
                                    // Storno and return receipts need their parent receipt
                                    // locally. DownloadParent fetches it and links
                                    // ParentReceiptID.
                                    if (rcp.DocSubType == LANLARELCheckDocumentSubType.CheckStorno ||
                                        rcp.DocSubType == LANLARELCheckDocumentSubType.CheckReturn)
                                        DownloadParent(rcp, rroFiscalNum, rcpEngine);
                                    // Revoked on the server means cancelled locally; otherwise the
                                    // receipt is fiscalised.
                                    rcp.Status = cur.Revoked ? DocumentStatus.Canceled : DocumentStatus.Fiscalised;
                                    Logger.LogInfo($"Вставка чеку Тип:{rcp.TypeName} ID:{rcp.ID}");
                                    rcp.Source = DocumentSource.LANLAREL;
                                    rcpEngine.InsertRecord(rcp);
                                    retVal = true;
                                }
                                else if (dbRcp.FiscalNumber == null)
                                {
                                    // A record without a fiscal number is completed from the
                                    // server copy. Its XML is dropped unless the number is an
                                    // offline one, containing a dot.
                                    if (string.IsNullOrEmpty(dbRcp.FiscalNumber))
                                        dbRcp.FiscalNumber = check.OrderTaxNum;
                                    if (dbRcp.FiscalNumber == null || !(dbRcp.FiscalNumber.Contains(".")))
                                        dbRcp.XMLBlob = null;
                                    dbRcp.OrderDate = check.OrderDate;
                                    dbRcp.ShiftID = check.ShiftId;
                                    dbRcp.Sent = true;
                                    dbRcp.Status = cur.Revoked ? DocumentStatus.Canceled : DocumentStatus.Fiscalised;
                                    Logger.LogInfo($"Оновлення чеку Тип:{dbRcp.TypeName} ID:{dbRcp.ID}");
                                    rcpEngine.UpdateRecord(dbRcp);
                                    retVal = true;
                                }
                            }
                            else if (localReceipt.DocSubType == LANLARELCheckDocumentSubType.CheckStorno ||
                                localReceipt.DocSubType == LANLARELCheckDocumentSubType.CheckReturn)
                            {
                                // For an existing storno or return only the parent link is
                                // repaired, and the receipt is saved when a parent was downloaded.
                                if (DownloadParent(localReceipt, rroFiscalNum, rcpEngine))
                                    rcpEngine.UpdateRecord(localReceipt);
                            }
                            else
                            {
                                // An existing receipt that is in the wrong shift, or not
                                // fiscalised, is moved to the found shift and marked fiscalised; a
                                // cancelled status is kept.
                                if( findedShift != null &&
                                    (localReceipt.ShiftID != findedShift.ID || localReceipt.Status != DocumentStatus.Fiscalised))
                                {
                                    if (localReceipt.Status != DocumentStatus.Fiscalised)
                                    {
                                        if (localReceipt.FiscalNumber?.Contains(".") == false)
                                            localReceipt.XMLBlob = null;//Не морочим голову з кешем, але тільки не офлайн
                                    }
                                    if(localReceipt.DocType == LANLARELCheckDocumentType.CloseShift)
                                    {
                                        if (findedShift?.DateEnd != localReceipt.OrderDate)
                                        {
                                            Store.SetShiftDateEnd((Guid)localReceipt.ShiftID, localReceipt.OrderDate, localReceipt.SubjectKeyID);
                                        }
                                    }
                                    if (localReceipt.ShiftID != null)
                                        if (localReceipt.ShiftID != findedShift.ID) 
                                    {
                                        // All receipts and reports of the old shift id move along
                                        // with it, and the session's shift id follows if it
                                        // pointed to the old shift.
                                        Store.ChangeReceiptsAndReportShiftID((Guid)localReceipt.ShiftID, findedShift.ID);
                                        if(CurrentRegister.DbShiftId == localReceipt.ShiftID)
                                            CurrentRegister.DbShiftId = findedShift.ID; 
                                    }
                                    if(localReceipt.Status != DocumentStatus.Canceled)
                                    localReceipt.Status = DocumentStatus.Fiscalised;
                                    localReceipt.ShiftID = findedShift.ID;
                                    rcpEngine.UpdateRecord(localReceipt);
                                    continue;
                                }
                                // A correctly placed close-shift check still corrects the shift's
                                // end date when the two differ.
                                if(localReceipt.DocType == LANLARELCheckDocumentType.CloseShift)
                                {
                                    if (findedShift?.DateEnd != localReceipt.OrderDate)
                                    {
                                        Store.SetShiftDateEnd((Guid)localReceipt.ShiftID, localReceipt.OrderDate, localReceipt.SubjectKeyID);
                                        continue;
                                    }
                                }
                                // Revoked on the server turns a fiscalised receipt into a
                                // cancelled one. Otherwise the record is saved only when a new
                                // control number was set.
                                if(cur.Revoked && localReceipt.Status == DocumentStatus.Fiscalised)
                                {
                                    localReceipt.Status = DocumentStatus.Canceled;
                                    rcpEngine.UpdateRecord(localReceipt);
                                }
                                else if(updKontrolSum) rcpEngine.UpdateRecord(localReceipt);
                            }
                            
                        }
                        else if (cur.DocClass == LANLARELDocumentClass.ZRep && !cur.Revoked)
                        {
                            // Revoked Z reports are ignored. A missing report is rebuilt from the
                            // server XML and inserted if no report has its id; an existing one is
                            // moved to the found shift and marked fiscalised.
                            var localReport = reportEngine.GetReportByFiscalNumber(cur.NumFiscal, rroFiscalNum);
                            if (localReport == null)
                            {
                                var responseXML = LANLARELApi.GetCheckXMLFromFSKOByFiscalNum(rroFiscalNum, cur.NumFiscal, cur.DocClass);
                                var zRepXml = new DFSZReport { XML = responseXML };
                                zRepXml.FillFromXml();
                                zRepXml.OrderTaxNum = cur.NumFiscal;

                                if (shiftID != null && shiftID != Guid.Empty && shiftID != null)
                                {
                                    zRepXml.ShiftId = shiftID.Value;
                                }
                                Report zRep = zRepXml.MapToZReport();
                                if (reportEngine.GetReportID(zRep.ID) == null && zRep != null)
                                {
                                    zRep.Status = DocumentStatus.Fiscalised;
                                    Logger.LogInfo($"Вставка Z-звіту ID:{zRep.ID}");
                                    zRep.Source = DocumentSource.LANLAREL;
                                    reportEngine.InsertRecord(zRep);
                                    retVal = true;
                                }
                            }
                            else if(findedShift != null)
                            {
                                if (localReport.ShiftId != findedShift.ID || localReport.Status != DocumentStatus.Fiscalised)
                                {
                                    if (localReport.Status != DocumentStatus.Fiscalised)
                                    {
                                        if (localReport.OrderTaxNum?.Contains(".") == false)
                                            localReport.XML = null;
                                    }
                                    localReport.Status = DocumentStatus.Fiscalised;
                                    localReport.ShiftId = findedShift.ID;
                                    reportEngine.UpdateRecord(localReport);
                                    continue;
                                }
                            }
                        }
                    }

                    // No close-shift document on the server: the local shift's end date is cleared
                    // and the register totals are recalculated for that shift.
                    if (!ZRep) 
                    {
                        if(shiftID != null && shiftID != Guid.Empty)
                        {
                            var sht = shiftEngine.GetRecord((Guid)shiftID);
                            if (sht!=null && sht.DateEnd != null)
                            {
                                sht.DateEnd = null;
                                shiftEngine.UpdateRecord(sht);
                            }
                            var serv = ServiceLocator.Get<ICashRegisterService>();
                            var engine = ServiceLocator.Get<IRroEngine>();
                            serv.ReCalcCashRegister(engine.GetRecord(rroFiscalNum), (Guid)shiftID);
                        }
                        
                    }
                            
                    
                    // Only inserting a new close-shift check sets this flag. The event carries the
                    // register number and the shift id.
                    if (fndShiftEnd)
                    {
                        CurrentRegister.RRO?.RaiseShiftClosed(rroFiscalNum, (Guid)shiftID);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a shift that could not be resolved, is logged and
                // reported as false.
                VELVARIA.Core.Utils.Logger.LogException(ex);
                retVal = false;
            } 
            finally
            {
                locker?.Dispose();
            }
            
            return retVal;
        }

        /// <summary>
        /// Returns false when the linked parent already exists locally. Otherwise the parent is
        /// fetched from the server by its fiscal number, which saves it, and is linked to the
        /// child; true tells the caller to save the child.
        /// </summary>
        private static bool DownloadParent(Receipt localRcp, long rroFiscalNum, IReceiptEngine receiptEngine)
        {
            var parentReceiptID = localRcp.ParentReceiptID;
            var hasParent = false;
            if (parentReceiptID != null)
            {
                hasParent = receiptEngine.GetRecord((Guid)parentReceiptID) != null;
            }
            if (hasParent)
            {
                return false;
            }

            Receipt parentReceipt = GetCheckFromFSKO(rroFiscalNum, 0, localRcp.ParentFiscalNumber, LANLARELDocumentClass.Check) as Receipt;
            if (parentReceipt != null)
            {
                localRcp.ParentReceiptID = parentReceipt.ID;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Queries a register's shifts month by month and merges them; a failed month is logged and
        /// skipped. Returns null in offline mode, and an object whose Shifts is null when nothing
        /// was found.
        /// </summary>
        public static CmdRROShiftsByPeriodResp GetRROShiftsByPeriod(long rroFiscalNum, DateTime dtFrom, DateTime dtTo)
        {
            if (CurrentRegister.OfflineMode)
                return null;
            var lDdtFrom = dtFrom;
            var lDtTo = dtTo;
            CmdRROShiftsByPeriodResp rROShiftsByPeriodResp = new CmdRROShiftsByPeriodResp();
            CmdRROShiftsByPeriodResp info = null;
            // The lambda reads lDdtFrom and lDtTo when it runs, so the loop below sets them before
            // each call.
            Action queryShiftsForPeriod = () =>
                    {
                        try
                        {
                            using (LANLARELWebClient webClient = new LANLARELWebClient())
                            {
                                info = null;
                                webClient.PostCmd<CmdRROShiftsByPeriodReq, CmdRROShiftsByPeriodResp>(new CmdRROShiftsByPeriodReq()
                                {
                                    NumFiscal = rroFiscalNum > 0 ? rroFiscalNum : CurrentRegister.RRO.NumFiscal,
                                    From = lDdtFrom.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK", CultureInfo.InvariantCulture),
                                    To = lDtTo.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK", CultureInfo.InvariantCulture),
                                }, out info);
                            }
                        }
                        catch (Exception ex)
                        {
                            VELVARIA.Core.Utils.Logger.LogException(ex);
                            info = null;
                        }
                    };
            // Splitting keeps each server request within one month. Example: a range that spans
            // two calendar months becomes two queries.
            var periodDs = VELVARIA.Core.Utils.DataHelper.DatePeriodSeparator.SeparatePeriodByMonth(dtFrom, dtTo);
            foreach (var period in periodDs)
            {
                lDdtFrom = period.StartPeriod;
                lDtTo = period.EndPeriod;
                queryShiftsForPeriod();
                // info is reset inside the lambda, so a failed month never reuses the previous
                // month's shifts.
                if (info != null && info.Shifts.Any())
                {
                    if (rROShiftsByPeriodResp.Shifts == null)
                        rROShiftsByPeriodResp.Shifts = new List<CmdShiftInfo>();
                    rROShiftsByPeriodResp.Shifts.AddRange(info?.Shifts);
                }
            }
            return rROShiftsByPeriodResp;
        }

        /// <summary>
        /// Asks for a shift's documents by the open-shift fiscal number, or by the server shift id
        /// when no fiscal number is given. A register number of 0 or less means the current
        /// register. Returns null in offline mode or on error.
        /// </summary>
        public static CmdDocumentsByShiftFiscalNumResp GetDocumentsByShift(long rroFiscalNum, string ShiftFiscalNum = null, string lanlarelShiftID = null)
        {
            if (CurrentRegister.OfflineMode)
                return null;
            try
            {
                using (LANLARELWebClient webClient = new LANLARELWebClient())
                {
                    webClient.PostCmd<CmdDocumentsByShiftFiscalNumReq, CmdDocumentsByShiftFiscalNumResp>(new CmdDocumentsByShiftFiscalNumReq()
                    {
                        NumFiscal = rroFiscalNum > 0 ? rroFiscalNum : CurrentRegister.RRO.NumFiscal,
                        OpenShiftFiscalNum = ShiftFiscalNum,
                        ShiftId = string.IsNullOrEmpty(ShiftFiscalNum) ? lanlarelShiftID : null
                    },out CmdDocumentsByShiftFiscalNumResp info);
                    return info;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Получить чек по ФН чека
        /// </summary>
        /// <param name="rroFiscalNum">Фискальный номер РРО</param>
        /// <param name="fiscalNumCheck">Фискальный номер чека</param>
        /// <returns></returns>
        public static string GetCheckAndDateByFiscalNum(long rroFiscalNum, string fiscalNumCheck, LANLARELDocumentClass documentClass, out DateTime dtZRep)
        {
            dtZRep = default;
            try
            {
                byte[] responseXML = GetCheckXMLFromFSKOByFiscalNum(rroFiscalNum, fiscalNumCheck, documentClass);
                if (responseXML != null)
                {
                    ReadZREPXMLBytes(responseXML, out dtZRep);
                }
                return Encoding.GetEncoding(1251).GetString(responseXML);
            }
            catch { return null; }
        }
        /// <summary>
        /// Создать зміну по прийому
        /// </summary>
        /// <param name="check"></param>
        /// <returns></returns>
        public static Shift CreateShiftByDbCheck(long rroFiscalNum, LANLARELCheck check, DateTime shiftDtOpen, DateTime? shiftDtClose, string OpenSubjectKeyId)
        {
            if (check == null)
            {
                return null;
            }

            var shiftEngine = ServiceLocator.Get<IShiftEngine>();
            var userEngine = ServiceLocator.Get<IUserEngine>();
            Shift lShift = null;

            if (check.DocType == LANLARELCheckDocumentType.OpenShift)
            {
                lShift = shiftEngine.GetRecord(check.DBId);
                if (lShift == null)
                {
                    lShift = new Shift();
                    lShift.ID = check.DBId;
                    lShift.LANLARELNumber = check.OrderTaxNum;
                    lShift.DateBeg = shiftDtOpen;
                    lShift.RROID = rroFiscalNum;
                    lShift.TestMode = check.TestMode;
                    if (!string.IsNullOrEmpty(OpenSubjectKeyId))
                        lShift.UserID = userEngine.GetUserByID(null, OpenSubjectKeyId, 0)?.ID;
                    else
                        lShift.UserID = null;
                    // The check's own key wins over the one from the shift list.
                    lShift.OpenSubjectKeyID = check.SubjectKeyID ?? OpenSubjectKeyId;
                    lShift.FirmName = check.OrgName;
                    lShift.BusinessUnitAddress = check.PointAddr;
                    lShift.BusinessUnitName = check.PointName;
                    lShift.CashierName = check.Cashier;
                    lShift.DateEnd = shiftDtClose;
                    try
                    {
                        shiftEngine.InsertRecord(lShift);
                    }
                    catch
                    {
                        lShift = shiftEngine.GetRecord(check.DBId);
                    }
                }
            }
            return lShift;
        }


        /// <summary>
        /// Получить смену по чеку, для чеков по зміні
        /// </summary>
        /// <param name="check"></param>
        /// <returns></returns>
        public static Shift GetShiftByDateReceipt(long rroFiscalNum, string fiscalNumCheck, DateTime OrderDate, CmdDocumentsByShiftFiscalNumResp shiftDocumentsList = null, string lanlarelShiftID = null)
        {
            Shift shift = null;
            // The open-shift document from a supplied list is taken once and reused for every
            // candidate shift below.
            var openShift = shiftDocumentsList?.Documents?.Where(x => x.CheckDocType == LANLARELCheckDocumentType.OpenShift)?.FirstOrDefault() ?? null;

            var shiftEngine = ServiceLocator.Get<IShiftEngine>();
            var userEngine = ServiceLocator.Get<IUserEngine>();

            try
            {
                shift = shiftEngine.GetShiftByDistinctDate(rroFiscalNum, OrderDate);
                if (shift==null) {
                    CmdRROShiftsByPeriodResp rROShiftsByPeriodResp = null;
                    long diffDays = 0;
                    do
                    {
                        // The window grows by 4 days on each side, up to 32, while
                        // GetRROShiftsByPeriod returns null, which it does only in offline mode.
                        diffDays += 4;

                        var dtFrom = OrderDate.AddDays(-diffDays);
                        var dtTo = OrderDate.AddDays(diffDays);
                        rROShiftsByPeriodResp = GetRROShiftsByPeriod(rroFiscalNum, dtFrom, dtTo);

                    } while (rROShiftsByPeriodResp == null && diffDays < 30);
                    if (rROShiftsByPeriodResp != null)
                    {
                        int ex = 0;
                        do
                        {
                            foreach (var cur in rROShiftsByPeriodResp.Shifts)
                            {
                                // A time that fails to parse stays at DateTime.MinValue. A shift
                                // that is still open has Closed null and is matched without an
                                // end.
                                DateTime.TryParse(cur.Opened, out var dtOpen);
                                DateTime.TryParse(cur.Closed, out var dtClose);

                                // Відкидаємо частки секунди
                                dtOpen = dtOpen.AddTicks(-dtOpen.Ticks % TimeSpan.TicksPerSecond);
                                dtClose = dtClose.AddTicks(-dtClose.Ticks % TimeSpan.TicksPerSecond);
                                // The document time is truncated the same way. Example: an open at
                                // 10:15:30.200 and a document at 10:15:30.900 both become
                                // 10:15:30, so the open test passes.
                                OrderDate = OrderDate.AddTicks(-OrderDate.Ticks % TimeSpan.TicksPerSecond);
                                if ( (!string.IsNullOrEmpty(lanlarelShiftID) && cur.ShiftId == lanlarelShiftID)|| 
                                    (dtOpen.Ticks <= OrderDate.Ticks && (cur.Closed == null || dtClose >= OrderDate))
                                )
                                {
                                    // The open-shift document comes from the supplied list, or
                                    // else from the server's list for this candidate shift. Once
                                    // found, it is reused for later candidates.
                                    if (openShift == null)
                                    {
                                        var currSHImDoc = (shiftDocumentsList != null ? shiftDocumentsList : GetDocumentsByShift(rroFiscalNum, null, cur.ShiftId))?.Documents?.Where(x => x.CheckDocType == LANLARELCheckDocumentType.OpenShift)?.FirstOrDefault();
                                        openShift = currSHImDoc;
                                    }
                                    if (openShift != null)
                                    {
                                        var responseXML = GetCheckXMLFromFSKOByFiscalNum(rroFiscalNum, openShift.NumFiscal, openShift.DocClass);
                                        if (openShift.DocClass == LANLARELDocumentClass.Check)
                                        {
                                            LANLARELCheck xmlCheck = new LANLARELCheck();
                                            LANLARELCheck check = xmlCheck.ReadXml(responseXML);
                                            if (check != null)
                                            {
                                                check.OrderTaxNum = openShift.NumFiscal;
                                                shift = CreateShiftByDbCheck(rroFiscalNum, check, dtOpen, cur.Closed == null ? null : dtClose, cur.OpenSubjectKeyId);
                                                break;
                                            }
                                            else
                                            {
                                                // A check that cannot be parsed ends this pass while
                                                // ex is at most 5. Beyond that it throws, and the
                                                // catch below stores the message in LastError.
                                                if (ex <= 5)
                                                {
                                                    break;
                                                }
                                                LastError = $"Критична помилка. Під час отримання зміни по чеку, не вдалося отримати зміну. Відсутній звязок з ФСКО.";
                                                throw new Exception(LastError);
                                            }
                                        }
                                    }
                                }
                            }
                            // No shift yet, so the document time moves forward by one second and
                            // the list is searched again, up to 500 times. Example: a document at
                            // 10:00:00 with the shift opened at 10:00:03 matches on the fourth
                            // pass.
                            if (shift == null)
                            {
                                VELVARIA.Core.Utils.Logger.LogInfo("Під час отримання зміни по чеку, не вдалося отримати зміну. Збільшуємо дату в діапазону на одну секунду і повторюемо знову.");
                                OrderDate = OrderDate.AddSeconds(1);
                                ex++;
                            }

                        } while (shift == null && ex < 500);
                    }
                }
                if (shift == null)
                {
                    LastError = $"Критична помилка. Під час отримання зміни по чеку, не вдалося отримати зміну.";
                    VELVARIA.Core.Utils.Logger.LogError("Критична помилка. Під час отримання зміни по чеку, не вдалося отримати зміну. Навіть з зазором в 500 секунд!");
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                VELVARIA.Core.Utils.Logger.LogException(ex);
            }
            return shift;
        }

        /// <summary>
        /// Получить квитанцию фискальный чек из ФСКО по ФН
        /// </summary>
        /// <param name="rroID">Фискальный номер РРО</param>
        /// <param name="localNum">Локальный порядковый номер чека</param>
        /// <param name="fiscalNumCheck">Фискальный номер чека</param>
        /// <param name="documentClass">Тип квитанции</param>
        /// <param name="noSave">Не зберігати в БД. Необхідно при різних перевірках.</param>
        public static object GetCheckFromFSKO(long rroID, long localNum, string fiscalNumCheck, LANLARELDocumentClass documentClass, bool noSave = false, bool setOriginXML = false, object childDocType = null)
        {
            if (!LANLARELApi.PingLANLARELSrw())
            {
                return null;
            }
            
            try
            {
                // A local number is used only when no fiscal number was given. If the server finds
                // no document of this class, nothing is downloaded.
                if (string.IsNullOrEmpty(fiscalNumCheck) && localNum != 0)
                {
                    fiscalNumCheck = GetFiscalNumberByLocalNumberFromLANLAREL(rroID, localNum, documentClass);
                }

                byte[] responseXML = null;
                if (!string.IsNullOrEmpty(fiscalNumCheck))
                {
                    responseXML = GetCheckXMLFromFSKOByFiscalNum(rroID, fiscalNumCheck, documentClass);
                }

                if (documentClass == LANLARELDocumentClass.Check && responseXML != null && responseXML.Any())
                {
                    LANLARELCheck xmlCheck = new LANLARELCheck();
                    LANLARELCheck check = xmlCheck.ReadXml(responseXML);

                    // The fiscal number and the sent flag come from the request, not from the XML.
                    check.OrderTaxNum = fiscalNumCheck;
                    check.Sent = true;
                    var findShift = GetShiftByDateReceipt(rroID, check.OrderTaxNum, check.OrderDate);
                    if(findShift != null) check.ShiftId = findShift.ID;

                    IReceiptEngine receiptEngine = VELVARIA.Core.Infrastructure.ServiceLocator.Get<IReceiptEngine>();
                    var repRcp = receiptEngine.GetRecord(check.DBId);
                    if (repRcp == null)
                    {
                        var rcp = Store.MapLANLARELCheckToReceipt(check, true);
                        // Parents are fetched recursively with the child's subtype, so the parent
                        // of a storno is saved as cancelled.
                        if (rcp.ParentFiscalNumber != null)
                        {
                            var parent = GetCheckFromFSKO(rroID, localNum, rcp.ParentFiscalNumber, documentClass, noSave, setOriginXML, rcp.DocSubType) as Receipt;
                            rcp.ParentReceiptID = parent.ID;
                        }

                        if (childDocType != null && (LANLARELCheckDocumentSubType)childDocType == LANLARELCheckDocumentSubType.CheckStorno)
                        {
                            rcp.Status = DocumentStatus.Canceled;
                        }
                        else
                        {
                            rcp.Status = DocumentStatus.Fiscalised;
                        }
                        rcp.Source = DocumentSource.LANLAREL;
                        if (!noSave) { 
                            Logger.LogInfo($"Вставка чеку Тип:{rcp.TypeName} ID:{rcp.ID}");
                            receiptEngine.InsertRecord(rcp);
                        }
                        repRcp = rcp;
                    }
                    else if (repRcp.FiscalNumber == null)
                    {
                        repRcp.FiscalNumber = check.OrderTaxNum;
                        repRcp.XMLBlob = null;
                        repRcp.OrderDate = check.OrderDate;
                        repRcp.Sent = true;
                        repRcp.Status = DocumentStatus.Fiscalised;
                        if (!noSave)
                        {
                            Logger.LogInfo($"Оновлення чеку Тип:{repRcp.TypeName} ID:{repRcp.ID}");
                            receiptEngine.UpdateRecord(repRcp);
                        }
                    }

                    // Replaces the XML on the returned object only, after any save has happened.
                    if (setOriginXML)
                        repRcp.XMLBlob = responseXML;


                    // Missing additional info is filled from the receipt's shift, register and
                    // business unit.
                    if (repRcp != null && repRcp.AdditionalInfo == null)
                    {
                        IBusinessUnitEngine fc = VELVARIA.Core.Infrastructure.ServiceLocator.Get<IBusinessUnitEngine>();
                        IShiftEngine sc = VELVARIA.Core.Infrastructure.ServiceLocator.Get<IShiftEngine>();
                        IRroEngine rc = VELVARIA.Core.Infrastructure.ServiceLocator.Get<IRroEngine>();

                        Shift shif = sc.GetRecord(repRcp.ShiftID ?? Guid.Empty);
                        if (shif != null)
                        {
                            Rro rro = rc.GetRecord(shif.RROID);
                            if (rro != null)
                            {
                                VELVARIA.Core.Models.BusinessUnit point = fc.GetRecord(rro.BusinessUnitID);
                                repRcp.AdditionalInfo = receiptEngine.GetAdditionalInfo(point.FirmID, rro.ID, shif.ID);
                            }
                        }
                    }

                    return repRcp;
                }

                // Z reports follow the same path: the shift is found by date, and the report is
                // inserted only when no report has its id.
                if (documentClass == LANLARELDocumentClass.ZRep)
                {
                    IReportEngine reportEngine = VELVARIA.Core.Infrastructure.ServiceLocator.Get<IReportEngine>();

                    DFSZReport zRepXml = new DFSZReport();
                    zRepXml.XML = responseXML;
                    zRepXml.FillFromXml();
                    zRepXml.OrderTaxNum = fiscalNumCheck;

                    var findShift = GetShiftByDateReceipt(rroID, zRepXml.OrderTaxNum, zRepXml.OrderDate);
                    if (findShift != null) zRepXml.ShiftId = findShift.ID;

                    var zRep = reportEngine.GetReportID(zRepXml.DBId);
                    if (zRep == null)
                    {
                        Report zR = zRepXml.MapToZReport();
                        if (zR != null)
                        {
                            zR.Status = DocumentStatus.Fiscalised;
                            if (!noSave)
                            {
                                Logger.LogInfo($"Вставка Z-звіту ID:{zR.ID}");
                                zR.Source = DocumentSource.LANLAREL;
                                reportEngine.InsertRecord(zR);
                            }
                            zRep = zR;
                        }
                    }
                    if (setOriginXML)
                        zRep.XML = responseXML;
                    return zRep;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            return null;
        }

        /// <summary>
        /// Получить или сформировать XML чека
        /// </summary>
        /// <param name="rcp">Чек</param>
        /// <param name="saveXML">Сохранить XML в БД</param>
        /// <param name="noSignXML">Не подписывать XML</param>
        /// <returns>XML чека</returns>
        public static byte[] GetOrMakeCheckXML(Receipt rcp, bool saveXML, bool noSignXML = false)
        {
            if (rcp == null)
            {
                return null;
            }

            IReceiptEngine receiptEngine = ServiceLocator.Get<IReceiptEngine>();
            LANLARELCheck lanlarelCheck = Store.MapReceiptToLANLARELCheck(rcp, true);
           
            if (lanlarelCheck.OFLSID == null &&  lanlarelCheck.OrderTaxNum != null && lanlarelCheck.OrderTaxNum.Contains("."))
            {
                string ofln = lanlarelCheck.OrderTaxNum;
                // Example: OrderTaxNum 123.5.456 gives OFLSID 123.
                if (long.TryParse(ofln.Substring(0, ofln.IndexOf(".")), out var v))
                {
                    lanlarelCheck.OFLSID = v;
                }
            }
            if (lanlarelCheck.OFLSID != null)
            {
                lanlarelCheck.Offline = true;
                var PrevCheckXml = Store.GetPrevCheckXMLForRestoreOffXML(rcp, lanlarelCheck.CashRegisterNum);
                lanlarelCheck.PrevDocHash = GetHash(PrevCheckXml);
            }

            byte[] checkData = lanlarelCheck.WriteByteArray();
            

            byte[] signedCheckData = (noSignXML ? checkData : LANLARELApi.SignData(checkData));
            // rcp is changed only when there is XML to store, so a failed signature leaves the
            // record as it was.
            if (signedCheckData != null)
            {
                rcp.XMLBlob = signedCheckData;
                if (saveXML)
                {
                    receiptEngine.UpdateRecord(rcp);
                }
            }
            return rcp.XMLBlob;
        }

        /// <summary>
        /// Получить квитанцию из ФСКО по фискальному номеру чека
        /// </summary>
        /// <param name="rroFiscalNum">Фискальный номер РРО</param>
        /// <param name="fiscalNumCheck">Фискальный номер чека</param>
        /// <returns></returns>
        public static byte[] GetCheckXMLFromFSKOByFiscalNum(long rroFiscalNum, string fiscalNumCheck, LANLARELDocumentClass documentClass)
        {
            try
            {
                using (LANLARELWebClient webClient = new LANLARELWebClient())
                {
                    byte[] responseXML;
                    webClient.PostCmd<CmdCheckByFiscalNumReq>(
                        new CmdCheckByFiscalNumReq(documentClass)
                        {
                            RegistrarNumFiscal = rroFiscalNum,
                            NumFiscal = fiscalNumCheck,
                            Original = true
                        }, false, out responseXML);
                    return responseXML;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Получить информацию о последней смене
        /// </summary>
        /// <returns>Параметры РРО или null, если ошибка</returns>
        public static CmdLastShiftTotalsResp GetLastShiftTotals()
        {
            try
            {
                using (LANLARELWebClient webClient = new LANLARELWebClient())
                {
                    CmdLastShiftTotalsResp info;
                    webClient.PostCmd<CmdLastShiftTotalsReq, CmdLastShiftTotalsResp>(
                        new CmdLastShiftTotalsReq { NumFiscal = CurrentRegister.RRO.NumFiscal }, out info);
                    if (info != null)
                    {
                        if (info.ShiftState == ShiftState.Closed)
                            return null;

                        info.ResetValues();
                        return info;
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        // Код по формированию контрольной суммы при работе в офлайн
        public static string MakeOfflineNum<T>(T doc)
        {
            DateTime orderDate = default;
            long orderNum = 0;
            string totalSum = null;
            string prevDocHash = null;
            long localOfflineNum = 0;
            var status = CurrentRegister.RROState;
            TransactionsRegistrarItem rro = CurrentRegister.RRO;

            if (doc is LANLARELCheck check)
            {
                orderDate = check.OrderDate;
                orderNum = check.OrderNum;
                prevDocHash = check.PrevDocHash;

                if ((check.OrderTaxNum?.Length ?? 0) > 0)
                {
                    localOfflineNum = ParseLocalOfflineNum(check.OrderTaxNum);
                }
                // Service documents and storno sales carry no total in the CRC. Other checks use
                // the total with two decimals, so 150.5 enters as 150.50. Reports always enter
                // with a null total.
                if (check.DocType == LANLARELCheckDocumentType.OfflineBegin || check.DocType == LANLARELCheckDocumentType.OfflineEnd ||
                     check.DocType == LANLARELCheckDocumentType.OpenShift || check.DocType == LANLARELCheckDocumentType.CloseShift ||
                     (check.DocType == LANLARELCheckDocumentType.SaleGoods && check.DocSubType == LANLARELCheckDocumentSubType.CheckStorno))
                {
                    totalSum = null;
                }
                else
                {
                    totalSum = check.TotalSum.ToString("#0.00", CultureInfo.InvariantCulture);
                }
            }
            else if (doc is Report repDoc)
            {
                orderDate = repDoc.OrderDate;
                orderNum = repDoc.OrderNum;
                prevDocHash = repDoc.PrevDocHash;

                if ((repDoc.OrderTaxNum?.Length ?? 0) > 0)
                {
                    localOfflineNum = ParseLocalOfflineNum(repDoc.OrderTaxNum);
                }
            }
            else
            {
                // Only LANLARELCheck and Report can be numbered offline; any other type gets null.
                return null;
            }
            // Date and time enter as separate ddMMyyyy and HHmmss strings, so fractions of a
            // second do not affect the CRC.
            int frcCrc32 = Crc32.CalculateControlNumber(status.OfflineSeed.ToString(), orderDate.ToString("ddMMyyyy"),
                orderDate.ToString("HHmmss"), orderNum, rro.NumFiscal, rro.NumLocal, totalSum, prevDocHash);

            // A document already numbered in this session keeps its counter, so numbering the same
            // document again gives the same middle part.
            return $"{status.OfflineSessionId}.{(localOfflineNum > 0 ? localOfflineNum : GetNextOfflineCheckNum())}.{frcCrc32}";
        }

        /// <summary>
        /// Создание квитанции для отправки в ФСКО для построения команды 'НачалоОфлайн'
        /// </summary>
        /// <param name="type">Тип квитанции</param>
        /// <param name="orderDate">Дата квитанции (у НачалоОфлайн она должна быть равна дате квитанции открытия смены</param>
        /// <param name="orderNum">Локальный номер квитанции</param>
        /// <returns>Квитанция</returns>
        public static LANLARELCheck MakeOfflineSessionCkeck(LANLARELCheckDocumentType type, DateTime orderDate, Guid shiftId, long? orderNum = null)
        {
            LANLARELCheck ret = null;
            try
            {
                // Starts the offline counter at 1 when no session has begun, so MakeOfflineNum
                // gets a non-zero counter.
                if (CurrentRegister.RROState.OfflineNextLocalNum == 0)
                        SetNextOfflineCheckNum(1);

                TaxObjectItem lTaxItem = CurrentRegister.TaxItem;
                if (lTaxItem == null)
                {
                    lTaxItem = CreateTaxObject();
                }

                ret = new LANLARELCheck(LANLARELDocumentClass.Check, type, LANLARELCheckDocumentSubType.CheckGoods, lTaxItem, CurrentRegister.RRO)
                {
                    Uid = Guid.NewGuid(),
                    OrderDate = orderDate,
                };
                if (orderNum != null)
                    ret.OrderNum = (long)orderNum;
                else
                    ret.OrderNum = GetNextCheckNum();

                ret.PrevDocHash = GetHash(Store.GetCheckXML(ret.OrderNum - 1, ret.CashRegisterNum));

                ret.OrderTaxNum = MakeOfflineNum<LANLARELCheck>(ret);
                ret.OFLSID = CurrentRegister.RROState.OfflineSessionId;
                ret.ShiftId = shiftId;
                ret.Offline = true;
                ret.Source = LANLARELApi.GetDocumentSource();
            }
            catch (Exception ex)
            {
                VELVARIA.Core.Utils.Logger.LogException(ex);
            }
            return ret;
        }

        /// <summary>
        /// Rebuilds a tax object from the local register, business unit and firm records. It is
        /// used when no server tax object is selected.
        /// </summary>
        private static TaxObjectItem CreateTaxObject()
        {
            TransactionsRegistrarItem rro = CurrentRegister.RRO;
            IBusinessUnitEngine businessUnitEngine = ServiceLocator.Get<IBusinessUnitEngine>();
            IRroEngine rroEngine = ServiceLocator.Get<IRroEngine>();
            IFirmEngine firmEngine = ServiceLocator.Get<IFirmEngine>();

            Rro fiRro = rroEngine.GetRecord(rro.NumFiscal);
            BusinessUnit fiBusinessUnit = businessUnitEngine.GetBusinessUnit(fiRro.BusinessUnitID);
            Firm fiFirm = firmEngine.GetRecord(fiBusinessUnit.FirmID);

            return new TaxObjectItem(fiBusinessUnit, fiFirm);
        }

        /// <summary>
        /// Posts an offline package. A reply of "OK" means accepted with no details; any other text
        /// is parsed as a JSON package response, whose session id and seed replace the current
        /// ones. No reply leaves Sent false.
        /// </summary>
        public static LANLARELTicket SendChunk(LANLARELPackage pack)
        {
            LANLARELTicket ticket = new LANLARELTicket();

            byte[] responseBytes;
            using (LANLARELWebClient webClient = new LANLARELWebClient())
            {
                webClient.PostPck(pack, out responseBytes);
            }

            if (responseBytes != null)
            {
                string responseString = Encoding.UTF8.GetString(responseBytes);
                if (responseString != "OK")
                    ticket.PackResp = JsonConvert.DeserializeObject<LANLARELPackageResp>(responseString);
                ticket.Sent = true;
            }
            if (ticket?.PackResp != null)
            {
                CurrentRegister.RROState.OfflineSessionId = ticket.PackResp.OfflineSessionId;
                CurrentRegister.RROState.OfflineSeed = ticket.PackResp.OfflineSeed;
            }

            return ticket;
        }

        /// <summary>
        /// Get real offline number from offline fisc num
        /// </summary>
        /// <param name="offlineFiscalNum"></param>
        /// <returns></returns>
        public static long ParseLocalOfflineNum(string offlineFiscalNum)
        {
            if (string.IsNullOrWhiteSpace(offlineFiscalNum)) return 0;

            var tokens = offlineFiscalNum.Split(new[] { '.' });
            if (tokens.Length == 3 && long.TryParse(tokens[1], out long v))
            {
                return v;
            }
            return 0;
        }

        /// <summary>
        /// SHA-256 of the data as 64 lowercase hex characters. Null or empty data gives null, which
        /// callers store as a missing previous hash.
        /// </summary>
        public static string GetHash(byte[] data)
        {
            string prevDocHash = null;

            if (data != null && data.Length > 0)
            {
                using (var sha256 = SHA256.Create())
                {
                    prevDocHash = ByteArrayHexToHexString(sha256.ComputeHash(data));
                }
            }
            return prevDocHash;
        }
        /// <summary>
        /// Швидкий переклад з ByteArray в HEXString
        /// </summary>
        /// <param name="data">Масив даних для перекладу</param>
        /// <returns></returns>
        private static string ByteArrayHexToHexString(this byte[] data)
        {
            char[] hexChars = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };
            int j = 0, hi = 0;
            int i_max = data == null ? 0 : data.Length;
            char[] bh = new char[i_max * 2];
            while (j < i_max)
            {
                byte b = data[j++];
                bh[hi++] = hexChars[(b / 16)];
                bh[hi++] = hexChars[(b % 16)];
            }
            return new string(bh, 0, bh.Length);
        }

        /// <summary>
        /// Для офлайн режима генерим контрольную сумму функцией SHA256.
        /// </summary>
        /// <param name="localNumber">Локальный номер документа</param>
        /// <param name="rroID">ID ПРРО</param>
        /// <returns></returns>
        public static string GetOfflControlNumber(long localNumber, long rroID)
        {
            string rezCrl = string.Empty;
            try
            {
                var rep = ServiceLocator.Get<IReceiptEngine>().GetReceiptsByLocalNumber((localNumber - 1), rroID, true);
                if (rep != null && rep.XMLBlob == null && rep.DocType != LANLARELCheckDocumentType.OfflineBegin)
                {
                    rep.XMLBlob = GetOrMakeCheckXML(rep, false, true);
                }
                rezCrl = GetHash(rep?.XMLBlob);
            }
            catch (Exception ex)
            {
                VELVARIA.Core.Utils.Logger.LogException(ex);
            }
            if(rezCrl == "0" )
                rezCrl = string.Empty;
            return rezCrl;
        }
    }
}
