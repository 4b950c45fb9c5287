/*
 * Routes all logging through one IVELVARIALogger created on first use. Every property and method
 * forwards to Instance, so touching any of them creates the VELVARIALogger. InitStart sets the
 * directory, level, immediate writing and prefix and then starts the logger, but it does nothing
 * once the logger reports it has started. LogMsg holds the format templates with numbered
 * placeholders for log lines.
 */
using VELVARIA.Core.Infrastructure;
using System;
using System.Diagnostics;

namespace VELVARIA.Core.Utils
{
    /// <summary>
    /// Static front for one lazily created VELVARIALogger shared by the whole process.
    /// </summary>
    public static class Logger
    {
        #region fields section

        /// <summary>
        /// Guards only the first creation of _Instance.
        /// </summary>
        static private readonly Object _Lock = new Object();
        #endregion

        #region properties

        private static IVELVARIALogger _Instance;

        public static IVELVARIALogger Instance
        {
            get
            {
                // The outer check skips the lock once the logger exists. The inner check stops two
                // threads that both saw null from creating two loggers.
                if (_Instance == null)
                {
                    lock (_Lock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new VELVARIALogger(); 
                        }
                    }
                }
                return _Instance;
            }
        }

        public static LogLevel LogLevel {
            get
            {
                return Instance.LogLevel;
            }
            set {
                Instance.LogLevel = value;
            }
        }

        public static string LogDir
        {
            get
            {
                return Instance.LogDir;
            }
            set
            {
                Instance.LogDir = value;
            }
        }

        public static string LogPrefix
        {
            get
            {
                return Instance.LogPrefix;
            }
            set
            {
                Instance.LogPrefix = value;
            }
        }

        public static bool WriteImmediatly
        {
            get
            {
                return Instance.WriteImmediatly;
            }
            set
            {
                Instance.WriteImmediatly = value;
            }
        }

        #endregion 
        #region methods

        public static void Write(LogLevel level, string msg, params object[] args)
        {
            // args pass through unchanged to the instance, which formats msg with them.
            Instance.Write(level, msg, args);
        }

        public static void LogEnter(string method)
        {
            Instance.LogEnter(method);
        }

        public static void LogLeave(string method)
        {
            Instance.LogLeave(method);
        }

        public static T LogLeave<T>(string method, T ret)
        {
            return Instance.LogLeave(method, ret);
        }

        public static void LogException(Exception e)
        {
            // Frame 1 is the method that called LogException, so its name is logged without the
            // caller having to pass it.
            StackFrame sf = new StackTrace().GetFrame(1);
            Instance.LogException(sf.GetMethod().Name, e);
        }

        public static void LogException(string method, Exception e) {
            Instance.LogException(method, e);
        }

        public static void LogException(string method, Exception e, string comment)
        {
            Instance.LogException(method, e, comment);
        }

        public static void LogError(string method, string s) {
            Instance.LogError(method, s);
        }

        public static void LogError(string s)
        {
            Instance.LogError(s);
        }

        /// <summary>
        /// A failure to reach an outside server (timestamp, OCSP); written as an error.
        /// </summary>
        public static void LogAccessError(string method, string s)
        {
            Instance.LogError(method, s);
        }

        public static void LogWarning(string method, string s) {
            Instance.LogWarning(method, s);
        }

        public static void LogDebug(string s)
        {
        }

        public static void LogDebug(string method, string s) {
        }

        public static void LogInfo(string method, string s) {
            Instance.LogInfo(method, s);
        }

        public static void LogInfo(string s) {
            // Uses the same caller lookup as the single-argument LogException, so the log line is
            // tagged with the name of the calling method.
            StackFrame sf = new StackTrace().GetFrame(1);
            Instance.LogInfo(sf.GetMethod().Name, s);
        }

        public static void LogTrace(string method, string s) {
            Instance.LogTrace(method, s);
        }

        public static void LogTrace(string method, string s, params object[] args) {
            Instance.LogTrace(method, s, args);
        }

        public static void Flush() {
            Instance.Flush();
        }

        public static bool IsStarted() {
            return Instance.IsStarted();
        }

        public static void InitStart(string strLogDir)
        {
            // After the logger has started, later calls change nothing, so a different directory
            // passed later is ignored.
            if (!Instance.IsStarted())
            {
                // A null or empty argument falls back to a LOG folder under Cfg.App.DataPath.
                Instance.LogDir = string.IsNullOrEmpty(strLogDir) ? System.IO.Path.Combine(Cfg.App.DataPath, "LOG") : strLogDir;
                Instance.LogLevel = LogLevel.DEBUG;
                Instance.WriteImmediatly = true;
                Instance.LogPrefix = "VELVARIA_";
                Instance.Start();
                // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so the banner names
                // the process bitness.
                Instance.Write(LogLevel.INFO, "VELVARIA starting (" + (IntPtr.Size == 4 ? "x86" : "x64") + ")");
            }
        }
        /// <summary>
        /// Start and Stop forward directly and skip both the defaults and the started check in
        /// InitStart.
        /// </summary>
        public static void Start()
        {
            Instance.Start();
        }
        public static void Stop()
        {
            Instance.Stop();
        }
        
        #endregion 
    }
    /// <summary>
    /// Format templates for log lines. MethodLeave and ExceptionWtihComment take two arguments; the
    /// others take one.
    /// </summary>
    internal class LogMsg
    {
        internal static string Exception => "Exception {0}";

        internal static string ExceptionWtihComment => "Comment: {0} Exception: {1}";

        internal static string MethodEnter => ">> {0}";

        internal static string MethodLeave => "MethodLeave\t<< {0} : {1}";

        internal static string MethodLeaveVoid => "<< {0}";

        internal static string MethodTrace => "{0}";

        internal static string String => "{0}";

        internal static string WebException => "{0}";
    }

}
