/*
 * Fixes incident states as Open 0, Closed 1, Void 2.
 */
using System;

namespace Alravik.VisualCasino.BL
{
    public enum IncidentStatus
    {
        Open = 0,
        Closed = 1,
        Void = 2
    }
}
