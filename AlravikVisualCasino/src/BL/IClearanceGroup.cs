/*
 * Declares a clearance group: its Guid, its name, and the Guid of its parent.
 */
using System;

namespace Alravik.VisualCasino.BL
{
    public interface IClearanceGroup
    {
        Guid ParentGuid                 { get; set; }
        Guid ClearanceGroupGUID         { get; set; }
        string ClearanceGroupName       { get; set; }
    }
}
