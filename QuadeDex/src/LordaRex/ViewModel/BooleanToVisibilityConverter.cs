/*
 * Converts a bool to Visibility for WPF bindings, mapping true to Visible and false to Collapsed,
 * with an optional parameter that inverts the mapping.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace QuadeDex.LordaRex.ViewModel
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool inversion = false;
            if (parameter != null)
            {
                // The parameter must parse as a bool, for example "True"; with value true and
                // parameter "True" the result is Collapsed.
                inversion = bool.Parse(parameter.ToString());
            }

            bool val = (bool)value;

            if ((val && !inversion) || (!val && inversion))
            {
                return Visibility.Visible;
            }
            else
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
