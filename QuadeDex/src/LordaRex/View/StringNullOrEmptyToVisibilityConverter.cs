/*
 * Maps a binding value to Visibility. Null, a non-string, an empty string or the literal text
 * "null" give Collapsed, and any other string gives Visible. ConvertBack returns null.
 */
using System;
using System.Windows;
using System.Windows.Data;
namespace QuadeDex.LordaRex.View
{
	public class StringNullOrEmptyToVisibilityConverter : IValueConverter
	{

		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return (string.IsNullOrEmpty(value as string) || (value as string).Equals("null")) ? Visibility.Collapsed : Visibility.Visible;
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
}
