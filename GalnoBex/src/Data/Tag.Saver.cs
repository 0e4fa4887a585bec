/*
 * Stores a record's search tags and its display summary inside the caller's transaction. The
 * overload that takes a list of dates reduces them to a minimum and a maximum through
 * DateTimeHelper. The main overload then deletes the stored tags for rowGuid, inserts a fresh Tag
 * for each input and finally writes the TagDisplays row. DeleteTags removes the tags and the
 * display row together.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GalnoBex.Data
{
    public static class TagSaver
    {
        public static void SaveTags(this List<ITag> tags, DbConnection connection, DbTransaction trans, string displayDescription, string entity, List<DateTime> dateTimes, Guid rowGuid)
        {
            var dateTimeArr = dateTimes.ToArray();
            var minDate = Utils.DateTimeHelper.GetMinDateTime(dateTimeArr);
            var maxDate = Utils.DateTimeHelper.GetMaxDateTime(dateTimeArr);

            SaveTags(tags, connection, trans, displayDescription, entity, minDate, maxDate, rowGuid);
        }

        public static void SaveTags(this List<ITag> tags, DbConnection connection, DbTransaction trans, string displayDescription, string entity, DateTime minDate, DateTime maxDate, Guid rowGuid)
        {
            // Clearing first makes the save a replacement. Doing it after the loop would also
            // delete the new tags whose RowGuid equals rowGuid.
            Tag.ClearTags(connection, trans, rowGuid);

            foreach (var tag in tags)
            {
                // Only content fields are copied. TagGuid stays empty, so each copy is new and
                // Tag.InsertQuery gives it a fresh Guid.
                var newTag = new Tag()
                {
                    TagString = tag.TagString,
                    Entity = tag.Entity,
                    Count = tag.Count,
                    RowGuid = tag.RowGuid,
                    LookupRowGuid = tag.LookupRowGuid
                };

                newTag.Save(connection, trans);
            }


            SaveTagDisplays(connection, trans, displayDescription, entity, minDate, maxDate, rowGuid);
        }


        private static void SaveTagDisplays(DbConnection connection, DbTransaction trans, string displayDescription, string entity, DateTime minDate, DateTime maxDate, Guid rowGuid)
        {
            var desc = displayDescription;
            // A null or empty description skips the display write, and any existing TagDisplays
            // row for rowGuid is left as it was.
            if (string.IsNullOrEmpty(displayDescription))
            {
                return;
            }

            // Long descriptions are cut to 2000 characters; for example, a 2500-character text
            // stores its first 2000.
            if (displayDescription.Length > 2000)
            {
                desc = displayDescription.Substring(0, 2000);
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                // Update-or-insert keyed on RowGuid: a count above zero updates the existing row,
                // otherwise one row is inserted.
                command.CommandText = @"
DECLARE @Count as int

SELECT @Count = COUNT(*)
FROM TagDisplays
WHERE RowGuid = @RowGuid

IF (@Count > 0)
BEGIN
	UPDATE TagDisplays SET DisplayDescription = @DisplayDescription, Entity = @Entity, MinDate = @MinDate, MaxDate = @MaxDate
	WHERE RowGuid = @RowGuid
END
ELSE
BEGIN
	INSERT INTO TagDisplays (RowGuid, DisplayDescription, Entity, MinDate, MaxDate)
	VALUES (@RowGuid, @DisplayDescription, @Entity, @MinDate, @MaxDate)
END";

                ConnectionUtils.AddParameter(command, "RowGuid", rowGuid);
                ConnectionUtils.AddParameter(command, "DisplayDescription", desc);
                ConnectionUtils.AddParameter(command, "Entity", entity);
                ConnectionUtils.AddParameter(command, "MinDate", minDate);
                ConnectionUtils.AddParameter(command, "MaxDate", maxDate);

                command.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Unlike the clear inside SaveTags, this also drops tags that point at rowGuid through
        /// LookupRowGuid, and the TagDisplays row.
        /// </summary>
        public static void DeleteTags(DbConnection connection, DbTransaction trans, Guid rowGuid)
        {
            Tag.ClearAllTags(connection, trans, rowGuid);
        }
    }
}
