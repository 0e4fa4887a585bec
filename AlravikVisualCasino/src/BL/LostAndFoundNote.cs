/*
 * Represents a text note on a lost-and-found record, stored in LostAndFoundNotes through the
 * DbObject base. AddFieldValues writes the record link, the author's user key and the text.
 * GetPropertiesSelectFrom joins Users to build a display name, which SetPropertiesWithReader reads
 * into CreatedBy.
 */
using System;
using System.Data.Common;

using Renronia.Data;

namespace Alravik.VisualCasino.BL {

    public class LostAndFoundNote : DbObject, INote {

        #region Private Fields

        private Guid lostAndFoundGuid;

        private Guid userGuid;

        private DateTime creationDate;

        /// <summary>
        /// Filled only from the query's computed CreatedBy column, in the form FullName (UserName);
        /// it is never written back.
        /// </summary>
        private string createdBy;

        private string comments;

        #endregion // Private Fields

        #region Public Properties

        public Guid LostAndFoundNoteGuid {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid LostAndFoundGuid {
            get { return lostAndFoundGuid; }
            set { lostAndFoundGuid = value; }
        }

        public Guid UserGuid {
            get { return userGuid; }
            set { userGuid = value; }
        }

        public DateTime CreationDate {
            get { return creationDate; }
            set { creationDate = value; }
        }

        public string CreatedBy {
            get { return createdBy; }
            set { createdBy = value; }
        }

        public string Comments {
            get { return comments; }
            set { comments = value; }
        }

        #endregion // Public Properties

        #region Constructors

        /// <summary>
        /// Clear first sets the defaults. The note is then marked new and modified and bound to the
        /// LostAndFoundNotes table and its key column.
        /// </summary>
        public LostAndFoundNote() {
            Clear();
            IsModified = true;
            InDatabase = false;
            tableName = "LostAndFoundNotes";
            recordIDFieldName = "LostAndFoundNoteGuid";
        }

        #endregion // Constructors

        #region Public Methods

        /// <summary>
        /// CreationDate becomes the current local time, and the text fields become empty strings
        /// rather than null.
        /// </summary>
        public override void Clear() {
            base.Clear();
            lostAndFoundGuid = Guid.Empty;
            userGuid = Guid.Empty;
            creationDate = DateTime.Now;
            createdBy = "";
            comments = "";
        }

        #endregion // Public Methods

        #region Protected Methods

        /// <summary>
        /// CreationDate and CreatedBy are not among the fields passed here.
        /// </summary>
        protected override void AddFieldValues(FieldValuesList values) {
            base.AddFieldValues(values);
            values.AddFieldValue("LostAndFoundGuid", lostAndFoundGuid);
            values.AddFieldValue("UserGuid", userGuid);
            values.AddFieldValue("Comments", comments);
        }

        #endregion // Protected Methods

        #region Public Static Methods

        /// <summary>
        /// The INNER JOIN leaves out notes whose UserGuid has no Users row. Example: a FullName of
        /// Guest Desk and a UserName of desk1 give CreatedBy Guest Desk (desk1).
        /// </summary>
        public static string GetPropertiesSelectFrom() {
            string retVal =
@"SELECT LostAndFoundNotes.*, Users.FullName + ' (' + Users.UserName + ')' AS CreatedBy
FROM LostAndFoundNotes
INNER JOIN Users
ON Users.UserGuid = LostAndFoundNotes.UserGuid
";

            return retVal;
        }

        #endregion // Public Static Methods

        #region Public Methods

        /// <summary>
        /// Needs a reader from GetPropertiesSelectFrom, because the CreatedBy column exists only in
        /// that query.
        /// </summary>
        public override void SetPropertiesWithReader(DbDataReader reader) {
            base.SetPropertiesWithReader(reader);
            lostAndFoundGuid = SQLUtils.ReadGuid(reader, "LostAndFoundGuid");
            userGuid = SQLUtils.ReadGuid(reader, "UserGuid");
            creationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
            createdBy = SQLUtils.ReadString(reader, "CreatedBy");
            comments = SQLUtils.ReadString(reader, "Comments");
        }

        #endregion // Public Methods
    }
}
