/*
 * Fixes checklist states as Open 0, Closed 1 and Void 2.
 */
using System;

namespace Alravik.VisualCasino.BL
{
    public enum ChecklistStatus
    {
        Open = 0,
        Closed = 1,
        Void = 2
    }
}
