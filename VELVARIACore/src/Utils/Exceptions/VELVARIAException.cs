/*
 * Exception type of its own that exposes the three usual Exception constructors and adds no
 * members, so its errors can be caught apart from others.
 */
using System;

namespace VELVARIA.Core.Utils.Exceptions
{
    public class VELVARIAException : Exception
    {
        public VELVARIAException() : base()
        {
        }

        public VELVARIAException(string message) : base(message)
        {
        }

        public VELVARIAException(string message, Exception innerException) : base(message, innerException)
        {

        }
    }
}
