/*
 * Holds the settings for one HTML-to-PDF conversion and turns them into a wkhtmltopdf command
 * line. The constructor turns page numbers on and the date off, and GetArguments reads the current
 * property values on each call.
 */
namespace Alravik.VisualCasino.BL
{
    class wkhtmltopdfOptions
    {
        public string HtmlLocation { get; set; }
        public string PdfLocation { get; set; }
        public bool IsLandscape { get; set; }
        public bool ShowPageNumber { get; set; }
        public bool ShowDateTime { get; set; }

        public wkhtmltopdfOptions(string htmlLocation, string pdfLocation, bool isLandscape)
        {
            this.HtmlLocation = htmlLocation;
            this.PdfLocation = pdfLocation;
            this.IsLandscape = isLandscape;
            this.ShowPageNumber = true;
            this.ShowDateTime = false;
        }

        /// <summary>
        /// Each option is prepended, so the result reads footer-right, footer-center, orientation,
        /// footer font, then the quoted input and output paths. For example, landscape with page
        /// numbers gives --footer-center, then --orientation Landscape, then the Tahoma font
        /// settings, then the two paths.
        /// </summary>
        public string GetArguments()
        {
	        string retval = " \"" + this.HtmlLocation + "\" \"" + this.PdfLocation + "\"";
	        retval = " --footer-font-name \"Tahoma\" --footer-font-size \"10\" " + retval;

            if (this.IsLandscape == true)
            {
                retval = " --orientation Landscape " + retval;
            }

            if (this.ShowPageNumber == true)
            {
                retval = " --footer-center \"Page [page] of [topage]\" " + retval;
            }
            if (this.ShowDateTime == true)
            {
                retval = " --footer-right \"[date] [time]\" " + retval;
            }

            return retval;
        }
    }
}
