/*
 * Supplies ODBC connection, data adapter and parameter objects through the DbConnectionFactory
 * overrides, so code holding the base type gets matching ODBC classes. Connections come from
 * ADOHelper.ConnectOdbc using the stored connection string, which must be set first.
 */
using System;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Diagnostics;
using System.Data.Common;

namespace Renronia.Data
{
	public class OdbcConnectionFactory : DbConnectionFactory
	{
		string connectionString;

		public string ConnectionString { get { return connectionString; } set { connectionString = value; } }

		public OdbcConnectionFactory(string connectionString) : this()
		{
			this.connectionString = connectionString;
		}

		public OdbcConnectionFactory() { }

		public OdbcConnection CreateOdbcConnection()
		{
			// A null or empty string throws a plain Exception before ADOHelper is called.
			if (String.IsNullOrEmpty(connectionString))
				throw new Exception("CreateOdbcConnection: connectionString is not specified");

			OdbcConnection conn = ADOHelper.ConnectOdbc(connectionString);
			// Debug.Assert is compiled only into DEBUG builds. Release builds return whatever
			// ConnectOdbc gave.
			Debug.Assert(conn != null, "No connection object assigned");
			return conn;
		}

		public override DbConnection CreateConnection()
		{
			return CreateOdbcConnection();
		}

		public override DbDataAdapter CreateDataAdapter()
		{
			return new System.Data.Odbc.OdbcDataAdapter();
		}

		public override DbParameter CreateParameter()
		{
			return new System.Data.Odbc.OdbcParameter();
		}


	}
}
