/*
 * Writes logs to a database table and, when rolling is on, deletes rows older than rollingDays
 * after each insert. The overloads layer up: a factory opens a connection, a connection and
 * transaction give a command, and the command-level SaveLog runs the insert and then the rolling
 * delete on that same command. The category and message overloads build a SimpleLog with an id
 * from the static logCounter.
 */
using System;
using System.Data.Common;

using Renronia.Data;

namespace Renronia.Logging
{
    public class LogDb
    {
        public static string logTableName = "Logs";
        public static bool isRolling = true;
        public static int rollingDays = 30;
        public static int logCounter = 0;

        //  If the isRolling flag is set to true this function should be called inside
        //  a db transaction after inserting every log, to delete the expired logs
        public static void SaveLog(DbCommand command, ILog log)
        {
            FieldValuesList fieldValues = new FieldValuesList();
            // Column names here must exist in the table named by logTableName.
            fieldValues.AddFieldValue("LogID", log.LogId);
            fieldValues.AddFieldValue("LogDateTime", log.CreatedDate);
            fieldValues.AddFieldValue("Category", log.Category);
            fieldValues.AddFieldValue("Message", log.Message);
            fieldValues.AddFieldValue("MachineName", System.Environment.MachineName);

            command.CommandText = fieldValues.GetInsertSql(logTableName);
            command.ExecuteNonQuery();

            // Reuses the same command, so its CommandText is replaced after the insert has run.
            DeleteRollingLogs(command);
        }

        public static void SaveLog(DbConnection connection, DbTransaction trans, ILog log)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                LogDb.SaveLog(command, log);
            }
        }

        public static void SaveLog(DbConnectionFactory factory, ILog log)
        {
            DbConnection connection = factory.CreateConnection();

            try
            {
                // A null transaction runs both the insert and the rolling delete outside any
                // transaction.
                LogDb.SaveLog(connection, null, log);
            }
            finally
            {
                // Called in finally, so the connection is handed back even if the insert or delete
                // throws.
                factory.DisposeConnection(connection);
            }
        }

        //  If the isRolling flag is set to true this function should be called inside
        //  a db transaction after inserting every log, to delete the expired logs
        public static void SaveLog(DbCommand command, string category, string message)
        {
            SimpleLog log = new SimpleLog(category, message);
            // Post-increment: the first id is 0, then 1, and so on. The counter is static and
            // shared by every caller.
            log.LogId = LogDb.logCounter++;
            log.CreatedDate = DateTime.Now;
            LogDb.SaveLog(command, log);
        }

        public static void SaveLog(DbConnection connection, DbTransaction trans, string category, string message)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                LogDb.SaveLog(command, category, message);
            }
        }

        public static void SaveLog(DbConnectionFactory factory, string category, string message)
        {
            DbConnection connection = factory.CreateConnection();

            try
            {
                LogDb.SaveLog(connection, null, category, message);
            }
            finally
            {
                factory.DisposeConnection(connection);
            }
        }

        public static void DeleteRollingLogs(DbCommand command)
        {
            if (LogDb.isRolling == true)
            {
                // getDate() minus rollingDays subtracts that many days from the server's current
                // time. With 30, rows dated more than 30 days back are removed.
                command.CommandText = "DELETE " + logTableName + "\r\n" +
                                      "WHERE " + logTableName + ".LogDateTime < (getDate() - " + LogDb.rollingDays.ToString() + ")";
                command.ExecuteNonQuery();
            }
        }
    }
}
