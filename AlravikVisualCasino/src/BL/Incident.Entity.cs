/*
 * Maps one incident row plus five child lists between the database and memory.
 * GetPropertiesSelectFrom builds the query whose joined names SetPropertiesWithReader reads.
 * FetchChildren then loads cameras, investigations, persons, report notes and videos by
 * IncidentGUID. For a save, BeforeSave numbers a new incident, AddFieldValues supplies the
 * Incidents columns, and SaveChildren binds unbound children and saves all five lists through
 * Children, which also drives deletion and commits. ToHtml renders a list of incidents as an HTML
 * table, and ExportToFiles uses it to write one incident page, plus that incident's attachments,
 * into a folder.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Web;
using GalnoBex.Data;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// An incident report, stored in Incidents. Type, sub type, source, recovery type, location and
	/// user names come from joins and are read only. Cameras, investigations, persons, report notes
	/// and videos are child rows: read by FetchChildren, written and deleted with the incident.
	/// Status and stage are stored as their enum names.
	/// </summary>
	public class Incident : DbObject, ILoader
	{
		/// <summary>
		/// Names the table and key column for the DbObject base.
		/// </summary>
		public Incident()
		{
			TableName = "Incidents";
			RecordIDFieldName = "IncidentGUID";
		}

		#region Properties
		/// <summary>
		/// Aliases the base RecordID, so this property and the IncidentGUID key column hold one
		/// value.
		/// </summary>
		public Guid IncidentGUID { get { return RecordID; } set { RecordID = value; } }
		public string IncidentNumber { get; set; }
		public DateTime IncidentDate { get; set; }
		public DateTime ReportedDate { get; set; }
		public DateTime LastModifiedDate { get; set; }
		public Guid CreatedByUserGUID { get; set; }
		public Guid OwnerUserGUID { get; set; }
		public Guid IncidentTypeGUID { get; set; }
		public string IncidentTypeName { get; set; }
		public Guid IncidentSubTypeGUID { get; set; }
		public Guid GeneralLocationGUID { get; set; }
		public string GeneralLocationName { get; set; }
		public Guid SpecificLocationGUID { get; set; }
		public string SpecificLocationName { get; set; }
		public string BriefDescription { get; set; }
		/// <summary>
		/// The narrative, stored in the Description column.
		/// </summary>
		public string LargeDescription { get; set; }
		public string SourceDescription { get; set; }
		/// <summary>
		/// Status and stage are stored as member names, e.g. "Open" and "New"; IncidentStatusString
		/// and IncidentStageString give their display text.
		/// </summary>
		public IncidentStatus IncidentStatus { get; set; }
		public IncidentStage IncidentStage { get; set; }
		public bool IsPublicClearance { get; set; }
		public bool IsProactive { get; set; }
		public bool IsProcedureViolation { get; set; }
		public bool IsPoliceInvolved { get; set; }
		public bool IsGamingCommissionNotified { get; set; }
		public decimal RecoveryAmount { get; set; }
		public string ClearanceSummaryCache { get; set; }
		public string PersonsInvolvedSummary { get; set; }
		/// <summary>
		/// Set by the caller before saving, so notification triggers can tell an add from an edit.
		/// </summary>
		public bool InDatabaseBeforeNotification { get; set; }

		/// <summary>
		/// These are filled only from the reader. The private setters keep callers from changing
		/// them, and AddFieldValues does not write any of them.
		/// </summary>
		public string IncidentSubTypeName { get; private set; }
		public string IncidentSourceName { get; private set; }
		public string RecoveryTypeName { get; private set; }
		public string PoliceInfo { get; private set; }
		public string GamingCommissionInfo { get; private set; }
		public string GamingCommissionReference { get; private set; }
		/// <summary>
		/// Read from the CreatedByUserName column alias; no column is named CreatedByUserNameDep.
		/// </summary>
		public string CreatedByUserNameDep { get; private set; }
		public string CreatedByUserFullNameDep { get; private set; }
		public string CreatedByUserAssociateNumber { get; private set; }
		public string ApprovedByUserName { get; private set; }
		public string ApprovedByUserFullName { get; private set; }
		public string ApprovedByUserAssociateNumber { get; private set; }

		public string IncidentStatusString { get { return IncidentEnums.IncidentStatusToName(IncidentStatus); } }
		public string IncidentStageString { get { return IncidentEnums.IncidentStageToName(IncidentStage); } }
		/// <summary>
		/// False reads as "Reactive", and a false violation flag gives an empty string rather than
		/// a negative phrase.
		/// </summary>
		public string IsProactiveString { get { return IsProactive ? "Proactive" : "Reactive"; } }
		public string ProcedureViolationString { get { return IsProcedureViolation ? "Procedure Violation" : ""; } }
		/// <summary>
		/// Formatted as currency in the current culture; e.g. 1234.5 becomes "$1,234.50" under
		/// en-US.
		/// </summary>
		public string RecoveryAmountString { get { return RecoveryAmount.ToString("C"); } }

		/// <summary>
		/// The private setters still let FetchChildren assign new lists, so a reference taken
		/// before a fetch no longer reflects the incident afterward.
		/// </summary>
		public List<IncidentCamera> Cameras { get; private set; } = new List<IncidentCamera>();
		public List<IncidentInvestigation> Investigations { get; private set; } = new List<IncidentInvestigation>();
		public List<IncidentPerson> Persons { get; private set; } = new List<IncidentPerson>();
		/// <summary>
		/// The notes not excluded from the report.
		/// </summary>
		public List<IncidentNote> ReportNotes { get; private set; } = new List<IncidentNote>();
		public List<IncidentVideo> Videos { get; private set; } = new List<IncidentVideo>();

		/// <summary>
		/// The full query with no TOP limit.
		/// </summary>
		public string SelectQuery { get { return GetPropertiesSelectFrom(); } }
		#endregion

		#region DbObject overrides
		public override void Clear()
		{
			base.Clear();
			IncidentNumber = BriefDescription = LargeDescription = SourceDescription = "";
			IncidentTypeName = GeneralLocationName = SpecificLocationName = "";
			ClearanceSummaryCache = PersonsInvolvedSummary = "";
			IncidentSubTypeName = IncidentSourceName = RecoveryTypeName = "";
			PoliceInfo = GamingCommissionInfo = GamingCommissionReference = "";
			CreatedByUserNameDep = CreatedByUserFullNameDep = CreatedByUserAssociateNumber = "";
			ApprovedByUserName = ApprovedByUserFullName = ApprovedByUserAssociateNumber = "";
			// Dates start at the local clock time, and status and stage at Open and New, the same
			// values an empty stored status or stage reads back as.
			IncidentDate = ReportedDate = LastModifiedDate = DateTime.Now;
			CreatedByUserGUID = OwnerUserGUID = IncidentTypeGUID = IncidentSubTypeGUID = Guid.Empty;
			GeneralLocationGUID = SpecificLocationGUID = Guid.Empty;
			IncidentStatus = IncidentStatus.Open;
			IncidentStage = IncidentStage.New;
			IsPublicClearance = true;
			// Every flag except public clearance starts false.
			IsProactive = IsProcedureViolation = IsPoliceInvolved = IsGamingCommissionNotified = false;
			RecoveryAmount = 0;
			// Child lists are emptied in place here, whereas FetchChildren replaces them.
			Cameras.Clear();
			Investigations.Clear();
			Persons.Clear();
			ReportNotes.Clear();
			Videos.Clear();
		}

		public void SetProperties(DbDataReader reader)
		{
			SetPropertiesWithReader(reader);
		}

		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			IncidentNumber = SQLUtils.ReadString(reader, "IncidentNumber");
			IncidentDate = SQLUtils.ReadDateTime(reader, "IncidentDate");
			ReportedDate = SQLUtils.ReadDateTime(reader, "ReportedDate");
			LastModifiedDate = SQLUtils.ReadDateTime(reader, "LastModifiedDate");
			CreatedByUserGUID = SQLUtils.ReadGuid(reader, "CreatedByUserGUID");
			OwnerUserGUID = SQLUtils.ReadGuid(reader, "OwnerUserGUID");
			IncidentTypeGUID = SQLUtils.ReadGuid(reader, "IncidentTypeGUID");
			IncidentSubTypeGUID = SQLUtils.ReadGuid(reader, "IncidentSubTypeGUID");
			GeneralLocationGUID = SQLUtils.ReadGuid(reader, "GeneralLocationGUID");
			SpecificLocationGUID = SQLUtils.ReadGuid(reader, "SpecificLocationGUID");
			BriefDescription = SQLUtils.ReadString(reader, "BriefDescription");
			// The Description column is exposed as LargeDescription.
			LargeDescription = SQLUtils.ReadString(reader, "Description");
			SourceDescription = SQLUtils.ReadString(reader, "SourceDescription");
			PoliceInfo = SQLUtils.ReadString(reader, "PoliceInfo");
			GamingCommissionInfo = SQLUtils.ReadString(reader, "GamingCommissionInfo");
			GamingCommissionReference = SQLUtils.ReadString(reader, "GamingCommissionReference");
			string status = SQLUtils.ReadString(reader, "IncidentStatus");
			// An empty status reads as Open; any other text must name an IncidentStatus member or
			// Enum.Parse throws ArgumentException. The stage below follows the same rule, with New
			// as its default.
			IncidentStatus = status == "" ? IncidentStatus.Open : (IncidentStatus)Enum.Parse(typeof(IncidentStatus), status);
			string stage = SQLUtils.ReadString(reader, "IncidentStage");
			IncidentStage = stage == "" ? IncidentStage.New : (IncidentStage)Enum.Parse(typeof(IncidentStage), stage);
			IsPublicClearance = SQLUtils.ReadLogicalInt(reader, "IsPublicClearance");
			IsProactive = SQLUtils.ReadLogicalInt(reader, "IsProactive");
			IsProcedureViolation = SQLUtils.ReadLogicalInt(reader, "IsProcedureViolation");
			IsPoliceInvolved = SQLUtils.ReadLogicalInt(reader, "IsPoliceInvolved");
			IsGamingCommissionNotified = SQLUtils.ReadLogicalInt(reader, "IsGamingCommissionNotified");
			RecoveryAmount = ReaderUtils.ReadDecimal(reader, "RecoveryAmount");
			ClearanceSummaryCache = SQLUtils.ReadString(reader, "ClearanceSummaryCache");
			PersonsInvolvedSummary = SQLUtils.ReadString(reader, "PersonsInvolvedSummary");
			IncidentTypeName = SQLUtils.ReadString(reader, "IncidentTypeName");
			IncidentSubTypeName = SQLUtils.ReadString(reader, "IncidentSubTypeName");
			IncidentSourceName = SQLUtils.ReadString(reader, "IncidentSourceName");
			RecoveryTypeName = SQLUtils.ReadString(reader, "RecoveryTypeName");
			GeneralLocationName = SQLUtils.ReadString(reader, "GeneralLocationName");
			SpecificLocationName = SQLUtils.ReadString(reader, "SpecificLocationName");
			// The creating user's names arrive under the CreatedByUser* aliases of the Users join.
			CreatedByUserNameDep = SQLUtils.ReadString(reader, "CreatedByUserName");
			CreatedByUserFullNameDep = SQLUtils.ReadString(reader, "CreatedByUserFullName");
			CreatedByUserAssociateNumber = SQLUtils.ReadString(reader, "CreatedByUserAssociateNumber");
			ApprovedByUserName = SQLUtils.ReadString(reader, "ApprovedByUserName");
			ApprovedByUserFullName = SQLUtils.ReadString(reader, "ApprovedByUserFullName");
			ApprovedByUserAssociateNumber = SQLUtils.ReadString(reader, "ApprovedByUserAssociateNumber");
			// Child rows are not part of the row and stay empty until FetchChildren.
			Cameras.Clear();
			Investigations.Clear();
			Persons.Clear();
			ReportNotes.Clear();
			Videos.Clear();
		}

		/// <summary>
		/// A new incident without a number is numbered from the IncidentNumber counter, e.g. "IN-42".
		/// </summary>
		protected override void BeforeSave(DbConnection con, DbTransaction tx)
		{
			// Uses its own IncidentNumber counter, so incident and daily log numbers advance
			// independently. An existing incident keeps whatever number it has.
			if (!InDatabase && string.IsNullOrEmpty(IncidentNumber))
				IncidentNumber = "IN-" + SQLUtils.GetNextAutoInc(con, tx, "IncidentNumber").ToString();
		}

		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			// The joined names, PoliceInfo, GamingCommissionInfo and GamingCommissionReference are
			// read from the row but not added here.
			values.AddFieldValue("IncidentNumber", IncidentNumber);
			values.AddFieldValue("IncidentDate", IncidentDate);
			values.AddFieldValue("ReportedDate", ReportedDate);
			values.AddFieldValue("LastModifiedDate", LastModifiedDate);
			values.AddFieldValue("CreatedByUserGUID", CreatedByUserGUID);
			values.AddFieldValue("OwnerUserGUID", OwnerUserGUID);
			values.AddFieldValue("IncidentTypeGUID", IncidentTypeGUID);
			values.AddFieldValue("IncidentSubTypeGUID", IncidentSubTypeGUID);
			values.AddFieldValue("GeneralLocationGUID", GeneralLocationGUID);
			values.AddFieldValue("SpecificLocationGUID", SpecificLocationGUID);
			// BriefDescription and ClearanceSummaryCache carry a length of 500.
			values.AddFieldValue("BriefDescription", BriefDescription, 500);
			values.AddFieldValue("Description", LargeDescription);
			values.AddFieldValue("SourceDescription", SourceDescription);
			// Written as enum names, e.g. IncidentStage.New becomes "New", the text
			// SetPropertiesWithReader parses back.
			values.AddFieldValue("IncidentStatus", IncidentStatus.ToString());
			values.AddFieldValue("IncidentStage", IncidentStage.ToString());
			values.AddFieldValue("IsPublicClearance", IsPublicClearance);
			values.AddFieldValue("IsProactive", IsProactive);
			values.AddFieldValue("IsProcedureViolation", IsProcedureViolation);
			values.AddFieldValue("IsPoliceInvolved", IsPoliceInvolved);
			values.AddFieldValue("IsGamingCommissionNotified", IsGamingCommissionNotified);
			values.AddFieldValue("RecoveryAmount", RecoveryAmount);
			values.AddFieldValue("ClearanceSummaryCache", ClearanceSummaryCache, 500);
			values.AddFieldValue("PersonsInvolvedSummary", PersonsInvolvedSummary);
		}

		public override void FetchChildren(DbConnection con, DbTransaction tx)
		{
			base.FetchChildren(con, tx);
			// When InDatabase is false the lists are left as they are, so children added to an
			// unsaved incident survive this call.
			if (!InDatabase)
				return;
			Cameras = IncidentCamera.FetchIncidentCameraList(con, tx, IncidentGUID);
			Investigations = IncidentInvestigation.FetchIncidentInvestigationList(con, tx, IncidentGUID, Guid.Empty);
			Persons = IncidentPerson.FetchIncidentPersonList(con, tx, IncidentGUID);
			// Notes flagged ExcludeFromReport are dropped, so they are never in ReportNotes and
			// are not saved, deleted or committed through this incident.
			ReportNotes = IncidentNote.FetchIncidentNoteList(con, tx, IncidentGUID, Guid.Empty).FindAll(n => !n.ExcludeFromReport);
			Videos = IncidentVideo.FetchIncidentVideoList(con, tx, IncidentGUID);
		}

		/// <summary>
		/// Yields all five lists lazily in a fixed order, cameras first and videos last. Saves,
		/// deletes and commits follow that order, and no list may change while the sequence runs.
		/// </summary>
		private IEnumerable<DbObject> Children()
		{
			foreach (IncidentCamera item in Cameras) yield return item;
			foreach (IncidentInvestigation item in Investigations) yield return item;
			foreach (IncidentPerson item in Persons) yield return item;
			foreach (IncidentNote item in ReportNotes) yield return item;
			foreach (IncidentVideo item in Videos) yield return item;
		}

		protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.SaveChildren(con, tx, commitChanges);
			// Only unbound children are pointed at this incident.
			foreach (IncidentCamera item in Cameras) if (item.IncidentGUID == Guid.Empty) item.IncidentGUID = IncidentGUID;
			foreach (IncidentInvestigation item in Investigations) if (item.IncidentGUID == Guid.Empty) item.IncidentGUID = IncidentGUID;
			foreach (IncidentPerson item in Persons) if (item.IncidentGUID == Guid.Empty) item.IncidentGUID = IncidentGUID;
			foreach (IncidentNote item in ReportNotes) if (item.IncidentGUID == Guid.Empty) item.IncidentGUID = IncidentGUID;
			foreach (IncidentVideo item in Videos) if (item.IncidentGUID == Guid.Empty) item.IncidentGUID = IncidentGUID;
			// A child already holding another incident's GUID keeps it and is saved under that
			// incident. Binding finishes for every list before the first child is saved.
			foreach (DbObject item in Children())
				item.Save(con, tx, commitChanges);
		}

		protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
		{
			base.DeleteChildren(con, tx, commitChanges);
			// Each child is saved with IsDeleted set, within the caller's transaction.
			foreach (DbObject item in Children())
			{
				item.IsDeleted = true;
				item.Save(con, tx, commitChanges);
			}
			// The lists are emptied so a later save or commit does not touch deleted children.
			Cameras.Clear();
			Investigations.Clear();
			Persons.Clear();
			ReportNotes.Clear();
			Videos.Clear();
		}

		public override void CommitChildren()
		{
			base.CommitChildren();
			// Commits in the same order as saves.
			foreach (DbObject item in Children())
				item.CommitChanges();
		}

		public override string ToString()
		{
			// The text form is the number, e.g. "IN-42".
			return IncidentNumber;
		}
		#endregion

		#region SQL
		public static string GetPropertiesSelectFrom(int? maxResults = null)
		{
			return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
		}

		public static string GetPropertiesSelect(int? maxResults)
		{
			// Users is joined twice, so the creator's columns take CreatedByUser* names and the
			// approver's take ApprovedByUser* names; with maxResults 20 the text starts "SELECT
			// TOP 20 Incidents.*".
			return (maxResults.HasValue ? "SELECT TOP " + maxResults.Value.ToString() : "SELECT") + @" Incidents.*
,IncidentTypes.IncidentTypeName
,IncidentSubTypes.IncidentSubTypeName
,IncidentSources.IncidentSourceName
,RecoveryTypes.RecoveryTypeName
,GeneralLocations.GeneralLocationName
,SpecificLocations.SpecificLocationName
,Users.UserName AS CreatedByUserName
,Users.FullName AS CreatedByUserFullName
,Users.AssociateNumber AS CreatedByUserAssociateNumber
,ApprovedByUsers.UserName AS ApprovedByUserName
,ApprovedByUsers.FullName AS ApprovedByUserFullName
,ApprovedByUsers.AssociateNumber AS ApprovedByUserAssociateNumber";
		}

		/// <summary>
		/// Users is the creating user; IncidentsExt holds the creation date the auto-refresh search
		/// filters on.
		/// </summary>
		public static string GetPropertiesFrom()
		{
			// Every join is LEFT, so an incident with a missing type, location, source or user
			// still comes back, with null names.
			return @"FROM Incidents
LEFT JOIN IncidentsExt ON IncidentsExt.IncidentGUID = Incidents.IncidentGUID
LEFT JOIN IncidentTypes ON IncidentTypes.IncidentTypeGUID = Incidents.IncidentTypeGUID
LEFT JOIN IncidentSubTypes ON IncidentSubTypes.IncidentSubTypeGUID = Incidents.IncidentSubTypeGUID
LEFT JOIN IncidentSources ON IncidentSources.IncidentSourceGUID = Incidents.IncidentSourceGUID
LEFT JOIN RecoveryTypes ON RecoveryTypes.RecoveryTypeGUID = Incidents.RecoveryTypeGUID
LEFT JOIN GeneralLocations ON GeneralLocations.GeneralLocationGUID = Incidents.GeneralLocationGUID
LEFT JOIN SpecificLocations ON SpecificLocations.SpecificLocationGUID = Incidents.SpecificLocationGUID
LEFT JOIN Users ON Users.UserGUID = Incidents.CreatedByUserGUID
LEFT JOIN Users AS ApprovedByUsers ON ApprovedByUsers.UserGUID = Incidents.ApprovedByUserGUID
";
		}
		#endregion

		#region Export
		/// <summary>
		/// A table of the given incidents (each element an Incident): number, date, type, location
		/// and brief description.
		/// </summary>
		public static string ToHtml(List<object> incidents, bool includeHtmlBodyTags)
		{
			// Inline-styled cell openings, reused for every header and data cell.
			string th = "<th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;'>";
			string td = "<td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;vertical-align: top;'>";
			string html = @"<h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Incidents</h2>
                <table style='border-collapse: collapse;font:12pt arial; width: 100%;'>
                    <tr>" + th + "Number</th>" + th + "Date / Time</th>" + th + "Type</th>" + th + "Location</th>" + th + "Description</th></tr>";
			// The foreach casts each element to Incident, and any other type throws
			// InvalidCastException. An empty list gives only the heading and header row.
			foreach (Incident incident in incidents)
			{
				// Every value is HTML-encoded, so text such as "<b>" in a description shows
				// literally instead of becoming markup.
				html += "<tr>" + td + HttpUtility.HtmlEncode(incident.IncidentNumber) + "</td>"
					+ td + HttpUtility.HtmlEncode(VisualCasinoToolkit.DateTimeFormatter(incident.IncidentDate)) + "</td>"
					+ td + HttpUtility.HtmlEncode(incident.IncidentTypeName) + "</td>"
					+ td + HttpUtility.HtmlEncode(incident.GeneralLocationName) + "</td>"
					+ td + HttpUtility.HtmlEncode(incident.BriefDescription) + "</td></tr>";
			}
			html += "</table>";
			// Without the tags the result is a fragment; with them it is a complete HTML document.
			if (includeHtmlBodyTags)
				html = "<html>\r\n<head>\r\n</head>\r\n<body>" + html + "\r\n</body>\r\n</html>";
			return html;
		}

		/// <summary>
		/// Writes the incident as an HTML page and the attachments the user may see into directory,
		/// and returns the file paths. An unknown incident gives an empty list.
		/// </summary>
		public static List<string> ExportToFiles(DbConnection connection, DbTransaction trans, string directory, Guid incidentGuid, Guid clearanceUserGuid)
		{
			List<string> fileNames = new List<string>();
			Incident incident = new Incident();
			// Fetch returns false when no row matches, and nothing is written.
			if (!incident.Fetch(connection, trans, incidentGuid, GetPropertiesSelectFrom()))
				return fileNames;
			// Named from the number, e.g. "Incident IN-42.html"; an existing file of that name is
			// overwritten.
			string fileName = Path.Combine(directory, "Incident " + incident.IncidentNumber + ".html");
			// The single incident goes through ToHtml inside a one-element list, with full page
			// tags.
			File.WriteAllText(fileName, ToHtml(new List<object> { incident }, true));
			fileNames.Add(fileName);
			// clearanceUserGuid is passed to IncidentAttachmentDb.GetList, which decides which
			// attachments are returned.
			foreach (IncidentAttachment attachment in IncidentAttachmentDb.GetList(connection, trans, incidentGuid, clearanceUserGuid))
			{
				IncidentAttachmentDb.LoadFile(connection, trans, attachment, false);
				// Only the file-name part of the stored name is kept. An attachment that shares
				// its name with another attachment, or with the HTML page, overwrites that file,
				// and the path is listed again.
				fileName = Path.Combine(directory, Path.GetFileName(attachment.FileName));
				File.WriteAllBytes(fileName, attachment.FileBytes);
				fileNames.Add(fileName);
			}
			return fileNames;
		}
		#endregion
	}
}
