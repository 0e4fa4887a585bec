/*
 * Writes an ISaveable to SQL Server. It uses the item's InsertQuery when IsNew is true and its
 * UpdateQuery otherwise, lets the item set the command's parameters, and runs the command. The
 * connection overload creates a command on the given transaction and disposes it afterwards.
 */
using System.Data.SqlClient;

namespace Renronia.Data
{
	public class Saveable 
	{
		public Saveable() { }


		public static bool Save(SqlCommand command, ISaveable itemToSave)
		{
			if (itemToSave.IsNew) {
				command.CommandText = itemToSave.InsertQuery;
				itemToSave.SetSaveParameters(command);
				command.ExecuteNonQuery();
			} else {
				command.CommandText = itemToSave.UpdateQuery;
				itemToSave.SetSaveParameters(command);
				command.ExecuteNonQuery();
			}

			// The result is true whenever ExecuteNonQuery returns without throwing. The number of
			// affected rows is not checked.
			return true;
		}
		 
		public static bool Save(SqlConnection connection, SqlTransaction trans, ISaveable itemToSave)
		{
			using (SqlCommand command = connection.CreateCommand()) {
				command.Transaction = trans;

				return Save(command, itemToSave);
			}
		}
	}
}
