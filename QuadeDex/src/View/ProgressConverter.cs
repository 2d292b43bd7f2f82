/*
 * Binding converter that turns a percentage into a length out of 84, so 50 gives 42.0 and 100
 * gives 84; it works one way only, and ConvertBack throws.
 */
using System;
using System.Windows.Data;

namespace QuadeDex.View
{
    public class ProgressConverter : IValueConverter
    {
        private const int MaxLength = 84;

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return MaxLength * System.Convert.ToDouble(value) / 100d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
