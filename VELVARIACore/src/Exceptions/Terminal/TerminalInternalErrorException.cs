/*
 * Exception type for internal terminal failures, carrying a message and optionally the exception
 * that caused it.
 */
using System;

namespace VELVARIA.Core.Exceptions.Terminal
{
    public class TerminalInternalErrorException : Exception
    {
        public TerminalInternalErrorException(string message) : base(message) { }
        public TerminalInternalErrorException(string message, Exception innerException) : base(message, innerException) { }
    }
}
