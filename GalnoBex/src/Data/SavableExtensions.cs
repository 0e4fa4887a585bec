/*
 * Persists and deletes records through ISaver and the deleter interfaces, running the SQL each
 * object supplies within an optional transaction. Save chooses Insert or Update from IsNew.
 * Objects that also implement ISaverEvents or IDeleterEvents get a Before call ahead of the work
 * and an After call from a finally block. So After runs even when the statement throws or nothing
 * is written, but not when Before itself throws.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GalnoBex.Data
{
  public static class SavableExtensions
  {
    #region Saver
    /// <summary>
    /// Uses a factory connection with no transaction and returns it through DisposeConnection in
    /// every case.
    /// </summary>
    public static Int32 Save(this ISaver saver, IDatabaseConnectionFactory factory)
    {
      var connection = factory.CreateConnection();
      try { return saver.Save(connection, null); }
      finally { factory.DisposeConnection(connection); }
    }
    public static Int32 Save(this ISaver saver, DbConnection connection, DbTransaction trans = null)
    {
      if (saver.IsNew)
      {
        return saver.Insert(connection, trans);
      }
      else
      {
        return saver.Update(connection, trans);
      }
    }
    public static Int32 Insert(this ISaver saver, DbConnection connection, DbTransaction trans)
    {
      if (saver is ISaverEvents) ((ISaverEvents)saver).BeforeSave(connection, trans);
      try
      {
        using (var command = connection.CreateCommand())
        {
          command.Transaction = trans;

          command.CommandText = saver.InsertQuery;
          saver.SetParameters(command);

          // For ID-keyed records, the same batch selects the identity the insert produced and
          // stores it in RecordID. The result is then 1 or 0 rather than the driver's affected-row
          // count.
          if (saver is ILoaderID)
          {
            command.CommandText += @"
SELECT CAST(SCOPE_IDENTITY() AS bigint) AS recordID";

            using (var reader = command.ExecuteReader())
            {
              if (reader.Read())
              {
                ((ILoaderID)saver).RecordID = reader.ReadInt64("recordID");
                return 1;
              }
              return 0;
            }
          }
          else
          {
            return command.ExecuteNonQuery();
          }
        }
      }
      finally
      {
        if (saver is ISaverEvents) ((ISaverEvents)saver).AfterSave(connection, trans);
      }
    }
    public static Int32 Update(this ISaver saver, DbConnection connection, DbTransaction trans)
    {
      if (saver is ISaverEvents) ((ISaverEvents)saver).BeforeSave(connection, trans);
      try
      {
        // An unmodified change-tracking record is never sent to the database and counts as 0 rows,
        // yet AfterSave still runs.
        if (saver is ITrackChange)
        {
          var itc = saver as ITrackChange;
          if (!itc.IsModified) return 0;
        }

        String query = saver.UpdateQuery;

        using (var command = connection.CreateCommand())
        {
          command.Transaction = trans;

          command.CommandText = query;
          saver.SetParameters(command);
          return command.ExecuteNonQuery();
        }
      }
      finally
      {
        if (saver is ISaverEvents) ((ISaverEvents)saver).AfterSave(connection, trans);
      }
    }
    #endregion

    #region Deleters
    /// <summary>
    /// CanDelete is asked after BeforeDelete. A refusal returns false with its reason, and
    /// AfterDelete still runs. The key is bound under PrimaryKey, the same name given to
    /// GetDeleteQuery. True means the statement ran, not that a row was removed.
    /// </summary>
    public static bool Delete(this IDeleterGuid deleter, DbConnection connection, DbTransaction trans, out String noDeleteReason)
    {
      if (deleter is IDeleterEvents) ((IDeleterEvents)deleter).BeforeDelete(connection, trans);
      try
      {
        if (!deleter.CanDelete(out noDeleteReason, connection, trans)) return false;
        var deleteQuery = deleter.GetDeleteQuery("PrimaryKey");
        var dicParams = new Dictionary<String, Object>();
        dicParams.Add("PrimaryKey", deleter.RecordGuid);
        ConnectionUtils.ExecuteNonQuery(connection, trans, deleteQuery, dicParams);
        return true;
      }
      finally
      {
        if (deleter is IDeleterEvents) ((IDeleterEvents)deleter).AfterDelete(connection, trans);
      }
    }

    /// <summary>
    /// Same flow as the Guid overload, binding RecordID as the key.
    /// </summary>
    public static bool Delete(this IDeleterID deleter, DbConnection connection, DbTransaction trans, out String noDeleteReason)
    {
      if (deleter is IDeleterEvents) ((IDeleterEvents)deleter).BeforeDelete(connection, trans);
      try
      {
        if (!deleter.CanDelete(out noDeleteReason, connection, trans)) return false;
        var deleteQuery = deleter.GetDeleteQuery("PrimaryKey");
        var dicParams = new Dictionary<String, Object>();
        dicParams.Add("PrimaryKey", deleter.RecordID);
        ConnectionUtils.ExecuteNonQuery(connection, trans, deleteQuery, dicParams);
        return true;
      }
      finally
      {
        if (deleter is IDeleterEvents) ((IDeleterEvents)deleter).AfterDelete(connection, trans);
      }
    }

    /// <summary>
    /// Same flow, but the deleter builds a query that takes no key name and binds its own
    /// parameters onto the command.
    /// </summary>
    public static bool Delete(this IDeleterCustom deleter, DbConnection connection, DbTransaction trans, out String noDeleteReason)
    {
      if (deleter is IDeleterEvents) ((IDeleterEvents)deleter).BeforeDelete(connection, trans);
      try
      {
        if (!deleter.CanDelete(out noDeleteReason, connection, trans)) return false;
        var deleteQuery = deleter.GetDeleteQuery();
        using (var command = connection.CreateCommand())
        {
          command.Transaction = trans;
          command.CommandText = deleteQuery;
          deleter.SetDeleteParameters(command);
          command.ExecuteNonQuery();
        }
        return true;
      }
      finally
      {
        if (deleter is IDeleterEvents) ((IDeleterEvents)deleter).AfterDelete(connection, trans);
      }
    }
    #endregion

  }
}
