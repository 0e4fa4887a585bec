using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// gets the search data out of the controls and converts them to values.
    /// </summary>
    public class TagDisplayFilter
    {
        /// <summary>
        /// <para>Set this to true if the search criteria should be `OR`'d together, otherwise the `AND` operation is used to concate the where queries!</para>
        /// Default is false
        /// </summary>
        public bool IsOrSearch { get; set; }

        /// <summary>
        /// Gets or Sets the entity the records are filtered on.
        /// </summary>
        public string Entity { get; set; }
        
        /// <summary>
        /// <para>Represents a keyword that is added to the tags as a search tag.</para>
        /// </summary>
        public string Keyword { get; set; }

        /// <summary>
        /// <para>Represents an Extra collection of Tags that can be searched alongside the rest of the filter conditions.</para>
        /// </summary>
        public List<ITag> Tags { get; set; }

        /// <summary>
        /// <para>Represents a generic date range search condition.</para>
        /// Default is a new DateSearchCriteria.
        /// </summary>
        public IDateSearchCriteria DateSearch { get; set; }

        /// <summary>
        /// <para>Creates a default of a filter `BL.TagDisplayFilter`</para>
        /// </summary>
        public TagDisplayFilter()
        {
            // DateSearch starts non-null, so GetParameters begins from the date parameters unless
            // a caller sets DateSearch to null.
            IsOrSearch = false;
            DateSearch = new DateSearchCriteria();
        }

        /// <summary>
        /// <para>Returns the parameters for the where clause built in the where property.</para>
        /// 
        /// </summary>
        public Dictionary<string, object> GetParameters(Guid userGuidForClearance)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            if (DateSearch != null)
            {
                // This replaces the empty dictionary. The names MinDate and MaxDate must match the
                // ones passed to DateSearch in GetWhere.
                parameters = DateSearch.GetParameters("MinDate", "MaxDate");
            }
            // Always added, because GetWhere always references @UserGuidForClearanceGroups.
            parameters.Add("UserGuidForClearanceGroups", userGuidForClearance);
            if (!string.IsNullOrEmpty(Entity))
            {
                parameters.Add("Entity", Entity);
            }
            var searchTags = TagHelper.WithSearchKeyword(Tags, Keyword);
            if (searchTags.Count > 0)
            {
                // Only GetQuery sets tagSearchGuid, so GetQuery must run before this method.
                // Otherwise Guid.Empty is sent.
                parameters.Add("TagSearchGuid", tagSearchGuid);
            }


            return parameters;
        }

        public string GetQuery(DbConnection connection, DbTransaction trans)
        {
            // The LEFT JOIN keeps records that have no clearance row. GetWhere then lets those
            // records through for every user.
            return $"{TagDisplay.GetSelectQuery()}\r\nLEFT JOIN viewAllClearanceGroups\r\nON viewAllClearanceGroups.ClearanceRowGuid = TagDisplays.RowGuid\r\n{GetWhere(connection, trans, out tagSearchGuid)}";
        }

        private Guid tagSearchGuid = Guid.Empty;

        /// <summary>
        /// Builds the where clause for the Sql Query from the tag, entity and date range conditions,
        /// joined with AND or OR, and always limited to the records the user is cleared for.
        ///
        /// A record matches the date range when its MinDate or MaxDate falls in the range,
        /// or when the range limits fall between its MinDate and MaxDate.
        /// </summary>
        public string GetWhere(DbConnection connection, DbTransaction trans, out Guid tagSearchGuid)
        {
            tagSearchGuid = Guid.Empty;
            string qry = "";
            // The first condition opens the group with WHERE (, and each later condition is
            // prefixed with AND or OR.
            string cond = "WHERE (";
            var sep = "\r\nAND";
            if (IsOrSearch)
            {
                sep = "\r\nOR";
            }
            var searchTags = TagHelper.WithSearchKeyword(Tags, Keyword);
            if (searchTags.Count > 0)
            {
                // Creates the tag search rows on the database under the given transaction. They
                // stay there until ClearTagSearch removes them.
                tagSearchGuid = Tag.CreateTagSearch(connection, trans, searchTags);
                var tagWhere = Tag.GetWhere("TagDisplays.RowGuid", true);
                qry += cond + $"({tagWhere})";
                cond = sep;
            }
            if (!string.IsNullOrEmpty(Entity))
            {
                qry += cond + " TagDisplays.Entity = @Entity";
                cond = sep;
            }
            if (DateSearch != null && DateSearch.DateLimiting)
            {
                // Overlap test. Take a record from 1 to 10 March and a range of 3 to 5 March.
                // Neither record date falls inside the range, so only the last two checks match
                // it, because they test the range limits against the record dates.
                qry += cond + $"({DateSearch.GetWhere("TagDisplays.MinDate", "MinDate", "MaxDate")} OR {DateSearch.GetWhere("TagDisplays.MaxDate", "MinDate", "MaxDate")} OR {DateSearch.GetWhereOposite("MinDate", "TagDisplays.MinDate", "TagDisplays.MaxDate")} OR {DateSearch.GetWhereOposite("MaxDate", "TagDisplays.MinDate", "TagDisplays.MaxDate")}) ";
                cond = sep;
            }

            string UserGuidClearanceQuery = "(\r\n    viewAllClearanceGroups.ClearanceRowGUID IS NULL\r\n\tOR viewAllClearanceGroups.UserGuid = @UserGuidForClearanceGroups\r\n)";

            if (qry != "")
            {
                qry += ")";
                // The clearance check is ANDed outside the group, so IsOrSearch never widens the
                // results beyond what the user is cleared for.
                qry += $" AND {UserGuidClearanceQuery}";
            }
            else
            {
                // With no filter conditions, only the clearance check applies.
                qry = $"WHERE {UserGuidClearanceQuery}";
            }

            return qry;
        }

        public void ClearTagSearch(DbConnection connection, DbTransaction trans)
        {
            if (!tagSearchGuid.Equals(Guid.Empty))
            {
                Tag.ClearTagSearch(connection, trans, tagSearchGuid);
            }
        }
        /// <summary>
        /// Gets a list of records from the database based on the filter conditions.
        ///
        /// Standard usage of all track models, however specific to this one a connection is passed into the call
        /// so that the tag search can be created and cleared again.
        /// </summary>
        /// <returns></returns>
        public List<TagDisplay> GetList(DbConnection connection, DbTransaction trans, Guid userGuidForClearance)
        {
            List<TagDisplay> records = new List<TagDisplay>();
            // Called before GetParameters because it sets tagSearchGuid, which the parameters
            // need.
            var qry = GetQuery(connection, trans);
            using (var command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = qry;

                // attach all of the parameters for the query.
                ConnectionUtils.AddParameters(command, GetParameters(userGuidForClearance));

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        TagDisplay record = new TagDisplay();
                        record.SetProperties(reader);
                        records.Add(record);
                    }
                }
            }
            // Runs after the reader is disposed, so the connection is free for another command. It
            // removes the search rows that GetQuery created.
            Tag.ClearTagSearch(connection, trans, tagSearchGuid);
            return records;
        }
    }
}
