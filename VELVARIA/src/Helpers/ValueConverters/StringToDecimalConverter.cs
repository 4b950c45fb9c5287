/*
 * Two-way converter between decimal values and their text, showing a fixed number of decimal
 * places and reading typed text back into a decimal.
 */
using VELVARIA.Core.Utils;
using System;
using System.Globalization;
using System.Windows.Data;

namespace VELVARIA.Helpers.ValueConverters
{
    internal class StringToDecimalConverter : IValueConverter
    {
        public int DecimalsFormat { get; set; } = 2;

        public bool UserInteraction { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (UserInteraction)
            {
                // While UserInteraction is true the target keeps the text being typed.
                return Binding.DoNothing;
            }
            // Null or unparsable input is shown as zero.
            decimal val = 0;
            if (decimal.TryParse(value?.ToString(), out decimal parsed))
            {
                val = parsed;
            }

            if (val.Normalize().NumberOfDecimals() > DecimalsFormat)
            {
                return val.ToString();
            }

            // With DecimalsFormat 2 this is "#0.00", so 3.5 shows as 3.50 and 0 as 0.00.
            string format = $"#0.{new string('0', DecimalsFormat)}";
            return val.ToString(format, CultureInfo.CurrentCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string val = (string)value;
            if (string.IsNullOrWhiteSpace(val) || val == ",")
            {
                return decimal.Zero;
            }
            // Text that fails to parse leaves result at zero.
            decimal.TryParse(val, out decimal result);
            return result;
        }        
    }
}
