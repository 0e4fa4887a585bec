/*
 * Lists five force-update choices by position, with None as the default 0.
 */
namespace Alravik.VisualCasino.BL
{
    public enum CidForceUpdate
    {
        None,
        ForceCheckForUpdates,
        ForceDownload,
        ForceUpdate,
        ForceAll
    }
}
