/*
 * Produces display text: a DailyLogStatus goes through DailyLogStatusToName, which returns the
 * enum member name, and any other object uses its own ToString.
 */
using GalnoBex.Controls;

namespace Alravik.VisualCasino.BL
{
    public class DailyLogEnums : IToDisplay
    {
        public string ToDisplay(object obj)
        {
            if (obj is DailyLogStatus)
                return DailyLogStatusToName((DailyLogStatus)obj);
            return obj.ToString();
        }
        public static string DailyLogStatusToName(DailyLogStatus status)
        {
            return status.ToString();
        }


    }
}
