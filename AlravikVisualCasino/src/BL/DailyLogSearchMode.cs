/*
 * Lists four daily-log search scopes, numbered 0 to 3 by position.
 */
namespace Alravik.VisualCasino.BL
{
    public enum DailyLogSearchMode
    {
        MyDailyLogs,
        AllDailyLogs,
        MyOpenDailyLogs,
        AllOpenDailyLogs
    }
}
