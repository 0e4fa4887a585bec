/*
 * Lists six modules, numbered 0 to 5 by position.
 */
namespace Alravik.VisualCasino.BL.Modules
{
    public enum Module
    {
        Incident,
        DailyLog,
        SIN,
        CID,
        Dispatch,
        CustomForm
    }
}
