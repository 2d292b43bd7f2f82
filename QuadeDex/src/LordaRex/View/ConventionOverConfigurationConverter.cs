/*
 * A value converter whose Convert returns null for every input and whose ConvertBack throws
 * NotImplementedException, so it cannot write back.
 */
using System;
using System.Windows;
using System.Windows.Data;
namespace QuadeDex.LordaRex.View
{
	public class ConventionOverConfigurationConverter : IValueConverter
	{
		public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}

		public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
