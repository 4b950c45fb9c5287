/*
 * Checks at most once a day for a newer program version. Run starts a background task that
 * downloads a version string over HTTPS and compares it with the running assembly's product
 * version. If the server's version is newer and the user agrees, it opens the download page.
 * lastCheckDate and lastVersion are static state kept between calls, and CompareVersion fills
 * versionInfo before the prompt reads it. Errors inside the task are logged, not thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using VELVARIA.LANLAREL;

namespace VELVARIA.Core.Utils
{
    public static class UpdateNotificationManager
    {
        private const int Timeout = 10000;
        private static FileVersionInfo versionInfo = null;
        /// <summary>
        /// Four groups are captured from a dotted version, so "1.2.3.4" gives 1, 2, 3 and 4.
        /// </summary>
        private static readonly Regex VersionParser = new Regex(@"(\d+)\.(\d+)\.(\d+)\.(\d+)", RegexOptions.Compiled | RegexOptions.Singleline);

        private static DateTime lastCheckDate = DateTime.MinValue;
        private static string lastVersion = string.Empty;
        private static string UpdateServerPath = "https://updates.example/downloads/info.txt";

        /// <summary>
        /// Returns null instead of a task when called again within a day of the last check, so
        /// callers must handle null. The date is set before the task starts, so a failed check also
        /// waits a day.
        /// </summary>
        public static Task Run()
        {
            if (lastCheckDate.AddDays(1) >= DateTime.Now)
            {
                return null;
            }

            lastCheckDate = DateTime.Now;
            return Task.Factory.StartNew(
                () =>
                    {
                        try
                        {
                            lastVersion = GetVersion();
                            // The order of the && terms matters: CompareVersion sets versionInfo,
                            // which the prompt text reads next.
                            if (!string.IsNullOrEmpty(lastVersion) 
                                && CompareVersion(lastVersion)
                                && LANLARELApi.QueryBoxCallback("Доступна нова версія ПРРО: " + lastVersion + "\n" +
                                                           "Поточна версія ПРРО: " + versionInfo.ProductVersion + ".\n\n" +
                                                           "Перед встановленням закрийте програму.\nВсі дані будуть збережені.\n\nЗавантажити нову версію?", 64))
                            {
                                // Failures to open the page are shown to the user, except that a
                                // Win32Exception is shown only for one specific error code and
                                // otherwise ignored.
                                try
                                {
                                    Process.Start("https://updates.example/software");
                                }
                                catch (System.ComponentModel.Win32Exception exW)
                                {
                                    if (exW.ErrorCode == -2147467259)
                                    {
                                        LANLARELApi.MessageBoxCallback(exW.Message, 64);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LANLARELApi.MessageBoxCallback(ex.Message, 64);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            Logger.LogError($"Помилка перевірки оновлення: {ex.Message} ");
                        }
                    });
        }

        /// <summary>
        /// Returns the whole response body untrimmed; network and HTTP errors propagate to the
        /// handler in Run.
        /// </summary>
        private static string GetVersion()
        {
            string result = string.Empty;
            if (string.IsNullOrEmpty(UpdateServerPath))
            {
                return result;
            }

            // The validation callback is set on this request only, so other requests keep the
            // default validation.
            var webRequest = (HttpWebRequest)WebRequest.Create(UpdateServerPath);
            webRequest.ServerCertificateValidationCallback = ValidateRemoteCertificate;
            webRequest.Method = "GET";
            webRequest.Timeout = Timeout;
            using (var stream = webRequest.GetResponse().GetResponseStream())
            using (var streamReader = new StreamReader(stream))
            {
                result = streamReader.ReadToEnd();
            }

            return result;
        }

        /// <summary>
        /// Accepts the certificate only when there are no policy errors and the request address
        /// contains the configured update path; a sender that is not an HttpWebRequest yields null
        /// and is rejected.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
        {
            var checkResult = (sender as HttpWebRequest)?.Address?.ToString()?.Contains(UpdateServerPath);
            return policyErrors == SslPolicyErrors.None && checkResult.HasValue && checkResult.Value;
        }

        /// <summary>
        /// Reads the running assembly's product version and reports whether the server version is
        /// strictly greater.
        /// </summary>
        private static bool CompareVersion(string serverVersion)
        {
            versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly()?.Location);
            return CompareVersions(serverVersion, versionInfo.ProductVersion) > 0;
        }

        private static int CompareVersions(string version1, string version2)
        {
            if (string.IsNullOrWhiteSpace(version1)) throw new ArgumentNullException(nameof(version1));
            if (string.IsNullOrWhiteSpace(version2)) throw new ArgumentNullException(nameof(version2));

            var v1 = VersionParser.Matches(version1);
            if (v1.Count != 1 || v1[0].Groups.Count != 5) throw new ArgumentException("version1: " + version1);
            var v2 = VersionParser.Matches(version2);
            if (v2.Count != 1 || v2[0].Groups.Count != 5) throw new ArgumentException("version2: " + version2);
            
            for (var i = 1; i < v1[0].Groups.Count; i++) {
                var num1 = Convert.ToInt32(v1[0].Groups[i].Value);
                var num2 = Convert.ToInt32(v2[0].Groups[i].Value);
                if (num1 < num2) {
                    return -1;
                }
                if (num1 > num2) {
                    return 1;
                }
            }
            return 0;
        }
    }
}
