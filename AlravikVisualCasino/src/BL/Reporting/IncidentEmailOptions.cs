/*
 * Fixes email choices: OnlyPdf 0, AllAttachments 1, OnlyCheckedAttachments 2.
 */
namespace Alravik.VisualCasino.BL.Reporting
{
    public enum IncidentEmailOptions
    {
        OnlyPdf             = 0,
        AllAttachments      = 1,
        OnlyCheckedAttachments = 2
    }
}
