/*
 * Turns position search options into a SQL WHERE clause over the Positions alias used by the
 * position select. The caller sets the public Keyword, DivisionGUID, DepartmentGUID and
 * active-flag fields, then reads WhereClauseSQL. The text is rebuilt from the current field values
 * on every read.
 */
using System;

using Renronia;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL
{
    public class PositionSearchCriteria
    {
        public string WhereClauseSQL
        {
            get
            {
                string whereClause = "";

                //Keyword

                if (!string.IsNullOrEmpty(Keyword))
                {
                    // A non-empty keyword becomes one OR group of LIKE tests, matching the text
                    // anywhere in the position, department or division code or name.
                    string criteriaToken = "";
                    criteriaToken = Toolkit.AddToken(criteriaToken, "Positions.PositionCode LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                    criteriaToken = Toolkit.AddToken(criteriaToken, "Positions.PositionName LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                    criteriaToken = Toolkit.AddToken(criteriaToken, "Positions.DepartmentCode LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                    criteriaToken = Toolkit.AddToken(criteriaToken, "Positions.DepartmentName LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                    criteriaToken = Toolkit.AddToken(criteriaToken, "Positions.DivisionCode LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                    criteriaToken = Toolkit.AddToken(criteriaToken, "Positions.DivisionName LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");                    
                    whereClause = Toolkit.AddToken(whereClause, "(" + criteriaToken + ")", " AND ");
                }

                //Division
                if (DivisionGUID.Equals(Guid.Empty) == false)
                { whereClause = Toolkit.AddToken(whereClause, "Positions.DivisionGUID = " + Toolkit.QuotedStr(DivisionGUID.ToString()), " AND "); }

                //Department
                if (DepartmentGUID.Equals(Guid.Empty) == false)
                { whereClause = Toolkit.AddToken(whereClause, "Positions.DepartmentGUID = " + Toolkit.QuotedStr(DepartmentGUID.ToString()), " AND "); }

                //Active
                string criteriaActiveToken = "";
                // The two flags combine: both true allow any IsActive value, and one alone picks
                // active or inactive rows. With neither set, (0 = 1) is added, so no row passes
                // this part.
                if (IncludeActive == true)
                { criteriaActiveToken = Toolkit.AddToken(criteriaActiveToken, "Positions.IsActive <> 0", " OR "); }                
                if (IncludeInactive == true)
                { criteriaActiveToken = Toolkit.AddToken(criteriaActiveToken, "Positions.IsActive = 0", " OR "); }                
                if (string.IsNullOrEmpty(criteriaActiveToken))
                { whereClause = Toolkit.AddToken(whereClause, "(0 = 1)", " AND "); }
                else
                { whereClause = Toolkit.AddToken(whereClause, "(" + criteriaActiveToken + ")", " AND "); }

                if (!string.IsNullOrEmpty(Keyword))
                {
                    // The filtered clause is bracketed and OR-ed with an exact PositionCode match,
                    // so a position whose code equals the keyword is found whatever its division,
                    // department or active state. With Keyword BJ and the default flags the shape
                    // is ((LIKE tests) AND (Positions.IsActive <> 0)) OR Positions.PositionCode =
                    // 'BJ'.
                    whereClause = Toolkit.AddToken("(" + whereClause + ")", "Positions.PositionCode = " + Toolkit.QuotedStr(Keyword), " OR\r\n");
                }

                //Where
                if (!string.IsNullOrEmpty(whereClause))
                { whereClause = "WHERE " + whereClause; }

                return whereClause;
            }
        }

        /// <summary>
        /// By default the search covers active positions only, across all divisions and
        /// departments, with no keyword.
        /// </summary>
        public string Keyword = string.Empty;
        public Guid DivisionGUID = Guid.Empty;
        public Guid DepartmentGUID = Guid.Empty;
        public bool IncludeInactive = false;
        public bool IncludeActive = true;
    }
}
