/*
 * Builds an HTML table of notes with Date / Time, Created By and Comments columns, one row per
 * note, and can wrap the table in a bare html/body document. The header row is written first, then
 * each note adds a row, then the table is closed and optionally wrapped.
 */
namespace Alravik.VisualCasino.BL
{
    using System.Collections.Generic;

    /// <summary>
    /// Represents a Note 
    /// </summary>
    public class Note
    {

        /// <summary>
        /// Generates a pretty html document containing a table of the passed notes
        /// </summary>
        /// <param name="notes"></param>
        /// <param name="includeHtmlBodyTags"></param>
        /// <returns></returns>
        public static string ToHtml(List<object> notes, bool includeHtmlBodyTags)
        {
            var notesHtml = "";
            notesHtml += @"<h2 style='font: 14pt arial;font-weight: bold;border-bottom: 1px solid black;'>Notes</h2>
                <table style='border-collapse: collapse;font:12pt arial; width: 100%;'>                    
                    <tr>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;width: 155px;'>Date / Time</th>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;width: 145px;'>Created By</th>
                        <th style='text-align: left;font-weight: bold;border-bottom: 1px solid #000000;padding:0.3em;'>Comments</th>                        
                    </tr>";

            // The foreach casts each element to INote, so an element of any other type throws
            // InvalidCastException; an empty list still yields the heading and header row.
            foreach (INote note in notes)
            {
                // Each cell is HTML-encoded, so characters such as < or & in a comment show as
                // text instead of becoming markup; the date is formatted before encoding.
                notesHtml += string.Format(@"<tr>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;vertical-align: top;'>{0}</td>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;vertical-align: top;'>{1}</td>
                                <td style='font:10pt arial;text-align: left;border-bottom: 1px solid #c9c9c9;padding:0.3em;vertical-align: top;'>{2}</td>                                
                            </tr>",
                    System.Web.HttpUtility.HtmlEncode(VisualCasinoToolkit.DateTimeFormatter(note.CreationDate)), 
                    System.Web.HttpUtility.HtmlEncode(note.CreatedBy),
                    System.Web.HttpUtility.HtmlEncode(note.Comments));
            }

            // Closes the table opened in the header string; it must follow the loop so that every
            // row sits inside the table.
            notesHtml += "</table>";

            // When false, the result is a fragment that can be embedded in a larger page.
            if (includeHtmlBodyTags)
            {
                notesHtml = string.Format(
                    @"<html>
                    <head>
                    </head>
                    <body>{0}
                    </body>
                </html>", notesHtml);
            }

            return notesHtml;
        }
    }
}
