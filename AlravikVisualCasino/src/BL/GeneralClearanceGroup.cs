/*
 * Holds a clearance group's guid and name, plus the guid of its parent, as plain settable
 * properties.
 */
using System;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
    public class GeneralClearanceGroup : IClearanceGroup
    {
        public Guid ParentGuid { get; set; }

        #region IClassWithGuid

        public Guid ClearanceGroupGUID { get; set; }
        public string ClearanceGroupName { get; set; }

        #endregion
    }
}
