/*
 * Carries one ITrack dispatch, joined to its Blotter entry, into the destination database.
 * GetPropertiesSelectFrom gives the source query, and SetProperties fills an instance from one
 * row. SaveDispatch then creates the destination dispatch, turning type, user, location and
 * priority names into destination GUIDs and creating any missing types, priorities or placeholder
 * location. SavePersonsInvolved runs last and works only on destination tables, turning the
 * persons already stored for the linked daily log or incident into dispatch personnel. The private
 * dispatchGuid is both the source key and the destination DispatchGuid, so a repeated import finds
 * the existing dispatch.
 */
using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;

namespace Alravik.VisualCasino.BL.ImportExport
{
    internal class ITrackDispatch : ILoaderGuid, ISelectQuery
    {
        private Guid dispatchGuid;

        /// <summary>
        /// Because of the LEFT JOIN, a dispatch with no Blotter row still appears, with NULL
        /// location, action, owner department and link GUID. DateCreated is read three times and
        /// DispatchedOfficers twice, so the dispatch, arrival and call times start equal, and so do
        /// the description and the personnel summary.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {
            return @"SELECT DispatchGuid, DispatchNumber, DateCreated as DispatchDateTime, 
DateCreated as ArrivalDateTime, ClearTime as CompletionTime,
DispatchCode as DispatchType, DispatchStatus, DispatchedOfficers as Description, DispatchedOfficers as PersonnelSummary,
Dispatch.CreatedBy, Blotter.Location, Blotter.Sublocation, DateCreated as CallDateTime, DispatchLevel as PriorityString,
Blotter.BlotterGuid as DAilyLogOrIncidentGUid, Blotter.BlotterAction, Blotter.OwnerDepartmentGUID
FROM Dispatch
LEFT JOIN Blotter
ON Blotter.BlotterGuid = Dispatch.BlotterGuid";
        }

        public string DispatchNumber { get; set; }
        public DateTime DispatchDateTime { get; set; }
        public DateTime ArrivalDateTime { get; set; }
        public DateTime CompletionTime { get; set; }
        public DateTime CallDateTime { get; set; }
        public string DispatchType { get; set; }
        public string DispatchStatus { get; set; }
        public string Description { get; set; }
        public string PersonnelSummary { get; set; }
        public string CreatedBy { get; set; }
        public string GeneralLocationName { get; set; }
        public string SubLocation { get; set; }
        public string PriorityString { get; set; }
        /// <summary>
        /// Holds Blotter.BlotterGuid; in SaveDispatch, BlotterAction decides whether it is treated
        /// as an incident or as a daily log.
        /// </summary>
        public Guid DailyLogOrIncidentGuid { get; set; }
        public string BlotterAction { get; set; }
        public Guid OwnerDepartmentGuid { get; set; }

        /// <summary>
        /// Same value as the DispatchGuid column; SaveDispatch fetches the destination record by
        /// it.
        /// </summary>
        public Guid RecordGuid
        {
            get
            {
                return this.dispatchGuid;
            }
            set
            {
                this.dispatchGuid = value;
            }
        }

        public string RecordFieldName
        {
            get { return "DispatchGuid"; }
        }

        /// <summary>
        /// Reads the reader's current row; GeneralLocationName comes from the Location column.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            this.dispatchGuid = ReaderUtils.ReadGuid(reader, "DispatchGuid");
            this.DispatchNumber = ReaderUtils.ReadString(reader, "DispatchNumber");
            this.DispatchDateTime = ReaderUtils.ReadDateTime(reader, "DispatchDateTime");
            this.ArrivalDateTime = ReaderUtils.ReadDateTime(reader, "ArrivalDateTime");
            this.CompletionTime = ReaderUtils.ReadDateTime(reader, "CompletionTime");
            this.CallDateTime = ReaderUtils.ReadDateTime(reader, "CallDateTime");
            this.DispatchType = ReaderUtils.ReadString(reader, "DispatchType");
            this.DispatchStatus = ReaderUtils.ReadString(reader, "DispatchStatus");
            this.Description = ReaderUtils.ReadString(reader, "Description");
            this.PersonnelSummary = ReaderUtils.ReadString(reader, "PersonnelSummary");
            this.CreatedBy = ReaderUtils.ReadString(reader, "CreatedBy");
            this.GeneralLocationName = ReaderUtils.ReadString(reader, "Location");
            this.SubLocation = ReaderUtils.ReadString(reader, "SubLocation");
            this.PriorityString = ReaderUtils.ReadString(reader, "PriorityString");
            this.DailyLogOrIncidentGuid = ReaderUtils.ReadGuid(reader, "DailyLogOrIncidentGuid");
            this.BlotterAction = ReaderUtils.ReadString(reader, "BlotterAction");
            this.OwnerDepartmentGuid = ReaderUtils.ReadGuid(reader, "OwnerDepartmentGuid");
        }

        /// <summary>
        /// Works in two stages for each linked record. First, each person stored for the linked
        /// daily log or incident gets a DispatchEmployees row, unless that employee already has one
        /// anywhere. Then those employee rows are attached to this dispatch in DispatchPersonnels,
        /// skipping pairs that already exist. The second insert joins on DispatchEmployees, so it
        /// must follow the first. It finds only persons already written to the destination.
        /// </summary>
        public void SavePersonsInvolved(Dispatch dispatch, DbConnection connection, DbTransaction trans)
        {
            string dailyLogStatment = @"INSERT INTO DispatchEmployees (DispatchEmployeeGuid, EmployeeGuid, IsActive)
SELECT newID(), PErsonGuid, 1 FROM DailyLogPersons
WHERE DAilyLogGuid = @DailyLogGuid
AND NOT ExISTS (SELECT * FROM DispatchEmployees WHERE EmployeeGUID = DailyLogPersons.PersonGUid)
";
            string dailyLogStatment2 = @"INSERT INTO DispatchPersonnels (DispatchPersonnelGuid, DispatchGuid, DispatchEmployeeGuid, DispatchPersonnelStatus, DispatchPersonnelNote)
SELECT newId(), @DispatchGuid as DispatchGuid, DispatchEmployees.DispatchEmployeeGuid, 
@DispatchStatus as DispatchPersonnelStatus, 'Imported from ITrack' as DispatchPersonnelNote
FROM DailyLogPersons
INNER JOIN DispatchEmployees
ON DailyLogPersons.PersonGuid = DispatchEmployees.EmployeeGuid
WHERE DailyLogPersons.DailyLogGUID = @DailyLogGuid
AND NOT ExISTS (SELECT * FROM DispatchPersonnels WHERE DispatchPersonnels.DispatchEmployeeGuid = DispatchEmployees.DispatchEmployeeGuid AND DispatchPersonnels.DispatchGuid = @DispatchGuid)
";

            string incidentStatmentretVal = @"INSERT INTO DispatchEmployees (DispatchEmployeeGuid, EmployeeGuid, IsActive)
SELECT newID(), PErsonGuid, 1 FROM IncidentPersons
WHERE IncidentGuid = @IncidentGuid
AND NOT ExISTS (SELECT * FROM DispatchEmployees WHERE EmployeeGUID = IncidentPersons.PersonGUid)";
            string incidentStatmentretVal2 = @"INSERT INTO DispatchPersonnels (DispatchPersonnelGuid, DispatchGuid, DispatchEmployeeGuid, DispatchPersonnelStatus, DispatchPersonnelNote)
SELECT newId(), @DispatchGuid as DispatchGuid, DispatchEmployees.DispatchEmployeeGuid, 
@DispatchStatus as DispatchPersonnelStatus, 'Imported from ITrack' as DispatchPersonnelNote
FROM IncidentPersons
INNER JOIN DispatchEmployees
ON IncidentPersons.PersonGuid = DispatchEmployees.EmployeeGuid
WHERE IncidentPersons.IncidentGuid = @IncidentGuid
AND NOT ExISTS (SELECT * FROM DispatchPersonnels WHERE DispatchPersonnels.DispatchEmployeeGuid = DispatchEmployees.DispatchEmployeeGuid AND DispatchPersonnels.DispatchGuid = @DispatchGuid)
";
            // Runs only for a non-empty link. The dictionary starts with the link GUID alone and
            // gains DispatchGuid and the converted status just before the second statement, which
            // needs them.
            if (!dispatch.DailyLogGuid.Equals(Guid.Empty))
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                values.Add("DailyLogGuid", dispatch.DailyLogGuid);
                ConnectionUtils.ExecuteNonQuery(connection, trans, dailyLogStatment, values);
                values.Add("DispatchGuid", dispatch.DispatchGuid);
                // Personnel rows take the dispatch's own status, converted by
                // Dispatch.ToDispatchPersonnelStatus.
                values.Add("DispatchStatus", Dispatch.ToDispatchPersonnelStatus(dispatch.DispatchStatus));
                ConnectionUtils.ExecuteNonQuery(connection, trans, dailyLogStatment2, values);
            }
            // Same steps against IncidentPersons; if both links are set, both branches run.
            if (!dispatch.IncidentGuid.Equals(Guid.Empty))
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                values.Add("IncidentGuid", dispatch.IncidentGuid);
                ConnectionUtils.ExecuteNonQuery(connection, trans, incidentStatmentretVal, values);
                values.Add("DispatchGuid", dispatch.DispatchGuid);
                values.Add("DispatchStatus", Dispatch.ToDispatchPersonnelStatus(dispatch.DispatchStatus));
                ConnectionUtils.ExecuteNonQuery(connection, trans, incidentStatmentretVal2, values);
                
            }
        }

        /// <summary>
        /// Creates the destination dispatch from this row, unless one with the same GUID exists. In
        /// that case only the persons are linked, and the stored dispatch is left as it is.
        /// </summary>
        public void SaveDispatch(DbConnection sourceConnection, DbTransaction sourceTransaction,
            DbConnection connection, DbTransaction trans)
        {
            Dispatch dispatch = new Dispatch();
            if (dispatch.Fetch(connection, trans, this.RecordGuid, Dispatch.GetPropertiesSelectFrom()))
            {
                SavePersonsInvolved(dispatch, connection, trans);
                return;
            }
            dispatch.DispatchGuid = this.dispatchGuid;
            dispatch.DispatchNumber = this.DispatchNumber;
            dispatch.fromITrackImport = true;
            dispatch.DispatchDateTime = this.DispatchDateTime;
            dispatch.ArrivalDateTime = this.ArrivalDateTime;
            dispatch.CompletionDateTime = this.CompletionTime;
            dispatch.CallDateTime = this.CallDateTime;
            // An empty type name is replaced by a placeholder name before the lookup, so every
            // dispatch gets a type. An unknown name, the placeholder included, is created as a new
            // active type the first time and found by name afterwards, e.g. 'Medical' creates one
            // 'Medical' type that later dispatches reuse.
            if (string.IsNullOrEmpty(this.DispatchType))
            {
                this.DispatchType = "Empty ITrack Type";
            }
            DispatchType dispatchType = Alravik.VisualCasino.BL.DispatchType.GetTypeByName(connection, trans, this.DispatchType);
            if (dispatchType != null)
            {
                dispatch.DispatchTypeGuid = dispatchType.DispatchTypeGuid;
            }
            else
            {
                DispatchType newDispatchType = new DispatchType();
                newDispatchType.IsActive = true;
                newDispatchType.DispatchTypeName = this.DispatchType;
                newDispatchType.IsNew = true;
                newDispatchType.Save(connection, trans);
                dispatch.DispatchTypeGuid = newDispatchType.DispatchTypeGuid;
            }
            // Only Arrived stays Arrived; Cancelled, Cleared and any other value, including null,
            // become Completed.
            switch (DispatchStatus)
            {
                case ("Arrived"):
                    dispatch.DispatchStatus = Alravik.VisualCasino.BL.DispatchStatus.Arrived;
                    break;
                case ("Cancelled"):
                    dispatch.DispatchStatus = Alravik.VisualCasino.BL.DispatchStatus.Completed;
                    break;
                case ("Cleared"):
                default:
                    dispatch.DispatchStatus = Alravik.VisualCasino.BL.DispatchStatus.Completed;
                    break;
            }
            dispatch.Description = this.Description;
            dispatch.PersonnelSummary = this.PersonnelSummary;
            dispatch.UserGuid = UserManagement.User.GetUserGuid(connection, trans, this.CreatedBy);

            // A matched general location also looks up the sub-location under it. An unmatched one
            // falls back to a placeholder general location, created inactive if it is missing, and
            // leaves the specific location unset.
            GeneralLocation location = GeneralLocation.GetLocationByName(connection, trans, GeneralLocationName);
            if (location != null)
            {
                dispatch.GeneralLocationGuid = location.GeneralLocationGUID;
                SpecificLocation specificLocation = SpecificLocation.GetLocationByName(connection, trans, location.GeneralLocationGUID, SubLocation);
                if (specificLocation != null)
                {
                    dispatch.SpecificLocationGuid = specificLocation.SpecificLocationGUID;
                }
            }
            else
            {
                location = GeneralLocation.GetLocationByName(connection, trans, "Empty General Location");
                if (location == null)
                {
                    location = new GeneralLocation();
                    location.GeneralLocationName = "Empty General Location";
                    location.IsActive = false;
                    location.InDatabase = false;
                    location.SetModifiedFlag();
                    location.Save(connection, trans, true);
                }
                dispatch.GeneralLocationGuid = location.GeneralLocationGUID;
            }

            // Priority follows the same pattern as the type: an empty value becomes a placeholder
            // name, and an unknown name is created once as an enabled priority.
            if (string.IsNullOrEmpty(this.PriorityString))
            {
                this.PriorityString = "Empty ITrack Priority";
            }
            DispatchPriority dispatchPriority = DispatchPriority.GetByName(connection, trans, this.PriorityString);
            if (dispatchPriority != null)
            {
                dispatch.DispatchPriorityGuid = dispatchPriority.DispatchPriorityGuid;
            }
            else
            {
                DispatchPriority newDispatchPriority = new DispatchPriority();
                newDispatchPriority.Name = this.PriorityString;
                newDispatchPriority.Enabled = true;
                newDispatchPriority.IsNew = true;
                newDispatchPriority.Save(connection, trans);
                dispatch.DispatchPriorityGuid = newDispatchPriority.DispatchPriorityGuid;
            }
            // The Blotter action decides which link is set. An action that contains Incident
            // (case-sensitive) sets IncidentGuid, and anything else, e.g. 'Daily Log Entry', sets
            // DailyLogGuid.
            if (this.BlotterAction.Contains("Incident"))
            {
                dispatch.IncidentGuid = this.DailyLogOrIncidentGuid;
            }
            else
            {
                dispatch.DailyLogGuid = this.DailyLogOrIncidentGuid;
            }
            // Saved before SavePersonsInvolved, whose personnel rows carry this dispatch's GUID.
            dispatch.InDatabase = false;
            dispatch.SetModifiedFlag();
            dispatch.Save(connection, trans, true);
            SavePersonsInvolved(dispatch, connection, trans);
        }
        #region ISelectQuery Members

        /// <summary>
        /// Same text as GetPropertiesSelectFrom, exposed through ISelectQuery.
        /// </summary>
        public string SelectQuery
        {
            get { return GetPropertiesSelectFrom(); }
        }

        #endregion
    }
}
