/*
 * Loads ITrack Blotter rows whose action is 'Incident' and writes each one into the destination as
 * an Incident, together with its clearance group link and the people attached to it. The select
 * query aliases source columns to the property names, SetProperties copies one row into the
 * object, and SaveIncident then maps the values onto a new Incident, resolving type, user,
 * location and group by name or GUID in the destination. Unknown types and locations fall back to
 * inactive placeholder records, created once by name. An incident that already exists is not
 * rewritten; only its people are linked again.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL.ImportExport
{
    class ITrackIncident : ILoaderGuid, ILoader, ISelectQuery
    {
        /// <summary>
        /// The creator name uses WindowsLogonName when present and falls back to Owner, the same
        /// rule the user import uses to build user names, so GetUserGuid can find the imported
        /// user. OwnerDepartmentGUID becomes the clearance group, which matches the GUID the user
        /// import gave that department's group.
        /// </summary>
        public static string GetPropertiesSelectFrom ()
        {
            return @"SELECT Number as IncidentNumber,
Occured as StartDate,
EndTime as EndDate,
Subject as IncidentTypeName,
Reference as BriefDescription,
Synopsis as LargeDescription, 
ISNULL(SystemUsers.WindowsLogonName, Owner) as CreatedByUsername,
'' as PersonsInvolvedSummary,
LastModifiedDate,
NULL AS IncidentGUID,
0 as IsPublicClearance,
'' as ClearanceSummaryCache,
NULL AS IncidentSubTypeGuid,
Location as GeneralLocationName,
SubLocation as SpecificLocationName,
SourceID as Source,
HighPriority,
0 as Continuous,
Created as CreationDate,
'' as CameraSummaryCache, 
'' as MonitorSummaryCache, 
Blotter.Status as IncidentStatus, 
0 as ProceduralViolation,
OwnerDepartmentGUID as ClearanceGroupGuid,
BlotterGuid as IncidentGuid
FROM Blotter
	LEFT JOIN SystemUsers
	ON SystemUsers.UserID = Blotter.Owner
WHERE BlotterAction = 'Incident'
";
        }

        /// <summary>
        /// Holds the Blotter GUID; the imported Incident and its clearance link are both given this
        /// value as their GUID.
        /// </summary>
        private Guid incidentGuid;

        #region Properties
        public string IncidentNumber { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string IncidentTypeName { get; set; }
        public string BriefDescription { get; set; }
        public string LargeDescription { get; set; }
        public string CreatedByUsername { get; set; }
        public string PersonsInvolvedSummary { get; set; }
        public DateTime LastModifiedDate { get; set; }
        public bool IsPublicClearance { get; set; }
        public string ClearanceSummaryCache { get; set; }
        public Guid IncidentSubTypeGuid { get; set; }
        public string GeneralLocationName { get; set; }
        public string SubLocation { get; set; }
        public string Source { get; set; }
        public bool HighPriority { get; set; }
        public bool Continuous { get; set; }
        public DateTime CreationDate { get; set; }
        public string CameraSummaryCache { get; set; }
        public string MonitorSummaryCache { get; set; }
        public string IncidentStatus { get; set; }
        public bool ProceduralViolation { get; set; }
        public Guid ClearanceGroupGuid { get; set; }
        #endregion

        #region ILoaderGuid Members

        /// <summary>
        /// Exposes the Blotter GUID so the loader can identify the record; SaveIncident uses it to
        /// check whether the incident was already imported.
        /// </summary>
        public Guid RecordGuid
        {
            get
            {
                return incidentGuid; 
            }
            set
            {
                incidentGuid = value;
            }
        }

        /// <summary>
        /// Names the column from the select query that holds the record's GUID.
        /// </summary>
        public string RecordFieldName
        {
            get 
            {
                return "IncidentGuid"; 
            }
        }

        #endregion

        #region ILoader Members

        /// <summary>
        /// Column names are the aliases from GetPropertiesSelectFrom; SubLocation reads the
        /// SpecificLocationName alias, and the integer flags are turned into bools.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            incidentGuid = ReaderUtils.ReadGuid ( reader, "IncidentGuid" );
            IncidentNumber = ReaderUtils.ReadString ( reader, "IncidentNumber" );
            StartDate = ReaderUtils.ReadDateTime ( reader, "StartDate" );
            EndDate = ReaderUtils.ReadDateTime ( reader, "EndDate" );
            IncidentTypeName = ReaderUtils.ReadString ( reader, "IncidentTypeName" );
            BriefDescription = ReaderUtils.ReadString ( reader, "BriefDescription" );
            LargeDescription = ReaderUtils.ReadString ( reader, "LargeDescription" );
            CreatedByUsername = ReaderUtils.ReadString ( reader, "CreatedByUsername" );
            PersonsInvolvedSummary = ReaderUtils.ReadString ( reader, "PersonsInvolvedSummary" );
            LastModifiedDate = ReaderUtils.ReadDateTime ( reader, "LastModifiedDate" );
            IsPublicClearance = ReaderUtils.ReadLogicalInt ( reader, "IsPublicClearance" );
            ClearanceSummaryCache = ReaderUtils.ReadString ( reader, "ClearanceSummaryCache" );
            IncidentSubTypeGuid = ReaderUtils.ReadGuid ( reader, "IncidentSubTypeGuid" );
            GeneralLocationName = ReaderUtils.ReadString ( reader, "GeneralLocationName" );
            SubLocation = ReaderUtils.ReadString ( reader, "SpecificLocationName" );
            Source = ReaderUtils.ReadString ( reader, "Source" );
            HighPriority = ReaderUtils.ReadLogicalInt ( reader, "HighPriority" );
            Continuous = ReaderUtils.ReadLogicalInt ( reader, "Continuous" );
            CreationDate = ReaderUtils.ReadDateTime ( reader, "CreationDate" );
            CameraSummaryCache = ReaderUtils.ReadString ( reader, "CameraSummaryCache" );
            MonitorSummaryCache = ReaderUtils.ReadString ( reader, "MonitorSummaryCache" );
            IncidentStatus = ReaderUtils.ReadString ( reader, "IncidentStatus" );
            ProceduralViolation = ReaderUtils.ReadLogicalInt ( reader, "ProceduralViolation" );
            ClearanceGroupGuid = ReaderUtils.ReadGuid ( reader, "ClearanceGroupGuid" );
        }

        #endregion

        /// <summary>
        /// Links every employee and generic participant attached to the Blotter row to the imported
        /// incident, reading from the source connection and writing to the destination.
        /// </summary>
        public void SavePersonsInvolved ( Incident incident, DbConnection sourceConnection, DbTransaction sourceTransaction, DbConnection connection, DbTransaction trans )
        {
            // The two halves return employees and generic participants; UNION ALL can return the
            // same person more than once, which the NOT EXISTS guard in the insert absorbs.
            string query = @"SELECT     DISTINCT Number, BlotterGuid as IncidentGuid, EmployeeGuid as PersonGuid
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
WHERE BlotterGuid = @IncidentGuid AND EmployeeGuid IS NOT NULL

UNION ALL
--General Participants
SELECT     DISTINCT Number, BlotterGuid as IncidentGuid, GenericParticipantGUID as PersonGuid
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
WHERE BlotterGuid = @IncidentGuid AND GenericParticipantGUID IS NOT NULL
";
            Dictionary<string, object> p = new Dictionary<string, object>();
            p.Add ( "IncidentGuid", incident.IncidentGUID );

            using (DbDataReader reader = ConnectionUtils.ExecuteDataReader ( sourceConnection, sourceTransaction, query, p ))
            {
                while ( reader.Read () )
                {
                    Guid PersonGuid = ReaderUtils.ReadGuid ( reader, "PersonGuid" );
                    // The dictionary is reused for the insert; the source query has already run
                    // with its own parameters, so clearing it does not affect the open reader.
                    p.Clear ();
                    p.Add ( "PersonGuid", PersonGuid );
                    p.Add ( "IncidentGuid", this.incidentGuid );

                    // Inserts with a fresh key only when this incident-person pair is missing, so
                    // repeated rows and re-runs add no duplicates.
                    string updateStatement = @"INSERT INTO IncidentPersons (IncidentPersonGuid, IncidentGuid, PersonGuid, Comments)
SELECT newID(), @IncidentGuid, @PersonGuid, 'Imported from ITrack'
WHERE NOT EXISTS (SELECT * FROM IncidentPersons WHERE IncidentGuid = @IncidentGuid and PersonGuid = @PersonGuid)";
                    
                    ConnectionUtils.ExecuteNonQuery ( connection, trans, updateStatement, p );
                }
            }

        }

        /// <summary>
        /// Builds and saves a destination Incident from this row's values inside the caller's
        /// transactions, then links its clearance group and people.
        /// </summary>
        public void SaveIncident ( DbConnection sourceConnection, DbTransaction sourceTransaction, DbConnection connection, DbTransaction trans )
        {
            Incident incident = new Incident();

            // An incident already present is left as it is; only the people links are added, which
            // keeps a re-run from creating duplicates.
            if ( incident.Fetch ( connection, trans, RecordGuid, Incident.GetPropertiesSelectFrom ( null ) ) )
            {
                SavePersonsInvolved ( incident, sourceConnection, sourceTransaction, connection, trans );
                return;
            }
            incident.IncidentGUID = this.incidentGuid;

            incident.IncidentNumber = this.IncidentNumber;
            // Numbers starting with "DL" get an "IN-" prefix, so "DL123" is stored as "IN-DL123";
            // other numbers are kept unchanged.
            if ( incident.IncidentNumber.StartsWith("DL") )
            {
                incident.IncidentNumber = "IN-" + incident.IncidentNumber;
            }

            incident.IncidentDate = this.StartDate;
            incident.ReportedDate = this.EndDate;
            // With no usable end time the reported date falls back to the incident date.
            if ( incident.ReportedDate <= DateTime.MinValue  )
            {
                incident.ReportedDate = incident.IncidentDate;
            }
            incident.IncidentTypeName = this.IncidentTypeName;
            IncidentType type = IncidentType.GetTypeByName ( connection, trans, IncidentTypeName );
            if ( type != null )
            {
                incident.IncidentTypeGUID = type.IncidentTypeGUID;
            }
            else
            {
                // Incidents whose type name is not found share a single inactive placeholder type,
                // looked up by name and created the first time it is needed with a fixed GUID.
                IncidentType emptyType = IncidentType.GetTypeByName ( connection, trans, "Empty ITrack Type" );
                if ( emptyType == null )
                {
                    emptyType = new IncidentType ();
                    emptyType.IsActive = false;
                    emptyType.IncidentTypeGUID = new Guid ( "3E47CD7A-41EB-47C0-9318-9055344A69A4" );
                    emptyType.InDatabase = false;
                    emptyType.SetModifiedFlag ();
                    emptyType.IncidentTypeName = "Empty ITrack Type";
                    emptyType.Save ( connection, trans, true );
                }

                incident.IncidentTypeGUID = emptyType.IncidentTypeGUID;
            }

            incident.BriefDescription = this.BriefDescription;
            incident.LargeDescription = this.LargeDescription;

            // Empty descriptions are filled with a fixed text so the incident never has a blank
            // brief or large description.
            if ( string.IsNullOrEmpty ( incident.BriefDescription ) )
            {
                incident.BriefDescription = "Imported from ITrack";
            }
            if ( string.IsNullOrEmpty ( incident.LargeDescription ) )
            {
                incident.LargeDescription = "Imported from ITrack";
            }

            incident.CreatedByUserGUID = UserManagement.User.GetUserGuid ( connection, trans, this.CreatedByUsername );
            incident.OwnerUserGUID = incident.CreatedByUserGUID;
            incident.PersonsInvolvedSummary = this.PersonsInvolvedSummary;
            incident.LastModifiedDate = this.LastModifiedDate;
            incident.IsPublicClearance = this.IsPublicClearance;
            incident.ClearanceSummaryCache = this.ClearanceSummaryCache; 
            incident.IncidentSubTypeGUID = this.IncidentSubTypeGuid;
            // Both locations start empty, so an unmatched sub-location or a placeholder general
            // location leaves the specific location at Guid.Empty.
            incident.GeneralLocationGUID = Guid.Empty;
            incident.SpecificLocationGUID = Guid.Empty;

            GeneralLocation location = GeneralLocation.GetLocationByName ( connection, trans, this.GeneralLocationName );
            if ( location != null )
            {
                incident.GeneralLocationGUID = location.GeneralLocationGUID;
                // The sub-location is looked up only within the matched general location.
                SpecificLocation subLoc = SpecificLocation.GetLocationByName(connection, trans, location.GeneralLocationGUID, SubLocation);
                if (subLoc != null)
                {
                    incident.SpecificLocationGUID = subLoc.SpecificLocationGUID;
                }
            }
            else
            {
                // Unknown general locations map to one inactive placeholder location, created on
                // first use and found by name afterwards.
                location = GeneralLocation.GetLocationByName ( connection, trans, "Empty General Location" );
                if ( location == null )
                {
                    location = new GeneralLocation ();
                    location.GeneralLocationName = "Empty General Location";
                    location.IsActive = false;
                    location.InDatabase = false;
                    location.SetModifiedFlag ();
                    location.Save ( connection, trans, true );
                }

                incident.GeneralLocationGUID = location.GeneralLocationGUID;
            }

            incident.SourceDescription = this.Source;
            // Closed stays Closed, Open and Pending both become Open, and any other value, null
            // included, becomes Void.
            switch ( this.IncidentStatus )
            {
                case "Closed":
                    incident.IncidentStatus = BL.IncidentStatus.Closed;
                    break;
                case "Open":
                    incident.IncidentStatus = BL.IncidentStatus.Open;
                    break;
                case "Pending":
                    incident.IncidentStatus = BL.IncidentStatus.Open;
                    break;
                default:
                    incident.IncidentStatus = BL.IncidentStatus.Void;
                    break;
            }

            incident.IsProcedureViolation = this.ProceduralViolation;
            // An incident is also marked as a procedure violation when its type name contains
            // "VIOLATION" in any letter case.
            if ( !incident.IsProcedureViolation && this.IncidentTypeName.ToUpper ().Contains ( "VIOLATION" ) )
            {
                incident.IsProcedureViolation = true;
            }

            IncidentClearanceGroup incidentClearanceGroup = new IncidentClearanceGroup();
            incidentClearanceGroup.ClearanceGroupGUID = this.ClearanceGroupGuid;
            incidentClearanceGroup.IncidentGUID = this.incidentGuid;

            UserManagement.Group group = new UserManagement.Group ();
            // When the department's group exists in the destination, its name replaces the
            // clearance summary text, which is otherwise the empty value from the query.
            if ( group.Fetch(connection, trans, this.ClearanceGroupGuid, UserManagement.Group.GetSelectFrom()) )
            {
                incident.ClearanceSummaryCache = group.GroupName;
            }

            // The incident is saved before its clearance link, and the people are linked last, all
            // inside the caller's transaction.
            incident.InDatabase = false;
            incident.SetModifiedFlag ();
            incident.Save ( connection, trans, true );

            incidentClearanceGroup.InDatabase = false;
            incidentClearanceGroup.SetModifiedFlag();
            incidentClearanceGroup.Save ( connection, trans, true );

            SavePersonsInvolved ( incident, sourceConnection, sourceTransaction, connection, trans );
        }


        /// <summary>
        /// Gives the loader the same query that SetProperties expects to read from.
        /// </summary>
        public string SelectQuery
        {
            get { return GetPropertiesSelectFrom (); }
        }
    }



}
