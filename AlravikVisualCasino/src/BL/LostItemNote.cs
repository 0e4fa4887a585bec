/*
 * Holds one row of LostItemNotes, a comment on a lost item, together with the display name of the
 * user who wrote it. The key, item, user, date and comment text are tracked and saved. CreatedBy
 * is only read, built by the SELECT from the Users join, and is never written back.
 * LostItem.GetNotes loads these rows filtered by item and ordered by creation date.
 */
using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
    public class LostItemNote : ILoaderGuid, ISelectQuery, ISaver, IDeleterGuid, ITrackChange, INote
    {
        public const string TableName = "LostItemNotes";

        public Guid RecordGuid { get => LostItemNoteGuid; set => LostItemNoteGuid = value; }

        public Guid LostItemNoteGuid { get => this.LostItemNoteGuidTrack.Value; set => this.LostItemNoteGuidTrack.Value = value; }

        public Guid LostItemGuid { get => this.LostItemGuidTrack.Value; set => this.LostItemGuidTrack.Value = value; }

        public Guid UserGuid { get => this.UserGuidTrack.Value; set => this.UserGuidTrack.Value = value; }

        public DateTime CreationDate { get => this.CreationDateTrack.Value; set => this.CreationDateTrack.Value = value; }

        public string? Comments { get => this.CommentsTrack.Value; set => this.CommentsTrack.Value = value; }

        /// <summary>
        /// Not tracked, so it takes no part in IsModified, parameter binding or the generated
        /// insert and update text.
        /// </summary>
        public string? CreatedBy
        {
            get;
            set;
        }

        private Track<Guid> LostItemNoteGuidTrack = new Track<Guid>("LostItemNoteGuid", true, Guid.Empty, Guid.Empty);
        private Track<Guid> LostItemGuidTrack = new Track<Guid>("LostItemGuid", false, Guid.Empty, Guid.Empty);
        private Track<Guid> UserGuidTrack = new Track<Guid>("UserGuid", false, Guid.Empty, Guid.Empty);
        /// <summary>
        /// The creation-date tracker is built with DateTime.Now, where the other trackers use fixed
        /// values.
        /// </summary>
        private Track<DateTime> CreationDateTrack = new Track<DateTime>("CreationDate", false, DateTime.Now, DateTime.MinValue);
        private Track<string?> CommentsTrack = new Track<string?>("Comments", false, "", null);
        private List<ITrack> trackers = new List<ITrack>();
        public LostItemNote()
        {
            trackers.Add(LostItemNoteGuidTrack);
            trackers.Add(LostItemGuidTrack);
            trackers.Add(UserGuidTrack);
            trackers.Add(CreationDateTrack);
            trackers.Add(CommentsTrack);

            // Starts empty rather than null until SetProperties fills it from the query.
            CreatedBy = "";
        }

        public string RecordFieldName => "LostItemNotes.LostItemNoteGuid";

        public static string GetSelectQuery()
        {
            // The inner join drops any note whose UserGuid has no Users row. A full name "Desk
            // Clerk" and user name "clerk1" give CreatedBy "Desk Clerk (clerk1)".
            return @"SELECT LostItemNotes.*, Users.FullName + ' (' + Users.UserName + ')' AS CreatedBy
FROM LostItemNotes
INNER JOIN Users
ON Users.UserGuid = LostItemNotes.UserGuid";
        }

        public string SelectQuery => GetSelectQuery();

        public void SetProperties(DbDataReader reader)
        {
            LostItemNoteGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "LostItemNoteGuid"));
            LostItemGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "LostItemGuid"));
            UserGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "UserGuid"));
            CreationDateTrack.InitValue(ReaderUtils.ReadDateTime(reader, "CreationDate"));
            CommentsTrack.InitValue(ReaderUtils.ReadString(reader, "Comments"));
            // Read from the computed column, not the table.
            CreatedBy = ReaderUtils.ReadString(reader, "CreatedBy");
        }

        public static string GetPropertiesSelectFrom()
        {
            // Same text as GetSelectQuery, but with a trailing newline so a WHERE clause can be
            // appended.
            return @"SELECT LostItemNotes.*, Users.FullName + ' (' + Users.UserName + ')' AS CreatedBy
FROM LostItemNotes
INNER JOIN Users
ON Users.UserGuid = LostItemNotes.UserGuid
";
        }

        /// <summary>
        /// Never set in this class, so it stays false unless a caller sets it.
        /// </summary>
        public bool IsNew { get; set; }

        public bool IsModified
        {
            get
            {
                foreach (ITrack tracker in trackers)
                {
                    if (tracker.IsChanged)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void SetParameters(DbCommand command)
        {
            foreach (ITrack tracker in trackers)
            {
                // The key is always bound. The other tracked columns are bound only when changed,
                // or all of them when IsNew is set.
                if ((tracker.IsChanged || IsNew) && !tracker.IsPrimary)
                {
                    tracker.AddParameter(command);
                }
                else if (tracker.IsPrimary)
                {
                    tracker.AddParameter(command);
                }
            }
        }

        public string InsertQuery
        {
            get
            {
                if (IsNew)
                {
                    // Assigns a key on first read for a new note that has none. Read this before
                    // SetParameters so the key is bound with that value.
                    if (LostItemNoteGuid.Equals(Guid.Empty))
                    {
                        LostItemNoteGuid = Guid.NewGuid();
                    }
                }
                return Track.GetInsertQuery(TableName, trackers);
            }
        }

        public string UpdateQuery
        {
            get
            {
                return Track.GetUpdateQuery(TableName, trackers);
            }
        }

        public bool CanDelete(out string reason, DbConnection connection, DbTransaction? trans)
        {
            // Deletion is never refused.
            reason = "";
            return true;
        }

        public string GetDeleteQuery(string guidParamName)
        {
            // Removes only this note row, matched by its own key.
            return $"DELETE FROM LostItemNotes WHERE LostItemNoteGuid = @{guidParamName}";
        }
    }
}
