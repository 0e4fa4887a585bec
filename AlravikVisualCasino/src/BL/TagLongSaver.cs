/*
 * Replaces the stored tags for one long-keyed row and keeps one display row for it. SaveTagLongs
 * first deletes the row's tags through TagLong.ClearTagLongs. It then saves a fresh TagLong for
 * each supplied tag and finally upserts the description and date range into TagLongDisplays, so
 * the clear must come before the inserts in the same transaction. DeleteTagLongs removes both the
 * tags and the display row.
 */
using System;
using System.Collections.Generic;
using GalnoBex.Data;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL
{
    public static class TagLongSaver
    {
        /// <summary>
        /// Reduces the date list to its earliest and latest values before delegating; a null list
        /// throws at ToArray.
        /// </summary>
        public static void SaveTagLongs(this List<ITagLong> tags, DbConnection connection, DbTransaction trans, string displayDescription, string entity, List<DateTime> dateTimes, long rowId)
        {
            DateTime[] dateTimeArray = dateTimes.ToArray();

            DateTime minDate = DateTimeHelper.GetMinDateTime(dateTimeArray);
            DateTime maxDate = DateTimeHelper.GetMaxDateTime(dateTimeArray);

            SaveTagLongs (tags, connection, trans, displayDescription, entity, minDate, maxDate, rowId);
        }

        public static void SaveTagLongs(this List<ITagLong> tags, DbConnection connection, DbTransaction trans, string displayDescription, string entity, DateTime minDate, DateTime maxDate, long rowId)
        {
            TagLong.ClearTagLongs(connection, trans, rowId);
            foreach (ITagLong tag in tags)
            {
                // A new instance starts with IsNew set, and the source tag's TagId is not copied,
                // so each save is a new row built from the five copied fields.
                new TagLong()
                {
                    TagString = tag.TagString,
                    Entity = tag.Entity,
                    Count = tag.Count,
                    RowId = tag.RowId,
                    LookupRowId = tag.LookupRowId
                }.Save(connection, trans);
            }

            SaveTagLongDisplays(connection, trans, displayDescription, entity, minDate, maxDate, rowId);
        }

        static void SaveTagLongDisplays(DbConnection connection, DbTransaction trans, string displayDescription, string entity, DateTime minDate, DateTime maxDate, long rowId)
        {
            string description = displayDescription;
            // A null or empty description writes nothing, leaving any existing display row for
            // this RowId unchanged.
            if (string.IsNullOrEmpty(displayDescription))
                return;

            // Longer text is cut to its first 2000 characters, e.g. a 2500-character description
            // keeps characters 0 to 1999.
            if (displayDescription.Length > 2000)
                description = displayDescription.Substring(0, 2000);

            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;

                // Counts the rows for RowId and updates them when there are any, otherwise inserts
                // one, so saving again does not add a second display row.
                command.CommandText = "\r\nDECLARE @Count as int\r\n\r\nSELECT @Count = COUNT(*)\r\nFROM TagLongDisplays\r\nWHERE RowId = @RowId\r\n\r\nIF (@Count > 0)\r\nBEGIN\r\n\tUPDATE TagLongDisplays SET DisplayDescription = @DisplayDescription, Entity = @Entity, MinDate = @MinDate, MaxDate = @MaxDate\r\n\tWHERE RowId = @RowId\r\nEND\r\nELSE\r\nBEGIN\r\n\tINSERT INTO TagLongDisplays (RowId, DisplayDescription, Entity, MinDate, MaxDate)\r\n\tVALUES (@RowId, @DisplayDescription, @Entity, @MinDate, @MaxDate)\r\nEND";

                ConnectionUtils.AddParameter(command, "RowId", rowId);
                ConnectionUtils.AddParameter(command, "DisplayDescription", description);
                ConnectionUtils.AddParameter(command, "Entity", entity);
                ConnectionUtils.AddParameter(command, "MinDate", minDate);
                ConnectionUtils.AddParameter(command, "MaxDate", maxDate);

                command.ExecuteNonQuery();
            }
        }

        public static void DeleteTagLongs(DbConnection connection, DbTransaction trans, long rowId)
        {
            // Deletes TagLongs rows whose RowId or LookupRowId matches, plus the TagLongDisplays
            // row for that RowId.
            TagLong.ClearAllTagLongs(connection, trans, rowId);
        }
    }
}
