/*
 * Represents one row of the Tags table, which links a tag string and entity to a row and a lookup
 * row, and provides the SQL helpers for tag-based search. Each column value lives in a Track<T>
 * registered in the trackers list, so loading, change detection, parameter binding and the
 * generated INSERT and UPDATE all walk that one list. A search runs in three steps:
 * CreateTagSearch writes the keywords into TagSearches under a search guid, GetWhere returns an
 * EXISTS clause matching tags against those rows, and ClearTagSearch removes them afterwards along
 * with any search rows more than a day old.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;
using GalnoBex;


namespace Alravik.VisualCasino.BL
{
    public class Tag : ILoaderGuid, ILoader, ISelectQuery, ISaver, IDeleterGuid, IDeleter, ITrackChange, ILockable, ITag
    {
        public const string TableName = "Tags";

        // ILoaderGuid
        public Guid RecordGuid
        {
            // Alias for TagGuid, giving guid-based loaders and deleters a common key name.
            get
            {
                return TagGuid;
            }
            set
            {
                TagGuid = value;
            }
        }

        // Field Trackers
        private Track<Guid> TagGuidTrack = new Track<Guid>("TagGuid", true, Guid.Empty, Guid.Empty);
        private Track<Guid> RowGuidTrack = new Track<Guid>("RowGuid", false, Guid.Empty, Guid.Empty);
        private Track<Guid> LookupRowGuidTrack = new Track<Guid>("LookupRowGuid", false, Guid.Empty, Guid.Empty);
        /// <summary>
        /// The Tag column is surfaced as TagString, because a C# member cannot share the name of
        /// its enclosing class.
        /// </summary>
        private Track<string> TagStringTrack = new Track<string>("Tag", false, "", null);
        private Track<string> EntityTrack = new Track<string>("Entity", false, "", null);
        private Track<int> CountTrack = new Track<int>("Count", false, 0, Int32.MinValue);
        /// <summary>
        /// Each tracker must be added here by the constructor; IsModified, SetParameters and the
        /// Track query builders see only listed trackers, so one left out would never be saved.
        /// </summary>
        private List<ITrack> trackers = new List<ITrack>();

        public Tag()
        {
            // A constructed tag starts as new; SetProperties overrides this when a row is loaded.
            IsNew = true;
            trackers.Add(TagGuidTrack);
            trackers.Add(RowGuidTrack);
            trackers.Add(LookupRowGuidTrack);
            trackers.Add(TagStringTrack);
            trackers.Add(EntityTrack);
            trackers.Add(CountTrack);
        }

        // Properties
        public Guid TagGuid
        {
            get
            {
                return TagGuidTrack.Value;
            }
            set
            {
                TagGuidTrack.Value = value;
            }
        }
        public Guid RowGuid
        {
            get
            {
                return RowGuidTrack.Value;
            }
            set
            {
                RowGuidTrack.Value = value;
            }
        }
        public Guid LookupRowGuid
        {
            get
            {
                return LookupRowGuidTrack.Value;
            }
            set
            {
                LookupRowGuidTrack.Value = value;
            }
        }
        public string TagString
        {
            get
            {
                return TagStringTrack.Value;
            }
            set
            {
                TagStringTrack.Value = value;
            }
        }
        public string Entity
        {
            get
            {
                return EntityTrack.Value;
            }
            set
            {
                EntityTrack.Value = value;
            }
        }
        public int Count
        {
            get
            {
                return CountTrack.Value;
            }
            set
            {
                CountTrack.Value = value;
            }
        }

        // ISelectQuery
        public string RecordFieldName
        {
            get
            {
                return TableName + "." + "TagGuid";
            }
        }
        /// <summary>
        /// One column per line with a leading comma from the second on; the names must match those
        /// SetProperties reads.
        /// </summary>
        public static string GetSelectList()
        {
            return
            TableName + "." + "TagGuid" + "\r\n" +
            ", " + TableName + "." + "RowGuid" + "\r\n" +
            ", " + TableName + "." + "LookupRowGuid" + "\r\n" +
            ", " + TableName + "." + "Tag" + "\r\n" +
            ", " + TableName + "." + "Entity" + "\r\n" +
            ", " + TableName + "." + "Count" + "\r\n";
        }
        public static string GetSelectQuery()
        {
            return "SELECT " + GetSelectList() + "\r\n" +
                "FROM " + TableName + "\r\n";
        }
        public string SelectQuery
        {
            get
            {
                return Tag.GetSelectQuery();
            }
        }
        /// <summary>
        /// Loads through InitValue rather than the Value setters the properties use. A row whose
        /// key reads as empty is marked new, so the next InsertQuery gives it a fresh guid.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            TagGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "TagGuid"));
            RowGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "RowGuid"));
            LookupRowGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "LookupRowGuid"));
            TagStringTrack.InitValue(ReaderUtils.ReadString(reader, "Tag"));
            EntityTrack.InitValue(ReaderUtils.ReadString(reader, "Entity"));
            CountTrack.InitValue(ReaderUtils.ReadInt(reader, "Count"));
            IsNew = TagGuid.Equals(Guid.Empty);
        }

        // ISaver
        public bool IsNew { get; set; }
        /// <summary>
        /// Stops at the first tracker reporting a change; with no changes it returns false.
        /// </summary>
        public bool IsModified
        {
            get
            {
                foreach (ITrack t in trackers)
                {
                    if (t.IsChanged)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Non-primary trackers are bound only when changed or when the record is new, and trackers
        /// marked primary on every call; the continue keeps a tracker from being added twice. An
        /// existing tag where only Count changed gets its primary trackers plus Count, while a new
        /// tag gets every tracker.
        /// </summary>
        public void SetParameters(DbCommand command)
        {
            foreach (ITrack t in trackers)
            {
                if (t.IsChanged || IsNew)
                {
                    if (t.IsPrimary == false)
                    {
                        t.AddParameter(command);
                        continue;
                    }
                }
                if (t.IsPrimary)
                {
                    t.AddParameter(command);
                }
            }
        }
        /// <summary>
        /// Reading this getter has a side effect: a new tag with no key is given a fresh guid. It
        /// must be read before SetParameters, or the bound key would still be the empty guid.
        /// </summary>
        public string InsertQuery
        {
            get
            {
                if (IsNew)
                {
                    if (TagGuid.Equals(Guid.Empty))
                    {
                        TagGuid = Guid.NewGuid();
                    }
                }
                return Track.GetInsertQuery(Tag.TableName, trackers);
            }
        }
        public string UpdateQuery
        {
            get
            {
                return Track.GetUpdateQuery(Tag.TableName, trackers);
            }
        }

        // IDeleterGuid, IDeleter
        public bool CanDelete(out string reason,
            DbConnection connection, DbTransaction trans)
        {
            // No dependency check is made; deletion is always allowed with an empty reason.
            reason = "";
            return true;
        }
        /// <summary>
        /// The caller chooses the parameter name and must bind the tag's guid to it.
        /// </summary>
        public string GetDeleteQuery(string guidParamName)
        {
            return @"
DELETE FROM Tags WHERE TagGuid = @" + guidParamName;
        }

        /// <summary>
        /// Splits the keyword string into tags through TagHelper, with entity Searcher and empty
        /// row guids, then stores them under the given search guid.
        /// </summary>
        public static void CreateTagSearch(DbConnection connection, DbTransaction trans, Guid searchGuid, string keywordList)
        {
            List<ITag> searchTags = new List<ITag>();
            TagHelper.AppendTags(searchTags, "Searcher", keywordList, Guid.Empty, Guid.Empty);
            Tag.CreateTagSearch(connection, trans, searchGuid, searchTags); 
        }

        public static void CreateTagSearch(DbConnection connection, DbTransaction trans, Guid searchGuid, List<ITag> searchTags)
        {
            Dictionary<string, object> paramList = new Dictionary<string, object>();
            paramList.Add("TagSearchGuid", searchGuid);
            string insertSql = "";
            int i = 0;
            foreach (ITag tag in searchTags)
            {
                insertSql += @"INSERT INTO TagSearches (TagSearchGuid, TagSearch)
VALUES (@TagSearchGuid, @TagSearch" + i + @")
";
                paramList.Add("TagSearch" + i.ToString(), tag.TagString);
                i++;
                if (i > 20)
                {
                    break;
                }
            }
            // An empty keyword list yields no SQL, so nothing is sent and the search guid has no
            // rows; a GetWhere clause using that guid then matches nothing.
            if (insertSql.Length == 0)
            {
                return;
            }
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = insertSql;
                ConnectionUtils.AddParameters(cmd, paramList);
                cmd.ExecuteNonQuery();
            }
        }

        public static Guid CreateTagSearch(DbConnection connection, DbTransaction trans, string keywordList)
        {
            Guid searchGuid = Guid.NewGuid();
            CreateTagSearch(connection, trans, searchGuid, keywordList);
            return searchGuid;
        }

        public static Guid CreateTagSearch(DbConnection connection, DbTransaction trans, List<ITag> searchTags)
        {
            Guid searchGuid = Guid.NewGuid();
            CreateTagSearch(connection, trans, searchGuid, searchTags);
            return searchGuid;
        }

        /// <summary>
        /// Removes this search's rows and, in the same batch, every TagSearches row created more
        /// than a day before the server's current time, so searches never cleared do not pile up.
        /// </summary>
        public static void ClearTagSearch(DbConnection connection, DbTransaction trans, Guid searchGuid)
        {
            string query =
                "DELETE TagSearches WHERE TagSearchGuid = @TagSearchGuid " +
                @"
DELETE TagSearches WHERE CreatedDate < GetDate() - 1
";
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = query;
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "TagSearchGuid";
                p.Value = searchGuid;
                cmd.Parameters.Add(p);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes only tags owned by the row; tags that point to it through LookupRowGuid stay.
        /// </summary>
        public static string ClearTagsQuery(string paramName)
        {
            return "DELETE Tags WHERE RowGUID = @" + paramName; 
        }
        public static void ClearTags(DbConnection connection, DbTransaction trans, Guid rowGuid)
        {
            string query = ClearTagsQuery("RowGuid");
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = query;
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "RowGuid";
                p.Value = rowGuid;
                cmd.Parameters.Add(p);
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Removes tags owned by the row, tags whose lookup target is the row, then the row's
        /// TagDisplays entries, all bound to one parameter.
        /// </summary>
        public static string ClearAllTagsQuery(string paramName)
        {
            return @"DELETE Tags WHERE RowGUID = @" + paramName + @" OR LookupRowGuid = @" + paramName + @"

DELETE TagDisplays WHERE RowGuid = @" + paramName + @"
";
        }
        public static void ClearAllTags(DbConnection connection, DbTransaction trans, Guid rowGuid)
        {
            string query = ClearAllTagsQuery("RowGuid");
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.Transaction = trans;
                cmd.CommandText = query;
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "RowGuid";
                p.Value = rowGuid;
                cmd.Parameters.Add(p);
                cmd.ExecuteNonQuery();
            }
        }
        public static string GetWhere(string parentRowName, bool hasClearanceGroups)
        {
            string o = "";
            string u = "";
            if (hasClearanceGroups)
            {
                // A tag then passes if it has no clearance entry (the left join gives NULL) or one
                // of its entries is for the given user; the join may yield several rows per tag,
                // and EXISTS needs only one.
                o = @"
    LEFT JOIN viewAllClearanceGroups
    ON viewAllClearanceGroups.ClearanceRowGuid = Tags.RowGuid
";
                u =  @"
    AND (viewAllClearanceGroups.ClearanceRowGUID IS NULL
	OR viewAllClearanceGroups.UserGuid = @UserGuidForClearanceGroups)
";
            }

            return
 " ( EXISTS ( SELECT Top 1 * " + @"
FROM Tags
    INNER JOIN TagSearches
    ON TagSearches.TagSearchGuid = @TagSearchGuid
    AND (Tags.Tag LIKE '%' + TagSearches.TagSearch + '%' OR SOUNDEX(Tags.Tag) = SOUNDEX(TagSearches.TagSearch))
    " + o
+                @"
WHERE Tags.LookupRowGuid = " + parentRowName + @"
" + u 
+ @"
) )";
        }

        public static string GetWhere(DbConnection connection, DbTransaction trans, string parentRowName, List<ITag> searchTags, bool hasClearanceGroups, out Guid searchGuid)
        {
            searchGuid = Tag.CreateTagSearch(connection, trans, searchTags);
            return GetWhere(parentRowName, hasClearanceGroups);
        }

        /// <summary>
        /// Numbers parameters from zero under the given prefix, one per tag, with no cap on the
        /// count.
        /// </summary>
        public static Dictionary<string, object> GetParameterList(string paramPrefix, List<ITag> searchTags)
        {
            Dictionary<string, object> paramList = new Dictionary<string, object>();
            int i = 0;
            foreach (ITag tag in searchTags)
            {
                paramList.Add(paramPrefix + i.ToString(), tag.TagString);
                i++;
            }
            return paramList;
        }

        //ILockable
        public bool Locked { get; set; }
        /// <summary>
        /// Uses the tag's guid as text; for a new tag this is the empty guid's text until
        /// InsertQuery assigns a key.
        /// </summary>
        public string LockString
        {
            get
            {
                return this.TagGuid.ToString();
            }
        }
    }
}
