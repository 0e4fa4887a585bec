/*
 * Maps one row of the TagLongs table, keyed by a database-generated long TagId, holding each
 * column in a change-tracking Track. It supplies the select, insert, update and delete SQL its
 * interfaces require. Static helpers clear a record's tags, write keyword searches into
 * TagLongSearches under a long search id, and build an EXISTS fragment. That fragment matches a
 * parent row's tags by substring or SOUNDEX against those search rows. The search rows must be
 * written before a query using the fragment runs, and ClearTagLongSearch removes them along with
 * stale ones.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GalnoBex.Data
{
    public class TagLong : ILoaderID, ILoader, ISelectQuery, ISaver, IDeleterID, IDeleter, ITrackChange, ILockable, ITagLong
    {
        public const string TableName = "TagLongs";
        /// <summary>
        /// The generic key read by ID-based loaders and deleters; it maps to TagId.
        /// </summary>
        public long RecordID
        {
            get { return TagId; }
            set { TagId = value; }
        }

        #region Tracked Fields
        private Track<long> TagIdTrack = new Track<long>("TagId", true, 0, 0);
        private Track<long> RowIdTrack = new Track<long>("RowId", false, 0, 0);
        private Track<long> LookupRowIdTrack = new Track<long>("LookupRowId", false, 0, 0);
        /// <summary>
        /// The column is Tag, matching GetSelectList and SetProperties, even though the property is
        /// TagString.
        /// </summary>
        private Track<string> TagStringTrack = new Track<string>("Tag", false, "", null);
        private Track<string> EntityTrack = new Track<string>("Entity", false, "", null);
        private Track<int> CountTrack = new Track<int>("Count", false, 0, int.MinValue);
        #endregion

        /// <summary>
        /// Iteration order over this list sets the order of parameters and columns. A track missing
        /// from it is ignored by inserts, updates and IsModified.
        /// </summary>
        private List<ITrack> trackers = new List<ITrack>();

        public TagLong()
        {
            // A new instance stays new until SetProperties reads a non-zero TagId.
            IsNew = true;

            this.trackers.Add(TagIdTrack);
            this.trackers.Add(RowIdTrack);
            this.trackers.Add(LookupRowIdTrack);
            this.trackers.Add(TagStringTrack);
            this.trackers.Add(EntityTrack);
            this.trackers.Add(CountTrack);
        }

        public long TagId
        {
            get { return TagIdTrack.Value; }
            set { TagIdTrack.Value = value; }
        }

        public long RowId
        {
            get { return RowIdTrack.Value; }
            set { RowIdTrack.Value = value; }
        }

        public long LookupRowId
        {
            get { return LookupRowIdTrack.Value; }
            set { LookupRowIdTrack.Value = value; }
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
                return "TagLongs.TagId";
            }
        }

        public static string GetSelectList()
        {
            var sql = @"TagLongs.TagId
, TagLongs.RowId
, TagLongs.LookupRowId
, TagLongs.Tag
, TagLongs.Entity
, TagLongs.Count
";
            return sql;
        }

        public static string GetSelectQuery()
        {
            // The query stops after FROM so callers can append joins and a WHERE clause.
            var sql = @"SELECT " + GetSelectList() + @"
FROM TagLongs
";
            return sql;
        }

        public string SelectQuery
        {
            get { return GetSelectQuery(); }
        }

        public void SetProperties(DbDataReader reader)
        {
            // The column names read here must match GetSelectList.
            TagIdTrack.InitValue(ReaderUtils.ReadInt64(reader, "TagId"));
            RowIdTrack.InitValue(ReaderUtils.ReadInt64(reader, "RowId"));
            LookupRowIdTrack.InitValue(ReaderUtils.ReadInt64(reader, "LookupRowId"));
            TagStringTrack.InitValue(ReaderUtils.ReadString(reader, "Tag"));
            EntityTrack.InitValue(ReaderUtils.ReadString(reader, "Entity"));
            CountTrack.InitValue(ReaderUtils.ReadInt(reader, "Count"));
            // A row read with TagId 0 is still treated as new.
            IsNew = TagId.Equals(0);
        }

        public bool IsNew { get; set; }

        public bool IsModified
        {
            get
            {
                // Any single changed track makes the record modified.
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
                // A new record sends every non-primary track; a loaded one sends only changed
                // tracks. For example, a loaded row with only Entity changed sends Entity and
                // TagId.
                if (track.IsChanged || IsNew)
                {
                    if (!track.IsPrimary)
                    {
                        track.AddParameter(command);
                        continue;
                    }
                }

                // The key is added exactly once, including for new records even though InsertQuery
                // leaves it out.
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
                // Unlike Tag, no key is assigned here: TagId is the identity, left out of the
                // insert and read back through SCOPE_IDENTITY.
                var sql = Track.GetInsertQuery(TableName, trackers.FindAll(t => !t.IsPrimary));
                return sql;
            }
        }

        public string UpdateQuery
        {
            get
            {
                // The update receives every track, and Track.GetUpdateQuery decides how each is
                // used.
                var sql = Track.GetUpdateQuery(TableName, trackers);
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
            // The caller names the key parameter. The leading line break lets the statement join a
            // larger batch.
            return "\r\nDELETE FROM TagLongs WHERE TagId = @" + guidParamName;
        }

        #endregion


        public static void CreateTagLongSearch(DbConnection connection, DbTransaction trans, long searchId, string keywordList)
        {
            var tags = new List<ITagLong>();
            // The keyword text becomes ITagLong entries through TagLongHelper.AppendTags, with
            // entity "Searcher" and zero row ids.
            TagLongHelper.AppendTags(tags, "Searcher", keywordList, 0, 0);

            CreateTagLongSearch(connection, trans, searchId, tags);
        }

        public static void CreateTagLongSearch(DbConnection connection, DbTransaction trans, long searchId, List<ITagLong> searchTagLongs)
        {
            var parms = new Dictionary<string, object>();
            // The shared search id goes in once; each term below adds its own numbered parameter.
            parms.Add("TagSearchId", searchId);

            int i = 0;
            string sql = "";
            foreach (var searchTagLong in searchTagLongs)
            {
                sql += @"INSERT INTO TagLongSearches (TagSearchId, TagSearch)
VALUES (@TagSearchId, @TagSearch" + i.ToString() + @")
";

                parms.Add("TagSearch" + i.ToString(), searchTagLong.TagString);

                i++;
                // Because the check follows the increment, at most 21 terms are written,
                // TagSearch0 through TagSearch20.
                if (i > 20)
                {
                    break;
                }
            }

            // With no terms, nothing is executed.
            if (sql == "")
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


        public static void ClearTagLongSearch(DbConnection connection, DbTransaction trans, long searchId)
        {
            // Removes this search's rows, then any rows with a CreatedDate more than a day old,
            // since GetDate() - 1 is one day earlier in SQL Server.
            string sql = @"DELETE TagLongSearches WHERE TagSearchId = @TagSearchId 
DELETE TagLongSearches WHERE CreatedDate < GetDate() - 1
";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = sql;
                var param = command.CreateParameter();
                param.ParameterName = "TagSearchId";
                param.Value = searchId;
                command.Parameters.Add(param);

                command.ExecuteNonQuery();
            }
        }


        public static string ClearTagLongsQuery(string paramName)
        {
            // Only rows owned by rowId are removed; rows that refer to it via LookupRowId remain.
            var sql = "DELETE TagLongs WHERE RowID = @" + paramName;
            return sql;
        }

        public static void ClearTagLongs(DbConnection connection, DbTransaction trans, long rowId)
        {
            var sql = ClearTagLongsQuery("RowId");
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = sql;
                var param = command.CreateParameter();
                param.ParameterName = "RowId";
                param.Value = rowId;
                command.Parameters.Add(param);

                command.ExecuteNonQuery();
            }
        }




        public static string ClearAllTagLongsQuery(string paramName)
        {
            // Deletes tags owned by or looking up the row, then its TagLongDisplays row, in one
            // batch.
            var sql = @"DELETE TagLongs WHERE RowId = @" + paramName + @" OR LookupRowId = @" + paramName + @"

DELETE TagLongDisplays WHERE RowId = @" + paramName + @"
";
            return sql;
        }

        public static void ClearAllTagLongs(DbConnection connection, DbTransaction trans, long rowId)
        {
            var sql = ClearAllTagLongsQuery("RowId");
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = sql;
                var param = command.CreateParameter();
                param.ParameterName = "RowId";
                param.Value = rowId;
                command.Parameters.Add(param);

                command.ExecuteNonQuery();
            }
        }



        public static string GetWhere(string parentRowName, bool hasClearanceGroups)
        {
            string joinClearanceGroup = "";
            string whereClearanceGroup = "";
            // The clearance join admits tag rows with no clearance entry or with an entry for the
            // bound user.
            if (hasClearanceGroups)
            {
                joinClearanceGroup = @"
    LEFT JOIN viewAllClearanceGroups
    ON viewAllClearanceGroups.ClearanceRowId = TagLongs.RowId
";
                whereClearanceGroup = @"
    AND (viewAllClearanceGroups.ClearanceRowGUID IS NULL
	OR viewAllClearanceGroups.UserId = @UserIdForClearanceGroups)
";
            }

            // parentRowName is inserted as raw SQL and must name a column of the outer query. A
            // term matches when the tag contains it or has the same SOUNDEX code.
            var sql = " ( EXISTS ( SELECT Top 1 * " + @"
FROM TagLongs
    INNER JOIN TagLongSearches
    ON TagLongSearches.TagSearchId = @TagSearchId
    AND (TagLongs.Tag LIKE '%' + TagLongSearches.TagSearch + '%' OR SOUNDEX(TagLongs.Tag) = SOUNDEX(TagLongSearches.TagSearch))
    " + joinClearanceGroup + @"
WHERE TagLongs.LookupRowId = " + parentRowName + @"
" + whereClearanceGroup + @"
) )";
            return sql;
        }

        public static string GetWhere(DbConnection connection, DbTransaction trans, string parentRowName, List<ITagLong> searchTagLongs, bool hasClearanceGroups, out long searchId)
        {
            // The current local tick count serves as the search id, handed back for @TagSearchId.
            searchId = DateTime.Now.Ticks;

            // Writing the search rows before returning the fragment means the query can find them
            // under searchId.
            CreateTagLongSearch(connection, trans, searchId, searchTagLongs);

            return GetWhere(parentRowName, hasClearanceGroups);
        }

        /// <summary>
        /// Keys are the prefix plus a running index; for example, prefix "k" with three tags gives
        /// k0, k1 and k2. The 21-term cap of CreateTagLongSearch does not apply.
        /// </summary>
        public static Dictionary<string, object> GetParameterList(string paramPrefix, List<ITagLong> searchTagLongs)
        {
            var dict = new Dictionary<string, object>();

            int i = 0;
            foreach (var searchTagLong in searchTagLongs)
            {
                dict.Add(paramPrefix + i.ToString(), searchTagLong.TagString);
                i++;
            }

            return dict;
        }

        #region ILockable Members

        public bool Locked { get; set; }

        public string LockString
        {
            // The lock is keyed by the numeric id's string form.
            get { return TagId.ToString(); }
        }

        #endregion
    }
}
