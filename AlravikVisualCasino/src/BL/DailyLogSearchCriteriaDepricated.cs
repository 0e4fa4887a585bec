/*
 * Turns a set of optional daily-log search filters into a SQL WHERE clause and a matching
 * plain-text summary of the active filters. A field left at its neutral value (Guid.Empty, null,
 * an empty string or false) adds nothing. Each other field adds one condition through
 * Renronia.Toolkit.AddToken, mostly joined with AND. WhereClauseSQL and OptionsDisplay read the
 * same fields in nearly the same order, and both use HasDate to decide whether the date range is
 * active. The clause names DailyLogs, DailyLogsExt, GeneralLocations and SpecificLocations
 * directly, so the query it is placed into must expose those tables under those names.
 */
using System;



namespace Alravik.VisualCasino.BL
{
    public class DailyLogSearchCriteriaDepricated
    {
        #region Public Members
        /// <summary>
        /// Free-text term matched with LIKE '%term%' against the log number, linked people, cameras
        /// and monitors, the descriptions, location names and source. It adds no SQL when
        /// GalnoBex's IsNullOrEmptyTrimmed reports it blank.
        /// </summary>
        public string Keyword = "";
        /// <summary>
        /// Matched as a substring with each space turned into a % wildcard. WhereClauseSQL uses it
        /// twice: once ANDed with the other filters and once ORed around them.
        /// </summary>
        public string DailyLogNumber = "";
        /// <summary>
        /// Guid.Empty in any of these GUID fields means that column or link table is not filtered.
        /// </summary>
        public Guid DailyLogTypeGUID = Guid.Empty;
        public Guid DailyLogSubTypeGUID = Guid.Empty;
        public Guid CreatedByUserGUID = Guid.Empty;
        public Guid PersonGUID = Guid.Empty;

        /// <summary>
        /// Both bounds must be set and neither may be DateTime.MinValue before the range is applied
        /// (see HasDate), so a single bound on its own filters nothing.
        /// </summary>
        public DateTime? StartDateLow = null;
        public DateTime? StartDateHigh = null;

        /// <summary>
        /// These name and display strings feed only OptionsDisplay, while the SQL uses the matching
        /// GUIDs, so the caller must keep each name in step with its GUID.
        /// </summary>
        public string DailyLogTypeName { get; set; }
        public string DailyLogSubTypeName { get; set; }
        public string CreatedByDisplay { get; set; }
        public string PersonDisplay { get; set; }

        /// <summary>
        /// Tri-state flags: null skips the flag, true emits = 1 and false emits &lt;&gt; 1 against
        /// the DailyLogsExt column of the same name.
        /// </summary>
        public bool? Continuous = null;
        public bool? HighPriority = null;
        public bool? ProceduralViolation = null;
        /// <summary>
        /// A plain bool, so it can only require executive summaries; false adds no condition.
        /// </summary>
        public bool IsExecutiveSummaryOnly = false;

        public Guid GeneralLocationGuid { get; set; }
        public string GeneralLocationName { get; set; }
        public Guid SpecificLocationGuid { get; set; }
        public string SpecificLocationName { get; set; }
        public Guid CameraGuid { get; set; }
        public string CameraName { get; set; }
        public Guid MonitorGuid { get; set; }
        public string MonitorName { get; set; }
        public Guid ShiftGuid { get; set; }
        public string ShiftName { get; set; }

        public DailyLogStatus? DailyLogStatus { get; set; }

        /// <summary>
        /// When set, the finished clause is ANDed with a visibility test for this user. That test
        /// is applied after every other filter, including the log-number OR.
        /// </summary>
        public Guid ClearanceUserGUID = Guid.Empty;

        #endregion
        #region Public Properties
        /// <summary>
        /// Rebuilt from the fields on every read, so field changes show up on the next read.
        /// Returns an empty string when no filter is active, and otherwise text beginning with
        /// "WHERE ".
        /// </summary>
        public string WhereClauseSQL
        {
            get
            {
                string whereClause = "";

                // Keyword
                if (!GalnoBex.Utils.StringHelper.IsNullOrEmptyTrimmed(Keyword))
                {
                    // All keyword alternatives are collected in temp and joined with OR. The whole
                    // group is then parenthesised and ANDed into the clause, so a log matches if
                    // any one alternative hits.
                    string temp = "";

                    // DailyLogNumber
                    temp = Renronia.Toolkit.AddToken(temp, "DailyLogs.DailyLogNumber LIKE " + Renronia.Toolkit.QuotedStr("%" + Keyword + "%"), " OR\n");

                    // Person
                    string keyword = Keyword;
                    string firstLastName = "";
                    // Splits on space, comma, newline and tab, and skips the empty pieces left by
                    // repeated separators. For example, "Smith, John" gives Smith, an empty piece
                    // and John, which produces (first/middle/last LIKE '%Smith%') AND
                    // (first/middle/last LIKE '%John%'). Every word must then appear in some name
                    // part, in any order.
                    foreach (string explodedKeyword in keyword.Split(new char[] { ' ', ',', '\n', '\t' }))
                    {
                        if (explodedKeyword.Length > 0)
                        {
                            string keywordDB = Renronia.Toolkit.QuotedStr("%" + explodedKeyword + "%");
                            // ~tablename~ is a placeholder that is swapped for Persons when the
                            // fragment is embedded below.
                            string temp2 = "(~tablename~.FirstName LIKE " + keywordDB +
                                        " OR ~tablename~.MiddleName LIKE " + keywordDB +
                                        " OR ~tablename~.LastName LIKE " + keywordDB + ")";
                            firstLastName = Renronia.Toolkit.AddToken(firstLastName, temp2, " AND ");
                        }
                    }

                    // A keyword such as ",," passes the blank test but splits into nothing. In
                    // that case (1 = 0) keeps the SQL valid and makes the name branch match
                    // nothing, while the other keyword alternatives still apply.
                    firstLastName = firstLastName.Length > 0 ? " (" + firstLastName + ") " : " (1 = 0) ";

                    // Employee and account numbers are compared against the whole keyword; only
                    // the name parts use the per-word test.
                    string temp3 = "EXISTS \r\n" +
                                "                            (SELECT *\r\n" +
                                "                            FROM DailyLogPersons\r\n" +
                                "                              INNER JOIN Persons\r\n" +
                                "                              ON Persons.PersonGUID = DailyLogPersons.PersonGUID\r\n" +
                                "                            WHERE DailyLogPersons.DailyLogGUID = DailyLogs.DailyLogGUID\r\n" +
                                "                            AND (   Persons.EmployeeNumber LIKE " + Renronia.Toolkit.QuotedStr("%" + Keyword + "%") + " OR\r\n" +
                                "                                    Persons.AccountNumber LIKE " + Renronia.Toolkit.QuotedStr("%" + Keyword + "%") + " OR\r\n" +
                                "                                    " + firstLastName.Replace("~tablename~", "Persons");
                    // Two closers: the first ends the AND ( group opened for the number and name
                    // tests, and the second ends the EXISTS subquery.
                    temp3 += "))";

                    temp = Renronia.Toolkit.AddToken(temp, temp3, " OR ");

                    // Cameras
                    string temp4 = "EXISTS \r\n" +
                                "                            (SELECT *\r\n" +
                                "                            FROM DailyLogCameras\r\n" +
                                "                              INNER JOIN Cameras\r\n" +
                                "                              ON Cameras.CameraGUID = DailyLogCameras.CameraGUID\r\n" +
                                "                            WHERE DailyLogCameras.DailyLogGUID = DailyLogs.DailyLogGUID\r\n" +
                                "                            AND Cameras.CameraName LIKE " + Renronia.Toolkit.QuotedStr("%" + Keyword + "%");

                    // Closes the EXISTS subquery. Here the camera is matched by name, unlike the
                    // CameraGuid filter below, which tests only the link table.
                    temp4 += ")";

                    temp = Renronia.Toolkit.AddToken(temp, temp4, " OR ");

                    // Monitors
                    string temp5 = "EXISTS \r\n" +
                                "                            (SELECT *\r\n" +
                                "                            FROM DailyLogMonitors\r\n" +
                                "                              INNER JOIN Monitors\r\n" +
                                "                              ON Monitors.MonitorGUID = DailyLogMonitors.MonitorGUID\r\n" +
                                "                            WHERE DailyLogMonitors.DailyLogGUID = DailyLogs.DailyLogGUID\r\n" +
                                "                            AND Monitors.MonitorName LIKE " + Renronia.Toolkit.QuotedStr("%" + Keyword + "%");

                    // Closes the monitor EXISTS subquery, which matches MonitorName against the
                    // whole keyword.
                    temp5 += ")";

                    temp = Renronia.Toolkit.AddToken(temp, temp5, " OR ");

                    // Description
                    temp = Renronia.Toolkit.AddToken(temp, "DailyLogs.Description LIKE " + Renronia.Toolkit.QuotedStr("%" + Keyword + "%"), " OR ");

                    // Brief Description
                    temp = Renronia.Toolkit.AddToken(temp, "DailyLogs.BriefDescription LIKE " + Renronia.Toolkit.QuotedStr("%" + Keyword + "%"), " OR ");

                    // Location
                    temp = Renronia.Toolkit.AddToken(temp, "GeneralLocations.GeneralLocationName LIKE " + Renronia.Toolkit.QuotedStr("%" + Keyword + "%"), " OR ");
                    // These conditions read GeneralLocations and SpecificLocations directly, so
                    // the outer query must join those tables; the Source test below needs
                    // DailyLogsExt in the same way.
                    temp = Renronia.Toolkit.AddToken(temp, "SpecificLocations.SpecificLocationName LIKE " + Renronia.Toolkit.QuotedStr("%" + Keyword + "%"), " OR ");

                    // Source
                    temp = Renronia.Toolkit.AddToken(temp, "DailyLogsExt.Source LIKE " + Renronia.Toolkit.QuotedStr("%" + Keyword + "%"), " OR ");

                    // The parentheses keep the OR list from mixing with the AND-joined filters
                    // that follow.
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "(" + temp + ")", " AND ");
                }

                // DailyLogNumber
                if (!GalnoBex.Utils.StringHelper.IsNullOrEmptyTrimmed(DailyLogNumber))
                {
                    // Spaces become wildcards: "12 34" yields LIKE '%12%34%', which matches 12
                    // then 34 with anything between them.
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogs.DailyLogNumber LIKE " + Renronia.Toolkit.QuotedStr("%" + DailyLogNumber.Replace(" ", "%") + "%"), " AND\n");
                }
                // DailyLogType
                if (!DailyLogTypeGUID.Equals(Guid.Empty))
                {
                    // GuidToQuotedStr renders the GUID as a quoted SQL literal; every GUID filter
                    // below follows the same pattern.
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogs.DailyLogTypeGUID = " + Renronia.Toolkit.GuidToQuotedStr(DailyLogTypeGUID), " AND\n");
                }
                // DailyLogSubType
                if (!DailyLogSubTypeGUID.Equals(Guid.Empty))
                {
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogsExt.DailyLogSubTypeGUID = " + Renronia.Toolkit.GuidToQuotedStr(DailyLogSubTypeGUID), " AND\n");
                }
                // GeneralLocationGuid
                if (!GeneralLocationGuid.Equals(Guid.Empty))
                {
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogsExt.GeneralLocationGuid = " + Renronia.Toolkit.GuidToQuotedStr(GeneralLocationGuid), " AND\n");
                }
                // SpecificLocationGuid
                if (!SpecificLocationGuid.Equals(Guid.Empty))
                {
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogsExt.SpecificLocationGuid = " + Renronia.Toolkit.GuidToQuotedStr(SpecificLocationGuid), " AND\n");
                }
                // DailyLogStatus
                if (DailyLogStatus.HasValue)
                {
                    // The enum member's name is written as a quoted string, so the DailyLogStatus
                    // column must hold the names as text, for example 'Open'.
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogsExt.DailyLogStatus = '" + DailyLogStatus.Value.ToString() + "'", " AND\n");
                }

                // Camera
                if (!CameraGuid.Equals(Guid.Empty))
                {
                    // Tests only the DailyLogCameras link table by GUID, so no join to Cameras is
                    // needed.
                    string temp = "EXISTS \r\n" +
                                "                            (SELECT *\r\n" +
                                "                            FROM DailyLogCameras\r\n" +
                                "                            WHERE DailyLogCameras.DailyLogGuid = DailyLogs.DailyLogGuid \r\n" +
                                "                            AND DailyLogCameras.CameraGuid = " + Renronia.Toolkit.GuidToQuotedStr(CameraGuid) + " \r\n" +
                                "                            )";

                    whereClause = Renronia.Toolkit.AddToken(whereClause, temp, " AND \n");
                }

                // Monitor
                if (!MonitorGuid.Equals(Guid.Empty))
                {
                    // The same link-table test as the camera filter, applied to DailyLogMonitors.
                    string temp = "EXISTS \r\n" +
                                "                            (SELECT *\r\n" +
                                "                            FROM DailyLogMonitors\r\n" +
                                "                            WHERE DailyLogMonitors.DailyLogGuid = DailyLogs.DailyLogGuid \r\n" +
                                "                            AND DailyLogMonitors.MonitorGuid = " + Renronia.Toolkit.GuidToQuotedStr(MonitorGuid) + " \r\n" +
                                "                            )";

                    whereClause = Renronia.Toolkit.AddToken(whereClause, temp, " AND \n");
                }

                // Shift
                if (!ShiftGuid.Equals(Guid.Empty))
                {
                    // No GUID on the log is compared here. The filter keeps logs for which
                    // dbo.fn_CompareTime returns a positive value, given the shift's start and end
                    // times and the log's start and end dates.
                    string temp = "EXISTS \r\n" +
                                "                            (SELECT *\r\n" +
                                "                            FROM Shifts\r\n" +
                                "                            WHERE Shifts.ShiftGuid = " + Renronia.Toolkit.GuidToQuotedStr(ShiftGuid) + " \r\n" +
                                "                            AND dbo.fn_CompareTime(Shifts.StartTime, Shifts.EndTime, DailyLogs.StartDate, DailyLogs.EndDate) > 0\r\n" +
                                "                            )";

                    whereClause = Renronia.Toolkit.AddToken(whereClause, temp, " AND \n");
                }

                // CreatedByUserGUID
                if (!CreatedByUserGUID.Equals(Guid.Empty))
                {
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogs.CreatedByUserGUID = " + Renronia.Toolkit.GuidToQuotedStr(CreatedByUserGUID), " AND\n");
                }

                // Dates
                if (HasDate())
                {
                    // BETWEEN includes both bounds. HasDate has already confirmed that both values
                    // exist, so .Value cannot throw here.
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogs.StartDate BETWEEN " + Renronia.Toolkit.DateTimeToSQL(StartDateLow.Value) + " AND " + Renronia.Toolkit.DateTimeToSQL(StartDateHigh.Value), " AND\n");
                }

                // Other flags
                string flagOp = "";
                // ..Continuous
                if (Continuous != null)
                {
                    // flagOp is shared by the three tri-state flags, but it is reassigned in both
                    // branches before each use, so no value carries over from one flag to the
                    // next.
                    if (Continuous.Value)
                    {
                        flagOp = " = 1";
                    }
                    else
                    {
                        flagOp = " <> 1";
                    }
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogsExt.Continuous " + flagOp, " AND\n");
                }
                // ..HighPriority
                if (HighPriority != null)
                {
                    if (HighPriority.Value)
                    {
                        flagOp = " = 1";
                    }
                    else
                    {
                        flagOp = " <> 1";
                    }
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogsExt.HighPriority " + flagOp, " AND\n");
                }
                // ..IsExecutiveSummaryOnly
                if (IsExecutiveSummaryOnly)
                {
                    // Only the true case adds SQL; there is no way to ask for logs that are not
                    // executive summaries.
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogsExt.IsExecutiveSummary = 1", " AND\n");
                }
                // ..ProceduralViolation
                if (ProceduralViolation != null)
                {
                    if (ProceduralViolation.Value)
                    {
                        flagOp = " = 1";
                    }
                    else
                    {
                        flagOp = " <> 1";
                    }
                    whereClause = Renronia.Toolkit.AddToken(whereClause, "DailyLogsExt.ProceduralViolation " + flagOp, " AND\n");
                }

                // Person
                if (!PersonGUID.Equals(Guid.Empty))
                {
                    // Matches logs linked to the given person through DailyLogPersons.
                    string temp = "EXISTS \r\n" +
                                "                            (SELECT *\r\n" +
                                "                            FROM DailyLogPersons\r\n" +
                                "                            WHERE DailyLogPersons.DailyLogGUID = DailyLogs.DailyLogGUID\r\n" +
                                "                            AND DailyLogPersons.PersonGUID = " + Renronia.Toolkit.GuidToQuotedStr(PersonGUID) + ")";

                    whereClause = Renronia.Toolkit.AddToken(whereClause, temp, " AND ");
                }

                // DailyLogNumber
                if (!GalnoBex.Utils.StringHelper.IsNullOrEmptyTrimmed(DailyLogNumber))
                {
                    // Wraps everything built so far in parentheses and ORs it with the log-number
                    // match, giving (prior conditions) OR (number match). It sits after all other
                    // filters and before clearance, so the OR covers exactly the filters above it.
                    whereClause = Renronia.Toolkit.AddToken("(" + whereClause + ")", "(DailyLogs.DailyLogNumber LIKE " + Renronia.Toolkit.QuotedStr("%" + DailyLogNumber.Replace(" ", "%") + "%") + ")", " OR\n");
                }

                // Clearance
                if (!ClearanceUserGUID.Equals(Guid.Empty))
                {
                    // A log is visible to the user if they created it, if IsPublicClearance is
                    // non-zero, or if they belong to a group tied to one of the log's clearance
                    // groups through ClearanceGroupGroups and UserGroups.
                    string temp = "  (DailyLogs.CreatedByUserGUID = " + Renronia.Toolkit.GuidToQuotedStr(ClearanceUserGUID) + ") OR\r\n" +
                                "                            (DailyLogs.IsPublicClearance <> 0) OR\r\n" +
                                "                            EXISTS\r\n" +
                                "                            (   SELECT *\r\n" +
                                "                                FROM DailyLogClearanceGroups\r\n" +
                                "                                  INNER JOIN ClearanceGroupGroups\r\n" +
                                "                                    INNER JOIN Groups\r\n" +
                                "                                      INNER JOIN UserGroups\r\n" +
                                "                                      ON UserGroups.GroupGUID = Groups.GroupGUID\r\n" +
                                "                                    ON Groups.GroupGUID = ClearanceGroupGroups.GroupGUID\r\n" +
                                "                                  ON ClearanceGroupGroups.ClearanceGroupGUID = DailyLogClearanceGroups.ClearanceGroupGUID\r\n" +
                                "                                WHERE DailyLogClearanceGroups.DailyLogGUID = DailyLogs.DailyLogGUID\r\n" +
                                "                                AND UserGroups.UserGUID = " + Renronia.Toolkit.GuidToQuotedStr(ClearanceUserGUID) + ")";
                    // With no other filters the visibility test stands alone. Otherwise both sides
                    // are parenthesised so that its ORs cannot bind to the OR added for the log
                    // number.
                    if (whereClause == "")
                    {
                        whereClause = temp;
                    }
                    else
                    {
                        whereClause = Renronia.Toolkit.AddToken("(" + whereClause + ")", "(" + temp + ")", " AND\n");
                    }
                }

                // The WHERE keyword is added only to a non-empty clause, so callers can append the
                // result without checking it first.
                if (!string.IsNullOrEmpty(whereClause))
                {
                    whereClause = "WHERE " + whereClause;
                }
                return whereClause;
            }
        }

        #endregion
        #region Private Methods
        /// <summary>
        /// Returns true only when StartDateLow and StartDateHigh both have values and neither
        /// equals DateTime.MinValue, which counts as unset.
        /// </summary>
        private bool HasDate()
        {
            if (StartDateLow == null || StartDateHigh == null)
            {
                return false;
            }

            if (StartDateLow.Value == DateTime.MinValue || StartDateHigh.Value == DateTime.MinValue)
            {
                return false;
            }
            return true;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Builds a comma-separated, human-readable list of the active filters from the name and
        /// display properties rather than the GUIDs. Returns an empty string when nothing is set.
        /// </summary>
        public string OptionsDisplay
        {
            get
            {
                string display = "";
                // Uses string.IsNullOrEmpty rather than the trimmed test used for the SQL, so a
                // keyword made only of spaces is listed here but adds no SQL condition.
                if (!string.IsNullOrEmpty(Keyword))
                {
                    display = Renronia.Toolkit.AddToken(display, "Log No. / Employee / Patron / Text: " + Keyword, ", ");
                }
                if (!string.IsNullOrEmpty(DailyLogNumber))
                {
                    display = Renronia.Toolkit.AddToken(display, "Log No.: " + DailyLogNumber, ", ");
                }
                if (!DailyLogTypeGUID.Equals(Guid.Empty))
                {
                    display = Renronia.Toolkit.AddToken(display, "Daily Log Type: " + DailyLogTypeName, ", ");
                }
                if (!DailyLogSubTypeGUID.Equals(Guid.Empty))
                {
                    display = Renronia.Toolkit.AddToken(display, "Daily Log Sub Type: " + DailyLogSubTypeName, ", ");
                }
                if (!GeneralLocationGuid.Equals(Guid.Empty))
                {
                    display = Renronia.Toolkit.AddToken(display, "General Location: " + GeneralLocationName, ", ");
                }
                if (!SpecificLocationGuid.Equals(Guid.Empty))
                {
                    display = Renronia.Toolkit.AddToken(display, "Specific Location: " + SpecificLocationName, ", ");
                }
                if (!CameraGuid.Equals(Guid.Empty))
                {
                    display = Renronia.Toolkit.AddToken(display, "Camera: " + CameraName, ", ");
                }
                if (!MonitorGuid.Equals(Guid.Empty))
                {
                    display = Renronia.Toolkit.AddToken(display, "Monitor: " + MonitorName, ", ");
                }
                if (!ShiftGuid.Equals(Guid.Empty))
                {
                    display = Renronia.Toolkit.AddToken(display, "Shift: " + ShiftName, ", ");
                }
                if (DailyLogStatus != null)
                {
                    // DailyLogEnums.DailyLogStatusToName supplies the label, whereas the SQL uses
                    // the enum's ToString.
                    display = Renronia.Toolkit.AddToken(display, "Status: " + DailyLogEnums.DailyLogStatusToName(DailyLogStatus.Value), ", ");
                }
                if (!CreatedByUserGUID.Equals(Guid.Empty))
                {
                    display = Renronia.Toolkit.AddToken(display, "Operator: " + CreatedByDisplay, ", ");
                }
                if (HasDate())
                {
                    // Follows the same HasDate rule as the SQL, so a half-set range is not shown.
                    display = Renronia.Toolkit.AddToken(display, "Date Between: " + VisualCasinoToolkit.DateFormatterDisplay(StartDateLow.Value) + " and " + VisualCasinoToolkit.DateFormatterDisplay(StartDateHigh.Value), ", ");
                }
                // Each tri-state flag shows a positive label for true, a "Not" label for false and
                // nothing for null, mirroring the SQL.
                if (Continuous != null)
                {
                    if (Continuous.Value)
                    {
                        display = Renronia.Toolkit.AddToken(display, "Continuous", ", ");
                    }
                    else
                    {
                        display = Renronia.Toolkit.AddToken(display, "Not Continuous", ", ");
                    }
                }
                if (HighPriority != null)
                {
                    if (HighPriority.Value)
                    {
                        display = Renronia.Toolkit.AddToken(display, "High Priority", ", ");
                    }
                    else
                    {
                        display = Renronia.Toolkit.AddToken(display, "Not High Priority", ", ");
                    }
                }
                if (IsExecutiveSummaryOnly)
                {
                    display = Renronia.Toolkit.AddToken(display, "Is Executive Summary", ", ");
                }
                if (ProceduralViolation != null)
                {
                    if (ProceduralViolation.Value)
                    {
                        display = Renronia.Toolkit.AddToken(display, "Procedural Violation", ", ");
                    }
                    else
                    {
                        display = Renronia.Toolkit.AddToken(display, "Not Procedural Violation", ", ");
                    }
                }
                if (!PersonGUID.Equals(Guid.Empty))
                {
                    display = Renronia.Toolkit.AddToken(display, "Person: " + PersonDisplay, ", ");
                }

                return display;
            }
        }
        #endregion
    }
}
