/*
 * Maps one row of the Tags table, holding each column in a change-tracking Track, and supplies the
 * select, insert, update and delete SQL its loader, saver and deleter interfaces ask for. Static
 * helpers act on sets of rows. They clear a record's tags and write a keyword search into
 * TagSearches under one search Guid. They also build an EXISTS fragment that matches a parent
 * row's tags against that search by substring or SOUNDEX. The search rows must exist before a
 * query using the fragment runs, and ClearTagSearch deletes them again along with any left over
 * from earlier searches.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GalnoBex.Data
{
    public class Tag : ILoaderGuid, ILoader, ISelectQuery, ISaver, IDeleterGuid, IDeleter, ITrackChange, ILockable, ITag
    {
        public const string TableName = "Tags";
        /// <summary>
        /// The generic key used by loaders and TagUtils; it reads and writes TagGuid.
        /// </summary>
        public Guid RecordGuid
        {
            get { return TagGuid; }
            set { TagGuid = value; }
        }

        #region Tracked Fields
        private Track<Guid> TagGuidTrack = new Track<Guid>("TagGuid", true, Guid.Empty, Guid.Empty);
        private Track<Guid> RowGuidTrack = new Track<Guid>("RowGuid", false, Guid.Empty, Guid.Empty);
        private Track<Guid> LookupRowGuidTrack = new Track<Guid>("LookupRowGuid", false, Guid.Empty, Guid.Empty);
        /// <summary>
        /// The column is named Tag, not TagString, and GetSelectList and SetProperties use that
        /// same name.
        /// </summary>
        private Track<string> TagStringTrack = new Track<string>("Tag", false, "", null);
        private Track<string> EntityTrack = new Track<string>("Entity", false, "", null);
        private Track<int> CountTrack = new Track<int>("Count", false, 0, int.MinValue);
        #endregion

        /// <summary>
        /// Registration order sets the order of parameters and columns. A tracked field left out of
        /// this list is never sent in inserts or updates and never counts as a change.
        /// </summary>
        private List<ITrack> trackers = new List<ITrack>();

        public Tag()
        {
            // A constructed tag counts as new until SetProperties reads a non-empty key.
            IsNew = true;

            this.trackers.Add(TagGuidTrack);
            this.trackers.Add(RowGuidTrack);
            this.trackers.Add(LookupRowGuidTrack);
            this.trackers.Add(TagStringTrack);
            this.trackers.Add(EntityTrack);
            this.trackers.Add(CountTrack);
        }

        public Guid TagGuid
        {
            get { return TagGuidTrack.Value; }
            set { TagGuidTrack.Value = value; }
        }

        public Guid RowGuid
        {
            get { return RowGuidTrack.Value; }
            set { RowGuidTrack.Value = value; }
        }

        public Guid LookupRowGuid
        {
            get { return LookupRowGuidTrack.Value; }
            set { LookupRowGuidTrack.Value = value; }
        }

        public string TagString
        {
            get { return TagStringTrack.Value; }
            set { TagStringTrack.Value = value; }
        }

        public string Entity
        {
            get { return EntityTrack.Value; }
            set { EntityTrack.Value = value; }
        }

        public int Count
        {
            get { return CountTrack.Value; }
            set { CountTrack.Value = value; }
        }

        #region Queries
        public string RecordFieldName
        {
            get
            {
                return "Tags.TagGuid";
            }
        }

        public static string GetSelectList()
        {
            var sql = @"Tags.TagGuid
, Tags.RowGuid
, Tags.LookupRowGuid
, Tags.Tag
, Tags.Entity
, Tags.Count
";
            return sql;
        }

        public static string GetSelectQuery()
        {
            // The query ends after its FROM clause, so callers can append joins and a WHERE.
            var sql = @"SELECT " + GetSelectList() + @"
FROM Tags
";
            return sql;
        }

        public string SelectQuery
        {
            get { return GetSelectQuery(); }
        }

        public void SetProperties(DbDataReader reader)
        {
            // The reader column names match GetSelectList.
            TagGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "TagGuid"));
            RowGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "RowGuid"));
            LookupRowGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "LookupRowGuid"));
            TagStringTrack.InitValue(ReaderUtils.ReadString(reader, "Tag"));
            EntityTrack.InitValue(ReaderUtils.ReadString(reader, "Entity"));
            CountTrack.InitValue(ReaderUtils.ReadInt(reader, "Count"));
            // A loaded row whose TagGuid is empty is still treated as new.
            IsNew = TagGuid.Equals(Guid.Empty);
        }

        public bool IsNew { get; set; }

        public bool IsModified
        {
            get
            {
                // Returns true as soon as any one track reports a change.
                foreach (var track in this.trackers)
                {
                    if (track.IsChanged)
                        return true;
                }

                return false;
            }
        }

        public void SetParameters(DbCommand command)
        {
            foreach (var track in this.trackers)
            {
                // For a new tag every non-primary track is sent; for a loaded tag only changed
                // ones are. For example, a loaded tag whose Count alone changed sends Count and
                // TagGuid.
                if (track.IsChanged || IsNew)
                {
                    if (!track.IsPrimary)
                    {
                        track.AddParameter(command);
                        continue;
                    }
                }

                // The key is added exactly once for every tag, because the non-primary branch
                // continues before it reaches this check.
                if (track.IsPrimary)
                {
                    track.AddParameter(command);
                }
            }
        }

        public string InsertQuery
        {
            get
            {
                // Reading this getter has a side effect: a new tag whose key is still empty gets a
                // fresh Guid here.
                if (IsNew)
                {
                    if (TagGuid.Equals(Guid.Empty))
                    {
                        TagGuid = Guid.NewGuid();
                    }
                }

                // All six tracks, key included, go to the insert, since the key is generated
                // client-side.
                var sql = Track.GetInsertQuery("Tags", trackers);
                return sql;
            }
        }

        public string UpdateQuery
        {
            get
            {
                var sql = Track.GetUpdateQuery("Tags", trackers);
                return sql;
            }
        }

        #endregion

        #region IDeleter Members

        public bool CanDelete(out string reason, DbConnection connection, DbTransaction trans)
        {
            reason = "";
            return true;
        }

        public string GetDeleteQuery(string guidParamName)
        {
            // The leading line break lets this statement be appended to a batch. The caller picks
            // the parameter name and binds the key.
            return "\r\nDELETE FROM Tags WHERE TagGuid = @" + guidParamName;
        }

        #endregion


        public static void CreateTagSearch(DbConnection connection, DbTransaction trans, Guid searchGuid, string keywordList)
        {
            var tags = new List<ITag>();
            // The keywords become ITag entries through TagHelper.AppendTags, under entity
            // "Searcher" with empty row Guids.
            TagHelper.AppendTags(tags, "Searcher", keywordList, Guid.Empty, Guid.Empty);

            CreateTagSearch(connection, trans, searchGuid, tags);
        }

        public static void CreateTagSearch(DbConnection connection, DbTransaction trans, Guid searchGuid, List<ITag> searchTags)
        {
            // Every inserted row shares @TagSearchGuid, and each term gets its own numbered
            // parameter.
            var parms = new Dictionary<string, object>();
            parms.Add("TagSearchGuid", searchGuid);

            int i = 0;
            string sql = "";
            foreach (var searchTag in searchTags)
            {
                sql += @"INSERT INTO TagSearches (TagSearchGuid, TagSearch)
VALUES (@TagSearchGuid, @TagSearch" + i.ToString() + @")
";

                parms.Add("TagSearch" + i.ToString(), searchTag.TagString);

                i++;
                // The check runs after the increment, so at most 21 terms are stored. For example,
                // 30 terms produce TagSearch0 through TagSearch20.
                if (i > 20)
                {
                    break;
                }
            }

            // An empty term list issues no command.
            if (sql.Length == 0)
            {
                return;
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = sql;
                ConnectionUtils.AddParameters(command, parms);

                command.ExecuteNonQuery();
            }
        }


        public static Guid CreateTagSearch(DbConnection connection, DbTransaction trans, string keywordList)
        {
            // The new Guid is returned so the caller can bind it as @TagSearchGuid in a GetWhere
            // query.
            var newGuid = Guid.NewGuid();

            CreateTagSearch(connection, trans, newGuid, keywordList);

            return newGuid;
        }

        public static Guid CreateTagSearch(DbConnection connection, DbTransaction trans, List<ITag> searchTags)
        {
            var newGuid = Guid.NewGuid();

            CreateTagSearch(connection, trans, newGuid, searchTags);

            return newGuid;
        }

        
        public static void ClearTagSearch(DbConnection connection, DbTransaction trans, Guid searchGuid)
        {
            // The first statement removes this search's rows. The second removes rows from any
            // search whose CreatedDate is more than a day old, since GetDate() - 1 subtracts one
            // day in SQL Server.
            string sql = @"DELETE TagSearches WHERE TagSearchGuid = @TagSearchGuid 
DELETE TagSearches WHERE CreatedDate < GetDate() - 1
";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = sql;
                var param = command.CreateParameter();
                param.ParameterName = "TagSearchGuid";
                param.Value = searchGuid;
                command.Parameters.Add(param);

                command.ExecuteNonQuery();
            }
        }


        public static string ClearTagsQuery(string paramName)
        {
            // Matches only tags owned by the row; tags that reference it through LookupRowGuid
            // stay.
            var sql = "DELETE Tags WHERE RowGUID = @" + paramName;
            return sql;
        }

        public static void ClearTags(DbConnection connection, DbTransaction trans, Guid rowGuid)
        {
            var sql = ClearTagsQuery("RowGuid");
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = sql;
                var param = command.CreateParameter();
                param.ParameterName = "RowGuid";
                param.Value = rowGuid;
                command.Parameters.Add(param);

                command.ExecuteNonQuery();
            }
        }




        public static string ClearAllTagsQuery(string paramName)
        {
            // One batch removes tags owned by or pointing at the row, then its TagDisplays row.
            var sql = @"DELETE Tags WHERE RowGUID = @" + paramName + @" OR LookupRowGuid = @" + paramName + @"

DELETE TagDisplays WHERE RowGuid = @" + paramName + @"
";
            return sql;
        }

        public static void ClearAllTags(DbConnection connection, DbTransaction trans, Guid rowGuid)
        {
            var sql = ClearAllTagsQuery("RowGuid");
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = sql;
                var param = command.CreateParameter();
                param.ParameterName = "RowGuid";
                param.Value = rowGuid;
                command.Parameters.Add(param);

                command.ExecuteNonQuery();
            }
        }



        public static string GetWhere(string parentRowName, bool hasClearanceGroups)
        {
            string joinClearanceGroup = "";
            string whereClearanceGroup = "";
            // With clearance groups, a tag row passes only if it has no clearance entry or has one
            // for the given user.
            if (hasClearanceGroups)
            {
                joinClearanceGroup = @"
    LEFT JOIN viewAllClearanceGroups
    ON viewAllClearanceGroups.ClearanceRowGuid = Tags.RowGuid
";
                whereClearanceGroup = @"
    AND (viewAllClearanceGroups.ClearanceRowGUID IS NULL
	OR viewAllClearanceGroups.UserGuid = @UserGuidForClearanceGroups)
";
            }

            // parentRowName is spliced in as SQL text, not as a parameter, so it must be a column
            // expression of the outer query. A tag matches a search term when it contains the term
            // or has the same SOUNDEX code.
            var sql = " ( EXISTS ( SELECT Top 1 * " + @"
FROM Tags
    INNER JOIN TagSearches
    ON TagSearches.TagSearchGuid = @TagSearchGuid
    AND (Tags.Tag LIKE '%' + TagSearches.TagSearch + '%' OR SOUNDEX(Tags.Tag) = SOUNDEX(TagSearches.TagSearch))
    " + joinClearanceGroup + @"
WHERE Tags.LookupRowGuid = " + parentRowName + @"
" + whereClearanceGroup + @"
) )";
            return sql;
        }

        public static string GetWhere(DbConnection connection, DbTransaction trans, string parentRowName, List<ITag> searchTags, bool hasClearanceGroups, out Guid searchGuid)
        {
            // The search rows are written first so the returned fragment finds them. Their Guid
            // comes back through searchGuid for binding.
            searchGuid = CreateTagSearch(connection, trans, searchTags);

            return GetWhere(parentRowName, hasClearanceGroups);
        }

        /// <summary>
        /// Maps the prefix plus a running index to each tag's text; for example, prefix "p" with
        /// tags "a" and "b" gives p0 = "a" and p1 = "b". No 21-term cap applies here.
        /// </summary>
        public static Dictionary<string, object> GetParameterList(string paramPrefix, List<ITag> searchTags)
        {
            var dict = new Dictionary<string, object>();

            int i = 0;
            foreach (var searchTag in searchTags)
            {
                dict.Add(paramPrefix + i.ToString(), searchTag.TagString);
                i++;
            }

            return dict;
        }

        #region ILockable Members

        public bool Locked { get; set; }

        public string LockString
        {
            // The lock is keyed by the tag's Guid in string form.
            get { return TagGuid.ToString(); }
        }

        #endregion
    }
}
