using Alravik.VisualCasino.SinClient7;
using System;
using Renronia.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using Renronia;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
	public class VC6ConnectionFactory : SqlServerSqlAuthenticationAuditLoggingConnectionFactory
	{
        public static int ConnectionsWaiting
        {
            get
            {
                return connectionsWaiting + otherConnectionsWaiting;
            }
        }

        public static int OtherConnectionsWaiting
        {
            get
            {
                return otherConnectionsWaiting;
            }
            set
            {
                otherConnectionsWaiting = value;
            }
        }

        public static object LockCreateConnection = new object();
        static string lockKey = "";
        static bool lockPassed = false;
        static int connectionsWaiting = 0;
        static int otherConnectionsWaiting = 0;

        public VC6ConnectionFactory(string servername, string defaultUserId, string defaultPassword)
            : base(servername, defaultUserId, defaultPassword, "")
        { }

        public VC6ConnectionFactory(string servername, string defaultUserId, string defaultPassword, string initialCatalog)
            : base(servername, defaultUserId, defaultPassword, initialCatalog)
        { }

        /// <summary>
        /// Sets a lock on all databases that only allows the connection to occur if the lock is held by the lockKey.
        /// If the key passed matches the current lock key, the lock will be held and true will be returned.
        /// If the key does not match the current lock key, false will be returned.
        /// </summary>
        /// <param name="key"></param>
        public static bool Lock(string key)
        {
            lock (LockCreateConnection)
            {
                if (lockKey == "" || key.Equals(lockKey))
                {
                    lockKey = key;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Releases the lock allowing any connection to occur if the key calling matches the lock key.
        /// If the key matches the current lock key, the lock will be cleared and true will be returned.
        /// If the key does not match the current lock key, false will be returned.
        /// </summary>
        /// <param name="key"></param>
        public static bool Unlock(string key)
        {
            lock (LockCreateConnection)
            {
                if (lockKey == "" || key.Equals(lockKey))
                {
                    lockKey = "";
                    return true;
                }
                return false;
            }
        }

        public override DbConnection CreateConnection()
        {
            return CreateConnection("");
        }

        public DbConnection CreateConnection(string lockKey)
        {
            return base.CreateConnection();
        }



        public override SqlConnection CreateSQLConnection(int retries)
        {
            return CreateSQLConnection(retries, "");
        }

        // Implements the VC6 database lock.
        public SqlConnection CreateSQLConnection(int retries, string lockKey)
        {
            connectionsWaiting++;
            try
            {
                lock (LockCreateConnection)
                {
                    while (!lockPassed && !lockKey.Equals(VC6ConnectionFactory.lockKey))
                    {
                        // Let Windows handle it's business...
                        Application.DoEvents();
                        // Briefly release the monitor so Lock/Unlock can change the lock key.
                        System.Threading.Monitor.Wait(LockCreateConnection, 1);
                    }
                    lockPassed = true;
                    try
                    {
                        return base.CreateSQLConnection(retries);
                    }
                    catch (Exception ex)
                    {
                        GalnoBex.Logging.ApplicationLogs.AddLog("Database Connection Exception", ex.Message, Microsoft.Extensions.Logging.LogLevel.Debug);
                        return null;
                    }
                    finally
                    {
                        lockPassed = false;
                    }
                }
            }
            finally
            {
                connectionsWaiting--;
            }
        }

        public bool SimpleConnectionTest(out string errorMessage, string lockKey)
        {
            errorMessage = "";
            try
            {
                DbConnection connection = this.CreateConnection(lockKey);
                try
                {
                    using (DbCommand cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT 'test'";
                        cmd.ExecuteNonQuery();
                    }
                }
                finally
                {
                    this.DisposeConnection(connection);
                }
                return true;
            }
            catch (Exception e)
            {
                errorMessage = e.Message + "\r\n\r\n" + e.StackTrace;
                return false;
            }
        }
    }
}
