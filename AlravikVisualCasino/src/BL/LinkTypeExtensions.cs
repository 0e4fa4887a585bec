/*
 * Extension methods that map a LinkType value to a user-facing label and to the database table
 * that holds records of that kind.
 */
using Renronia;
using GalnoBex.Data;
using System.Data.Common;

namespace Alravik.VisualCasino.BL
{
    public static class LinkTypeExtensions
    {
        /// <summary>
        /// Only CustomForm, SINAlert and DailyLog get spaced labels; every other value shows its
        /// enum name.
        /// </summary>
        public static string ToDisplay(this LinkType type)
        {
            if (type == LinkType.CustomForm) return "Custom Form";
            if (type == LinkType.SINAlert) return "SIN Alert";
            if (type == LinkType.DailyLog) return "Daily Log";
            return type.ToString();
        }

        /// <summary>
        /// Patron, Suspect and Employee all map to Persons; None and any value not listed return
        /// the text None.
        /// </summary>
        public static string ToTableName(this LinkType type)
        {
            switch (type)
            {
                case LinkType.None: return "None";
                case LinkType.Patron: return "Persons";
                case LinkType.Suspect: return "Persons";
                case LinkType.Employee: return "Persons";
                case LinkType.DailyLog: return "DailyLogs";
                case LinkType.CustomForm: return "Checklists";
                case LinkType.Incident: return "Incidents";
                case LinkType.SINAlert: return "SINAlerts";
                default: return "None";
            }
        }
    }
}
