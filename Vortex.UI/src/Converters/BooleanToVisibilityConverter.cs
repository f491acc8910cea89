/*
 * Turns a bound value into a WPF Visibility: only a boxed true shows the element, anything else
 * collapses it, and a parameter of "Inverted" flips this.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Vortex.UI.Converters
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var visible = value is bool b && b;
            // The match ignores case; a null parameter leaves the result unchanged.
            if (parameter?.ToString()?.Equals("Inverted", StringComparison.OrdinalIgnoreCase) == true)
                visible = !visible;
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
