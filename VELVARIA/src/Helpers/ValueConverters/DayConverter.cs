/*
 * Converter that turns a DateTime into Ukrainian long date text: the two-digit day in guillemets,
 * the month name in genitive form, the year and "р."; day 5 of month 3 gives «05» березня, then
 * the year and р.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace VELVARIA.Helpers.ValueConverters
{
    class DayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string result = string.Empty;
            // A null value returns null rather than the empty string set above.
            if (value == null) return null;
            // Any non-null value that is not a DateTime throws InvalidCastException on this cast.
            DateTime date = (DateTime)value;
            result = $"«{date:dd}»";
            // Month is always 1 to 12, so exactly one case appends the month name and year.
            switch (date.Month)
            {
                case 1:
                    result += $" січня {date.Year} р.";
                    break;
                case 2:
                    result += $" лютого {date.Year} р.";
                    break;
                case 3:
                    result += $" березня {date.Year} р.";
                    break;
                case 4:
                    result += $" квітня {date.Year} р.";
                    break;
                case 5:
                    result += $" травня {date.Year} р.";
                    break;
                case 6:
                    result += $" червня {date.Year} р.";
                    break;
                case 7:
                    result += $" липня {date.Year} р.";
                    break;
                case 8:
                    result += $" серпня {date.Year} р.";
                    break;
                case 9:
                    result += $" вересня {date.Year} р.";
                    break;
                case 10:
                    result += $" жовтня {date.Year} р.";
                    break;
                case 11:
                    result += $" листопада {date.Year} р.";
                    break;
                case 12:
                    result += $" грудня {date.Year} р.";
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns the value unchanged; the text is never parsed back into a DateTime.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
