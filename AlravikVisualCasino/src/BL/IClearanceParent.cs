/*
 * The base interface holds a public flag and a read-only summary; the generic one adds a list of
 * T, which must implement IClearanceGroup and have a parameterless constructor.
 */
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL
{
    public interface IClearanceParent<T> : IClearanceParent
        where T : IClearanceGroup, new()
    {
        List<T> ClearanceGroups         { get; }
    }

    public interface IClearanceParent
    {
        bool IsPublicClearance          { get; set; }

        string ClearanceSummary         { get; }
    }
}
