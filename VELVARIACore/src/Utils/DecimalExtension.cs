/*
 * Formats and rounds decimal values for stored text and for display. The ToD2 variants use the
 * invariant culture. The UIStyle and WithoutTrailingZeroes variants use the calling thread's
 * current culture unless one is passed in. The remaining helpers round away from zero or inspect a
 * decimal's scale and its fractional digits.
 */
using System;
using System.Globalization;
using System.Threading;

namespace VELVARIA.Core.Utils
{
    public static class DecimalExtension
    {
        /// <summary>
        /// Read on every access, so a change to the thread's culture takes effect on the next call.
        /// </summary>
        private static CultureInfo Culture => Thread.CurrentThread.CurrentCulture;

        public static string ToD2(this decimal val)
        {
            return val.ToString("#0.00", CultureInfo.InvariantCulture);
        }

        public static string UIStyleToD2(this decimal val)
        {
            return val.ToString("#0.00", Culture);
        }

        public static string UIStyleToD3(this decimal val)
        {
            return val.ToString("#0.000", Culture);
        }

        public static string ToD2(this decimal? val)
        {
            if (val != null)
                return val.Value.ToString("#0.00", CultureInfo.InvariantCulture);
            else
                return string.Empty;
        }

        public static string UIStyleToD2(this decimal? val)
        {
            // Unlike the nullable ToD2, which returns an empty string, a null here prints as zero,
            // for example "0.00".
            decimal result = default(decimal);
            if (val != null)
                result = (decimal)val;
            return result.ToString("#0.00", Culture);
        }

        public static string WithoutTrailingZeroes(this decimal val, int decimalCount, CultureInfo cultureInfo = null)
        {
            if (cultureInfo == null) cultureInfo = Culture;
            // A decimalCount of 3 builds "#0.###", so 1.500 prints as "1.5" and 2 prints as "2".
            return val.ToString($"#0.{new string('#', decimalCount)}", cultureInfo);
        }

        public static string WithoutTrailingZeroes(this decimal? val, int decimalCount, CultureInfo cultureInfo = null)
        {
            if (cultureInfo == null) cultureInfo = Culture;
            if (val.HasValue)
                return val.Value.ToString($"#0.{new string('#', decimalCount)}", cultureInfo);
            else
                return string.Empty;
        }

        public static decimal Round0(this decimal val)
        {
            // AwayFromZero sends midpoints outward: 2.5 becomes 3 and -2.5 becomes -3, where
            // banker's rounding would give 2 and -2.
            return Math.Round(val, 0, MidpointRounding.AwayFromZero);
        }

        public static decimal Round2(this decimal val)
        {
            return Math.Round(val, 2, MidpointRounding.AwayFromZero);
        }

        public static decimal Round1(this decimal val)
        {
            return Math.Round(val, 1, MidpointRounding.AwayFromZero);
        }

        public static decimal Round8(this decimal val)
        {
            return Math.Round(val, 8, MidpointRounding.AwayFromZero);
        }

        public static decimal Normalize(this decimal value)
        {
            // Dividing by a one written with 28 fractional zeros drops trailing zeros from the
            // scale. So 1.500m becomes 1.5m while the value stays equal.
            return value / 1.0000000000000000000000000000m;
        }

        public static int NumberOfDecimals(this decimal value)
        {
            // Element 3 of GetBits holds the scale in bits 16 to 23. So 1.50m yields 2, and
            // calling Normalize first would yield 1.
            return (decimal.GetBits(value)[3] >> 16) & 0xff;
        }

        public static decimal GetFractionalPart(this decimal value)
        {
            return value - Math.Truncate(value);
        }

        public static decimal GetCashToBeRounded(this decimal value)
        {
            // Isolates the second fractional digit as a fraction. For 12.37 the fractional part is
            // 0.37, then 37 % 10 = 7, giving 0.07. A negative input such as -12.37 gives -0.07.
            return (value.GetFractionalPart() * 100) % 10 / 100;
        }
    }
}
