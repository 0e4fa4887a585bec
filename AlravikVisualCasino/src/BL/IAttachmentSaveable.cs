/*
 * Pairs save and load calls for a file and its thumbnail; each call takes the caller's connection
 * and transaction, so the caller owns both.
 */
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
    public interface IAttachmentSaveable
    {
        void SaveFile(DbConnection connection, DbTransaction trans);
        void LoadFile(DbConnection connection, DbTransaction trans, bool useStream);

        void SaveThumbnail(DbConnection connection, DbTransaction trans);
        void LoadThumbnail(DbConnection connection, DbTransaction trans);
    }
}
