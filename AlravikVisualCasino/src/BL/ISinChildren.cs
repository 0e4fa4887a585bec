/*
 * Exposes six child lists, for names, aliases, keywords, groups, destinations and birth dates, as
 * get-only properties, so callers change their contents rather than replace them.
 */
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL
{
    public interface ISinChildren
    {
        List<IName> PrimaryNames              { get; }
        List<IName> Aliases                   { get; }
        List<IValue> Keywords                 { get; }
        List<IValue> Groups                   { get; }
        List<IDestination> Destinations       { get; }
        List<IDateValue> DateOfBirths         { get; }
    }
}
