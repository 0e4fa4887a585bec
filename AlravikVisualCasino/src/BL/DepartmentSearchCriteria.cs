/*
 * Builds the WHERE clause text for the department search from a keyword, an optional division and
 * the active/inactive flags. The keyword, division and active conditions are joined with AND. When
 * a keyword is given, an exact department-code match is then joined with OR around that whole
 * filter.
 */
using System;
using Renronia;

namespace Alravik.VisualCasino.BL {

    public class DepartmentSearchCriteria {
        public string Keyword = string.Empty;
        public Guid DivisionGUID = Guid.Empty;
        public bool IncludeActive = true;
        /// <summary>
        /// IncludeInactive starts false, so new criteria match active departments only.
        /// </summary>
        public bool IncludeInactive;

        //-------------------------------------------------------------------------------------------
        //  WHERE clause to be injected into the search stored procedure
        //-------------------------------------------------------------------------------------------
        public string WhereClauseSQL
        {
            get
            {
                string sql = "";

                // The keyword is matched as a substring of the department code and name and the
                // division code and name. It is embedded as a literal by Toolkit.QuotedStr, not as
                // a parameter.
                if (!String.IsNullOrEmpty(Keyword)) {
                    string keywordLikeClauses = "";
                    keywordLikeClauses = Toolkit.AddToken(keywordLikeClauses, "Departments.DepartmentCode LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                    keywordLikeClauses = Toolkit.AddToken(keywordLikeClauses, "Departments.DepartmentName LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                    keywordLikeClauses = Toolkit.AddToken(keywordLikeClauses, "Departments.DivisionCode LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                    keywordLikeClauses = Toolkit.AddToken(keywordLikeClauses, "Departments.DivisionName LIKE " + Toolkit.QuotedStr("%" + Keyword + "%"), " OR\r\n");
                    sql = Toolkit.AddToken(sql, "(" + keywordLikeClauses + ")", " AND ");
                }

                if (DivisionGUID != Guid.Empty) {
                    sql = Toolkit.AddToken(sql, "Departments.DivisionGUID = " + Toolkit.QuotedStr(DivisionGUID.ToString()), " AND ");
                }

                string activeClauses = "";
                if (IncludeActive) {
                    activeClauses = Toolkit.AddToken(activeClauses, "Departments.IsActive <> 0", " OR ");
                }
                if (IncludeInactive) {
                    activeClauses = Toolkit.AddToken(activeClauses, "Departments.IsActive = 0", " OR ");
                }
                // With neither flag set, the (0 = 1) test makes the filter match nothing rather
                // than everything.
                if (String.IsNullOrEmpty(activeClauses)) {
                    sql = Toolkit.AddToken(sql, "(0 = 1)", " AND ");
                }
                else {
                    sql = Toolkit.AddToken(sql, "(" + activeClauses + ")", " AND ");
                }

                // The exact DepartmentCode match sits outside the other conditions, so a
                // department with that code is returned even if it is inactive or in another
                // division. For example, keyword A1 with the defaults gives ((LIKE tests) AND
                // (Departments.IsActive <> 0)) OR a DepartmentCode equality against the quoted A1.
                if (!String.IsNullOrEmpty(Keyword)) {
                    sql = Toolkit.AddToken("(" + sql + ")", "Departments.DepartmentCode = " + Toolkit.QuotedStr(Keyword), " OR\r\n");
                }

                // Both branches of the active test always add a clause, so sql is non-empty here
                // and the WHERE prefix is always added.
                if (!String.IsNullOrEmpty(sql)) {
                    sql = "WHERE " + sql;
                }
                return sql;
            }
        }

    }
}
