using GalnoBex.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace GalnoBex.Logging
{
    /// <summary>
    /// Set of logical criteria to search for in the Logs database.
    /// </summary>
    [Serializable]
    public class LogFilter
    {
        /// <summary>
        /// Create new filter with default settings.
        /// </summary>
        public LogFilter()
        {
            Clear();
        }

        /// <summary>
        /// Reset filter back to defaults.
        /// </summary>
        public void Clear()
        {
            // LogInfoID is not reset here; it keeps its value across Clear.
            MaxResults = 1000;
            Search = "";
            DateSearch = new DateSearchCriteria();
            Sort = LogSort.CreatedDate;
            Customer = "";
            Descending = true;
        }

        /// <summary>
        /// Maximum number of records to return
        /// If this is set to 0 then all records are returned
        /// Default is 1000
        /// </summary>
        public int MaxResults { get; set; }

        /// <summary>
        /// Limit search to specific LogInfoID 
        /// if it is set to 0 then all are returned.
        /// Default is 0.
        /// </summary>
        public long LogInfoID { get; set; }

        /// <summary>
        /// Search string will search all fields looking for text.
        /// Set to empty string for all records.
        /// The search is done using case ignore contains.
        /// Default is empty string.
        /// </summary>
        public string Search { get; set; }

        /// <summary>
        /// Search customerid or customer name
        /// for matching string text.
        /// Default is empty string.
        /// </summary>
        public string Customer { get; set; }

        /// <summary>
        /// Filter on date within range.
        /// When DateLimiting is false, and any Limits are true
        /// then the restricted date limit applies.
        /// </summary>
        public DateSearchCriteria DateSearch { get; private set; }

        /// <summary>
        /// Set of options that identify the
        /// column to sort the results by.
        /// Default is Created Date.
        /// </summary>
        public LogSort Sort { get; set; }

        /// <summary>
        /// When true the results will be sorted on the
        /// field in reverse order.
        /// </summary>
        public bool Descending { get; set; }

        /// <summary>
        /// Get all the parameters 
        /// (excluding paging)
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, object> GetParameters()
        {
            Dictionary<string, object> rtn = new Dictionary<string, object>();
            if (DateSearch != null)
                rtn = DateSearch.GetParameters("StartDate", "EndDate");
            if (LogInfoID > 0)
                rtn.Add("LogInfoID", LogInfoID);
            if (!string.IsNullOrEmpty(Search))
                rtn.Add("Search", "%" + Search.Replace(" ", "%") + "%");
            if (!string.IsNullOrEmpty(Customer))
                rtn.Add("Customer", "%" + Customer.Replace(" ", "%") + "%");
            
            return rtn;
        }

        /// <summary>
        /// Get the query used to generate the results
        /// </summary>
        /// <returns></returns>
        public string GetQuery()
        {
            // An ascending sort leaves a trailing space, e.g. "ORDER BY Logs.CreatedDate ".
            string sortDir = " ";
            if (Descending)
                sortDir = " DESC";
            // The LogSort member name is used as the column name, so renaming a member changes the
            // SQL.
            string sort = "ORDER BY Logs." + Sort.ToString() + sortDir;

            // The customer columns are read from LogInfos, not Logs.
            if (Sort == LogSort.CustomerName || Sort == LogSort.CustomerID)
                sort = "ORDER BY LogInfos." + Sort.ToString() + sortDir;


            // The WHERE and ORDER BY refer to LogInfos columns, so Log.SelectQuery has to expose
            // that table.
            Log temp = new Log();
            string rtn = temp.SelectQuery;
            rtn += "\r\n" + GetWhere() + "\r\n" + sort;

            return rtn;
        }

        /// <summary>
        /// Get the WHERE clause in the SQL Query.
        /// </summary>
        /// <returns></returns>
        public string GetWhere()
        {
            string rtn = "";
            // The first condition opens one outer parenthesis and later ones are joined with AND.
            // It is closed only if something was written, so an empty filter gives no WHERE at
            // all.
            string prefix = "WHERE (";
            string and = "\r\nAND";
            if (LogInfoID > 0)
            {
                rtn += prefix + " Logs.LogInfoID = @LogInfoID";
                prefix = and;
            }
            if (!string.IsNullOrEmpty(Search))
            {
                rtn += prefix + @" (LogInfos.CustomerID LIKE @Search
OR LogInfos.CustomerName LIKE @Search
OR Logs.Category LIKE @Search
)";
                prefix = and;
            }
            if (!string.IsNullOrEmpty(Customer))
            {
                rtn += prefix + @" (LogInfos.CustomerID LIKE @Customer
OR LogInfos.CustomerName LIKE @Customer
)";
                prefix = and;
            }

            // Date parameters are always added by GetParameters, but they are used only when
            // DateLimiting is true.
            if (DateSearch != null && DateSearch.DateLimiting)
            {
                rtn += prefix + "(" + DateSearch.GetWhere("Logs.CreatedDate", "StartDate", "EndDate") + ")";
                prefix = and;
            }
            if (rtn != "")
                rtn += ")";
            return rtn;
        }


        /// <summary>
        /// Get all the logs entries from the database that matches the filter criteria.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="trans"></param>
        /// <returns></returns>
        public List<Log> GetList(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
            List<Log> rtn = new List<Log>();
            string query = GetQuery();

            using (System.Data.Common.DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;


                ConnectionUtils.AddParameters(command, GetParameters());
                try
                {
                    // With SequentialAccess, Log.SetProperties must read columns in the order the
                    // query returns them.
                    using (System.Data.Common.DbDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
                    {

                        while (reader.Read())
                        {
                            Log a = new Log();
                            a.SetProperties(reader);
                            rtn.Add(a);
                            // A MaxResults of 0 or less means no limit. With the default, reading
                            // stops at the 1000th row and the command is cancelled before the
                            // reader closes.
                            if (this.MaxResults > 0)
                            {
                                if (rtn.Count >= this.MaxResults)
                                {
                                    command.Cancel();
                                    if (!reader.IsClosed)
                                        reader.Close();
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are written to debug output and then passed on to the caller.
                    Debug.WriteLine(ex.ToString());
                    throw;
                }

            }
            return rtn;
        }
    }

}
