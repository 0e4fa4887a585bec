/*
 * Lists four modified-date filters by position, with None as the default.
 */
namespace Alravik.VisualCasino.BL
{
    public enum ModifiedDateSearchType
    {
        None,
        ModifiedOn,
        ModifiedOnOrAfter,
        ModifiedOnOrBefore
    }
}
