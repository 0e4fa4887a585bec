/*
 * Holds one row of a per-customer summary of log submissions. SetProperties fills it from a reader
 * over SelectQuery, and the column aliases in that query match the names it reads.
 */
using GalnoBex.Data;
using System;
using System.Data.Common;

namespace GalnoBex.Logging
{
    public class CustomerLogSummary : ILoader, ISelectQuery
    {
        public string CustomerID { get; set; }
        public string CustomerName { get; set; }
        public Int64 MachineCount { get; set; }
        public Int64 LogSubmissionCount { get; set; }
        public Int64 TotalLogs { get; set; }
        public DateTime LastSubmission { get; set; }

        public CustomerLogSummary()
        {
            CustomerID = "";
            CustomerName = "";
            MachineCount = 0;
            LogSubmissionCount = 0;
            TotalLogs = 0;
            // MinValue remains when no row has been read.
            LastSubmission = DateTime.MinValue;
        }

        public void SetProperties(System.Data.Common.DbDataReader reader)
        {
            CustomerID = ReaderUtils.ReadString(reader, "CustomerID");
            CustomerName = ReaderUtils.ReadString(reader, "CustomerName");
            MachineCount = ReaderUtils.ReadInt64(reader, "MachineCount");
            LogSubmissionCount = ReaderUtils.ReadInt64(reader, "LogSubmissionCount");
            TotalLogs = ReaderUtils.ReadInt64(reader, "TotalLogs");
            LastSubmission = ReaderUtils.ReadDateTime(reader, "LastSubmission");
        }

        public string SelectQuery
        {
            get
            {
                // Groups submissions by customer. The LEFT JOIN keeps a submission that has no
                // Logs rows, and COUNT(*) still counts its single joined row, so one empty
                // submission gives TotalLogs 1 and LogSubmissionCount 1. MachineCount counts
                // distinct machine names across the customer's submissions.
                return "SELECT COUNT(*) as TotalLogs\r\n" +
", COUNT(DISTINCT LogInfos.LogInfoID) as LogSubmissionCount\r\n" +
", COUNT(DISTINCT LogInfos.MachineName) as MachineCount\r\n" +
", MAX(LogInfos.Start) as LastSubmission\r\n" +
", LogInfos.CustomerID\r\n" +
", LogInfos.CustomerName\r\n" +
"FROM LogInfos\r\n" +
"LEFT JOIN Logs\r\n" +
"ON LogInfos.LogInfoID = Logs.LogInfoID\r\n" +
"GROUP BY LogInfos.CustomerID, LogInfos.CustomerName";
            }
        }
    }
}
