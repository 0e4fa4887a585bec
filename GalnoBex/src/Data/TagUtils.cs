/*
 * Finds records that have no rows in Tags and saves tags for a batch of records with progress
 * reporting. GetNoTagObjectArrayByType chooses the generic GetNoTagObjectArray through reflection
 * from a runtime Type, which loads the untagged records through GetNoTagList. TagItems then saves
 * each record's tags, display text and date range through TagSaver under its RecordGuid, and it
 * checks for cancellation along the way.
 */
using GalnoBex.Threading;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace GalnoBex.Data
{
    public class TagUtils
    {
        public static object[] GetNoTagObjectArrayByType(DbConnection connection, DbTransaction trans, Type type)
        {
            var methodInfo = (System.Reflection.MethodInfo)null;

            // Only types implementing an interface named ILoaderGuid are queried; any other type
            // yields an empty array.
            if (type.GetInterface("ILoaderGuid") != null)
            {
                methodInfo = typeof(TagUtils).GetMethod("GetNoTagObjectArray");
            }
            else
            {
                return new object[] { };
            }

            // MakeGenericMethod throws if type does not meet the generic constraints. The TagUtils
            // instance is ignored because the target method is static.
            var result = methodInfo.MakeGenericMethod(type).Invoke(new TagUtils(), new object[] { connection, trans });

            return (object[])result;
        }

        public static object[] GetNoTagObjectArray<T>(DbConnection connection, DbTransaction trans)
            where T : ITagable, ILoader, ILoaderGuid, new()
        {
            var list = GetNoTagList<T>(connection, trans);

            // Copies into object[] for non-generic callers such as the reflection path above.
            var toReturn = new object[list.Count];
            list.ToArray().CopyTo(toReturn, 0);

            return toReturn;
        }

        public static List<T> GetNoTagList<T>(DbConnection connection, DbTransaction trans)
            where T : ITagable, ILoader, ILoaderGuid, new()
        {
            var obj = new T();

            // Records with no Tags row keyed by their own key survive the WHERE. SelectQuery must
            // end at its FROM clause, since a join and a WHERE are appended to it.
            string sql = obj.SelectQuery + @"
LEFT JOIN Tags
ON Tags.RowGuid = " + obj.RecordFieldName + @"
WHERE Tags.TagGuid IS NULL";

            return connection.GetList<T>(trans, sql);
        }

        public static void TagItems(DbConnection connection, DbTransaction trans, object[] tags, IProgressInc progress)
        {
            ThreadReporter.SetProgressTotal(progress, tags.Length);
            var entity = "items";
            if (tags.Length > 0)
            {
                // The first element's Entity names the whole batch in the progress text.
                entity = ((ITagable)tags[0]).Entity;
            }
            if (ThreadReporter.ProcessCancellation(progress))
            {
                return;
            }
            ThreadReporter.StartProgress(progress, "Tagging " + tags.Length.ToString() + " " + entity);

            for (int i = 0; i < tags.Length; i++)
            {
                var tagable = (ITagable)tags[i];
                // Both casts occur before the try, so every element must implement ITagable and
                // ILoaderGuid.
                var loaderGuid = (ILoaderGuid)(tags[i]);
                try
                {
                    // Cancellation is checked before each item, so a stop leaves earlier items
                    // saved in trans.
                    if (ThreadReporter.ProcessCancellation(progress))
                    {
                        return;
                    }

                    ThreadReporter.StartProgress(progress, "Start Tagging - " + tagable.ToString() + " - " + i.ToString());

                    tagable.GetTags().SaveTags(connection, trans, tagable.DisplayDescription, tagable.Entity, tagable.GetDateTimes(), loaderGuid.RecordGuid);

                    ThreadReporter.EndProgress(progress, "Done Renaming - " + tagable.ToString() + " - " + i.ToString());

                }
                catch (Exception ex)
                {
                    // A failing item is counted as an error and the loop moves on to the next one.
                    ThreadReporter.IncError(progress, "Error Renaming File - " + tagable.ToString() + " - " + i.ToString() + ": " + ex.Message);
                }
            }

            ThreadReporter.EndProgress(progress, "Done Renaming " + tags.Length.ToString());

        }

    }
}
