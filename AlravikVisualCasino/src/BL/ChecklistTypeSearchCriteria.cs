/*
 * Builds the WHERE and ORDER BY text that ChecklistType.FetchChecklistTypeList appends to its
 * query, from an active-only flag and a module.
 */
using Renronia;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    class ChecklistTypeSearchCriteria
    {
        public bool ActiveOnly;

        public ChecklistModule ChecklistModule;

        public string WhereClauseSQL
        {
            get
            {
                string retval = "";

                if (ActiveOnly)
                {
                    retval = Toolkit.AddToken(retval, "ChecklistTypes.IsActive <> 0", " AND ");
                }

                // CustomForm also matches rows whose module is NULL, since ChecklistType reads a
                // NULL module as CustomForm; any other module must match exactly.
                if (ChecklistModule == ChecklistModule.CustomForm)
                    retval = Toolkit.AddToken(retval, "(ChecklistTypes.ChecklistModule IS NULL OR ChecklistTypes.ChecklistModule = " + SQLUtils.ToQuotedString(this.ChecklistModule.ToString()) + ")", " AND ");
                else
                    retval = Toolkit.AddToken(retval, "ChecklistTypes.ChecklistModule = " + SQLUtils.ToQuotedString(this.ChecklistModule.ToString()), " AND ");

                if (!string.IsNullOrEmpty(retval))
                    retval = "WHERE " + retval;

                // The name ordering is appended in every case, after any WHERE clause.
                retval += " ORDER BY ChecklistTypes.ChecklistTypeName";

                return retval;
            }
        }
    }
}
