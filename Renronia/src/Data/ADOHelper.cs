using System;
using System.Data;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Data.Common;
using System.Xml;
using System.IO;
using System.Diagnostics;

namespace Renronia.Data
{
	/// <summary>
	/// Utility methods for ADO.NET connections
	/// </summary>
	public class ADOHelper
	{
        /// <summary>
        /// Produce a connection string for SQL Server
        /// </summary>
        /// <param name="userID">The user id to connect with</param>
        /// <param name="password">The password for the user</param>
        /// <param name="server">The SQL Server to connect to</param>
        /// <returns></returns>
        [ObsoleteAttribute("Use ConnectionStringSQLServer(userID, password, server, false", true)]
        public static string ConnectionStringSQLServer(string userID, string password, string server)
        {
            return ConnectionStringSQLServer(userID, password, server, true);
        }


        /// <summary>
        /// Produce a connection string for SQL Server
        /// </summary>
        /// <param name="userID">The user id to connect with</param>
        /// <param name="password">The password for the user</param>
        /// <param name="server">The SQL Server to connect to</param>
        /// <returns></returns>
        [ObsoleteAttribute("Use ConnectionStringSQLServer(userID, password, server, initialCatalog, false)", true)]
        public static string ConnectionStringSQLServer(string userID, string password, string server, bool persistSecurityInfo)
		{
            return ConnectionStringSQLServer(userID, password, server, "VisualCasino", persistSecurityInfo);
		}

        /// <summary>
        /// Produce a connection string for SQL Server
        /// </summary>
        /// <param name="userID">The user id to connect with</param>
        /// <param name="password">The password for the user</param>
        /// <param name="server">The SQL Server to connect to</param>
        /// <returns></returns>
        public static string ConnectionStringSQLServer(string userID, string password, string server, string initialCatalog, bool persistSecurityInfo)
        {
            string ret = "Encrypt=True;Data Source=" + server + ";User ID=" + userID + ";Password=" + password + ";Connection Timeout=7;Workstation ID=" + Environment.MachineName;

            if (!string.IsNullOrEmpty(initialCatalog))
                ret += ";Initial Catalog=" + initialCatalog;

            if (persistSecurityInfo)
                return ret + ";PersistSecurityInfo=True";
            else
                return ret + ";PersistSecurityInfo=False";
        }
        public static string ConnectionStringOdbcDsn(string dsnName)
        {
            return "DSN=" + dsnName;
        }
        public static string ConnectionStringAS400Odbc(string systemName, string username, string password)
        {
            string ret = "Driver={Client Access ODBC Driver (32-bit)};";
            if (!string.IsNullOrEmpty(systemName))
                ret += "System=" + systemName + ";";
            if (!string.IsNullOrEmpty(username))
                ret += "Uid=" + username + ";";
            if (!string.IsNullOrEmpty(password))
                ret += "Pwd=" + password + ";";
            return ret;
        }
        public static string ConnectionStringAS400OleDb(string systemName, string username, string password)
        {
            string ret = "Provider=IBMDA400;";
            if (!string.IsNullOrEmpty(systemName))
                ret += "Data Source=" + systemName + ";";
            if (!string.IsNullOrEmpty(username))
                ret += "User Id=" + username + ";";
            if (!string.IsNullOrEmpty(password))
                ret += "Password=" + password + ";";
            return ret;
        }
        public static string ConnectionStringSQLServerTrusted(string serverName, string initialCatalog)
        {
            string conStr = "Network Library=DBMSSOCN;Data Source=" + serverName;
            if (initialCatalog != "")
                conStr += ";Initial Catalog=" + initialCatalog;
            return conStr += ";Integrated Security=SSPI;Workstation ID=" + Environment.MachineName;
        }

        /// <summary>
        /// Connect to an ODBC connection using a connection string
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static OdbcConnection ConnectOdbc(string connectionString)
        {
            OdbcConnection con = new OdbcConnection();
            try
            {
                con.ConnectionString = connectionString;
                con.Open();
            }
            catch (Exception e)
            {
                con.Dispose();
                throw e;
            }
            return con;
        }

        /// <summary>
        /// Connects to an OleDb connection using a connection string.
        /// </summary>
        public static OleDbConnection ConnectOleDb(string connectionString)
		{
			OleDbConnection con = new OleDbConnection();
			try
			{
                con.ConnectionString = connectionString;
                con.Open();
			}
			catch (Exception e)
			{
				con.Dispose();
				throw e;
			}
			return con;
		}

        /// <summary>
        /// Connects to an SQL Server connection using a connection string
        /// </summary>
        /// <param name="serverName">The address of the SQL Server you want to connect to</param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        [ObsoleteAttribute("Use ConnectSQLServer(username, password, serverName, initialCatalog)", false)]
        public static SqlConnection ConnectSQLServer(string username, string password, string serverName)
        {
            SqlConnection con = new SqlConnection();
            try
            {
                string connectionString = con.ConnectionString = ConnectionStringSQLServer(username, password, serverName, false);
                con.Open();
            }
            catch (Exception e)
            {
                con.Dispose();
                throw e;
            }
            return con;
        }

        /// <summary>
        /// Connects to an SQL Server connection using a connection string
        /// </summary>
        /// <param name="serverName">The address of the SQL Server you want to connect to</param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static SqlConnection ConnectSQLServer(string username, string password, string serverName, string initialCatalog)
        {
            SqlConnection con = new SqlConnection();
            string connectionString = string.Empty;
            try
            {
                connectionString = con.ConnectionString = ConnectionStringSQLServer(username, password, serverName, initialCatalog, false);
                con.Open();
            }
            catch (Exception)
            {
                string connectionErrorLogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + "Alravik\\VisualCasino8\\logs\\connectionError.log";
                File.AppendAllText(connectionErrorLogPath, "connection error, connection string:" + connectionString.Replace(";Password=" + password + ";", ";Password=*****;"));
                con.Dispose();
                throw;
            }
            return con;
        }

        /// <summary>
        /// Connects to an SQL Server connection using a connection string
        /// </summary>
        /// <param name="serverName">The address of the SQL Server you want to connect to</param>
        /// <returns></returns>
        public static SqlConnection ConnectSQLServerTrusted(string serverName, string initialCatalog)
        {
            SqlConnection con = new SqlConnection();
            try
            {
                string connectionString = con.ConnectionString = ConnectionStringSQLServerTrusted(serverName, initialCatalog);
                con.Open();
            }
            catch (Exception e)
            {
                con.Dispose();
                throw e;
            }
            return con;
        }

        /// <summary>
        /// Delegate used to help with the naive asynchronous call
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="serverName"></param>
        /// <param name="initialCatalog"></param>
        /// <returns></returns>
        private delegate SqlConnection AsyncConnectSQLServerCaller(string username, string password, string serverName, string initialCatalog);

        /// <summary>
        /// Starts an asynchronous call to ConnectSQLServer() method. This method allows a callback 
        /// to be set in order to manage when the async call is done
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="serverName"></param>
        /// <param name="initialCatalog"></param>
        /// <param name="callback"></param>
        /// <param name="stateObject"></param>
        /// <returns></returns>
        public static IAsyncResult BeginConnectSQLServer(string username, string password, string serverName, string initialCatalog, AsyncCallback callback, object stateObject)
        {
            AsyncConnectSQLServerCaller method = ConnectSQLServer;
            return method.BeginInvoke(username, password, serverName, initialCatalog, callback, stateObject);
        }

        public static event Action<string, long> OnExecuteReader;

		/// <summary>
		/// Executes a reader given a connection and the command text.  If the connection is
		/// a SqlConnection then the reader returned will be a SqlDataReader, otherwise
		/// a OleDbDataReader.
		/// </summary>
		/// <param name="connection">The connection to execute the reader on</param>
		/// <param name="commandText">The command text to use in the reader</param>
		/// <returns></returns>
		public static DbDataReader ExecuteReader(DbConnection connection, string commandText)
        {
            var sw = new Stopwatch();
            sw.Start();
            var reader = ExecuteReader(connection, null, commandText);
            OnExecuteReader?.Invoke(commandText, sw.ElapsedMilliseconds);
            return reader;
        }

        /// <summary>
        /// Executes a reader using a transaction, given a connection, transaction, and command text.
        /// If the connection is a SqlConnection then the reader returned will be a SqlDataReader,
        /// otherwise a OleDbDataReader.
        /// </summary>
        /// <param name="connection">The connection to execute the reader on</param>
        /// <param name="transaction">The transaction to use in the command</param>
        /// <param name="commandText">The command text to use in the reader</param>
        /// <returns></returns>
        public static DbDataReader ExecuteReader(DbConnection connection, DbTransaction transaction, string commandText)
        {
            return ExecuteReaderClient(connection, transaction, commandText);
        }

        /// <summary>
        /// Executes a reader in a fashion specific to SQL Server that prevents attached (immature, concurrency causing)
        /// result sets on the data command.  This method otherwise behaves exactly like ExecuteReader()
        /// </summary>
        /// <param name="connection">The connection to execute the reader on</param>
        /// <param name="commandText">The command text to use in the reader</param>
        /// <returns></returns>
        public static DbDataReader ExecuteReaderServer(DbConnection connection, string commandText)
        {
            DbCommand cmd = connection.CreateCommand();
            try
            {
                cmd.CommandText = commandText;

                try
                {
                    return cmd.ExecuteReader();
                }
                catch (Exception e)
                {
                    throw new Exception(e.Message + "\r\nCommand Text\r\n" + commandText, e);
                }
            }
            finally
            {
                cmd.Dispose();
            }
        }

        /// <summary>
        /// Executes a reader in a fashion specific to SQL Server that prevents attached (immature, concurrency causing)
        /// result sets on the data command.  This method otherwise behaves exactly like ExecuteReader()
        /// </summary>
        /// <param name="connection">The connection to execute the reader on</param>
        /// <param name="commandText">The command text to use in the reader</param>
        /// <returns></returns>
        public static DbDataReader ExecuteReaderKeyInfo(DbConnection connection, string commandText)
        {
            DbCommand cmd = connection.CreateCommand();
            try
            {
                cmd.CommandText = commandText;

                try
                {
                    return cmd.ExecuteReader(CommandBehavior.KeyInfo);
                }
                catch (Exception e)
                {
                    throw new Exception(e.Message + "\r\nCommand Text\r\n" + commandText, e);
                }
            }
            finally
            {
                cmd.Dispose();
            }
        }

        /// <summary>
        /// See ExecuteReader().
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static DbDataReader ExecuteReaderClient(DbConnection connection, string commandText)
        {
            return ExecuteReaderClient(connection, null, commandText);
        }

        /// <summary>
        /// See ExecuteReader().
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction">The transaction to use in the command</param>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static DbDataReader ExecuteReaderClient(DbConnection connection, DbTransaction transaction, string commandText)
        {
            // create the command
            DbCommand com = connection.CreateCommand();
            com.CommandText = commandText;
            if (transaction != null)
                com.Transaction = transaction;

            // execute the reader
            DbDataAdapter adapter = CreateDataAdapter(connection);
            adapter.SelectCommand = com;
            DataSet tmpDataSet = new DataSet();

            try
            {
                adapter.Fill(tmpDataSet);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message + "\r\nCommand Text\r\n" + commandText, e); // re-throw the exception with the command so we can track it
            }

            try
            {
                return tmpDataSet.CreateDataReader(); // only the reader is used
            }
            finally
            {
                tmpDataSet.Dispose();
            }
        }

        /// <summary>
        /// Executes a reader and calls GetXml() off the resulting reader
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static string ExecuteReaderToXmlString(DbConnection connection, string commandText)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            if (string.IsNullOrEmpty(commandText))
                throw new ArgumentNullException("commandText cannot be empty");

            DataSet ds = ExecuteDataSet(connection, commandText);
            return ds.GetXml();
        }
        /// <summary>
        /// Executes a reader result and returns it as an XmlDocument
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static XmlDocument ExecuteReaderToXml(DbConnection connection, string commandText)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(ExecuteReaderToXmlString(connection, commandText));
            return doc;
        }

		/// <summary>
		/// A shortcut method to executing a non-query  statement, this method may be used when using a SqlConnection or an OleDbConnection
		/// </summary>
		/// <param name="connection">The connection to execute the non-query against</param>
		/// <param name="cmdText">The command text to use as the non-query</param>
		public static void ExecuteNonQuery(DbConnection connection, string cmdText)
		{
            ExecuteNonQuery(connection, cmdText, -1);
		}

		/// <summary>
		/// A more advanced method for exuting a non-query statement with the extra parameter of
		/// a command timeout.
		/// </summary>
		/// <param name="connection"></param>
		/// <param name="cmdText"></param>
		/// <param name="commandTimeout"></param>
		public static void ExecuteNonQuery(DbConnection connection, string cmdText, int commandTimeout)
		{
			ExecuteNonQuery(connection, null, cmdText, commandTimeout);
		}

        /// <summary>
        /// The most advanced version of the non-query hepler method.  Here you can 
        /// specify a transaction and a command timeout.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="cmdText"></param>
        /// <param name="commandTimeout"></param>
        public static void ExecuteNonQuery(DbConnection connection, DbTransaction transaction, string cmdText, int commandTimeout)
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
            if (string.IsNullOrEmpty(cmdText))
                throw new ArgumentNullException("cmdText", "Command text cannot be empty");

            DbCommand com = connection.CreateCommand();
            try
            {
                if (transaction != null)
                    com.Transaction = transaction;
                if (commandTimeout >= 0)
                    com.CommandTimeout = commandTimeout;
                com.CommandText = cmdText;

                try
                {
                    com.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    throw new Exception(e.Message + "\r\nCommand Text\r\n" + cmdText, e);
                }
            }
            finally
            {
                com.Dispose();
            }

        }

        /// <summary>
        /// A version of the helper method used to execute an exectued statement and retrieve a 
        /// simple object data result.  This method is for scalar result queries.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="cmdText"></param>
        /// <returns></returns>
        public static object ExecuteScalar(DbConnection connection, string cmdText)
        {
            using (DbCommand com = connection.CreateCommand())
            {
                com.CommandText = cmdText;
                try
                {
                    return com.ExecuteScalar();
                }
                catch (Exception e)
                {
                    throw new Exception(e.Message + "\r\nCommand Text\r\n" + cmdText, e);
                }
            }
        }
        /// <summary>
        /// A version of the helper method used to execute a statement and retrieve the
        /// results as a DataSet.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static DataSet ExecuteDataSet(DbConnection connection, string commandText)
        {
            DbCommand com = connection.CreateCommand();
            com.CommandText = commandText;
            DbDataAdapter adapter = CreateDataAdapter(connection);
            adapter.SelectCommand = com;

            DataSet ds = new DataSet();
            try
            {
                adapter.Fill(ds);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message + "\r\nCommand Text\r\n" + commandText, e); // re-throw the exception with the command so we can track it
            }

            // clean up
            com.Dispose();
            adapter.Dispose();

            return ds;
        }

        /// <summary>
        /// A method to get the SchemaTable of a reader and also replace 
        /// the ProviderType with the actual name of the type, not just the enum 
        /// value that the reader returns from GetSchemaTable().
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static DataTable DescribeReader(DbDataReader reader)
        {
            DataTable dt = reader.GetSchemaTable();
            dt.Columns.Add("DataType", typeof(string));
            foreach (DataRow row in dt.Rows)
            {
                OleDbType dataType = (OleDbType)row["ProviderType"];
                row["DataType"] = dataType.ToString();
            }
            return dt;
        }

        /// <summary>
        /// This function returns the correct dataadapter object to use for a given connection
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static DbDataAdapter CreateDataAdapter(DbConnection connection)
        {
            if (connection is SqlConnection)
                return new SqlDataAdapter();
            else if (connection is OleDbConnection)
                return new OleDbDataAdapter();
            else if (connection is OdbcConnection)
                return new OdbcDataAdapter();
            else
                throw new Exception("[CreateDataAdapter] Unknown DbConnection type: " + connection.GetType().FullName);
        }
    }
}
