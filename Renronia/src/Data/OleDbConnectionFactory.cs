/*
 * Supplies OLE DB connection, data adapter and parameter objects through the DbConnectionFactory
 * overrides, so code holding the base type gets matching OLE DB classes. Connections come from
 * ADOHelper.ConnectOleDb using the stored connection string, which must be set first.
 */
using System;
using System.Data.OleDb;
using System.Diagnostics;
using System.Data.Common;

namespace Renronia.Data
{
	public class OleDbConnectionFactory : DbConnectionFactory
	{
		string connectionString;

		public string ConnectionString { get { return connectionString; } set { connectionString = value; } }

		public OleDbConnectionFactory(string connectionString) : this()
		{
			this.connectionString = connectionString;
		}

		public OleDbConnectionFactory() { }

		public OleDbConnection CreateOleDbConnection()
		{
			// A null or empty string throws a plain Exception before ADOHelper is called.
			if (String.IsNullOrEmpty(connectionString))
				throw new Exception("CreateOleDbConnection: connectionString is not specified");

			OleDbConnection conn = ADOHelper.ConnectOleDb(connectionString);
			// Debug.Assert is compiled only into DEBUG builds. Release builds return whatever
			// ConnectOleDb gave.
			Debug.Assert(conn != null, "No connection object assigned");
			return conn;
		}

		public override DbConnection CreateConnection()
		{
			return CreateOleDbConnection();
		}

		public override DbDataAdapter CreateDataAdapter()
		{
			return new System.Data.OleDb.OleDbDataAdapter();
		}

		public override DbParameter CreateParameter()
		{
			return new System.Data.OleDb.OleDbParameter();
		}


	}
}
