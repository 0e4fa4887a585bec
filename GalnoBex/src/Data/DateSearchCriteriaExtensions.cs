using System;
using System.Collections.Generic;

namespace GalnoBex.Data
{
    /// <summary>
    /// Extension methods that turn date search criteria into dates, WHERE clauses and parameters
    /// </summary>
    public static class DateSearchCriteriaExtensions
    {
        /// <summary>
        /// return the start date time for the search
        /// </summary>
        /// <param name="dateSearch">parent DateSearchCriteria</param>
        /// <returns></returns>
        public static DateTime GetStartDate(this IDateSearchCriteria dateSearch)
        {
            // When dates are not limited, MinValue is returned, which AddParameter sends as NULL.
            if (dateSearch.DateLimiting)
            {
                DateTime startDate;
                if (dateSearch.LastWeeks)
                {
                    // Counts back from today's midnight: WeeksValue 2 starts 14 days before
                    // midnight today.
                    startDate = DateTime.Now.Date.AddDays(-dateSearch.WeeksValue * 7);
                }
                else if (dateSearch.LastMonths)
                {
                    // AddMonths keeps the day but clamps it, so the 31st minus one month, landing
                    // in a 30-day month, gives the 30th.
                    startDate = DateTime.Now.Date.AddMonths(-dateSearch.MonthsValue);
                }
                else
                {
                    // Reached only for DateRange, the one remaining option.
                    startDate = dateSearch.DateRangeStart;
                }
                return startDate;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// return the end date time +1milisecond for the search
        /// </summary>
        /// <param name="dateSearch">parent DateSearchCriteria</param>
        /// <returns></returns>
        public static DateTime  GetBufferedEndDate( this IDateSearchCriteria dateSearch)
        {
            if (dateSearch.DateLimiting)
            {
                DateTime endDate;
                if (dateSearch.LastWeeks)
                {
                    // The end is now plus one day, not midnight, so rows up to 24 hours ahead are
                    // included.
                    endDate = DateTime.Now.AddDays(1);
                }
                else if (dateSearch.LastMonths)
                {
                    endDate = DateTime.Now.AddDays(1);
                }
                else if (dateSearch.UseTimeRange)
                {
                    // Pairs with "<" in the WHERE clause: an end of 17:00:00.000 becomes <
                    // 17:00:00.001, so the end instant is included.
                    endDate = dateSearch.DateRangeEnd.AddMilliseconds(1);
                }
                else
                {
                    // A date-only end includes the whole end day: midnight of the 5th becomes <
                    // midnight of the 6th.
                    endDate = dateSearch.DateRangeEnd.AddDays(1);
                }
                return endDate;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// return the end date time for the search 
        /// </summary>
        /// <param name="dateSearch">parent DateSearchCriteria</param>
        /// <returns></returns>
        public static DateTime GetEndDate( this IDateSearchCriteria dateSearch)
        {
            if (dateSearch.DateLimiting)
            {
                DateTime endDate;
                if (dateSearch.LastWeeks)
                {
                    endDate = DateTime.Now.AddDays(1);
                }
                else if (dateSearch.LastMonths)
                {
                    endDate = DateTime.Now.AddDays(1);
                }
                else
                {
                    // Unbuffered end for display. Queries use GetBufferedEndDate.
                    endDate = dateSearch.DateRangeEnd;
                }
                return endDate;
            }
            return DateTime.MinValue;
        }
        /// <summary>
        /// return a WHERE clause for the search field in an SQL statement
        /// </summary>
        /// <param name="dateSearch">parent DateSearchCriteria</param>
        /// <param name="dateFieldName">the field name to use for the begining and end date</param>
        /// <returns>A WHERE clause </returns>
        /// <example>(startdate >= '1/1/2008' AND date < '1/2/2008')</example>
        public static String GetWhere(this IDateSearchCriteria dateSearch, string dateFieldName)
        {
            if (dateSearch.DateLimiting)
            {
                var StartDate = GetStartDate(dateSearch);
                var EndDate = GetBufferedEndDate(dateSearch);

                // Dates are inlined as quoted literals. dateFieldName is inserted as given.
                return "(" + dateFieldName + " >= " + SqlFormatter.ToQuotedString(StartDate) + " AND " + dateFieldName + " < " + SqlFormatter.ToQuotedString(EndDate) + ")";

            }
            return "";
        }
        /// <summary>
        /// return a WHERE clause for the search field in an SQL statement
        /// </summary>
        /// <param name="dateSearch">parent DateSearchCriteria</param>
        /// <param name="dateFieldName">the field name to use for the begining and end date</param>
        /// <param name="startParamName">the field name to use a the input paramater for the start date</param>
        /// <param name="endParamName">the field name to use a the input paramater for the end date</param>
        /// <returns>A WHERE clause </returns>
        /// <example>(startdate >= @startdate AND date < @enddate)</example>
        public static String GetWhere(this IDateSearchCriteria dateSearch, string dateFieldName, string startParamName, string endParamName)
        {
            if (dateSearch.DateLimiting)
            {
                // The @ is added here, so the names are passed without it. Pass the same names to
                // GetParameters.
                return "(" + dateFieldName + " >= @" + startParamName + " AND " + dateFieldName + " < @" + endParamName + ")";
            }
            return "";

        }
        /// <summary>
        /// return a 'reverse' WHERE clause for a single date value, useful for records with a begin and end data range, the numeric 
        /// paramater value for the start and can compare to date ranges of records
        /// </summary>
        /// <param name="dateSearch">parent DateSearchCriteria</param>
        /// <param name="paramName">The paramater name value</param>
        /// <param name="startDateFieldName">the begining date field</param>
        /// <param name="endDateFieldName">the ending date field</param>
        /// <returns>A WHERE Clause</returns>
        /// <example>(@date >= "startDate" AND @date < endDate)</example>
        public static String GetWhereOposite(this IDateSearchCriteria dateSearch, string paramName, string startDateFieldName, string endDateFieldName)
        {
            if (dateSearch.DateLimiting)
            {
                // Tests one parameter value against a record's own start and end fields.
                return "(@" + paramName + " >= " + startDateFieldName + " AND @" + paramName + " < " + endDateFieldName + ")";
            }
            return "";
        }


        /// <summary>
        /// Adds date search parameters start and end date to a Dictionary of paramaters, generally passed into a database like DbConnection.ExecuteDataTable
        /// </summary>
        /// <param name="dateSearch">parent DateSearchCriteria</param>
        /// <param name="startParamName">The Input date start paramater name used in the WHERE clause.</param>
        /// <param name="endParamName">The end date input name used in the WHERE clause.</param>
        /// <returns>a dictionary that you can add your other paramaters to</returns>
        public static Dictionary<string, Object> GetParameters(this IDateSearchCriteria dateSearch, string startParamName, string endParamName)
        {
            Dictionary<string, Object> paramaters = new Dictionary<string, object>();
            // The dictionary stays empty when dates are not limited, matching the empty clause
            // from GetWhere.
            if (dateSearch.DateLimiting)
            {
                paramaters.Add(startParamName, GetStartDate(dateSearch));
                // The buffered end is used to match the "<" comparison in GetWhere.
                paramaters.Add(endParamName, GetBufferedEndDate(dateSearch));
            }

            return paramaters;
        }

        /// <summary>
        /// Return a description string for the date selection name [date] start to [date] end.
        /// </summary>
        /// <param name="dateSearch">parent DateSearchCriteria</param>
        /// <param name="dateName">The Date name to use.</param>
        /// <param name="dateFormat">The format to use for the begin and end dates.</param>
        /// <returns>a string of the format [dateName]: [BeginDate] to [EndDate]</returns>
        public static string GetOptions(this IDateSearchCriteria dateSearch, string dateName, string dateFormat)
        {
            if (dateSearch.DateLimiting)
            {
                DateTime startDate = dateSearch.GetStartDate();
                // The unbuffered end is shown, so the text gives the last included day rather than
                // the day after.
                DateTime endDate = dateSearch.GetEndDate();
                return dateName + ": " + startDate.ToString(dateFormat) + " to " + endDate.ToString(dateFormat);
            }
            return "";
        }
    }
}
