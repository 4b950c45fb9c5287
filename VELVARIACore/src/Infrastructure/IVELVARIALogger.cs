using System;
using System.Net;

namespace VELVARIA.Core.Infrastructure
{
    /// <summary>
    /// Levels in declared order; OFF is value 0.
    /// </summary>
    public enum LogLevel {OFF, INFO, ERROR, WARNING, DEBUG, TRACE}

    /// <summary>
    /// Application logger with a buffer that is written to files in LogDir with LogPrefix.
    /// </summary>
    public interface IVELVARIALogger
    {
        LogLevel LogLevel { get; set; }
        string LogDir     { get; set; }
        string LogPrefix  { get; set; }

        // объект не сбрасывает сообения в файл сразу а копит их в своем буфере (true - пишет немедленно).
        bool   WriteImmediatly { get; set; }

        void Write(LogLevel level, string msg, params object[] args);

        void LogEnter(string method);
        void LogLeave(string method);
        /// <summary>
        /// Returns ret unchanged so a method can log and return in one expression.
        /// </summary>
        T LogLeave<T>(string method, T ret);

        void LogException(string method, Exception e);
        void LogException(string method, Exception e, string comment);
        void LogWebException(string method, WebException e);
        void LogError(string method, string s);
        void LogWarning(string method, string s);
        void LogDebug(string method, string s);
        void LogInfo(string method, string s);
        void LogError(string s);
        void LogTrace(string method, string s);
        void LogTrace(string method, string s, params object[] args);
        void Flush(); // принудительно сбрасывает сообения в файл

        /// <summary>
        /// Start must come before writes; Stop flushes the buffer before shutting down.
        /// </summary>
        bool IsStarted();
        void Start(); // запускает объект
        void Stop(); // принудительно сбрасывает сообения в файл и выключает объект
    }
}
