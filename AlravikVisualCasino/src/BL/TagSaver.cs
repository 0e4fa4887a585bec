/*
 * Replaces the stored tags for one Guid-keyed row and keeps one display row for it. SaveTags calls
 * Tag.ClearTags for the row, saves a new Tag copied from each supplied tag, and then upserts the
 * description and date range into TagDisplays. DeleteTags hands the row Guid to Tag.ClearAllTags.
 */
using System;
using System.Collections.Generic;
using GalnoBex.Data;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL
{
    public static class TagSaver
    {
        /// <summary>
        /// Reduces the date list to its earliest and latest values via DateTimeHelper before
        /// delegating; a null list throws at ToArray.
        /// </summary>
        public static void SaveTags(this List<ITag> tags, DbConnection connection, DbTransaction trans, string displayDescription, string entity, List<DateTime> dateTimes, Guid rowGuid)
        {
            DateTime[] dateTimeArray = dateTimes.ToArray();

            DateTime minDate = DateTimeHelper.GetMinDateTime(dateTimeArray);
            DateTime maxDate = DateTimeHelper.GetMaxDateTime(dateTimeArray);

            SaveTags (tags, connection, trans, displayDescription, entity, minDate, maxDate, rowGuid);
        }

        public static void SaveTags(this List<ITag> tags, DbConnection connection, DbTransaction trans, string displayDescription, string entity, DateTime minDate, DateTime maxDate, Guid rowGuid)
        {
            Tag.ClearTags(connection, trans, rowGuid);
            foreach (ITag tag in tags)
            {
                // Only TagString, Entity, Count, RowGuid and LookupRowGuid are carried into the
                // new Tag; no other field of the source tag is copied.
                new Tag()
                {
                    TagString = tag.TagString,
                    Entity = tag.Entity,
                    Count = tag.Count,
                    RowGuid = tag.RowGuid,
                    LookupRowGuid = tag.LookupRowGuid
                }.Save(connection, trans);
            }

            SaveTagDisplays(connection, trans, displayDescription, entity, minDate, maxDate, rowGuid);
        }

        static void SaveTagDisplays(DbConnection connection, DbTransaction trans, string displayDescription, string entity, DateTime minDate, DateTime maxDate, Guid rowGuid)
        {
            string description = displayDescription;
            // Without a description nothing is written, so any existing TagDisplays row stays as
            // it was.
            if (string.IsNullOrEmpty(displayDescription))
                return;

            // Truncates to 2000 characters, e.g. a 3000-character text keeps only its first 2000.
            if (displayDescription.Length > 2000)
                description = displayDescription.Substring(0, 2000);

            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                // Updates the rows for RowGuid when the count is above zero, otherwise inserts
                // one, so saving again does not add a second display row.
                command.CommandText = "\r\nDECLARE @Count as int\r\n\r\nSELECT @Count = COUNT(*)\r\nFROM TagDisplays\r\nWHERE RowGuid = @RowGuid\r\n\r\nIF (@Count > 0)\r\nBEGIN\r\n\tUPDATE TagDisplays SET DisplayDescription = @DisplayDescription, Entity = @Entity, MinDate = @MinDate, MaxDate = @MaxDate\r\n\tWHERE RowGuid = @RowGuid\r\nEND\r\nELSE\r\nBEGIN\r\n\tINSERT INTO TagDisplays (RowGuid, DisplayDescription, Entity, MinDate, MaxDate)\r\n\tVALUES (@RowGuid, @DisplayDescription, @Entity, @MinDate, @MaxDate)\r\nEND";

                ConnectionUtils.AddParameter(command, "RowGuid", rowGuid);
                ConnectionUtils.AddParameter(command, "DisplayDescription", description);
                ConnectionUtils.AddParameter(command, "Entity", entity);
                ConnectionUtils.AddParameter(command, "MinDate", minDate);
                ConnectionUtils.AddParameter(command, "MaxDate", maxDate);

                command.ExecuteNonQuery();
            }
        }

        public static void DeleteTags(DbConnection connection, DbTransaction trans, Guid rowGuid)
        {
            Tag.ClearAllTags(connection, trans, rowGuid);
        }
    }
}
