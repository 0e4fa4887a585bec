/*
 * Represents one link between an incident investigation and a clearance group, carried as the two
 * GUIDs IncidentInvestigationGUID and ClearanceGroupGUID.
 * FetchIncidentInvestigationClearanceGroupList loads all links of one investigation through a
 * stored procedure and fills each object with SetPropertiesWithReader. AddFieldValues supplies
 * only the two GUIDs for writing, so ClearanceGroupName arrives with fetched rows but is never
 * written back. CanDelete asks a database procedure whether one link may be removed and, if not,
 * why.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data; // CommandType, etc.
using System;
using Renronia;
using Renronia.Data; // ADOHelper classes

namespace Alravik.VisualCasino.BL {
    public class IncidentInvestigationClearanceGroup : DbObject {
        private Guid incidentInvestigationGUID;

        private Guid clearanceGroupGUID;

        /// <summary>
        /// Filled from the fetched row alongside the GUIDs; AddFieldValues leaves it out, so
        /// changing it has no effect on save.
        /// </summary>
        private string clearanceGroupName;

        public Guid IncidentInvestigationClearanceGroupGUID {
            get {
                return RecordID;
            }
            set {
                RecordID = value;
            }
        }

        public Guid IncidentInvestigationGUID {
            get {
                return incidentInvestigationGUID;
            }
            set {
                incidentInvestigationGUID = value;
            }
        }

        public Guid ClearanceGroupGUID {
            get {
                return clearanceGroupGUID;
            }
            set {
                clearanceGroupGUID = value;
            }
        }

        public string ClearanceGroupName {
            get {
                return clearanceGroupName;
            }
            set {
                clearanceGroupName = value;
            }
        }

        public IncidentInvestigationClearanceGroup() : 
                base() {
            // Names the table and key column for the base class;
            // IncidentInvestigationClearanceGroupGUID maps onto RecordID.
            this.TableName = "IncidentInvestigationClearanceGroups";
            this.RecordIDFieldName = "IncidentInvestigationClearanceGroupGUID";
        }

        /// <summary>
        /// Calls the base loader first, then reads the two GUIDs and the group name by column name
        /// from the current row; the reader must already be positioned on a row.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader) {
            base.SetPropertiesWithReader(reader);
            this.IncidentInvestigationGUID = SQLUtils.ReadGuid(reader, "IncidentInvestigationGUID");
            this.ClearanceGroupGUID = SQLUtils.ReadGuid(reader, "ClearanceGroupGUID");
            this.ClearanceGroupName = SQLUtils.ReadString(reader, "ClearanceGroupName");
        }

        /// <summary>
        /// Guid.Empty in both GUIDs marks a link that points to no investigation and no group yet.
        /// </summary>
        public override void Clear() {
            base.Clear();
            this.IncidentInvestigationGUID = Guid.Empty;
            this.ClearanceGroupGUID = Guid.Empty;
            this.ClearanceGroupName = "";
        }

        public override void FetchChildren(DbConnection con, DbTransaction tx) {
            base.FetchChildren(con, tx);
        }

        public static string GetPropertiesSelectFrom(int? maxResults) {
            return GetPropertiesSelect(maxResults) + "\n" +
                GetPropertiesFrom();
        }

        /// <summary>
        /// With maxResults 10 this yields "SELECT TOP 10 IncidentInvestigationClearanceGroups.*";
        /// with null no TOP clause is added and all matching rows come back.
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults) {
            string sSql;
            if (maxResults.HasValue)
                sSql = "SELECT TOP " + maxResults.Value.ToString();
            else
                sSql = "SELECT";
            sSql += @" IncidentInvestigationClearanceGroups.*
";
            return sSql;
        }

        /// <summary>
        /// The alias matches the table name so the column prefix from GetPropertiesSelect resolves
        /// against the SearchIncidentInvestigationClearanceGroups source.
        /// </summary>
        public static string GetPropertiesFrom() {
            return @"FROM SearchIncidentInvestigationClearanceGroups AS IncidentInvestigationClearanceGroups
";
        }

        public override void CommitChildren() {
            base.CommitChildren();
        }

        /// <summary>
        /// Runs the CanDeleteIncidentInvestigationClearanceGroup procedure for one GUID, passed
        /// inline as a quoted string, and reads only its first row: the CanDelete column becomes
        /// the result and NoDeleteReason becomes the out text. An empty result set throws rather
        /// than assuming either answer. No transaction is passed to this query.
        /// </summary>
        public static bool CanDelete(DbConnection connection, Guid IncidentInvestigationClearanceGroupGUID, out string noDeleteReason) {
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, "EXECUTE dbo.CanDeleteIncidentInvestigationClearanceGroup @IncidentInvestigationClearanceGroupGUID = " + Toolkit.GuidToQuotedStr(IncidentInvestigationClearanceGroupGUID))) {
                if (reader.Read()) {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else {
                    throw new Exception("No rows returned from CanDeleteIncidentInvestigationClearanceGroup stored procedure");
                }
            }
        }

        /// <summary>
        /// Loads every link of one investigation through the
        /// FetchIncidentInvestigationClearanceGroups procedure within the caller's transaction; an
        /// investigation with no links gives an empty list.
        /// </summary>
        public static List<IncidentInvestigationClearanceGroup> FetchIncidentInvestigationClearanceGroupList(DbConnection connection, DbTransaction tx, Guid IncidentInvestigationGUID) {
            List<IncidentInvestigationClearanceGroup> objects = new List<IncidentInvestigationClearanceGroup>();
            DbCommand command;
            DbDataReader reader;
            IncidentInvestigationClearanceGroup theObject;
            command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "FetchIncidentInvestigationClearanceGroups";
            SQLUtils.AddParameter(command, "@IncidentInvestigationGUID", IncidentInvestigationGUID);
            using (command) {
                using (reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        theObject = new IncidentInvestigationClearanceGroup();
                        theObject.SetPropertiesWithReader(reader);
                        objects.Add(theObject);
                    }
                }
            }
            return objects;
        }

        /// <summary>
        /// Writes the base values, then the two GUIDs that define the link.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values) {
            base.AddFieldValues(values);
            values.AddFieldValue("IncidentInvestigationGUID", this.IncidentInvestigationGUID);
            values.AddFieldValue("ClearanceGroupGUID", this.ClearanceGroupGUID);
        }

        /// <summary>
        /// Empty override: whatever work the base BeforeSave does is not run for this type before a
        /// save.
        /// </summary>
        protected override void BeforeSave(DbConnection con, DbTransaction tx) {
        }

        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges) {
            base.SaveChildren(con, tx, commitChanges);
        }

        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges) {
            base.DeleteChildren(con, tx, commitChanges);
        }
    }
}
