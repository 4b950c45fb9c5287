/*
 * Defines the application's exception types. ServerDataError and ClientDataError carry a
 * ServerErrorCode or ClientErrorCode next to the message. SQLiteMessageException goes through
 * BaseMessageException and wraps its message in fixed SQLite failure text.
 */
using System;
using System.Runtime.Serialization;
using VELVARIA.LANLAREL;

namespace VELVARIA.Core.Utils
{
    [Serializable]
    public class ServerDataError : Exception
    {
        public ServerDataError(ServerErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }

        public ServerDataError(ServerErrorCode code, string message, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
        }

        protected ServerDataError(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

        /// <summary>
        /// Assigned by the two public constructors; the serialization constructor does not assign
        /// it.
        /// </summary>
        public ServerErrorCode Code { get; }
    }

    public class ClientDataError : Exception
    {
        public ClientDataError(ClientErrorCode code, string message)
            : base(message)
        {
            Code = code;
        }

        public ClientDataError(ClientErrorCode code, string message, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
        }

        protected ClientDataError(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }

        public ClientErrorCode Code { get; }
    }

    public class BaseMessageException : ApplicationException
    {
        public BaseMessageException() : base()
        {
        }

        public BaseMessageException(string message) : base(message)
        {
        }

        public BaseMessageException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class SQLiteMessageException : BaseMessageException
    {
        /// <summary>
        /// Unlike the other two constructors, this one skips FormattedMessage and keeps the base
        /// default message.
        /// </summary>
        public SQLiteMessageException() : base()
        {
        }

        public SQLiteMessageException(string message) : base(FormattedMessage(message))
        {
        }

        public SQLiteMessageException(string message, Exception inner) : base(FormattedMessage(message), inner)
        {
        }

        public static string FormattedMessage(string msg)
        {
            // A null message is treated as empty, so the result still gets the prefix and the
            // trailing line.
            if (msg == null)
                msg = string.Empty;
            // A message that already contains the prefix is returned unchanged, so wrapping twice
            // does not repeat the prefix.
            if (msg.Contains("Фатальна помилка "))
                return msg;
            // Places the text after the prefix and adds a second line, joined with CR LF.
            return $"Фатальна помилка SQLite бази: {msg}\r\nЛокальна база потребує оновленя.";
        }
    }
}
