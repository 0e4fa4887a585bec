/*
 * Turns a bool into the display strings "Yes" or "No".
 */
namespace GalnoBex.Utils
{
    public class BooleanHelper
    {
        public static string ToYesNoString(bool value)
        {
            if (value == true)
            {
                return "Yes";
            }
            return "No";
        }
    }//class
}
