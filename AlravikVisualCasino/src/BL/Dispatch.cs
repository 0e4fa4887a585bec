/*
 * Represents one dispatch record stored in the Dispatches table and fits into the DbObject save
 * and load cycle. The constructor and Clear set defaults. On save, BeforeSave gives a new row its
 * "DP-" number, AddFieldValues supplies the column values, and SaveChildren writes search tags.
 * DeleteChildren removes the dispatch's notes, personnel rows and tags. Loading runs
 * GetPropertiesSelectFrom, a query joined to lookup tables, and then SetPropertiesWithReader,
 * which reads the columns back by name, so the two must stay in step. Static helpers move a stored
 * dispatch's status forward in the database, map between dispatch and personnel statuses, find a
 * dispatch by incident or daily log, and list arrival names.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// The record key lives in the base class as RecordID and is exposed here as DispatchGuid. Most
    /// other state is plain fields behind pass-through properties, so setting a property changes
    /// nothing else.
    /// </summary>
    public class Dispatch : DbObject, ISelectQuery, ITagable, ILoader
    {
        /// <summary>
        /// Stays empty for a new dispatch until BeforeSave fills it with a "DP-" number during the
        /// first save.
        /// </summary>
        private string dispatchNumber;
        /// <summary>
        /// Clear sets this to the local time at creation. The dispatch, arrival and completion
        /// times start at DateTime.MinValue, which the code uses in memory to mean not yet set.
        /// </summary>
        private DateTime callDateTime;
        private DateTime dispatchDateTime;
        private DateTime arrivalDateTime;
        private DateTime completionDateTime;
        private string dispatchTypeName;
        private Guid dispatchTypeGuid;
        /// <summary>
        /// Persisted as the enum member's name text and parsed back through
        /// DispatchEnums.ParseStatus when loaded.
        /// </summary>
        private DispatchStatus dispatchStatus;
        private string location;
        private string description;
        private string personnelSummary;
        private Guid userGuid;
        private Guid generalLocationGuid;
        private Guid specificLocationGuid;
        private Guid dispatchPriorityGuid;
        /// <summary>
        /// Four fixed slots of other arrivals: the unsuffixed one, then 2, 3 and 4. Each slot holds
        /// a name with dispatch, arrival and depart times. All four slots are saved, loaded, tagged
        /// and included in GetDateTimes the same way, so a fifth slot would need changes in each of
        /// those places.
        /// </summary>
        private string otherArrivalName;
        private DateTime otherDispatchDateTime;
        private DateTime otherArrivalDateTime;
        private DateTime otherDepartDateTime;
        private string otherArrivalName2;
        private DateTime otherDispatchDateTime2;
        private DateTime otherArrivalDateTime2;
        private DateTime otherDepartDateTime2;
        private string otherArrivalName3;
        private DateTime otherDispatchDateTime3;
        private DateTime otherArrivalDateTime3;
        private DateTime otherDepartDateTime3;
        private string otherArrivalName4;
        private DateTime otherDispatchDateTime4;
        private DateTime otherArrivalDateTime4;
        private DateTime otherDepartDateTime4;
        /// <summary>
        /// Links to an incident and a daily log. The load query joins on them to fill
        /// IncidentNumber and DailyLogNumber, and FromIncident and FromDailyLog search by them.
        /// </summary>
        private Guid incidentGuid;
        private Guid dailyLogGuid;

        /// <summary>
        /// The Priority values come only from the DispatchPrioritys join at load time.
        /// AddFieldValues never writes them, so setting them changes only what this object shows;
        /// to change the stored priority, set DispatchPriorityGuid.
        /// </summary>
        public string PriorityCode { get; set; }
        public string PriorityName { get; set; }
        public int PriorityRank { get; set; }
        public int PriorityRed { get; set; }
        public int PriorityGreen { get; set; }
        public int PriorityBlue { get; set; }
        public string IncidentNumber { get; set; }
        public string DailyLogNumber { get; set; }

        /// <summary>
        /// Builds an opaque color from the priority's red, green and blue columns, for example 255,
        /// 0, 0 gives pure red. After Clear all three are 0, so the color is black. Color.FromArgb
        /// throws ArgumentException if any component falls outside 0 to 255.
        /// </summary>
        public System.Drawing.Color GetColor()
        {
            return System.Drawing.Color.FromArgb(PriorityRed, PriorityGreen, PriorityBlue);
        }

        public string DispatchNumber
        {
            get { return dispatchNumber; }
            set { dispatchNumber = value; }
        }
        public DateTime CallDateTime
        {
            get { return callDateTime; }
            set { callDateTime = value; }
        }
        public DateTime DispatchDateTime
        {
            get { return dispatchDateTime; }
            set { dispatchDateTime = value; }
        }
        public DateTime ArrivalDateTime
        {
            get { return arrivalDateTime; }
            set { arrivalDateTime = value; }
        }
        public DateTime CompletionDateTime
        {
            get { return completionDateTime; }
            set { completionDateTime = value; }
        }
        public string DispatchTypeName
        {
            get { return dispatchTypeName; }
            set { dispatchTypeName = value; }
        }
        public Guid DispatchTypeGuid
        {
            get { return dispatchTypeGuid; }
            set { dispatchTypeGuid = value; }
        }
        public DispatchStatus DispatchStatus
        {
            get { return dispatchStatus; }
            set { dispatchStatus = value; }
        }
        public string Location
        {
            get { return location; }
            set { location = value; }
        }
        public string PersonnelSummary
        {
            get { return personnelSummary; }
            set { personnelSummary = value; }
        }
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        public Guid UserGuid
        {
            get { return userGuid; }
            set { userGuid = value; }
        }
        public Guid GeneralLocationGuid
        {
            get { return generalLocationGuid; }
            set { generalLocationGuid = value; }
        }
        public Guid SpecificLocationGuid
        {
            get { return specificLocationGuid; }
            set { specificLocationGuid = value; }
        }
        public Guid DispatchPriorityGuid
        {
            get { return dispatchPriorityGuid; }
            set { dispatchPriorityGuid = value; }
        }
        public string OtherArrivalName
        {
            get { return otherArrivalName; }
            set { otherArrivalName = value; }
        }
        public DateTime OtherDispatchDateTime
        {
            get { return otherDispatchDateTime; }
            set { otherDispatchDateTime = value; }
        }
        public DateTime OtherArrivalDateTime
        {
            get { return otherArrivalDateTime; }
            set { otherArrivalDateTime = value; }
        }
        public DateTime OtherDepartDateTime
        {
            get { return otherDepartDateTime; }
            set { otherDepartDateTime = value; }
        }
        public string OtherArrivalName2
        {
            get { return otherArrivalName2; }
            set { otherArrivalName2 = value; }
        }
        public DateTime OtherDispatchDateTime2
        {
            get { return otherDispatchDateTime2; }
            set { otherDispatchDateTime2 = value; }
        }
        public DateTime OtherArrivalDateTime2
        {
            get { return otherArrivalDateTime2; }
            set { otherArrivalDateTime2 = value; }
        }
        public DateTime OtherDepartDateTime2
        {
            get { return otherDepartDateTime2; }
            set { otherDepartDateTime2 = value; }
        }
        public string OtherArrivalName3
        {
            get { return otherArrivalName3; }
            set { otherArrivalName3 = value; }
        }
        public DateTime OtherDispatchDateTime3
        {
            get { return otherDispatchDateTime3; }
            set { otherDispatchDateTime3 = value; }
        }
        public DateTime OtherArrivalDateTime3
        {
            get { return otherArrivalDateTime3; }
            set { otherArrivalDateTime3 = value; }
        }
        public DateTime OtherDepartDateTime3
        {
            get { return otherDepartDateTime3; }
            set { otherDepartDateTime3 = value; }
        }
        public string OtherArrivalName4
        {
            get { return otherArrivalName4; }
            set { otherArrivalName4 = value; }
        }
        public DateTime OtherDispatchDateTime4
        {
            get { return otherDispatchDateTime4; }
            set { otherDispatchDateTime4 = value; }
        }
        public DateTime OtherArrivalDateTime4
        {
            get { return otherArrivalDateTime4; }
            set { otherArrivalDateTime4 = value; }
        }
        public DateTime OtherDepartDateTime4
        {
            get { return otherDepartDateTime4; }
            set { otherDepartDateTime4 = value; }
        }
        public Guid IncidentGuid
        {
            get { return incidentGuid; }
            set { incidentGuid = value; }
        }
        public Guid DailyLogGuid
        {
            get { return dailyLogGuid; }
            set { dailyLogGuid = value; }
        }        
        /// <summary>
        /// Alias for the base RecordID, so the key used by the generic save and delete logic and
        /// the GUID used in the queries here are the same value.
        /// </summary>
        public Guid DispatchGuid
        { 
            get 
            { 
                return RecordID; 
            }
            set 
            { 
                RecordID = value; 
            }
        }

        /// <summary>
        /// Filled from the Users join at load time and not written back by AddFieldValues.
        /// </summary>
        public string Username { get; set; }
        public string UserFullName { get; set; }
        /// <summary>
        /// Joining two nulls with + gives "", so the check is true only when both parts are null or
        /// empty. With UserFullName "A B" and Username "ab" the result is "A B(ab)". With only
        /// Username set it is "(ab)".
        /// </summary>
        public string UserDisplay
        {
            get 
            { 
                if (string.IsNullOrEmpty(Username + UserFullName))
                {
                    return "";
                }
                return UserFullName + "(" + Username + ")"; 
            }
        }

        /// <summary>
        /// Location names are joined in at load time only. CreateIncident and CreateDailyLog copy
        /// them, so they are blank for a dispatch that was never loaded.
        /// </summary>
        public string GeneralLocationName { get; set; }
        public string SpecificLocationName { get; set; }

        public bool fromITrackImport = false;
        public bool InDatabaseBeforeNotification = false;

        /// <summary>
        /// Clear runs first so every field has a value. The object is then flagged as modified and
        /// not yet in the database, which lets BeforeSave assign a number on the first save. The
        /// table and key column names tell the base class where to save.
        /// </summary>
        public Dispatch()
        {
            Clear();
            IsModified = true;
            InDatabase = false;

            tableName = "Dispatches";
            recordIDFieldName = "DispatchGuid";

        }

        /// <summary>
        /// Resets the base state and every field. Strings go to "", GUIDs to Guid.Empty and times
        /// to DateTime.MinValue, except the call time. No field is left null.
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            DispatchGuid = Guid.Empty;
            dispatchNumber = "";
            // The call time takes the moment of the reset, so a cleared or new dispatch already
            // has a call time.
            callDateTime = DateTime.Now;
            dispatchDateTime = DateTime.MinValue;
            arrivalDateTime = DateTime.MinValue;
            completionDateTime = DateTime.MinValue;
            dispatchTypeName = "";
            dispatchTypeGuid = Guid.Empty;
            // A fresh object starts as Dispatched. ToDispatchStatus, by contrast, falls back to
            // CalledIn.
            dispatchStatus = DispatchStatus.Dispatched;
            location = "";
            description = "";
            personnelSummary = "";
            userGuid = Guid.Empty;
            generalLocationGuid = Guid.Empty;
            specificLocationGuid = Guid.Empty;
            dispatchPriorityGuid = Guid.Empty;
            otherArrivalName = "";
            otherDispatchDateTime = DateTime.MinValue;
            otherArrivalDateTime = DateTime.MinValue;
            otherDepartDateTime = DateTime.MinValue;
            otherArrivalName2 = "";
            otherDispatchDateTime2 = DateTime.MinValue;
            otherArrivalDateTime2 = DateTime.MinValue;
            otherDepartDateTime2 = DateTime.MinValue;
            otherArrivalName3 = "";
            otherDispatchDateTime3 = DateTime.MinValue;
            otherArrivalDateTime3 = DateTime.MinValue;
            otherDepartDateTime3 = DateTime.MinValue;
            otherArrivalName4 = "";
            otherDispatchDateTime4 = DateTime.MinValue;
            otherArrivalDateTime4 = DateTime.MinValue;
            otherDepartDateTime4 = DateTime.MinValue;
            incidentGuid = Guid.Empty;
            dailyLogGuid = Guid.Empty;

            Username = "";
            UserFullName = "";
            GeneralLocationName = "";
            SpecificLocationName = "";
            PriorityCode = "";
            PriorityName = "";
            PriorityRank = 0;
            PriorityRed = 0;
            PriorityGreen = 0;
            PriorityBlue = 0;

            IncidentNumber = "";
            DailyLogNumber = "";
        }

        /// <summary>
        /// Both brief-description methods return the same text, for example "Generated from
        /// Dispatch DP-42".
        /// </summary>
        public string
        GetIncidentBriefDescription()
        {
            return "Generated from Dispatch " + DispatchNumber;
        }

        public string
        GetDailyLogBriefDescription()
        {
            return "Generated from Dispatch " + DispatchNumber;
        }

        /// <summary>
        /// Builds a new Incident from this dispatch's description, call time and locations, with
        /// the given user as creator. The method performs no database call and does not set
        /// IncidentGuid on this dispatch, so saving and linking are left to the caller.
        /// </summary>
        public Incident
        CreateIncident(Guid userGuid, List<DispatchPersonnel> dispatchPersonnel)
        {
            Incident incident = new Incident();
            incident.Clear();

            incident.CreatedByUserGUID = userGuid;
            incident.BriefDescription = GetIncidentBriefDescription();
            // The prefix is 24 characters, so the 500-character cut only takes effect when
            // DispatchNumber is longer than 476 characters.
            if (incident.BriefDescription.Length > 500)
            {
                incident.BriefDescription = incident.BriefDescription.Substring(0, 500);
            }
            incident.LargeDescription = Description;
            incident.IncidentDate = CallDateTime;
            incident.GeneralLocationGUID = GeneralLocationGuid;
            incident.GeneralLocationName = GeneralLocationName;
            incident.SpecificLocationGUID = SpecificLocationGuid;
            incident.SpecificLocationName = SpecificLocationName;

            return incident;
        }

        /// <summary>
        /// Works like CreateIncident but fills a DailyLog. The call time becomes the log's
        /// StartDate, and the description goes to Description rather than LargeDescription.
        /// </summary>
        public DailyLog
        CreateDailyLog(Guid userGuid, List<DispatchPersonnel> dispatchPersonnel)
        {
            DailyLog dailyLog = new DailyLog();
            dailyLog.Clear();
            dailyLog.CreatedByUserGUID = userGuid;
            dailyLog.BriefDescription = GetDailyLogBriefDescription();
            if (dailyLog.BriefDescription.Length > 500)
            {
                dailyLog.BriefDescription = dailyLog.BriefDescription.Substring(0, 500);
            }
            dailyLog.Description = Description;
            dailyLog.StartDate = CallDateTime;
            dailyLog.GeneralLocationGuid = GeneralLocationGuid;
            dailyLog.GeneralLocationName = GeneralLocationName;
            dailyLog.SpecificLocationGuid = SpecificLocationGuid; 
            dailyLog.SpecificLocationName = SpecificLocationName;

            return dailyLog;
        }

        /// <summary>
        /// Runs on the save's connection and transaction, and only for rows not yet stored, so an
        /// existing dispatch keeps its number. If SQLUtils.GetNextAutoInc returns 42 for the
        /// DispatchNumber counter, the number becomes "DP-42".
        /// </summary>
        protected override void BeforeSave(DbConnection con, DbTransaction tx)
        {
            if (!InDatabase)
            {
                DispatchNumber = "DP-" + SQLUtils.GetNextAutoInc(con, tx, "DispatchNumber").ToString();
            }
        }

        /// <summary>
        /// Supplies one value for each stored column, after the base class's own values. Joined
        /// display values such as the user name, location names and priority fields are left out,
        /// so they are never written.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("dispatchNumber", dispatchNumber);
            values.AddFieldValue("callDateTime", callDateTime);
            values.AddFieldValue("dispatchDateTime", dispatchDateTime);
            values.AddFieldValue("arrivalDateTime", arrivalDateTime);
            values.AddFieldValue("completionDateTime", completionDateTime);
            // The type name goes to a column named dispatchType, but loading reads the
            // dispatchTypeName alias from the DispatchTypes join, so this stored copy is not what
            // comes back.
            values.AddFieldValue("dispatchType", dispatchTypeName);
            values.AddFieldValue("dispatchTypeGuid", dispatchTypeGuid);
            // Written as the enum name, the same text form that UpdateDispatchStatus compares
            // against and ParseStatus reads.
            values.AddFieldValue("dispatchStatus", dispatchStatus.ToString());
            values.AddFieldValue("location", location);
            values.AddFieldValue("description", description);
            values.AddFieldValue("personnelSummary", personnelSummary);
            values.AddFieldValue("UserGuid", userGuid);
            values.AddFieldValue("generalLocationGuid", generalLocationGuid);
            values.AddFieldValue("specificLocationGuid", specificLocationGuid);
            values.AddFieldValue("dispatchPriorityGuid", dispatchPriorityGuid);
            values.AddFieldValue("otherArrivalName", otherArrivalName);
            values.AddFieldValue("otherDispatchDateTime", otherDispatchDateTime);
            values.AddFieldValue("otherArrivalDateTime", otherArrivalDateTime);
            values.AddFieldValue("otherDepartDateTime", otherDepartDateTime);

            values.AddFieldValue("otherArrivalName2", otherArrivalName2);
            values.AddFieldValue("otherDispatchDateTime2", otherDispatchDateTime2);
            values.AddFieldValue("otherArrivalDateTime2", otherArrivalDateTime2);
            values.AddFieldValue("otherDepartDateTime2", otherDepartDateTime2);

            values.AddFieldValue("otherArrivalName3", otherArrivalName3);
            values.AddFieldValue("otherDispatchDateTime3", otherDispatchDateTime3);
            values.AddFieldValue("otherArrivalDateTime3", otherArrivalDateTime3);
            values.AddFieldValue("otherDepartDateTime3", otherDepartDateTime3);

            values.AddFieldValue("otherArrivalName4", otherArrivalName4);
            values.AddFieldValue("otherDispatchDateTime4", otherDispatchDateTime4);
            values.AddFieldValue("otherArrivalDateTime4", otherArrivalDateTime4);
            values.AddFieldValue("otherDepartDateTime4", otherDepartDateTime4);

            values.AddFieldValue("incidentGuid", incidentGuid);
            values.AddFieldValue("dailyLogGuid", dailyLogGuid);
        }

        /// <summary>
        /// Removes the rows that point at this dispatch, its notes and then its personnel, followed
        /// by its tags. Every command runs inside the caller's transaction, so a rollback restores
        /// them all together.
        /// </summary>
        protected override void
        DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            using (DbCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "DELETE FROM DispatchNotes WHERE DispatchNotes.DispatchGUID = " +
                    SQLUtils.ToQuotedString(DispatchGuid);
                cmd.ExecuteNonQuery();
            }

            using (DbCommand cmd = con.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText =
                    "DELETE FROM DispatchPersonnels WHERE DispatchPersonnels.DispatchGUID = " +
                    SQLUtils.ToQuotedString(DispatchGuid);
                cmd.ExecuteNonQuery();
            }
            // Tags are found by the record ID, the same GUID that SaveChildren uses when it writes
            // them.
            TagSaver.DeleteTags(con, tx, RecordID);
        }

        /// <summary>
        /// Column list for the load query. Aliases such as UserFullName, DispatchTypeName and the
        /// Priority fields must match the names SetPropertiesWithReader asks for, or those reads
        /// will miss. The bare "\r\n" pieces only add blank lines and do not change the SQL.
        /// </summary>
        public static string GetSelectList()
        {
            return "Dispatches.DispatchGuid\r\n" +
            ", Dispatches.DispatchNumber\r\n" +
            ", Dispatches.CallDateTime\r\n" +
            ", Dispatches.DispatchDateTime\r\n" +
            ", Dispatches.ArrivalDateTime\r\n" +
            ", Dispatches.CompletionDateTime\r\n" +
            ", Dispatches.DispatchTypeGuid\r\n" +
            ", Dispatches.DispatchStatus\r\n" +
            ", Dispatches.Location\r\n" +
            ", Dispatches.Description\r\n" +
            ", Dispatches.PersonnelSummary\r\n" +
            ", Dispatches.UserGuid\r\n" +
            ", Dispatches.GeneralLocationGuid\r\n" +
            ", Dispatches.SpecificLocationGuid\r\n" +
            ", Dispatches.DispatchPriorityGuid\r\n" +
            ", Dispatches.OtherArrivalName\r\n" +
            ", Dispatches.OtherDispatchDateTime\r\n" +
            ", Dispatches.OtherArrivalDateTime\r\n" +
            ", Dispatches.OtherDepartDateTime\r\n" +
            "\r\n" +
            ", Dispatches.OtherArrivalName2\r\n" +
            ", Dispatches.OtherDispatchDateTime2\r\n" +
            ", Dispatches.OtherArrivalDateTime2\r\n" +
            ", Dispatches.OtherDepartDateTime2\r\n" +
            "\r\n" +
            ", Dispatches.OtherArrivalName3\r\n" +
            ", Dispatches.OtherDispatchDateTime3\r\n" +
            ", Dispatches.OtherArrivalDateTime3\r\n" +
            ", Dispatches.OtherDepartDateTime3\r\n" +
            "\r\n" +
            ", Dispatches.OtherArrivalName4\r\n" +
            ", Dispatches.OtherDispatchDateTime4\r\n" +
            ", Dispatches.OtherArrivalDateTime4\r\n" +
            ", Dispatches.OtherDepartDateTime4\r\n" +
            ", Dispatches.IncidentGuid\r\n" +
            ", Dispatches.DailyLogGuid\r\n" +
            "\r\n" +
            ", Users.Username\r\n" +
            ", Users.FullName as UserFullName\r\n" +
            ", GeneralLocations.GeneralLocationName\r\n" +
            ", SpecificLocations.SpecificLocationName\r\n" +
            ", DispatchTypes.DispatchTypeName as DispatchTypeName\r\n" +
            ", DispatchPrioritys.Code as PriorityCode\r\n" +
            ", DispatchPrioritys.Name as PriorityName\r\n" +
            ", DispatchPrioritys.Rank as PriorityRank\r\n" +
            ", DispatchPrioritys.Red as PriorityRed\r\n" +
            ", DispatchPrioritys.Green as PriorityGreen\r\n" +
            ", DispatchPrioritys.Blue as PriorityBlue\r\n" +
            ", Incidents.IncidentNumber\r\n" +
            ", DailyLogs.DailyLogNumber\r\n";
        }

        /// <summary>
        /// Every lookup is joined with LEFT JOIN, so a dispatch whose type, user, locations,
        /// priority, incident or daily log is empty or missing still returns a row, with the joined
        /// columns null. Callers add their own WHERE and ORDER BY after this text.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {
            return "SELECT " + GetSelectList() +
            "\r\nFROM Dispatches\r\n" +
            "LEFT JOIN DispatchTypes\r\n" +
            "ON DispatchTypes.DispatchTypeGuid = Dispatches.DispatchTypeGuid\r\n" +
            "LEFT JOIN Users\r\n" +
            "ON Users.UserGUID = Dispatches.UserGuid\r\n" +
            "LEFT JOIN GeneralLocations    \r\n" +
            "ON GeneralLocations.GeneralLocationGuid = Dispatches.GeneralLocationGuid\r\n" +
            "LEFT JOIN SpecificLocations\r\n" +
            "ON SpecificLocations.SpecificLocationGuid = Dispatches.SpecificLocationGuid\r\n" +
            "LEFT JOIN DispatchPrioritys\r\n" +
            "ON DispatchPrioritys.DispatchPriorityGuid = Dispatches.DispatchPriorityGuid\r\n" +
            "LEFT JOIN Incidents\r\n" +
            "ON Incidents.IncidentGUID = Dispatches.IncidentGUID\r\n" +
            "LEFT JOIN DailyLogs\r\n" +
            "ON DailyLogs.DailyLogGUID = Dispatches.DailyLogGuid\r\n";
        }

        /// <summary>
        /// Returns the same unfiltered SELECT text as GetPropertiesSelectFrom.
        /// </summary>
        public string SelectQuery
        {
            get
            {
                return GetPropertiesSelectFrom();
            }
        }

        /// <summary>
        /// Fills this object from the current row of a reader built from GetPropertiesSelectFrom,
        /// first the base fields and then each column looked up by name. Whatever the SQLUtils
        /// readers return for NULL joined columns becomes the field value.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            dispatchNumber = SQLUtils.ReadString(reader, "dispatchNumber");
            callDateTime = SQLUtils.ReadDateTime(reader, "callDateTime");
            dispatchDateTime = SQLUtils.ReadDateTime(reader, "dispatchDateTime");
            arrivalDateTime = SQLUtils.ReadDateTime(reader, "arrivalDateTime");
            completionDateTime = SQLUtils.ReadDateTime(reader, "completionDateTime");
            dispatchTypeName = SQLUtils.ReadString(reader, "dispatchTypeName");
            dispatchTypeGuid = SQLUtils.ReadGuid(reader, "dispatchTypeGuid");
            // The stored text is turned back into the enum here, pairing with the ToString() used
            // when saving.
            dispatchStatus = DispatchEnums.ParseStatus(SQLUtils.ReadString(reader, "dispatchStatus"));
            location = SQLUtils.ReadString(reader, "location");
            description = SQLUtils.ReadString(reader, "description");
            personnelSummary = SQLUtils.ReadString(reader, "personnelSummary");
            userGuid = SQLUtils.ReadGuid(reader, "userGuid");
            generalLocationGuid = SQLUtils.ReadGuid(reader, "generalLocationGuid");
            specificLocationGuid = SQLUtils.ReadGuid(reader, "specificLocationGuid");
            dispatchPriorityGuid = SQLUtils.ReadGuid(reader, "dispatchPriorityGuid");
            otherArrivalName = SQLUtils.ReadString(reader, "otherArrivalName");
            otherDispatchDateTime = SQLUtils.ReadDateTime(reader, "otherDispatchDateTime");
            otherArrivalDateTime = SQLUtils.ReadDateTime(reader, "otherArrivalDateTime");
            otherDepartDateTime = SQLUtils.ReadDateTime(reader, "otherDepartDateTime");
            
            otherArrivalName2 = SQLUtils.ReadString(reader, "otherArrivalName2");
            otherDispatchDateTime2 = SQLUtils.ReadDateTime(reader, "otherDispatchDateTime2");
            otherArrivalDateTime2 = SQLUtils.ReadDateTime(reader, "otherArrivalDateTime2");
            otherDepartDateTime2 = SQLUtils.ReadDateTime(reader, "otherDepartDateTime2");
            
            otherArrivalName3 = SQLUtils.ReadString(reader, "otherArrivalName3");
            otherDispatchDateTime3 = SQLUtils.ReadDateTime(reader, "otherDispatchDateTime3");
            otherArrivalDateTime3 = SQLUtils.ReadDateTime(reader, "otherArrivalDateTime3");
            otherDepartDateTime3 = SQLUtils.ReadDateTime(reader, "otherDepartDateTime3");

            otherArrivalName4 = SQLUtils.ReadString(reader, "otherArrivalName4");
            otherDispatchDateTime4 = SQLUtils.ReadDateTime(reader, "otherDispatchDateTime4");
            otherArrivalDateTime4 = SQLUtils.ReadDateTime(reader, "otherArrivalDateTime4");
            otherDepartDateTime4 = SQLUtils.ReadDateTime(reader, "otherDepartDateTime4");
            
            incidentGuid = SQLUtils.ReadGuid(reader, "incidentGuid");
            dailyLogGuid = SQLUtils.ReadGuid(reader, "dailyLogGuid");

            Username = SQLUtils.ReadString(reader, "username");
            UserFullName = SQLUtils.ReadString(reader, "userFullName");

            GeneralLocationName = SQLUtils.ReadString(reader, "GeneralLocationName");
            SpecificLocationName = SQLUtils.ReadString(reader, "SpecificLocationName");            
            PriorityCode = SQLUtils.ReadString(reader, "PriorityCode");
            PriorityName = SQLUtils.ReadString(reader, "PriorityName");
            PriorityRank = SQLUtils.ReadInt(reader, "PriorityRank");
            PriorityRed = SQLUtils.ReadInt(reader, "PriorityRed");
            PriorityGreen = SQLUtils.ReadInt(reader, "PriorityGreen");
            PriorityBlue = SQLUtils.ReadInt(reader, "PriorityBlue");

            IncidentNumber = SQLUtils.ReadString(reader, "IncidentNumber");
            DailyLogNumber = SQLUtils.ReadString(reader, "DailyLogNumber");
        }

        /// <summary>
        /// Builds an HTML summary: a heading with the dispatch number, then a table with the
        /// formatted call date and the description, all HTML-encoded. noteHtml follows the table,
        /// and the whole is optionally wrapped in a full html/head/body document.
        /// </summary>
        public string ToHtml(string noteHtml, bool includeHtmlBodyTag)
        {
            string html = "";
            html += "<h1 style='font: 14pt arial;background-color: black; color: white;font-weight: bold;'>" +
                     System.Web.HttpUtility.HtmlEncode(DispatchNumber) +
                     "</h1>\r\n\r\n" +
                    "                <h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Dispatch Details</h2>\r\n" +
                    "                <table style='font: 12pt arial;width: 100%;'>\r\n" +
                    "                    <tr>";
            html +=
                    "<td style='font-weight: bold;vertical-align: top;'>Call Date</td>\r\n" +
                    "                                <td>" +
                     System.Web.HttpUtility.HtmlEncode(VisualCasinoToolkit.DateFormatter(CallDateTime)) +
                     "</td>";
            html += "\r\n" +
                    "                    </tr>\r\n" +
                    "                    <tr>\r\n" +
                    "                        <td style='font-weight: bold;vertical-align: top;'>Description:</td>\r\n" +
                    "                        <td>" +
                    System.Web.HttpUtility.HtmlEncode(Description) +
                    "</td>\r\n" +
                    "                    </tr>" +
                    "                    \r\n" +
                    "                </table>";

            // The note markup is added as given, without encoding, so callers pass ready HTML such
            // as the output of Note.ToHtml.
            html += noteHtml;

            // The wrapper goes around the whole result, the notes included. Passing false gives a
            // fragment that can be placed inside a larger page.
            if (includeHtmlBodyTag)
            {
                html = "<html>\r\n" +
                        "                    <head>\r\n" +
                        "                    </head>\r\n" +
                        "                    <body>" +
                        html +
                        "\r\n                    </body>\r\n" +
                        "                </html>";
            }
            return html;
        }

        /// <summary>
        /// The notes are rendered without their own body tags, so the full document wrapper can
        /// only come from the outer call.
        /// </summary>
        public string ToHtml(List<object> notes, bool includeHtmlBodyTag)
        {
            string noteHtml = Alravik.VisualCasino.BL.Note.ToHtml(notes, false);
            return ToHtml(noteHtml, includeHtmlBodyTag);
        }

        /// <summary>
        /// Loads this dispatch's notes on the given connection and transaction and renders them
        /// through the overloads above.
        /// </summary>
        public string ToHtml(DbConnection connection, DbTransaction trans, bool includeHtmlBodyTag)
        {
            List<object> notes = GetNotes(connection, trans);
            return ToHtml(notes, includeHtmlBodyTag);
        }

        /// <summary>
        /// Selects only notes whose DispatchGUID matches this record, oldest CreationDate first.
        /// The result is typed List&lt;object&gt; to fit the Note.ToHtml overload.
        /// </summary>
        public List<object> GetNotes(DbConnection connection, DbTransaction trans)
        {
            string sql = DispatchNote.GetPropertiesSelectFrom() +
                          "\r\nWHERE DispatchNotes.DispatchGUID = " + SQLUtils.ToQuotedString(DispatchGuid) +
                          "\r\nORDER BY DispatchNotes.CreationDate";
            return GetList<DispatchNote>(connection, trans, sql);
        }

        public string Entity
        {
            get
            {
                return "Dispatch";
            }
        }

        /// <summary>
        /// One-line text handed to the tag store. For example, "DP-42: Status = &lt;display
        /// status&gt;, Type = &lt;type&gt;, Priority = &lt;priority name&gt;, Personnel =
        /// &lt;summary&gt;, &lt;description&gt;". Empty parts leave their labels in place.
        /// </summary>
        public string DisplayDescription
        {
            get
            {
                return dispatchNumber +
                    ": Status = " + DispatchEnums.ToDisplay(dispatchStatus) +
                    ", Type = " + dispatchTypeName +
                    ", Priority = " + PriorityName +
                    ", Personnel = " + personnelSummary +
                    ", " + description;
            }
        }

        /// <summary>
        /// Base children are saved before the tags, in the same transaction. The tags carry this
        /// record's display text, entity name, timestamps and key.
        /// </summary>
        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges)
        {
            base.SaveChildren(con, tx, commitChanges);
            TagSaver.SaveTags(GetTags(), con, tx, DisplayDescription, Entity, GetDateTimes(), DispatchGuid);
        }

        /// <summary>
        /// Sends each searchable text value through TagHelper.AppendTags under the "Dispatch"
        /// entity. Both IDs passed are this dispatch's own GUID. Joined display names are included,
        /// so they need to be loaded before saving for their tags to be written.
        /// </summary>
        public List<ITag> GetTags()
        {
            List<ITag> tags = new List<ITag>();
            TagHelper.AppendTags(tags, Entity, dispatchNumber, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, dispatchTypeName, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, DispatchEnums.ToDisplay(dispatchStatus), DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, location, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, description, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, personnelSummary, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, otherArrivalName, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, otherArrivalName2, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, otherArrivalName3, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, otherArrivalName4, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, Username, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, UserFullName, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, GeneralLocationName, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, SpecificLocationName, DispatchGuid, DispatchGuid);    
            TagHelper.AppendTags(tags, Entity, PriorityCode, DispatchGuid, DispatchGuid);
            TagHelper.AppendTags(tags, Entity, PriorityName, DispatchGuid, DispatchGuid);
            return tags;
        }

        /// <summary>
        /// Returns all sixteen timestamps in a fixed order, starting with arrival, call, completion
        /// and dispatch. Unset values are kept as DateTime.MinValue and not filtered out.
        /// </summary>
        public List<DateTime> GetDateTimes()
        {
            List<DateTime> result = new List<DateTime>();
            result.Add(ArrivalDateTime);
            result.Add(CallDateTime);
            result.Add(CompletionDateTime);
            result.Add(DispatchDateTime);
            result.Add(OtherDispatchDateTime);
            result.Add(OtherArrivalDateTime);
            result.Add(OtherDepartDateTime);
            result.Add(OtherDispatchDateTime2);
            result.Add(OtherArrivalDateTime2);
            result.Add(OtherDepartDateTime2);
            result.Add(OtherDispatchDateTime3);
            result.Add(OtherArrivalDateTime3);
            result.Add(OtherDepartDateTime3);
            result.Add(OtherDispatchDateTime4);
            result.Add(OtherArrivalDateTime4);
            result.Add(OtherDepartDateTime4);
            return result;
        }

        /// <summary>
        /// Collects every arrival name used in any of the four slots across all dispatches. UNION
        /// removes duplicates across the four columns, so a name used in slot 1 on one dispatch and
        /// slot 3 on another appears once. The final ORDER BY sorts the whole union.
        /// </summary>
        public static List<string> GetOtherArrivals(DbConnection connection, DbTransaction trans)
        {
            List<string> result = new List<string>();
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText =
                    "SELECT DISTINCT OtherArrivalName FROM Dispatches\r\n" +
                    "UNION \r\n" +
                    "SELECT DISTINCT OtherArrivalName2 AS OtherArrivalName FROM Dispatches\r\n" +
                    "UNION \r\n" +
                    "SELECT DISTINCT OtherArrivalName3 As OtherArrivalName FROM Dispatches\r\n" +
                    "UNION \r\n" +
                    "SELECT DISTINCT OtherArrivalName4 As OtherArrivalName FROM Dispatches\r\n" +
                    "ORDER BY OtherArrivalName";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(SQLUtils.ReadString(reader, "OtherArrivalName"));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Changes the stored status of one dispatch, stamps the matching time, and returns the
        /// status actually in the database afterwards. That can differ from the requested status,
        /// because a status is never moved backward in the order CalledIn, Dispatched, Arrived,
        /// Completed.
        /// </summary>
        public static DispatchStatus UpdateDispatchStatus(DbConnection connection, DbTransaction trans, Guid dispatchGuid, DispatchStatus status)
        {
            string dateTimeField = "";
            string nulls = "";
            string notStatuses = "";
            // Each case names the time column to stamp, the later time columns to clear, and the
            // later statuses that block the change. For example, with Arrived requested: stamp
            // ArrivalDateTime, clear CompletionDateTime, block if already Completed. Completed has
            // no block list and nothing to clear. A value outside these four cases gets only the
            // status update, with no ordering check.
            switch (status)
            {
                case DispatchStatus.CalledIn:
                    dateTimeField = "CallDateTime";
                    nulls = "DispatchDateTime = NULL, ArrivalDateTime = NULL, CompletionDateTime = NULL";
                    notStatuses = "("
                        + SQLUtils.ToQuotedString(DispatchStatus.Dispatched.ToString())
                        + ", "
                        + SQLUtils.ToQuotedString(DispatchStatus.Arrived.ToString())
                        + ", "
                        + SQLUtils.ToQuotedString(DispatchStatus.Completed.ToString())  
                        + ")";
                    break;
                case DispatchStatus.Dispatched:
                    dateTimeField = "DispatchDateTime";
                    nulls = "ArrivalDateTime = NULL, CompletionDateTime = NULL";
                    notStatuses = "("
                        + SQLUtils.ToQuotedString(DispatchStatus.Arrived.ToString())
                        + ", "
                        + SQLUtils.ToQuotedString(DispatchStatus.Completed.ToString())
                        + ")";
                    break;
                case DispatchStatus.Arrived:
                    dateTimeField = "ArrivalDateTime";
                    nulls = "CompletionDateTime = NULL";
                    notStatuses = "("
                        + SQLUtils.ToQuotedString(DispatchStatus.Completed.ToString())
                        + ")";
                    break;
                case DispatchStatus.Completed:
                    dateTimeField = "CompletionDateTime";
                    break;
            }

            // Built once and reused by the status update and the clearing update, so both skip
            // rows that already hold a later status.
            string notStatusWhere = "";
            if (!string.IsNullOrEmpty(notStatuses))
            {
                notStatusWhere = " AND Dispatches.DispatchStatus NOT IN " + notStatuses;
            }
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                // Up to three statements are sent in one command. This first one changes the
                // status only if it differs and is not a later status. For example, a row at
                // Arrived asked for Dispatched stays Arrived.
                cmd.CommandText = "UPDATE Dispatches \r\n"
                                + "SET DispatchStatus = " + SQLUtils.ToQuotedString(status.ToString()) + "\r\n"
                                + "WHERE Dispatches.DispatchGuid = " + SQLUtils.ToQuotedString(dispatchGuid) + "\r\n"
                                + "AND Dispatches.DispatchStatus <> " + SQLUtils.ToQuotedString(status.ToString()) + "\r\n" +
                                notStatusWhere;
                // Runs whatever the first statement did, and fills the column only when it is
                // NULL, taking the database's GetDate() time. An earlier stamp is kept, and a
                // blocked request can still fill an empty time column.
                if (!string.IsNullOrEmpty(dateTimeField))
                {
                    cmd.CommandText += "\r\n" + "UPDATE Dispatches \r\n"
                                               + "SET " + dateTimeField + " = GetDate() \r\n"
                                               + "WHERE Dispatches.DispatchGuid = " + SQLUtils.ToQuotedString(dispatchGuid) + "\r\n"
                                               + "AND " + dateTimeField + " IS NULL";
                }

                // Runs after the status update, so its NOT IN check sees the new status. If the
                // status was blocked, the later times are kept. After a move from Dispatched to
                // CalledIn, though, the status was blocked and the dispatch, arrival and
                // completion times stay.
                if (!string.IsNullOrEmpty(nulls))
                {
                    cmd.CommandText += "\r\n" + "UPDATE Dispatches \r\n"
                                               + "SET " + nulls + "\r\n"
                                               + "WHERE Dispatches.DispatchGuid = " + SQLUtils.ToQuotedString(dispatchGuid) + "\r\n"
                                               + notStatusWhere;
                }

                cmd.ExecuteNonQuery();
            }

            // Reads the stored status back instead of trusting the request, so callers get the
            // outcome of the ordering rules.
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = "SELECT DispatchStatus FROM Dispatches \r\n"
                                + "WHERE Dispatches.DispatchGuid = " + SQLUtils.ToQuotedString(dispatchGuid) + "\r\n";

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return DispatchEnums.ParseStatus(GalnoBex.Data.ReaderUtils.ReadString(reader, "DispatchStatus"));
                    }
                    else
                    {
                        // No row for this GUID. The update statements changed nothing and CalledIn
                        // is returned.
                        return DispatchStatus.CalledIn;
                    }
                }
            }
        }

        /// <summary>
        /// Converts a personnel status to a dispatch status, then applies it with the same
        /// forward-only rules.
        /// </summary>
        public static DispatchStatus UpdateDispatchStatus(DbConnection connection, DbTransaction trans, Guid dispatchGuid, DispatchPersonnelStatus dispatchPersonnelStatus)
        {
            DispatchStatus dispatchStatus = ToDispatchStatus(dispatchPersonnelStatus);
            return UpdateDispatchStatus(connection, trans, dispatchGuid, dispatchStatus);            
        }

        /// <summary>
        /// DispatchedToScene and Enroute both map to Dispatched. None, and any value not listed,
        /// give CalledIn.
        /// </summary>
        public static DispatchStatus ToDispatchStatus(DispatchPersonnelStatus dispatchPersonnelStatus)
        {
            DispatchStatus result = DispatchStatus.CalledIn;
            switch (dispatchPersonnelStatus)
            {
                case DispatchPersonnelStatus.None:
                    result = DispatchStatus.CalledIn;
                    break;
                case DispatchPersonnelStatus.DispatchedToScene:
                    result = DispatchStatus.Dispatched;
                    break;
                case DispatchPersonnelStatus.Enroute:
                    result = DispatchStatus.Dispatched;
                    break;
                case DispatchPersonnelStatus.ArrivedAtScene:
                    result = DispatchStatus.Arrived;
                    break;
                case DispatchPersonnelStatus.Returned:
                    result = DispatchStatus.Completed;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Reverse mapping. Dispatched always maps to DispatchedToScene, so Enroute does not
        /// survive a round trip through the two methods.
        /// </summary>
        public static DispatchPersonnelStatus ToDispatchPersonnelStatus(DispatchStatus dispatchStatus)
        {
            DispatchPersonnelStatus result = DispatchPersonnelStatus.None;
            switch (dispatchStatus)
            {
                case DispatchStatus.CalledIn:
                    result = DispatchPersonnelStatus.None;
                    break;
                case DispatchStatus.Dispatched:
                    result = DispatchPersonnelStatus.DispatchedToScene;
                    break;
                case DispatchStatus.Arrived:
                    result = DispatchPersonnelStatus.ArrivedAtScene;
                    break;
                case DispatchStatus.Completed:
                    result = DispatchPersonnelStatus.Returned;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Loads the dispatch linked to the given incident with a parameterized query. If several
        /// dispatches share the incident, only the first row the database returns is used. With no
        /// match, null is returned and the pre-built object is discarded.
        /// </summary>
        public static Dispatch FromIncident(DbConnection connection, DbTransaction trans, Guid incidentGuid)
        {
            Dispatch item = new Dispatch();
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText =
                    GetPropertiesSelectFrom() +
                    "\r\nWHERE Dispatches.IncidentGUID = @IncidentGUID";
                ConnectionUtils.AddParameter(cmd, "IncidentGUID", (object)incidentGuid);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        item.SetPropertiesWithReader(reader);
                        return item;
                    }
                    else
                    {
                        return null;
                    }
                }

            }
        }

        /// <summary>
        /// Same lookup as FromIncident, keyed on the daily log GUID.
        /// </summary>
        public static Dispatch FromDailyLog(DbConnection connection, DbTransaction trans, Guid dailyLogGuid)
        {
            Dispatch item = new Dispatch();
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText =
                    GetPropertiesSelectFrom() +
                    "\r\nWHERE Dispatches.DailyLogGUID = @DailyLogGUID";
                ConnectionUtils.AddParameter(cmd, "DailyLogGUID", (object)dailyLogGuid);
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        item.SetPropertiesWithReader(reader);
                        return item;
                    }
                    else
                    {
                        return null;
                    }
                }

            }
        }

        /// <summary>
        /// Normalizes a typed dispatch number to the "DP-" form after trimming spaces. For example,
        /// "DP-42" is kept, "DP42" becomes "DP-42", "-42" becomes "DP-42", and " 42 " becomes
        /// "DP-42". Replace changes every "DP" in the string, not just the first. A null argument
        /// throws at Trim.
        /// </summary>
        internal static string FormatDispatchNumber(string dispatchNumber)
        {
            string num = dispatchNumber.Trim();
            if (num.StartsWith("DP-"))
            {
                return num;
            }
            else if (num.StartsWith("DP"))
            {
                return num.Replace("DP", "DP-");
            }
            else if (num.StartsWith("-"))
            {
                return "DP" + num;
            }
            else
            {
                return "DP-" + num;
            }
        }

        /// <summary>
        /// Same as SetPropertiesWithReader, offered under the SetProperties name.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            SetPropertiesWithReader(reader);
        }
    }
}
