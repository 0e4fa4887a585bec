/*
 * Represents a named incident source with an active flag, stored as a DbObject in table
 * IncidentSources and keyed by IncidentSourceGUID. FetchIncidentSourceList loads rows through the
 * FetchIncidentSources stored procedure. InitIncidentSourceComboBox binds that list to a combo box
 * that shows names and yields GUIDs. IsDuplicate and GenerateNew query the table directly, and
 * GenerateNew saves a fresh active row named "New Incident Source" plus the next free number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;
using GalnoBex.Controls;

using Renronia;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Fields for IncidentSource object
	/// </summary>
	public class IncidentSource : Renronia.Data.DbObject
	{
		/// <summary>
		/// Length limit handed to AddFieldValue together with the name when the row is saved.
		/// </summary>
		public const int FLEN_IncidentSourceName = 50;

		public IncidentSource()
		{
			TableName = "IncidentSources";
			RecordIDFieldName = "IncidentSourceGUID";
		}

		private String incidentSourceName;
		private bool isActive;

		public Guid IncidentSourceGUID
		{
			get { return RecordID; }
			set { RecordID = value; }
		}

		public String IncidentSourceName
		{
			get { return incidentSourceName; }
			set { incidentSourceName = value; }
		}

		public bool IsActive
		{
			get { return isActive; }
			set { isActive = value; }
		}

		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			IncidentSourceName = reader.ReadString("IncidentSourceName");
			IsActive = reader.ReadLogicalInt("IsActive");
		}

		public override void Clear()
		{
			base.Clear();
			IncidentSourceName = "";
			IsActive = true;
		}

		/// <summary>
		/// Returns true when any other row already has the trimmed name. The row whose GUID equals
		/// typeGuid is left out, so a record keeping its own name is not a duplicate of itself. The
		/// name is sent as a parameter, while the GUID is written into the text as a quoted
		/// literal.
		/// </summary>
		public static bool IsDuplicate(DbConnection connection, DbTransaction trans, string name, Guid typeGuid)
		{
			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				command.CommandText =
					IncidentSource.GetPropertiesSelectFrom(null) +
					"\r\nWHERE IncidentSources.IncidentSourceName = @IncidentSourceName" +
					"\r\nAND IncidentSources.IncidentSourceGuid <> " + typeGuid.ToQuotedString();
				SQLUtils.AddParameter(command, "@IncidentSourceName", name.Trim());
				using (DbDataReader reader = command.ExecuteReader())
				{
					return reader.Read();
				}
			}
		}

		/// <summary>
		/// Finds the existing "New Incident Source" name with the highest number and saves a new
		/// active row one past it, using the caller's transaction.
		/// </summary>
		public static IncidentSource GenerateNew(DbConnection connection, DbTransaction trans)
		{
			string baseName = "New Incident Source";
			// SQL SUBSTRING is 1-based, so starting at Length + 1 takes the space after the base
			// name plus up to nine more characters; Trim removes the space below.
			int startPos = baseName.Length + 1;
			int typeNumber = 1;

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = trans;
				// Longer names sort first, so "New Incident Source 10" wins over "New Incident
				// Source 9", even though the tail "9" sorts higher as text. Names of equal length
				// fall back to comparing the tail as text.
				command.CommandText =
					"SELECT Top 1 SUBSTRING(IncidentSourceName, " + startPos.ToString() + ", 10) AS TypeNumber\r\nFROM IncidentSources\r\n" +
					"WHERE IncidentSourceName LIKE " + SQLUtils.ToQuotedString(baseName + "%") + "\r\n" +
					"ORDER BY LEN(IncidentSourceName) DESC, \r\n" +
					"SUBSTRING(IncidentSourceName, " + startPos.ToString() + ", 10) DESC";
				using (DbDataReader reader = command.ExecuteReader())
				{
					// With no matching row, typeNumber stays 1, giving "New Incident Source 1"; a
					// tail of "10" gives 11.
					if (reader.Read())
					{
						string correctPart = reader.ReadString("TypeNumber").Trim();

						// Any tail that int.TryParse rejects lands here. "New Incident Sources"
						// leaves "s" and gives 10, and "12x" gives 1000. The loop stops at ten
						// digits, so the largest result is 1000000000.
						if (!int.TryParse(correctPart, out typeNumber))
						{
							//Use next power of 10 if part after "New Incident Source " is entirely not numeric
							string typeStr = "1";
							for (int i = 0; i < correctPart.Length && typeStr.Length < int.MaxValue.ToString().Length; i++)
							{
								typeStr += "0";
							}
							typeNumber = int.Parse(typeStr);
						}
						else
						{
							typeNumber++;
						}
					}
				}
			}
			
			IncidentSource ret = new IncidentSource()
			{
				IncidentSourceName = baseName + " " + typeNumber.ToString(),
				IsActive = true
			};

			ret.Save(connection, trans, true);
			return ret;
		}

		public static string GetPropertiesSelectFrom(int? maxResults)
		{
			return GetPropertiesSelect(maxResults) + "\n" +
				GetPropertiesFrom();
		}

		public static string GetPropertiesSelect(int? maxResults)
		{
			string ret = "SELECT";
			if (maxResults.HasValue)
			{
				ret = "SELECT TOP " + maxResults.Value.ToString();
			}
			ret += " IncidentSources.*\n";
			return ret;
		}

		public static string GetPropertiesFrom()
		{
			string ret =
				"FROM IncidentSources\n";
			return ret;
		}

		/// <summary>
		/// Fetches the list of names from the stored procedure.
		/// </summary>
		public static List<IncidentSource> FetchIncidentSourceList(DbConnection connection, DbTransaction tx, bool activeOnly,
			Guid forceIncludeIncidentSourceGUID)
		{
			var ret = new List<IncidentSource>();
			DbCommand cmd = connection.CreateCommand();
			cmd.Transaction = tx;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "FetchIncidentSources";
			SQLUtils.AddParameter(cmd, "@ActiveOnly", activeOnly);
			SQLUtils.AddParameter(cmd, "@ForceIncludeIncidentSourceGUID", forceIncludeIncidentSourceGUID);
			try
			{
				using (DbDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var row = new IncidentSource();
						row.SetPropertiesWithReader(reader);
						ret.Add(row);
					}
				}
			}
			finally
			{
				cmd.Dispose();
			}
			return ret;
		}

		/// <summary>
		/// The list is fetched with no transaction, and forceIncludeIncidentSourceGUID is passed to
		/// the procedure along with the active filter.
		/// </summary>
		public static void InitIncidentSourceComboBox(DbConnection connection, ComboBox cb, bool ActiveOnly,
			Guid forceIncludeIncidentSourceGUID)
		{
			cb.DisplayMember = "IncidentSourceName";
			cb.ValueMember = "IncidentSourceGUID";
			List<IncidentSource> list = FetchIncidentSourceList(connection, null, ActiveOnly, forceIncludeIncidentSourceGUID);
			cb.DataSource = list;
		}

		/// <summary>
		/// Returns the procedure's CanDelete flag with its reason, using no transaction. A result
		/// with no rows throws rather than returning false.
		/// </summary>
		public static bool CanDelete(DbConnection connection, Guid IncidentSourceGuid, out string noDeleteReason)
		{
			using (DbDataReader reader = ADOHelper.ExecuteReader(connection,
				"EXECUTE dbo.CanDeleteIncidentSource @IncidentSourceGUID = " +
				IncidentSourceGuid.GuidToQuotedStr()))
				if (reader.Read())
				{
					noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
					return SQLUtils.ReadLogicalInt(reader, "CanDelete");
				}
				else
					throw new Exception("No rows returned from CanDeleteIncidentSource stored procedure");
		}

		protected override void AddFieldValues(Renronia.Data.FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("IncidentSourceName", IncidentSourceName, FLEN_IncidentSourceName);
			values.AddFieldValue("IsActive", IsActive);
		}
	}

}
