/*
 * Maps one row that links a checklist to a clearance group onto a DbObject. It loads the row from
 * the SearchChecklistClearanceGroups view, and AddFieldValues passes on only the two link GUIDs.
 * FetchChecklistClearanceGroupList runs a stored procedure for one checklist and fills a new
 * object per row through SetPropertiesWithReader. Other callers can build their own query from
 * GetPropertiesSelect and GetPropertiesFrom, which GetPropertiesSelectFrom joins with a newline.
 * CanDelete asks a separate stored procedure whether a record may be removed, and why not.
 */
using System;
using System.Collections.Generic;
using Renronia;
using Renronia.Data;
using System.Windows.Forms;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Web;


namespace Alravik.VisualCasino.BL
{
	class ChecklistClearanceGroup : DbObject
	{
		#region Private Member Variables
		private Guid checklistGUID;
		private Guid clearanceGroupGUID;
		private string clearanceGroupName;
		#endregion			
		#region Public Properties
		/**************************************************************/
		public Guid ChecklistClearanceGroupGUID
		{
			// The primary key is held by the base class as RecordID, so this property and RecordID
			// always hold the same value.
			get { return RecordID; }
			set { RecordID = value; }
		}
		/**************************************************************/
		public Guid ChecklistGUID
		{
			get
			{
				return checklistGUID;
			}
			set
			{
				checklistGUID = value;
			}
		}
		/**************************************************************/
		public Guid ClearanceGroupGUID
		{
			get
			{
				return clearanceGroupGUID;
			}
			set
			{
				clearanceGroupGUID = value;
			}
		}
		/**************************************************************/
		public string ClearanceGroupName
		{
			get
			{
				return clearanceGroupName;
			}
			set
			{
				clearanceGroupName = value;
			}
		}
		/**************************************************************/
		public ChecklistClearanceGroup()
		{
			// TableName and RecordIDFieldName tell the base DbObject which table and key column
			// this record belongs to.
			TableName = "ChecklistClearanceGroups";
			RecordIDFieldName = "ChecklistClearanceGroupGUID";
		}
		/**************************************************************/
		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			ChecklistGUID = SQLUtils.ReadGuid(reader, "ChecklistGUID");
			ClearanceGroupGUID = SQLUtils.ReadGuid(reader, "ClearanceGroupGUID");
			// ClearanceGroupName is only read here; AddFieldValues does not pass it on.
			ClearanceGroupName = SQLUtils.ReadString(reader, "ClearanceGroupName");			
		}
		/**************************************************************/
		public override void Clear()
		{
			base.Clear();
			ChecklistGUID = Guid.Empty;
			ClearanceGroupGUID = Guid.Empty;
			ClearanceGroupName = "";
		}
		/**************************************************************/		
		/// <summary>
		/// Fetch all of the child DbObjects that are owned by this object.
		/// </summary>
		public override void FetchChildren(DbConnection con, DbTransaction tx)
		{
			base.FetchChildren(con, tx);
		}
		/**************************************************************/
		/// <summary>
		/// Get a SQL SELECT ... FROM expression, limited to maxResults rows when given
		/// </summary>
		public static string GetPropertiesSelectFrom(int? maxResults)
		{
			return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
		}
		/**************************************************************/
		/// <summary>
		/// Get a SQL SELECT expression, limited to maxResults rows when given
		/// </summary>
		public static string GetPropertiesSelect(int? maxResults)
		{
			// Example: maxResults 5 gives "SELECT TOP 5 ChecklistClearanceGroups.*", and null
			// gives a SELECT with no row limit.
			string result = (maxResults == null) ? "SELECT" : "SELECT TOP " + maxResults.Value.ToString();

			result += " ChecklistClearanceGroups.*\n";

			return result;
		}
		/**************************************************************/
		public static string GetPropertiesFrom()
		{
			// The view is aliased to the table name, so the ChecklistClearanceGroups.* select list
			// and any conditions a caller adds can name columns as if they read the table itself.
			return "FROM SearchChecklistClearanceGroups AS ChecklistClearanceGroups\n";
		}
		/**************************************************************/
		public override void CommitChildren()
		{
			base.CommitChildren();			
		}
		/**************************************************************/
		public static bool CanDelete(DbConnection connection, Guid ChecklistClearanceGroupGUID, out string noDeleteReason)
		{
			// The procedure must return at least one row with CanDelete and NoDeleteReason
			// columns, and only the first row is used. noDeleteReason is assigned only on that
			// path, because an empty result throws instead.
			string sql = "EXECUTE dbo.CanDeleteChecklistClearanceGroup @ChecklistClearanceGroupGUID = " + Toolkit.GuidToQuotedStr(ChecklistClearanceGroupGUID);

			using (DbDataReader reader = ADOHelper.ExecuteReader(connection, sql))
			{
				if (reader.Read())
				{
					noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
					return SQLUtils.ReadLogicalInt(reader, "CanDelete");
				}
				else
				{
					throw new Exception("No rows returned from CanDeleteChecklistClearanceGroup stored procedure");
				}
			}
		}
		/**************************************************************/
		public static List<ChecklistClearanceGroup> FetchChecklistClearanceGroupList(DbConnection connection, DbTransaction tx, Guid ChecklistGUID)
		{
			List<ChecklistClearanceGroup> result = new List<ChecklistClearanceGroup>();
				
			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = "FetchChecklistClearanceGroups";

				// Rows come back in the order the stored procedure returns them. Each row becomes
				// a new object in the list, so no matching rows gives an empty list, not null.
				SQLUtils.AddParameter(command, "@ChecklistGUID", ChecklistGUID);

				using (DbDataReader reader = command.ExecuteReader())
					while (reader.Read())
					{
						ChecklistClearanceGroup newObject = new ChecklistClearanceGroup();
						newObject.SetPropertiesWithReader(reader);
						result.Add(newObject);
					}
			}
			return result;
		}
		/**************************************************************/
		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);		
			// Only the two link GUIDs are added here; the group name travels one way, from the
			// view to the object.
			values.AddFieldValue("ChecklistGUID", ChecklistGUID);
			values.AddFieldValue("ClearanceGroupGUID", ClearanceGroupGUID);			
		}

		protected override void BeforeSave(DbConnection con, DbTransaction tx)
		{
		}
		/**************************************************************/
		protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.SaveChildren(con, tx, commitChanges);
		}

		protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.DeleteChildren(con, tx, commitChanges);
		}


		#endregion
	}
}
