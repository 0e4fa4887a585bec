/*
 * Keeps the display titles of the reports in static properties that the rest of the application
 * reads. LoadApplicationSettings fills each title from a system configuration value under an "RN-"
 * key. When the stored value is missing or empty, it falls back to the matching ...Original
 * constant. SaveDisplaySetting writes the current titles back under the same keys. Each method has
 * a factory overload, which opens and disposes its own connection and runs with no transaction,
 * and a connection overload that joins the caller's transaction.
 */
using Renronia.Data;
using GalnoBex.Logging;
using GalnoBex.Reporting;
using Alravik.VisualCasino.BL.Settings;
using System.Data.Common;

namespace Alravik.VisualCasino.BL.Reporting
{
    /// <summary>
    /// When these values are used in a report code UI they must be reloaded
    /// when saved or their default values will be used
    /// </summary>
    public class ReportNames
    {
        /// <summary>
        /// Current titles, settable from the user interface. Being static string properties, they
        /// stay null until a load assigns them.
        /// </summary>
        public static string EmployeeIncidentHistory { get; set; }
        public static string PatronIncidentHistory { get; set; }
        public static string IncidentRecoveryAmounts { get; set; }
        public static string IncidentSummary { get; set; }
        public static string IncidentStatistics { get; set; }
        public static string IncidentStatisticsTypeByLocation { get; set; }
        public static string IRProcedureViolationSummary { get; set; }
        public static string DailyLogs { get; set; }
        public static string DailyLogsStatisticsTypeByLocation { get; set; }
        public static string OperatorActivity { get; set; }

        /// <summary>
        /// Built-in default title, used whenever the stored value is missing or empty.
        /// </summary>
        public static string EmployeeIncidentHistoryOriginal
        {
            get { return "Employee Incident History"; }
        }

        public static string PatronIncidentHistoryOriginal
        {
            get { return "Patron/Suspect Incident History"; }
        }

        public static string IncidentRecoveryAmountsOriginal
        {
            get { return "Incident Recovery / Loss Amounts"; }
        }

        public static string IncidentSummaryOriginal
        {
            get { return "Incident Summary"; }
        }

        public static string IncidentStatisticsOriginal
        {
            get { return "Incident Statistics"; }
        }

        public static string IncidentStatisticsTypeByLocationOriginal
        {
            get { return "Incident Statistics Graph Type and Location"; }
        }
        public static string DailyLogsStatisticsTypeByLocationOriginal
        {
            get { return "Daily Logs Statistics Graph Type and Location"; }
        }

        public static string IRProcedureViolationSummaryOriginal
        {
            get { return "IR Procedure Violation Summary"; }
        }

        public static string DailyLogsOriginal
        {
            get { return "Daily Logs"; }
        }

        public static string OperatorActivityOriginal
        {
            get { return "Operator Activity"; }
        }

        /// <summary>
        /// The finally block hands the connection back to the factory even if one of the reads
        /// throws.
        /// </summary>
        public static void LoadApplicationSettings(IDbConnectionFactory factory)
        {
            DbConnection connection = factory.CreateConnection();
            try
            {
                LoadApplicationSettings(connection, null);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        /// <summary>
        /// Any null or empty result, including the starting empty string when the read leaves it
        /// unchanged, yields defaultValue. A value made only of spaces is kept as the title.
        /// </summary>
        private static string ReadValue(DbConnection connection, DbTransaction trans, string name, string defaultValue)
        {
            string report = "";
            SQLServerUtils.ReadSystemConfigurationValue(connection, trans, name, ref report);
            if (string.IsNullOrEmpty(report))
                return defaultValue;
            else
                return report;
        }

        /// <summary>
        /// Titles are assigned one at a time in this order, so if a read throws, the titles already
        /// read keep their new values and the rest keep their old ones.
        /// </summary>
        public static void LoadApplicationSettings(DbConnection connection, DbTransaction trans)
        {
            EmployeeIncidentHistory = ReadValue(connection, trans, "RN-EmployeeIncidentHistory", EmployeeIncidentHistoryOriginal);
            PatronIncidentHistory = ReadValue(connection, trans, "RN-PatronIncidentHistory", PatronIncidentHistoryOriginal);
            IncidentRecoveryAmounts = ReadValue(connection, trans, "RN-IncidentRecoveryAmounts", IncidentRecoveryAmountsOriginal);
            IncidentSummary = ReadValue(connection, trans, "RN-IncidentSummary", IncidentSummaryOriginal);
            IncidentStatistics = ReadValue(connection, trans, "RN-IncidentStatistics", IncidentStatisticsOriginal);
            IncidentStatisticsTypeByLocation = ReadValue(connection, trans, "RN-IncidentStatisticsTypeByLocation", IncidentStatisticsTypeByLocationOriginal);
            DailyLogsStatisticsTypeByLocation = ReadValue(connection, trans, "RN-DailyLogsStatisticsTypeByLocation", DailyLogsStatisticsTypeByLocationOriginal);
            IRProcedureViolationSummary = ReadValue(connection, trans, "RN-IRProcedureViolationSummary", IRProcedureViolationSummaryOriginal);
            DailyLogs = ReadValue(connection, trans, "RN-DailyLogs", DailyLogsOriginal);
            OperatorActivity = ReadValue(connection, trans, "RN-OperatorActivity", OperatorActivityOriginal);
        }


        /// <summary>
        /// Same connection handling as the loading overload: a connection is created, used without
        /// a transaction and always disposed through the factory.
        /// </summary>
        public static void SaveDisplaySetting(IDbConnectionFactory factory)
        {
            DbConnection connection = factory.CreateConnection();
            try
            {
                SaveDisplaySetting(connection, null);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        /// <summary>
        /// Writes all ten current titles as they stand. Each key matches the one read in
        /// LoadApplicationSettings, so a save followed by a load returns the same titles unless a
        /// saved value is empty.
        /// </summary>
        public static void SaveDisplaySetting(DbConnection connection, DbTransaction trans)
        {
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "RN-EmployeeIncidentHistory", ReportNames.EmployeeIncidentHistory);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "RN-PatronIncidentHistory", ReportNames.PatronIncidentHistory);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "RN-IncidentRecoveryAmounts", ReportNames.IncidentRecoveryAmounts);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "RN-IncidentSummary", ReportNames.IncidentSummary);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "RN-IncidentStatistics", ReportNames.IncidentStatistics);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "RN-IncidentStatisticsTypeByLocation", ReportNames.IncidentStatisticsTypeByLocation);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "RN-DailyLogsStatisticsTypeByLocation", ReportNames.DailyLogsStatisticsTypeByLocation);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "RN-IRProcedureViolationSummary", ReportNames.IRProcedureViolationSummary);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "RN-DailyLogs", ReportNames.DailyLogs);
            SQLServerUtils.WriteSystemConfigurationValue(connection, trans, "RN-OperatorActivity", ReportNames.OperatorActivity);
        }
    }
}
