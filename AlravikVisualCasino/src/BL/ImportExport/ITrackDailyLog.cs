/*
 * Carries one daily-log entry from the ITrack Blotter table into the destination database.
 * GetPropertiesSelectFrom supplies the source query, whose column aliases are the names
 * SetProperties reads, so a loader fills one instance per row. SaveDailyLog then writes that
 * instance through the destination connection, turning type, user, location, status and
 * clearance-group names into destination GUIDs. It finishes with SavePersonsInvolved, which
 * queries the source again for the people attached to the entry. The private dailyLogGuid, set by
 * SetProperties or RecordGuid, is the key for both the existence check and every row written.
 */
using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;

namespace Alravik.VisualCasino.BL.ImportExport
{
    internal class ITrackDailyLog : ILoaderGuid, ISelectQuery
    {
        /// <summary>
        /// The source BlotterGuid, reused unchanged as the destination DailyLogGUID, so a later run
        /// finds the same record by it.
        /// </summary>
        private Guid dailyLogGuid;

        /// <summary>
        /// Rows come only from Blotter entries whose BlotterAction is 'Daily Log Entry'. Columns
        /// that ITrack lacks are filled with constants ('' summaries, 0 flags, NULL GUIDs) so
        /// SetProperties can read every alias. CreatedByUsername falls back to the raw Owner value
        /// when no SystemUsers row matches, because the LEFT JOIN then gives NULL for
        /// WindowsLogonName.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {
            return @"SELECT Number as DailyLogNumber,
Occured as StartDate,
EndTime as EndDate,
Subject as DailyLogTypeName,
Reference as BriefDescription,
Synopsis as LargeDescription, 
ISNULL(SystemUsers.WindowsLogonName, Owner) as CreatedByUsername,
'' as PersonsInvolvedSummary,
LastModifiedDate,
NULL AS IncidentGUID,
0 as IsPublicClearance,
'' as ClearanceSummaryCache,
NULL AS DailyLogSubTypeGuid,
Location as GeneralLocationName,
SubLocation as SpecificLocationName,
SourceID as Source,
HighPriority,
0 as Continuous,
Created as CreationDate,
'' as CameraSummaryCache, 
'' as MonitorSummaryCache, 
Blotter.Status as DailyLogStatus, 
0 as ProceduralViolation,
OwnerDepartmentGUID as ClearanceGroupGuid,
BlotterGuid as DailyLogGuid
FROM Blotter
	LEFT JOIN SystemUsers
	ON SystemUsers.UserID = Blotter.Owner
WHERE BlotterAction = 'Daily Log Entry'
";
        }

        #region ILoader And ILoaderGuid

        /// <summary>
        /// Each property receives the query alias of the same name, except SubLocation, which is
        /// read from SpecificLocationName.
        /// </summary>
        public string DailyLogNumber { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string DailyLogTypeName { get; set; }
        public string BriefDescription { get; set; }
        public string LargeDescription { get; set; }
        public string CreatedByUsername { get; set; }
        public string PersonsInvolvedSummary { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public bool IsPublicClearance { get; set; }
        public string ClearanceSummaryCache { get; set; }
        public Guid DailyLogSubTypeGuid { get; set; }
        public string GeneralLocationName { get; set; }
        public string SubLocation { get; set; }
        public string Source { get; set; }
        public bool HighPriority { get; set; }
        public bool Continuous { get; set; }
        public DateTime CreationDate { get; set; }
        public string CameraSummaryCache { get; set; }
        public string MonitorSummaryCache { get; set; }
        public string DailyLogStatus { get; set; }
        public bool ProceduralViolation { get; set; }
        public Guid ClearanceGroupGuid { get; set; }
        /// <summary>
        /// Exposes the private key, so SaveDailyLog's Fetch uses the same value that SetProperties
        /// read.
        /// </summary>
        public Guid RecordGuid
        {
            get
            {
                return dailyLogGuid;
            }
            set
            {
                dailyLogGuid = value;
            }
        }

        /// <summary>
        /// Names the alias in GetPropertiesSelectFrom that holds the record key.
        /// </summary>
        public string RecordFieldName
        {
            get { return "DailyLogGuid"; }
        }

        /// <summary>
        /// Reads the reader's current row, so Read() must already have positioned it. HighPriority
        /// and the constant flag columns go through ReadLogicalInt to become bools.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            dailyLogGuid = ReaderUtils.ReadGuid(reader, "DailyLogGuid");
            DailyLogNumber = ReaderUtils.ReadString(reader, "DailyLogNumber");
            StartDate = ReaderUtils.ReadDateTime(reader, "StartDate");
            EndDate = ReaderUtils.ReadDateTime(reader, "EndDate");
            DailyLogTypeName = ReaderUtils.ReadString(reader, "DailyLogTypeName");
            BriefDescription = ReaderUtils.ReadString(reader, "BriefDescription");
            LargeDescription = ReaderUtils.ReadString(reader, "LargeDescription");
            CreatedByUsername = ReaderUtils.ReadString(reader, "CreatedByUsername");
            PersonsInvolvedSummary = ReaderUtils.ReadString(reader, "PersonsInvolvedSummary");
            LastModifiedDate = ReaderUtils.ReadDateTime(reader, "LastModifiedDate");
            IsPublicClearance = ReaderUtils.ReadLogicalInt(reader, "IsPublicClearance");
            ClearanceSummaryCache = ReaderUtils.ReadString(reader, "ClearanceSummaryCache");
            DailyLogSubTypeGuid = ReaderUtils.ReadGuid(reader, "DailyLogSubTypeGuid");
            GeneralLocationName = ReaderUtils.ReadString(reader, "GeneralLocationName");
            SubLocation = ReaderUtils.ReadString(reader, "SpecificLocationName");
            Source = ReaderUtils.ReadString(reader, "Source");
            HighPriority = ReaderUtils.ReadLogicalInt(reader, "HighPriority");
            Continuous = ReaderUtils.ReadLogicalInt(reader, "Continuous");
            CreationDate = ReaderUtils.ReadDateTime(reader, "CreationDate");
            CameraSummaryCache = ReaderUtils.ReadString(reader, "CameraSummaryCache");
            MonitorSummaryCache = ReaderUtils.ReadString(reader, "MonitorSummaryCache");
            DailyLogStatus = ReaderUtils.ReadString(reader, "DailyLogStatus");
            ProceduralViolation = ReaderUtils.ReadLogicalInt(reader, "ProceduralViolation");
            ClearanceGroupGuid = ReaderUtils.ReadGuid(reader, "ClearanceGroupGuid");

        }

        #endregion

        /// <summary>
        /// Copies the people attached to this entry in the source into DailyLogPersons in the
        /// destination. The source query unions two lookups on the same BlotterGuid, one for
        /// attached employees and one for attached generic participants. Each lookup drops rows
        /// whose person GUID is NULL, which the outer joins produce when an entry has only one kind
        /// of attachment or none.
        /// </summary>
        public void SavePersonsInvolved(DailyLog dailyLog, 
            DbConnection sourceConnection, DbTransaction sourceTransaction,
            DbConnection connection, DbTransaction trans)
        {
            string selectStament = @"SELECT     DISTINCT Number, BlotterGuid as DailyLogGuid, EmployeeGuid as PersonGuid
FROM         dbo.ContactAttachment ContactAttachment_1 
	INNER JOIN dbo.GenericParticipant 
	ON ContactAttachment_1.ContactGUID = dbo.GenericParticipant.GenericParticipantGUID 
	RIGHT OUTER JOIN dbo.Blotter 
	ON ContactAttachment_1.HostRecordGUID = dbo.Blotter.BlotterGUID 
	LEFT OUTER JOIN dbo.Employee 
		INNER JOIN dbo.ContactAttachment 
		ON dbo.Employee.EmployeeGUID = dbo.ContactAttachment.ContactGUID 
	ON dbo.Blotter.BlotterGUID = dbo.ContactAttachment.HostRecordGUID 
	LEFT OUTER JOIN dbo.SystemProperty 
	ON dbo.Blotter.Property = dbo.SystemProperty.PropertyGUID
WHERE BlotterGuid = @DailyLogGuid AND EmployeeGuid IS NOT NULL

UNION ALL
--General Participants
SELECT     DISTINCT Number, BlotterGuid as DailyLogGuid, GenericParticipantGUID as PersonGuid
FROM         dbo.ContactAttachment ContactAttachment_1 
	INNER JOIN dbo.GenericParticipant 
	ON ContactAttachment_1.ContactGUID = dbo.GenericParticipant.GenericParticipantGUID 
	RIGHT OUTER JOIN dbo.Blotter 
	ON ContactAttachment_1.HostRecordGUID = dbo.Blotter.BlotterGUID 
	LEFT OUTER JOIN dbo.Employee 
		INNER JOIN dbo.ContactAttachment 
		ON dbo.Employee.EmployeeGUID = dbo.ContactAttachment.ContactGUID 
	ON dbo.Blotter.BlotterGUID = dbo.ContactAttachment.HostRecordGUID 
	LEFT OUTER JOIN dbo.SystemProperty 
	ON dbo.Blotter.Property = dbo.SystemProperty.PropertyGUID
WHERE BlotterGuid = @DailyLogGuid AND GenericParticipantGUID IS NOT NULL
";

            // Holds only the select parameter at first; inside the loop it is cleared and refilled
            // with the insert's two parameters for each row.
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("DailyLogGuid", dailyLog.DailyLogGUID);
            // The reader runs on the source connection while each insert goes through the
            // destination connection, so the reader stays open across the whole loop.
            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(sourceConnection, sourceTransaction, selectStament, values))
            {
                while (reader.Read())
                {
                    Guid personGuid = ReaderUtils.ReadGuid(reader, "PersonGuid");
                    values.Clear();
                    values.Add("PersonGuid", personGuid);
                    values.Add("DailyLogGuid", dailyLogGuid);
                    // NOT EXISTS keeps one row per entry and person, so a person returned twice,
                    // or an entry imported again, adds no duplicate. Each new row gets a
                    // server-generated key from newID().
                    string insertStatement = @"INSERT INTO DailyLogPersons (DailyLogPersonGuid, DailyLogGuid, PersonGuid, Comments)
SELECT newID(), @DailyLogGuid, @PersonGuid, 'Imported from ITrack'
WHERE NOT EXISTS (SELECT * FROM DailyLogPersons WHERE DailyLogGuid = @DailyLogGuid and PersonGuid = @PersonGuid)";
                    ConnectionUtils.ExecuteNonQuery(connection, trans, insertStatement, values);
                }
            }
        }
        /// <summary>
        /// Creates the destination daily log from this source row, unless a log with the same GUID
        /// already exists.
        /// </summary>
        public void SaveDailyLog(DbConnection sourceConnection, DbTransaction sourceTransaction,
            DbConnection connection, DbTransaction trans)
        {
            DailyLog dailyLog = new DailyLog();
            // Already imported: only the persons are re-synced, and the insert skips pairs that
            // exist, so no field of the stored log is overwritten.
            if (dailyLog.Fetch(connection, trans, this.RecordGuid, DailyLog.GetPropertiesSelectFrom()))
            {
                SavePersonsInvolved(dailyLog, sourceConnection, sourceTransaction, connection, trans);
                return;
            }
            dailyLog.DailyLogGUID = this.dailyLogGuid;
            dailyLog.DailyLogNumber = this.DailyLogNumber;
            dailyLog.StartDate = this.StartDate;
            dailyLog.EndDate = this.EndDate;
            // When EndDate is DateTime.MinValue or earlier (its default if never set), the end is
            // made equal to the start, e.g. a start of 09:30 gives an end of 09:30.
            if (dailyLog.EndDate <= DateTime.MinValue)
            {
                dailyLog.EndDate = dailyLog.StartDate;
            }
            dailyLog.DailyLogTypeName = this.DailyLogTypeName;
            // Type names are matched against destination types, and an unknown name falls back to
            // a shared placeholder type.
            DailyLogType dailyLogType = DailyLogType.GetTypeByName(connection, trans, this.DailyLogTypeName);
            if (dailyLogType != null)
            {
                dailyLog.DailyLogTypeGUID = dailyLogType.DailyLogTypeGUID;
            }
            else
            {
                DailyLogType emptyDailyLogType = DailyLogType.GetTypeByName(connection, trans, "Empty ITrack Type");
                // The placeholder is created only when no type has its name, inactive and with a
                // fixed GUID; later unmatched entries find it by name and reuse it.
                if (emptyDailyLogType == null)
                {
                    emptyDailyLogType = new DailyLogType();
                    emptyDailyLogType.IsActive = false;
                    emptyDailyLogType.DailyLogTypeGUID = new Guid("75C02427-9368-4D52-A6FA-736235CE2690");
                    emptyDailyLogType.InDatabase = false;
                    emptyDailyLogType.SetModifiedFlag();
                    emptyDailyLogType.DailyLogTypeName = "Empty ITrack Type";
                    emptyDailyLogType.Save(connection, trans, true);
                }
                dailyLog.DailyLogTypeGUID = emptyDailyLogType.DailyLogTypeGUID;
            }
            dailyLog.BriefDescription = this.BriefDescription;
            dailyLog.Description = this.LargeDescription;
            // The user name, which the query already swapped for the Windows logon name where one
            // exists, is mapped to a destination user GUID.
            dailyLog.CreatedByUserGUID = UserManagement.User.GetUserGuid(connection, trans, this.CreatedByUsername);
            dailyLog.PersonsInvolvedSummary = this.PersonsInvolvedSummary;
            dailyLog.LastModifiedDate = this.LastModifiedDate;
            dailyLog.IsPublicClearance = this.IsPublicClearance;
            dailyLog.ClearanceSummaryCache = this.ClearanceSummaryCache;
            dailyLog.DailyLogSubTypeGuid = this.DailyLogSubTypeGuid;
            // Both locations start empty, so an unmatched name leaves no location. The specific
            // location is searched only under a matched general location, so the same sub-location
            // name under a different general location does not match.
            dailyLog.GeneralLocationGuid = Guid.Empty;
            dailyLog.SpecificLocationGuid = Guid.Empty;
            GeneralLocation generalLocation = GeneralLocation.GetLocationByName(connection, trans, this.GeneralLocationName);
            if (generalLocation != null)
            {
                dailyLog.GeneralLocationGuid = generalLocation.GeneralLocationGUID;
                SpecificLocation specificLocation = SpecificLocation.GetLocationByName(connection, trans, generalLocation.GeneralLocationGUID, this.SubLocation);
                if (specificLocation != null)
                {
                    dailyLog.SpecificLocationGuid = specificLocation.SpecificLocationGUID;
                }
            }
            dailyLog.Source = this.Source;
            dailyLog.HighPriority = this.HighPriority;
            // Starts false, and only the Pending status below sets it.
            dailyLog.Continuous = false;
            dailyLog.CameraSummaryCache = this.CameraSummaryCache;
            dailyLog.MonitorSummaryCache = this.MonitorSummaryCache;
            // Matching is exact and case-sensitive. Closed and Open map directly, Pending becomes
            // Open with Continuous set, and any other text, including null or an empty string,
            // becomes Void.
            switch (DailyLogStatus)
            {
                case ("Closed"):
                    dailyLog.DailyLogStatus = Alravik.VisualCasino.BL.DailyLogStatus.Closed;
                    break;
                case ("Open"):
                    dailyLog.DailyLogStatus = Alravik.VisualCasino.BL.DailyLogStatus.Open;
                    break;
                case ("Pending"):
                    dailyLog.DailyLogStatus = Alravik.VisualCasino.BL.DailyLogStatus.Open;
                    dailyLog.Continuous = true;
                    break;
                default:
                    dailyLog.DailyLogStatus = Alravik.VisualCasino.BL.DailyLogStatus.Void;
                    break;

            }
            dailyLog.ProceduralViolation = this.ProceduralViolation;
            dailyLog.ProceduralViolation = ProceduralViolation;
            // A type name that contains VIOLATION in any letter case also marks a procedural
            // violation, e.g. 'Policy Violation' sets it even though the query supplies 0.
            if (!dailyLog.ProceduralViolation && DailyLogTypeName.ToUpper().Contains("VIOLATION"))
            {
                dailyLog.ProceduralViolation = true;
            }

            // Links the log to the owner department GUID from the source. The link is saved only
            // after the log itself.
            DailyLogClearanceGroup dailyLogClearanceGroup = new DailyLogClearanceGroup()
            {
                ClearanceGroupGUID = this.ClearanceGroupGuid,
                DailyLogGUID = this.dailyLogGuid
            };
            UserManagement.Group group = new UserManagement.Group();
            // If that GUID matches a destination group, the group's name replaces the empty
            // ClearanceSummaryCache from the query.
            if (group.Fetch(connection, trans, ClearanceGroupGuid, UserManagement.Group.GetSelectFrom()))
            {
                dailyLog.ClearanceSummaryCache = group.GroupName;
            }

            // The log is saved before its clearance-group row and its persons rows, which carry
            // its GUID. All three writes use the same destination connection and transaction.
            dailyLog.InDatabase = false;
            dailyLog.SetModifiedFlag();
            dailyLog.Save(connection, trans, true);
            dailyLogClearanceGroup.InDatabase = false;
            dailyLogClearanceGroup.SetModifiedFlag();
            dailyLogClearanceGroup.Save(connection, trans, true);
            SavePersonsInvolved(dailyLog, sourceConnection, sourceTransaction, connection, trans);
        }

        /// <summary>
        /// Returns the same text as GetPropertiesSelectFrom for callers that go through
        /// ISelectQuery.
        /// </summary>
        public string SelectQuery
        {
            get { return GetPropertiesSelectFrom(); }
        }

    }
}
