/*
 * Shared data-layer contracts: date filter choices and settings, audit values, count queries, and
 * a factory that creates and disposes database connections.
 */
using System;

namespace GalnoBex.Data
{
    public enum DateSelections
    {
        None,
        LastDays,
        LastWeeks,
        LastMonths,
        Between,
        Exact,
    }
    public interface IAuditValue
    {
        string AuditNewValue { get; }
        string AuditOldValue { get; }
        Guid TagGuid { get; }
        string TagValue { get; }
        void ResetInit();
    }
    public interface ICountQuery
    {
        string CountQuery { get; }
    }
    /// <summary>
    /// The results control's worker gets each connection from CreateConnection and returns it
    /// through DisposeConnection in a finally block, even when the query fails.
    /// </summary>
    public interface IDatabaseConnectionFactory
    {
        System.Data.Common.DbConnection CreateConnection();
        void DisposeConnection(System.Data.Common.DbConnection connection);
    }
    
    public interface IDateSearchCriteria
    {
        string DateCaption { get; set; }
        bool DateLimiting { get; set; }
        bool LastWeeks { get; set; }
        bool LastMonths { get; set; }
        bool DateRange { get; set; }
        int WeeksValue { get; set; }
        int MonthsValue { get; set; }
        DateTime DateRangeStart { get; set; }
        DateTime DateRangeEnd { get; set; }
        bool UseTimeRange { get; set; }
    }
}
