/*
 * Holds one video record attached to an incident: a recording date, a tape colour, an identifier,
 * release and return dates, who released it, a released flag and comments. FetchIncidentVideoList
 * loads the videos of one incident through a stored procedure, and SetPropertiesWithReader turns
 * each row into an object, including a TapeColourName column read next to the TapeColourGUID.
 * AddFieldValues writes every field except that name, which changes only on a fetch, through
 * SetMetadataWithTapeColour or through its setter. The release and return dates are nullable and
 * start as null after Clear.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data; // CommandType, etc.
using System;
using Renronia;
using Renronia.Data; // ADOHelper classes

namespace Alravik.VisualCasino.BL {
    public class IncidentVideo : DbObject {
        /// <summary>
        /// Length limits passed to AddFieldValue for VideoIdentifier, ReleasedBy and Comments
        /// respectively.
        /// </summary>
        public const int FLEN_VideoIdentifier = 100;

        public const int FLEN_ReleasedBy = 100;

        public const int FLEN_Comments = 2048;

        private Guid incidentGUID;

        private DateTime videoDate;

        private Guid tapeColourGUID;

        private string videoIdentifier;

        /// <summary>
        /// Nullable; Clear sets it to null, and AddFieldValues passes the nullable value through as
        /// it stands.
        /// </summary>
        private DateTime? releaseDate;

        private string releasedBy;

        private DateTime? returnDate;

        /// <summary>
        /// Kept and written separately from ReleaseDate and ReturnDate; nothing in this class
        /// derives one from the others.
        /// </summary>
        private bool isReleased;

        private string comments;

        /// <summary>
        /// Display name for TapeColourGUID: it is read from fetched rows and set by
        /// SetMetadataWithTapeColour, but AddFieldValues does not write it.
        /// </summary>
        private string tapeColourName;

        public IncidentVideo() : 
                base() {
            // Names the table and key column for the base class; IncidentVideoGUID maps onto
            // RecordID.
            this.TableName = "IncidentVideos";
            this.RecordIDFieldName = "IncidentVideoGUID";
        }

        public Guid IncidentVideoGUID {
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

        public DateTime VideoDate {
            get {
                return videoDate;
            }
            set {
                videoDate = value;
            }
        }

        public Guid TapeColourGUID {
            get {
                return tapeColourGUID;
            }
            set {
                tapeColourGUID = value;
            }
        }

        public string VideoIdentifier {
            get {
                return videoIdentifier;
            }
            set {
                videoIdentifier = value;
            }
        }

        public DateTime? ReleaseDate {
            get {
                return releaseDate;
            }
            set {
                releaseDate = value;
            }
        }

        public string ReleasedBy {
            get {
                return releasedBy;
            }
            set {
                releasedBy = value;
            }
        }

        public DateTime? ReturnDate {
            get {
                return returnDate;
            }
            set {
                returnDate = value;
            }
        }

        public bool IsReleased {
            get {
                return isReleased;
            }
            set {
                isReleased = value;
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

        public string TapeColourName {
            get {
                return tapeColourName;
            }
            set {
                tapeColourName = value;
            }
        }

        /// <summary>
        /// Base fields first, then each column by name; the two optional dates go through
        /// Toolkit.ReadNullableDateTime into DateTime? properties, and IsReleased goes through
        /// SQLUtils.ReadLogicalInt to become a bool.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader) {
            base.SetPropertiesWithReader(reader);
            this.IncidentGUID = SQLUtils.ReadGuid(reader, "IncidentGUID");
            this.VideoDate = SQLUtils.ReadDateTime(reader, "VideoDate");
            this.TapeColourGUID = SQLUtils.ReadGuid(reader, "TapeColourGUID");
            this.VideoIdentifier = SQLUtils.ReadString(reader, "VideoIdentifier");
            this.ReleaseDate = Toolkit.ReadNullableDateTime(reader, "ReleaseDate");
            this.ReleasedBy = SQLUtils.ReadString(reader, "ReleasedBy");
            this.ReturnDate = Toolkit.ReadNullableDateTime(reader, "ReturnDate");
            this.IsReleased = SQLUtils.ReadLogicalInt(reader, "IsReleased");
            this.Comments = SQLUtils.ReadString(reader, "Comments");
            this.TapeColourName = SQLUtils.ReadString(reader, "TapeColourName");
        }

        /// <summary>
        /// Defaults for a new video: VideoDate is the local time of the call, both optional dates
        /// are null, IsReleased is false, and the tape colour is unset (Guid.Empty with an empty
        /// name).
        /// </summary>
        public override void Clear() {
            base.Clear();
            this.IncidentGUID = Guid.Empty;
            this.VideoDate = System.DateTime.Now;
            this.TapeColourGUID = Guid.Empty;
            this.VideoIdentifier = "";
            this.ReleaseDate = null;
            this.ReleasedBy = "";
            this.ReturnDate = null;
            this.IsReleased = false;
            this.Comments = "";
            this.TapeColourName = "";
        }

        /// <summary>
        /// Copies only the name and leaves TapeColourGUID untouched, so the caller sets the GUID
        /// separately to keep the pair matching; a null tapeColour throws.
        /// </summary>
        public void SetMetadataWithTapeColour(TapeColour tapeColour) {
            this.TapeColourName = tapeColour.TapeColourName;
        }

        public override void FetchChildren(DbConnection con, DbTransaction tx) {
            base.FetchChildren(con, tx);
        }

        public override void CommitChildren() {
            base.CommitChildren();
        }

        public static string GetPropertiesSelectFrom(int? maxResults) {
            return GetPropertiesSelect(maxResults) + "\n" +
                GetPropertiesFrom();
        }

        /// <summary>
        /// With maxResults 20 the text is "SELECT TOP 20 IncidentVideos.*"; with null there is no
        /// TOP and no row limit.
        /// </summary>
        public static string GetPropertiesSelect(int? maxResults) {
            string sSql;
            if (maxResults.HasValue)
                sSql = "SELECT TOP " + maxResults.Value.ToString();
            else
                sSql = "SELECT";
            sSql += @" IncidentVideos.*
";
            return sSql;
        }

        /// <summary>
        /// The alias matches the table name so the IncidentVideos.* prefix resolves against
        /// SearchIncidentVideos.
        /// </summary>
        public static string GetPropertiesFrom() {
            return @"FROM SearchIncidentVideos AS IncidentVideos
";
        }


        /// <summary>
        /// Builds one object per row returned by the FetchIncidentVideos procedure for the
        /// incident, within the caller's transaction; the list is empty when the incident has no
        /// videos.
        /// </summary>
        public static List<IncidentVideo> FetchIncidentVideoList(DbConnection connection, DbTransaction tx, Guid IncidentGUID) {
            List<IncidentVideo> objects = new List<IncidentVideo>();
            DbCommand command;
            DbDataReader reader;
            IncidentVideo theObject;
            command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "FetchIncidentVideos";
            SQLUtils.AddParameter(command, "@IncidentGUID", IncidentGUID);
            using (command) {
                using (reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        theObject = new IncidentVideo();
                        theObject.SetPropertiesWithReader(reader);
                        objects.Add(theObject);
                    }
                }
            }

            return objects;
        }

        /// <summary>
        /// Writes the base values and then each stored column; the three text columns carry their
        /// FLEN limits and the nullable dates go in as they stand.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values) {
            base.AddFieldValues(values);
            values.AddFieldValue("IncidentGUID", this.IncidentGUID);
            values.AddFieldValue("VideoDate", this.VideoDate);
            values.AddFieldValue("TapeColourGUID", this.TapeColourGUID);
            values.AddFieldValue("VideoIdentifier", this.VideoIdentifier, FLEN_VideoIdentifier);
            values.AddFieldValue("ReleaseDate", this.ReleaseDate);
            values.AddFieldValue("ReleasedBy", this.ReleasedBy, FLEN_ReleasedBy);
            values.AddFieldValue("ReturnDate", this.ReturnDate);
            values.AddFieldValue("IsReleased", this.IsReleased);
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
