/*
 * Holds the choices for printing an incident (attachments, operator, separate files and email
 * format), with email defaulting to OnlyPdf.
 */
namespace Alravik.VisualCasino.BL.Reporting
{
    public class IncidentPrintOptions
    {
        public bool IncludeAttachments { get; set; }
        public bool IncludeOperator { get; set; }
        public bool SeparateFiles { get; set; }

        public IncidentEmailOptions EmailOptions { get; set; }

        public IncidentPrintOptions()
        {
            EmailOptions = IncidentEmailOptions.OnlyPdf;
        }
    }
}
