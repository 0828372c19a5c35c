using System;
using System.Globalization;
using System.Windows.Data;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Value converter that inverts a boolean value.
    /// Used for enabling controls when a checkbox is unchecked.
    /// </summary>
    public class BooleanInverseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolValue)
            {
                return !boolValue;
            }
            return value;
        }
    }
}
