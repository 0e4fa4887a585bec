/*
 * Fixes login states from LoggedIn 0 through Failed 5.
 */
namespace Alravik.VisualCasino.BL.LoginTracking
{
    public enum LoginStatus
    {
        LoggedIn = 0,
        LoggedOut = 1,
        PendingKick = 2,
        Kicked = 3,
        Expired = 4,
        Failed = 5
    }
}
