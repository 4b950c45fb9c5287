/*
 * Converts an object to T: enums are parsed from the value's text and other types are cast
 * directly, so a mismatched type throws.
 */
using System;

namespace VELVARIA.Core.Utils
{
    public static class CustomTypeConverter
    {
        public static T ConvertValue<T>(Object parameter)
        {
            T target;

            if (typeof(T).IsEnum)
            {
                target = (T)Enum.Parse(typeof(T), parameter.ToString());
            }
            else
            {
                target = (T)parameter;
            }

            return target;
        }
    }
}
