/*
 * Fixes update states from Error 0 through Applied 4.
 */
namespace Alravik.VisualCasino.BL
{
    public enum CidUpdateStatus
    {
        Error = 0,
        Catalog = 1,
        NotDownloaded = 2,
        Downloaded = 3,
        Applied = 4
    }
}
