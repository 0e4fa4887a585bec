/*
 * Keeps incident attachments and the clearance groups that decide who may see them, and moves both
 * between objects and the IncidentAttachments and IncidentAttachmentClearanceGroups tables.
 * IncidentAttachment holds one row's fields, plus file and thumbnail bytes and its list of group
 * links, while IncidentAttachmentDb builds the SQL and copies reader columns into it. The usual
 * save order is Save first, since inserting an attachment with an empty id assigns its Guid.
 * SaveFile, SaveThumbnail and SaveClearanceGroups come after, because each one finds the row or
 * parent through that id. IncidentEnums turns incident status and stage values into display text
 * and combo box items.
 */
using System;
using System.IO;
using Renronia;
using Renronia.Data;
using Renronia.Controls;
using GalnoBex;
using GalnoBex.Data;
using GalnoBex.Utils;
using GalnoBex.Controls;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;

namespace Alravik.VisualCasino.BL {
#region Classes

#region IncidentAttachment
	/// <summary>
	/// One attachment row with its optional file content, thumbnail and clearance links;
	/// IsPublicClearance set to true means the clearance group list is not consulted for the
	/// summary.
	/// </summary>
	public class IncidentAttachment : IAttachment, IThumbnail, IClearanceParent<IncidentAttachmentClearanceGroup>, IClearanceParent, IAttachmentReport
	{
		private Guid incidentAttachmentGuid;

		public Guid IncidentAttachmentGuid
		{
			get { return incidentAttachmentGuid;}
			set { incidentAttachmentGuid = value; }
		}

		private Guid incidentGuid;

		public Guid IncidentGuid
		{
			get { return incidentGuid;}
			set { incidentGuid = value; }
		}

		private string fileName = "";

		public string FileName
		{
			get { return fileName;}
			set { fileName = value; }
		}

		private string description = "";

		public string Description
		{
			get { return description;}
			set { description = value; }
		}

		private int attachmentSize;

		public int AttachmentSize
		{
			get { return attachmentSize;}
			set { attachmentSize = value; }
		}

		private DateTime creationDate;

		public DateTime CreationDate
		{
			get { return creationDate;}
			set { creationDate = value; }
		}

		private bool isPublicClearance;

		public bool IsPublicClearance
		{
			get { return isPublicClearance;}
			set { isPublicClearance = value; }
		}

		/// <summary>
		/// Summary text as last read from the ClearanceSummaryCache column; it is the fallback when
		/// no clearance groups have been loaded.
		/// </summary>
		private string clearanceSummaryCache;

		public string ClearanceSummaryCache
		{
			// An empty cache defers to the live ClearanceSummary; a null cache is returned as
			// null, since only "" takes the first branch.
			get { if (clearanceSummaryCache == "")
					return ClearanceSummary;
				else
					return clearanceSummaryCache;
			}
			set { clearanceSummaryCache = value; }
		}

		private bool includeInReport;

		public bool IncludeInReport
		{
			get { return includeInReport;}
			set { includeInReport = value; }
		}


		/// <summary>
		/// Builds the text stored in ClearanceSummaryCache on every insert or update, through
		/// AddTextParameters.
		/// </summary>
		public string ClearanceSummary
		{
			get 
			{  
				// Public clearance wins over any groups in the list.
				if (IsPublicClearance)
				{
					return "Public (All Users)";
				}
				string result = "";

				// With no groups loaded, for example right after a list query that never called
				// FetchClearanceGroups, the value read from the database is returned, so saving
				// such an object writes the same summary back.
				if (this.clearanceGroups.Count == 0)
					return clearanceSummaryCache;

				foreach(IncidentAttachmentClearanceGroup clearanceGroup in this.ClearanceGroups)
				{
					// Links flagged IsDeleted are left out of the summary even though they stay in
					// the list.
					if (!clearanceGroup.IsDeleted)
						result = Toolkit.AddToken(result, clearanceGroup.ClearanceGroupName, ", ");
				}
				// Removes the " (System Group)" suffix, then any bare "(System Group)" left over,
				// so "Audit (System Group)" is shown as "Audit".
				return result.Replace(" (System Group)", "").Replace("(System Group)", "");
			}
		}

		/// <summary>
		/// An empty list makes the attachment public. Otherwise each default group is appended as a
		/// new link carrying only the group id and name. Existing links are not cleared first, and
		/// the parent id is filled in later by SaveClearanceGroups.
		/// </summary>
		public void SetDefaultClearance(List<ClearanceGroup> defaults)
		{
			if (defaults.Count == 0)
			{
				this.IsPublicClearance = true;
				return;
			}

			this.IsPublicClearance = false;
			foreach(ClearanceGroup cg in defaults)
			{
				IncidentAttachmentClearanceGroup iacg = new IncidentAttachmentClearanceGroup();
				iacg.ClearanceGroupGUID = cg.ClearanceGroupGUID;
				iacg.ClearanceGroupName = cg.ClearanceGroupName;
				clearanceGroups.Add(iacg);
			}
		}

		/// <summary>
		/// Initialised here so ClearFields, which the constructor calls, can Clear it. The list
		/// itself is never replaced, so callers can hold on to the reference returned by
		/// ClearanceGroups.
		/// </summary>
		private List<IncidentAttachmentClearanceGroup> clearanceGroups = new List<IncidentAttachmentClearanceGroup>();

		public List<IncidentAttachmentClearanceGroup> ClearanceGroups
		{
			get
			{
				return clearanceGroups;
			}
		}

		private byte[] fileBytes;

		public byte[] FileBytes
		{
			get { return fileBytes; }
			set { fileBytes = value; }
		}

		/// <summary>
		/// Alternative to FileBytes for large content; SaveFile uses it only when FileBytes has no
		/// bytes, and LoadFile fills it when called with useStream.
		/// </summary>
		public Stream FileStreamTemp
		{
			get;
			set;
		}

		private byte[] thumbnail;

		public byte[] Thumbnail
		{
			// Lazily encodes ThumbnailImage as JPEG the first time the bytes are asked for and
			// keeps the result. Setting ThumbnailImage afterwards does not refresh the bytes
			// unless thumbnail is first set back to null.
			get
			{
				if (this.thumbnail == null)
					if (this.thumbnailImage != null)
					{
						using (MemoryStream ms = new MemoryStream())
                        {
							this.thumbnailImage.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
							this.thumbnail = ms.ToArray();
                        }
					}
				return thumbnail; 
			}
			set { thumbnail = value; }
		}		

		private System.Drawing.Image thumbnailImage;

		public System.Drawing.Image ThumbnailImage
		{
			get
			{
				return thumbnailImage;
			}
			set { thumbnailImage = value; }
		}

		/// <summary>
		/// Resets every field, so a new object starts public, not included in the report, stamped
		/// with the current time and with no id.
		/// </summary>
		public IncidentAttachment()
		{
			ClearFields();
		}

		/// <summary>
		/// Nulls thumbnail but leaves thumbnailImage, so a later Thumbnail read re-encodes any
		/// image that is still set.
		/// </summary>
		public void ClearFields()
		{
			this.incidentAttachmentGuid = Guid.Empty;
			this.incidentGuid = Guid.Empty;
			this.fileName = "";
			this.description = "";
			this.attachmentSize = 0;
			this.creationDate = DateTime.Now;
			this.fileBytes = null;
			this.thumbnail = null;
			this.includeInReport = false;
			this.IsPublicClearance = true;
			this.clearanceSummaryCache = "";
			this.clearanceGroups.Clear();
		}

		/// <summary>
		/// Linear search that returns the first link with the given group id, deleted or not, or
		/// null when none matches.
		/// </summary>
		public IncidentAttachmentClearanceGroup GetClearanceGroupByClearanceGroupGUID(Guid clearanceGroupGUID)
		{
			IncidentAttachmentClearanceGroup result = null;
			foreach(IncidentAttachmentClearanceGroup iacg in this.ClearanceGroups)
			{
				if (iacg.ClearanceGroupGUID.Equals(clearanceGroupGUID))
				{
					result = iacg;
					break;
				}
			}
			return result;
		}
	}
#endregion

#region IncidentAttachmentDb
	/// <summary>
	/// Static data access for IncidentAttachment. Every method works on the connection and
	/// transaction it is given, so several calls can share one transaction.
	/// </summary>
	public class IncidentAttachmentDb
	{
		/// <summary>
		/// Column list matching what SetPropertiesWithReader reads; the Attachment and Thumbnail
		/// blob columns are left out and are loaded separately.
		/// </summary>
		public static string GetPropertiesSelect()
		{
			return @"SELECT IncidentAttachments.IncidentAttachmentGuid
, IncidentAttachments.IncidentGuid
, IncidentAttachments.FileName
, IncidentAttachments.Description
, IncidentAttachments.AttachmentSize
, IncidentAttachments.CreationDate
, IncidentAttachments.IsPublicClearance
, IncidentAttachments.ClearanceSummaryCache
, IncidentAttachments.IncludeInReport
";
		}

		public static string GetPropertiesFrom()
		{
			return "FROM IncidentAttachments \n";
		}

		public static string GetPropertiesSelectFrom()
		{
			return GetPropertiesSelect() + " \n " + GetPropertiesFrom();
		}

		/// <summary>
		/// Copies one reader row into the object by column name; any SELECT used with it must
		/// return all nine columns.
		/// </summary>
		public static void SetPropertiesWithReader(DbDataReader reader, IncidentAttachment incidentAttachment)
		{
			incidentAttachment.IncidentAttachmentGuid = SQLUtils.ReadGuid(reader, "IncidentAttachmentGuid");
			incidentAttachment.IncidentGuid = SQLUtils.ReadGuid(reader, "IncidentGuid");
			incidentAttachment.FileName = SQLUtils.ReadString(reader, "FileName");
			incidentAttachment.Description = SQLUtils.ReadString(reader, "Description");
			incidentAttachment.AttachmentSize = SQLUtils.ReadInt(reader, "AttachmentSize");
			incidentAttachment.CreationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
			incidentAttachment.IsPublicClearance = SQLUtils.ReadLogicalInt(reader, "IsPublicClearance");
			incidentAttachment.ClearanceSummaryCache = SQLUtils.ReadString(reader, "ClearanceSummaryCache");
			incidentAttachment.IncludeInReport = SQLUtils.ReadLogicalInt(reader, "IncludeInReport");
		}

		/// <summary>
		/// The WHERE clause is built by putting the quoted id string into the SQL text.
		/// </summary>
		public static bool Refresh(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment, Guid incidentAttachmentGuid)
		{
			string where = "WHERE IncidentAttachments.IncidentAttachmentGuid = " + incidentAttachmentGuid.ToQuotedString();
			return Refresh(connection, trans, incidentAttachment, where);
		}

		public static bool Refresh(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment)
		{
			return Refresh(connection, trans, incidentAttachment, incidentAttachment.IncidentAttachmentGuid);
		}

		/// <summary>
		/// The where string must start with WHERE because it is appended directly after FROM. Only
		/// the first row is read. When no row matches, false is returned and the object is left
		/// unchanged. The reader is closed in finally even if mapping throws.
		/// </summary>
		public static bool Refresh(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment, string where)
		{
			DbCommand cmd = connection.CreateCommand();
			cmd.CommandText = GetPropertiesSelectFrom() + where;
			cmd.Transaction = trans;
			DbDataReader reader = cmd.ExecuteReader();
			try
			{
				if (reader.Read())
				{
					SetPropertiesWithReader(reader, incidentAttachment);
					return true;
				}
				else
					return false;
			}
			finally
			{
				reader.Close();
			}
		}

		/// <summary>
		/// Returns null rather than an empty object when no row has the id.
		/// </summary>
		public static IncidentAttachment Create(DbConnection connection, DbTransaction trans, Guid incidentAttachmentGuid)
		{
			IncidentAttachment incidentAttachment = new IncidentAttachment();
			if (Refresh(connection, trans, incidentAttachment, incidentAttachmentGuid))
				return incidentAttachment;
			else
				return null;
		}

		/// <summary>
		/// For an insert, an empty id is replaced by a new Guid on the object itself, so after Save
		/// the caller holds the id that was written. Text columns go through parameters, while ids,
		/// size and flags are put into the SQL text. CreationDate appears in neither statement.
		/// </summary>
		private static string GetUpdateQuery(IncidentAttachment incidentAttachment, bool isInsert)
		{
			if (isInsert)
			{
				if (incidentAttachment.IncidentAttachmentGuid.Equals(Guid.Empty))
					incidentAttachment.IncidentAttachmentGuid = Guid.NewGuid();
				
				return @"INSERT INTO IncidentAttachments 
(IncidentAttachmentGuid, IncidentGuid, FileName, Description, AttachmentSize, IsPublicClearance, ClearanceSummaryCache, IncludeInReport) 
VALUES (" 
					+ incidentAttachment.IncidentAttachmentGuid.ToQuotedString() + ", " 
					+ incidentAttachment.IncidentGuid.ToQuotedString() + ", " 
					+ "@FileName, " 
					+ "@Description, " 
					+ incidentAttachment.AttachmentSize + ", "
					+ SQLUtils.ToString(incidentAttachment.IsPublicClearance) + ", "
					+ "@ClearanceSummaryCache, "
					+ SQLUtils.ToString(incidentAttachment.IncludeInReport) + ")";
			}
			else
				return @"UPDATE IncidentAttachments 
SET IncidentAttachments.IncidentGuid = " + incidentAttachment.IncidentGuid.ToQuotedString() + " \n " 
+ @", IncidentAttachments.FileName = @FileName" + " \n " 
+ @", IncidentAttachments.Description = @Description" + " \n " 
+ @", IncidentAttachments.AttachmentSize = " + incidentAttachment.AttachmentSize + " \n "
+ @", IncidentAttachments.IsPublicClearance = " + SQLUtils.ToString(incidentAttachment.IsPublicClearance) + " \n "
+ @", IncidentAttachments.ClearanceSummaryCache = @ClearanceSummaryCache" + " \n "
+ @", IncidentAttachments.IncludeInReport = " + SQLUtils.ToString(incidentAttachment.IncludeInReport) + " \n "
+ @" WHERE IncidentAttachments.IncidentAttachmentGuid = " + incidentAttachment.IncidentAttachmentGuid.ToQuotedString() + " \n "
;
		}

		/// <summary>
		/// All three parameter names must match the placeholders in GetUpdateQuery.
		/// ClearanceSummaryCache gets the computed ClearanceSummary, not the cached field, and a
		/// null value becomes DBNull.
		/// </summary>
		private static void AddTextParameters(DbCommand cmd, IncidentAttachment incidentAttachment)
		{
			ConnectionUtils.AddParameter(cmd, "FileName", (object)incidentAttachment.FileName ?? DBNull.Value);
			ConnectionUtils.AddParameter(cmd, "Description", (object)incidentAttachment.Description ?? DBNull.Value);
			ConnectionUtils.AddParameter(cmd, "ClearanceSummaryCache", (object)incidentAttachment.ClearanceSummary ?? DBNull.Value);
		}

		public static bool Save(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment)
		{
			return Save(connection, trans, incidentAttachment, false);
		}

		/// <summary>
		/// An empty id or forceIsNew selects Insert; the non-short-circuit | evaluates both
		/// operands, which is harmless here because neither has side effects.
		/// </summary>
		public static bool Save(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment, bool forceIsNew)
		{
			if ((incidentAttachment.IncidentAttachmentGuid == Guid.Empty) | forceIsNew)
				return Insert(connection, trans, incidentAttachment);
			else
				return Update(connection, trans, incidentAttachment);
		}

		/// <summary>
		/// Returns true once the command has run; the affected row count is not checked.
		/// </summary>
		public static bool Insert(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment)
		{
			DbCommand cmd = connection.CreateCommand();
			cmd.CommandText = GetUpdateQuery(incidentAttachment, true);
			cmd.Transaction = trans;
			AddTextParameters(cmd, incidentAttachment);
			cmd.ExecuteNonQuery();
			return true;
		}

		/// <summary>
		/// Updates the row matching the current id; the result is true even if no row matched.
		/// </summary>
		public static bool Update(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment)
		{
			DbCommand cmd = connection.CreateCommand();
			cmd.CommandText = GetUpdateQuery(incidentAttachment, false);
			cmd.Transaction = trans;
			AddTextParameters(cmd, incidentAttachment);
			cmd.ExecuteNonQuery();
			return true;
		}

		/// <summary>
		/// Stream content is used only when FileBytes is null or empty and a stream is set;
		/// otherwise FileBytes is wrapped in a MemoryStream. The blob is written to the row found
		/// by the attachment id, so Save must have run first for a new attachment.
		/// </summary>
		public static void SaveFile(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment)
		{
			if (incidentAttachment.FileBytes.IsNullOrEmpty() && incidentAttachment.FileStreamTemp != null)
			{
				SqlUtils.SaveBlob(connection, trans, "IncidentAttachments", "Attachment", "WHERE IncidentAttachments.IncidentAttachmentGuid = " + incidentAttachment.IncidentAttachmentGuid.ToQuotedString(), incidentAttachment.FileStreamTemp);
			}
			else
			{
				using (MemoryStream ms = new MemoryStream(incidentAttachment.FileBytes))
				{
					SqlUtils.SaveBlob(connection, trans, "IncidentAttachments", "Attachment", "WHERE IncidentAttachments.IncidentAttachmentGuid = " + incidentAttachment.IncidentAttachmentGuid.ToQuotedString(), ms);
					ms.Close();
				}
			}
		}

		/// <summary>
		/// With useStream the blob is left as a stream in FileStreamTemp; otherwise it is copied
		/// into FileBytes. Names ending in docx, xlsx or pptx go through ReaderUtils.FixBytes;
		/// EndsWith here is case-sensitive and does not look for the dot.
		/// </summary>
		public static void LoadFile(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment, bool useStream)
		{
			if (useStream)
			{
				incidentAttachment.FileStreamTemp = SqlUtils.LoadBlob(connection, trans, "IncidentAttachments", "Attachment", "WHERE IncidentAttachments.IncidentAttachmentGUID = " + incidentAttachment.IncidentAttachmentGuid.ToQuotedString());
				if (incidentAttachment.FileName.EndsWith("docx") || incidentAttachment.FileName.EndsWith("xlsx") || incidentAttachment.FileName.EndsWith("pptx"))
					ReaderUtils.FixBytes(incidentAttachment.FileStreamTemp);
			}
			else
			{
				using (MemoryStream ms = SQLUtils.LoadBlob(connection, trans, "IncidentAttachments", "Attachment", "WHERE IncidentAttachments.IncidentAttachmentGUID = " + incidentAttachment.IncidentAttachmentGuid.ToQuotedString()))
				{
					// A missing blob gives an empty array rather than null, so callers can read
					// the length without a null check.
					if (ms == null)
						incidentAttachment.FileBytes = new byte[0];
					else
					{
						incidentAttachment.FileBytes = ms.ToArray();

						if (incidentAttachment.FileName.EndsWith("docx") || incidentAttachment.FileName.EndsWith("xlsx") || incidentAttachment.FileName.EndsWith("pptx"))
							incidentAttachment.FileBytes = ReaderUtils.FixBytes(incidentAttachment.FileBytes);
						ms.Close();
					}
				}
			}
		}

		/// <summary>
		/// Replaces the list each time, so repeated calls do not pile up duplicates. An unsaved
		/// attachment with an empty id cannot have stored links and just ends up with an empty
		/// list.
		/// </summary>
		public static void FetchClearanceGroups(DbConnection con, DbTransaction tx, IncidentAttachment attachment)
		{
			if (attachment.IncidentAttachmentGuid.Equals(Guid.Empty))
			{
				attachment.ClearanceGroups.Clear();
			}
			else
			{
				attachment.ClearanceGroups.Clear();
				attachment.ClearanceGroups.AddRange(IncidentAttachmentClearanceGroup.FetchIncidentAttachmentClearanceGroupList(con, tx, attachment.IncidentAttachmentGuid));
			}
		}

		/// <summary>
		/// Links added by SetDefaultClearance have no parent id; they take the attachment's id
		/// here, so this must run after the attachment itself has been saved and given its id.
		/// </summary>
		public static void SaveClearanceGroups(DbConnection con, DbTransaction tx, IncidentAttachment attachment, bool commitChanges)
		{
			foreach(IncidentAttachmentClearanceGroup iacg in attachment.ClearanceGroups)
			{
				if (iacg.IncidentAttachmentGUID == Guid.Empty)
					iacg.IncidentAttachmentGUID = attachment.IncidentAttachmentGuid;
				iacg.Save(con, tx, commitChanges);
			}
		}

		/// <summary>
		/// Removes every stored link row for the attachment in one statement, whatever the
		/// in-memory list holds.
		/// </summary>
		public static void DeleteClearanceGroups(DbConnection con, DbTransaction tx, IncidentAttachment attachment, bool commitChanges)
		{
			using(DbCommand cmd = con.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandText = @"DELETE IncidentAttachmentClearanceGroups
WHERE IncidentAttachmentGuid = " + attachment.IncidentAttachmentGuid.ToQuotedString();
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// COUNT(*) always returns one row, so the single Read is enough. The LEFT JOIN keeps a
		/// public attachment with no links, which counts as 1. For a non-public one, rows remain
		/// only where the user reaches one of the linked clearance groups through groups and user
		/// groups; two such paths count as 2, and both results are greater than 0.
		/// </summary>
		public static bool IsVisible(DbConnection connection, DbTransaction tx, Guid incidentAttachmentGuid, Guid clearanceUserGuid)
		{
			using(DbCommand cmd = connection.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandText = @"SELECT COUNT(*) AS Counter FROM IncidentAttachments
LEFT JOIN IncidentAttachmentClearanceGroups
	INNER JOIN ClearanceGroups
		INNER JOIN ClearanceGroupGroups
			INNER JOIN Groups
				INNER JOIN UserGroups
					INNER JOIN Users
					ON Users.UserGUID = UserGroups.UserGuid
				ON UserGroups.GroupGuid = Groups.GroupGuid
			ON Groups.GroupGuid = ClearanceGroupGroups.GroupGuid
		ON ClearanceGroups.ClearanceGroupGuid = ClearanceGroupGroups.ClearanceGroupGuid
	ON IncidentAttachmentClearanceGroups.ClearanceGroupGuid = ClearanceGroups.ClearanceGroupGuid
ON IncidentAttachmentClearanceGroups.IncidentAttachmentGUID = IncidentAttachments.IncidentAttachmentGuid
WHERE IncidentAttachments.IncidentAttachmentGuid = " + incidentAttachmentGuid.ToQuotedString() + @"
AND (IsPublicClearance = 1 OR Users.UserGuid = " + clearanceUserGuid.ToQuotedString() + @")
";
				using(DbDataReader reader = cmd.ExecuteReader())
				{
					reader.Read();
					return SQLUtils.ReadInt(reader, "Counter") > 0;
				}
			}
		}

		public static void SaveThumbnail(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment)
		{
			using (MemoryStream ms = new MemoryStream(incidentAttachment.Thumbnail))
			{
				SqlUtils.SaveBlob(connection, trans, "IncidentAttachments", "Thumbnail", 
				                  "WHERE IncidentAttachments.IncidentAttachmentGuid = " + incidentAttachment.IncidentAttachmentGuid.ToQuotedString(), ms);
				ms.Close();
			}
		}

		public static void LoadThumbnail(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment)
		{
			using (MemoryStream ms = SQLUtils.LoadBlob(connection, trans, "IncidentAttachments", "Thumbnail", 
			                                           "WHERE IncidentAttachments.IncidentAttachmentGUID = " + incidentAttachment.IncidentAttachmentGuid.ToQuotedString()))
			{
				if (ms == null)
					incidentAttachment.Thumbnail = new byte[0];
				else
				{
					incidentAttachment.Thumbnail = ms.ToArray();
					ms.Close();
				}
			}
		}

		/// <summary>
		/// Link rows are deleted before the attachment row, inside the same transaction, so a
		/// rollback restores both.
		/// </summary>
		public static bool Delete(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment)
		{
			DeleteClearanceGroups(connection, trans, incidentAttachment, true);

			DbCommand cmd = connection.CreateCommand();
			cmd.Transaction = trans;
			cmd.CommandText = "DELETE FROM IncidentAttachments WHERE IncidentAttachments.IncidentAttachmentGUID = " + incidentAttachment.IncidentAttachmentGuid.ToQuotedString() + " \n";
			cmd.ExecuteScalar();
			return true;
		}

		/// <summary>
		/// Reports every attachment as deletable and gives an empty reason.
		/// </summary>
		public static bool Deleteable(DbConnection connection, DbTransaction trans, IncidentAttachment incidentAttachment, out string noDeleteReason)
		{
			noDeleteReason = "";
			return true;
		}

		/// <summary>
		/// Counts the incident's attachments that also pass the clearance filter from
		/// ClearanceGroup.GetClearanceWhere; this overload is called without a user id. Returns 0
		/// when no row is read.
		/// </summary>
		public static int GetCount(DbConnection connection, DbTransaction trans, Guid incidentGuid)
		{
			int count = 0;
			string sql = "SELECT COUNT(*) AS Counter " + GetPropertiesFrom() + @"
WHERE IncidentAttachments.IncidentGuid = @IncidentGuid
";
			sql += " AND " + ClearanceGroup.GetClearanceWhere("IncidentAttachment", "IncidentAttachments", false) + "\n";
				
			DbCommand cmd = connection.CreateCommand();
			cmd.CommandText = sql;
			cmd.Transaction = trans;
			ConnectionUtils.AddParameter(cmd, "IncidentGuid", incidentGuid);
			
			DbDataReader reader = cmd.ExecuteReader();

			try
			{
				if (reader.Read())
				{
					count = SQLUtils.ReadInt(reader, "Counter");
				}
			}
			finally
			{
				reader.Close();
			}
			return count;
		}

		/// <summary>
		/// The where argument must begin with WHERE and hold at least one condition, because the
		/// clearance filter is appended with AND. orderBy comes after that filter, so it must be a
		/// complete ORDER BY clause or empty.
		/// </summary>
		public static List<IncidentAttachment> GetList(DbConnection connection, DbTransaction trans, string where, string orderBy, Guid clearanceUserGuid)
		{
			List<IncidentAttachment> result = new List<IncidentAttachment>();

			string sql = GetPropertiesSelectFrom() + where;
			sql += " AND " + ClearanceGroup.GetClearanceWhere("IncidentAttachment", "IncidentAttachments", false, clearanceUserGuid) + "\n" + orderBy;
				
			DbCommand cmd = connection.CreateCommand();
			cmd.CommandText = sql;
			cmd.Transaction = trans;
			DbDataReader reader = cmd.ExecuteReader();
			try
			{
				// A new object per row, so the list never shares instances; clearance groups and
				// blobs are not loaded here.
				while(reader.Read())
				{
					IncidentAttachment incidentAttachment = new IncidentAttachment(); 
					SetPropertiesWithReader(reader, incidentAttachment);
					result.Add(incidentAttachment);
				}
			}
			finally
			{
				reader.Close();
			}
			return result;
		}

		public static List<IncidentAttachment> GetList(DbConnection connection, DbTransaction trans, Guid incidentGuid, Guid clearanceUserGuid)
		{
			return GetList(connection, trans, "WHERE IncidentAttachments.IncidentGUID = " + incidentGuid.ToQuotedString(), "ORDER BY IncidentAttachments.CreationDate", clearanceUserGuid);
		}

		/// <summary>
		/// Same as GetList but keeps only rows whose IncludeInReport is non-zero, ordered by
		/// creation date.
		/// </summary>
		public static List<IncidentAttachment> GetReportList(DbConnection connection, DbTransaction trans, Guid incidentGuid, Guid clearanceUserGuid)
		{
			return GetList(connection, trans, "WHERE IncidentAttachments.IncidentGUID = " + incidentGuid.ToQuotedString() + " AND IncidentAttachments.IncludeInReport <> 0", "ORDER BY IncidentAttachments.CreationDate", clearanceUserGuid);
		}

	}
#endregion

#region IncidentAttachmentClearanceGroup
    /// <summary>
    /// One link between an attachment and a clearance group, stored through the DbObject base with
    /// RecordID as its key.
    /// </summary>
    public class IncidentAttachmentClearanceGroup : DbObject, IClearanceGroup
	{
		public Guid IncidentAttachmentClearanceGroupGUID
		{
			get { return base.RecordID; }
			set { base.RecordID = value; }
		}


		private Guid incidentAttachmentGUID;

		public Guid IncidentAttachmentGUID
		{
			get { return incidentAttachmentGUID; }
			set { incidentAttachmentGUID = value; }
		}

		/// <summary>
		/// Second name for IncidentAttachmentGUID, exposed for IClearanceGroup; both read and write
		/// the same field.
		/// </summary>
		public Guid ParentGuid
		{
			get { return incidentAttachmentGUID; }
			set { incidentAttachmentGUID = value; }
		}

		private Guid clearanceGroupGUID;

		public Guid ClearanceGroupGUID
		{
			get { return clearanceGroupGUID; }
			set { clearanceGroupGUID = value; }
		}

		private string clearanceGroupName;

		public string ClearanceGroupName
		{
			get { return clearanceGroupName; }
			set { clearanceGroupName = value; }
		}

		/// <summary>
		/// Tells the base class which table and key column to use for its generic save and delete.
		/// </summary>
		public IncidentAttachmentClearanceGroup()
		{
			base.TableName = "IncidentAttachmentClearanceGroups";
			base.RecordIDFieldName = "IncidentAttachmentClearanceGroupGUID";
		}

		#region DbObject Improved Methods

		/// <summary>
		/// The base reads its own columns first, then the link columns. ClearanceGroupName only
		/// exists in queries that join ClearanceGroups, such as the one built by
		/// GetPropertiesSelectFrom.
		/// </summary>
		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			this.IncidentAttachmentGUID = SQLUtils.ReadGuid(reader, "IncidentAttachmentGUID");
			this.ClearanceGroupGUID = SQLUtils.ReadGuid(reader, "ClearanceGroupGUID");
			this.ClearanceGroupName = SQLUtils.ReadString(reader, "ClearanceGroupName");
		}

		public override void Clear()
		{
			base.Clear();
			this.IncidentAttachmentGUID = Guid.Empty;
			this.ClearanceGroupGUID = Guid.Empty;
			this.ClearanceGroupName = "";
		}

		public override void FetchChildren(DbConnection con, DbTransaction tx)
		{
			base.FetchChildren(con, tx);
		}

		#endregion

		public static string GetPropertiesSelectFrom(int? maxResults)
		{
			return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
		}

		/// <summary>
		/// A value of 5 gives "SELECT TOP 5 IncidentAttachmentClearanceGroups.*,
		/// ClearanceGroups.ClearanceGroupName"; null leaves out the TOP clause.
		/// </summary>
		public static string GetPropertiesSelect(int? maxResults)
		{
			string result;
			if (maxResults.HasValue)
				result = "SELECT TOP " + maxResults.Value.ToString();
			else
				result = "SELECT";
			result += @" IncidentAttachmentClearanceGroups.*,
ClearanceGroups.ClearanceGroupName
";
			return result;
		}

		/// <summary>
		/// The INNER JOIN leaves out links whose clearance group row no longer exists.
		/// </summary>
		public static string GetPropertiesFrom()
		{
			return @"FROM IncidentAttachmentClearanceGroups
  INNER JOIN ClearanceGroups
  ON ClearanceGroups.ClearanceGroupGUID = IncidentAttachmentClearanceGroups.ClearanceGroupGUID
";
		}


		public override void CommitChildren()
		{
			base.CommitChildren();
		}

		/// <summary>
		/// Asks the CanDeleteIncidentAttachmentClearanceGroup procedure and returns its CanDelete
		/// flag and reason; if the procedure returns no row, an exception is thrown instead of
		/// returning false.
		/// </summary>
		public static bool CanDelete(System.Data.Common.DbConnection connection, Guid IncidentAttachmentClearanceGroupGUID, out string noDeleteReason)
		{
			using (DbDataReader reader = ADOHelper.ExecuteReader(connection, "EXECUTE dbo.CanDeleteIncidentAttachmentClearanceGroup @IncidentAttachmentClearanceGroupGUID = " + IncidentAttachmentClearanceGroupGUID.GuidToQuotedStr()))
			{
				if (reader.Read())
				{
					noDeleteReason = reader.ReadString("NoDeleteReason");
					return reader.ReadLogicalInt("CanDelete");
				}
				else
					throw new Exception("No rows returned from CanDeleteIncidentAttachmentClearanceGroup stored procedure");
			}
		}

		/// <summary>
		/// The id is passed as a parameter and the results are sorted by group name, which sets the
		/// order ClearanceSummary uses to join the names.
		/// </summary>
		public static List<IncidentAttachmentClearanceGroup> FetchIncidentAttachmentClearanceGroupList(DbConnection connection, DbTransaction tx, Guid IncidentAttachmentGUID)
		{
			List<IncidentAttachmentClearanceGroup> result = new List<IncidentAttachmentClearanceGroup>();
			using (DbCommand cmd = connection.CreateCommand())
			{
				cmd.Transaction = tx;
				cmd.CommandText = GetPropertiesSelectFrom(null) + @"
WHERE IncidentAttachmentGUID = @IncidentAttachmentGUID
ORDER BY ClearanceGroups.ClearanceGroupName
";
				cmd.AddParameter("@IncidentAttachmentGUID", IncidentAttachmentGUID);
				using (DbDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						IncidentAttachmentClearanceGroup dbObject = new IncidentAttachmentClearanceGroup();
						dbObject.SetPropertiesWithReader(reader);
						result.Add(dbObject);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Only the two foreign keys are written alongside the base fields; ClearanceGroupName is
		/// read through the join and never stored.
		/// </summary>
		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("IncidentAttachmentGUID", this.IncidentAttachmentGUID);
			values.AddFieldValue("ClearanceGroupGUID", this.ClearanceGroupGUID);
		}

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

		
    }
    #endregion

    #region IncidentEnums

    /// <summary>
    /// Display helpers for incident enums; the instance ToDisplay serves the IToDisplay interface.
    /// </summary>
    public class IncidentEnums : IToDisplay
    {
        /// <summary>
        /// IncidentPersonType values go to the static overload; any other object falls back to its
        /// own ToString.
        /// </summary>
        public string ToDisplay(object obj)
        {
            if (obj is IncidentPersonType)
            {
                return ToDisplay((IncidentPersonType)obj);
            }
            else
                return obj.ToString();

        }

        public static string ToDisplay(IncidentPersonType type)
        {
            return type.ToString();
        }

        /// <summary>
        /// Named cases return fixed text; any other value of the enum is shown by its enum name.
        /// </summary>
        public static string IncidentStatusToName(IncidentStatus incidentStatus)
        {
            switch (incidentStatus)
            {
                case IncidentStatus.Open:
                    return "Open";
                case IncidentStatus.Closed:
                    return "Closed";
                case IncidentStatus.Void:
                    return "Void";
                default:
                    return incidentStatus.ToString();
            }
        }

        /// <summary>
        /// Adds one item per IncidentStatus value, in Enum.GetValues order, which sorts by
        /// underlying value; each item carries the enum value along with its display text.
        /// </summary>
        public static void InitIncidentStatusComboBox(System.Windows.Forms.ComboBox cb)
        {
            cb.Items.Clear();
            foreach(IncidentStatus incidentStatus in Enum.GetValues(typeof(IncidentStatus)))
            {
                cb.Items.Add(new ComboBoxItem(IncidentStatusToName(incidentStatus), incidentStatus));
            }
        }

        /// <summary>
        /// Gives readable text for multi-word stages; ApprovalDeclined is shown as "Declined".
        /// </summary>
        public static string IncidentStageToName(IncidentStage incidentStage)
        {
            switch (incidentStage)
            {
                case IncidentStage.New:
                    return "New";
                case IncidentStage.PendingApproval:
                    return "Pending Approval";
                case IncidentStage.ApprovalDeclined:
                    return "Declined";
                case IncidentStage.SentToDepartment:
                    return "Sent to Department";
                case IncidentStage.Responded:
                    return "Responded";
                case IncidentStage.Completed:
                    return "Completed";
                default:
                    return incidentStage.ToString();
            }
        }

        /// <summary>
        /// Lists every stage except Responded, so that stage is never offered as a choice in this
        /// combo box.
        /// </summary>
        public static void InitIncidentStageComboBox(System.Windows.Forms.ComboBox cb)
        {
            cb.Items.Clear();
            foreach (IncidentStage incidentStage in Enum.GetValues(typeof(IncidentStage)))
            {
                if (incidentStage != IncidentStage.Responded)
                {
                    cb.Items.Add(new ComboBoxItem(IncidentStageToName(incidentStage), incidentStage));
                }
            }
        }

    }

    #endregion
    #endregion
}
