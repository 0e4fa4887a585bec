/*
 * Stores one link row between a lost and found record and an incident in the LostAndFoundIncidents
 * table through the DbObject base, with the two GUIDs as its only own fields. Static helpers look
 * up or delete links by the GUID pair directly in SQL, without loading an object.
 */
using System;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// class to represent a link between a lost and found record and an incident.
    /// </summary>
    public class LostAndFoundIncident : DbObject
    {
        public LostAndFoundIncident()
        {
            // Clear runs before the table and ID column names are set, and the object starts out
            // modified and not in the database.
            this.Clear();
            IsModified = true;
            InDatabase = false;
            tableName = "LostAndFoundIncidents";
            recordIDFieldName = "LostAndFoundIncidentGuid";
        }

        private Guid lostAndFoundGuid;
        private Guid incidentGuid;

        /// <summary>
        /// The link row's own GUID is the base RecordID, separate from the two GUIDs it joins.
        /// </summary>
        public Guid LostAndFoundIncidentGuid { get { return RecordID; } set { RecordID = value; } }

        public Guid IncidentGuid
        {
            get { return incidentGuid; }
            set { incidentGuid = value; }
        }

        public Guid LostAndFoundGuid
        {
            get { return lostAndFoundGuid; }
            set { lostAndFoundGuid = value; }
        }

        /// <summary>
        ///Resets all the properties in this class (desctructive). 
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            lostAndFoundGuid = Guid.Empty;
            incidentGuid = Guid.Empty;
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);
            // These column names are the ones SetPropertiesWithReader reads back.
            values.AddFieldValue("LostAndFoundGuid", lostAndFoundGuid);
            values.AddFieldValue("IncidentGuid", incidentGuid);
        }

        public static string GetPropertiesSelectFrom()
        {
            return @"SELECT *
FROM LostAndFoundIncidents";
        }

        /// <summary>
        /// Returns true when at least one row already joins this record to this incident: Read
        /// reports whether a first row exists, and the using blocks close the reader and command
        /// before the value is returned.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, Guid lostAndFoundGuid, Guid incidentGuid)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = GetPropertiesSelectFrom() + @"
WHERE LostAndFoundIncidents.LostAndFoundGUID = " + SQLUtils.ToQuotedString(lostAndFoundGuid) + @"
AND LostAndFoundIncidents.IncidentGuid = " + SQLUtils.ToQuotedString(incidentGuid);

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    return reader.Read();
                }
            }
        }

        public override void SetPropertiesWithReader(System.Data.Common.DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);
            lostAndFoundGuid = SQLUtils.ReadGuid(reader, "LostAndFoundGuid");
            incidentGuid  = SQLUtils.ReadGuid(reader, "IncidentGuid");
        }

        public static void Delete(DbConnection connection, DbTransaction trans, Guid lostAndFoundGuid, Guid incidentGuid)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                // Removes every row for the pair whatever its own GUID, so all duplicate links for
                // the same pair are deleted at once.
                cmd.CommandText = "DELETE LostAndFoundIncidents " +
                    @"
WHERE LostAndFoundIncidents.LostAndFoundGuid = " + SQLUtils.ToQuotedString(lostAndFoundGuid) + @"
AND LostAndFoundIncidents.IncidentGuid = " + SQLUtils.ToQuotedString(incidentGuid);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
