using GalnoBex.Data;
using System;
using System.Collections.Generic;

namespace GalnoBex.Logging
{
    /// <summary>
    /// Set of logical criteria to search for in the Logs database.
    /// </summary>
    [Serializable]
    public class LogInfoFilter
    {
        /// <summary>
        /// Create new filter with default settings.
        /// </summary>
        public LogInfoFilter()
        {
            Clear();
        }

        /// <summary>
        /// Reset filter back to defaults.
        /// </summary>
        public void Clear()
        {
            // This filter has no row limit or id filter; every matching row is returned.
            Search = "";
            DateSearch = new DateSearchCriteria();
            Sort = LogInfoSort.Start;
            Customer = "";
            Descending = true;
        }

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
        /// Default is Start.
        /// </summary>
        public LogInfoSort Sort { get; set; }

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
            string sortDir = " ";
            if (Descending)
                sortDir = " DESC";
            // Every LogInfoSort member must name a LogInfos column.
            string sort = "ORDER BY LogInfos." + Sort.ToString() + sortDir;

            // Built only to read SelectQuery, but the constructor still reads the executable's
            // file version and the environment.
            LogStartInfo temp = new LogStartInfo();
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
            // Same parenthesis scheme as LogFilter.GetWhere: no conditions gives an empty string.
            string prefix = "WHERE (";
            string and = "\r\nAND";


            // Search covers every text column of LogInfos.
            if (!string.IsNullOrEmpty(Search))
            {
                rtn += prefix + @" (LogInfos.CustomerID LIKE @Search
OR LogInfos.CustomerName LIKE @Search
OR LogInfos.MachineName LIKE @Search
OR LogInfos.Version LIKE @Search
OR LogInfos.AppName LIKE @Search
OR LogInfos.AppLocation LIKE @Search
OR LogInfos.OSVersion LIKE @Search
OR LogInfos.OSUser LIKE @Search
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

            if (DateSearch != null && DateSearch.DateLimiting)
            {
                // Dates are compared against the start time of each run.
                rtn += prefix + "(" + DateSearch.GetWhere("LogInfos.Start", "StartDate", "EndDate") + ")";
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
        public List<LogStartInfo> GetList(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction trans)
        {
            List<LogStartInfo> rtn = new List<LogStartInfo>();
            string query = GetQuery();

            using (System.Data.Common.DbCommand command = connection.CreateCommand())
            {
                command.Transaction = trans;
                command.CommandText = query;


                ConnectionUtils.AddParameters(command, GetParameters());

                // There is no try/catch here, so database errors reach the caller.
                using (System.Data.Common.DbDataReader reader = command.ExecuteReader())
                {

                    while (reader.Read())
                    {
                        // Each row starts with the constructor's environment values and initial
                        // log entry. SetProperties then overwrites the ten columns.
                        LogStartInfo a = new LogStartInfo();
                        a.SetProperties(reader);
                        rtn.Add(a);
                    }
                }
            }
            return rtn;
        }
    }

}
