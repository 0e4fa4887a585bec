/*
 * Stores a comment on a found item in FoundItemNotes, tied to the user who wrote it. Only the item
 * GUID, user GUID and comment text are passed on save. The CreatedBy display name comes from the
 * select query's join to Users and is read back by SetPropertiesWithReader.
 */
using System;
using System.Data.Common;

using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    public class FoundItemNote : DbObject, INote
    {
        private Guid foundItemGuid;
        private Guid userGuid;
        private DateTime creationDate;
        private String createdBy;
        private String comments;


        public Guid FoundItemNoteGuid
        {
            get { return RecordID; }
            set { RecordID = value; }
        }

        public Guid FoundItemGuid
        {
            get { return foundItemGuid; }
            set { foundItemGuid = value; }
        }

        public Guid UserGuid
        {
            get { return userGuid; }
            set { userGuid = value; }
        }

        public DateTime CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }

        public String CreatedBy
        {
            get { return createdBy; }
            set { createdBy = value; }
        }

        public String Comments
        {
            get { return comments; }
            set { comments = value; }
        }


        public FoundItemNote()
        {
            Clear();
            IsModified = true;
            InDatabase = false;
            tableName = "FoundItemNotes";
            recordIDFieldName = "FoundItemNoteGuid";
        }

        public override void Clear()
        {
            base.Clear();

            foundItemGuid = Guid.Empty;
            userGuid = Guid.Empty;
            // A new note gets the current local time, but AddFieldValues does not pass
            // CreationDate.
            creationDate = DateTime.Now;
            createdBy = "";
            comments = "";
        }

        protected override void AddFieldValues(FieldValuesList values)
        {
            base.AddFieldValues(values);

            values.AddFieldValue("FoundItemGuid", foundItemGuid);
            values.AddFieldValue("UserGuid", userGuid);
            values.AddFieldValue("Comments", comments);
        }

        public static string GetPropertiesSelectFrom()
        {
            // CreatedBy is built from FullName followed by UserName in parentheses. The inner join
            // drops any note whose UserGuid has no Users row.
            string sql = @"SELECT FoundItemNotes.*, Users.FullName + ' (' + Users.UserName + ')' AS CreatedBy
FROM FoundItemNotes
INNER JOIN Users
ON Users.UserGuid = FoundItemNotes.UserGuid
";
            return sql;
        }


        public override void SetPropertiesWithReader(DbDataReader reader)
        {
            base.SetPropertiesWithReader(reader);

            // Column names must match GetPropertiesSelectFrom, including the CreatedBy alias from
            // the join.
            foundItemGuid = SQLUtils.ReadGuid(reader, "FoundItemGuid");
            userGuid = SQLUtils.ReadGuid(reader, "UserGuid");
            creationDate = SQLUtils.ReadDateTime(reader, "CreationDate");
            createdBy = SQLUtils.ReadString(reader, "CreatedBy");
            comments = SQLUtils.ReadString(reader, "Comments");
        }
    }
}
