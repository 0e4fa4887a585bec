/*
 * Turns SinAlertType values into display text, lists every value's name and decides which alert
 * types are read-only. Display text is the enum member name, used both by the static helpers and
 * by the IToDisplay instance method.
 */
using System;
using System.Collections.Generic;
using GalnoBex.Controls;

namespace Alravik.VisualCasino.BL
{
    public class SinAlertEnum : IToDisplay
    {
        public static List<string> GetSinTypeStrings()
        {
            List<string> ret = new List<string>();
            foreach (var val in Enum.GetValues(typeof(SinAlertType)))
            {
                // Values come in the order Enum.GetValues returns them, which is sorted by
                // underlying value rather than by declaration.
                ret.Add(val.ToString());
            }

            return ret;
        }

        public static String ToDisplay(SinAlertType sinAlertType)
        {
            return sinAlertType.ToString();
        }

        public String ToDisplay(Object obj)
        {
            if (obj is SinAlertType)
            {
                return ToDisplay((SinAlertType)obj);
            }
            else
            {
                // Anything that is not a SinAlertType is shown with its own ToString.
                return obj.ToString();
            }
        }


        public static Boolean IsReadOnlyType(SinAlertType sinAlertType)
        {
            switch (sinAlertType)
            {
                case SinAlertType.Archive:
                case SinAlertType.New:
                case SinAlertType.Read:
                    // Only Archive, New and Read are editable.
                    return false;   

                case SinAlertType.Sending:
                case SinAlertType.Sent:

                case SinAlertType.Draft:

                // Sending, Sent, Draft and any type not listed here fall through to read-only.
                default:
                    return true;
            }

        }

    }
}
