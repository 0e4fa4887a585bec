/*
 * Handles SQL Server application locks and provides the connection factories that open and release
 * SqlConnections. SqlLocker calls sp_getapplock and sp_releaseapplock on a caller's connection,
 * optionally inside its transaction, and casts their return codes to LockResult. It lists held
 * application locks by joining the server's lock and process tables with Users through each
 * session's context_info. Lock names can carry a four-character prefix derived from the name
 * itself, and lookups then search on that prefix. The factories reset connections to master on
 * disposal, and their audit subclasses run SaveContextUsername after creation and clear it before
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Renronia.Data;

public class SqlLocker
{
	/// <summary>
	/// Fixed salt for the derivation in GetTaggedLockString; because it never changes, the same
	/// lock string always yields the same tag.
	/// </summary>
	private static readonly byte[] salt =
	{
		0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00,
		0x00, 0x00, 0x00, 0x00,
	};

	static SqlConnection defaultConnection;
	static SqlTransaction defaultTransaction;

	/// <summary>
	/// The constructors write static fields, so all instances share the connection and transaction
	/// most recently passed in.
	/// </summary>
	public SqlLocker(IDbConnection connection, IDbTransaction transaction)
	{
		defaultConnection = (SqlConnection)connection;
		defaultTransaction = (SqlTransaction)transaction;
	}

	public SqlLocker(IDbConnection connection)
	{
		defaultConnection = (SqlConnection)connection;
	}

	/// <summary>
	/// The int cast recovers sp_getapplock's return code, which is 0 or 1 when the lock is granted
	/// and negative for timeout, cancellation, deadlock or error; so &gt;= 0 means held.
	/// </summary>
	public static bool GetLock(IDbConnection connection, String resourceName, LockMode lockMode, LockOwner lockOwner, int lockTimeout)
	{
		//GetAppLock
		return (int)GetAppLock(connection, resourceName, lockMode, lockOwner, lockTimeout) >= 0;
	}

	public static bool GetLock(IDbConnection connection, IDbTransaction transaction, String resourceName, LockMode lockMode, LockOwner lockOwner, int lockTimeout)
	{
		//GetAppLock
		return (int)GetAppLock(connection, transaction, resourceName, lockMode, lockOwner, lockTimeout) >= 0;
	}

	/// <summary>
	/// A null mode, owner or timeout leaves that parameter out of the call, and sp_getapplock
	/// applies its own default for it.
	/// </summary>
	public static LockResult GetAppLock(IDbConnection connection, String resourceName, LockMode? lockMode, LockOwner? lockOwner, int? lockTimeout)
	{
		return GetAppLock(connection, null, resourceName, lockMode, lockOwner, lockTimeout);
	}

	public static LockResult GetAppLock(IDbConnection connection, IDbTransaction transaction, String resourceName, LockMode? lockMode, LockOwner? lockOwner, int? lockTimeout)
	{
		//SP
		SqlCommand cmd = new SqlCommand();
		SqlParameter prm = new SqlParameter();

		try
		{
			cmd.Connection = (SqlConnection)connection;
			// A command on a connection that has a pending local transaction must be enlisted in
			// it or SqlCommand refuses to run; enlisting also lets a Transaction-owned lock belong
			// to that transaction.
			if (transaction != null)
			{
				cmd.Transaction = (SqlTransaction)transaction;
			}

			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "sp_getapplock";

			// Parameters of a stored procedure bind by name, so the return-value parameter can be
			// added in any position; it carries the lock outcome.
			cmd.Parameters.Add("ReturnValue", SqlDbType.Int);
			cmd.Parameters["ReturnValue"].Direction = ParameterDirection.ReturnValue;

			cmd.Parameters.Add("Resource", SqlDbType.VarChar, 255);
			cmd.Parameters["Resource"].Value = resourceName;

			if (lockMode != null)
			{
				cmd.Parameters.Add("LockMode", SqlDbType.VarChar, 32);
				// Enum member names are sent as text, so LockMode and LockOwner names must match
				// the values sp_getapplock accepts, such as Exclusive or Session.
				cmd.Parameters["LockMode"].Value = lockMode.ToString();
			}

			if (lockOwner != null)
			{
				cmd.Parameters.Add("LockOwner", SqlDbType.VarChar, 32);
				cmd.Parameters["LockOwner"].Value = lockOwner.ToString();
			}

			if (lockTimeout != null)
			{
				// The timeout is in milliseconds; sp_getapplock treats 0 as fail at once when the
				// lock is taken and -1 as wait without limit.
				cmd.Parameters.Add("LockTimeout", SqlDbType.Int, 4);
				cmd.Parameters["LockTimeout"].Value = lockTimeout.Value;
			}

			cmd.ExecuteNonQuery();
			// The status int is cast straight to LockResult, so a code with no named member still
			// comes back as its numeric value.
			return (LockResult)cmd.Parameters["ReturnValue"].Value;
		}
		catch
		{
			// Every exception, from a connection failure to a bad cast, becomes OtherError instead
			// of being thrown, so callers see it like a code reported by the procedure.
			return LockResult.OtherError;
		}
	}

	public static bool ReleaseLock(IDbConnection connection, String resourceName, LockOwner lockOwner)
	{
		// sp_releaseapplock returns 0 on success and a negative code when the lock was not held or
		// the call failed, so >= 0 means released.
		return (int)ReleaseAppLock(connection, resourceName, lockOwner) >= 0;
	}

	public static bool ReleaseLock(IDbConnection connection, IDbTransaction transaction, String resourceName, LockOwner lockOwner)
	{
		return (int)ReleaseAppLock(connection, transaction, resourceName, lockOwner) >= 0;
	}

	public static LockResult ReleaseAppLock(IDbConnection connection, String resourceName, LockOwner? lockOwner)
	{
		return ReleaseAppLock(connection, null, resourceName, lockOwner);
	}

	public static LockResult ReleaseAppLock(IDbConnection connection, IDbTransaction transaction, String resourceName, LockOwner? lockOwner)
	{
		//SP
		SqlCommand cmd = new SqlCommand();
		SqlParameter prm = new SqlParameter();

		try
		{
			cmd.Connection = (SqlConnection)connection;
			if (transaction != null)
			{
				cmd.Transaction = (SqlTransaction)transaction;
			}

			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "sp_releaseapplock";

			cmd.Parameters.Add("Resource", SqlDbType.VarChar, 255);
			cmd.Parameters["Resource"].Value = resourceName;

			// The owner has to match the one used when the lock was taken, because Session and
			// Transaction locks on the same resource are held separately.
			if (lockOwner != null)
			{
				cmd.Parameters.Add("LockOwner", SqlDbType.VarChar, 32);
				cmd.Parameters["LockOwner"].Value = lockOwner.ToString();
			}

			cmd.Parameters.Add("ReturnValue", SqlDbType.Int);
			cmd.Parameters["ReturnValue"].Direction = ParameterDirection.ReturnValue;

			cmd.ExecuteNonQuery();

			return (LockResult)cmd.Parameters["ReturnValue"].Value;
		}
		catch
		{
			// As in GetAppLock, any exception is reported as OtherError.
			return LockResult.OtherError;
		}
	}

	/// <summary>
	/// Timeout is worded as an existing lock because the request waited out the timeout while
	/// another holder kept the resource; codes with no named member reach default, where ToString
	/// shows their number.
	/// </summary>
	public static String GetLockMessage(LockResult lockResult)
	{
		String msg = "";
		switch (lockResult)
		{
			case LockResult.Granted:
				return "Lock granted";
			case LockResult.GrantedAfterWait:
				return "Lock granted after wait";
			case LockResult.Timeout:
				return "Could not place lock on the resource:\r\nA lock already exists";
			case LockResult.Cancelled:
				return "Could not place lock on the resource:\r\nLock request was cancelled";
			case LockResult.DeadlockVictim:
				return "Could not place lock on the resource:\r\nLock request was chosen as a deadlock victim";
			case LockResult.OtherError:
				return "Could not place lock on the resource:\r\nParameter validation or other call error";
			default:
				return "Could not place lock on the resource:\r\nUnknown error (" + lockResult.ToString() + ")";
		}
	}

	/// <summary>
	/// Collects every application lock in the current database; the result is always true, and a
	/// failed query propagates as an exception instead of returning false.
	/// </summary>
	public static bool ListExistingLocks(IDbConnection connection, out List<ApplicationLockInfo> locks)
	{
		locks = new List<ApplicationLockInfo>();

		string strQuery = GetLockQuery();

		DbDataReader rdr = ADOHelper.ExecuteReader((DbConnection)connection, strQuery);
		ApplicationLockInfo lckInfo = null;
		while (rdr.Read())
		{
			lckInfo = new ApplicationLockInfo();

			lckInfo.ResourceName = SQLUtils.ReadString(rdr, "ResourceName");
			lckInfo.SpId = SQLUtils.ReadInt(rdr, "spid");
			lckInfo.NtUserName = SQLUtils.ReadString(rdr, "NTUsername");
			lckInfo.HostName = SQLUtils.ReadString(rdr, "HostName");
			lckInfo.UserGuid = SQLUtils.ReadGuid(rdr, "UserGUID");
			lckInfo.UserName = SQLUtils.ReadString(rdr, "Username");
			lckInfo.FullName = SQLUtils.ReadString(rdr, "Fullname");
			lckInfo.ProgramName = SQLUtils.ReadString(rdr, "ProgramName");
			lckInfo.LoginName = SQLUtils.ReadString(rdr, "LoginName");

			locks.Add(lckInfo);
		}
		rdr.Dispose();
		return true;
	}

	/// <summary>
	/// Derives 3 bytes with Rfc2898DeriveBytes from the name and the fixed salt; 3 bytes always
	/// encode to exactly 4 unpadded Base64 characters, so the result is a 4-character tag followed
	/// by the unchanged name, and the same name always gets the same tag.
	/// </summary>
	public static String GetTaggedLockString(String lockString)
	{
		//	salt is static to this class and defined in the source
		Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(lockString,salt);

		//	Derive 3 bytes of salted tag.  These will be base64 encoded into 4 characters.
		byte[] saltedBytes = deriveBytes.GetBytes(3);

		// This is the tagged lock string
		String taggedLock = Convert.ToBase64String(saltedBytes) + lockString;

		return taggedLock;

	}

	/// <summary>
	/// Application locks (rsc_type 10) in the caller's own database, each joined to its holding
	/// session; the LEFT JOIN keeps locks whose context_info matches no user, with the user columns
	/// null. The string ends inside WHERE so that callers can append further AND conditions.
	/// </summary>
	public static string GetLockQuery()
	{
		string strQuery = "SELECT\r\n\tsli.rsc_text AS ResourceName,\r\n\tsli.req_spid AS spid,\r\n\tsp.nt_username AS NTUsername,\r\n\tsp.hostname AS HostName,\r\n\tUsers.UserGUID AS UserGUID,\r\n\tUsers.Username AS Username,\r\n\tUsers.Fullname AS Fullname,\r\n\tsp.program_name AS ProgramName,\r\n\tsp.loginame AS LoginName\r\nFROM master.dbo.syslockinfo sli\r\n\tINNER JOIN master.dbo.sysprocesses sp\r\n\tON sli.req_spid = sp.spid\r\n\tLEFT JOIN Users\r\n\tON CAST(sp.context_info AS uniqueidentifier) = Users.UserGUID\r\nWHERE rsc_type = 10 --10=Appliction\r\nAND rsc_dbid = (\tSELECT dbid\r\n\t\tFROM master.dbo.sysprocesses\r\n\t\tWHERE spid = @@spid)";
		return strQuery;
	}

	public static bool GetLockOwnerInfo(IDbConnection connection, String taggedLockString, ref ApplicationLockInfo lockInfo)
	{

		// A tag is 4 characters, so shorter input cannot hold one; the check throws here instead
		// of indexing past the end below.
		if (taggedLockString.Length < 4)
		{
			throw new Exception("[SQLLocker.GetLockOwnerInfo] Tagged lock string " + taggedLockString + " cannot be less than 4 characters.");
		}

		// Only the first 4 characters, the tag, are searched, with % on both sides: a tag Ab+/
		// becomes '%Ab+/%'. Base64 characters include no LIKE wildcards, so the tag matches
		// literally anywhere in the resource name.
		string strTaggedLock = "%" + taggedLockString[0] + taggedLockString[1] + taggedLockString[2] + taggedLockString[3] + "%";
		string strQuery = GetLockQuery() + "\r\nAND sli.rsc_text LIKE " + Toolkit.QuotedStr(strTaggedLock);

		DbDataReader rdr;
		try
		{
			// A failed query returns false; a query that finds no lock still returns true and
			// leaves lockInfo as the caller passed it.
			rdr = ADOHelper.ExecuteReader((DbConnection)connection, strQuery);
		}
		catch
		{
			return false;
		}

		// Only the first matching row is read, in whatever order the server returns rows.
		if (rdr.Read())
		{
			lockInfo = new ApplicationLockInfo();

			lockInfo.ResourceName = SQLUtils.ReadString(rdr, "ResourceName");
			lockInfo.SpId = SQLUtils.ReadInt(rdr, "spid");


			// sysprocesses stores these as fixed-length columns padded with spaces, so they are
			// trimmed here; ListExistingLocks and ListExistingLocksByTag return them untrimmed.
			lockInfo.NtUserName = SQLUtils.ReadString(rdr, "NTUsername").TrimEnd();
			lockInfo.HostName = SQLUtils.ReadString(rdr, "HostName").TrimEnd();
			lockInfo.UserGuid = SQLUtils.ReadGuid(rdr, "UserGUID");
			lockInfo.UserName = SQLUtils.ReadString(rdr, "Username");
			lockInfo.FullName = SQLUtils.ReadString(rdr, "Fullname");
			lockInfo.ProgramName = SQLUtils.ReadString(rdr, "ProgramName").TrimEnd();
			lockInfo.LoginName = SQLUtils.ReadString(rdr, "LoginName").TrimEnd();
		}
		rdr.Dispose();
		return true;
	}

	public static bool ListExistingLocksByTag(IDbConnection connection, String taggedLockString, out List<ApplicationLockInfo> locks)
	{

		locks = new List<ApplicationLockInfo>();

		// Same tag filter as GetLockOwnerInfo, but with no length check: a string shorter than 4
		// characters throws IndexOutOfRangeException, and a failed query propagates as an
		// exception.
		string strQuery = GetLockQuery() + "\r\nAND sli.rsc_text LIKE " + Toolkit.QuotedStr("%" + taggedLockString[0] + taggedLockString[1] + taggedLockString[2] + taggedLockString[3] + "%");

		DbDataReader rdr = ADOHelper.ExecuteReader((DbConnection)connection, strQuery);
		ApplicationLockInfo lckInfo = null;
		while (rdr.Read())
		{
			lckInfo = new ApplicationLockInfo();

			lckInfo.ResourceName = SQLUtils.ReadString(rdr, "ResourceName");
			lckInfo.SpId = SQLUtils.ReadInt(rdr, "spid");
			lckInfo.NtUserName = SQLUtils.ReadString(rdr, "NTUsername");
			lckInfo.HostName = SQLUtils.ReadString(rdr, "HostName");
			lckInfo.UserGuid = SQLUtils.ReadGuid(rdr, "UserGUID");
			lckInfo.UserName = SQLUtils.ReadString(rdr, "Username");
			lckInfo.FullName = SQLUtils.ReadString(rdr, "Fullname");
			lckInfo.ProgramName = SQLUtils.ReadString(rdr, "ProgramName");
			lckInfo.LoginName = SQLUtils.ReadString(rdr, "LoginName");

			locks.Add(lckInfo);
		}
		rdr.Dispose();
		return true;
	}

}

/// <summary>
/// Adds an audit context to SQL-authentication connections: each connection created gets
/// SaveContextUsername with AuditLoggingUsername, and the context is cleared again before disposal.
/// When the name is null or empty, neither step runs.
/// </summary>
public class SqlServerSqlAuthenticationAuditLoggingConnectionFactory : SqlServerSqlAuthenticationConnectionFactory
{

    string auditLoggingUsername;
    public string AuditLoggingUsername
    {
        set
        {
            auditLoggingUsername = value;
        }

        get
        {
            return auditLoggingUsername;
        }

    }

    public SqlServerSqlAuthenticationAuditLoggingConnectionFactory(string servername, string defaultUserId, string defaultPassword, string defaultCatalog) :
        base(servername, defaultUserId, defaultPassword, defaultCatalog)
    {
    }

    public override SqlConnection CreateSQLConnection(int retries)
    {
        SqlConnection conn = base.CreateSQLConnection(retries);

        // Set the audit logging context
        try
        {
            // The name is read at creation and again at disposal, so changing it between the two
            // can skip the cleanup or clear a context that was never set.
            if (!string.IsNullOrEmpty(auditLoggingUsername))
            {
                String strCmd = "EXECUTE SaveContextUsername @Username = " + Toolkit.QuotedStr(auditLoggingUsername);

                ADOHelper.ExecuteNonQuery(conn, strCmd);
            }

        }
        catch
        {
            // A connection whose context could not be set is disposed directly, not through
            // DisposeConnection, and the original exception is rethrown with its stack.
            conn.Dispose();
            throw;
        }

        return conn;
    }

    public override void DisposeConnection(System.Data.Common.DbConnection connection)
    {
        // Clean up the audit loggging context
        if (!string.IsNullOrEmpty(auditLoggingUsername))
        {
            try
            {
                // Errors are swallowed so that clearing the context never stops the base disposal.
                ADOHelper.ExecuteNonQuery(connection, "EXECUTE SaveContextUsername @Username = ''");
            }
            catch
            {
            }
        }

        base.DisposeConnection(connection);
    }
}

/// <summary>
/// Opens connections with SQL Server authentication from the stored server, credentials and
/// catalog, and checks each one with a test query that can reconnect after transport errors.
/// </summary>
public class SqlServerSqlAuthenticationConnectionFactory : DbConnectionFactory
{

    string servername;
    public string Servername
    {
        get { return servername; }
        set { servername = value; }
    }
    string defaultUserId;
    public string DefaultUserId
    {
        get { return defaultUserId; }
        set { defaultUserId = value; }
    }
    string defaultPassword;
    public string DefaultPassword
    {
        get { return defaultPassword; }
        set { defaultPassword = value; }
    }
    string initialCatalog;
    public string InitialCatalog
    {
        get { return initialCatalog; }
        set { initialCatalog = value; }
    }

    public SqlServerSqlAuthenticationConnectionFactory(string servername, string defaultUserId,
                                            string defaultPassword, string defaultCatalog)
        : this()
    {
        this.servername = servername;
        this.defaultUserId = defaultUserId;
        this.defaultPassword = defaultPassword;
        this.initialCatalog = defaultCatalog;
    }

    public SqlServerSqlAuthenticationConnectionFactory()
        : base()
    {
    }

    public SqlConnection CreateSQLConnection()
    {
        // With 5 retries, the test query can be run up to 6 times.
        return CreateSQLConnection(5);
    }

    SqlConnection createConnectionHelper()
    {
        // The server name is the only setting checked here; the credentials and catalog go to
        // ADOHelper.ConnectSQLServer as they are.
        if (string.IsNullOrEmpty(servername))
            throw new Exception("SQlServerConnectionFactory: Servername not assigned");

        SqlConnection conn = ADOHelper.ConnectSQLServer(defaultUserId, defaultPassword, servername, initialCatalog);
        if (conn == null)
        {
            Trace.TraceError("CreateSQLConnection: returned connection is null");
        }

        ADOHelper.ExecuteNonQuery(conn, "--SqlServerSqlAuthenticationAuditLoggingConnectionFactory::CreateSQLConnection");
        String id = Convert.ToString(ADOHelper.ExecuteScalar(conn, "SELECT @@SPID"));

        return conn;
    }

    public virtual SqlConnection CreateSQLConnection(int retries)
    {
        Trace.TraceInformation("CreateSQLConnection(retries={0})", retries);

        SqlConnection conn = createConnectionHelper();

        int retry = 0;
        bool retryCond = true;
        // Runs at most Math.Abs(retries) + 1 times. A transport-level error opens a new connection
        // and tries again, and any other error is rethrown at once. If every try hits a transport
        // error, the last connection is returned without a successful test.
        while ((retry <= Math.Abs(retries)) && retryCond)
        {
            String testQuery = "SELECT 'Testing connection'";
            try
            {
                ADOHelper.ExecuteNonQuery(conn, testQuery);
                retryCond = false;
            }
            catch (Exception e)
            {
                Trace.TraceError(e.Message);
                if (e.Message.Contains("A transport-level error has occurred when sending the request to the server"))
                    conn = createConnectionHelper();
                else throw;
            }
            retry++;
        }

        return conn;
    }

    /// <summary>
    /// The DbConnectionFactory entry point, which uses the default retry count.
    /// </summary>
    public override System.Data.Common.DbConnection CreateConnection()
    {
        return CreateSQLConnection();
    }

    /// <summary>
    /// Sets the session's database back to master before base disposal; Broken and Closed
    /// connections are skipped since commands cannot run on them, and any error is only traced so
    /// that base disposal always runs.
    /// </summary>
    public override void DisposeConnection(System.Data.Common.DbConnection connection)
    {
        try
        {
            // Only execute commands if the connection is good
            if ((connection.State != System.Data.ConnectionState.Broken) &&
                (connection.State != System.Data.ConnectionState.Closed))
            {
                ADOHelper.ExecuteNonQuery(connection, "USE master");
                ADOHelper.ExecuteNonQuery(connection, "--SqlServerSqlAuthenticationConnectionFactory::DisposeConnection");
            }
        }
        catch (Exception e)
        {
            Trace.TraceError(e.Message);
        }

        base.DisposeConnection(connection);
    }

    /// <summary>
    /// Returns SqlClient types, so generic code working through the factory gets objects for this
    /// provider.
    /// </summary>
    public override System.Data.Common.DbDataAdapter CreateDataAdapter()
    {
        return new SqlDataAdapter();
    }

    public override System.Data.Common.DbParameter CreateParameter()
    {
        return new SqlParameter();
    }
}

/// <summary>
/// Same audit context handling as the SQL-authentication audit factory, but it overrides
/// CreateConnection; calling the inherited CreateSQLConnection directly returns a connection
/// without SaveContextUsername.
/// </summary>
public class SqlServerTrustedAuditLoggingConnectionFactory : SqlServerTrustedAuthenticationConnectionFactory
{

    string auditLoggingUsername;
    public string AuditLoggingUsername
    {
        set
        {
            auditLoggingUsername = value;
        }

        get
        {
            return auditLoggingUsername;
        }

    }

    public SqlServerTrustedAuditLoggingConnectionFactory(string servername, string initialCatalog) :
        base(servername, initialCatalog)
    {
    }

    public override System.Data.Common.DbConnection CreateConnection()
    {
        System.Data.Common.DbConnection conn = base.CreateConnection();

        // Set the audit logging context
        try
        {
            if (!string.IsNullOrEmpty(auditLoggingUsername))
            {
                String strCmd = "EXECUTE SaveContextUsername @Username = " + Toolkit.QuotedStr(auditLoggingUsername);

                ADOHelper.ExecuteNonQuery(conn, strCmd);
            }

        }
        catch
        {
            // The connection is disposed directly and the original exception is rethrown.
            conn.Dispose();
            throw;
        }

        return conn;
    }

    public override void DisposeConnection(System.Data.Common.DbConnection connection)
    {
        // Clean up the audit loggging context
        if (!string.IsNullOrEmpty(auditLoggingUsername))
        {
            try
            {
                // Errors are swallowed so that clearing the context never blocks the base
                // disposal.
                ADOHelper.ExecuteNonQuery(connection, "EXECUTE SaveContextUsername @Username = ''");
            }
            catch
            {
            }
        }

        base.DisposeConnection(connection);
    }
}

/// <summary>
/// Opens connections with Windows authentication through ADOHelper.ConnectSQLServerTrusted, with no
/// test query or retry.
/// </summary>
public class SqlServerTrustedAuthenticationConnectionFactory : DbConnectionFactory
{

    string servername;
    public string Servername
    {
        get { return servername; }
        set { servername = value; }
    }

    /// <summary>
    /// Set only by the constructor; no property exposes it.
    /// </summary>
    string initialCatalog;

    public SqlServerTrustedAuthenticationConnectionFactory(string servername, string initialCatalog)
        : this()
    {
        this.servername = servername;
        this.initialCatalog = initialCatalog;
    }

    public SqlServerTrustedAuthenticationConnectionFactory()
        : base()
    {
    }
    public SqlConnection CreateSQLConnection()
    {
        if (string.IsNullOrEmpty(servername))
            throw new Exception("SQlServerConnectionFactory: Servername not assigned");

        SqlConnection conn = ADOHelper.ConnectSQLServerTrusted(servername, initialCatalog);

        // Debug.Assert checks only in debug builds; in release builds a null connection is passed
        // on to the caller.
        Debug.Assert(conn != null, "No connection object assigned");

        return conn;
    }

    public override System.Data.Common.DbConnection CreateConnection()
    {
        return CreateSQLConnection();
    }

    /// <summary>
    /// Resets a usable session to master; a failure is traced and base disposal still runs.
    /// </summary>
    public override void DisposeConnection(System.Data.Common.DbConnection connection)
    {
        // Only release the the connection if it is valid
        if ((connection.State != System.Data.ConnectionState.Broken) &&
            (connection.State != System.Data.ConnectionState.Closed))
        {
            try
            {
                ADOHelper.ExecuteNonQuery(connection, "USE master");
            }
            catch (Exception e)
            {
                Trace.TraceError(e.Message);
            }
        }

        base.DisposeConnection(connection);
    }

    public override System.Data.Common.DbDataAdapter CreateDataAdapter()
    {
        return new SqlDataAdapter();
    }

    public override System.Data.Common.DbParameter CreateParameter()
    {
        return new SqlParameter();
    }
}
