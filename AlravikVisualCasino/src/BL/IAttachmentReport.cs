/*
 * Declares one read-write flag for whether an item is included in a report.
 */
namespace Alravik.VisualCasino.BL
{
    public interface IAttachmentReport
    {
        bool IncludeInReport            { get; set; }
    }
}
