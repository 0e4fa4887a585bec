/*
 * Converts three dispatch enums to readable labels and back. The instance ToDisplay serves the
 * IToDisplay interface: it checks the runtime type of the value and hands it to the matching
 * static overload, or uses ToString for anything else. The Parse methods go the other way: they
 * first accept the labels the overloads produce, plus a few other spellings, and otherwise fall
 * back to Enum.Parse. "Cleared Scene" is the label for both DispatchStatus.Completed and
 * DispatchPersonnelStatus.Returned, and each parser maps it back to its own enum.
 */
using GalnoBex.Controls;
using System;

namespace Alravik.VisualCasino.BL
{
    public class DispatchEnums : IToDisplay
    {

        #region IToDisplay Members

        /// <summary>
        /// A null obj matches none of the type tests, so it reaches obj.ToString() and throws
        /// NullReferenceException.
        /// </summary>
        public string ToDisplay(object obj)
        {

            if (obj is DispatchTypeDepricated)
            {
                return ToDisplay((DispatchTypeDepricated)obj);
            }
            else if (obj is DispatchStatus)
            {
                return ToDisplay((DispatchStatus)obj);
            }
            else if (obj is DispatchPersonnelStatus)
            {
                return ToDisplay((DispatchPersonnelStatus)obj);
            }
            else
            {
                // Values of any other type, including other enums, show their plain ToString text.
                return obj.ToString();
            }
        }

        #endregion

        #region Static Overloads

        public static String ToDisplay(DispatchTypeDepricated type)
        {
            // No label table is used, so the member name is shown as is, and ParseType reads it
            // back directly.
            return type.ToString();
        }

        public static String ToDisplay(DispatchStatus status)
        {
            // Only CalledIn and Completed get custom labels; every other status shows its member
            // name, which ParseStatus accepts through Enum.Parse.
            switch (status)
            {
                case DispatchStatus.CalledIn:
                    {
                        return "Called In";
                    }
                case DispatchStatus.Completed:
                    {
                        return "Cleared Scene";
                    }
                default:
                    {
                        return status.ToString();
                    }
            }

        }
        public static String ToDisplay(DispatchPersonnelStatus status)
        {
            switch (status)
            {
                case DispatchPersonnelStatus.None:
                    {
                        // None shows as blank, but ParsePersonnelStatus turns blank back into
                        // Returned, not None.
                        return "";
                    }
                case DispatchPersonnelStatus.DispatchedToScene:
                    {
                        return "Dispatched To Scene";
                    }
                case DispatchPersonnelStatus.Enroute:
                    {
                        return "Enroute";
                    }
                case DispatchPersonnelStatus.ArrivedAtScene:
                    {
                        return "Arrived At Scene";
                    }
                case DispatchPersonnelStatus.Returned:
                    {
                        return "Cleared Scene";
                    }
                default:
                    {
                        return status.ToString();
                    }
            }
        }

        public static DispatchTypeDepricated ParseType(String value)
        {
            // Enum.Parse is case-sensitive here and throws on text that is not a member name or
            // number.
            return (DispatchTypeDepricated)Enum.Parse(typeof(DispatchTypeDepricated), value);
        }

        public static DispatchStatus ParseStatus(String value)
        {
            // Null and empty text both count as a newly called-in dispatch.
            if (string.IsNullOrEmpty(value))
            {
                return DispatchStatus.CalledIn;
            }
            else if (value.Equals("Resolved", StringComparison.InvariantCultureIgnoreCase))
            {
                return DispatchStatus.Completed;
            }
            else if (value.Equals("Called In", StringComparison.InvariantCultureIgnoreCase))
            {
                return DispatchStatus.CalledIn;
            }
            else if (value.Equals("Cleared Scene", StringComparison.InvariantCultureIgnoreCase))
            {
                return DispatchStatus.Completed;
            }
            else
            {
                return (DispatchStatus)Enum.Parse(typeof(DispatchStatus), value);
            }
        }

        public static DispatchPersonnelStatus ParsePersonnelStatus(String value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // Null or empty text is read as Returned.
                return DispatchPersonnelStatus.Returned;
            }
            // The short form "Dispatched" and the displayed labels are mapped here. Any other text must be an exact,
            // case-sensitive member name or number, or Enum.Parse throws.
            if (value == "Dispatched")
            {
                return DispatchPersonnelStatus.DispatchedToScene;
            }
            if (value.Equals("Dispatched To Scene", StringComparison.InvariantCultureIgnoreCase))
            {
                return DispatchPersonnelStatus.DispatchedToScene;
            }
            if (value.Equals("Arrived At Scene", StringComparison.InvariantCultureIgnoreCase))
            {
                return DispatchPersonnelStatus.ArrivedAtScene;
            }
            if (value.Equals("Cleared Scene", StringComparison.InvariantCultureIgnoreCase))
            {
                return DispatchPersonnelStatus.Returned;
            }
            return (DispatchPersonnelStatus)Enum.Parse(typeof(DispatchPersonnelStatus), value);
        }

        #endregion
    }
}
