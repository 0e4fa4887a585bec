/*
 * Contracts for objects filled from a data reader row, optionally identified by a Guid or long ID
 * field name.
 */
using System.Data.Common;
namespace GalnoBex.Data
{
    public interface ILoader : ISelectQuery
    {
        void SetProperties(DbDataReader reader);
    }
    public interface ILoaderGuid : ILoader
    {
        System.Guid RecordGuid { get; set; }
        string RecordFieldName { get; }
    }
    public interface ILoaderID : ILoader
    {
        long RecordID { get; set; }
        string RecordFieldName { get; }
    }
}
