/*
 * SinLog holds one row of the SinLogs table, and its static methods write and read that table
 * through a caller-supplied DbConnection, optionally inside a transaction. Each AddLog first
 * prunes old rows and then inserts one row with the local machine name. The GetList overloads
 * funnel into one query that can add TOP n and a caller-supplied clause, and it returns the newest
 * rows first.
 */
#region Using Directives

using System;

using System.Data.Common;
using System.Data.SqlClient;
using Renronia.Data;
using System.Collections.Generic;

using GalnoBex.Data;
#endregion

namespace Alravik.VisualCasino.BL
{
    /// <summary>
	/// Summary for SinLog
	/// </summary>
	public class SinLog  
	{
		private DateTime sinLogDate;
		private String machine;
		private String description;
		private Guid sinAlertGuid;

        public DateTime SinLogDate { get { return sinLogDate; } set { sinLogDate = value; } }
        public String Machine { get { return machine; } set { machine = value; } }
        public String Description { get { return description; } set { description = value; } }
        public Guid SinAlertGuid { get { return sinAlertGuid; } set { sinAlertGuid = value; } }

		public SinLog()
		{
			ClearFields();
		}

		public void ClearFields()
		{
			// The constructor calls this, so a new instance carries the local current time and
			// empty text.
			sinLogDate = DateTime.Now;
			machine = "";
			description = "";
			sinAlertGuid = Guid.Empty;
		}


		private static void TruncateOldLogs(DbConnection connection, DbTransaction trans)
		{
			bool truncate = false;
			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText = "SELECT MIN(SinLogDate) as MinSinLogDate, GetDate() as CurrentDate FROM SinLogs";
				using (DbDataReader reader = command.ExecuteReader())
				{
					if (reader.Read())
					{
						DateTime minLogDate = ReaderUtils.ReadDateTime(reader, "MinSinLogDate");
						DateTime currentDate = ReaderUtils.ReadDateTime(reader, "CurrentDate");
						// A MinValue result counts as no data, so truncation is not chosen.
						if (minLogDate > DateTime.MinValue)
						{
							// Both dates come from the server, so the client clock plays no part:
							// an oldest row 31 days old empties the whole table, recent rows
							// included.
							if (currentDate.Subtract(minLogDate).TotalDays > 30)
							{
								truncate = true;
							}
						}
					}
				}
			}

			if (truncate)
			{
				using (DbCommand truncateCommand = connection.CreateCommand())
				{
					truncateCommand.Transaction = trans;
					truncateCommand.CommandText = "TRUNCATE TABLE SinLogs";
					truncateCommand.ExecuteNonQuery();
					// Returning here skips the 15-day delete, which has nothing left to remove.
					return;
				}
			}
				
			using (DbCommand deleteCommand = connection.CreateCommand())
			{
				deleteCommand.Transaction = trans;
				// Otherwise rows more than 15 days older than the server time are removed, using
				// SQL Server's day arithmetic on datetime.
				deleteCommand.CommandText = "DELETE SinLogs WHERE SinLogDate < GetDate() - 15";
				deleteCommand.ExecuteNonQuery();
			}
		}

		private static void AddParameter(DbCommand command, String name, object value)
		{
			DbParameter parameter = command.CreateParameter();
			parameter.ParameterName = name;
			// A null value is sent as DBNull, because ADO.NET treats a null parameter value as
			// unset.
			parameter.Value = value ?? DBNull.Value;
			command.Parameters.Add(parameter);
		}

		public static void AddLog(DbConnection connection, DbTransaction trans, String description, Guid sinAlertGuid)
		{
			// Pruning runs on the same transaction as the insert, so a rollback undoes both.
			TruncateOldLogs(connection, trans);
			object sinAlertGuidValue = DBNull.Value;

			// Guid.Empty is stored as NULL.
			if (sinAlertGuid != System.Guid.Empty)
			{
				sinAlertGuidValue = sinAlertGuid;
			}


			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText = "INSERT INTO SinLogs \r\n" +
					"(Machine, Description, SinAlertGuid) \r\n" +
					"VALUES(@Machine, @Description, @SinAlertGuid)";
				AddParameter(command, "@Machine", System.Environment.MachineName);
				AddParameter(command, "@Description", description);
				AddParameter(command, "@SinAlertGuid", sinAlertGuidValue);

				command.ExecuteNonQuery();
			}
		}
		

		public static void AddLog(DbConnection connection, DbTransaction trans, String description)
		{
			AddLog(connection, trans, description, Guid.Empty);
		}

		
		public static void AddLog(DbConnection connection, String description, Guid sinAlertGuid)
		{
			// The overloads without a transaction pass null, so their commands run outside any
			// transaction.
			AddLog(connection, null, description, sinAlertGuid);
		}
		
		
		public static void AddLog(DbConnection connection, String description)
		{
			AddLog(connection, null, description);
		}

		public static List<SinLog> GetList(DbConnection connection, DbTransaction trans, int maxRows, String where)
		{
			List<SinLog> logs = new List<SinLog>();

			String topN = "";
			// A maxRows of zero or less means no row limit.
			if (maxRows > 0)
			{
				topN = "TOP " + maxRows;
			}

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				// The where text is placed verbatim after FROM, so it must be a complete clause
				// such as "WHERE ..." or empty.
				command.CommandText = 
					"SELECT " + topN + " *\r\n" +
					"FROM SinLogs\r\n" +
					where + "\r\n" +
					"ORDER BY SinLogs.SinLogDate DESC";

				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						SinLog log = new SinLog();
						// Only date, machine and description are read, so SinAlertGuid keeps the
						// Empty value set by the constructor.
						log.SinLogDate = SQLUtils.ReadDateTime(reader, "SinLogDate");
						log.Machine = SQLUtils.ReadString(reader, "Machine");
						log.Description = SQLUtils.ReadString(reader, "Description");
						logs.Add(log);
					}
				}
			}

			return logs;
		}

		public static List<SinLog> GetList(DbConnection connection, int maxRows, String where)
		{
			return GetList(connection, null, maxRows, where);
		}

		public static List<SinLog> GetList(DbConnection connection, DbTransaction trans, String where)
		{
			return GetList(connection, trans, 0, where);
		}

		public static List<SinLog> GetList(DbConnection connection, String where)
		{
			return GetList(connection, null, 0, where);
		}

		public static List<SinLog> GetList(DbConnection connection, DbTransaction trans, int maxRows)
		{
			return GetList(connection, trans, maxRows, "");
		}

		public static List<SinLog> GetList(DbConnection connection, int maxRows)
		{
			return GetList(connection, null, maxRows, "");
		}
	}
}
