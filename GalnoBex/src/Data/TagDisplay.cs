/*
 * Reads and saves rows of the TagDisplays table. TagDisplayFilter assembles a SELECT from
 * TagDisplay's column list, joins the clearance view, and builds a WHERE from tags and keyword,
 * entity and date range. GetList runs that query, fills TagDisplay objects through SetProperties,
 * and then clears the tag search the query started. The filter keeps the tag search Guid in a
 * field between calls, so GetQuery must run before GetParameters. TagDisplay wraps each column in
 * a Track, so insert SQL, update SQL and their parameters all come from one tracker list, and
 * updates touch only changed columns.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GalnoBex.Data
{
    public class TagDisplayFilter
    {
        /// <summary>
        /// When true, the filter clauses are joined with OR instead of AND; the clearance check is
        /// still ANDed onto the whole group.
        /// </summary>
        public bool IsOrSearch { get; set; }
        public string Entity { get; set; }
        public string Keyword { get; set; }
        public List<ITag> Tags { get; set; }
        public IDateSearchCriteria DateSearch { get; set; }
        /// <summary>
        /// Set by GetQuery through GetWhere's out parameter; it stays Guid.Empty while no tag
        /// search has been started.
        /// </summary>
        Guid tagSearchGuid = Guid.Empty;

        public TagDisplayFilter()
        {
            this.IsOrSearch = false;
            this.DateSearch = new DateSearchCriteria();
        }

        /// <summary>
        /// Call this only after GetQuery, because the TagSearchGuid value is the Guid of the search
        /// that GetQuery started.
        /// </summary>
        public Dictionary<string, object> GetParameters(Guid userGuidForClearance)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            if (this.DateSearch != null)
            {
                // Replaces the empty dictionary with the one DateSearch builds, and the keys below
                // are added to it; Dictionary.Add throws if a key is already present.
                parameters = DateSearch.GetParameters("MinDate", "MaxDate");
            }

            parameters.Add("UserGuidForClearanceGroups", userGuidForClearance);
            
            if (!String.IsNullOrEmpty(this.Entity))
            {
                parameters.Add("Entity", this.Entity);
            }

            // Recomputed from the same Tags and Keyword as in GetWhere, so the parameter is added
            // exactly when the WHERE has a tag clause; changing either between the two calls
            // breaks that match.
            List<ITag> searchTags = TagHelper.WithSearchKeyword(this.Tags, this.Keyword);
            if (searchTags.Count > 0)
            {
                parameters.Add("TagSearchGuid", tagSearchGuid);
            }

            return parameters;

        }

        public string GetQuery(DbConnection connection, DbTransaction trans)
        {
            // The LEFT JOIN keeps rows that have no clearance entry, with a NULL ClearanceRowGuid,
            // which the clearance clause in GetWhere accepts.
            string query = TagDisplay.GetSelectQuery() + @"
LEFT JOIN viewAllClearanceGroups
ON viewAllClearanceGroups.ClearanceRowGuid = TagDisplays.RowGuid
" + this.GetWhere(connection, trans, out tagSearchGuid);

            return query;
        }

        public string GetWhere(DbConnection connection, DbTransaction trans, out Guid tagSearchGuid)
        {
            tagSearchGuid = Guid.Empty;
            string where = "";
            // Prefix for the first clause only; every later clause gets the AND or OR joiner, and
            // the group is closed before the clearance clause is appended.
            string and = "WHERE (";

            string andOr = "\r\nAND";
            if (this.IsOrSearch)
            {
                andOr = "\r\nOR";
            }

            List<ITag> searchTags = TagHelper.WithSearchKeyword(this.Tags, this.Keyword);

            if (searchTags.Count > 0)
            {
                // Starts a tag search for the combined tag list and hands back its Guid, which
                // GetQuery stores in the field.
                tagSearchGuid = Tag.CreateTagSearch(connection, trans, searchTags);

                string innerWhere = Tag.GetWhere("TagDisplays.RowGuid", true);

                where += and + "(" + innerWhere + ")";
                and = andOr;
            }

            if (!String.IsNullOrEmpty(this.Entity))
            {
                where += and + " TagDisplays.Entity = @Entity";
                and = andOr;
            }

            // ORs four DateSearch conditions: two test the row's MinDate and MaxDate columns
            // against the MinDate/MaxDate parameters, and two test each parameter against the
            // row's pair of date columns.
            if (this.DateSearch != null && this.DateSearch.DateLimiting)
            {
                where += and + "(" + DateSearch.GetWhere("TagDisplays.MinDate", "MinDate", "MaxDate") + " OR "
                           + DateSearch.GetWhere("TagDisplays.MaxDate", "MinDate", "MaxDate") + " OR "
                           + DateSearch.GetWhereOposite("MinDate", "TagDisplays.MinDate", "TagDisplays.MaxDate") + " OR "
                           + DateSearch.GetWhereOposite("MaxDate", "TagDisplays.MinDate", "TagDisplays.MaxDate") + ") ";
                and = andOr;
            }

            // A row passes when it has no clearance group, or when the joined group row belongs to
            // the given user.
            string clearanceClause = @"(
    viewAllClearanceGroups.ClearanceRowGUID IS NULL
	OR viewAllClearanceGroups.UserGuid = @UserGuidForClearanceGroups
)";

            // With Entity "Photo", IsOrSearch set and one tag, the result is WHERE ((tag clause)
            // OR TagDisplays.Entity = @Entity) AND (clearance); with no filters at all it is WHERE
            // followed by the clearance clause alone.
            if (where != "")
            {
                where += ")";
                where += " AND " + clearanceClause;
            }
            else
            {
                where = "WHERE " + clearanceClause;
            }


            return where;
        }

        public void ClearTagSearch(DbConnection connection, DbTransaction trans)
        {
            // There is nothing to clear when GetQuery found no tags and no keyword words.
            if (tagSearchGuid != Guid.Empty)
            {
                Tag.ClearTagSearch(connection, trans, tagSearchGuid);
            }
        }

        public List<TagDisplay> GetList(DbConnection connection, DbTransaction trans, Guid userGuidForClearance)
        {
            List<TagDisplay> list = new List<TagDisplay>();
            // The query is built first, so tagSearchGuid is set before GetParameters reads it.
            string query = this.GetQuery(connection, trans);
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;
                ConnectionUtils.AddParameters(command, this.GetParameters(userGuidForClearance));
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        TagDisplay tagRow = new TagDisplay();
                        tagRow.SetProperties(reader);
                        list.Add(tagRow);
                    }
                }
            }
            // The search is cleared only after every row has been read from the reader.
            Tag.ClearTagSearch(connection, trans, tagSearchGuid);
            return list;
        }
    }

    /// <summary>
    /// One TagDisplays row; each column lives in a Track, and the order of the trackers list fixes
    /// the column order of the INSERT statement.
    /// </summary>
    public class TagDisplay : ILoaderGuid, ILoader, ISelectQuery, ISaver, ITrackChange
    {
        #region Show and track changes ==============================================

        // ITrackChange implementation ##################################################
        public const string TableName = "TagDisplays";

        public Guid RecordGuid
        {
            get { return this.RowGuid; }
            set { this.RowGuid = value; }
        }

        List<ITrack> trackers = new List<ITrack>();

        /// <summary>
        /// Primary key; Guid.Empty is its null-if value, so an empty Guid is sent to the database
        /// as NULL.
        /// </summary>
        Track<Guid> RowGuidTrack = new Track<Guid>("RowGuid", true, Guid.Empty, Guid.Empty);
        /// <summary>
        /// With the three-argument Track the null-if value is default(string), which is null, so no
        /// non-null string is turned into NULL.
        /// </summary>
        Track<string> DisplayDescriptionTrack = new Track<string>("DisplayDescription", false, "");
        Track<string> EntityTrack = new Track<string>("Entity", false, "");
        /// <summary>
        /// DateTime.MinValue is the null-if value, so an unset date is saved as NULL.
        /// </summary>
        Track<DateTime> MinDateTrack = new Track<DateTime>("MinDate", false, DateTime.MinValue, DateTime.MinValue);
        Track<DateTime> MaxDateTrack = new Track<DateTime>("MaxDate", false, DateTime.MinValue, DateTime.MinValue);

        public TagDisplay()
        {
            this.IsNew = true;

            this.trackers.Add(RowGuidTrack);
            this.trackers.Add(DisplayDescriptionTrack);
            this.trackers.Add(EntityTrack);
            this.trackers.Add(MinDateTrack);
            this.trackers.Add(MaxDateTrack);
        }

        //#############################################################################

        public Guid RowGuid
        {
            get { return this.RowGuidTrack.Value; }
            set { this.RowGuidTrack.Value = value; }
        }

        public string DisplayDescription
        {
            get { return this.DisplayDescriptionTrack.Value; }
            set { this.DisplayDescriptionTrack.Value = value; }
        }

        public string Entity
        {
            get { return this.EntityTrack.Value; }
            set { this.EntityTrack.Value = value; }
        }

        public DateTime MinDate
        {
            get { return this.MinDateTrack.Value; }
            set { this.MinDateTrack.Value = value; }
        }

        public DateTime MaxDate
        {
            get { return this.MaxDateTrack.Value; }
            set { this.MaxDateTrack.Value = value; }
        }

        /// <summary>
        /// Qualified key column that is used when other SQL is joined onto SelectQuery.
        /// </summary>
        public string RecordFieldName { get { return TableName + ".RowGuid"; } }

        public static string GetSelectList()
        {
            string list = @"TagDisplays.RowGuid
, TagDisplays.DisplayDescription
, TagDisplays.Entity
, TagDisplays.MinDate
, TagDisplays.MaxDate
";
            return list;
        }

        public static string GetSelectQuery()
        {
            // Ends after FROM with no WHERE clause, so GetQuery and other callers can append joins
            // and their own WHERE.
            string query = "SELECT " + GetSelectList() + @"
FROM TagDisplays
";

            return query;
        }

        public string SelectQuery
        {
            get
            {
                return GetSelectQuery();
            }
        }

        /// <summary>
        /// InitValue stores each value without marking it changed, so a row that has just been
        /// loaded reports IsModified as false.
        /// </summary>
        public void SetProperties(DbDataReader reader)
        {
            // Set the proper track values;
            RowGuidTrack.InitValue(ReaderUtils.ReadGuid(reader, "RowGuid"));
            DisplayDescriptionTrack.InitValue(ReaderUtils.ReadString(reader, "DisplayDescription"));
            EntityTrack.InitValue(ReaderUtils.ReadString(reader, "Entity"));
            MinDateTrack.InitValue(ReaderUtils.ReadDateTime(reader, "MinDate"));
            MaxDateTrack.InitValue(ReaderUtils.ReadDateTime(reader, "MaxDate"));

            // Set IsNew
            this.IsNew = this.RowGuid.Equals(Guid.Empty);
        }

        public bool IsNew { get; set; }

        public bool IsModified
        {
            get
            {
                foreach (ITrack track in trackers)
                {
                    if (track.IsChanged)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// For inserting and updating
        /// </summary>
        /// <param name="command"></param>
        public void SetParameters(DbCommand command)
        {
            // Non-primary columns are added when they changed or when the row is new; primary
            // columns are always added, exactly once. A new row adds all five columns, while an
            // existing row with only Entity changed adds Entity and RowGuid, which matches the SET
            // and WHERE of UpdateQuery.
            foreach (ITrack track in trackers)
            {
                if (track.IsChanged || this.IsNew)
                {
                    if (!track.IsPrimary)
                    {
                        track.AddParameter(command);
                        continue;
                    }
                }

                if (track.IsPrimary)
                {
                    track.AddParameter(command);
                }
            }
        }

        // ISaver implementation
        public string InsertQuery
        {
            get
            {
                // Read InsertQuery before calling SetParameters: this getter may assign the new
                // RowGuid, and SetParameters must then send that value.
                if (this.IsNew)
                {
                    if (this.RowGuid.Equals(Guid.Empty))
                    {
                        this.RowGuid = Guid.NewGuid();
                    }
                }

                return Track.GetInsertQuery(TableName, trackers);
            }
        }

        public string UpdateQuery
        {
            get
            {
                // Returns the marker "--~EmptyQuery~" instead of an UPDATE statement when no
                // non-key column changed.
                return Track.GetUpdateQuery(TableName, trackers);
            }
        }

        #endregion

        public static List<string> GetTagEntities(DbConnection connection, DbTransaction trans)
        {
            List<string> entities = new List<string>();
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                // Returns each entity once, in sorted order.
                command.CommandText = @"SELECT DISTINCT Entity FROM TagDisplays
ORDER BY Entity";
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string entity = ReaderUtils.ReadString(reader, "Entity");
                        entities.Add(entity);
                    }
                }
            }

            return entities;
        }
    }
}
