/*
 * Wraps SQL Server administration in static helpers that run T-SQL text through ADOHelper on a
 * connection the caller has already opened. Transaction control, backup, restore and login
 * remapping are plain statements, so what they affect depends on the database the connection is
 * using at that moment. Restore and login remapping read that database with
 * GetCurrentDatabaseName, switch with USE, and switch back in a finally block. Version detection
 * decides which catalog GetDatabaseNames reads, and DatabaseExists builds on that list.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Xml;
using System;
using System.Web;

namespace Renronia.Data
{
    public class SQLServerUtils
    {
        /// <summary>
        /// Issues BEGIN TRANSACTION as plain T-SQL rather than through
        /// DbConnection.BeginTransaction, so no DbTransaction object exists and the transaction
        /// lives only in the server session; CommitTransaction or RollbackTransaction must later
        /// run on the same connection.
        /// </summary>
        public static void BeginTransaction(DbConnection connection)
        {
            ADOHelper.ExecuteNonQuery(connection, "BEGIN TRANSACTION");
        }

        public static void CommitTransaction(DbConnection connection)
        {
            ADOHelper.ExecuteNonQuery(connection, "COMMIT TRANSACTION");
        }

        public static void RollbackTransaction(DbConnection connection)
        {
            ADOHelper.ExecuteNonQuery(connection, "ROLLBACK TRANSACTION");
        }

        /// <summary>
        /// Wraps an identifier in brackets and doubles any closing bracket inside it, so a]b
        /// becomes [a]]b] and cannot end the identifier early; null becomes [].
        /// </summary>
        static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        //Offline backup works for MS SQL Server Express 2005	
        public static void BackupDatabase(DbConnection connection, string databaseName, string filename)
        {
            // WITH INIT overwrites any backup sets already in the target file instead of appending
            // a new one after them.
            String cmd =
                "BACKUP DATABASE " + QuoteName(databaseName) + "\r\n" +
                "TO DISK = " + Toolkit.QuotedStr(filename) + "\r\n" +
                "WITH INIT";

            ADOHelper.ExecuteNonQuery(connection, cmd, 0);
        }

        public static void RestoreDatabase(DbConnection connection, string databaseName, string filename)
        {
            // Remembered so the finally block knows whether the connection has to be put back onto
            // the restored database.
            string currDatabaseName = GetCurrentDatabaseName(connection);

            // if restoring the database we are in, then switch to the master database.
            if (Toolkit.SameText(currDatabaseName, databaseName))
            {
                // RESTORE cannot replace a database that the issuing session is itself using, so
                // the session moves away first.
                ADOHelper.ExecuteNonQuery(connection, "USE master");
            }

            try
            {
                //This command will restore an online backup from MSSQL SERver Express 2005
                String cmd =
                    "ALTER DATABASE " + QuoteName(databaseName) + " SET SINGLE_USER WITH " +
                    " ROLLBACK IMMEDIATE " + "\r\n" +
                    "RESTORE DATABASE " + QuoteName(databaseName) + "\r\n" +
                    "   FROM DISK = " + Toolkit.QuotedStr(filename) + "\r\n" +
                    "   WITH REPLACE";

                // Both statements go in one batch: SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back
                // and disconnects other sessions so that RESTORE ... WITH REPLACE can overwrite
                // the existing database.
                ADOHelper.ExecuteNonQuery(connection, cmd, 0);
            }
            finally
            {
                // if restoring the database we are in, then switch back to the database and set multiuser.
                if (Toolkit.SameText(currDatabaseName, databaseName))
                {
                    // Runs even when the restore throws, so the current database is not left in
                    // single-user mode; MULTI_USER comes before USE so that the session can
                    // re-enter the database.
                    ADOHelper.ExecuteNonQuery(connection, "ALTER DATABASE " + QuoteName(databaseName) + " SET MULTI_USER");
                    ADOHelper.ExecuteNonQuery(connection, "USE " + QuoteName(databaseName));
                }

            } // finally

        }

        public static void FixUserLoginMapping(DbConnection connection, string databaseName,
            string serverLogin, string databaseUsername)
        {
            string currDatabaseName = GetCurrentDatabaseName(connection);

            // sp_change_users_login acts on the users of the current database, so the connection
            // moves into the target database only when it is somewhere else.
            if (!Toolkit.SameText(currDatabaseName, databaseName))
            {
                string use = "USE " + QuoteName(databaseName);
                ADOHelper.ExecuteNonQuery(connection, use);
            }

            try
            {
                // Update_One relinks the named database user to the named server login.
                string updstr = "EXECUTE sp_change_users_login 'Update_One', " + Toolkit.QuotedStr(serverLogin) + ", " + Toolkit.QuotedStr(databaseUsername);
                ADOHelper.ExecuteNonQuery(connection, updstr);
            }
            finally
            {
                // if we are not in but we have switched for the database, return back
                if (!Toolkit.SameText(currDatabaseName, databaseName))
                {
                    // A failure to switch back is rethrown with the database name, and the
                    // original exception is kept as InnerException; because this runs in finally,
                    // it replaces any exception raised by the update.
                    string use = "USE " + QuoteName(currDatabaseName);
                    try
                    {
                        ADOHelper.ExecuteNonQuery(connection, use);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Error returning current context to database \"" +
                            currDatabaseName + "\": " + e.Message, e);
                    }
                }

            } // finally

        }

        public static string GetCurrentDatabaseName(DbConnection connection)
        {
            string sql = "SELECT DB_NAME() AS CurrentDatabase";

            // DB_NAME() with no argument returns the name of the database this connection is
            // currently using.
            return ADOHelper.ExecuteScalar(connection, sql).ToString();
        }

        public static string GetServerVersion(DbConnection connection)
        {
            string sql = "SELECT SERVERPROPERTY('productversion') AS version";
            try
            {
                // Any exception, including a failed cast of the sql_variant result, yields an
                // empty string instead of propagating.
                return (String)ADOHelper.ExecuteScalar(connection, sql);
            }
            catch
            {
                return "";
            }
        }

        public static int GetServerMajorVersion(DbConnection connection)
        {
            string version = GetServerVersion(connection);
            // 8.0.2039.0
            string pattern = @"^([0-9]+)\.";

            // Takes the digits before the first dot: "8.0.2039.0" gives group "8" and so 8; an
            // empty version from a failed lookup does not match and gives 0.
            Match match = Regex.Match(version, pattern);
            if (!match.Success)
                return 0;

            string major = match.Groups[1].Value;

            int maj;
            // A run of digits too long for int fails TryParse and gives 0 instead of throwing.
            if (!int.TryParse(major, out maj))
                return 0;

            return maj;
        }

        public static bool IsSQL2000(DbConnection connection)
        {
            // Major version 8 is SQL Server 2000; a failed version lookup gives 0, so the server
            // is then treated as not 2000.
            return GetServerMajorVersion(connection) == 8;
        }

        public static List<string> GetDatabaseNames(DbConnection connection)
        {
            List<string> dbs = new List<string>();

            string objectName = "sys.databases";
            // SQL Server 2000 has only the older sysdatabases table, without sys.databases; every
            // other major version, including 0, reads sys.databases.
            if (IsSQL2000(connection))
            {
                objectName = "sysdatabases";
            }

            string sql = "SELECT name" + Environment.NewLine +
                         "FROM " + objectName;

            DbDataReader rdr = ADOHelper.ExecuteReader(connection, sql);
            while (rdr.Read())
            {
                dbs.Add(SQLUtils.ReadString(rdr, "name"));
            }
            rdr.Dispose();

            return dbs;
        }

        public static bool DatabaseExists(DbConnection connection, string databaseName)
        {
            List<string> dbs = GetDatabaseNames(connection);
            foreach (string db in dbs)
            {
                // Each call fetches a fresh list, which costs a version query plus the database
                // list query.
                if (Toolkit.SameText(db, databaseName))
                    return true;
            }

            return false;
        }

        static string GetMasterFilename(DbConnection connection)
        {
            string sql = "SELECT TOP 1 filename FROM master.dbo.sysfiles";
            // TOP 1 without ORDER BY takes whichever file row the server returns first; a null
            // result becomes an empty string through Convert.ToString.
            return Convert.ToString(ADOHelper.ExecuteScalar(connection, sql));
        }

        public static string GetDefaultBackupDirectory(DbConnection connection)
        {
            string nl = "\r\n";
            // xp_instance_regread puts the instance's BackupDirectory registry value into @dir,
            // and the final SELECT returns it as the single scalar; an unset value comes back as
            // an empty string.
            string sql =
                "declare @rc int, @dir nvarchar(4000)" + nl +
                "execute @rc = master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE',N'Software\\Microsoft\\MSSQLServer\\MSSQLServer',N'BackupDirectory', @dir output, 'no_output'" + nl +
                "select @dir as location";

            return Convert.ToString(ADOHelper.ExecuteScalar(connection, sql));
        }

        public static string GetInstallDirectory(DbConnection connection)
        {
            string nl = "\r\n";

            // Same pattern as GetDefaultBackupDirectory, reading SQLPath under the Setup key.
            string sql =
                "declare @rc int, @dir nvarchar(4000)" + nl +
                "execute @rc = master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE',N'Software\\Microsoft\\MSSQLServer\\Setup',N'SQLPath', @dir output, 'no_output'" + nl +
                "select @dir as location";

            return Convert.ToString(ADOHelper.ExecuteScalar(connection, sql));
        }

        public static bool ReadSystemConfigurationValue(DbConnection connection, string name, ref string value)
        {
            // The caller's ref argument is passed on as out, so any value the caller passed in is
            // overwritten whether or not the read succeeds.
            return SystemConfiguration.ReadValue(connection, name, out value);
        }

        public static bool ReadSystemConfigurationValue(DbConnection connection, DbTransaction trans, string name, ref string value)
        {
            return SystemConfiguration.ReadValue(connection, trans, name, out value);
        }

        public static bool WriteSystemConfigurationValue(DbConnection connection, string name, string value)
        {
            return SystemConfiguration.WriteValue(connection, name, value);
        }

        public static bool WriteSystemConfigurationValue(DbConnection connection, DbTransaction trans, string name, string value)
        {
            return SystemConfiguration.WriteValue(connection, trans, name, value);
        }

        public static XmlDocument ForXmlToXmlDocument(DbConnection connection, string sql, string rootNodeName)
        {
            // The casts require a SqlConnection, because ExecuteXmlReader exists only on
            // SqlCommand; the sql must return XML, as a FOR XML query does.
            SqlCommand command = (SqlCommand)connection.CreateCommand();
            command.CommandText = sql;
            command.CommandType = CommandType.Text;

            using (command)
            using (XmlReader r = command.ExecuteXmlReader())
            {
                XmlDocument xmlDoc = new XmlDocument();
                // Load consumes the whole reader before the using blocks dispose it and the
                // command, so the returned document does not depend on the connection.
                xmlDoc.Load(r);
                return xmlDoc;
            }
        }

        /// <summary>
        /// Holds no state, since every other member is static.
        /// </summary>
        public SQLServerUtils()
        {
        }
    }
}
