/*
 * Maps a daily log across two tables: the DailyLogs row, written through AddFieldValues, and an
 * extension row held in the private ext object. The sub type, location, source, flag, summary and
 * status properties read and write ext directly. A read runs GetPropertiesSelectFrom, whose nested
 * LEFT JOIN brings the extension columns into the same result row, and SetPropertiesWithReader
 * rebuilds ext from them. For a save, BeforeSave numbers a new log, and SaveChildren copies the
 * key and number into ext and saves it only when it is modified. Deletion removes ext only when it
 * is not new, and ExportToFiles writes a log's attachments to disk without needing an instance.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using GalnoBex.Data;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// A daily log entry, stored in DailyLogs. Its extended fields (sub type, locations, source,
	/// flags, summaries and status) live in the DailyLogsExt row under the same GUID, held here as
	/// a DailyLogExt and saved after the main row. Type, user and incident names come from joins.
	/// </summary>
	public class DailyLog : DbObject, ILoader
	{
		/// <summary>
		/// Holds the extension columns. Clear and SetPropertiesWithReader replace it with a new
		/// object, so values set on the ext-backed properties before either call are lost.
		/// </summary>
		private DailyLogExt ext = new DailyLogExt(Guid.Empty, "");

		public DailyLog()
		{
			TableName = "DailyLogs";
			RecordIDFieldName = "DailyLogGUID";
		}

		#region Properties
		/// <summary>
		/// Aliases the base RecordID, so this property and the DailyLogGUID key column hold one
		/// value.
		/// </summary>
		public Guid DailyLogGUID { get { return RecordID; } set { RecordID = value; } }
		public string DailyLogNumber { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime EndDate { get; set; }
		public DateTime LastModifiedDate { get; set; }
		public Guid CreatedByUserGUID { get; set; }
		public Guid DailyLogTypeGUID { get; set; }
		public string DailyLogTypeName { get; set; }
		public string Description { get; set; }
		public string BriefDescription { get; set; }
		public bool IsPublicClearance { get; set; }
		public string ClearanceSummaryCache { get; set; }
		public string PersonsInvolvedSummary { get; set; }
		/// <summary>
		/// Set by the caller before saving, so notification triggers can tell an add from an edit.
		/// </summary>
		public bool InDatabaseBeforeNotification { get; set; }

		/// <summary>
		/// These properties have no storage of their own and forward to ext, so AddFieldValues
		/// never writes them; they reach the database only through ext.Save.
		/// </summary>
		public Guid DailyLogSubTypeGuid { get { return ext.DailyLogSubTypeGuid; } set { ext.DailyLogSubTypeGuid = value; } }
		public Guid GeneralLocationGuid { get { return ext.GeneralLocationGuid; } set { ext.GeneralLocationGuid = value; } }
		public string GeneralLocationName { get { return ext.GeneralLocationName; } set { ext.GeneralLocationName = value; } }
		public Guid SpecificLocationGuid { get { return ext.SpecificLocationGuid; } set { ext.SpecificLocationGuid = value; } }
		public string SpecificLocationName { get { return ext.SpecificLocationName; } set { ext.SpecificLocationName = value; } }
		public string Source { get { return ext.Source; } set { ext.Source = value; } }
		public bool HighPriority { get { return ext.HighPriority; } set { ext.HighPriority = value; } }
		public bool ProceduralViolation { get { return ext.ProceduralViolation; } set { ext.ProceduralViolation = value; } }
		public bool Continuous { get { return ext.Continuous; } set { ext.Continuous = value; } }
		public string CameraSummaryCache { get { return ext.CameraSummaryCache; } set { ext.CameraSummaryCache = value; } }
		public string MonitorSummaryCache { get { return ext.MonitorSummaryCache; } set { ext.MonitorSummaryCache = value; } }
		public DailyLogStatus DailyLogStatus { get { return ext.DailyLogStatus; } set { ext.DailyLogStatus = value; } }

		/// <summary>
		/// The full query with no TOP limit.
		/// </summary>
		public string SelectQuery { get { return GetPropertiesSelectFrom(); } }
		#endregion

		#region DbObject overrides
		public override void Clear()
		{
			base.Clear();
			DailyLogNumber = DailyLogTypeName = Description = BriefDescription = "";
			ClearanceSummaryCache = PersonsInvolvedSummary = "";
			// All three dates start at the local clock time.
			StartDate = EndDate = LastModifiedDate = DateTime.Now;
			CreatedByUserGUID = DailyLogTypeGUID = Guid.Empty;
			IsPublicClearance = true;
			ext = new DailyLogExt(Guid.Empty, "");
		}

		public void SetProperties(DbDataReader reader)
		{
			SetPropertiesWithReader(reader);
		}

		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			DailyLogNumber = SQLUtils.ReadString(reader, "DailyLogNumber");
			StartDate = SQLUtils.ReadDateTime(reader, "StartDate");
			EndDate = SQLUtils.ReadDateTime(reader, "EndDate");
			LastModifiedDate = SQLUtils.ReadDateTime(reader, "LastModifiedDate");
			CreatedByUserGUID = SQLUtils.ReadGuid(reader, "CreatedByUserGUID");
			DailyLogTypeGUID = SQLUtils.ReadGuid(reader, "DailyLogTypeGUID");
			DailyLogTypeName = SQLUtils.ReadString(reader, "DailyLogTypeName");
			Description = SQLUtils.ReadString(reader, "Description");
			BriefDescription = SQLUtils.ReadString(reader, "BriefDescription");
			IsPublicClearance = SQLUtils.ReadLogicalInt(reader, "IsPublicClearance");
			ClearanceSummaryCache = SQLUtils.ReadString(reader, "ClearanceSummaryCache");
			PersonsInvolvedSummary = SQLUtils.ReadString(reader, "PersonsInvolvedSummary");
			// The joined DailyLogsExt columns; with no ext row the extension stays new.
			ext = new DailyLogExt(Guid.Empty, DailyLogNumber);
			// ext is built with the number just read, so it carries the log's number before its
			// own columns are applied.
			ext.SetProperties(reader);
		}

		/// <summary>
		/// A new log without a number is numbered from the DailyLogNumber counter, e.g. "DL-42".
		/// </summary>
		protected override void BeforeSave(DbConnection con, DbTransaction tx)
		{
			// The counter is read through the save's connection and transaction. An existing log,
			// or a new one the caller already numbered, keeps its number unchanged.
			if (!InDatabase && string.IsNullOrEmpty(DailyLogNumber))
				DailyLogNumber = "DL-" + SQLUtils.GetNextAutoInc(con, tx, "DailyLogNumber").ToString();
		}

		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			// Only DailyLogs columns go here; DailyLogTypeName and the ext-backed values are
			// absent.
			values.AddFieldValue("DailyLogNumber", DailyLogNumber);
			values.AddFieldValue("StartDate", StartDate);
			values.AddFieldValue("EndDate", EndDate);
			values.AddFieldValue("LastModifiedDate", LastModifiedDate);
			values.AddFieldValue("CreatedByUserGUID", CreatedByUserGUID);
			values.AddFieldValue("DailyLogTypeGUID", DailyLogTypeGUID);
			values.AddFieldValue("Description", Description);
			// BriefDescription and ClearanceSummaryCache are passed with a length of 500; the
			// other strings carry none.
			values.AddFieldValue("BriefDescription", BriefDescription, 500);
			values.AddFieldValue("IsPublicClearance", IsPublicClearance);
			values.AddFieldValue("ClearanceSummaryCache", ClearanceSummaryCache, 500);
			values.AddFieldValue("PersonsInvolvedSummary", PersonsInvolvedSummary);
		}

		protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.SaveChildren(con, tx, commitChanges);
			// Key and number are copied on every save so ext carries the log's current GUID and
			// number.
			ext.PrimaryDailyLogGuid = DailyLogGUID;
			ext.DailyLogNumber = DailyLogNumber;
			// An unmodified ext is not saved, so a log whose extension fields were never touched
			// gets no ext row from this call.
			if (ext.IsModified)
				ext.Save(con, tx);
			// The ext row now exists under this GUID, so a later save updates it.
			ext.DailyLogGuid = DailyLogGUID;
		}

		protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.DeleteChildren(con, tx, commitChanges);
			// Only a non-new ext is deleted; the value Delete returns through its out parameter is
			// discarded.
			if (!ext.IsNew)
				ext.Delete(con, tx, out _);
		}

		public override string ToString()
		{
			// The text form is the number, e.g. "DL-42", or empty before one is assigned.
			return DailyLogNumber;
		}
		#endregion

		#region SQL
		public static string GetPropertiesSelectFrom(int? maxResults = null)
		{
			return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
		}

		public static string GetPropertiesSelect(int? maxResults)
		{
			// DailyLogsExt.DailyLogGuid is renamed DailyLogExtGUID so it does not clash with the
			// DailyLogGUID column from DailyLogs.*; with maxResults 10 the text starts "SELECT TOP
			// 10 DailyLogs.*".
			return (maxResults.HasValue ? "SELECT TOP " + maxResults.Value.ToString() : "SELECT") + @" DailyLogs.*
,DailyLogTypes.DailyLogTypeName
,Users.UserName as UserName
,Users.FullName AS UserFullName
,Users.AssociateNumber AS UserAssociateNumber
,Incidents.IncidentNumber
,DailyLogsExt.DailyLogGuid as DailyLogExtGUID
,DailyLogsExt.DailyLogSubTypeGuid
,DailyLogSubTypes.DailyLogSubTypeName
,DailyLogsExt.GeneralLocationGuid
,GeneralLocations.GeneralLocationName
,DailyLogsExt.SpecificLocationGuid
,SpecificLocations.SpecificLocationName
,DailyLogsExt.Source
,DailyLogsExt.HighPriority
,DailyLogsExt.ProceduralViolation
,DailyLogsExt.Continuous
,DailyLogsExt.CreationDate
,DailyLogsExt.CameraSummaryCache
,DailyLogsExt.MonitorSummaryCache
,DailyLogsExt.DailyLogStatus
,DailyLogsExt.IsExecutiveSummary";
		}

		public static string GetPropertiesFrom()
		{
			// DailyLogsExt and its three lookups are joined as one group whose ON comes last, so a
			// log with no ext row is still returned, with null ext columns, instead of being
			// filtered out.
			return @"FROM DailyLogs
LEFT JOIN DailyLogTypes ON DailyLogTypes.DailyLogTypeGUID = DailyLogs.DailyLogTypeGUID
LEFT JOIN Users ON Users.UserGUID = DailyLogs.CreatedByUserGUID
LEFT JOIN Incidents ON Incidents.IncidentGuid = DailyLogs.IncidentGuid
LEFT JOIN DailyLogsExt
    LEFT JOIN DailyLogSubTypes ON DailyLogSubTypes.DailyLogSubTypeGUID = DailyLogsExt.DailyLogSubTypeGUID
    LEFT JOIN GeneralLocations ON GeneralLocations.GeneralLocationGUID = DailyLogsExt.GeneralLocationGUID
    LEFT JOIN SpecificLocations ON SpecificLocations.SpecificLocationGUID = DailyLogsExt.SpecificLocationGUID
ON DailyLogsExt.DailyLogGUID = DailyLogs.DailyLogGUID
";
		}
		#endregion

		/// <summary>
		/// Writes the log's attachments into directory and returns the file paths.
		/// </summary>
		public static List<string> ExportToFiles(DbConnection connection, DbTransaction trans, string directory, Guid dailyLogGuid)
		{
			List<string> fileNames = new List<string>();
			// Attachments are listed first, then each one's bytes are loaded and written in turn.
			foreach (DailyLogAttachment attachment in DailyLogAttachmentDb.GetList(connection, trans, dailyLogGuid))
			{
				DailyLogAttachmentDb.LoadFile(connection, trans, attachment, false);
				// Only the file-name part of the stored name is kept, so any folder path in it is
				// dropped and the file lands directly in directory. Two attachments with one name
				// share a path: the later write wins and the path is listed twice.
				string fileName = Path.Combine(directory, Path.GetFileName(attachment.FileName));
				// File.WriteAllBytes overwrites an existing file and throws if directory does not
				// exist.
				File.WriteAllBytes(fileName, attachment.FileBytes);
				fileNames.Add(fileName);
			}
			return fileNames;
		}
	}
}
