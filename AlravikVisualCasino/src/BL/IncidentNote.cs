/*
 * Maps one note of an incident onto the IncidentNotes table through the DbObject base, with a
 * public flag or a set of clearance groups that set who may see it. Unlike the investigation
 * record, its Comments property reads and writes the full text, and the short Comments column is
 * derived from that text only when saving. Rows come from SetPropertiesWithReader, singly or
 * through FetchIncidentNoteList, and clearance groups arrive separately through FetchChildren.
 * IsVisible checks a single note for a given user directly in SQL, by joining the clearance groups
 * down to user memberships. ExcludeFromReport is stored with the note and round-trips through
 * load, clear and save.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using Renronia.Data;

using Renronia;

namespace Alravik.VisualCasino.BL
{
	public class IncidentNote : DbObject
	{
		#region Member variable

		private Guid incidentGUID = new Guid();
		private DateTime noteDate;
		private Guid createdByUserGUID = new Guid();
		/// <summary>
		/// Used only while a row is read, as the fallback when LargeComments is NULL.
		/// </summary>
		private string comments;
		private string largeComments;
		private bool isPublicClearance;
		private string clearanceSummaryCache;
		private bool excludeFromReport;
		private string createdByUserNameDep;
		private string createdByUserFullNameDep;
		private string createdByUserAssociateNumber;
		/// <summary>
		/// Starts empty; it is filled by SetDefaultClearance or replaced wholesale by FetchChildren
		/// for stored notes.
		/// </summary>
		private List<IncidentNoteClearanceGroup> clearanceGroups = new List<IncidentNoteClearanceGroup>();
		#endregion
		#region Constructors and Initializers

		public IncidentNote()
		{
			TableName = "IncidentNotes";
			RecordIDFieldName = "IncidentNoteGUID";
		}

		#endregion
		#region Properties
		public Guid IncidentNoteGUID
		{
			get { return RecordID; }
			set { RecordID = value; }
		}

		public Guid IncidentGUID
		{
			get { return incidentGUID; }
			set { incidentGUID = value; }
		}

		public DateTime NoteDate
		{
			get { return noteDate; }
			set { noteDate = value; }
		}

		public Guid CreatedByUserGUID
		{
			get { return createdByUserGUID; }
			set { createdByUserGUID = value; }
		}

		/// <summary>
		/// Gets or sets the Comments
		/// </summary>
		public string Comments
		{
			// Both accessors work on largeComments, so any length is kept in memory;
			// AddFieldValues shortens the copy written to the Comments column.
			get { return largeComments; }
			set { largeComments = value; }
		}

		/// <summary>
		/// Gets or sets the IsPublicClearance
		/// </summary>
		public bool IsPublicClearance
		{
			get { return isPublicClearance; }
			set { isPublicClearance = value; }
		}

		public string ClearanceSummaryCache
		{
			// An empty cache makes the getter build ClearanceSummary live; a non-empty stored
			// value is returned as is.
			get { return clearanceSummaryCache == "" ? ClearanceSummary : clearanceSummaryCache; }
			set { clearanceSummaryCache = value; }
		}

		/// <summary>
		/// No defaults means a public note; otherwise the note turns private and one new child per
		/// default group is appended after any existing groups. A null list throws on Count.
		/// </summary>
		public void SetDefaultClearance(List<ClearanceGroup> defaults)
		{
			if (defaults.Count == 0)
			{
				isPublicClearance = true;
				return;
			}
			isPublicClearance = false;
			foreach (ClearanceGroup group in defaults)
			{
				IncidentNoteClearanceGroup inGroup = new IncidentNoteClearanceGroup();
				inGroup.ClearanceGroupGUID = group.ClearanceGroupGUID;
				inGroup.ClearanceGroupName = group.ClearanceGroupName;
				clearanceGroups.Add(inGroup);
			}
		}

		/// <summary>
		/// Gets or sets the ExcludeFromReport
		/// </summary>
		public bool ExcludeFromReport
		{
			get { return excludeFromReport; }
			set { excludeFromReport = value; }
		}

		public string CreatedByUserNameDep
		{
			get { return createdByUserNameDep; }
			set { createdByUserNameDep = value; }
		}

		public string CreatedByUserFullNameDep
		{
			get { return createdByUserFullNameDep; }
			set { createdByUserFullNameDep = value; }
		}

		public string CreatedByUserAssociateNumber
		{
			get { return createdByUserAssociateNumber; }
			set { createdByUserAssociateNumber = value; }
		}

		public List<IncidentNoteClearanceGroup> ClearanceGroups
		{
			get { return clearanceGroups; }
		}

		public string ClearanceSummary
		{
			get
			{
				// A public note gets a fixed label regardless of its groups.
				if (IsPublicClearance)
					return "Public (All Users)";

				string result = "";
				foreach (IncidentNoteClearanceGroup group in ClearanceGroups)
				{
					// Groups flagged IsDeleted are skipped, so they do not appear in the summary.
					if (! group.IsDeleted)
						result = Toolkit.AddToken(result, group.ClearanceGroupName, ", ");
				}
				// ' (System Group)' is stripped before '(System Group)', so 'Audit (System Group)'
				// ends as 'Audit' without a trailing space.
				return result.Replace(" (System Group)", "").Replace("(System Group)", "");
			}
		}

		#endregion Properties
		#region DbObject overrides

		public override  void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);

			IncidentGUID = SQLUtils.ReadGuid(reader, "IncidentGUID");
			NoteDate = SQLUtils.ReadDateTime(reader, "NoteDate");
			CreatedByUserGUID = SQLUtils.ReadGuid(reader, "CreatedByUserGUID");
			comments = Toolkit.ReadNullableString(reader, "Comments");

			largeComments = Toolkit.ReadNullableString(reader, "LargeComments");
			// When LargeComments is NULL the short column is used instead, so a row holding only
			// the short column still shows its text.
			if (reader.IsDBNull(reader.GetOrdinal("LargeComments")))
			{
				largeComments = comments;
			}

			IsPublicClearance = SQLUtils.ReadLogicalInt(reader, "IsPublicClearance");
			clearanceSummaryCache = SQLUtils.ReadString(reader, "ClearanceSummaryCache");
			ExcludeFromReport = SQLUtils.ReadLogicalInt(reader, "ExcludeFromReport");
			CreatedByUserNameDep = SQLUtils.ReadString(reader, "CreatedByUserName");
			CreatedByUserFullNameDep = SQLUtils.ReadString(reader, "CreatedByUserFullName");
			CreatedByUserAssociateNumber = SQLUtils.ReadString(reader, "CreatedByUserAssociateNumber");
			// Groups are not in this row and stay empty until FetchChildren runs.
			ClearanceGroups.Clear();
		}

		public override void Clear()
		{
			base.Clear();
			IncidentGUID = System.Guid.Empty;
			// A cleared note is dated now, public, and included in reports.
			NoteDate = DateTime.Now;
			CreatedByUserGUID = System.Guid.Empty;
			comments = "";
			largeComments = "";
			IsPublicClearance = true;
			clearanceSummaryCache = "";
			ExcludeFromReport = false;
			CreatedByUserNameDep = "";
			CreatedByUserFullNameDep = "";
			CreatedByUserAssociateNumber = "";
			ClearanceGroups.Clear();
		}

		public override void FetchChildren(DbConnection con, DbTransaction tx)
		{
			base.FetchChildren(con, tx);

			// A note not in the database has no stored groups, so the list is just emptied.
			if (!InDatabase)
			{
				ClearanceGroups.Clear();
				return;
			}

			// A new list object replaces the old one, so references taken earlier from
			// ClearanceGroups go stale.
			this.clearanceGroups = IncidentNoteClearanceGroup.FetchIncidentNoteClearanceGroupList(con, tx, this.IncidentNoteGUID);
		}

		/// <summary>
		/// Returns the first group whose GUID matches, even one flagged IsDeleted, or null if none
		/// matches.
		/// </summary>
		public IncidentNoteClearanceGroup GetClearanceGroupByClearanceGroupGUID(Guid clearanceGroupGUID)
		{
			IncidentNoteClearanceGroup result = null;
			foreach (IncidentNoteClearanceGroup group in ClearanceGroups)
			{
				if (group.ClearanceGroupGUID.Equals(clearanceGroupGUID))
				{
					result = group;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Commits the base record first, then every group in list order.
		/// </summary>
		public override void CommitChildren()
		{
			base.CommitChildren();
			foreach (IncidentNoteClearanceGroup group in ClearanceGroups)
			{
				group.CommitChanges();
			}
		}

		// ======================================================
		// LIST FETCHERS
		// ======================================================

		/// <summary>
		/// Creates the select and from parts of the SQL statement to select all IncidentNote record fields
		/// </summary>
		/// <param name="maxResults"></param>
		/// <returns></returns>
		public static string GetPropertiesSelectFrom(int? maxResults)
		{
			// With maxResults 10 this yields 'SELECT TOP 10 IncidentNotes.*', a blank line, then
			// the FROM clause; with null there is no TOP.
			return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
		}

		/// <summary>
		/// Creates the select part of the SQL statement to select all IncidentNote record fields
		/// </summary>
		/// <param name="maxResults"></param>
		/// <returns></returns>
		public static string GetPropertiesSelect (int? maxResults)
		{
			string sql;
			if (maxResults.HasValue)
			{
				sql = "SELECT TOP " + maxResults.Value.ToString();
			}
			else
			{
				sql = "SELECT";
			}
			sql = sql + @" " + "IncidentNotes.*" + "\n";
			return sql;
		}

		/// <summary>
		/// Creates the from part of the SQL statement to select all IncidentNote record fields
		/// </summary>
		/// <returns></returns>
		public static string GetPropertiesFrom()
		{
			// Selects from SearchIncidentNotes aliased as IncidentNotes, so the 'IncidentNotes.*'
			// select list matches it.
			string sql = "FROM " + @"SearchIncidentNotes" + " AS " + "IncidentNotes" + "\n";
			return sql;
		}


		/// <summary>
		/// Returns true when at least one row ties this note to the user, or when the note is
		/// public; a note GUID with no row gives a count of 0 and so false.
		/// </summary>
		public static bool IsVisible(DbConnection connection, DbTransaction tx, Guid incidentNoteGuid,  Guid clearanceUserGuid)
		{
			using (DbCommand cmd = connection.CreateCommand())
			{
				cmd.Transaction = tx;
				// The LEFT JOIN keeps the note row even when the note has no clearance groups, so
				// a public note with no groups still counts. The nested INNER JOINs give a user
				// match only when the whole chain from note group to clearance group, group,
				// membership and user exists. A user reached through several groups adds several
				// rows, which only raises the count.
				cmd.CommandText = @"SELECT COUNT(*) AS Counter FROM IncidentNotes
LEFT JOIN IncidentNoteClearanceGroups
	INNER JOIN ClearanceGroups
		INNER JOIN ClearanceGroupGroups
			INNER JOIN Groups
				INNER JOIN UserGroups
					INNER JOIN Users
					ON Users.UserGUID = UserGroups.UserGuid
				ON UserGroups.GroupGuid = Groups.GroupGuid
			ON Groups.GroupGuid = ClearanceGroupGroups.GroupGuid
		ON ClearanceGroups.ClearanceGroupGuid = ClearanceGroupGroups.ClearanceGroupGuid
	ON IncidentNoteClearanceGroups.ClearanceGroupGuid = ClearanceGroups.ClearanceGroupGuid
ON IncidentNoteClearanceGroups.IncidentNoteGUID = IncidentNotes.IncidentNoteGuid
WHERE IncidentNotes.IncidentNoteGuid = @IncidentNoteGuid
AND (IsPublicClearance = 1 OR Users.UserGuid = @ClearanceUserGuid)" + "\r\n";
				SQLUtils.AddParameter(cmd, "@IncidentNoteGuid", incidentNoteGuid);
				// Guid.Empty is passed as a real value, not NULL, so it matches only a user with
				// that GUID; otherwise only public notes count.
				SQLUtils.AddParameter(cmd, "@ClearanceUserGuid", clearanceUserGuid);

				using (System.Data.Common.DbDataReader reader = cmd.ExecuteReader())
				{
					// COUNT(*) without GROUP BY returns exactly one row even when nothing matches,
					// so a single Read is enough.
					reader.Read();
					return SQLUtils.ReadInt(reader, "Counter") > 0;
				}
			}
		}

		/// <summary>
		/// Retrieves a list of IncidentNote for an incident
		/// </summary>
		/// <returns></returns>
		public static List<IncidentNote> FetchIncidentNoteList(DbConnection connection, DbTransaction tx,
			Guid IncidentGUID, Guid ClearanceUserGUID)
		{
			List<IncidentNote> itemList = new List<IncidentNote>();
			using (DbCommand cmd = connection.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = "FetchIncidentNotes";
				SQLUtils.AddParameter(cmd, "@" + "IncidentGUID", IncidentGUID);
				// An empty user GUID becomes a NULL typed as Guid, and the stored procedure
				// decides how NULL filters the notes.
				if (ClearanceUserGUID.Equals(Guid.Empty))
				{
					SQLUtils.AddParameter(cmd, "@" + "ClearanceUserGUID", System.DBNull.Value, ParameterDirection.Input, DbType.Guid);
				}
				else
				{
					SQLUtils.AddParameter(cmd, "@" + "ClearanceUserGUID", ClearanceUserGUID);
				}

				using (System.Data.Common.DbDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						IncidentNote item = new IncidentNote();
						// Each row fills a new note whose ClearanceGroups stays empty, since
						// children are not fetched here.
						item.SetPropertiesWithReader(reader);
						itemList.Add(item);
					}
				}
			}
			return itemList;
		}
		#endregion DbObject overrides

		#region DbObject Overrides
		protected override void AddFieldValues(FieldValuesList values)
		{
			// With this limit a 3000-character note writes its first 2028 characters to Comments
			// and all 3000 to LargeComments, and null text is written as null to both columns.
			int maxCommentsLenght = 2048;
			base.AddFieldValues(values);
			values.AddFieldValue("IncidentGUID", IncidentGUID);
			values.AddFieldValue("NoteDate", NoteDate);
			values.AddFieldValue("CreatedByUserGUID", CreatedByUserGUID);
			if (largeComments != null && largeComments.Length > maxCommentsLenght - 20)
				values.AddFieldValue("Comments", largeComments.Substring(0, maxCommentsLenght - 20));
			else
				values.AddFieldValue("Comments", largeComments);
			values.AddFieldValue("LargeComments", largeComments);
			values.AddFieldValue("IsPublicClearance", IsPublicClearance);
			values.AddFieldValue("ClearanceSummaryCache", ClearanceSummaryCache, 500);
			values.AddFieldValue("ExcludeFromReport", ExcludeFromReport);
		}

		protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.SaveChildren(con, tx, commitChanges);
			foreach (IncidentNoteClearanceGroup item in this.ClearanceGroups)
			{
				// A group whose parent GUID is still empty is linked to this note before saving; a
				// group that already has a parent keeps it.
				if (item.IncidentNoteGUID == Guid.Empty)
					item.IncidentNoteGUID = IncidentNoteGUID;
				item.Save(con, tx, commitChanges);
			}
		}

		protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.DeleteChildren(con, tx, commitChanges);
			// Each pass marks the first group deleted, saves it and then removes it, so the loop
			// ends when the list is empty. A failing Save leaves the remaining groups in place.
			while (this.ClearanceGroups.Count > 0)
			{
				IncidentNoteClearanceGroup item = this.ClearanceGroups[0];
				item.IsDeleted = true;
				item.Save(con, tx, commitChanges);
				this.ClearanceGroups.Remove(item);
			}
		}
		#endregion
	}
}
