/*
 * Declares an internal import step that is given a source and a destination connection factory
 * plus a ThreadReporter.
 */
using Renronia.Data;
using GalnoBex.Threading;

namespace Alravik.VisualCasino.BL.ImportExport
{
    internal interface IImport
    {
        void Import(IDbConnectionFactory sourceFactory
            , IDbConnectionFactory destFactory
            , ThreadReporter reporter);
    }
}
