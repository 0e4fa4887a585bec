/*
 * Maps one investigation entry of an incident onto the IncidentInvestigations table through the
 * DbObject base, together with the clearance groups that, along with a public flag, set its
 * visibility. Rows are loaded by SetPropertiesWithReader, either one at a time or in bulk through
 * FetchIncidentInvestigationList. That method leaves the group list empty until FetchChildren
 * loads it. On save, AddFieldValues supplies the column values, and SaveChildren and
 * DeleteChildren carry the group list along with the parent record. The full text lives in
 * largeComments, and a shortened copy of it is written to the Comments column.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using Renronia.Data;

using Renronia;

namespace Alravik.VisualCasino.BL
{
	public class IncidentInvestigation : DbObject
	{
		/// <summary>
		/// Base size for the short text: the Comments getter keeps 2048 - 48 = 2000 characters, and
		/// AddFieldValues caps the column at 2048 - 20 = 2028.
		/// </summary>
		public const int FLEN_Comments = 2048;
		#region Member variable

		private Guid incidentGUID = new Guid();
		private DateTime noteDate;
		private Guid createdByUserGUID = new Guid();
		/// <summary>
		/// Holds the Comments column only while a row is read, as the fallback for a NULL
		/// LargeComments; no property exposes it.
		/// </summary>
		private string comments;
		private string largeComments;
		private bool isPublicClearance;
		private string clearanceSummaryCache;
		private string createdByUserNameDep;
		private string createdByUserFullNameDep;
		private string createdByUserAssociateNumber;
		/// <summary>
		/// Starts empty and is filled by SetDefaultClearance or, for stored records, by
		/// FetchChildren, which swaps in a new list instance.
		/// </summary>
		private List<IncidentInvestigationClearanceGroup> clearanceGroups = new List<IncidentInvestigationClearanceGroup>();
		#endregion
		#region Constructors and Initializers

		public IncidentInvestigation()
		{
			TableName = "IncidentInvestigations";
			RecordIDFieldName = "IncidentInvestigationGUID";
		}

		#endregion
		#region Properties
		public Guid IncidentInvestigationGUID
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
		/// Gets the Comments, truncated to fit the short comments field
		/// </summary>
		private string Comments
		{
			// A null largeComments stays null; text of 2500 characters comes back as its first
			// 2000, while text of 2000 or fewer is returned whole.
			get { return largeComments != null && largeComments.Length>FLEN_Comments-48?largeComments.Substring(0,FLEN_Comments-48): largeComments; }
		}

		public string SmallComments
		{
			get { return Comments; }
		}

		public string LargeComments
		{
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
			// An empty cache falls back to building ClearanceSummary live; any other stored value
			// is returned unchanged.
			get { return clearanceSummaryCache == "" ? ClearanceSummary : clearanceSummaryCache; }
			set { clearanceSummaryCache = value; }
		}

		/// <summary>
		/// An empty list makes the record public and adds nothing; otherwise the record becomes
		/// private and one new child per default group is appended to any groups already present. A
		/// null list throws, since Count is read first.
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
				IncidentInvestigationClearanceGroup ciiGroup = new IncidentInvestigationClearanceGroup();
				ciiGroup.ClearanceGroupGUID = group.ClearanceGroupGUID;
				ciiGroup.ClearanceGroupName = group.ClearanceGroupName;
				clearanceGroups.Add(ciiGroup);
			}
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

		public List<IncidentInvestigationClearanceGroup> ClearanceGroups
		{
			get { return clearanceGroups; }
		}

		public string ClearanceSummary
		{
			get
			{
				// A public record reports a fixed label and ignores its group list entirely.
				if (IsPublicClearance)
					return "Public (All Users)";

				string result = "";
				foreach (IncidentInvestigationClearanceGroup group in ClearanceGroups)
				{
					// Groups flagged IsDeleted are left out, so the summary lists only groups that
					// are kept.
					if (! group.IsDeleted)
						result = Toolkit.AddToken(result, group.ClearanceGroupName, ", ");
				}
				// The spaced suffix is removed before the bare one, so 'Security (System Group)'
				// becomes 'Security' with no trailing space.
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
			// A row whose LargeComments is NULL falls back to the Comments column, so a row that
			// carries only the short column still shows its text.
			if (reader.IsDBNull(reader.GetOrdinal("LargeComments")))
			{
				largeComments = comments;
			}

			IsPublicClearance = SQLUtils.ReadLogicalInt(reader, "IsPublicClearance");
			ClearanceSummaryCache = SQLUtils.ReadString(reader, "ClearanceSummaryCache");
			CreatedByUserNameDep = SQLUtils.ReadString(reader, "CreatedByUserName");
			CreatedByUserFullNameDep = SQLUtils.ReadString(reader, "CreatedByUserFullName");
			CreatedByUserAssociateNumber = SQLUtils.ReadString(reader, "CreatedByUserAssociateNumber");
			// Clearance groups are not part of this row; they stay empty until FetchChildren loads
			// them.
			ClearanceGroups.Clear();
		}

		public override void Clear()
		{
			base.Clear();
			IncidentGUID = System.Guid.Empty;
			// A cleared record is dated now and is public by default.
			NoteDate = DateTime.Now;
			CreatedByUserGUID = System.Guid.Empty;
			comments = "";
			largeComments = "";
			IsPublicClearance = true;
			ClearanceSummaryCache = "";
			CreatedByUserNameDep = "";
			CreatedByUserFullNameDep = "";
			CreatedByUserAssociateNumber = "";
			ClearanceGroups.Clear();
		}

		public override void FetchChildren(DbConnection con, DbTransaction tx)
		{
			base.FetchChildren(con, tx);

			// A record not yet stored has no children to load, so the list is only emptied.
			if (!InDatabase)
			{
				ClearanceGroups.Clear();
				return;
			}

			// This assigns a new list instead of refilling the old one, so a reference taken
			// earlier from ClearanceGroups no longer reflects this record.
			this.clearanceGroups = IncidentInvestigationClearanceGroup.FetchIncidentInvestigationClearanceGroupList(con, tx, this.IncidentInvestigationGUID);
		}

		/// <summary>
		/// Returns the first group with a matching GUID, even one flagged IsDeleted, or null when
		/// no group matches.
		/// </summary>
		public IncidentInvestigationClearanceGroup GetClearanceGroupByClearanceGroupGUID(Guid clearanceGroupGUID)
		{
			IncidentInvestigationClearanceGroup result = null;
			foreach (IncidentInvestigationClearanceGroup group in ClearanceGroups)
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
		/// Runs the base commit first, then CommitChanges on every group in list order.
		/// </summary>
		public override void CommitChildren()
		{
			base.CommitChildren();
			foreach (IncidentInvestigationClearanceGroup group in ClearanceGroups)
			{
				group.CommitChanges();
			}
		}

		// ======================================================
		// LIST FETCHERS
		// ======================================================

		/// <summary>
		/// Creates the select and from parts of the SQL statement to select all IncidentInvestigation record fields
		/// </summary>
		/// <param name="maxResults"></param>
		/// <returns></returns>
		public static string GetPropertiesSelectFrom(int? maxResults)
		{
			// With maxResults 50 this yields 'SELECT TOP 50 IncidentInvestigations.*', a blank
			// line, then the FROM clause.
			return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
		}

		/// <summary>
		/// Creates the select part of the SQL statement to select all IncidentInvestigation record fields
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
			sql = sql + @" " + "IncidentInvestigations.*" + "\n";
			return sql;
		}

		/// <summary>
		/// Creates the from part of the SQL statement to select all IncidentInvestigation record fields
		/// </summary>
		/// <returns></returns>
		public static string GetPropertiesFrom()
		{
			// Reads from SearchIncidentInvestigations under the alias IncidentInvestigations, so
			// the 'IncidentInvestigations.*' select list resolves against that source.
			string sql = "FROM " + @"SearchIncidentInvestigations" + " AS " + "IncidentInvestigations" + "\n";
			return sql;
		}

		/// <summary>
		/// Retrieves a list of IncidentInvestigation for an incident
		/// </summary>
		/// <returns></returns>
		public static List<IncidentInvestigation> FetchIncidentInvestigationList(DbConnection connection, DbTransaction tx,
			Guid IncidentGUID, Guid ClearanceUserGUID)
		{
			List<IncidentInvestigation> itemList = new List<IncidentInvestigation>();
			using (DbCommand cmd = connection.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = "FetchIncidentInvestigations";
				SQLUtils.AddParameter(cmd, "@" + "IncidentGUID", IncidentGUID);
				// An empty user GUID is sent as a NULL typed as Guid rather than as a zero GUID;
				// the stored procedure decides what NULL means.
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
						IncidentInvestigation item = new IncidentInvestigation();
						// Each row fills a fresh object, and ClearanceGroups stays empty on every
						// item because FetchChildren is not called here.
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
			base.AddFieldValues(values);
			values.AddFieldValue("IncidentGUID", IncidentGUID);
			values.AddFieldValue("NoteDate", NoteDate);
			values.AddFieldValue("CreatedByUserGUID", CreatedByUserGUID);
			// Comments already holds at most 2000 characters, and this check caps the short column
			// at 2028.
			if (Comments != null && Comments.Length > FLEN_Comments-20)
				values.AddFieldValue("Comments", Comments.Substring(0, FLEN_Comments-20));
			else
				values.AddFieldValue("Comments", Comments);
			// The full text always goes to LargeComments, whatever its length.
			values.AddFieldValue("LargeComments", LargeComments);
			values.AddFieldValue("IsPublicClearance", IsPublicClearance);
			values.AddFieldValue("ClearanceSummaryCache", ClearanceSummaryCache, 500);
		}

		protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.SaveChildren(con, tx, commitChanges);
			foreach (IncidentInvestigationClearanceGroup item in this.ClearanceGroups)
			{
				// A group whose parent GUID is still empty is linked to this record before it is
				// saved; a group that is already linked keeps its GUID.
				if (item.IncidentInvestigationGUID == Guid.Empty)
					item.IncidentInvestigationGUID = IncidentInvestigationGUID;
				item.Save(con, tx, commitChanges);
			}
		}

		protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.DeleteChildren(con, tx, commitChanges);
			// Each pass marks the first group deleted, saves it and then removes it. If a Save
			// throws, that group and all groups after it remain in the list.
			while (this.ClearanceGroups.Count > 0)
			{
				IncidentInvestigationClearanceGroup item = this.ClearanceGroups[0];
				item.IsDeleted = true;
				item.Save(con, tx, commitChanges);
				this.ClearanceGroups.Remove(item);
			}
		}
		#endregion
	}
}
