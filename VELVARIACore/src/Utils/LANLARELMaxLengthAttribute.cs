/*
 * Attaches a MaxLength number to a field or property; the parameterless constructor leaves it at
 * zero unless it is set by name.
 */
using System;

namespace VELVARIA.Core.Utils
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class LANLARELMaxLengthAttribute : Attribute
    {
        public LANLARELMaxLengthAttribute()
        {
        }

        public LANLARELMaxLengthAttribute(int maxLength)
        {
            MaxLength = maxLength;
        }

        public int MaxLength { get; set; }
    }
}
