/*
 * Finds records of a given type that have no TagLongs rows yet, and tags them.
 * GetNoTagLongObjectArrayByType uses reflection to call the generic loader for a runtime Type.
 * That loader appends a LEFT JOIN on TagLongs to the type's select query and keeps only rows
 * without a match. TagLongItems then saves tags for each of those objects through TagLongSaver,
 * and reports progress, cancellation and per-item errors through ThreadReporter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.Common;

namespace GalnoBex.Data
{
    public class TagLongUtils
    {
        public static object[] GetNoTagLongObjectArrayByType(DbConnection connection, DbTransaction trans, Type type)
        {
            // Get the generic type definition first
            System.Reflection.MethodInfo method = null;
            // Types that do not implement ILoaderID get an empty array instead of a reflection
            // call.
            if (type.GetInterface(nameof(ILoaderID)) != null)
            {
                method = typeof(TagLongUtils).GetMethod(nameof(GetNoTagLongObjectArray));
            }
            else
            {
                return new object[0];
            }

            // MakeGenericMethod throws ArgumentException if the type does not meet
            // GetNoTagLongObjectArray's constraints; the instance passed to Invoke is ignored
            // because the method is static.
            return (object[])method.MakeGenericMethod(type).Invoke(new TagLongUtils(), new object[] { connection, trans });
        }

        public static object[] GetNoTagLongObjectArray<T>(DbConnection connection, DbTransaction trans)
            where T: ITagableLong, ILoader, ILoaderID, new()
        {
            List<T> list = GetNoTagLongList<T>(connection, trans);
            object[] objects = new object[list.Count];
            // Copies the items into an object[] so they can pass back through the untyped
            // reflection call.
            list.ToArray().CopyTo(objects, 0);
            return objects;
        }

        public static List<T> GetNoTagLongList<T>(DbConnection connection, DbTransaction trans) where T : ITagableLong, ILoader, ILoaderID, new()
        {
            T item = new T();
            // The join and WHERE are appended after the type's select query, so that query must
            // end without its own WHERE or ORDER BY.
            string query = item.SelectQuery;
            query += @"
LEFT JOIN TagLongs
ON TagLongs.RowId = " + item.RecordFieldName + @"
WHERE TagLongs.TagId IS NULL";

            return LoadableExtensions.GetList<T>(connection, trans, query, 5000);
        }

        /// <summary>
        /// Each element must implement both ITagableLong and ILoaderID; the casts sit outside the
        /// try, so an element of the wrong type ends the loop with an exception instead of being
        /// counted as an error.
        /// </summary>
        public static void TagLongItems(DbConnection connection, DbTransaction trans, object[] tags, Threading.IProgressInc progress)
        {
            Threading.ThreadReporter.SetProgressTotal(progress, tags.Length);
            string what = "items";
            if (tags.Length > 0)
            {
                // The first item's entity names the whole batch in the progress message.
                what = ((ITagableLong)tags[0]).Entity;
            }

            // Cancellation returns at once and skips the closing EndProgress call.
            if (Threading.ThreadReporter.ProcessCancellation(progress)) return;

            Threading.ThreadReporter.StartProgress(progress, "Tagging " + tags.Length.ToString() + " " + what);

            for (int index = 0; index < tags.Length; index++)
            {
                ITagableLong tagable = (ITagableLong)tags[index];
                ILoaderID loader = (ILoaderID)tags[index];
                try
                {
                    if (Threading.ThreadReporter.ProcessCancellation(progress)) return;
                    Threading.ThreadReporter.StartProgress(progress, "Start Tagging - " + tagable.ToString() + " - " + index.ToString());

                    TagLongSaver.SaveTagLongs(tagable.GetTags(), connection, trans,
                        tagable.DisplayDescription, tagable.Entity,
                        tagable.GetDateTimes(),
                        loader.RecordID);

                    Threading.ThreadReporter.EndProgress(progress, "Done Renaming - " + tagable.ToString() + " - " + index.ToString());
                }
                catch (Exception ex)
                {
                    // A failure while saving one item is counted as an error, and the loop moves
                    // on to the next item.
                    Threading.ThreadReporter.IncError(progress, "Error Renaming File - " + tagable.ToString() + " - " + index.ToString() + ": " + ex.Message);
                }
            }

            Threading.ThreadReporter.EndProgress(progress, "Done Renaming " + tags.Length.ToString());
        }
    }
}
