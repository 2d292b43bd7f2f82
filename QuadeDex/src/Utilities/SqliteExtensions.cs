/*
 * Runs a one-off SQL text on an open connection, returns the first row's first column, and
 * disposes the command.
 */
using System.Data.SQLite;

namespace QuadeDex.Utilities
{
	public static class SqliteExtensions
	{
		public static object ExecuteScalar(this SQLiteConnection connection, string commandText)
		{
			using (SQLiteCommand command = connection.CreateCommand())
			{
				command.CommandText = commandText;

				return command.ExecuteScalar();
			}
		}
	}
}
