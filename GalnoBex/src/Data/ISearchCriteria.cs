/*
 * Contracts for searches and tagging. Criteria supply SQL, parameters and row-to-object conversion
 * for the results control, with variants for clearance filtering, select queries, and tags keyed
 * by a Guid or a long ID.
 */
using System.Collections.Generic;
using System.Data.Common;

namespace GalnoBex.Data
{
    public interface ISearchCriteria
    {
        string Title { get; set; }
        bool ForAutoRefresh { get; set; }
        /// <summary>
        /// The results control compares this to its current search. A mismatch that isn't
        /// Guid.Empty makes the worker stop.
        /// </summary>
        System.Guid SearchGuid { get; set; }
        /// <summary>
        /// StartSearch and StartSubSearch set this, and the worker opens and disposes its
        /// connection through it.
        /// </summary>
        IDatabaseConnectionFactory Factory { get; set; }
        string GetSQL();

        /// <summary>
        /// Its text is appended directly to GetSQL's, and the parameters go to the same command.
        /// </summary>
        string GetWhereClause(out Dictionary<string, object> parameters);

        string GetOptionsDisplay();

        ILoader GetObjectFromReader(System.Data.Common.DbDataReader reader);

        /// <summary>
        /// Called only when RemoveDuplicates is on. The first shown item it matches is replaced in
        /// place.
        /// </summary>
        bool IsEqual(object obj1, object obj2);
        
    }
    public interface ISearchCriteriaClearance : ISearchCriteria
    {
        System.Guid ClearanceUserGUID { get; set; }
        List<System.Guid> ClearanceGroupGuids { get; }
    }
    public interface ISelectQuery
    {
        string SelectQuery { get; }
    }
    public interface ITag
    {
        int Count { get; set; }
        string Entity { get; set; }
        string TagString { get; set; }
        System.Guid RowGuid { get; }
        System.Guid LookupRowGuid { get; }
    }
    public interface ITagLong
    {
        int Count { get; set; }
        string Entity { get; set; }
        string TagString { get; set; }
        long RowId { get; }
        long LookupRowId { get; }
    }
    public interface ITagable
    {
        string Entity { get; }
        string DisplayDescription { get; }
        List<ITag> GetTags();
        List<System.DateTime> GetDateTimes();
    }
    public interface ITagableLong
    {
        string Entity { get; }
        string DisplayDescription { get; }
        List<ITagLong> GetTags();
        List<System.DateTime> GetDateTimes();
    }
}
