/*
 * Lists four birth-date search modes by position, with None as the default.
 */
using System;

namespace Alravik.VisualCasino.BL
{
    public enum DateOfBirthSearchType
    {
        None,
        Specific,
        Range,
        Open
    }
}
