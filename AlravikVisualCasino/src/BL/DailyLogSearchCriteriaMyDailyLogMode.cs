/*
 * Builds the two WHERE clauses for the daily-log list in the DailyLogSearchMode views it tests
 * (all or own logs, with or without only open ones), plus a title and short summary for the chosen
 * view. GetWheres fills whereClause1 with the main filter and whereClause2 with an optional second
 * filter for open or continuous logs; each comes back empty or starting with "WHERE ". In
 * auto-refresh mode the main clause is narrowed to logs created since LastSearchDate, which only
 * the caller updates, and the second clause gets no conditions beyond those below.
 */
using System;

namespace Alravik.VisualCasino.BL
{
    public class DailyLogSearchCriteriaMyDailyLogMode
    {
        #region Public Members
        public DailyLogSearchMode SearchMode;
        /// <summary>
        /// Captured once, as midnight of the day the object is created; it does not roll over by
        /// itself.
        /// </summary>
        public DateTime SearchDate = DateTime.Now.Date;
        public bool ShowContinuous;
        /// <summary>
        /// Serves as the clearance user in the All modes and as the required creator in the My
        /// modes.
        /// </summary>
        public Guid ClearanceUserGuid = Guid.Empty;

        #region AutoRefresh
        /// <summary>
        /// Lower bound on DailyLogsExt.CreationDate during auto refresh. It stays at
        /// DateTime.MinValue until the caller assigns it.
        /// </summary>
        public DateTime LastSearchDate = DateTime.MinValue;

        /// <summary>
        /// Both out values start empty. The mode sets the base filter, auto refresh adds a
        /// creation-time bound, then the All modes add the clearance test and the My modes add a
        /// creator test.
        /// </summary>
        public void GetWheres(bool forAutoRefresh, out string whereClause1, out string whereClause2)
        {
            whereClause1 = "";
            whereClause2 = "";

            // Selected Mode
            if (SearchMode == DailyLogSearchMode.AllOpenDailyLogs ||
                SearchMode == DailyLogSearchMode.MyOpenDailyLogs)
            {
                whereClause1 = Renronia.Toolkit.AddToken(whereClause1, "DailyLogsExt.DailyLogStatus = 'Open'", " AND\n");

                // Only MyOpenDailyLogs outside auto refresh puts the open status into
                // whereClause2; the My branch below may then AND continuous conditions onto it.
                if (SearchMode == DailyLogSearchMode.MyOpenDailyLogs && forAutoRefresh == false)
                {
                    whereClause2 = Renronia.Toolkit.AddToken(whereClause2, "DailyLogsExt.DailyLogStatus = 'Open'", " AND\n");
                }
            }
            else
            {
                // A half-open day window from SearchDate up to, but not including, the next day.
                // For day D this gives StartDate >= D AND StartDate < D+1.
                whereClause1 = Renronia.Toolkit.AddToken(whereClause1, "DailyLogs.StartDate >= " + Renronia.Toolkit.DateToSQL(SearchDate), " AND\n");
                whereClause1 = Renronia.Toolkit.AddToken(whereClause1, "DailyLogs.StartDate < " + Renronia.Toolkit.DateToSQL(SearchDate.AddDays(1)), " AND\n");
            }

            // If we are doing an auto refresh
            if (forAutoRefresh)
            {
                // ..then limit the query to the creation date. Otherwise, we are going to be refetching large amounts of data all the time
                whereClause1 = Renronia.Toolkit.AddToken(whereClause1, "DailyLogsExt.CreationDate >= " + Renronia.Toolkit.DateTimeToSQL(LastSearchDate), " AND\n");
            }

            // All Open
            if (SearchMode == DailyLogSearchMode.AllOpenDailyLogs)
            {
                // This second clause picks open continuous logs regardless of SearchDate, and is
                // only built outside auto refresh.
                if (!forAutoRefresh && ShowContinuous)
                {
                    whereClause2 = Renronia.Toolkit.AddToken(whereClause2, "DailyLogsExt.DailyLogStatus = 'Open' AND DailyLogsExt.Continuous <> 0", " AND\n");
                }

                // Clearance test: the user created the log, the log is public, or the user is in a
                // group attached to one of the log's clearance groups.
                string temp = "  (DailyLogs.CreatedByUserGUID = " + Renronia.Toolkit.GuidToQuotedStr(ClearanceUserGuid) + ") OR\r\n" +
                                    "                        (DailyLogs.IsPublicClearance <> 0) OR\r\n" +
                                    "                        EXISTS\r\n" +
                                    "                        (   SELECT *\r\n" +
                                    "                            FROM DailyLogClearanceGroups\r\n" +
                                    "                                INNER JOIN ClearanceGroupGroups\r\n" +
                                    "                                INNER JOIN Groups\r\n" +
                                    "                                    INNER JOIN UserGroups\r\n" +
                                    "                                    ON UserGroups.GroupGUID = Groups.GroupGUID\r\n" +
                                    "                                ON Groups.GroupGUID = ClearanceGroupGroups.GroupGUID\r\n" +
                                    "                                ON ClearanceGroupGroups.ClearanceGroupGUID = DailyLogClearanceGroups.ClearanceGroupGUID\r\n" +
                                    "                            WHERE DailyLogClearanceGroups.DailyLogGUID = DailyLogs.DailyLogGUID\r\n" +
                                    "                            AND UserGroups.UserGUID = " + Renronia.Toolkit.GuidToQuotedStr(ClearanceUserGuid) + ")";

                // whereClause1 always holds a status or date condition by this point, so the
                // parenthesised AND branch is the one taken.
                if (whereClause1 == "")
                {
                    whereClause1 = temp;
                }
                else
                {
                    whereClause1 = Renronia.Toolkit.AddToken("(" + whereClause1 + ")", "(" + temp + ")", " AND\n");
                }
                // The second clause gets the clearance test only if it was built; an empty second
                // clause stays empty.
                if (whereClause2 != "")
                {
                    whereClause2 = Renronia.Toolkit.AddToken("(" + whereClause2 + ")", "(" + temp + ")", " AND\n");
                }
            }
            // All
            else if (SearchMode == DailyLogSearchMode.AllDailyLogs)
            {
                if (!forAutoRefresh && ShowContinuous)
                {
                    // Continuous logs created between one month before SearchDate and the start of
                    // the next day, with both ends inclusive. AddMonths clamps the day, so a
                    // SearchDate on the 31st steps back to the 30th when the previous month has 30
                    // days.
                    whereClause2 = Renronia.Toolkit.AddToken(whereClause2, "DailyLogsExt.CreationDate <= " + Renronia.Toolkit.DateToSQL(SearchDate.AddDays(1)) +
                                        " AND DailyLogsExt.CreationDate >= " + Renronia.Toolkit.DateToSQL(SearchDate.AddMonths(-1)) +
                                        " AND DailyLogsExt.Continuous <> 0", " AND\n");
                }
                string temp = "  (DailyLogs.CreatedByUserGUID = " + Renronia.Toolkit.GuidToQuotedStr(ClearanceUserGuid) + ") OR\r\n" +
                            "                        (DailyLogs.IsPublicClearance <> 0) OR\r\n" +
                            "                        EXISTS\r\n" +
                            "                        (   SELECT *\r\n" +
                            "                            FROM DailyLogClearanceGroups\r\n" +
                            "                                INNER JOIN ClearanceGroupGroups\r\n" +
                            "                                INNER JOIN Groups\r\n" +
                            "                                    INNER JOIN UserGroups\r\n" +
                            "                                    ON UserGroups.GroupGUID = Groups.GroupGUID\r\n" +
                            "                                ON Groups.GroupGUID = ClearanceGroupGroups.GroupGUID\r\n" +
                            "                                ON ClearanceGroupGroups.ClearanceGroupGUID = DailyLogClearanceGroups.ClearanceGroupGUID\r\n" +
                            "                            WHERE DailyLogClearanceGroups.DailyLogGUID = DailyLogs.DailyLogGUID\r\n" +
                            "                            AND UserGroups.UserGUID = " + Renronia.Toolkit.GuidToQuotedStr(ClearanceUserGuid) + ")";

                if (whereClause1 == "")
                {
                    whereClause1 = temp;
                }
                else
                {
                    whereClause1 = Renronia.Toolkit.AddToken("(" + whereClause1 + ")", "(" + temp + ")", " AND\n");
                }
                if (whereClause2 != "")
                {
                    whereClause2 = Renronia.Toolkit.AddToken("(" + whereClause2 + ")", "(" + temp + ")", " AND\n");
                }
            }
            // My
            else
            {
                // This branch handles every mode other than AllOpenDailyLogs and AllDailyLogs,
                // including MyOpenDailyLogs, whose open-status second clause is then ANDed with
                // these creator and continuous conditions.
                if (!forAutoRefresh && ShowContinuous)
                {
                    whereClause2 = Renronia.Toolkit.AddToken(whereClause2, "DailyLogs.CreatedByUserGUID = " + Renronia.Toolkit.GuidToQuotedStr(ClearanceUserGuid) +
                                        " AND DailyLogsExt.CreationDate <= " + Renronia.Toolkit.DateToSQL(SearchDate.AddDays(1)) +
                                        " AND DailyLogsExt.CreationDate >= " + Renronia.Toolkit.DateToSQL(SearchDate.AddMonths(-1)) +
                                        " AND DailyLogsExt.Continuous <> 0", " AND\n");
                }

                // Own logs are limited by creator alone, so no clearance subquery is added here.
                whereClause1 = Renronia.Toolkit.AddToken(whereClause1, "DailyLogs.CreatedByUserGUID = " + Renronia.Toolkit.GuidToQuotedStr(ClearanceUserGuid), " AND\n");
            }

            // Add the "Where" clause
            if (!string.Equals(whereClause1, ""))
            {
                whereClause1 = "WHERE " + whereClause1;
            }
            if (!string.Equals(whereClause2, ""))
            {
                whereClause2 = "WHERE " + whereClause2;
            }
        }
        #endregion
        #endregion
        #region Public Properties
        /// <summary>
        /// Sets title from the mode. The returned summary is the formatted SearchDate for the
        /// non-open modes; for the open modes, which ignore the date, it is overwritten with "All
        /// Open" or "My Open".
        /// </summary>
        public string OptionsDisplay(out string title)
        {
            string result = "";

            // Date
            result = "Date: " + VisualCasinoToolkit.DateFormatterDisplay(SearchDate);

            if (SearchMode == DailyLogSearchMode.AllOpenDailyLogs)
            {
                title = "All Open Daily Logs";
                result = "All Open";
            }
            else if (SearchMode == DailyLogSearchMode.MyOpenDailyLogs)
            {
                title = "My Open Daily Logs";
                result = "My Open";
            }
            else if (SearchMode == DailyLogSearchMode.AllDailyLogs)
            {
                title = "All Daily Logs";
            }
            else
            {
                title = "My Daily Logs";
            }

            return result;
        }
        #endregion
    }
}
