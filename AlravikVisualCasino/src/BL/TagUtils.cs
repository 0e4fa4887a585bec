/*
 * Finds Guid-keyed objects that have no tag rows and tags them in bulk. GetNoTagObjectArrayByType
 * chooses by reflection between the library's ILoaderGuid loader and a query built here for
 * DbObject subclasses, and returns an object array. TagItems and TagItemsDbObject then walk such
 * an array, saving each object's tags under its row Guid with progress reporting, per-item error
 * counting and cancellation checks. They differ only in where the Guid is read.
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
    public partial class TagUtils
    {
        /// <summary>
        /// Walks up the base-type chain: true once an ancestor is DbObject, false on reaching a
        /// type whose base is object. E.g. for A : B and B : DbObject it recurses from A to B and
        /// returns true. An interface or object itself has a null BaseType and throws
        /// NullReferenceException.
        /// </summary>
        public static bool IsDbObject(Type type)
        {
            if (type.BaseType.Equals(typeof(object)))
                return false;

            if (type.BaseType.Equals(typeof(DbObject)))
                return true;

            return IsDbObject(type.BaseType);
        }

        public static object[] GetNoTagObjectArrayByType(DbConnection connection, DbTransaction trans, Type type)
        {
            MethodInfo mi = null;

            // ILoaderGuid, matched by interface name, is tried first, so a DbObject subclass that
            // also implements it uses the library loader; types matching neither get an empty
            // array.
            if (type.GetInterface("ILoaderGuid") != null)
                mi = typeof(TagUtils).GetMethod("GetNoTagObjectArray");
            else
            {
                if (IsDbObject(type))
                    mi = typeof(TagUtils).GetMethod("GetNoTagObjectArrayDbObject");
                else
                    return new object[] { };
            }

            // MakeGenericMethod throws ArgumentException if the type fails the chosen method's
            // constraints; the instance passed to Invoke is ignored because the method is static.
            return (object[])mi.MakeGenericMethod(type).Invoke(new TagUtils(), new object[] { connection, trans });
        }

        public static object[] GetNoTagObjectArray<T>(DbConnection connection, DbTransaction trans)
            where T : ITagable, ILoader, ILoaderGuid, new()
        {
            // Fully qualified so the call reaches the library's TagUtils, not this class of the
            // same name.
            List<T> objList = GalnoBex.Data.TagUtils.GetNoTagList<T>(connection, trans);

            object[] taggedObj = new object[objList.Count];
            objList.ToArray().CopyTo(taggedObj, 0);

            return taggedObj;
        }

        public static void TagItems(DbConnection connection, DbTransaction trans, object[] tags, IProgressInc progress)
        {
            ThreadReporter.SetProgressTotal(progress, tags.Length);

            string entity = "items";
            // Labels the progress with the first element's Entity, or items when the array is
            // empty.
            if (tags.Length > 0)
                entity = ((ITagable)tags[0]).Entity;

            if (ThreadReporter.ProcessCancellation(progress))
                return;

            ThreadReporter.StartProgress(progress, "Tagging " + tags.Length.ToString() + " " + entity);

            for (int i = 0; i < tags.Length; i++)
            {
                ITagable obj = (ITagable)tags[i];
                // The casts run before the try, so an element missing ITagable or ILoaderGuid
                // aborts the loop with InvalidCastException rather than being counted as an error.
                ILoaderGuid loader = (ILoaderGuid)tags[i];
                try
                {
                    // Checked per item; a cancel returns at once and skips the closing
                    // EndProgress.
                    if (ThreadReporter.ProcessCancellation(progress))
                        return;

                    ThreadReporter.StartProgress(progress, "Start Tagging - " + obj.ToString() + " - " + i.ToString());
                    obj.GetTags().SaveTags(connection, trans, obj.DisplayDescription, obj.Entity, obj.GetDateTimes(), loader.RecordGuid);

                    ThreadReporter.EndProgress(progress, "Done Renaming - " + obj.ToString() + " - " + i.ToString());
                }
                catch (Exception ex)
                {
                    // Any exception from saving one item is counted and the loop carries on with
                    // the next.
                    ThreadReporter.IncError(progress, "Error Renaming File - " + obj.ToString() + " - " + i.ToString() + ": " + ex.Message);
                }
            }
            ThreadReporter.EndProgress(progress, "Done Renaming " + tags.Length.ToString());
        }


        public static object[] GetNoTagObjectArrayDbObject<T>(DbConnection connection, DbTransaction trans)
            where T : DbObject, ITagable, ISelectQuery, new()
        {
            List<object> objList = TagUtils.GetNoTagListDbObject<T>(connection, trans);

            object[] taggedObj = new object[objList.Count];
            objList.ToArray().CopyTo(taggedObj, 0);

            return taggedObj;
        }

        public static List<object> GetNoTagListDbObject<T>(DbConnection connection, DbTransaction trans)
            where T : DbObject, ITagable, ISelectQuery, new()
        {

            T newObj = new T();

            string outerRecIDName = newObj.RecordIDFieldName;
            // Prefixes the id column with TableName unless it already carries TableName. or
            // [TableName]., ignoring case; e.g. table Games with field GameGuid becomes
            // Games.GameGuid, while [Games].GameGuid is kept as is.
            if (!outerRecIDName.ToUpper().Contains(newObj.TableName.ToUpper() + "."))
                if (!outerRecIDName.ToUpper().Contains("[" + newObj.TableName.ToUpper() + "]."))
                    outerRecIDName = newObj.TableName + "." + newObj.RecordIDFieldName;

            string outerSelectQuery = newObj.SelectQuery;
            // Keeps only rows with no matching Tags.RowGuid. Because this is appended to
            // SelectQuery, that query must end at its FROM list with no WHERE.
            outerSelectQuery +=
"\r\nLEFT JOIN Tags\r\nON Tags.RowGuid = " + outerRecIDName + "\r\nWHERE Tags.TagGuid IS NULL\r\nAND " + outerRecIDName + " IS NOT NULL\r\n";

            return DbObject.GetList<T>(connection, trans, outerSelectQuery);
        }

        public static void TagItemsDbObject(DbConnection connection, DbTransaction trans, object[] tags, IProgressInc progress)
        {
            ThreadReporter.SetProgressTotal(progress, tags.Length);

            string entity = "items";
            if (tags.Length > 0)
                entity = ((ITagable)tags[0]).Entity;

            if (ThreadReporter.ProcessCancellation(progress))
                return;

            ThreadReporter.StartProgress(progress, "Tagging " + tags.Length.ToString() + " " + entity);

            for (int i = 0; i < tags.Length; i++)
            {
                ITagable obj = (ITagable)tags[i];
                // The row Guid comes from DbObject.RecordID here instead of
                // ILoaderGuid.RecordGuid; as in TagItems, the casts are outside the try.
                DbObject dbObj = (DbObject)tags[i];
                try
                {
                    if (ThreadReporter.ProcessCancellation(progress))
                        return;

                    ThreadReporter.StartProgress(progress, "Start Tagging - " + obj.ToString() + " - " + i.ToString());
                    obj.GetTags().SaveTags(connection, trans, obj.DisplayDescription, obj.Entity, obj.GetDateTimes(), dbObj.RecordID);

                    ThreadReporter.EndProgress(progress, "Done Renaming - " + obj.ToString() + " - " + i.ToString());
                }
                catch (Exception ex)
                {
                    ThreadReporter.IncError(progress, "Error Renaming File - " + obj.ToString() + " - " + i.ToString() + ": " + ex.Message);
                }
            }
            ThreadReporter.EndProgress(progress, "Done Renaming " + tags.Length.ToString());
        }
    }
}
