#region

using System;
using Renronia;
using GalnoBex.Controls;
using ComboBox = System.Windows.Forms.ComboBox;

#endregion

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    ///     Summary description for PersonEnums.
    /// </summary>
    public class PersonEnums : IToDisplay
    {
        /// <summary>
        /// Types are tested in this order. Any other object falls back to ToString, and a null obj
        /// throws.
        /// </summary>
        public string ToDisplay(object obj)
        {
            if (obj is PersonType)
            {
                return PersonTypeToName((PersonType) obj);
            }
            if (obj is PersonGender)
            {
                return PersonGenderToName((PersonGender) obj);
            }
            if (obj is BanStatus)
            {
                return BanStatusToName((BanStatus) obj);
            }
            return obj.ToString();
        }

        /// <summary>
        ///     Converts the given PersonType enumeration value to a name (string), for display purposes
        /// </summary>
        /// <param name="personType">The person type.</param>
        /// <returns></returns>
        public static string PersonTypeToName(PersonType personType)
        {
            // Values without a case here are shown by their enum member name.
            switch (personType)
            {
                case PersonType.Employee:
                    return "Employee";
                case PersonType.Patron:
                    return "Patron";
                case PersonType.Suspect:
                    return "Suspect";
                case PersonType.External:
                    return "External";
                default:
                    return personType.ToString();
            }
        }

        /// <summary>
        ///     Converts the given BanStatus enumeration value to a name (string), for display purposes
        /// </summary>
        /// <param name="banStatus">The ban status.</param>
        /// <returns></returns>
        public static string BanStatusToName(BanStatus banStatus)
        {
            switch (banStatus)
            {
                case BanStatus.NotBanned:
                    return "Not Banned";
                case BanStatus.TempBanned:
                    return "Temp. Banned";
                case BanStatus.PermanentlyBanned:
                    return "Perm. Banned";
                case BanStatus.Unknown:
                    return "Unknown";
                default:
                    return banStatus.ToString();
            }
        }

        /// <summary>
        ///     Inits the person type combo box.
        /// </summary>
        /// <param name="cb">The cb.</param>
        public static void InitPersonTypeComboBox(ComboBox cb)
        {
            cb.Items.Clear();
            // Items follow ascending underlying value and carry the enum value for reading the
            // selection back.
            foreach (PersonType personType in Enum.GetValues(typeof (PersonType)))
            {
                cb.Items.Add(new ComboBoxItem(PersonTypeToName(personType), personType));
            }
        }

        /// <summary>
        ///     Inits the ban status combo box.
        /// </summary>
        /// <param name="cb">The cb.</param>
        public static void InitBanStatusComboBox(ComboBox cb)
        {
            cb.Items.Clear();
            foreach (BanStatus banStatus in Enum.GetValues(typeof (BanStatus)))
            {
                cb.Items.Add(new ComboBoxItem(BanStatusToName(banStatus), banStatus));
            }
        }

        /// <summary>
        ///     Gets the type of the person.
        /// </summary>
        /// <param name="personType">Type of the person.</param>
        /// <returns></returns>
        public static PersonType GetPersonType(string personType)
        {
            // A string that does not parse gives Patron.
            return GetPersonType(personType, PersonType.Patron);
        }

        /// <summary>
        ///     Gets the ban status.
        /// </summary>
        /// <param name="banStatus">The ban status.</param>
        /// <returns></returns>
        public static BanStatus GetBanStatus(string banStatus)
        {
            // A string that does not parse gives NotBanned.
            return GetBanStatus(banStatus, BanStatus.NotBanned);
        }

        /// <summary>
        ///     Gets the type of the person.
        /// </summary>
        /// <param name="personType">Type of the person.</param>
        /// <param name="defaultPersonType"></param>
        /// <returns></returns>
        public static PersonType GetPersonType(string personType, PersonType defaultPersonType)
        {
            try
            {
                if (personType == "Suspect")
                {
                    return PersonType.Suspect;
                }
                // Enum.Parse is case-sensitive here. Null, empty or unknown names throw and are
                // caught, which returns the default. A numeric string such as "2" parses to that
                // value even if no member has it.
                return (PersonType) Enum.Parse(typeof (PersonType), personType);
            }
            catch
            {
                return defaultPersonType;
            }
        }

        /// <summary>
        ///     Gets the ban status.
        /// </summary>
        /// <param name="banStatus">The ban status.</param>
        /// <param name="defaultBanStatus"></param>
        /// <returns></returns>
        public static BanStatus GetBanStatus(string banStatus, BanStatus defaultBanStatus)
        {
            try
            {
                // The same parse rules apply: any failure returns defaultBanStatus, and numeric
                // strings are accepted.
                return (BanStatus) Enum.Parse(typeof (BanStatus), banStatus);
            }
            catch
            {
                return defaultBanStatus;
            }
        }

        /// <summary>
        /// Given a gender name encode as string, returns the corresponding PersonGender enumnerated value
        /// </summary>
        /// <param name="gender"></param>
        /// <returns></returns>
        public static PersonGender GetGender(string gender)
        {
            return GetGender(gender, PersonGender.Unknown);
        }

        /// <summary>
        /// Given a gender name encoded as a string, returns the corresponding PersonGender enumeated valued.
        /// </summary>
        /// <param name="gender"></param>
        /// <param name="defaultGender"></param>
        /// <returns></returns>
        public static PersonGender GetGender(string gender, PersonGender defaultGender)
        {
            try
            {
                // Only spaces are trimmed, and "M" and "F" must be upper case. A lower-case "m"
                // goes to the case-sensitive Enum.Parse and ends at the default. A null gender
                // throws here and also returns the default.
                gender = gender.TrimStart(' ').TrimEnd(' ');
                if (gender.Equals("M"))
                {
                    return PersonGender.Male;
                }
                else if (gender.Equals("F"))
                {
                    return PersonGender.Female;
                }
                else
                {
                    return (PersonGender)Enum.Parse(typeof(PersonGender), gender);
                }
            }
            catch
            {
                return defaultGender;
            }
        }

        /// <summary>
        /// Converts a PersonGender enumerated value to a name encoded as a string, including spaces and with proper capitalization
        /// Suitable for display purposes
        /// </summary>
        /// <param name="personGender"></param>
        /// <returns></returns>
        public static string PersonGenderToName(PersonGender personGender)
        {
            // None is shown as "N/A". Unknown and any other values use their member name.
            switch (personGender)
            {
                case PersonGender.Female :
                    return "Female";
                case PersonGender.Male:
                    return "Male";
                case PersonGender.None :
                    return "N/A";
                default:
                    return personGender.ToString();            }
        }


        /// <summary>
        ///     Inits the person gender combo box.
        /// </summary>
        /// <param name="cb">The cb.</param>
        public static void InitPersonGenderComboBox(ComboBox cb)
        {
            cb.Items.Clear();
            // Items follow ascending underlying value, the same as the other combo boxes.
            foreach (PersonGender personGender in Enum.GetValues(typeof(PersonGender)))
            {
                cb.Items.Add(new ComboBoxItem(PersonGenderToName(personGender), personGender));
            }
        }
    }
}
