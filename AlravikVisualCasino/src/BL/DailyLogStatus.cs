/*
 * Fixes daily-log states as Open 0, Void 1, Closed 2; unlike the checklist and incident status
 * enums, Void comes before Closed.
 */
using System;

namespace Alravik.VisualCasino.BL
{
    public enum DailyLogStatus
    {
        Open = 0,
        Void = 1,
        Closed = 2
    }
}
