/*
 * Represents one notification attempt about a person involved in an incident, read together with
 * names and e-mail addresses joined in from the Persons table. GetList builds its query from
 * GetPropertiesSelect and GetPropertiesFrom, runs it for one incident, and fills each row through
 * SetPropertiesWithReader, which reads columns by the aliases the select assigns. AddFieldValues
 * writes back only the link GUIDs, the attempt date, the status and the failure reason. The
 * person, recipient and department-recipient fields are copies that the SetMetadata methods fill
 * from Person objects. NotifyPersonDisplayName chooses which of the two recipient name sets to
 * show based on the attempt status.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    public class IncidentPersonNotify : DbObject
    {
        /// <summary>
        /// These are passed with the status text and the failure reason in AddFieldValues as the
        /// field lengths of those columns.
        /// </summary>
        public const int FLEN_NotifyAttemptStatus = 20;
        public const int FLEN_NotifyFailureReason = 200;

        /// <summary>
        /// Only the first five fields map to columns of IncidentPersonNotifies that AddFieldValues
        /// writes; every field after notifyFailureReason comes from joined rows or from Person
        /// objects.
        /// </summary>
        private Guid incidentPersonGUID;
        private Guid notifyPersonGUID;
        private DateTime notifyAttemptDate;
        private NotifyAttemptStatus notifyAttemptStatus;
        private string notifyFailureReason;
        private int personId;
        private PersonType personType;
        /// <summary>
        /// These describe the incident person, reached through IncidentPersons.PersonGUID in the
        /// FROM clause.
        /// </summary>
        private string personFirstName;
        private string personMiddleName;
        private string personLastName;
        private string personEmployeeNumber;
        private string personDateOfBirthSummary;
        /// <summary>
        /// These describe the person actually notified, joined through this record's
        /// NotifyPersonGUID.
        /// </summary>
        private string notifyPersonFirstName;
        private string notifyPersonMiddleName;
        private string notifyPersonLastName;
        private string notifyPersonEmail;
        /// <summary>
        /// These describe the person named by the department's PvnNotifyPersonGUID. The LEFT JOINs
        /// mean this person can be missing from a row.
        /// </summary>
        private Guid setupNotifyPersonGUID;
        private string setupNotifyPersonFirstName;
        private string setupNotifyPersonMiddleName;
        private string setupNotifyPersonLastName;
        private string setupNotifyPersonEmail;

        public IncidentPersonNotify()
        {
            // These two names give the table and key column for this record to the DbObject base
            // class.
            TableName = "IncidentPersonNotifies";
            RecordIDFieldName = "IncidentPersonNotifyGUID";
        }

        /// <summary>
        /// This is an alias for the base RecordID, so setting either one changes the same key.
        /// </summary>
        public Guid IncidentPersonNotifyGUID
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
        public Guid IncidentPersonGUID
        {
            get { return incidentPersonGUID; }
            set { incidentPersonGUID = value; }
        }
        public Guid NotifyPersonGUID
        {
            get { return notifyPersonGUID; }
            set { notifyPersonGUID = value; }
        }
        public DateTime NotifyAttemptDate
        {
            get { return notifyAttemptDate; }
            set { notifyAttemptDate = value; }
        }
        public NotifyAttemptStatus NotifyAttemptStatus
        {
            get { return notifyAttemptStatus; }
            set { notifyAttemptStatus = value; }
        }
        /// <summary>
        /// For a Failed status with reason "Mailbox full" this yields "Failed - Mailbox full". Any
        /// other status yields just the enum member name, such as "NotSent", and the reason is
        /// ignored.
        /// </summary>
        public string NotifyAttemptStatusString
        {
            get
            {
                if (notifyAttemptStatus == NotifyAttemptStatus.Failed)
                    return "Failed - " + notifyFailureReason;
                return notifyAttemptStatus.ToString();
            }
        }
        public string NotifyFailureReason
        {
            get { return notifyFailureReason; }
            set { notifyFailureReason = value; }
        }
        public int PersonId
        {
            get { return personId; }
            set { personId = value; }
        }
        public PersonType PersonType
        {
            get { return personType; }
            set { personType = value; }
        }
        public string PersonFirstName
        {
            get { return personFirstName; }
            set { personFirstName = value; }
        }
        public string PersonMiddleName
        {
            get { return personMiddleName; }
            set { personMiddleName = value; }
        }
        public string PersonLastName
        {
            get { return personLastName; }
            set { personLastName = value; }
        }
        public string PersonDateOfBirthSummary
        {
            get { return personDateOfBirthSummary; }
            set { personDateOfBirthSummary = value; }
        }
        public string PersonEmployeeNumber
        {
            get { return personEmployeeNumber; }
            set { personEmployeeNumber = value; }
        }
        public string NotifyPersonFirstName
        {
            get { return notifyPersonFirstName; }
            set { notifyPersonFirstName = value; }
        }
        public string NotifyPersonMiddleName
        {
            get { return notifyPersonMiddleName; }
            set { notifyPersonMiddleName = value; }
        }
        public string NotifyPersonLastName
        {
            get { return notifyPersonLastName; }
            set { notifyPersonLastName = value; }
        }
        public string NotifyPersonEmail
        {
            get { return notifyPersonEmail; }
            set { notifyPersonEmail = value; }
        }
        public Guid SetupNotifyPersonGUID
        {
            get { return setupNotifyPersonGUID; }
            set { setupNotifyPersonGUID = value; }
        }
        public string SetupNotifyPersonFirstName
        {
            get { return setupNotifyPersonFirstName; }
            set { setupNotifyPersonFirstName = value; }
        }
        public string SetupNotifyPersonMiddleName
        {
            get { return setupNotifyPersonMiddleName; }
            set { setupNotifyPersonMiddleName = value; }
        }
        public string SetupNotifyPersonLastName
        {
            get { return setupNotifyPersonLastName; }
            set { setupNotifyPersonLastName = value; }
        }
        public string SetupNotifyPersonEmail
        {
            get { return setupNotifyPersonEmail; }
            set { setupNotifyPersonEmail = value; }
        }
        /// <summary>
        /// Before anything is sent, or when no recipient GUID is set, this shows the department's
        /// configured notify person. Otherwise it shows the person the attempt was actually
        /// addressed to. A freshly cleared object is NotSent, so it takes the setup names.
        /// </summary>
        public string NotifyPersonDisplayName
        {
            get
            {
                if (this.NotifyAttemptStatus == NotifyAttemptStatus.NotSent || NotifyPersonGUID.Equals(Guid.Empty))
                    return Renronia.Toolkit.PrettyName(SetupNotifyPersonFirstName, SetupNotifyPersonMiddleName, SetupNotifyPersonLastName);
                return Renronia.Toolkit.PrettyName(NotifyPersonFirstName, NotifyPersonMiddleName, NotifyPersonLastName);
            }
        }

        /// <summary>
        /// Every column name here must match an alias in GetPropertiesSelect or a column of
        /// IncidentPersonNotifies.*. The base call comes first so that RecordID is loaded along
        /// with these fields.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            IncidentPersonGUID = SQLUtils.ReadGuid(reader, "IncidentPersonGUID");
            NotifyPersonGUID = SQLUtils.ReadGuid(reader, "NotifyPersonGUID");
            NotifyAttemptDate = SQLUtils.ReadDateTime(reader, "NotifyAttemptDate");
            // The status is stored as the enum member name, and Enum.Parse throws if the stored
            // text names no NotifyAttemptStatus member.
            this.NotifyAttemptStatus = (NotifyAttemptStatus)Enum.Parse(typeof(NotifyAttemptStatus), SQLUtils.ReadString(reader, "NotifyAttemptStatus"));
            NotifyFailureReason = SQLUtils.ReadString(reader, "NotifyFailureReason");
            PersonId = SQLUtils.ReadInt32(reader, "PersonId");
            this.PersonType = PersonEnums.GetPersonType(SQLUtils.ReadString(reader, "PersonType"));
            PersonFirstName = SQLUtils.ReadString(reader, "PersonFirstName");
            PersonMiddleName = SQLUtils.ReadString(reader, "PersonMiddleName");
            PersonLastName = SQLUtils.ReadString(reader, "PersonLastName");
            PersonDateOfBirthSummary = SQLUtils.ReadString(reader, "PersonDateOfBirthSummary");
            PersonEmployeeNumber = SQLUtils.ReadString(reader, "PersonEmployeeNumber");
            NotifyPersonFirstName = SQLUtils.ReadString(reader, "NotifyPersonFirstName");
            NotifyPersonMiddleName = SQLUtils.ReadString(reader, "NotifyPersonMiddleName");
            NotifyPersonLastName = SQLUtils.ReadString(reader, "NotifyPersonLastName");
            NotifyPersonEmail = SQLUtils.ReadString(reader, "NotifyPersonEmail");
            setupNotifyPersonGUID = SQLUtils.ReadGuid(reader, "SetupNotifyPersonGUID");
            SetupNotifyPersonFirstName = SQLUtils.ReadString(reader, "SetupNotifyPersonFirstName");
            SetupNotifyPersonMiddleName = SQLUtils.ReadString(reader, "SetupNotifyPersonMiddleName");
            SetupNotifyPersonLastName = SQLUtils.ReadString(reader, "SetupNotifyPersonLastName");
            SetupNotifyPersonEmail = SQLUtils.ReadString(reader, "SetupNotifyPersonEmail");
        }
        /// <summary>
        /// These are defaults for a new, unsent attempt: status NotSent, PersonType Patron, empty
        /// GUIDs, DateTime.MinValue and empty strings.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            IncidentPersonGUID = Guid.Empty;
            NotifyPersonGUID = Guid.Empty;
            NotifyAttemptDate = DateTime.MinValue;
            this.NotifyAttemptStatus = NotifyAttemptStatus.NotSent;
            NotifyFailureReason = "";
            PersonId = 0;
            this.PersonType = PersonType.Patron;
            PersonFirstName = "";
            PersonMiddleName = "";
            PersonLastName = "";
            PersonEmployeeNumber = "";
            PersonDateOfBirthSummary = "";
            NotifyPersonFirstName = "";
            NotifyPersonMiddleName = "";
            NotifyPersonLastName = "";
            NotifyPersonEmail = "";
            setupNotifyPersonGUID = Guid.Empty;
            SetupNotifyPersonFirstName = "";
            SetupNotifyPersonMiddleName = "";
            SetupNotifyPersonLastName = "";
            SetupNotifyPersonEmail = "";
        }

        /// <summary>
        /// This copies the incident person's identity but not the employee number, so
        /// PersonEmployeeNumber keeps whatever value it already had.
        /// </summary>
        public void SetMetadataWithPerson(Person person)
        {
            PersonId = person.PersonId;
            this.PersonType = person.Type;
            PersonFirstName = person.FirstName;
            PersonMiddleName = person.MiddleName;
            PersonLastName = person.LastName;
            PersonDateOfBirthSummary = person.DateOfBirthSummary;
        }
        /// <summary>
        /// NotifyPersonGUID is one of the saved columns, so this method also changes the recipient
        /// stored on the next save. The name and e-mail copies only affect what is displayed.
        /// </summary>
        public void SetMetaDataWithNotifyPerson(Person person)
        {
            NotifyPersonGUID = person.RecordID;
            NotifyPersonFirstName = person.FirstName;
            NotifyPersonMiddleName = person.MiddleName;
            NotifyPersonLastName = person.LastName;
            NotifyPersonEmail = person.Email;
        }
        /// <summary>
        /// None of these values is written by AddFieldValues. They only feed
        /// NotifyPersonDisplayName and any other code that reads them.
        /// </summary>
        public void SetMetadataWithSetupNotifyPerson(Person person)
        {
            SetupNotifyPersonGUID = person.RecordID;
            SetupNotifyPersonFirstName = person.FirstName;
            SetupNotifyPersonMiddleName = person.MiddleName;
            SetupNotifyPersonLastName = person.LastName;
            SetupNotifyPersonEmail = person.Email;
        }

        public static string GetPropertiesSelectFrom(Nullable<int> maxResults)
        {
            // The SELECT and FROM parts are joined with a newline; passing null leaves the row
            // count unlimited.
            return GetPropertiesSelect(maxResults) + "\n" + GetPropertiesFrom();
        }
        /// <summary>
        /// For example, maxResults 25 gives "SELECT TOP 25 IncidentPersonNotifies.*, …" and null
        /// gives a plain "SELECT". The AS aliases are the column names SetPropertiesWithReader
        /// reads.
        /// </summary>
        public static string GetPropertiesSelect(Nullable<int> maxResults)
        {
            string tmpSql;
            if (maxResults.HasValue)
                tmpSql = "SELECT TOP " + maxResults.Value.ToString();
            else
                tmpSql = "SELECT";

            tmpSql = tmpSql + " IncidentPersonNotifies.*, \r\n" +
                "Persons.PersonId, Persons.PersonType, Persons.FirstName AS PersonFirstName, Persons.MiddleName AS PersonMiddleName, Persons.LastName AS PersonLastName, Persons.DateOfBirthSummary AS PersonDateOfBirthSummary, Persons.EmployeeNumber AS PersonEmployeeNumber,\r\n" +
                "NotifyPersons.FirstName AS NotifyPersonFirstName, NotifyPersons.MiddleName AS NotifyPersonMiddleName, NotifyPersons.LastName AS NotifyPersonLastName, NotifyPersons.Email AS NotifyPersonEmail,\r\n" +
                "SetupNotifyPersons.PersonGUID AS SetupNotifyPersonGUID, SetupNotifyPersons.FirstName AS SetupNotifyPersonFirstName, SetupNotifyPersons.MiddleName AS SetupNotifyPersonMiddleName, SetupNotifyPersons.LastName AS SetupNotifyPersonLastName, SetupNotifyPersons.Email AS SetupNotifyPersonEmail\r\n";

            return tmpSql;
        }
        /// <summary>
        /// The joins are nested so that each ON clause closes the innermost open join. A person
        /// without a position is still returned because Positions is a LEFT JOIN, and the
        /// setup-recipient columns are then null. Because NotifyPersons is an INNER JOIN, a notify
        /// row whose NotifyPersonGUID matches no Persons row is left out.
        /// </summary>
        public static string GetPropertiesFrom()
        {
            return "FROM IncidentPersonNotifies \r\n" +
                "INNER JOIN IncidentPersons\r\n" +
                "  INNER JOIN Persons \r\n" +
                "    LEFT JOIN Positions\r\n" +
                "      INNER JOIN Departments\r\n" +
                "        LEFT JOIN Persons SetupNotifyPersons\r\n" +
                "        ON SetupNotifyPersons.PersonGUID = Departments.PvnNotifyPersonGUID\r\n" +
                "      ON Departments.DepartmentGUID = Positions.DepartmentGUID\r\n" +
                "    ON Positions.PositionGUID = Persons.PositionGUID\r\n" +
                "  ON Persons.PersonGuid = IncidentPersons.PersonGUID  \r\n" +
                "ON IncidentPersons.IncidentPersonGUID = IncidentPersonNotifies.IncidentPersonGuid\r\n" +
                "INNER JOIN Persons NotifyPersons \r\n" +
                "ON NotifyPersons.PersonGUID = IncidentPersonNotifies.NotifyPersonGUID\r\n";
        }

        /// <summary>
        /// This returns every notify row for the incident's persons, sorted by the incident
        /// person's name and then the recipient's name. It returns an empty list when there are
        /// none.
        /// </summary>
        public static List<IncidentPersonNotify> GetList(DbConnection connection, DbTransaction trans, Guid incidentGuid)
        {
            List<IncidentPersonNotify> list = new List<IncidentPersonNotify>();
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;

                cmd.CommandText = GetPropertiesSelectFrom(null) +
                    "\r\nWHERE IncidentPersons.IncidentGuid = " + SQLUtils.ToQuotedString(incidentGuid) +
                    "\r\nORDER BY Persons.LastName, Persons.FirstName, NotifyPersons.LastName, NotifyPersons.FirstName";
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        IncidentPersonNotify item = new IncidentPersonNotify();
                        item.SetPropertiesWithReader(reader);
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The status is written as its enum name text, the same form Enum.Parse reads back in
        /// SetPropertiesWithReader.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            values.AddFieldValue("IncidentPersonGUID", IncidentPersonGUID);
            values.AddFieldValue("NotifyPersonGUID", NotifyPersonGUID);
            values.AddFieldValue("NotifyAttemptDate", NotifyAttemptDate);
            values.AddFieldValue("NotifyAttemptStatus", this.NotifyAttemptStatus.ToString(), FLEN_NotifyAttemptStatus);
            values.AddFieldValue("NotifyFailureReason", NotifyFailureReason, FLEN_NotifyFailureReason);
        }
    }
}
