/*
 * Imports links between subjects and host records, where each host is either a daily log or an
 * incident. The static query combines explicit contact attachments with participant assignments
 * from detailed reports, which are mapped to their blotter entry. SetProperties reads one row, and
 * Save then writes a daily log person or an incident person depending on which host the GUID
 * fetches.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;

using GalnoBex.Data;
using GalnoBex.Drawing;
using UserManagement;

namespace Alravik.VisualCasino.BL.ImportExport
{
    class ITrackSubjectInvolved :
        ILoaderGuid,
        ISelectQuery
    {
        private Guid ContactAttachmentGUID { get; set; }
        private Guid HostRecordGuid { get; set; }
        private Guid ContactGuid { get; set; }
        private string ParticipantNotes { get; set; }

        /// <summary>
        /// UNION removes duplicate rows, but newID() gives every participant-assignment row a fresh
        /// key, so only duplicates within the first part collapse, and those generated keys change
        /// on each run. Participant notes are cast to varchar(500), which cuts off longer notes.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {

            return "SELECT DISTINCT ContactAttachmentGUID, HostRecordGuid, ContactGuid, 'Imported from ContactAttachment' as ParticipantNotes\r\n" +
                    "FROM ContactAttachment\r\n" +
                        "INNER JOIN SubjectProfile\r\n" +
                        "ON SubjectProfile.SubjectGUID = ContactGuid\r\n" +

                    "\r\n" +
                    "UNION\r\n" +
                    "\r\n" +

                    "SELECT newID() as ContactAttachmentGuid, Blotter.BlotterGuid as HostRecordGuid, ParticipantAssignment.ParticipantGUID as ContactGuid, CAST(ParticipantAssignment.ParticipantNotes as varchar(500))\r\n" +
                    "FROM ParticipantAssignment\r\n" +
                        "INNER JOIN DetailedReport \r\n" +
                        "ON DetailedReport.DetailedReportGUID = ParticipantAssignment.DetailedReportGUID\r\n" +
                        "INNER JOIN SubjectProfile \r\n" +
                        "ON SubjectProfile.SubjectGUID = ParticipantAssignment.ParticipantGUID\r\n" +
                        "INNER JOIN Blotter \r\n" +
                        "ON BLotter.BlotterGuid = DetailedReport.BlotterGuid\r\n";
        }

        #region ILoaderGuid Members

        /// <summary>
        /// The link's own GUID serves as the loader key, in line with RecordFieldName.
        /// </summary>
        public Guid RecordGuid
        {
            get
            {
                return ContactAttachmentGUID;
            }
            set
            {
                ContactAttachmentGUID = value;
            }
        }

        public string RecordFieldName
        {
            get
            {
                return "ContactAttachmentGUID";
            }
        }


        #endregion

        #region ILoader Members

        public void SetProperties(DbDataReader reader)
        {

            ContactAttachmentGUID = ReaderUtils.ReadGuid(reader, "ContactAttachmentGUID");
            HostRecordGuid = ReaderUtils.ReadGuid(reader, "HostRecordGuid");
            ContactGuid = ReaderUtils.ReadGuid(reader, "ContactGuid");
            ParticipantNotes = ReaderUtils.ReadString(reader, "ParticipantNotes");
        }

        /// <summary>
        /// The host GUID is tried as a daily log first and then as an incident; if neither fetch
        /// succeeds, nothing is written. Incident links are always typed as suspects, and in both
        /// cases the new record's RecordID is the row's ContactAttachmentGUID.
        /// </summary>
        public void Save(DbConnection connection, DbTransaction trans)
        {

            if (new DailyLog().Fetch(connection, trans, HostRecordGuid, DailyLog.GetPropertiesSelectFrom(null)))
            {
                var dailyLogPerson = new DailyLogPerson
                    {
                        DailyLogGUID = HostRecordGuid,
                        PersonGUID = ContactGuid,
                        RecordID = ContactAttachmentGUID,
                        Comments = ParticipantNotes
                    };
                dailyLogPerson.SetModifiedFlag();
                dailyLogPerson.InDatabase = false;
                dailyLogPerson.Save(connection, trans, true);
            }
            else if (new Incident().Fetch(connection, trans, HostRecordGuid, Incident.GetPropertiesSelectFrom(null)))
            {
                var incidentPerson = new IncidentPerson
                    {
                        IncidentGUID = HostRecordGuid,
                        PersonGUID = ContactGuid,
                        RecordID = ContactAttachmentGUID,
                        Comments = ParticipantNotes,
                        IncidentPersonType = IncidentPersonType.Suspect
                    };
                incidentPerson.SetModifiedFlag();
                incidentPerson.InDatabase = false;
                incidentPerson.Save(connection, trans, true);
            }
            return;

        }

        #endregion

        #region ISelectQuery Members

        public string SelectQuery
        {
            get { return GetPropertiesSelectFrom(); }
        }

        #endregion
    }
}
