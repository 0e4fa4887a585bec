/*
 * Contracts for objects that save themselves: an IsNew flag with insert and update SQL, command
 * parameter filling, before and after save hooks, and a status set.
 */
using System.Data.Common;
namespace GalnoBex.Data
{
    public interface ISaver
    {
        bool IsNew { get; set; }
        void SetParameters(DbCommand command);
        string InsertQuery { get; }
        string UpdateQuery { get; }
    }
    public interface ISaverEvents
    {
        void BeforeSave(DbConnection connection, DbTransaction trans);
        void AfterSave(DbConnection connection, DbTransaction trans);
    }    
    public enum SavableStatus
    {
        Active,
        Inactive,
        Deleted,
        Normal,
    }
}
