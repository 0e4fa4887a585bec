/*
 * Links one found item to one incident through a row in FoundItemIncidents. Besides the usual save
 * and load through AddFieldValues and SetPropertiesWithReader, two static helpers act directly on
 * a found item and incident GUID pair: IsDuplicate checks whether the link exists and Delete
 * removes it. Both run on the caller's connection and transaction.
 */
using System;
using System.Data.Common;

using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    public class FoundItemIncident : DbObject
    {
        private Guid foundItemGuid;
        private Guid incidentGuid;


        public Guid FoundItemIncidentGuid
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid IncidentGuid
        {
            get { return incidentGuid; }
            set { incidentGuid = value; }
        }

        public Guid FoundItemGuid
        {
            get { return foundItemGuid; }
            set { foundItemGuid = value; }
        }


        public FoundItemIncident()
        {
            Clear();
            IsModified = true;
            InDatabase = false;
            tableName = "FoundItemIncidents";
            recordIDFieldName = "FoundItemIncidentGuid";
        }

        public override void Clear()
        {
            base.Clear();

            foundItemGuid = Guid.Empty;
            incidentGuid = Guid.Empty;
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("FoundItemGuid", foundItemGuid);
            values.AddFieldValue("IncidentGuid", incidentGuid);
        }

        /// <summary>
        /// SELECT * returns every column, and SetPropertiesWithReader needs FoundItemGuid and
        /// IncidentGuid among them. IsDuplicate appends its WHERE clause to this text.
        /// </summary>
        public static string GetPropertiesSelectFrom()
        {
            string sql = @"SELECT *
FROM FoundItemIncidents";

            return sql;
        }


        /// <summary>
        /// Returns true once a single matching row is read and false when none exists; the reader
        /// is closed before returning. Callers can check this before inserting the same pair.
        /// </summary>
        public static bool IsDuplicate(DbConnection connection, DbTransaction trans, Guid foundItemGuid, Guid incidentGuid)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = GetPropertiesSelectFrom() + @"
WHERE FoundItemIncidents.FoundItemGUID = " + SQLUtils.ToQuotedString(foundItemGuid) + @"
AND FoundItemIncidents.IncidentGuid = " + SQLUtils.ToQuotedString(incidentGuid);

                using (DbDataReader reader = command.ExecuteReader())
                {
                    return reader.Read();
                }
            }
        }


        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            foundItemGuid = SQLUtils.ReadGuid(reader, "FoundItemGuid");
            incidentGuid = SQLUtils.ReadGuid(reader, "IncidentGuid");
        }


        /// <summary>
        /// Removes every link row for the pair, so duplicate links go together; the found item and
        /// incident rows themselves are not touched.
        /// </summary>
        public static void Delete(DbConnection connection, DbTransaction trans, Guid foundItemGuid, Guid incidentGuid)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                string sql = @"DELETE FoundItemIncidents 
WHERE FoundItemIncidents.FoundItemGuid = " + SQLUtils.ToQuotedString(foundItemGuid) + @"
AND FoundItemIncidents.IncidentGuid = " + SQLUtils.ToQuotedString(incidentGuid);
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
