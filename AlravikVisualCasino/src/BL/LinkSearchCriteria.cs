/*
 * Builds the SQL and parameter values that find every link touching one item, limited to links
 * whose items the given user may see through clearance groups.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Criteria object for filtering data.
    /// </summary>
    public class LinkSearchCriteria
    {
        public string SQL { get { return Link.GetSelectQuery() + "\r\n" + WhereClauseSQL; } }

        public Guid ItemGuid = Guid.Empty;

        public Guid UserGuidForClearanceGroups = Guid.Empty;

        public string WhereClauseSQL
        {
            get
            {
                string whereClause = "";
                whereClause = Renronia.Toolkit.AddToken(whereClause, "(Links.Item1Guid = @ItemGuid OR Links.Item2Guid = @ItemGuid)", " AND ");

                // Each side is left-joined to the clearance view. A side with no clearance row
                // passes, while a side with clearance rows passes only through a row for this
                // user. Example: if Item2 has clearance rows but none for the user, the link is
                // left out.
                string ret = @"
    LEFT JOIN viewAllClearanceGroups AS viewAllClearanceGroups1
    ON viewAllClearanceGroups1.ClearanceRowGuid = Links.Item1Guid
LEFT JOIN viewAllClearanceGroups AS viewAllClearanceGroups2
    ON viewAllClearanceGroups2.ClearanceRowGuid = Links.Item2Guid
WHERE " + whereClause;

                const string clearanceGroupsWhereClause = @"
    AND (viewAllClearanceGroups1.ClearanceRowGUID IS NULL
	    OR viewAllClearanceGroups1.UserGuid = @UserGuidForClearanceGroups)
    AND (viewAllClearanceGroups2.ClearanceRowGUID IS NULL
	    OR viewAllClearanceGroups2.UserGuid = @UserGuidForClearanceGroups)
";
                ret += clearanceGroupsWhereClause;

                return ret;
            }
        }

        public Dictionary<string, object> GetParameters()
        {
            // Keys carry no @ prefix and must match the parameter names used in WhereClauseSQL.
            return new Dictionary<string, object>()
            {
                {"ItemGuid", ItemGuid },
                {"UserGuidForClearanceGroups", UserGuidForClearanceGroups },
            };
        }
    }
}
