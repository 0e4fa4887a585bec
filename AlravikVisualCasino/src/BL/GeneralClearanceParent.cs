/*
 * Implements IClearanceParent with a settable public flag and a summary that is always empty.
 */
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    public class GeneralClearanceParent : IClearanceParent
    {
        public bool IsPublicClearance { get; set; }
        public string ClearanceSummary { get { return ""; } }
    }
}
