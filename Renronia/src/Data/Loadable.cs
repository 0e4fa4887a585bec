/*
 * Fills objects from SQL Server query results through the ILoadable contract, passing each row
 * read to SetPropertiesWithReader. The overloads that take a connection create and dispose a
 * command bound to the given transaction, then pass it to the overloads that take a command. Those
 * set CommandText, or for Refresh build it from SelectFrom, PrimaryKey and a @RecordGuid
 * parameter, then run a reader. Single loads use only the first row. List loads create one T per
 * row and can report progress and stop early through an UpdateEventEventHandler.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Renronia.Data
{
	public class Loadable
	{
		public Loadable() { }

		public static bool Load(SqlConnection connection, SqlTransaction trans, string query, ILoadable loadable)
		{
			using (SqlCommand command = connection.CreateCommand()) {
				command.Transaction = trans;
				command.CommandText = query;
				return Load(command, loadable);
			}
		}


		public static bool Load(SqlCommand command, string query, ILoadable loadable)
		{
			command.CommandText = query;
			return Load(command, loadable);
		}


		/// <summary>
		/// Returns false if the query yields no rows, leaving loadable untouched. Otherwise only
		/// the first row is applied and any later rows are ignored. The using block disposes the
		/// reader on both returns.
		/// </summary>
		public static bool Load(SqlCommand command, ILoadable loadable)
		{
			using (SqlDataReader reader = command.ExecuteReader()) {
				if (reader.Read() == false) {
					return false;
				}

				loadable.SetPropertiesWithReader(reader);

				return true;
			}
		}

		public static bool Refresh(SqlCommand command, ILoadableGuid loadable)
		{
			// The result is SelectFrom, a line break, then "WHERE <PrimaryKey> = @RecordGuid". The
			// key value travels as a parameter, not as text in the query.
			string query = command.CommandText = loadable.SelectFrom + "\r\nWHERE " + loadable.PrimaryKey + @" = @RecordGuid"; 
			command.Parameters.AddWithValue("@RecordGuid", loadable.RecordGuid);

			return Load(command, loadable); 
		}

		public static bool Refresh(SqlConnection connection, SqlTransaction trans, ILoadableGuid loadable)
		{
			using (SqlCommand command = connection.CreateCommand()) {
				command.Transaction = trans;

				return Refresh(command, loadable);
			}
		}





		//
		// List load methods
		//

		public static List<T> LoadList<T>(SqlConnection connection, SqlTransaction trans, string query) where T : ILoadable, new()
		{
			using (SqlCommand command = connection.CreateCommand()) {
				command.Transaction = trans;
				command.CommandText = query;

				return LoadList<T>(command);
			}
		}

		public static List<T> LoadList<T>(SqlCommand command, string query) where T : ILoadable, new()
		{
			command.CommandText = query;

			return LoadList<T>(command);
		}

		public static List<T> LoadList<T>(SqlCommand command) where T : ILoadable, new()
		{
			return LoadList<T>(command, (UpdateEventEventHandler)null);
		}

		/// <summary>
		/// Builds the list in reader order. When updateEvent is null, no events are raised and the
		/// counter stays unused.
		/// </summary>
		public static List<T> LoadList<T>(SqlCommand command, UpdateEventEventHandler updateEvent) where T : ILoadable, new()
		{
			List<T> result = new List<T>();
			UpdateEventArgs eventArgs = new UpdateEventArgs(0, 0, "", UpdateStatus.Running, null);
			int current = 0;

			using (SqlDataReader reader = command.ExecuteReader()) {
				while (reader.Read()) {
					T item = new T();
					item.SetPropertiesWithReader(reader);
					result.Add(item);

					if (updateEvent != null) {
						current++;
						// Reports the running count as the position and count+10 as the total.
						// Example: after the third row, the handler sees 3 of 13 along with that
						// item.
						eventArgs = new UpdateEventArgs(current, current + 10, "", UpdateStatus.Running, item);
						updateEvent(null, eventArgs);

						// The handler stops loading by setting Cancelled on the args it received.
						// The rows read so far are returned, and no Completed event follows.
						if (eventArgs.Cancelled) {
							return result;
						}
					}
				}
			}

			// Raised only after all rows are read. The counter is bumped once more, so 3 rows end
			// with a Completed event at 4 of 4.
			if (updateEvent != null) {
				current++;
				eventArgs = new UpdateEventArgs(current, current, "", UpdateStatus.Completed, null);
				updateEvent(null, eventArgs);
			}

			return result;
		}
	}
}
