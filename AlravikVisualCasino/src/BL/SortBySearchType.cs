/*
 * Lists three sort orders by position, with Alphabetical as the default 0.
 */
namespace Alravik.VisualCasino.BL
{
    public enum SortBySearchType
    {
        Alphabetical,
        Newest,
        Oldest
    }
}
