/*
 * Holds process-wide database connection settings in static state and hands out SqlConnection
 * objects. Database2 owns one VC6ConnectionFactory, created with the default user, password and
 * catalog and an empty server name, which is then pointed at a server either directly or from an
 * init file read with EncryptionKey. Main connections are created and disposed through that
 * factory. DatabaseSetup2 forwards to Database2 and discards dispose errors, and the two small
 * factory classes expose the main factory and the assignable control factory through GalnoBex's
 * IDatabaseConnectionFactory. ControlDbFactory starts null and must be assigned before any control
 * connection is requested.
 */
using System;
using System.Data.SqlClient;
using Renronia;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    public class DatabaseSetup2
    {
        public static string Servername
        {
            get { return Database2.Servername; }
            set { Database2.Servername = value; }
        }

        public static SqlConnection CreateConnection()
        {
            return Database2.CreateConnection();
        }

        /// <summary>
        /// Swallows any exception, on top of the logging catch inside Database2.DisposeConnection.
        /// </summary>
        public static void DisposeConnection(System.Data.Common.DbConnection connection)
        {
            try
            {
                Database2.DisposeConnection(connection);
            }
            catch
            {
            }
        }
    }

    public class Database2
    {
        #region Public Constants
        public const string DefaultUserId = "VisualCasino";
        public const string DefaultCatalog = "VisualCasino";
        #endregion

        #region Public Methods
        public static string GetDatabasePassword()
        {
            return "<database-password>";
        }
        #endregion

        /// <summary>
        /// Initialised when the type is first used. The members below cast it to
        /// SqlServerSqlAuthenticationConnectionFactory, so VC6ConnectionFactory must derive from
        /// that type or each cast throws InvalidCastException.
        /// </summary>
        private static VC6ConnectionFactory factory = new VC6ConnectionFactory("", Database2.DefaultUserId, GetDatabasePassword(), Database2.DefaultCatalog);
        private static ServerSelection currentServerSelection = null;
        /// <summary>
        /// Passed to DbInitFile.Load when an init file is read.
        /// </summary>
        public static string EncryptionKey = "<encryption-key>";

        private static object locker = new object();

        /// <summary>
        /// Setting the server also resets the user id and password to the defaults, overwriting any
        /// credentials loaded from an init file; InitialCatalog is left as it was.
        /// </summary>
        public static string Servername
        {
            set {
                ((SqlServerSqlAuthenticationConnectionFactory)factory).Servername = value;
                ((SqlServerSqlAuthenticationConnectionFactory)factory).DefaultPassword = GetDatabasePassword();
                ((SqlServerSqlAuthenticationConnectionFactory)factory).DefaultUserId = Database2.DefaultUserId;
            }
            get { return ((SqlServerSqlAuthenticationConnectionFactory)factory).Servername; }
        }

        public static ServerSelection CurrentServerSelection
        {
            get { return currentServerSelection; }
        }

        /// <summary>
        /// The selection is stored before branching, so CurrentServerSelection reports it even when
        /// loading the init file fails. When isServer is true, value is a server name; otherwise
        /// value is the init file path.
        /// </summary>
        public static bool InitWithServerSelection(ServerSelection serverSelection)
        {
            currentServerSelection = serverSelection;

            if (serverSelection.isServer)
            {
                ((SqlServerSqlAuthenticationConnectionFactory)factory).Servername = serverSelection.value;
                ((SqlServerSqlAuthenticationConnectionFactory)factory).DefaultPassword = GetDatabasePassword();
                ((SqlServerSqlAuthenticationConnectionFactory)factory).DefaultUserId = Database2.DefaultUserId;
                return true;
            }
            else
            {
                return InitWithDbInitFile(serverSelection.value);
            }
        }

        /// <summary>
        /// The file is loaded before the factory is touched, so a failed load leaves the previous
        /// settings intact. Any exception is logged at Debug level and reported as false.
        /// </summary>
        public static bool InitWithDbInitFile(string fileName)
        {
            try
            {
                DbInitFile dbInit = DbInitFile.Load(fileName, EncryptionKey);
                ((SqlServerSqlAuthenticationConnectionFactory)factory).Servername = dbInit.Server;
                ((SqlServerSqlAuthenticationConnectionFactory)factory).DefaultUserId = dbInit.Username;
                ((SqlServerSqlAuthenticationConnectionFactory)factory).DefaultPassword = dbInit.Password;
                ((SqlServerSqlAuthenticationConnectionFactory)factory).InitialCatalog = dbInit.Database;
                return true;
            }
            catch (Exception ex)
            {
                GalnoBex.Logging.ApplicationLogs.AddLog("DatabaseConnectivity", ex.Message + ": " + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                return false;
            }
        }

        /// <summary>
        /// Maps to the factory's AuditLoggingUsername.
        /// </summary>
        public static string Username
        {
            get { return factory.AuditLoggingUsername; }
            set { factory.AuditLoggingUsername = value; }
        }

        /// <summary>
        /// Throws NullReferenceException if ControlDbFactory has not been assigned.
        /// </summary>
        public static SqlConnection CreateControlConnection()
        {
            return (SqlConnection)controlDbFactory.CreateConnection();
        }

        public static SqlConnection CreateConnection()
        {
            // Serialises creation through locker; the lockKey overload below does not take this
            // lock.
            lock (locker)
            {
                return (SqlConnection)factory.CreateConnection();
            }
        }

        public static SqlConnection CreateConnection(string lockKey)
        {
            return (SqlConnection)factory.CreateConnection(lockKey);
        }

        public static void DisposeConnection(System.Data.Common.DbConnection connection)
        {
            try
            {
                // A null connection is ignored. Dispose failures are logged at Debug level with
                // the message only and are not rethrown.
                if (connection != null)
                {
                    factory.DisposeConnection(connection);
                }
            }
            catch (Exception ex)
            {
                GalnoBex.Logging.ApplicationLogs.AddLog("SqlConnection_dispose", ex.Message, Microsoft.Extensions.Logging.LogLevel.Debug);
            }
        }

        public static DbConnectionFactory DbConnectionFactory
        {
            get { return factory; }
        }

        private static IDbConnectionFactory controlDbFactory;

        public static IDbConnectionFactory ControlDbFactory
        {
            get { return controlDbFactory; }
            set { controlDbFactory = value; }
        }

        private static GalnoBex.Data.IDatabaseConnectionFactory controlDatabaseFactory = new ControlDatabaseFactory();

        public static GalnoBex.Data.IDatabaseConnectionFactory ControlDatabaseFactory
        {
            get { return controlDatabaseFactory; }
            set { controlDatabaseFactory = value; }
        }

        private static GalnoBex.Data.IDatabaseConnectionFactory databaseFactory = new DatabaseFactory();

        public static GalnoBex.Data.IDatabaseConnectionFactory DatabaseFactory
        {
            get { return databaseFactory; }
            set { databaseFactory = value; }
        }
    }

    class ControlDatabaseFactory : GalnoBex.Data.IDatabaseConnectionFactory
    {

        /// <summary>
        /// Reads Database2.ControlDbFactory at call time, so a later reassignment takes effect
        /// here.
        /// </summary>
        public System.Data.Common.DbConnection CreateConnection()
        {
            return Database2.ControlDbFactory.CreateConnection();
        }

        public void DisposeConnection(System.Data.Common.DbConnection connection)
        {
            try
            {
                Database2.ControlDbFactory.DisposeConnection(connection);
            }
            catch
            {
            }
        }

    }

    class DatabaseFactory : GalnoBex.Data.IDatabaseConnectionFactory
    {

        public System.Data.Common.DbConnection CreateConnection()
        {
            return Database2.DbConnectionFactory.CreateConnection();
        }

        /// <summary>
        /// Dispose errors from the main factory are discarded without logging.
        /// </summary>
        public void DisposeConnection(System.Data.Common.DbConnection connection)
        {
            try
            {
                Database2.DbConnectionFactory.DisposeConnection(connection);
            }
            catch
            {
            }
        }

    }
}
