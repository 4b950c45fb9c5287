/*
 * Exception raised when the terminal cannot be used; the parameterless form supplies a fixed
 * default message.
 */
using System;

namespace VELVARIA.Core.Exceptions.Terminal
{
    public class TerminalNotAvailableException : Exception
    {
        public TerminalNotAvailableException() : base("Термінал не підключен") { }

        public TerminalNotAvailableException(string message) : base(message) { }

        /// <summary>
        /// QuerySettings is set only through this constructor and stays false with every other one.
        /// </summary>
        public TerminalNotAvailableException(string message, bool querySettings) : base(message)
        {
            QuerySettings = querySettings;
        }
        public TerminalNotAvailableException(string message, Exception innerException) : base(message, innerException) { }

        public bool QuerySettings { get; }
    }
}
