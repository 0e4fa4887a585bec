/*
 * Contracts for change tracking: a modified flag for whole objects, and per-field tracking that
 * adds its own command parameter.
 */
using System.Data.Common;

namespace GalnoBex.Data
{
    public interface ITrackChange
    {
        bool IsModified { get;}
    }
    public interface ITrack
    {
        bool IsChanged { get; }
        bool IsPrimary { get; set; }
        string FieldName { get; set; }

        void AddParameter(DbCommand command);
    }
}
