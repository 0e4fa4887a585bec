/*
 * Builds the SQL WHERE clause and a readable list of active filters for a daily log search, and
 * maps result rows to DailyLog objects. Filters live in public fields and properties, where
 * Guid.Empty, null or empty text means the filter is off. WhereClauseSQL and OptionsDisplay check
 * the same filters in nearly the same order, so the summary shown to the user follows the query. A
 * caller pairs the text from GetSQL with GetWhereClause, reads rows through GetObjectFromReader,
 * and can compare results with IsEqual. The IsOld flag decides whether the clause and the summary
 * are produced at all.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia;
using GalnoBex.Data;
using GalnoBex.Utils;
using GalnoBex.Controls;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Search criteria for daily logs: each filter is a value that stays at its empty default until
    /// set, plus a matching name or display string that is used only to label it in OptionsDisplay.
    /// </summary>
    public class DailyLogSearchCriteria : ISearchCriteria
    {
        /// <summary>
        /// Free text matched as a substring against log numbers, person names and numbers, camera
        /// and monitor names, descriptions, locations and source.
        /// </summary>
        public string Keyword = string.Empty;
        public string DailyLogNumber = string.Empty;
        public Guid DailyLogTypeGUID = Guid.Empty;
        public Guid DailyLogSubTypeGUID = Guid.Empty;
        public Guid CreatedByUserGUID = Guid.Empty;
        /// <summary>
        /// Both date bounds must be set, and neither may be DateTime.MinValue, before the date
        /// filter applies (see HasDate).
        /// </summary>
        public DateTime? StartDateLow = null;
        public DateTime? StartDateHigh = null;
        /// <summary>
        /// Tri-state flags: null leaves the column unfiltered, true requires 1, false requires
        /// anything other than 1.
        /// </summary>
        public bool? Continuous = null;
        public bool? HighPriority = null;
        public bool? ProceduralViolation = null;
        public bool IsExecutiveSummaryOnly = false;
        public Guid PersonGUID = Guid.Empty;
        public string DailyLogTypeName { get; set; }
        public string DailyLogSubTypeName { get; set; }
        public string CreatedByDisplay { get; set; }
        public string PersonDisplay { get; set; }
        /// <summary>
        /// When set, results are limited to logs this user may see; it has no entry in
        /// OptionsDisplay.
        /// </summary>
        public Guid ClearanceUserGUID = Guid.Empty;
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

        /// <summary>
        /// Compared as the enum member's name text, since WhereClauseSQL quotes
        /// DailyLogStatus.Value.ToString().
        /// </summary>
        public DailyLogStatus? DailyLogStatus { get; set; }

        private string title = "Daily Logs";

        /// <summary>
        /// Builds the clause by appending one condition per active filter to q with
        /// Toolkit.AddToken, mostly joined with AND, and prefixes "WHERE " only when something was
        /// added, so with no filters set the result is an empty string.
        /// </summary>
        public string WhereClauseSQL
        {
            get
            {
                string q = "";
                // All keyword matches are ORed together inside one parenthesised group, and that
                // group as a whole is ANDed with the other filters.
                if (!StringHelper.IsNullOrEmptyTrimmed(this.Keyword))
                {
                    string k = "";
                    k = Toolkit.AddToken(k, "DailyLogs.DailyLogNumber LIKE " + Toolkit.QuotedStr("%" + this.Keyword + "%"), " OR\n");
                    string ss = this.Keyword;

                    string names = "";
                    // Splits the keyword into words on space, comma, newline and tab; every word
                    // must appear in the first, middle or last name. For "Ann Lee" this gives
                    // (FirstName LIKE '%Ann%' OR MiddleName LIKE '%Ann%' OR LastName LIKE '%Ann%')
                    // AND the same test for '%Lee%'.
                    foreach (string s1 in ss.Split(' ', ',', '\n', '\t'))
                    {
                        // Consecutive separators produce empty parts, which are skipped so they
                        // add no name test.
                        if (s1.Length == 0) continue;
                        string p = Toolkit.QuotedStr("%" + s1 + "%");
                        string name = "(~tablename~.FirstName LIKE " + p + " OR ~tablename~.MiddleName LIKE " + p + " OR ~tablename~.LastName LIKE " + p + ")";
                        names = Toolkit.AddToken(names, name, " AND ");
                    }
                    // If no word survived the split, the names test becomes (1 = 0), which is
                    // always false, so only the employee and account number tests can match a
                    // person.
                    names = names.Length > 0 ? " (" + names + ") " : " (1 = 0) ";

                    // Keeps a log if any linked person has the whole keyword in their employee or
                    // account number or matches every word in their names; ~tablename~ is replaced
                    // with Persons here.
                    string where = @"EXISTS 
                            (SELECT *
                            FROM DailyLogPersons
                              INNER JOIN Persons
                              ON Persons.PersonGUID = DailyLogPersons.PersonGUID
                            WHERE DailyLogPersons.DailyLogGUID = DailyLogs.DailyLogGUID
                            AND (   Persons.EmployeeNumber LIKE " + Toolkit.QuotedStr("%" + this.Keyword + "%") + @" OR
                                    Persons.AccountNumber LIKE " + Toolkit.QuotedStr("%" + this.Keyword + "%") + @" OR
                                    " + names.Replace("~tablename~", "Persons") + "))";

                    k = Toolkit.AddToken(k, where, " OR ");

                    string cwhere = @"EXISTS 
                            (SELECT *
                            FROM DailyLogCameras
                              INNER JOIN Cameras
                              ON Cameras.CameraGUID = DailyLogCameras.CameraGUID
                            WHERE DailyLogCameras.DailyLogGUID = DailyLogs.DailyLogGUID
                            AND Cameras.CameraName LIKE " + Toolkit.QuotedStr("%" + this.Keyword + "%") + ")";
                    k = Toolkit.AddToken(k, cwhere, " OR ");

                    string mwhere = @"EXISTS 
                            (SELECT *
                            FROM DailyLogMonitors
                              INNER JOIN Monitors
                              ON Monitors.MonitorGUID = DailyLogMonitors.MonitorGUID
                            WHERE DailyLogMonitors.DailyLogGUID = DailyLogs.DailyLogGUID
                            AND Monitors.MonitorName LIKE " + Toolkit.QuotedStr("%" + this.Keyword + "%") + ")";
                    k = Toolkit.AddToken(k, mwhere, " OR ");

                    // GeneralLocations, SpecificLocations and DailyLogsExt are not joined here, so
                    // they must be present in the FROM text that GetSQL returns.
                    k = Toolkit.AddToken(k, "DailyLogs.Description LIKE " + Toolkit.QuotedStr("%" + this.Keyword + "%"), " OR ");
                    k = Toolkit.AddToken(k, "DailyLogs.BriefDescription LIKE " + Toolkit.QuotedStr("%" + this.Keyword + "%"), " OR ");
                    k = Toolkit.AddToken(k, "GeneralLocations.GeneralLocationName LIKE " + Toolkit.QuotedStr("%" + this.Keyword + "%"), " OR ");
                    k = Toolkit.AddToken(k, "SpecificLocations.SpecificLocationName LIKE " + Toolkit.QuotedStr("%" + this.Keyword + "%"), " OR ");
                    k = Toolkit.AddToken(k, "DailyLogsExt.Source LIKE " + Toolkit.QuotedStr("%" + this.Keyword + "%"), " OR ");
                    q = Toolkit.AddToken(q, "(" + k + ")", " AND ");
                }
                if (!StringHelper.IsNullOrEmptyTrimmed(DailyLogNumber))
                {
                    // Spaces in the number act as wildcards: "12 34" becomes LIKE '%12%34%'.
                    q = Toolkit.AddToken(q, "DailyLogs.DailyLogNumber LIKE " + Toolkit.QuotedStr("%" + DailyLogNumber.Replace(" ", "%") + "%"), " AND\n");
                }
                if (!DailyLogTypeGUID.Equals(Guid.Empty))
                {
                    q = Toolkit.AddToken(q, "DailyLogs.DailyLogTypeGUID = " + Toolkit.GuidToQuotedStr(DailyLogTypeGUID), " AND\n");
                }
                if (!DailyLogSubTypeGUID.Equals(Guid.Empty))
                {
                    q = Toolkit.AddToken(q, "DailyLogsExt.DailyLogSubTypeGUID = " + Toolkit.GuidToQuotedStr(DailyLogSubTypeGUID), " AND\n");
                }
                if (!GeneralLocationGuid.Equals(Guid.Empty))
                {
                    q = Toolkit.AddToken(q, "DailyLogsExt.GeneralLocationGuid = " + Toolkit.GuidToQuotedStr(GeneralLocationGuid), " AND\n");
                }
                if (!SpecificLocationGuid.Equals(Guid.Empty))
                {
                    q = Toolkit.AddToken(q, "DailyLogsExt.SpecificLocationGuid = " + Toolkit.GuidToQuotedStr(SpecificLocationGuid), " AND\n");
                }

                if(DailyLogStatus.HasValue)
                {
                    // The value is wrapped in single quotes by hand, because it is enum name text
                    // rather than a GUID or date.
                    q = Toolkit.AddToken(q, "DailyLogsExt.DailyLogStatus = '" + DailyLogStatus.Value.ToString()+"'", " AND\n");
                }

                if (!CameraGuid.Equals(Guid.Empty))
                {
                    // Uses EXISTS so a log linked to the camera more than once is still returned
                    // only once; the monitor filter below works the same way.
                    string e = @"EXISTS 
                            (SELECT *
                            FROM DailyLogCameras
                            WHERE DailyLogCameras.DailyLogGuid = DailyLogs.DailyLogGuid 
                            AND DailyLogCameras.CameraGuid = " + Toolkit.GuidToQuotedStr(CameraGuid) + @" 
                            )";
                    q = Toolkit.AddToken(q, e, " AND \n");
                }

                if (!MonitorGuid.Equals(Guid.Empty))
                {
                    string e = @"EXISTS 
                            (SELECT *
                            FROM DailyLogMonitors
                            WHERE DailyLogMonitors.DailyLogGuid = DailyLogs.DailyLogGuid 
                            AND DailyLogMonitors.MonitorGuid = " + Toolkit.GuidToQuotedStr(MonitorGuid) + @" 
                            )";
                    q = Toolkit.AddToken(q, e, " AND \n");
                }


                if (!ShiftGuid.Equals(Guid.Empty))
                {

                    // Keeps a log when dbo.fn_CompareTime returns a value above zero for the
                    // shift's start and end times and the log's start and end dates.
                    string e = @"EXISTS 
                            (SELECT *
                            FROM Shifts
                            WHERE Shifts.ShiftGuid = " + Toolkit.GuidToQuotedStr(ShiftGuid) + @" 
                            AND dbo.fn_CompareTime(Shifts.StartTime, Shifts.EndTime, DailyLogs.StartDate, DailyLogs.EndDate) > 0
                            )";
                    q = Toolkit.AddToken(q, e, " AND \n");
                }

                if (!CreatedByUserGUID.Equals(Guid.Empty))
                {
                    q = Toolkit.AddToken(q, "DailyLogs.CreatedByUserGUID = " + Toolkit.GuidToQuotedStr(CreatedByUserGUID), " AND\n");
                }

                if (HasDate())
                {
                    // SQL BETWEEN is inclusive at both ends, so logs starting exactly at
                    // StartDateLow or StartDateHigh are kept.
                    q = Toolkit.AddToken(q, "DailyLogs.StartDate BETWEEN " + Toolkit.DateTimeToSQL(StartDateLow.Value) + " AND " + Toolkit.DateTimeToSQL(StartDateHigh.Value), " AND\n");
                }

                // Shared scratch value for the three flag filters; each block assigns it before
                // use, so no value carries over between them.
                string emptyOrderStatement = "";
                if (Continuous.HasValue)
                {
                    if (Continuous.Value)
                        emptyOrderStatement = " = 1";
                    else
                        emptyOrderStatement = " <> 1";

                    q = Toolkit.AddToken(q, "DailyLogsExt.Continuous " + emptyOrderStatement, " AND\n");
                }
                if (HighPriority.HasValue)
                {
                    if (HighPriority.Value)                    
                        emptyOrderStatement = " = 1";                    
                    else                    
                        emptyOrderStatement = " <> 1";                    

                    q = Toolkit.AddToken(q, "DailyLogsExt.HighPriority " + emptyOrderStatement, " AND\n");
                }
                if(IsExecutiveSummaryOnly)
                {
                    q = Toolkit.AddToken(q, "DailyLogsExt.IsExecutiveSummary = 1", " AND\n");
                }
                if (ProceduralViolation.HasValue)
                {
                    if (ProceduralViolation.Value)
                        emptyOrderStatement = " = 1";
                    else
                        emptyOrderStatement = " <> 1";

                    q = Toolkit.AddToken(q, "DailyLogsExt.ProceduralViolation " + emptyOrderStatement, " AND\n");
                }

                if (!PersonGUID.Equals(Guid.Empty))
                {
                    string where = @"EXISTS 
                            (SELECT *
                            FROM DailyLogPersons
                            WHERE DailyLogPersons.DailyLogGUID = DailyLogs.DailyLogGUID
                            AND DailyLogPersons.PersonGUID = " + Toolkit.GuidToQuotedStr(PersonGUID) + ")";

                    q = Toolkit.AddToken(q, where, " AND ");
                }

                if (!StringHelper.IsNullOrEmptyTrimmed(DailyLogNumber))
                {
                    // Wraps everything built so far and ORs the number match onto it, so a log
                    // whose number matches passes whatever the earlier filters say; only the
                    // clearance clause added below still narrows those rows.
                    q = Toolkit.AddToken("(" + q + ")", @"(DailyLogs.DailyLogNumber LIKE " + Toolkit.QuotedStr("%" + DailyLogNumber.Replace(" ", "%") + "%") + ")", " OR\n");

                }
                if (!ClearanceUserGUID.Equals(Guid.Empty))
                {
                    // A user may see a log they created, any log with IsPublicClearance non-zero,
                    // or a log whose clearance groups contain a group the user belongs to.
                    string clearanceSQL = @"  (DailyLogs.CreatedByUserGUID = " + Toolkit.GuidToQuotedStr(ClearanceUserGUID) + @") OR
                            (DailyLogs.IsPublicClearance <> 0) OR
                            EXISTS
                            (   SELECT *
                                FROM DailyLogClearanceGroups
                                  INNER JOIN ClearanceGroupGroups
                                    INNER JOIN Groups
                                      INNER JOIN UserGroups
                                      ON UserGroups.GroupGUID = Groups.GroupGUID
                                    ON Groups.GroupGUID = ClearanceGroupGroups.GroupGUID
                                  ON ClearanceGroupGroups.ClearanceGroupGUID = DailyLogClearanceGroups.ClearanceGroupGUID
                                WHERE DailyLogClearanceGroups.DailyLogGUID = DailyLogs.DailyLogGUID
                                AND UserGroups.UserGUID = " + Toolkit.GuidToQuotedStr(ClearanceUserGUID) + ")";
                    // Without other filters the three ORed terms stand alone; otherwise both sides
                    // are parenthesised so the ORs cannot bind to the earlier conditions.
                    if (q == "")
                        q = clearanceSQL;
                    else
                        q = Toolkit.AddToken("(" + q + ")", "(" + clearanceSQL + ")", " AND\n");

                }
                if (!string.IsNullOrEmpty(q))
                {
                    q = "WHERE " + q;
                }

                return q;
            }
        }

        /// <summary>
        /// Returns true only when both bounds hold a value and neither is DateTime.MinValue;
        /// WhereClauseSQL and OptionsDisplay both use it, so the date filter and its label always
        /// appear together.
        /// </summary>
        private bool HasDate()
        {
            if (!StartDateLow.HasValue || !StartDateHigh.HasValue)
                return false;

            if (StartDateLow.Value == DateTime.MinValue || StartDateHigh.Value == DateTime.MinValue)
                return false;

            return true;
        }

        /// <summary>
        /// Joins a label for each active filter with ", ", for example "Camera: Lobby, High
        /// Priority", using the stored name fields rather than reading names from the database.
        /// </summary>
        public string OptionsDisplay
        {
            get
            {
                string r = "";
                // Unlike WhereClauseSQL, this check uses string.IsNullOrEmpty, so the keyword is
                // listed whenever it is not null or empty.
                if (!string.IsNullOrEmpty(this.Keyword))
                {
                    r = Toolkit.AddToken(r, "Log No. / Employee / Patron / Text: " + this.Keyword, ", ");
                }
                if (!string.IsNullOrEmpty(DailyLogNumber))
                {
                    r = Toolkit.AddToken(r, "Log No.: " + DailyLogNumber, ", ");
                }
                if (!DailyLogTypeGUID.Equals(Guid.Empty))
                {
                    r = Toolkit.AddToken(r, "Daily Log Type: " + DailyLogTypeName, ", ");
                }
                if (!DailyLogSubTypeGUID.Equals(Guid.Empty))
                {
                    r = Toolkit.AddToken(r, "Daily Log Sub Type: " + DailyLogSubTypeName, ", ");
                }
                if (!GeneralLocationGuid.Equals(Guid.Empty))
                {
                    r = Toolkit.AddToken(r, "General Location: " + GeneralLocationName, ", ");
                }
                if (!SpecificLocationGuid.Equals(Guid.Empty))
                {
                    r = Toolkit.AddToken(r, "Specific Location: " + SpecificLocationName, ", ");
                }

                if (!CameraGuid.Equals(Guid.Empty))
                {
                    r = Toolkit.AddToken(r, "Camera: " + CameraName, ", ");
                }

                if (!MonitorGuid.Equals(Guid.Empty))
                {
                    r = Toolkit.AddToken(r, "Monitor: " + MonitorName, ", ");
                }

                if (!ShiftGuid.Equals(Guid.Empty))
                {
                    r = Toolkit.AddToken(r, "Shift: " + ShiftName, ", ");
                }

                if (DailyLogStatus.HasValue)
                {
                    // Uses DailyLogEnums.DailyLogStatusToName for a display name, while the SQL
                    // compares the raw enum name.
                    r = Toolkit.AddToken(r, "Status: " + DailyLogEnums.DailyLogStatusToName(DailyLogStatus.Value), ", ");
                }

                if (!CreatedByUserGUID.Equals(Guid.Empty))
                {
                    r = Toolkit.AddToken(r, "Operator: " + CreatedByDisplay, ", ");
                }
                if (HasDate())
                {
                    r = Toolkit.AddToken(r, "Date Between: " + VisualCasinoToolkit.DateFormatterDisplay(StartDateLow.Value) + " and " + VisualCasinoToolkit.DateFormatterDisplay(StartDateHigh.Value), ", ");
                }
                if (Continuous.HasValue)
                {
                    if (Continuous.Value)
                        r = Toolkit.AddToken(r, "Continuous", ", ");
                    else
                        r = Toolkit.AddToken(r, "Not Continuous", ", ");
                }
                if (HighPriority.HasValue)
                {
                    if (HighPriority.Value)
                        r = Toolkit.AddToken(r, "High Priority", ", ");
                    else
                        r = Toolkit.AddToken(r, "Not High Priority", ", ");
                }
                if (IsExecutiveSummaryOnly)
                    r = Toolkit.AddToken(r, "Is Executive Summary", ", ");

                if (ProceduralViolation.HasValue)
                {
                    if (ProceduralViolation.Value)
                        r = Toolkit.AddToken(r, "Procedural Violation", ", ");
                    else
                        r = Toolkit.AddToken(r, "Not Procedural Violation", ", ");
                }
                if (!PersonGUID.Equals(Guid.Empty))
                {
                    r = Toolkit.AddToken(r, "Person: " + PersonDisplay, ", ");
                }

                return r;
            }
        }


        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }

        /// <summary>
        /// When false, GetWhereClause and GetOptionsDisplay return empty strings, so the criteria
        /// add no conditions and no summary.
        /// </summary>
        public bool IsOld = true;
        public bool ForAutoRefresh { get; set; }

        public Guid SearchGuid
        {
            get; set;
        }

        public IDatabaseConnectionFactory Factory
        {
            get;
            set;
        }

        public GalnoBex.Controls.ColumnSorter ColumnSorter
        {
            // Always null; this criteria type provides no column sorter.
            get { return null; }
        }

        /// <summary>
        /// Supplies the SELECT ... FROM text that the WHERE clause is appended to; the clause names
        /// tables such as DailyLogsExt that this text must supply.
        /// </summary>
        public string GetSQL()
        {
            return DailyLog.GetPropertiesSelectFrom();
        }

        /// <summary>
        /// Values are written into the clause as quoted literals, so the parameters dictionary is
        /// always returned empty.
        /// </summary>
        public string GetWhereClause(out Dictionary<string, object> parameters)
        {
            parameters = new Dictionary<string, object>();

            if (IsOld)
            {
                return WhereClauseSQL;
            }
            else
            {
                return "";
            }
        }

        public string GetOptionsDisplay()
        {
            if (IsOld)
            {
                return OptionsDisplay;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Creates a new DailyLog for each row and fills it from the reader's current row; the
        /// caller advances the reader.
        /// </summary>
        public GalnoBex.Data.ILoader GetObjectFromReader(DbDataReader reader)
        {
            DailyLog dailyLog = new DailyLog();
            dailyLog.SetPropertiesWithReader(reader);
            return dailyLog;
        }

        /// <summary>
        /// Two logs count as equal when their DailyLogGUIDs match, and two nulls are equal. A null
        /// on only one side gives false, and so does a failed cast when either object is not a
        /// DailyLog, because the exception is caught.
        /// </summary>
        public bool IsEqual(object obj1, object obj2)
        {
            try
            {
                if (obj1 == null && obj2 == null) return true;
                if (obj1 == null) return false;
                if (obj2 == null) return false;
                DailyLog o1 = (DailyLog)obj1;
                DailyLog o2 = (DailyLog)obj2;
                return (o1.DailyLogGUID.Equals(o2.DailyLogGUID));
            }
            catch
            {
                return false;
            }
        }
    }
}
