/*
 * Builds the SQL listing clearance groups that are not system groups, optionally only active ones.
 * WhereClauseSQL returns either an empty string or text starting with "WHERE", and GetFullSql uses
 * that to choose between opening a WHERE and appending AND.
 */
using Renronia;

namespace Alravik.VisualCasino.BL
{
    public class ClearanceGroupSearchCriteria
    {
        public bool ActiveOnly;

        public string WhereClauseSQL
        {
            get
            {
                string where = "";
                if (ActiveOnly)
                {
                    where = Toolkit.AddToken(where,
                        "ClearanceGroups.IsActive <> 0", " AND ");
                }

                if (!string.IsNullOrEmpty(where))
                {
                    where = "WHERE " + where;
                }
                return where;
            }
        }

        public string GetFullSql()
        {
            string sql = ClearanceGroup.GetPropertiesSelectFromNonSystemGroups() + "\n";
            string where = this.WhereClauseSQL;
            // Groups.GroupGUID IS NULL keeps only rows whose GUID matches no group.
            if (string.IsNullOrEmpty(where))
            {
                where = @"WHERE (Groups.GroupGUID IS NULL)
";
            }
            else
            {
                where += @"AND (Groups.GroupGUID IS NULL)
";
            }
            return sql + where + "ORDER BY ClearanceGroupName\n";
        }

    }
}
