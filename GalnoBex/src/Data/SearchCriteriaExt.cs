/*
 * Runs an ISearchCriteria's SQL plus its WHERE clause, and lets the criteria turn each row into an
 * object that is cast to T.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GalnoBex.Data
{
  public static class SearchCriteriaExt
  {
    public static List<T> GetList<T>(this ISearchCriteria criteria, DbConnection connection, DbTransaction trans) where T : ILoader
    {
      var items = new List<T>();
      var parameters = new Dictionary<String, Object>();
      // GetWhereClause replaces parameters through its out argument, so the dictionary built above
      // is not the one sent.
      var finalSql = criteria.GetSQL() + @"
" + criteria.GetWhereClause(out parameters);
      using (var reader = ConnectionUtils.ExecuteDataReader(connection, trans, finalSql, parameters))
      {
        while (reader.Read())
        {
          // A row object that is not a T throws InvalidCastException.
          var item = (T)criteria.GetObjectFromReader(reader);
          items.Add(item);
        }
      }
      return items;
    }
    /// <summary>
    /// Borrows a connection from the criteria's own factory and returns it even when loading fails.
    /// </summary>
    public static List<T> GetList<T>(this ISearchCriteria criteria) where T : ILoader
    {
      var connection = criteria.Factory.CreateConnection();
      try { return criteria.GetList<T>(connection, null); }
      finally { criteria.Factory.DisposeConnection(connection); }
    }
  }
}
