/*
 * Stores a record's search tags and display summary, keyed by a long row id, inside the caller's
 * transaction. The list-of-dates overload reduces the dates to a minimum and a maximum through
 * DateTimeHelper. The main overload then deletes the stored TagLongs for rowId, inserts a copy of
 * each input and finally writes the TagLongDisplays row. DeleteTagLongs removes tags and the
 * display row together.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GalnoBex.Data
{
    public static class TagLongSaver
    {
        public static void SaveTagLongs(this List<ITagLong> tags, DbConnection connection, DbTransaction trans, string displayDescription, string entity, List<DateTime> dateTimes, long rowId)
        {
            var dateTimeArr = dateTimes.ToArray();
            var minDate = Utils.DateTimeHelper.GetMinDateTime(dateTimeArr);
            var maxDate = Utils.DateTimeHelper.GetMaxDateTime(dateTimeArr);

            SaveTagLongs(tags, connection, trans, displayDescription, entity, minDate, maxDate, rowId);
        }

        public static void SaveTagLongs(this List<ITagLong> tags, DbConnection connection, DbTransaction trans, string displayDescription, string entity, DateTime minDate, DateTime maxDate, long rowId)
        {
            // Clearing before inserting makes this a replacement. Clearing afterwards would also
            // remove the new rows whose RowId equals rowId.
            TagLong.ClearTagLongs(connection, trans, rowId);

            foreach (var TagLong in tags)
            {
                // TagId is not copied, so each copy is new and its id comes from the database on
                // insert.
                var newTagLong = new TagLong()
                {
                    TagString = TagLong.TagString,
                    Entity = TagLong.Entity,
                    Count = TagLong.Count,
                    RowId = TagLong.RowId,
                    LookupRowId = TagLong.LookupRowId
                };

                // Save is given the same connection and transaction as the clear, so the delete
                // and the inserts commit or roll back together.
                newTagLong.Save(connection, trans);
            }


            SaveTagLongDisplays(connection, trans, displayDescription, entity, minDate, maxDate, rowId);
        }


        private static void SaveTagLongDisplays(DbConnection connection, DbTransaction trans, string displayDescription, string entity, DateTime minDate, DateTime maxDate, long rowId)
        {
            var desc = displayDescription;
            // A null or empty description skips the display write, leaving any existing
            // TagLongDisplays row unchanged.
            if (string.IsNullOrEmpty(displayDescription))
            {
                return;
            }

            // For example, a 2500-character description is stored as its first 2000 characters.
            if (displayDescription.Length > 2000)
            {
                desc = displayDescription.Substring(0, 2000);
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                // Count-then-branch upsert on RowId: an existing row is updated, otherwise one row
                // is inserted.
                command.CommandText = @"
DECLARE @Count as int

SELECT @Count = COUNT(*)
FROM TagLongDisplays
WHERE RowId = @RowId

IF (@Count > 0)
BEGIN
	UPDATE TagLongDisplays SET DisplayDescription = @DisplayDescription, Entity = @Entity, MinDate = @MinDate, MaxDate = @MaxDate
	WHERE RowId = @RowId
END
ELSE
BEGIN
	INSERT INTO TagLongDisplays (RowId, DisplayDescription, Entity, MinDate, MaxDate)
	VALUES (@RowId, @DisplayDescription, @Entity, @MinDate, @MaxDate)
END";

                ConnectionUtils.AddParameter(command, "RowId", rowId);
                ConnectionUtils.AddParameter(command, "DisplayDescription", desc);
                ConnectionUtils.AddParameter(command, "Entity", entity);
                ConnectionUtils.AddParameter(command, "MinDate", minDate);
                ConnectionUtils.AddParameter(command, "MaxDate", maxDate);

                command.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Besides tags owned by rowId, this removes tags referring to it through LookupRowId and
        /// its display row.
        /// </summary>
        public static void DeleteTagLongs(DbConnection connection, DbTransaction trans, long rowId)
        {
            TagLong.ClearAllTagLongs(connection, trans, rowId);
        }
    }
}
