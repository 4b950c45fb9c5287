using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace VELVARIA.Helpers.ValueConverters
{
    /// <summary>
    /// A stored column width (a star proportion, e.g. 0.7 for "0.7*") to a DataGridLength and
    /// back to its number.
    /// </summary>
    public class DoubleToDataGridLength : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return new DataGridLength(System.Convert.ToDouble(value, culture), DataGridLengthUnitType.Star);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DataGridLength length ? length.Value : 0d;
        }
    }
}
