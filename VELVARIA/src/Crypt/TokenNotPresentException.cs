/*
 * Serializable exception with a message-only constructor and an empty constructor; it adds no
 * fields of its own.
 */
using System;
using System.Runtime.Serialization;

namespace VELVARIA.Crypt
{
    [Serializable]
    public class TokenNotPresentException : Exception, ISerializable
    {
        /// <summary>
        /// The deserialization constructor and the explicit GetObjectData both leave all work to
        /// Exception, because no extra state is stored.
        /// </summary>
        public TokenNotPresentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        public TokenNotPresentException(string mess)
            : base(mess)
        { }

        public TokenNotPresentException()
        { }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
