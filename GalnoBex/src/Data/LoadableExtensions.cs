/*
 * Extension methods that fill ILoader objects from SQL: one record by ID or Guid, row counts, and
 * lists. Each query is built by appending text to a loader's SelectQuery or wrapping it in SELECT
 * COUNT(*). It runs with a name-to-value parameter dictionary, and each row goes to SetProperties
 * on a new instance. Counts feed the list methods: a count runs first only when a progress handler
 * is given, so each event can report position out of total, and the handler can cancel the read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using GalnoBex.Threading;
using UpdateStatus = GalnoBex.Threading.UpdateStatus;

namespace GalnoBex.Data
{
  public static class LoadableExtensions
  {
    #region Loader int
    public static bool Load(this ILoaderID loader, DbConnection connection, DbTransaction trans, long recordID)
    {
      String selectQuery = loader.SelectQuery;
      var dicParams = new Dictionary<String, Object>();
      dicParams.Add("PrimaryKey", recordID);
      using (var command = connection.CreateCommand())
      {
        command.Transaction = trans;
        using (var reader = command.ExecuteReader(loader.GetSelectQueryWithWhere(), dicParams))
        {
          if (reader.Read())
          {
            loader.SetProperties(reader);
            return true;
          }
          return false;
        }
      }
    }

    /// <summary>
    /// The key filter starts with AND when an upper-case WHERE already appears in SelectQuery, and
    /// with WHERE otherwise. Only includeDisables == 0 adds Enabled = 1. Any other value, such as
    /// the 1 passed by Load, keeps disabled rows.
    /// </summary>
    private static String GetSelectQueryWithWhere(this ILoaderGuid loader, int includeDisables)
    {
      var query = loader.SelectQuery;
      if (query.IndexOf("WHERE") >= 0)
      {
        query += @"
                AND " + loader.RecordFieldName + " = @PrimaryKey";
        if (includeDisables == 0) query += @"
                    AND Enabled = 1";
      }
      else
      {
        query += @"
                WHERE " + loader.RecordFieldName + " = @PrimaryKey";
        if (includeDisables == 0) query += @"
                    AND Enabled = 1";
      }
      return query;
    }

    /// <summary>
    /// Borrows a factory connection for one lookup with no transaction; the finally returns it even
    /// when the query throws.
    /// </summary>
    public static bool Load(this ILoaderGuid loader, IDatabaseConnectionFactory factory, Guid recordGuid)
    {
      var connection = factory.CreateConnection();
      try { return loader.Load(connection, null, recordGuid); }
      finally { factory.DisposeConnection(connection); }
    }

    /// <summary>
    /// Same single-row flow as the ID overload, but the query is built with includeDisables 1, so a
    /// record with Enabled = 0 still loads.
    /// </summary>
    public static bool Load(this ILoaderGuid loader, DbConnection connection, DbTransaction trans, Guid recordGuid)
    {
      String selectQuery = loader.SelectQuery;
      var dicParams = new Dictionary<String, Object>();
      dicParams.Add("PrimaryKey", recordGuid);
      using (var command = connection.CreateCommand())
      {
        command.Transaction = trans;

        using (var reader = command.ExecuteReader(loader.GetSelectQueryWithWhere(1), dicParams))
        {
          if (reader.Read())
          {
            loader.SetProperties(reader);
            return true;
          }
          return false;
        }
      }
    }

    /// <summary>
    /// Adds a filter on the record field to the select query, joined with AND when the query
    /// already contains an upper-case WHERE.
    /// </summary>
    private static String GetSelectQueryWithWhere(this ILoaderID loader)
    {
      String query = loader.SelectQuery + @"
" + (loader.SelectQuery.IndexOf("WHERE") >= 0 ? "AND " : "WHERE ") + loader.RecordFieldName + " = @PrimaryKey";
      return query;
    }
    #endregion

    #region Select Counts
    /// <summary>
    /// Counts the rows of any SELECT by wrapping it as the derived table CountTable, and returns 0
    /// when no row comes back. The text runs without parameters.
    /// </summary>
    public static Int32 GetCount(DbConnection connection, DbTransaction transaction, String sql)
    {
      var finalQuery = sql;
      var orderIndex = finalQuery.LastIndexOf("order by", StringComparison.OrdinalIgnoreCase);
      if (orderIndex >= 0)
      {
        // Only a trailing ORDER BY outside any parentheses belongs to the outer query.
        var tail = finalQuery.Substring(orderIndex);
        // Equal piece counts mean the last ORDER BY lies outside any subquery. For SELECT * FROM
        // (SELECT TOP 5 x FROM t ORDER BY x) s, the tail ORDER BY x) s splits into 1 piece on '('
        // and 2 on ')', so nothing is cut. For SELECT a FROM t ORDER BY a, both splits give 1
        // piece and the clause is dropped.
        if (tail.Split('(').Length == tail.Split(')').Length)
        {
          // Ordering cannot change a count, and SQL Server rejects ORDER BY inside a derived table
          // that has no TOP.
          finalQuery = finalQuery.Substring(0, orderIndex);
        }
      }
      finalQuery = "SELECT COUNT(*) FROM (" + finalQuery + ") as CountTable";
      using (var command = connection.CreateCommand())
      {
        command.Transaction = transaction;
        command.CommandText = finalQuery;
        using (var reader = command.ExecuteReader())
        {
          if (reader.Read()) return reader.GetInt32(0);
          return 0;
        }
      }
    }

    /// <summary>
    /// Counts what GetList&lt;T&gt; returns for the same where text and parameters. A loader
    /// implementing ICountQuery supplies its own counting query, and the where text is appended to
    /// it. Other loaders have SelectQuery plus where wrapped in a derived table.
    /// </summary>
    public static Int32 GetCount<T>(DbConnection connection, DbTransaction transaction, String where, Dictionary<String, Object> parameters) where T : ILoader, new()
    {
      var ld = new T();
      string finalQuery;
      if (ld is ICountQuery)
      {
        finalQuery = ((ICountQuery)ld).CountQuery + @"
" + where;
      }
      else
      {
        finalQuery = "SELECT COUNT(*) FROM (" + ld.SelectQuery + @"
" + where + @"
) as CountTable";
      }
      using (var command = connection.CreateCommand())
      {
        command.Transaction = transaction;
        using (var reader = command.ExecuteReader(finalQuery, parameters))
        {
          if (reader.Read()) return reader.GetInt32(0);
          return 0;
        }
      }
    }

    /// <summary>
    /// Wraps a complete parameterized query in a derived table; unlike GetCount, it strips no ORDER
    /// BY.
    /// </summary>
    public static Int32 GetCountSQL<T>(DbConnection connection, DbTransaction transaction, String sql, Dictionary<String, Object> parameters)
      where T : ILoader, new()
    {
      var ld = new T();
      var finalQuery = "SELECT COUNT(*) FROM (" + sql + @"
) as CountTable";
      using (var command = connection.CreateCommand())
      {
        command.Transaction = transaction;
        using (var reader = command.ExecuteReader(finalQuery, parameters))
        {
          if (reader.Read()) return reader.GetInt32(0);
          return 0;
        }
      }
    }
    #endregion


    /// <summary>
    /// Loads every row of SelectQuery plus the caller's where text, one new T per row. A handler
    /// costs an extra GetCount&lt;T&gt; query, which lets each event report items.Count against the
    /// total, such as 3 of 40.
    /// </summary>
    public static List<T> GetList<T>(this DbConnection connection, DbTransaction transaction, String where, Dictionary<String, Object> parameters, UpdateEventEventHandler eventHandler) where T : ILoader, new()
    {
      var items = new List<T>();
      ILoader item = new T();

      String finalQuery = item.SelectQuery + @"
" + where;

      Int32 count = 0;
      if (eventHandler != null)
      {
        count = GetCount<T>(connection, transaction, where, parameters);
      }

      using (var command = connection.CreateCommand())
      {
        command.Transaction = transaction;

        using (var reader = command.ExecuteReader(finalQuery, parameters))
        {
          while (reader.Read())
          {
            item = new T();
            item.SetProperties(reader);
            items.Add((T)item);
            if (eventHandler != null)
            {
              // The sender is the growing list and the item is the row just read. Setting
              // Cancelled stops the command and returns the rows read so far.
              var args = new UpdateEventArgs(items.Count, count, "", UpdateStatus.Running, item);
              eventHandler(items, args);
              if (args.Cancelled)
              {
                command.Cancel();
                break;
              }
            }
          }
        }
      }
      return items;
    }

    /// <summary>
    /// Same loop, but query is a full statement, and GetCountSQL&lt;T&gt; counts that same
    /// statement.
    /// </summary>
    public static List<T> GetListSQL<T>(this DbConnection connection, DbTransaction transaction, String query, Dictionary<String, Object> parameters, UpdateEventEventHandler eventHandler) where T : ILoader, new()
    {
      var items = new List<T>();
      ILoader item = new T();
      Int32 count = 0;
      if (eventHandler != null)
      {
        count = GetCountSQL<T>(connection, transaction, query, parameters);
      }

      using (var command = connection.CreateCommand())
      {
        command.Transaction = transaction;

        using (var reader = command.ExecuteReader(query, parameters))
        {
          while (reader.Read())
          {
            item = new T();
            item.SetProperties(reader);
            items.Add((T)item);
            if (eventHandler != null)
            {
              var args = new UpdateEventArgs(items.Count, count, "", UpdateStatus.Running, item);
              eventHandler(items, args);
              if (args.Cancelled)
              {
                command.Cancel();
                break;
              }
            }
          }
        }
      }
      return items;
    }

    /// <summary>
    /// -1 means no limit to the loop below.
    /// </summary>
    public static List<T> GetList<T>(this DbConnection connection, DbTransaction transaction, String sql, UpdateEventEventHandler eventHandler) where T : ILoader, new()
    {
      return GetList<T>(connection, transaction, sql, -1, eventHandler);
    }

    /// <summary>
    /// Runs a complete sql string with no parameters. Because the limit is checked after the
    /// handler, maxResults 10 adds and reports the tenth row before cancelling. A value of 0 or
    /// less never stops the loop early.
    /// </summary>
    public static List<T> GetList<T>(this DbConnection connection, DbTransaction transaction, String sql, int maxResults, UpdateEventEventHandler eventHandler) where T : ILoader, new()
    {
      var items = new List<T>();
      ILoader item = new T();
      Int32 count = 0;
      if (eventHandler != null)
      {
        count = GetCount(connection, transaction, sql);
      }

      using (var command = connection.CreateCommand())
      {
        command.Transaction = transaction;

        using (var reader = command.ExecuteReader(sql, null))
        {
          while (reader.Read())
          {
            item = new T();
            item.SetProperties(reader);
            items.Add((T)item);
            if (eventHandler != null)
            {
              var args = new UpdateEventArgs(items.Count, count, "", UpdateStatus.Running, item);
              eventHandler(items, args);
              if (args.Cancelled)
              {
                command.Cancel();
                break;
              }
            }
            if (items.Count >= maxResults && maxResults > 0)
            {
              command.Cancel();
              break;
            }
          }
        }
      }
      return items;
    }


    /// <summary>
    /// These overloads pass a null handler, so no count query runs and nothing can cancel the read
    /// midway.
    /// </summary>
    public static List<T> GetListSQL<T>(this DbConnection connection, DbTransaction transaction, String sql, Dictionary<string, object> parameters) where T : ILoader, new()
    {
      return GetListSQL<T>(connection, transaction, sql, parameters, null);
    }
    public static List<T> GetList<T>(this DbConnection connection, DbTransaction transaction, String where, Dictionary<string, object> parameters) where T : ILoader, new()
    {
      return GetList<T>(connection, transaction, where, parameters, null);
    }
    public static List<T> GetList<T>(this DbConnection connection, DbTransaction transaction, String sql) where T : ILoader, new()
    {
      return GetList<T>(connection, transaction, sql, -1, null);
    }
    public static List<T> GetList<T>(this DbConnection connection, DbTransaction transaction, String sql, int maxResults) where T : ILoader, new()
    {
      return GetList<T>(connection, transaction, sql, maxResults, null);
    }
  }
}
