/*
 * Builds and runs a parameterized SQL search over dispatches from optional criteria, then scores
 * and sorts the rows it finds. GetList drives the sequence: GetQuery builds the WHERE clause
 * through GetWhere, which may create a temporary tag search on the database and store its key in
 * tagSearchGuid. GetParameters reads that key, so it has to run after GetQuery. Each row read is
 * loaded into a DispatchFilterResult and scored by GetScore, the tag search is cleared, and
 * DispatchFilterResultComparer orders the list.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Holds the search criteria, plus the tag-search key that carries over from query building to
    /// cleanup; every GetQuery call overwrites that key.
    /// </summary>
    internal class DispatchFilter
    {
        public Guid ExcludeDispatchGuid { get; set; }
        /// <summary>
        /// When true the criteria are joined with OR, otherwise with AND; the exclusion condition
        /// is always ANDed outside either group.
        /// </summary>
        public bool IsOrSearch { get; set; }
        public string Number { get; set; }
        public string Keyword { get; set; }
        public List<ITag> Tags { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Set to a fresh DateSearchCriteria by the constructor; if a caller sets it to null, both
        /// the date conditions and the date parameters are skipped.
        /// </summary>
        public IDateSearchCriteria DateSearch { get; set; }
        /// <summary>
        /// Key of the tag search created by the last GetWhere call made through GetQuery; it is
        /// Guid.Empty when no tags or keyword applied.
        /// </summary>
        private Guid tagSearchGuid = Guid.Empty;

        public DispatchFilter()
        {
            IsOrSearch = false;
            DateSearch = new DateSearchCriteria();
            ExcludeDispatchGuid = Guid.Empty;
        }

        public Dictionary<string, object> GetParameters()
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            if (DateSearch != null)
            {
                // The date criteria supply the starting dictionary, so later parameters are added
                // to whatever it returns rather than to the empty dictionary created above.
                parameters = DateSearch.GetParameters("StartDate", "EndDate");
            }

            if (!String.IsNullOrEmpty(Number))
            {
                parameters.Add("DispatchNumber", Number);
            }

            // Uses the same tag-and-keyword test as GetWhere, so TagSearchGuid is supplied exactly
            // when the query refers to it; its value is the key stored by the preceding GetQuery.
            if (TagHelper.WithSearchKeyword(Tags, Keyword).Count > 0)
            {
                parameters.Add("TagSearchGuid", tagSearchGuid);
            }
            if (!String.IsNullOrEmpty(Username))
            {
                parameters.Add("Username", Username);
            }

            if (!ExcludeDispatchGuid.Equals(System.Guid.Empty))
            {
                parameters.Add("ExcludeDispatchGuid", ExcludeDispatchGuid);
            }

            return parameters;
        }

        public string GetQuery(DbConnection connection, DbTransaction trans)
        {
            // Passing the field as the out argument is what stores the tag-search key that
            // GetParameters and the cleanup depend on.
            return Dispatch.GetPropertiesSelectFrom() + "\r\n" + GetWhere(connection, trans, out tagSearchGuid);
        }

        public string GetWhere(DbConnection connection, DbTransaction trans, out Guid tagSearchGuid)
        {
            tagSearchGuid = System.Guid.Empty;
            string where = "";
            // cond opens the group for the first condition and becomes the joiner after it. For
            // example, with Number and Username set and IsOrSearch true, the text starts "WHERE (
            // (Dispatches.DispatchNumber = @DispatchNumber)", then a line break, OR and the EXISTS
            // clause, then the closing parenthesis.
            string cond = "WHERE (";
            string condType = "\r\nAND";

            if (IsOrSearch)
            {
                condType = "\r\nOR";
            }

            if (!String.IsNullOrEmpty(Number))
            {
                where += cond + " (Dispatches.DispatchNumber = @DispatchNumber)";
                cond = condType;
            }

            List<ITag> searchTags = TagHelper.WithSearchKeyword(Tags, Keyword);
            if (searchTags.Count > 0)
            {
                // Creates search rows inside the given transaction; they remain until
                // Tag.ClearTagSearch is called with the returned key.
                tagSearchGuid = Tag.CreateTagSearch(connection, trans, searchTags);
                string tagWhere = Tag.GetWhere("Dispatches.DispatchGuid", false);
                where += cond + "(" + tagWhere + ")";
                cond = condType;
            }

            if (!String.IsNullOrEmpty(Username))
            {
                where += cond + " (EXISTS\r\n(SELECT Users.UserGuid\r\nFROM Users\r\nWHERE (Users.UserGUID = Dispatches.UserGUID)\r\nAND Users.username + '~' + Users.FullName LIKE @Username\r\n))";
                cond = condType;
            }

            // A dispatch passes if any one of its four timestamps falls in the range; the
            // StartDate and EndDate values come from DateSearch.GetParameters.
            if (DateSearch != null && DateSearch.DateLimiting == true)
            {
                where += cond + "("
                    + DateSearch.GetWhere("Dispatches.DispatchDateTime", "StartDate", "EndDate")
                    + " OR "
                    + DateSearch.GetWhere("Dispatches.ArrivalDateTime", "StartDate", "EndDate")
                    + " OR "
                    + DateSearch.GetWhere("Dispatches.CallDateTime", "StartDate", "EndDate")
                    + " OR "
                    + DateSearch.GetWhere("Dispatches.CompletionDateTime", "StartDate", "EndDate")
                    + ")";
                cond = condType;
            }

            // Closes the "WHERE (" group, but only when at least one condition opened it.
            if (where != "")
            {
                where += ")";
            }

            //Exclusions
            string whereExclusions = "";
            cond = " ";
            if (!ExcludeDispatchGuid.Equals(System.Guid.Empty))
            {
                // ISNULL swaps a null key for a new id, so such rows compare as unequal and stay
                // in the results instead of the comparison yielding unknown.
                whereExclusions += cond + "ISNULL(Dispatches.DispatchGuid, NewID()) <> @ExcludeDispatchGuid";
                cond = "\r\nAND ";
            }

            if (where == "" && whereExclusions != "")
            { //Incorporate the exclusions if there was no previous filter.
                where = "WHERE " + whereExclusions;
            }
            else if (whereExclusions != "")
            { //Incorporate the exclusions conditions
                where = where + " AND (" + whereExclusions + ")";
            }

            return where;
        }

        public void ClearTagSearch(DbConnection connection, DbTransaction trans)
        {
            // Skips the call when no tag search was created.
            if (!tagSearchGuid.Equals(System.Guid.Empty))
            {
                Tag.ClearTagSearch(connection, trans, tagSearchGuid);
            }
        }

        public List<DispatchFilterResult> GetList(DbConnection connection, DbTransaction trans)
        {
            List<DispatchFilterResult> DispatchResult = new List<DispatchFilterResult>();
            string query = GetQuery(connection, trans);
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;

                ConnectionUtils.AddParameters(command, GetParameters());

                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        DispatchFilterResult DispatchResultRecord = new DispatchFilterResult();
                        DispatchResultRecord.SetPropertiesWithReader(reader);
                        DispatchResultRecord.Score = GetScore(DispatchResultRecord);
                        DispatchResult.Add(DispatchResultRecord);
                    }
                }
            }

            // Removes the temporary tag search only after the reader has been disposed and all
            // rows are loaded.
            Tag.ClearTagSearch(connection, trans, tagSearchGuid);

            DispatchFilterResultComparer comparer = new DispatchFilterResultComparer();

            // Lower scores sort first; rows with equal scores fall back to DispatchNumber order.
            DispatchResult.Sort(comparer);
            return DispatchResult;
        }

        /// <summary>
        /// An exact tag match adds twice the dispatch tag's Count; failing that, a partial match
        /// adds its Count once, and a DispatchNumber containing Number adds 1. For example,
        /// searching fire and alarm against a fire tag with Count 3 and a partial alarm match with
        /// Count 2, plus a matching number, scores 3*2 + 2 + 1 = 9.
        /// </summary>
        public int GetScore(Dispatch Dispatch)
        {
            int ret = 0;

            List<ITag> searchTags = TagHelper.WithSearchKeyword(Tags, Keyword);
            if (searchTags.Count > 0)
            {
                List<ITag> DispatchTags = Dispatch.GetTags();
                foreach (ITag tag in searchTags)
                {
                    ITag t = TagHelper.FindTag(DispatchTags, tag.TagString);

                    if (t != null)
                    {
                        ret = ret + (t.Count * 2);
                    }
                    else
                    {
                        t = TagHelper.FindPartialTag(DispatchTags, tag.TagString);
                        if (t != null)
                        {
                            ret = ret + t.Count;
                        }
                    }
                }
            }

            // String.Contains compares ordinally, so the number match is case-sensitive.
            if (!String.IsNullOrEmpty(Number) && Dispatch.DispatchNumber.Contains(Number) == true)
            {
                ret = ret + 1;
            }


            return ret;
        }
    }

    internal class DispatchFilterResult : Dispatch
    {
        public int Score { get; set; }

        public DispatchFilterResult()
        {
            Score = 0;
        }
    }

    internal class DispatchFilterResultComparer : IComparer<DispatchFilterResult>
    {
        public int Compare(DispatchFilterResult x, DispatchFilterResult y)
        {
            // Positive when x scores higher, which gives an ascending order; String.Compare breaks
            // ties using the current culture.
            int ret = x.Score - y.Score;
            if (ret == 0)
            {
                ret = String.Compare(x.DispatchNumber, y.DispatchNumber);
            }
            return ret;
        }
    }
}
