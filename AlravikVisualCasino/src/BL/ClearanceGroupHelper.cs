using Renronia;
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL
{
    public class ClearanceGroupHelper
    {
        /// <summary>
        /// Set the default clearance group for a new record based on the
        /// user preferences
        /// We should stipulate a reasonable amount of default clearance groups
        /// to avoid performance issues
        /// If preferences contain more, items will not be added and clearance
        /// will not completed covered
        /// </summary>
        ///<param name="defaults">clearance groups to save as defaults</param>
        static public void SetDefaultClearance<T> (IClearanceParent<T> clearance, List<ClearanceGroup> defaults)
            where T : IClearanceGroup, new()
        {
            // An empty defaults list makes the record public to all users, and no clearance groups
            // are added.
            if (defaults.Count == 0)
            {
                clearance.IsPublicClearance = true;
            }
            else
            {
                clearance.IsPublicClearance = false;
                // Each default is copied into a new T holding only its GUID and name. Entries
                // already in ClearanceGroups are kept, and the new ones are appended after them.
                foreach (ClearanceGroup clearanceGroup in defaults)
                {
                    T newClearanceGroup = new T();
                    newClearanceGroup.ClearanceGroupGUID = clearanceGroup.ClearanceGroupGUID;
                    newClearanceGroup.ClearanceGroupName = clearanceGroup.ClearanceGroupName;
                    clearance.ClearanceGroups.Add(newClearanceGroup);
                }
            }

        }

        public string ClearanceSummary<T> (IClearanceParent<T> clearance)
            where T : IClearanceGroup, new()
        {
            if (clearance.IsPublicClearance)
            {
                return "Public (All Users)";
            }
            else
            {
                string summary = "";
                foreach (T clearanceGroup in clearance.ClearanceGroups)
                {
                    summary = Toolkit.AddToken(summary, clearanceGroup.ClearanceGroupName, ", ");
                }
                // This strips the suffix that GetPropertiesSelectFromSystemGroups appends. The
                // spaced form is replaced first so no stray space is left, e.g. "Surveillance
                // (System Group), Audit" becomes "Surveillance, Audit".
                return summary.Replace(" (System Group)", "").Replace("(System Group)", "");
            }
        }
    }
}
