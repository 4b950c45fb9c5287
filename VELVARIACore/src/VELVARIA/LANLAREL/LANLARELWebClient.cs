/*
 * Sends signed, gzip-compressed requests to a fiscal server over HTTP and turns each failure into
 * an exception, an empty result or a switch of the current register into offline mode. Each Post
 * method follows the same path: build or take the payload, sign it with LANLARELApi.SignData
 * (server state requests excepted), gzip it, UploadData it to a configured endpoint with a
 * randomseed query, then decode or unsign the reply. The constructor picks a proxy from stored
 * parameters through GetProxy, and GetWebRequest applies Timeout, response decompression and the
 * certificate callback to every request. Failure handling reads and sets shared state on
 * LANLARELApi.CurrentRegister, mainly its OfflineMode flag, and turns server error bodies into
 * ServerDataError through ProcessServerErrorCode.
 */
using Newtonsoft.Json;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Utils;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace VELVARIA.LANLAREL
{
    /// <summary>
    /// Обмен с сервером через HTTP
    /// </summary>
    public class LANLARELWebClient : WebClient
    {
        const string OFFLINE_MSG = "Перейти в режим офлайн?";
        /// <summary>
        /// Message text of the exception thrown when a failed exchange must not, or cannot, move
        /// the register into offline mode; callers see it as Exception.Message.
        /// </summary>
        const string OFFLINE_DLG_TITLE = "Відсутній зв'язок з фіскальним сервером";
        const string OFFLINE_RETCHECK_MSG = "Документ на повернення може реєструватися тільки в режимі онлайн";
        /// <summary>
        /// Default heading passed to LogResponseError when there is no more specific server or
        /// offline message.
        /// </summary>
        const string ResponseError = "Помилка відповіді з ДПС";

        /// <summary>
        /// Static, so shared by every instance; GetProxy overwrites them, the last call winning:
        /// ProxyType whenever the "ProxyType" parameter exists, Address and Port only for manual
        /// proxy type 2.
        /// </summary>
        private static int ProxyType = 0;
        private static string Address = "";
        private static int Port = 0;

        /// <summary>
        /// Request timeout in milliseconds (10000 = 10 s), applied in GetWebRequest; setting it to
        /// 0 keeps the HttpWebRequest default instead.
        /// </summary>
        public int Timeout = 10000;

        /// <summary>
        /// Multiline makes ^ and $ match at each line, so the error-code line may sit anywhere in a
        /// response body; p1 captures only the digits, e.g. a line "Код помилки: 12 ..." gives p1 =
        /// "12" for ProcessServerErrorCode.
        /// </summary>
        static readonly Regex Parser = new Regex(@"^Код помилки: (?<p1>\d+).*$", RegexOptions.Compiled | RegexOptions.Multiline);

        public LANLARELWebClient()
        {
            // Both ServicePointManager settings are process-wide, so each new client resets them
            // for every connection in the process and limits new connections to TLS 1.2.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Disposed += new EventHandler(OnDisposed);

            // Runs once per instance; when GetProxy returns null the WebClient keeps its default
            // Proxy.
            CheckAndSetProxySettings();
        }

        private void OnDisposed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Accepts a certificate when there are no policy errors, or when the only error flag is
        /// RemoteCertificateChainErrors and the chain has exactly one status entry that is
        /// NotTimeValid, i.e. a certificate outside its validity period with an otherwise good
        /// chain. Flags are compared for equality, so ChainErrors combined with NameMismatch is
        /// rejected, and statuses [NotTimeValid, UntrustedRoot] fail the count check; every
        /// rejection is logged.
        /// </summary>
        protected static bool ValidateRemoteCertificate(object sender, X509Certificate cert,
            X509Chain chain, SslPolicyErrors error)
        {
            if (error == SslPolicyErrors.None)
                return true;
            //Исключаем проверку сертификата устаревшего сервера
            if (error == SslPolicyErrors.RemoteCertificateChainErrors
                && chain != null && chain.ChainStatus != null
                && chain.ChainStatus.Any(x => x.Status == X509ChainStatusFlags.NotTimeValid)
                && chain.ChainStatus.Count() == 1)
            {
                return true;
            }
            Logger.LogError(string.Format("Сертификат не пройшов перевірку X509Certificate [{0}] Policy Error: '{1}'",
                cert.Subject, error.ToString()));
            return false;
        }

        /// <summary>
        /// Builds the proxy from parameter section 0: "ProxyType" 1 gives the system default proxy,
        /// 2 builds a WebProxy from "ProxyAddress"/"ProxyPort", and any other or unparsable value
        /// returns null. Example: type "2", address " host ", port "3128" gives WebProxy("host",
        /// 3128); with port missing or unparsable the single-argument constructor is used; an empty
        /// address returns null.
        /// </summary>
        public static IWebProxy GetProxy()
        {
            IWebProxy proxy = null;

            ICrtParams crtParams = ServiceLocator.Get<ICrtParams>();

            int ptype = 0;
            string address = "";
            int port = 0;

            // When "ProxyType" is absent the static ProxyType is left unchanged; when it does not
            // parse, TryParse leaves ptype at 0 and 0 is stored.
            if (crtParams.GetCrtParam(0, "ProxyType", out string ptypeStr))
            {
                if (int.TryParse(ptypeStr, out ptype))
                {
                    //Системні настройки проксі
                    if (ptype == 1)
                    {
                        var newProxy = WebRequest.DefaultWebProxy;
                        // DefaultWebProxy is the process-wide default object, so this assignment
                        // changes the credentials it uses everywhere, not just for this client.
                        newProxy.Credentials = CredentialCache.DefaultCredentials;
                        proxy = newProxy;
                    }
                    //Ручні настройки
                    else if (ptype == 2)
                    {
                        if (crtParams.GetCrtParam(0, "ProxyAddress", out string proxyAddress))
                            address = proxyAddress.Trim();
                        if (crtParams.GetCrtParam(0, "ProxyPort", out string proxyPort))
                            int.TryParse(proxyPort, out port);

                        if (address.Length > 0)
                        {
                            WebProxy newProxy = port == 0 ? new WebProxy(address) : new WebProxy(address, port);
                            if (newProxy != null)
                            {
                                proxy = newProxy;
                            }
                        }

                        // Stored even when the address is empty and no proxy was built.
                        Address = address;
                        Port = port;
                    }
                }
                ProxyType = ptype;
            }
            
            return proxy;
        }

        private void CheckAndSetProxySettings()
        {
            IWebProxy proxy = GetProxy();
            if (proxy != null)
                Proxy = proxy;
        }

        /// <summary>
        /// Logs three entries in order: the heading (ResponseError, an offline message or the
        /// server body), the request text and the exception. The request text is the unsigned JSON
        /// in PostCmd, the Windows-1251 decoded signed bytes in PostXml and the literal "PACKAGE"
        /// in PostPck.
        /// </summary>
        private void LogResponseError(string request, Exception ex, string error = ResponseError)
        {
            Logger.LogInfo(error);
            Logger.LogInfo("Тіло запита: " + request);
            Logger.LogException(ex);
        }

        /// <summary>
        /// HTTP команда обмена с сервером
        /// </summary>
        /// <param name="sendData">Отправка данных</param>
        /// <param name="rcvData">Структура с которой выполняется обмен</param>
        public void PostCmd<TS, TR>(TS sendData, out TR rcvData)
        {
            // Shortcut that always passes signMT = true to SignData.
            PostCmd(sendData, true, out rcvData);
        }

        /// <summary>
        /// Returns the error response body decoded as UTF-8; an empty string when the exception
        /// carries no response, and null when reading the stream throws, so callers must accept
        /// both.
        /// </summary>
        public string GetWebExceptionMsg(WebException we)
        {
            string msg = string.Empty;

            if (we.Response != null)
            {
                try
                {
                    using (Stream stream = we.Response.GetResponseStream())
                    {
                        using (TextReader reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            msg = reader.ReadToEnd();
                        }
                    }
                }
                catch
                {
                    msg = null;
                }
            }

            return msg;
        }

        /// <summary>
        /// HTTP команда обмена с сервером
        /// </summary>
        /// <param name="sendData">Отправка данных</param>
        /// <param name="signMT">Подписывать файл или нет</param>
        /// <param name="rcvData">Структура с которой выполняется обмен</param>
        public void PostCmd<TS, TR>(TS sendData, bool signMT, out TR rcvData)
        {
            // An out parameter must be assigned before the early returns below.
            rcvData = default(TR);
            string postData = JsonConvert.SerializeObject(sendData);

            byte[] sendDataBytes = Encoding.UTF8.GetBytes(postData);
            byte[] signData = null;

            // Only the server state request goes out unsigned; if SignData returns null nothing is
            // sent and the caller gets default(TR).
            if (!(sendData is CmdServerStateReq))
            {
                signData = LANLARELApi.SignData(sendDataBytes, signMT);
                if (signData == null)
                    return;

                sendDataBytes = signData;
            }

            using (MemoryStream mstream = new MemoryStream())
            {
                // The inner using must close before ToArray so the gzip stream flushes its final
                // block and trailer into mstream; reading earlier gives a truncated archive.
                using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(mstream, System.IO.Compression.CompressionMode.Compress))
                {
                    gzipStream.Write(sendDataBytes, 0, sendDataBytes.Length);
                }
                sendDataBytes = mstream.ToArray();
            }


            // Tells the server the body is gzip-compressed binary (the signed bytes), not plain
            // JSON.
            Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
            Headers[HttpRequestHeader.ContentEncoding] = "gzip";

            try
            {
                // Ticks make the query string differ on every call, so a cache keyed on the URL
                // cannot answer a repeated request; the reply bytes reuse signData.
                signData = UploadData(Cfg.App.ApiCmd + string.Format("?randomseed={0}", DateTime.Now.Ticks), sendDataBytes);
            }
            catch (WebException we) when (IsCatchWebExceptionProtocolError(we))
            {
                HttpStatusCode? httpStatus = (we.Response as HttpWebResponse)?.StatusCode;

                if (httpStatus != null)
                {
                    if (httpStatus.Value == HttpStatusCode.NoContent || httpStatus.Value == HttpStatusCode.NotFound)
                    {
                        LogResponseError(postData, we, ResponseError);
                        rcvData = default(TR);
                        return;
                    }
                }

                // A body with an error-code line becomes a ServerDataError; any other non-blank
                // body becomes the message of a new WebException that wraps the original; a blank
                // or unreadable body rethrows the original after logging.
                if (we.Response != null)
                {
                    string webMsg = GetWebExceptionMsg(we);
                    if (!string.IsNullOrWhiteSpace(webMsg))
                    {
                        try
                        {
                            ProcessServerErrorCode(webMsg);
                        }
                        catch (ServerDataError sde)
                        {
                            LogResponseError(postData, sde, ResponseError);
                            throw sde;
                        }

                        LogResponseError(postData, we, webMsg);
                        throw new WebException(webMsg, we);
                    }
                }
                LogResponseError(postData, we, ResponseError);
                throw;
            }
            catch (Exception ex)
            {
                signData = null;

                if (ex is WebException web && web.Status == WebExceptionStatus.ProtocolError)
                {
                    // For 401 and 404 the body is checked for server markers before any offline
                    // decision, so an unknown or unauthorized register is reported directly and
                    // never triggers offline mode.
                    if ((web?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized||
                        (web?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                    {
                        string webMsg = GetWebExceptionMsg(web);
                        if (webMsg.Contains("TransactionsRegistrarAbsent"))
                        {
                            // With a known fiscal number, e.g. 123, LastError becomes
                            // ConstStrings.RRONotRegister(123) and is thrown; with 0 the text
                            // check below runs instead.
                            long fnum = LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0;
                            if (fnum != 0)
                            {
                                LANLARELApi.LastError = ConstStrings.RRONotRegister(fnum);
                                throw new Exception(LANLARELApi.LastError);
                            }
                        }

                        if (webMsg.Contains("OperatorAccessToTransactionsRegistrarNotGranted") ||
                            webMsg.Contains("TransactionsRegistrarAbsent"))
                        {
                            // Uses the second line of the body as the message: a body
                            // "header\r\ndetail\r\n" splits on '\n' into "header\r", "detail\r",
                            // "", and the thrown text is "detail".
                            string[] lines = webMsg.Split('\n');
                            if (lines.Length >= 2)
                                throw new Exception(lines[1].Replace("\r", ""));
                        }
                    }
                }

                // Already offline: the failure is only logged, signData stays null and the method
                // ends with default(TR).
                if (LANLARELApi.CurrentRegister.OfflineMode)
                {
                    LogResponseError(postData, ex, ResponseError);
                }
                else
                {
                    // Picks the outcome in order: CmdObjectsReq always throws; the listed
                    // read-only requests return default(TR) quietly without touching the offline
                    // flag; no register or RRO throws; offline not supported throws, with the
                    // detailed text only when Store.IsRROInfoOfflSessionPresent returns nonzero;
                    // no offline session id throws. An empty msg after these checks means a switch
                    // to offline may be tried.
                    string msg = string.Empty;
                    if (sendData is CmdObjectsReq)
                        msg = OFFLINE_DLG_TITLE;
                    else if (sendData is CmdServerStateReq ||
                        sendData is CmdCashRegisterStateReq ||
                        sendData is CmdDocumentsByShiftFiscalNumReq ||
                        sendData is CmdCheckByFiscalNumReq ||
                        sendData is CmdLastShiftTotalsReq ||
                        sendData is CmdRROShiftsByPeriodReq ||
                        sendData is CmdDocumentInfoByLocalNumReq)
                    {
                        rcvData = default(TR);
                        return;
                    }
                    else if (LANLARELApi.CurrentRegister == null ||
                            LANLARELApi.CurrentRegister.RRO == null)
                    {
                        msg = OFFLINE_DLG_TITLE;
                    }
                    else if (!LANLARELApi.CurrentRegister.RROState.OfflineSupported)
                    {

                        if (Store.IsRROInfoOfflSessionPresent(LANLARELApi.CurrentRegister.RRO.NumFiscal) == 0)
                            msg = OFFLINE_DLG_TITLE;
                        else
                            msg = $"Відсутній зв'язок з фіскальним сервером.\nПРРО№{ LANLARELApi.CurrentRegister.RRO.NumLocal } з ФН: { LANLARELApi.CurrentRegister.RRO.NumFiscal } не працює в режимі «Офлайн».\nПерехід в режим «Офлайн» неможливий.";
                    }
                    else if (!LANLARELApi.CurrentRegister.RROState.OfflineSessionId.HasValue)
                    {
                        msg = OFFLINE_DLG_TITLE;
                    }

                    if (!string.IsNullOrEmpty(msg))
                    {
                        LogResponseError(postData, ex, msg);
                        throw new Exception(msg, ex);
                    }

                    // Only when IsSetOfflineMode returns true is the register flagged offline and
                    // the offline timer started; the caller then gets default(TR) instead of an
                    // exception, and later calls take the logging-only branch above.
                    if (LANLARELApi.IsSetOfflineMode())
                    {
                        LANLARELApi.CurrentRegister.OfflineMode = true;
                        LANLARELApi.RunOfflineTimer();
                        rcvData = default(TR);
                        return;
                    }
                    else
                    {
                        msg = OFFLINE_DLG_TITLE;
                        LogResponseError(postData, ex, msg);
                        throw new Exception(msg, ex);
                    }
                }
            }

            // signData here holds the server reply, or null when a catch block let the method fall
            // through.
            if (signData != null)
            {
                postData = Encoding.UTF8.GetString(signData);

                try
                {
                    // Throws when Json.NET cannot turn the text into TR; the full reply text is
                    // logged with the expected type name before rethrowing.
                    rcvData = JsonConvert.DeserializeObject<TR>(postData);
                }
                catch (Exception ex)
                {
                    string msg = "Не вдалося обробити відповідь від сервера ФСКО. Тип відповіді не відповідає очікуваному!";
                    Logger.LogError(msg + $" Очікувалося отримати структуру { typeof(TR).Name }. Текст відповіді сервера: {postData}");
                    throw new Exception(msg, ex);
                }
            }
            else
                rcvData = default(TR);
        }

        /// <summary>
        /// HTTP команда обмена с сервером
        /// </summary>
        /// <param name="sendData">Отправка данных</param>
        /// <param name="rcvData">Структура с которой выполняется обмен</param>
        public void PostCmd<TS>(TS sendData, bool signMT, out byte[] rcvData)
        {
            rcvData = null;
            string postData = JsonConvert.SerializeObject(sendData);

            byte[] sendDataBytes = Encoding.UTF8.GetBytes(postData);
            byte[] signData = null;

            bool isState = sendData is CmdServerStateReq;

            //Запрос состояния сервера не подписывается
            if (!isState)
            {
                signData = LANLARELApi.SignData(sendDataBytes, signMT);
                if (signData == null)
                    return;
                sendDataBytes = signData;
            }

            using (MemoryStream mstream = new MemoryStream())
            {
                using (GZipStream gzipStream = new GZipStream(mstream, CompressionMode.Compress))
                {
                    gzipStream.Write(sendDataBytes, 0, sendDataBytes.Length);
                }
                sendDataBytes = mstream.ToArray();
            }

            Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
            Headers[HttpRequestHeader.ContentEncoding] = "gzip";

            try
            {
                signData = UploadData(Cfg.App.ApiCmd + string.Format("?randomseed={0}", DateTime.Now.Ticks), sendDataBytes);
            }
            catch (WebException we) when (IsCatchWebExceptionProtocolError(we))
            {
                HttpStatusCode? httpStatus = (we.Response as HttpWebResponse)?.StatusCode;

                if (httpStatus != null)
                {
                    if (httpStatus.Value == HttpStatusCode.NoContent || httpStatus.Value == HttpStatusCode.NotFound)
                    {
                        rcvData = null;
                        LogResponseError(postData, we, ResponseError);
                        return;
                    }
                }

                // Reads the body inline like GetWebExceptionMsg, except that no response means
                // this block is skipped rather than yielding an empty string.
                if (we.Response != null)
                {
                    string webMsg;
                    try
                    {
                        using (Stream stream = we.Response.GetResponseStream())
                        {
                            using (TextReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                webMsg = reader.ReadToEnd();
                            }
                        }
                    }
                    catch
                    {
                        webMsg = null;
                    }

                    if (!string.IsNullOrWhiteSpace(webMsg))
                    {
                        try
                        {
                            ProcessServerErrorCode(webMsg);
                        }
                        catch (ServerDataError sde)
                        {
                            LogResponseError(postData, sde, ResponseError);
                            throw sde;
                        }

                        LogResponseError(postData, we, webMsg);
                        throw new WebException(webMsg, we);
                    }
                }
                throw;
            }
            catch (Exception ex)
            {
                signData = null;

                // Every branch inside this block either returns or throws, so only an
                // already-offline register reaches the code after the catch, with signData null.
                if (!LANLARELApi.CurrentRegister.OfflineMode)
                {
                    string msg = string.Empty;

                    if (sendData is CmdObjectsReq)
                        msg = OFFLINE_DLG_TITLE;
                    else if (sendData is CmdServerStateReq ||
                        sendData is CmdCashRegisterStateReq ||
                        sendData is CmdDocumentsByShiftFiscalNumReq ||
                        sendData is CmdCheckByFiscalNumReq ||
                        sendData is CmdLastShiftTotalsReq ||
                        sendData is CmdRROShiftsByPeriodReq ||
                        sendData is CmdDocumentInfoByLocalNumReq)
                    {
                        rcvData = null;
                        return;
                    }
                    else if (!LANLARELApi.CurrentRegister.RROState.OfflineSupported)
                    {
                        if (Store.IsRROInfoOfflSessionPresent(LANLARELApi.CurrentRegister.RRO.NumFiscal) == 0)
                            msg = OFFLINE_DLG_TITLE;
                        else
                            msg = $"Відсутній зв'язок з фіскальним сервером.\nПРРО№{ LANLARELApi.CurrentRegister.RRO.NumLocal } з ФН: { LANLARELApi.CurrentRegister.RRO.NumFiscal } не працює в режимі «Офлайн».\nПерехід в режим «Офлайн» неможливий.";
                    }
                    else if (!LANLARELApi.CurrentRegister.RROState.OfflineSessionId.HasValue)
                    {
                        msg = OFFLINE_DLG_TITLE;
                    }

                    if (!string.IsNullOrEmpty(msg))
                    {
                        LogResponseError(postData, ex, msg);
                        throw new Exception(msg, ex);
                    }

                    if (LANLARELApi.IsSetOfflineMode())
                    {
                        LANLARELApi.CurrentRegister.OfflineMode = true;
                        LANLARELApi.RunOfflineTimer();
                        rcvData = null;
                        return;
                    }
                    else
                    {
                        msg = OFFLINE_DLG_TITLE;
                        LogResponseError(postData, ex, msg);
                        throw new Exception(msg, ex);
                    }
                }
            }

            if (signData != null)
            {
                // Keeps the raw reply when UnSignData returns null, so callers cannot tell from
                // rcvData alone whether it was unsigned.
                byte[] unsignedData = LANLARELApi.UnSignData(signData);
                if (unsignedData != null)
                    signData = unsignedData;
                rcvData = signData;
            }
            else
                rcvData = null;
        }

        /// <summary>
        /// True only for ProtocolError whose status is none of 500, 501, 502, 503, 504, 505, 401,
        /// 403, 404 and 407; those ten go to the general catch instead, where 5xx can lead to
        /// offline mode and 401/404 to register checks. Example: 400 gives true, 504 gives false.
        /// The cast assumes Response is an HttpWebResponse.
        /// </summary>
        private bool IsCatchWebExceptionProtocolError(WebException we)
        {
            return we.Status == WebExceptionStatus.ProtocolError &&
                ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.InternalServerError &&
                ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.NotImplemented &&
                ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.BadGateway &&
                ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.ServiceUnavailable &&
                ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.GatewayTimeout &&
                ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.HttpVersionNotSupported &&
                ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.Unauthorized &&
                ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.Forbidden &&
                ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.NotFound &&
                ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.ProxyAuthenticationRequired;
        }

        /// <summary>
        /// Restamps the document with the current local time: CHECKHEAD/ORDERDATE under the root
        /// element gets ddMMyyyy and CHECKHEAD/ORDERTIME gets 24-hour HHmmss (21:05:07 gives
        /// "210507"). If either node is absent, SelectSingleNode returns null and the assignment
        /// throws NullReferenceException; invalid XML throws from LoadXml.
        /// </summary>
        private byte[] changeDateTime(string xml)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(xml);
            System.Xml.XmlElement doc_el = xmlDoc.DocumentElement;

            System.Xml.XmlNode orderDate = doc_el.SelectSingleNode("CHECKHEAD/ORDERDATE");
            System.Xml.XmlNode orderTime = doc_el.SelectSingleNode("CHECKHEAD/ORDERTIME");
            DateTime now = DateTime.Now;
            orderDate.InnerText = now.ToString("ddMMyyyy");
            orderTime.InnerText = now.ToString("HHmmss");

            using (MemoryStream ms = new MemoryStream())
            {
                // XmlDocument.Save chooses the output encoding, so the returned bytes need not
                // match the Windows-1251 text decoded by the caller.
                xmlDoc.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decodes the payload as Windows-1251, restamps its date and time, logs it, signs it with
        /// signMT = true, gzips it and posts it to Cfg.App.ApiDoc, returning the UnSignData result.
        /// No offline handling: any WebException is logged (body if present, else the exception)
        /// and rethrown.
        /// </summary>
        public byte[] PostAnyXML(byte[] xml)
        {
            string s = Encoding.GetEncoding(1251).GetString(xml);
            xml = changeDateTime(s);
            Logger.LogInfo(Encoding.GetEncoding(1251).GetString(xml));
            byte[] rcvData = null;

            byte[] signData = LANLARELApi.SignData(xml, true);

            Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
            Headers[HttpRequestHeader.ContentEncoding] = "gzip";

            byte[] gzippedData = GZipData(signData);
            try
            {
                rcvData = UploadData(Cfg.App.ApiDoc + string.Format("?randomseed={0}", DateTime.Now.Ticks), gzippedData);
                rcvData = LANLARELApi.UnSignData(rcvData);
            }
            catch (WebException we)
            {
                if (we.Response != null)
                {
                    using (Stream stream = we.Response.GetResponseStream())
                    {
                        using (TextReader reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            Logger.LogError(reader.ReadToEnd());
                        }
                    }
                }
                else
                    Logger.LogException(we);
                throw;
            }

            return rcvData;
        }

        /// <summary>
        /// Posts a signed XML document to Cfg.App.ApiDoc. Both outputs are null when the register
        /// is already offline or signing fails; otherwise signData returns the signed bytes, and a
        /// LANLARELCheck doc also keeps them in its XML property before the upload, so they are
        /// stored even when the send then fails. rcvData is the UnSignData result, or null after a
        /// 404, a switch to offline or a silently swallowed failure.
        /// </summary>
        public void PostXml<T>(T doc, byte[] sendData, out byte[] rcvData, out byte[] signData)
        {
            rcvData = null;
            signData = null;

            if (LANLARELApi.CurrentRegister.OfflineMode)
                return;

            LANLARELCheck fiscalCheck = doc as LANLARELCheck;

            signData = LANLARELApi.SignData(sendData, true);
            if (signData == null)
                return;

            sendData = signData;

            if (fiscalCheck != null)
                fiscalCheck.XML = sendData;

            Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
            Headers[HttpRequestHeader.ContentEncoding] = "gzip";

            // Keeps the signed, uncompressed bytes so error logs can show them as text after
            // sendData is replaced by the gzip archive.
            byte[] oldData = sendData;

            sendData = GZipData(sendData);

            try
            {
                rcvData = UploadData(Cfg.App.ApiDoc + string.Format("?randomseed={0}", DateTime.Now.Ticks), sendData);
                // The assignment replaces the raw reply, so rcvData is null whenever UnSignData
                // returns null.
                rcvData = LANLARELApi.UnSignData(rcvData);                
            }
            catch (WebException we) when (IsCatchWebExceptionProtocolError(we))
            {
                string postData = string.Empty;
                if (oldData != null)
                    postData = Encoding.GetEncoding(1251).GetString(oldData);

                HttpStatusCode? httpStatus = (we.Response as HttpWebResponse)?.StatusCode;

                if (httpStatus != null)
                {
                    if (httpStatus.Value == HttpStatusCode.NoContent || httpStatus.Value == HttpStatusCode.NotFound)
                    {
                        LogResponseError(postData, we, ResponseError);
                        rcvData = null;
                        return;
                    }
                }
                
                if (we.Response != null)
                {
                    string webMsg;
                    try
                    {
                        using (Stream stream = we.Response.GetResponseStream())
                        {
                            using (TextReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                webMsg = reader.ReadToEnd();
                            }
                        }
                    }
                    catch
                    {
                        webMsg = null;
                    }

                    if (!string.IsNullOrWhiteSpace(webMsg))
                    {
                        try
                        {
                            ProcessServerErrorCode(webMsg);
                        }
                        catch (ServerDataError sde)
                        {
                            LogResponseError(postData, sde, ResponseError);
                            throw sde;
                        }

                        LogResponseError(postData, we, webMsg);
                        throw new WebException(webMsg, we);
                    }
                }
                throw;
            }
            catch (Exception ex)
            {
                // A 404 whose body names TransactionsRegistrarAbsent is reported as an
                // unregistered register, when its fiscal number is known, before any offline
                // decision; a 404 without that marker continues into the offline checks.
                if (ex is WebException web && !LANLARELApi.CurrentRegister.OfflineMode && web.Status == WebExceptionStatus.ProtocolError)
                {
                    if ((web?.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound &&
                            GetWebExceptionMsg(web).Contains("TransactionsRegistrarAbsent"))
                    {
                        long fnum = LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0;
                        if (fnum != 0)
                        {
                            LANLARELApi.LastError = ConstStrings.RRONotRegister(fnum);
                            throw new Exception(LANLARELApi.LastError);
                        }
                    }
                }

                string postData = string.Empty;
                if (oldData != null)
                    postData = Encoding.GetEncoding(1251).GetString(oldData);

                // Unlike PostCmd there is no per-request-type list: any failure either throws
                // OFFLINE_DLG_TITLE or switches to offline, and when the register is already
                // offline the failure is swallowed without logging.
                if (!LANLARELApi.CurrentRegister.OfflineMode)
                {
                    string msg = string.Empty;
                    if (!LANLARELApi.CurrentRegister.RROState.OfflineSupported)
                        msg = OFFLINE_DLG_TITLE;
                    else if (!LANLARELApi.CurrentRegister.RROState.OfflineSessionId.HasValue)
                    {
                        msg = OFFLINE_DLG_TITLE;
                    }

                    if (!string.IsNullOrEmpty(msg))
                    {
                        LogResponseError(postData, ex, msg);
                        throw new Exception(msg, ex);
                    }

                    if (LANLARELApi.IsSetOfflineMode())
                    {
                        LANLARELApi.CurrentRegister.OfflineMode = true;
                        LANLARELApi.RunOfflineTimer();
                        rcvData = null;
                        return;
                    }
                    else
                    {
                        msg = OFFLINE_DLG_TITLE;                        
                        LogResponseError(postData, ex, msg);
                        throw new Exception(msg, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Compresses a whole buffer into a new gzip array; the inner using must end before ToArray
        /// for the trailer to be written, and null data throws.
        /// </summary>
        private byte[] GZipData(byte[] data)
        {
            byte[] tmp;
            using (MemoryStream mstream = new MemoryStream())
            {
                using (GZipStream gzipStream = new GZipStream(mstream, CompressionMode.Compress))
                {
                    gzipStream.Write(data, 0, data.Length);
                }
                tmp = mstream.ToArray();
            }
            return tmp;
        }


        /// <summary>
        /// Signs pack.Data with signMT = true, gzips it and posts it to Cfg.App.ApiPck; the reply
        /// is returned as received, without UnSignData. Logs use the literal "PACKAGE" instead of
        /// the request body.
        /// </summary>
        public void PostPck(LANLARELPackage pack, out byte[] rcvData)
        {
            rcvData = null;
            byte[] sendDataBytes = pack.Data;

            byte[] signedData = LANLARELApi.SignData(sendDataBytes, true);
            if (signedData == null)
                return;

            sendDataBytes = signedData;

            using (MemoryStream mstream = new MemoryStream())
            {
                using (GZipStream gzipStream = new GZipStream(mstream, CompressionMode.Compress))
                {
                    gzipStream.Write(sendDataBytes, 0, sendDataBytes.Length);
                }
                sendDataBytes = mstream.ToArray();
            }

            Headers[HttpRequestHeader.ContentType] = "application/octet-stream";
            Headers[HttpRequestHeader.ContentEncoding] = "gzip";

            try
            {
                signedData = UploadData(Cfg.App.ApiPck + string.Format("?randomseed={0}", DateTime.Now.Ticks), sendDataBytes);
            }
            catch (WebException we) when (we.Status == WebExceptionStatus.ProtocolError)
            {
                HttpStatusCode? httpStatus = (we.Response as HttpWebResponse)?.StatusCode;

                if (httpStatus != null)
                {
                    if (httpStatus.Value == HttpStatusCode.NoContent || httpStatus.Value == HttpStatusCode.NotFound)
                    {
                        rcvData = null;
                        LogResponseError("PACKAGE", we, ResponseError);
                        return;
                    }
                }

                if (we.Response != null)
                {
                    string webMsg;
                    try
                    {
                        using (Stream stream = we.Response.GetResponseStream())
                        {
                            using (TextReader reader = new StreamReader(stream, Encoding.UTF8))
                            {
                                webMsg = reader.ReadToEnd();
                            }
                        }
                    }
                    catch
                    {
                        webMsg = null;
                    }

                    if (!string.IsNullOrWhiteSpace(webMsg))
                    {
                        try
                        {
                            ProcessServerErrorCode(webMsg);
                        }
                        catch (ServerDataError sde)
                        {
                            LogResponseError("PACKAGE", sde, ResponseError);
                            throw sde;
                        }

                        LogResponseError("PACKAGE", we, webMsg);                        
                        throw new WebException(webMsg, we);
                    }
                }
                throw;
            }
            catch (Exception ex)
            {
                // Offline is tried only when the register supports it and has an offline session
                // id; otherwise OFFLINE_DLG_TITLE is thrown.
                if (!LANLARELApi.CurrentRegister.OfflineMode)
                {
                    string msg = string.Empty;
                    if (!LANLARELApi.CurrentRegister.RROState.OfflineSupported)
                        msg = OFFLINE_DLG_TITLE;
                    else if (!LANLARELApi.CurrentRegister.RROState.OfflineSessionId.HasValue)
                    {
                        msg = OFFLINE_DLG_TITLE;
                    }

                    if (!string.IsNullOrEmpty(msg))
                    {
                        LogResponseError("PACKAGE", ex, msg);
                        throw new Exception(msg, ex);
                    }

                    if (LANLARELApi.IsSetOfflineMode())
                    {
                        LANLARELApi.CurrentRegister.OfflineMode = true;
                        LANLARELApi.RunOfflineTimer();
                        rcvData = null;
                        return;
                    }
                    else
                    {
                        msg = OFFLINE_DLG_TITLE;
                        LogResponseError("PACKAGE", ex, msg);
                        throw new Exception(msg, ex);
                    }
                }
                // Reached only when the register was already offline, so the caller receives null.
                signedData = null;
            }

            rcvData = signedData;
        }

        /// <summary>
        /// Set timeout
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest request = base.GetWebRequest(address) as HttpWebRequest;
            // A Timeout of 0 keeps the timeout HttpWebRequest already had.
            request.Timeout = Timeout != 0 ? Timeout : request.Timeout;
            // Replies compressed with gzip or deflate are decompressed before UploadData returns
            // them, so the Post methods receive plain signed bytes or JSON.
            request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            // Set per request, so only this client's requests use ValidateRemoteCertificate, not
            // the process-wide callback.
            request.ServerCertificateValidationCallback = ValidateRemoteCertificate;
            return request;
        }

        /// <summary>
        /// Returns normally when no line matches Parser, which lets the caller wrap the body in a
        /// WebException; a match always ends in a ServerDataError.
        /// </summary>
        private static void ProcessServerErrorCode(string msg)
        {
            Match m = Parser.Match(msg.Trim());

            if (!m.Success)
                return;

            // Any digit string is cast to the enum, known or not; a code too large for int makes
            // int.Parse throw OverflowException, which the callers' catch of ServerDataError does
            // not intercept.
            ServerErrorCode msgCode = (ServerErrorCode)int.Parse(m.Groups["p1"].Value);
            if (msgCode == ServerErrorCode.OperatorAccessToTransactionsRegistrarNotGranted)
            {
                // This code gets a fixed access-denied text; every other code carries the whole
                // server body as its message.
                throw new ServerDataError(msgCode, "Відсутній доступ до РРО для користувача");
            }

            throw new ServerDataError(msgCode, msg);
        }
    }
}
