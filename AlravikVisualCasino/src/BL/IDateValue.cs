/*
 * Wraps one read-write DateTime value behind an interface.
 */
using System;

namespace Alravik.VisualCasino.BL
{
    public interface IDateValue
    {
        DateTime Value { get; set; }
    }
}
