/*
 * Contracts for deletable records: a permission check that gives a reason, custom delete SQL with
 * parameters, before and after hooks inside a connection and transaction, and delete queries keyed
 * by a Guid or a numeric ID.
 */
using System.Data.Common;
namespace GalnoBex.Data
{
    public interface IDeleter
    {
        bool CanDelete(out string reason, DbConnection connection, DbTransaction trans);
    }
    public interface IDeleterCustom : IDeleter
    {
        string GetDeleteQuery();
        void SetDeleteParameters(DbCommand command);
    }
    public interface IDeleterEvents
    {
        void BeforeDelete(DbConnection connection, DbTransaction trans);
        void AfterDelete(DbConnection connection, DbTransaction trans);
    }
    public interface IDeleterGuid : IDeleter, ILoaderGuid
    {
        string GetDeleteQuery(string guidParamName);
    }
    public interface IDeleterID : IDeleter, ILoaderID
    {
        string GetDeleteQuery(string guidParamName);
    }
}
