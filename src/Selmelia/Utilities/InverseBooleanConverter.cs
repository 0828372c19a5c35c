/*
 * Inverts a boolean for WPF bindings in both directions; only the result for input that isn't a
 * bool differs between the two methods.
 */
using System;
using System.Windows.Data;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Converts a boolean value to its inverse.
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or any non-bool value yields true, as if the input were false.
            return value is bool b ? !b : true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Non-bool input yields false here, so it is not the mirror of Convert's fallback.
            return value is bool b ? !b : false;
        }
    }
}
