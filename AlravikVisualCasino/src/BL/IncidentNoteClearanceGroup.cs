/*
 * Represents one link between an incident note and a clearance group, stored as the pair
 * IncidentNoteGUID and ClearanceGroupGUID. FetchIncidentNoteClearanceGroupList runs a stored
 * procedure for one note and builds an object from each row through SetPropertiesWithReader.
 * ClearanceGroupName is read from those rows for display, but AddFieldValues writes only the two
 * GUIDs. CanDelete consults a database procedure for whether one link may be removed and returns
 * its reason when it may not.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data; // CommandType, etc.
using System;
using Renronia;
using Renronia.Data; // ADOHelper classes

namespace Alravik.VisualCasino.BL {
    public class IncidentNoteClearanceGroup : DbObject {
        private Guid incidentNoteGUID;

        private Guid clearanceGroupGUID;

        /// <summary>
        /// Loaded with each fetched row but not included in AddFieldValues, so edits to it are not
        /// saved.
        /// </summary>
        private string clearanceGroupName;

        public Guid IncidentNoteClearanceGroupGUID {
            get {
                return RecordID;
            }
            set {
                RecordID = value;
            }
        }

        public Guid IncidentNoteGUID {
            get {
                return incidentNoteGUID;
            }
            set {
                incidentNoteGUID = value;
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

        public IncidentNoteClearanceGroup() : 
                base() {
            // Tells the base class the table and key column; IncidentNoteClearanceGroupGUID reads
            // and writes that key through RecordID.
            this.TableName = "IncidentNoteClearanceGroups";
            this.RecordIDFieldName = "IncidentNoteClearanceGroupGUID";
        }

        /// <summary>
        /// Base fields load first; then the two GUIDs and the group name are read by column name
        /// from the row the reader is on.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader) {
            base.SetPropertiesWithReader(reader);
            this.IncidentNoteGUID = SQLUtils.ReadGuid(reader, "IncidentNoteGUID");
            this.ClearanceGroupGUID = SQLUtils.ReadGuid(reader, "ClearanceGroupGUID");
            this.ClearanceGroupName = SQLUtils.ReadString(reader, "ClearanceGroupName");
        }

        /// <summary>
        /// A cleared link refers to no note and no group (both Guid.Empty) and has an empty group
        /// name.
        /// </summary>
        public override void Clear() {
            base.Clear();
            this.IncidentNoteGUID = Guid.Empty;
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
        /// Example: maxResults 3 gives "SELECT TOP 3 IncidentNoteClearanceGroups.*"; null leaves
        /// out TOP so no row limit applies.
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults) {
            string sSql;
            if (maxResults.HasValue)
                sSql = "SELECT TOP " + maxResults.Value.ToString();
            else
                sSql = "SELECT";
            sSql += @" IncidentNoteClearanceGroups.*
";
            return sSql;
        }

        /// <summary>
        /// Aliasing SearchIncidentNoteClearanceGroups to the table name lets the
        /// IncidentNoteClearanceGroups.* prefix resolve; callers add any WHERE clause after the
        /// trailing newline.
        /// </summary>
        public static string GetPropertiesFrom() {
            return @"FROM SearchIncidentNoteClearanceGroups AS IncidentNoteClearanceGroups
";
        }

        public override void CommitChildren() {
            base.CommitChildren();
        }

        /// <summary>
        /// Executes CanDeleteIncidentNoteClearanceGroup with the GUID inlined as a quoted string
        /// and reads only the first row: CanDelete is the answer and NoDeleteReason the
        /// explanation. If the procedure returns no row, an exception is thrown instead.
        /// </summary>
        public static bool CanDelete(DbConnection connection, Guid IncidentNoteClearanceGroupGUID, out string noDeleteReason) {
            using (DbDataReader reader = ADOHelper.ExecuteReader(connection, "EXECUTE dbo.CanDeleteIncidentNoteClearanceGroup @IncidentNoteClearanceGroupGUID = " + Toolkit.GuidToQuotedStr(IncidentNoteClearanceGroupGUID))) {
                if (reader.Read()) {
                    noDeleteReason = SQLUtils.ReadString(reader, "NoDeleteReason");
                    return SQLUtils.ReadLogicalInt(reader, "CanDelete");
                }
                else {
                    throw new Exception("No rows returned from CanDeleteIncidentNoteClearanceGroup stored procedure");
                }
            }
        }

        /// <summary>
        /// Fetches all clearance group links of one note through the
        /// FetchIncidentNoteClearanceGroups procedure in the caller's transaction; a note with none
        /// yields an empty list.
        /// </summary>
        public static List<IncidentNoteClearanceGroup> FetchIncidentNoteClearanceGroupList(DbConnection connection, DbTransaction tx, Guid IncidentNoteGUID) {
            List<IncidentNoteClearanceGroup> objects = new List<IncidentNoteClearanceGroup>();
            DbCommand command;
            DbDataReader reader;
            IncidentNoteClearanceGroup theObject;
            command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "FetchIncidentNoteClearanceGroups";
            SQLUtils.AddParameter(command, "@IncidentNoteGUID", IncidentNoteGUID);
            using (command) {
                using (reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        theObject = new IncidentNoteClearanceGroup();
                        theObject.SetPropertiesWithReader(reader);
                        objects.Add(theObject);
                    }
                }
            }
            return objects;
        }

        /// <summary>
        /// After the base values, only the note and group GUIDs are written.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values) {
            base.AddFieldValues(values);
            values.AddFieldValue("IncidentNoteGUID", this.IncidentNoteGUID);
            values.AddFieldValue("ClearanceGroupGUID", this.ClearanceGroupGUID);
        }

        /// <summary>
        /// Empty override, so no base BeforeSave work runs for this type.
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
