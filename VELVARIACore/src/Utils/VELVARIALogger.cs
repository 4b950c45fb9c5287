/*
 * Queues formatted log lines from any thread and writes them to a per-day file on a background
 * worker thread. Write filters by level, stamps each line, adds it to _Messages under a lock and
 * signals _LogEvent. WorkerProc wakes, opens or rolls the file through CheckWriter, and drains the
 * queue in order. Start must run before any line reaches disk, and Stop lets the worker drain and
 * then ends it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.IO;
using VELVARIA.Core.Infrastructure;

namespace VELVARIA.Core.Utils
{
    public class VELVARIALogger : IVELVARIALogger
    {
        public VELVARIALogger()
        {
            _LogPrefix = string.Empty;
            _CurLogFileDate = DateTime.MinValue;
            _Writer = null;

            // The queue shared between writers and the worker; every access to it locks on the
            // list itself.
            _Messages = new List<string>();
            // Auto-reset, so each Set wakes the worker once. Several Writes between wakeups are
            // handled by a single drain loop.
            _LogEvent = new EventWaitHandle(false, EventResetMode.AutoReset);

            _Stop = true;
            _Worker = new Thread(new ParameterizedThreadStart(WorkerProc));
            _Worker.IsBackground = true;
        }
        /// <summary>
        /// Runs the optional TerminateAppAction and queues a closing line. It then writes the line
        /// at the head of the queue directly, flushes and closes the file, and swallows any
        /// exception.
        /// </summary>
        ~VELVARIALogger()
        {
            CheckWriter();
            try
            {
                if (_Writer != null)
                {
                    if (TerminateAppAction != null)
                        TerminateAppAction();
                    Write(LogLevel.INFO, "VELVARIA closing (" + (IntPtr.Size == 4 ? "x86" : "x64") + ")");
                    _Writer.WriteLine(_Messages[0]);
                    _Writer.Flush();
                    _Writer.Close();
                    _Writer = null;
                }
            }
            catch { }
        }

        public LogLevel LogLevel { get => _LogLevel; set => _LogLevel = value; }
        public static Action TerminateAppAction { get; set; }
        public string LogDir { get => _LogDir; set => _LogDir = value; }
        public string LogPrefix { get => _LogPrefix; set => _LogPrefix = value; }
        public bool WriteImmediatly { get => _WriteImmediatly; set => _WriteImmediatly = value; }

        private readonly List<string> _Messages;
        private readonly Thread _Worker;
        private DateTime _CurLogFileDate;
        private string _LogDir;
        private EventWaitHandle _LogEvent;
        private LogLevel _LogLevel;
        private string _LogPrefix;
        private StreamWriter _Writer;
        private bool _Stop;
        private bool _WriteImmediatly;
        public void Write(LogLevel level, string msg, params object[] args)
        {
            // A message is dropped when its level compares above the configured LogLevel or when
            // logging is OFF.
            if (LogLevel < level || LogLevel == LogLevel.OFF)
                return;

            StringBuilder str = new StringBuilder();
            // Each line starts with the date and the time to milliseconds, then the managed thread
            // id as eight hex digits (thread 10 gives 0000000A), then the level name padded to
            // eight characters.
            str.Append(DateTime.Now.ToString("dd\\.MM\\.yy HH\\:mm\\:ss\\.fff "));
            str.Append(Thread.CurrentThread.ManagedThreadId.ToString("X8"));
            str.Append(" ");
            str.Append(level.ToString().PadRight(8, ' '));
            if (!string.IsNullOrEmpty(msg))
            {
                // Without args, msg is appended as is, so braces in it are not treated as format
                // items.
                if (args != null && args.Length > 0)
                    str.Append(string.Format(msg, args));
                else
                    str.Append(msg);
            }
            lock (_Messages)
            {
                _Messages.Add(str.ToString());
                _LogEvent?.Set();
            }
        }
        public void LogEnter(string method)
        {
            Write(LogLevel.TRACE, LogMsg.MethodEnter, method);
        }
        public void LogLeave(string method)
        {
            Write(LogLevel.TRACE, LogMsg.MethodLeaveVoid, method);
        }
        /// <summary>
        /// Logs the return value and passes it through, so a caller can write return LogLeave(name,
        /// value).
        /// </summary>
        public T LogLeave<T>(string method, T ret)
        {
            Write(LogLevel.TRACE, LogMsg.MethodLeave, method, ret);
            return ret;
        }
        public void LogException(string method, Exception e)
        {
            Write(LogLevel.ERROR, LogMsg.Exception, method + " " + e);
        }
        public void LogException(string method, Exception e, string comment)
        {
            Write(LogLevel.ERROR, LogMsg.ExceptionWtihComment, comment, method + " " + e);
        }
        public void LogWebException(string method, System.Net.WebException e)
        {
            Write(LogLevel.ERROR, LogMsg.WebException, method + " " + e.ToString());
        }
        public void LogError(string method, string s)
        {
            Write(LogLevel.ERROR, LogMsg.Exception, method + " " + s);
        }
        public void LogWarning(string method, string s)
        {
            Write(LogLevel.WARNING, LogMsg.Exception, method + " " + s);
        }
        public void LogDebug(string method, string s)
        {
            Write(LogLevel.DEBUG, LogMsg.String, method + " " + s);
        }
        public void LogInfo(string method, string s)
        {
            Write(LogLevel.INFO, LogMsg.String, method + " " + s);
        }
        public void LogError(string s)
        {
            Write(LogLevel.ERROR, LogMsg.Exception, s);
        }
        public void LogTrace(string method, string s)
        {
            Write(LogLevel.TRACE, LogMsg.MethodTrace, method + " " + s);
        }
        public void LogTrace(string method, string s, params object[] args)
        {
            // Checks the level before calling string.Format, so disabled tracing skips the
            // formatting work.
            if (LogLevel >= LogLevel.TRACE && LogLevel != LogLevel.OFF)
                Write(LogLevel.TRACE, LogMsg.MethodTrace, method + " " + string.Format(s, args));
        }
        /// <summary>
        /// Wakes the worker, then spins on the lock until the queue is empty. It returns only after
        /// a started worker with an open file has taken every line.
        /// </summary>
        public void Flush()
        {
            lock (_Messages)
                _LogEvent.Set();
            while (true)
            {
                lock (_Messages)
                {
                    if (_Messages.Count == 0)
                        break;
                }
            }
        }
        public void Start()
        {
            // LogDir must be set before Start; the folder is created when it does not exist.
            if (!Directory.Exists(LogDir))
                Directory.CreateDirectory(LogDir);
            _Stop = false;
            _Worker.Start();
        }
        public bool IsStarted()
        {
            return !_Stop;
        }
        public void Stop()
        {
            try
            {
                // The worker tests _Stop only after a drain, so lines queued before this point are
                // written, when a file is open, before Join returns.
                _Stop = true;
                _LogEvent.Set();
                _Worker.Join();
                // After this Write only queues lines; nothing signals the worker any more.
                _LogEvent = null;
                try { if (_Writer != null) { _Writer.Dispose(); _Writer = null; } } catch { }
            }
            catch { }
        }
        private void WorkerProc(object p)
        {
            bool bexist;
            string msg = string.Empty;
            do
            {
                // Blocks until a Write, Flush or Stop signals.
                _LogEvent.WaitOne();
                CheckWriter();
                // If the file cannot be opened, the queued lines stay in _Messages and are retried
                // on the next signal.
                if (_Writer != null)
                {
                    do
                    {
                        lock (_Messages)
                        {
                            bexist = (_Messages.Count > 0);
                            if (bexist)
                            {
                                // Takes one line at a time under the lock and writes it outside
                                // the lock, so Write callers never wait on file I/O.
                                msg = _Messages[0];
                                _Messages.RemoveAt(0);
                            }
                        }
                        if (_Writer != null && bexist)
                        {
                            try
                            {
                                _Writer.WriteLine(msg);
                            }
                            catch { }
                        }
                    } while (bexist);
                    if (_Writer != null)
                    {
                        _Writer.Flush();
                        // With WriteImmediatly, the file is closed after each batch, and
                        // CheckWriter reopens it in append mode on the next wake.
                        if (_WriteImmediatly)
                        {
                            _Writer.Close();
                            _Writer = null;
                        }
                    }
                }
            } while (!_Stop);
        }
        private void CheckWriter()
        {
            // Opens a new writer when none is open, when _CurLogFileDate's date differs from
            // today, or when LogLevel is OFF. Any current writer is disposed first.
            if (_Writer == null || (_CurLogFileDate.Date != DateTime.Now.Date || LogLevel == LogLevel.OFF))
            {
                if (_Writer != null)
                    _Writer.Dispose();
                try
                {
                    // Appends to LogDir/<prefix>yyyy-MM-dd.log in code page 1251. A failure to
                    // open leaves _Writer null instead of throwing.
                    _Writer = new StreamWriter(Path.Combine(LogDir, (LogPrefix ?? string.Empty) + DateTime.Now.Date.ToString("yyyy-MM-dd") + ".log"), true, Encoding.GetEncoding(1251));
                }
                catch
                {
                    _Writer = null;
                }
            }
        }
    }
}
