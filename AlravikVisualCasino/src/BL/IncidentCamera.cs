/*
 * Maps one row of incident camera data to an object tied to an incident by IncidentGUID, holding a
 * camera number, a time and comments. FetchIncidentCameraList runs a stored procedure and passes
 * each reader row to SetPropertiesWithReader, while AddFieldValues lists the columns and values to
 * write when the record is saved. The static GetProperties methods build a SELECT and FROM text
 * over the SearchIncidentCameras source for callers that compose their own queries. The child
 * hooks only call the base class and add nothing to it.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data; // CommandType, etc.
using System;
using Renronia;
using Renronia.Data; // ADOHelper classes

namespace Alravik.VisualCasino.BL {
    public class IncidentCamera : DbObject {
        /// <summary>
        /// Declared maximum length for the camera number text.
        /// </summary>
        public const int FLEN_CameraNumber = 50;

        /// <summary>
        /// Length limit passed to AddFieldValue along with Comments when the record is written.
        /// </summary>
        public const int FLEN_Comments = 2048;

        private Guid incidentGUID;

        private string cameraNumber;

        private DateTime time;

        private string comments;

        public IncidentCamera() : 
                base() {
            // TableName and RecordIDFieldName tell the base class which table and key column this
            // object maps to; IncidentCameraGUID reads and writes that key through RecordID.
            this.TableName = "IncidentCameras";
            this.RecordIDFieldName = "IncidentCameraGUID";
        }

        public Guid IncidentCameraGUID {
            get {
                return RecordID;
            }
            set {
                RecordID = value;
            }
        }

        public Guid IncidentGUID {
            get {
                return incidentGUID;
            }
            set {
                incidentGUID = value;
            }
        }

        public string CameraNumber {
            get {
                return cameraNumber;
            }
            set {
                cameraNumber = value;
            }
        }

        public DateTime Time {
            get {
                return time;
            }
            set {
                time = value;
            }
        }

        public string Comments {
            get {
                return comments;
            }
            set {
                comments = value;
            }
        }

        /// <summary>
        /// Base fields are loaded first, then this row's own columns by name, so the reader must
        /// already be on a row; Comments alone is read with Toolkit.ReadNullableString rather than
        /// SQLUtils.ReadString.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader) {
            base.SetPropertiesWithReader(reader);
            this.IncidentGUID = SQLUtils.ReadGuid(reader, "IncidentGUID");
            this.CameraNumber = SQLUtils.ReadString(reader, "CameraNumber");
            this.Time = SQLUtils.ReadDateTime(reader, "Time");
            this.Comments = Toolkit.ReadNullableString(reader, "Comments");
        }

        /// <summary>
        /// Resets to the defaults for a new record: no parent incident (Guid.Empty), empty text,
        /// and Time set to the local clock at the moment of the call.
        /// </summary>
        public override void Clear() {
            base.Clear();
            this.IncidentGUID = Guid.Empty;
            this.CameraNumber = "";
            this.Time = System.DateTime.Now;
            this.Comments = "";
        }

        public override void FetchChildren(DbConnection con, DbTransaction tx) {
            base.FetchChildren(con, tx);
        }

        public override void CommitChildren() {
            base.CommitChildren();
        }

        /// <summary>
        /// Joins the SELECT and FROM parts with a newline; with maxResults 5 the text starts
        /// "SELECT TOP 5 IncidentCameras.*" and is followed by the FROM line, and with null there
        /// is no TOP clause.
        /// </summary>
        public static string GetPropertiesSelectFrom(int? maxResults) {
            return GetPropertiesSelect(maxResults) + "\n" +
                GetPropertiesFrom();
        }

        public static string GetPropertiesSelect(int? maxResults) {
            string sSql;
            if (maxResults.HasValue)
                sSql = "SELECT TOP " + maxResults.Value.ToString();
            else
                sSql = "SELECT";
            sSql += @" IncidentCameras.*
";
            return sSql;
        }

        /// <summary>
        /// The source is aliased to the table name so the IncidentCameras.* prefix from
        /// GetPropertiesSelect resolves against it; callers can append WHERE or ORDER BY after the
        /// trailing newline.
        /// </summary>
        public static string GetPropertiesFrom() {
            return @"FROM SearchIncidentCameras AS IncidentCameras
";
        }

        /// <summary>
        /// Returns one new object for each row the FetchIncidentCameras procedure yields for the
        /// given incident, in the order the reader delivers them; the list is empty, not null, when
        /// there are no rows. The command runs inside the caller's transaction.
        /// </summary>
        public static List<IncidentCamera> FetchIncidentCameraList(DbConnection connection, DbTransaction tx, Guid IncidentGUID) {
            List<IncidentCamera> objects = new List<IncidentCamera>();
            DbCommand command;
            DbDataReader reader;
            IncidentCamera theObject;
            command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "FetchIncidentCameras";
            SQLUtils.AddParameter(command, "@IncidentGUID", IncidentGUID);
            using (command) {
                using (reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        theObject = new IncidentCamera();
                        theObject.SetPropertiesWithReader(reader);
                        objects.Add(theObject);
                    }
                }
            }

            return objects;
        }

        /// <summary>
        /// Lists the columns written on save after the base class's own values; only Comments
        /// carries a length limit here.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values) {
            base.AddFieldValues(values);
            values.AddFieldValue("IncidentGUID", this.IncidentGUID);
            values.AddFieldValue("CameraNumber", this.CameraNumber);
            values.AddFieldValue("Time", this.Time);
            values.AddFieldValue("Comments", this.Comments, FLEN_Comments);
        }

        protected override void SaveChildren(DbConnection con, DbTransaction tx, bool commitChanges) {
            base.SaveChildren(con, tx, commitChanges);
        }

        protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges) {
            base.DeleteChildren(con, tx, commitChanges);
        }
    }
}
