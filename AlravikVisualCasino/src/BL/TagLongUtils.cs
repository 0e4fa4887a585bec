/*
 * Finds objects with no tag rows yet and tags them in bulk against long row ids.
 * GetNoTagLongObjectArrayByType picks a generic loader by reflection and returns its results as an
 * object array. TagLongItems then walks that array, saving each object's tags under its RecordID
 * while reporting progress and honouring cancellation. The DbObject variants build the
 * untagged-row query here by joining TagLongs onto the type's own select.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using Renronia.Data;
using System.Reflection;
using GalnoBex.Data;
using GalnoBex.Threading;

namespace Alravik.VisualCasino.BL
{
    public partial class TagLongUtils
    {
        public static object[] GetNoTagLongObjectArrayByType(DbConnection connection, DbTransaction trans, Type type)
        {
            MethodInfo mi = null;

            // GetInterface matches by name, and MakeGenericMethod throws ArgumentException if the
            // type does not also meet GetNoTagLongObjectArray's constraints; other types get an
            // empty array.
            if (type.GetInterface("ILoaderID") != null)
                mi = typeof(TagLongUtils).GetMethod("GetNoTagLongObjectArray");
            else
                return new object[] { };

            return (object[])mi.MakeGenericMethod(type).Invoke(new TagLongUtils(), new object[] { connection, trans });
        }

        public static object[] GetNoTagLongObjectArray<T>(DbConnection connection, DbTransaction trans)
            where T : ITagableLong, ILoader, ILoaderID, new()
        {
            // Fully qualified to reach the library's TagLongUtils rather than this class of the
            // same name.
            List<T> objList = GalnoBex.Data.TagLongUtils.GetNoTagLongList<T>(connection, trans);

            object[] taggedObj = new object[objList.Count];
            objList.ToArray().CopyTo(taggedObj, 0);

            return taggedObj;
        }

        public static void TagLongItems(DbConnection connection, DbTransaction trans, object[] tags, IProgressInc progress)
        {
            ThreadReporter.SetProgressTotal(progress, tags.Length);

            string entity = "items";
            // The first element's Entity labels the progress message; an empty array falls back to
            // items.
            if (tags.Length > 0)
                entity = ((ITagableLong)tags[0]).Entity;

            if (ThreadReporter.ProcessCancellation(progress))
                return;

            ThreadReporter.StartProgress(progress, "Tagging " + tags.Length.ToString() + " " + entity);

            for (int i = 0; i < tags.Length; i++)
            {
                // Both casts sit outside the try, so an element lacking either interface ends the
                // whole run with InvalidCastException instead of being counted as an error.
                ITagableLong obj = (ITagableLong)tags[i];
                ILoaderID loader = (ILoaderID)tags[i];
                try
                {
                    // Checked before each item; returning here skips the closing EndProgress.
                    if (ThreadReporter.ProcessCancellation(progress))
                        return;


                    ThreadReporter.StartProgress(progress, "Start Tagging - " + obj.ToString() + " - " + i.ToString());
                    obj.GetTags().SaveTagLongs(connection, trans, obj.DisplayDescription, obj.Entity, obj.GetDateTimes(), loader.RecordID);

                    ThreadReporter.EndProgress(progress, "Done Renaming - " + obj.ToString() + " - " + i.ToString());
                }
                catch (Exception ex)
                {
                    // A failing item is counted as an error and the loop moves on, so one bad
                    // record does not stop the rest.
                    ThreadReporter.IncError(progress, "Error Renaming File - " + obj.ToString() + " - " + i.ToString() + ": " + ex.Message);
                }
            }
            ThreadReporter.EndProgress(progress, "Done Renaming " + tags.Length.ToString());
        }


        public static object[] GetNoTagLongObjectArrayDbObject<T>(DbConnection connection, DbTransaction trans)
            where T : DbObject, ITagableLong, ISelectQuery, new()
        {
            List<object> objList = TagLongUtils.GetNoTagLongListDbObject<T>(connection, trans);

            object[] taggedObj = new object[objList.Count];
            objList.ToArray().CopyTo(taggedObj, 0);

            return taggedObj;
        }


        public static List<object> GetNoTagLongListDbObject<T>(DbConnection connection, DbTransaction trans)
            where T : DbObject, ITagableLong, ISelectQuery, new()
        {

            T newObj = new T();

            string outerRecIDName = newObj.RecordIDFieldName;
            // Qualifies the id column with the table name unless it already has a TableName. or
            // [TableName]. prefix, compared case-insensitively; e.g. table Games with field GameId
            // gives Games.GameId.
            if (!outerRecIDName.ToUpper().Contains(newObj.TableName.ToUpper() + "."))
                if (!outerRecIDName.ToUpper().Contains("[" + newObj.TableName.ToUpper() + "]."))
                    outerRecIDName = newObj.TableName + "." + newObj.RecordIDFieldName;

            string outerSelectQuery = newObj.SelectQuery;
            // Rows with no matching TagLongs.RowId come back with a null TagId and are kept. The
            // text is appended as is, so SelectQuery must end at its FROM list with no WHERE of
            // its own.
            outerSelectQuery +=
"\r\nLEFT JOIN TagLongs\r\nON TagLongs.RowId = " + outerRecIDName + "\r\nWHERE TagLongs.TagId IS NULL\r\nAND " + outerRecIDName + " IS NOT NULL\r\n";

            return DbObject.GetList<T>(connection, trans, outerSelectQuery);
        }

    }
}
