/*
 * Fixes download preferences: DownloadAndUpdate 0 (the default), Download 1, Notify 2.
 */
namespace Alravik.VisualCasino.BL
{
    public enum CidDownloadPreference
    {
        DownloadAndUpdate = 0,
        Download = 1,
        Notify = 2
    }
}
