using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace Renronia.Data
{
    /// <summary>
    /// Creates and disposes the connections the data classes work on.
    /// </summary>
    public interface IDbConnectionFactory
    {
        DbConnection CreateConnection();
        void DisposeConnection(DbConnection connection);
    }

    public delegate DbConnection AsyncCreateConnectionCaller();

    public delegate void QueryCompleteEventHandler(object sender, QueryCompleteEventArgs e);
    public delegate void BatchDataAvailableEventHandler(object sender, BatchDataAvailableEventArgs e);
    public delegate void DataAvailableEventHandler(object sender, DataAvailableEventArgs e);

    /// <summary>
    /// Builds the object for the reader's current row.
    /// </summary>
    public delegate object LoadDataObjectCallback(object sender, DbDataReader reader);

    public interface ILoadable
    {
        void SetPropertiesWithReader(SqlDataReader reader);
    }

    public interface ILoadableGuid : ILoadable
    {
        string SelectFrom { get; }
        string PrimaryKey { get; }
        Guid RecordGuid { get; }
    }

    public interface ISaveable
    {
        bool IsNew { get; }
        string InsertQuery { get; }
        string UpdateQuery { get; }
        void SetSaveParameters(SqlCommand command);
    }

    /// <summary>
    /// The member names are sent to sp_getapplock as the @LockMode and @LockOwner strings.
    /// </summary>
    public enum LockMode { Shared, Update, IntentShared, IntentExclusive, Exclusive }

    public enum LockOwner { Transaction, Session }

    /// <summary>
    /// The return values of sp_getapplock and sp_releaseapplock; OtherError stands for a call that
    /// failed before the server answered.
    /// </summary>
    public enum LockResult
    {
        Granted = 0,
        GrantedAfterWait = 1,
        Timeout = -1,
        Cancelled = -2,
        DeadlockVictim = -3,
        OtherError = -999
    }
}
