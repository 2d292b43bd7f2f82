using System.Windows;

namespace QuadeDex.Utilities
{
	public class StringResource
	{
		/// <summary>
		/// Get the specified string resource
		/// </summary>
		/// <param name="key">The key of the string to retrieve</param>
		/// <returns>The string value for the specified key</returns>
		public static string GetString(string key)
		{
			string result = string.Empty;

			// Look up the specified key in the application-wide resource dictionary
			// and return the corresponding string to the caller
			try
			{
				// Any exception, such as having no current Application, is swallowed, so a missing
				// key yields an empty string, never null.
				object value = Application.Current.Resources[key];
				if (value != null)
				{
					result = value.ToString();
				}
			}
			catch
			{
			}

			return result;
		}
	}
}
