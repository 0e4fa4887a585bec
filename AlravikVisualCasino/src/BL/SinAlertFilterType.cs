/*
 * Lists six alert filters numbered 0 to 5 by position, so Last30Days is the default.
 */
using Alravik.VisualCasino.BL.Notifications;

namespace Alravik.VisualCasino.BL
{
    public enum SinAlertFilterType
    {
        Last30Days,
        Last90Days,
        YearToDate,
        All,
        Drafts,
        Sent
    }
}
