/*
 * Maps one row linking an incident to a clearance group onto a DbObject. The row lives in table
 * IncidentClearanceGroups and is keyed by IncidentClearanceGroupGUID.
 * FetchIncidentClearanceGroupList runs the FetchIncidentClearanceGroups stored procedure for one
 * incident and fills one object per row through SetPropertiesWithReader. The SELECT/FROM helpers
 * give callers query text that reads the SearchIncidentClearanceGroups source under the table's
 * name. Saving sends only the two GUIDs through AddFieldValues, so ClearanceGroupName is filled on
 * read but is not among the saved values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using GalnoBex.Controls;
using GalnoBex.Data;

using Renronia;
using Renronia.Data;




namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Fields for IncidentClearanceGroup object
	/// </summary>
	public class IncidentClearanceGroup : Renronia.Data.DbObject
	{
		#region Properties

		private Guid incidentGUID;	// can set this to guid.empty to unset
		private Guid clearanceGroupGUID;
		private string clearanceGroupName;

		/// <summary>
		/// Reads and writes the base RecordID rather than a field of its own, so this property and
		/// RecordID are always the same value.
		/// </summary>
		public Guid IncidentClearanceGroupGUID
		{
			get { return RecordID; }
			set { RecordID = value; }
		}

		public Guid IncidentGUID
		{
			get { return incidentGUID; }
			set { incidentGUID = value; }
		}

		public Guid ClearanceGroupGUID
		{
			get { return clearanceGroupGUID; }
			set { clearanceGroupGUID = value; }
		}

		public string ClearanceGroupName
		{
			get { return clearanceGroupName; }
			set { clearanceGroupName = value; }
		}
		#endregion // Properties

		public IncidentClearanceGroup()
		{
			TableName = "IncidentClearanceGroups";
			RecordIDFieldName = "IncidentClearanceGroupGUID";
		}

		/// <summary>
		/// Base columns are read first, then this type's three columns by name. The reader must be
		/// on a row whose result has IncidentGUID, ClearanceGroupGUID and ClearanceGroupName.
		/// </summary>
		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			IncidentGUID = SQLUtils.ReadGuid(reader, "IncidentGUID");
			ClearanceGroupGUID = SQLUtils.ReadGuid(reader, "ClearanceGroupGUID");
			ClearanceGroupName = SQLUtils.ReadString(reader, "ClearanceGroupName");
		}

		public override void Clear()
		{
			base.Clear();
			IncidentGUID = Guid.Empty;
			ClearanceGroupGUID = Guid.Empty;
			ClearanceGroupName = "";
		}

		#region Fetch children objects
		public override void FetchChildren(DbConnection con, DbTransaction tx)
		{
			base.FetchChildren(con, tx);
		}
		#endregion // Fetch children objects

		#region Select From

		public static string GetPropertiesSelectFrom(int? maxResults)
		{
			return GetPropertiesSelect(maxResults) + "\n" +
				GetPropertiesFrom();
		}

		/// <summary>
		/// With maxResults 5 this returns "SELECT TOP 5 IncidentClearanceGroups.*" and a newline;
		/// with null the TOP clause is left out.
		/// </summary>
		public static string GetPropertiesSelect(int? maxResults)
		{
			string ret = "SELECT";
			if (maxResults.HasValue)
			{
				ret = "SELECT TOP " + maxResults.Value.ToString();
			}
			ret += " IncidentClearanceGroups.*\n";
			return ret;
		}

		public static string GetPropertiesFrom()
		{
			// The search source is aliased to the table name, so the "IncidentClearanceGroups.*"
			// column list and any WHERE text a caller appends can refer to
			// IncidentClearanceGroups.
			string ret =
				"FROM SearchIncidentClearanceGroups AS IncidentClearanceGroups\n";
			return ret;
		}

		#endregion // Select From


		#region Save/Delete

		public override void CommitChildren()
		{
			base.CommitChildren();
		}

		/// <summary>
		/// Runs the CanDeleteIncidentClearanceGroup procedure on the connection with no transaction
		/// and reads only the first row. Returns its CanDelete flag with the reason in
		/// noDeleteReason; a result with no rows throws instead of returning false.
		/// </summary>
		public static bool CanDelete(DbConnection connection, Guid IncidentClearanceGroupGUID, out string noDeleteReason)
		{
			using (DbDataReader reader = ADOHelper.ExecuteReader(connection,
				"EXECUTE dbo.CanDeleteIncidentClearanceGroup @IncidentClearanceGroupGUID = " +
				IncidentClearanceGroupGUID.GuidToQuotedStr()))
			{
				if (reader.Read())
				{
					noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
					return SQLUtils.ReadLogicalInt(reader, "CanDelete");
				}
				else
					throw new Exception("No rows returned from CanDeleteIncidentClearanceGroup stored procedure");
			}
		}

		#endregion // Save/Delete

		#region Fetch by parent

		/// <summary>
		/// Fetches the list of names from the stored procedure.
		/// </summary>
		public static List<IncidentClearanceGroup> FetchIncidentClearanceGroupList(DbConnection connection, DbTransaction tx, Guid IncidentGUID)
		{
			var ret = new List<IncidentClearanceGroup>();
			// The command is disposed in the finally block even when the reader throws. The list
			// comes back empty when the incident has no rows, and otherwise holds them in the
			// order the procedure returns them.
			DbCommand cmd = connection.CreateCommand();
			cmd.Transaction = tx;
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "FetchIncidentClearanceGroups";
			SQLUtils.AddParameter(cmd, "@IncidentGUID", IncidentGUID);
			try
			{
				using (DbDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						var row = new IncidentClearanceGroup();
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

		#endregion Fetch by parent


		#region AddFieldValues and children save/delete

		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("IncidentGUID", IncidentGUID);
			values.AddFieldValue("ClearanceGroupGUID", ClearanceGroupGUID);
		}

		/// <summary>
		/// The empty override replaces the base BeforeSave, so no base step runs here before a
		/// save.
		/// </summary>
		protected override void BeforeSave(DbConnection con, DbTransaction tx)
		{
		}

		protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.SaveChildren(con, tx, commitChanges);
		}

		protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.DeleteChildren(con, tx, commitChanges);
		}

		#endregion //AddFieldValues and children save/delete
	}

}
