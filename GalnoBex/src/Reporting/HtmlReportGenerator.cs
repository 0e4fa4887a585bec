/*
 * Renders reports to a TextWriter as HTML documents by filling a fixed template: BaseHtml is split
 * at each @ placeholder in turn, the text before it is written, and then the title, header image,
 * list content, totals or footer is written in its place. Row content is streamed through the
 * IHtmlList extension methods WriteHtml and WriteTotals. These build tables with inline styles
 * taken from the shared static style properties, flush the writer as they go, and report progress
 * and check for cancellation through a ThreadReporter. The static style fields and the
 * repeatHeaders switch are shared by every call, so changing them affects all later reports.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using GalnoBex.Drawing;
using GalnoBex.HtmlList.Interfaces;
using GalnoBex.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GalnoBex.Threading;
using System.Web;

namespace GalnoBex.Reporting {
	public static class HtmlReportGenerator {

		/// <summary>
		/// Inline CSS fragments spliced straight into the body and title cells of BaseHtml. Each
		/// must end in a semicolon, because the next declaration is appended to it directly.
		/// </summary>
		public static string FontSizeStyle = "font-size: 18px;";
		public static string FontSizeHeaderStyle = "font-size:22px;";
		public static string FontSizeSubHeaderStyle = "font-size:20px;";
		public static bool IncludeHeaderImage = true;
		/// <summary>
		/// Rebuilt on every get from the current static style fields, so a change to FontSizeStyle
		/// or IncludeHeaderImage takes effect in the next report. Each placeholder appears exactly
		/// once, which GetHtml relies on when it takes bits[1] after splitting.
		/// </summary>
		public static string BaseHtml {
			get {
				string headerImageTD = "";
				if (IncludeHeaderImage) {
					// The image cell spans the three title rows with rowspan 3, so it sits at the
					// right of all of them.
					headerImageTD = @"
					<th rowspan='3' style='text-align: right;vertical-align:top;'>
                        @HEADERIMAGE0												
					</th>
";
				}
				string html = @"
<!DOCTYPE HTML PUBLIC '-//W3C//DTD HTML 4.01//EN' 'http://www.w3.org/TR/html4/strict.dtd'>
<html>
	<head>
        <meta charset='UTF-16'>
		<!--Can't use CSS... IE print preview ignores a lot of it?
		<style media='all and (orientation: landscape)' >
            td div, th div{
    page-break-inside: avoid important!;
}
		</style>
		-->
	</head>
	<body style='font-family: Tahoma;" + FontSizeStyle + @"margin: 0; padding: 0;'>
		<div class='HeaderDiv'>					
			<table style='width: 100%;border-collapse: collapse;'>
				<tr>
					<th style='" + FontSizeHeaderStyle + @"font-weight: bold;text-align: left;vertical-align:top;' >@TITLE0</th>
" + headerImageTD + @"
				</tr>
				<tr>
					<th style='" + FontSizeSubHeaderStyle + @"font-weight: bold;text-align: left;vertical-align:top;'>@TITLE1</th>
				</tr>
				<tr>
					<th style='" + FontSizeSubHeaderStyle + @"font-weight: bold;text-align: left;vertical-align:top;'>@TITLE2</th>
				</tr>
			</table>
		</div>
		<div style='height: 20px;'></div>
		<div class='ContentDiv'>								
            @CONTENT0
		</div>
        <div class='TotalsDiv'>								
            @TOTALS0
		</div>
		<div class='FooterDiv'>	            
            @FOOTER0				
		</div>
	</body>
</html>

";

				return html;
			}
		}


		/// <summary>
		/// A 20px spacer div, the same one used between the header and content in BaseHtml. GetHtml
		/// puts it before a non-empty footer.
		/// </summary>
		public static string SectionSplitter {
			get {
				return @"<div style='height: 20px;'></div>";

			}
		}

		/// <summary>
		/// Returned by GetAlignStyle. Each one also forces top vertical alignment, so cells of
		/// different heights line up at the top.
		/// </summary>
		private const string centerAlignStyle = "text-align: center; vertical-align:top;";
		private const string leftAlignStyle = "text-align: left; vertical-align:top;";
		private const string rightAlignStyle = "text-align: right; vertical-align:top;";

		public static string TableStyle { get { return "width: 100%;border-collapse: collapse;"; } }
		public static string HeaderRowStyle { get { return "background-color: DarkGray;color:White;font-weight: bold;/*border-style: solid;border-width: 1px;border-color: black;*/"; } }
		/// <summary>
		/// RowStyle and AltRowStyle differ only in background colour. They are alternated per data
		/// row by WriteHtml and WriteTotals.
		/// </summary>
		public static string RowStyle { get { return "page-break-inside:avoid;background-color: #EEEEEE;/*border-style: solid;border-width: 1px;border-color: black;*/padding-left: 2px;padding-right: 2px;"; } }

		public static string AltRowStyle { get { return "page-break-inside:avoid;background-color: White;/*border-style: solid;border-width: 1px;border-color: black;*/padding-left: 2px;padding-right: 2px;"; } }
		public static string CellStyle { get { return "page-break-inside:avoid;vertical-align:top;padding-left: 5px;padding-right: 5px;"; } }



		/// <summary>
		/// If true, the HTML generated will try to repeat the html headers for the list, 
		/// if the list runs over a page print. This a Microsoft Internet Explorer thing, 
		/// Chrome is apparently immune to the need to do this so this option does nothing.
		/// </summary>
		public static bool RepeatHeaders {
			// Reads the private static field, which WriteHtml and WriteTotals check directly to
			// choose between a thead section and a plain first row.
			get { return repeatHeaders; }
			set { repeatHeaders = value; }
		}
		private static bool repeatHeaders = false;

		/// <summary>
		/// A fixed five-column sample table with one header row and two data rows. It uses none of
		/// the shared style properties.
		/// </summary>
		public static string TestContent {
			get {
				string content = @"
            <div style='font-size: 16px;font-weight: bold;'>Testing Row Set</div>
			<table style='width: 100%;border-collapse: collapse;'>
				<tr style='font-weight: bold;border-style: solid;border-width: 1px;border-color: black;border-bottom-width:4px;'>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 1</td>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 2</td>
					<td style='padding-left: 5px;padding-right: 5px;text-align: right;'>Column 3</td>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 4</td>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 5</td>
				</tr>
				<tr style='background-color: LightGray;border-style: solid;border-width: 1px;border-color: black;padding-left: 2px;padding-right: 2px;'>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 1</td>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 2</td>
					<td style='padding-left: 5px;padding-right: 5px;text-align: right;'>Column 3</td>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 4</td>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 5</td>
				</tr>
				<tr style='background-color: LightSlateGray;border-style: solid;border-width: 1px;border-color: black;padding-left: 2px;padding-right: 2px;'>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 1</td>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 2</td>
					<td style='padding-left: 5px;padding-right: 5px;text-align: right;'>Column 3</td>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 4</td>
					<td style='padding-left: 5px;padding-right: 5px;'>Column 5</td>
				</tr>
			</table>
";

				return content;
			}
		}

		
		/// <summary>
		/// Generates an html document.
		/// </summary>
		/// <param name="writer">Html to be written to some text writer.</param>
		/// <param name="title0">The title for the html document.</param>
		/// <param name="title1">The subtitle for the html document.</param>
		/// <param name="title2">A third line of title information.</param>
		/// <param name="imageBytes">In bytes for image</param>
		/// <param name="imageFormat">The images format</param>
		/// <param name="htmlReport">The entries to go in the main body of the html document.</param>
		/// <param name="footer">text to go at the end of the report.</param>
		public static void GetHtml(TextWriter writer, string title0, string title1, string title2, byte[] imageBytes, ImageFormat imageFormat, IHtmlList htmlReport, string footer, ThreadReporter threadReporter) {
			
			// The template is consumed left to right: after each split, bits[0] is written, then
			// the value, and html keeps only bits[1]. The placeholders must therefore be taken in
			// the order they appear in BaseHtml. Titles are written as given, with no encoding.
			string html = BaseHtml;

			string[] bits;


			bits = html.Split(new string[] { "@TITLE0" }, StringSplitOptions.None);
			writer.Write(bits[0]);
			writer.Write(title0);

			html = bits[1];

			// The placeholder exists only when IncludeHeaderImage was true when BaseHtml was read.
			// Null or empty imageBytes still leave an empty cell, because GetImageHtml returns "".
			if (html.Contains("@HEADERIMAGE0")) {
				bits = html.Split(new string[] { "@HEADERIMAGE0" }, StringSplitOptions.None);
				writer.Write(bits[0]);

				var themHeaderImage = GetImageHtml(imageBytes, "max-height: 120px;", "Header Image", imageFormat);
				writer.Write(themHeaderImage);
				html = bits[1];
			}

			bits = html.Split(new string[] { "@TITLE1" }, StringSplitOptions.None);
			writer.Write(bits[0]);
			writer.Write(title1);
			html = bits[1];

			bits = html.Split(new string[] { "@TITLE2" }, StringSplitOptions.None);
			writer.Write(bits[0]);
			writer.Write(title2);
			html = bits[1];

			bits = html.Split(new string[] { "@CONTENT0" }, StringSplitOptions.None);
			writer.Write(bits[0]);
				// Flushed so that the template text before the content reaches the underlying
				// stream before WriteHtml starts streaming rows.
				writer.Flush();
				WriteHtml(htmlReport, writer, threadReporter);
			html = bits[1];

			bits = html.Split(new string[] { "@TOTALS0" }, StringSplitOptions.None);
			writer.Write(bits[0]);
				writer.Flush();
				// WriteTotals writes nothing unless the list implements IHtmlListTotals and has at
				// least one total. In that case the TotalsDiv stays empty.
				WriteTotals(htmlReport, writer, threadReporter);
			html = bits[1];

			string footerString = "";
			// A null or empty footer writes nothing. Otherwise the spacer div comes first, e.g.
			// "Signed" becomes the spacer followed by "Signed". The footer text is written
			// unencoded.
			if (string.IsNullOrEmpty(footer)) {
				footerString = "";
			}else {
				footerString = SectionSplitter + footer;
			}


			bits = html.Split(new string[] { "@FOOTER0" }, StringSplitOptions.None);
			writer.Write(bits[0]);
				writer.Write(footerString);
			writer.Write(bits[1]);

		}
		/// <summary>
		/// Writes one complete HTML document per report to the same writer, one after another. For
		/// report i it takes titles0[i], titles1[i], titles2[i] and footers[i], so each of those
		/// lists needs at least htmlReports.Count entries. The image is shared by all of them.
		/// </summary>
		public static void GetHtml(TextWriter writer, List<string> titles0, List<string> titles1, List<string> titles2, byte[] imageBytes, ImageFormat imageFormat, List<IHtmlList> htmlReports, List<string> footers, ThreadReporter threadReporter) {
			string fullHtml = "";
			for (int i = 0; i < htmlReports.Count; i++) {
				var htmlReport = htmlReports[i];
				string title0 = titles0[i];
				string title1 = titles1[i];
				string title2 = titles2[i];
				string footer = footers[i];

				if (!string.IsNullOrEmpty(fullHtml)) {
					fullHtml += "</br></br>";
				}

				HtmlReportGenerator.GetHtml(writer, title0, title1, title2, imageBytes, imageFormat, htmlReport, footer, threadReporter);


			}
		}
		public static void GetHtml(TextWriter writer, string title0, string title1, string title2, byte[] imageBytes, ImageFormat imageFormat, IHtml htmlReport, string footer, ThreadReporter threadReporter) {

			string html = BaseHtml;

			string[] bits;


			bits = html.Split(new string[] { "@TITLE0" }, StringSplitOptions.None);
			writer.Write(bits[0]);
			writer.Write(title0);

			html = bits[1];

			if (html.Contains("@HEADERIMAGE0")) {
				bits = html.Split(new string[] { "@HEADERIMAGE0" }, StringSplitOptions.None);
				writer.Write(bits[0]);

				var headerImage = GetImageHtml(imageBytes, "max-height: 120px;", "Header Image", imageFormat);
				writer.Write(headerImage);
				html = bits[1];
			}


			bits = html.Split(new string[] { "@TITLE1" }, StringSplitOptions.None);
			writer.Write(bits[0]);
			writer.Write(title1);
			html = bits[1];

			bits = html.Split(new string[] { "@TITLE2" }, StringSplitOptions.None);
			writer.Write(bits[0]);
			writer.Write(title2);
			html = bits[1];

			bits = html.Split(new string[] { "@CONTENT0" }, StringSplitOptions.None);
			writer.Write(bits[0]);
				writer.Flush();
				WriteHtml(htmlReport, writer, threadReporter);
			html = bits[1];

			bits = html.Split(new string[] { "@TOTALS0" }, StringSplitOptions.None);
			writer.Write(bits[0]);
				writer.Flush();
			html = bits[1];

			string footerString = "";
			if (string.IsNullOrEmpty(footer)) {
				footerString = "";
			}else {
				footerString = SectionSplitter + footer;
			}


			bits = html.Split(new string[] { "@FOOTER0" }, StringSplitOptions.None);
			writer.Write(bits[0]);
			writer.Write(footerString);
			writer.Write(bits[1]);

		}
        /// <summary>
        /// Works on a clone so that resizing and saving never change the caller's image. The clone
        /// is passed by ref, so the finally disposes whichever image the variable holds after
        /// ImageHelper.ResizeImage returns. The bytes are encoded in the requested format before
        /// being embedded.
        /// </summary>
        public static string GetImageHtml(Image image, string style, string altText, ImageFormat imageFormat) {
            Image theCopy = (Image)image.Clone();
            try {
                ImageHelper.ResizeImage(400, 400, ref theCopy);
                byte[] bytes = null;
                using (MemoryStream ms = new MemoryStream()) {
                    theCopy.Save(ms, imageFormat);
                    bytes = ms.ToArray();
                }
                return GetImageHtml(bytes, style, altText, imageFormat);
            } finally {
                theCopy.Dispose();
            }
        }
        /// <summary>
        /// Same as the Image overload of GetImageHtml but without the 400 by 400 resize, so the
        /// image is embedded at its own size.
        /// </summary>
        public static string GetFullImageHtml(Image image, string style, string altText, ImageFormat imageFormat) {
            Image theCopy = (Image)image.Clone();
            try {
                byte[] bytes = null;
                using (MemoryStream ms = new MemoryStream()) {
                    theCopy.Save(ms, imageFormat);
                    bytes = ms.ToArray();
                }
                return GetImageHtml(bytes, style, altText, imageFormat);
            } finally {
                theCopy.Dispose();
            }
        }

        /// <summary>
        /// Returns "" for null or empty bytes, so callers can write the result unconditionally.
        /// Otherwise it builds an img tag whose src is a base64 data URI.
        /// </summary>
        public static string GetImageHtml(byte[] imageBytes, string style, string altText, ImageFormat imageFormat) {
			if (imageBytes == null) {
				return "";
			}else if (imageBytes.Length == 0) {
				return "";
			}

			// PNG is the fallback MIME type for any format other than Jpeg, Bmp or Gif.
			string marker = "data:image/png;";


			if (imageFormat == ImageFormat.Jpeg) {
				marker = "data:image/jpeg;";
			} else if (imageFormat == ImageFormat.Bmp) {
				marker = "data:image/bmp;";
			} else if (imageFormat == ImageFormat.Gif) {
				marker = "data:image/gif;";
			}

            // The style and alt text are placed inside single-quoted attributes as given. The
            // @BASE64 token is then swapped for the encoded bytes.
            string imgTagBase = "<img src='" + marker + "base64,@BASE64' style='" + style + "' alt='" + altText + "' />";

			string base64 = Convert.ToBase64String(imageBytes);

            return imgTagBase.Replace("@BASE64", base64);
        }
		public static string GetTestHtml() {
			return "";
		}
		/// <summary>
		/// Any alignment other than Left, Center or Right gives "", so the cell keeps the browser's
		/// default alignment.
		/// </summary>
		public static string GetAlignStyle(HorizontalAlignment alignment) {
			switch (alignment) {
				case HorizontalAlignment.Center:
					return centerAlignStyle;
				case HorizontalAlignment.Left:
					return leftAlignStyle;
				case HorizontalAlignment.Right:
					return rightAlignStyle;
				default:
					return "";
			}
		}

		/// <summary>
		/// Returns the last column in list order that is not a full-row column, or null if all are
		/// full-row or the list is empty. WriteHtml compares against it to give that header cell
		/// the right border.
		/// </summary>
		public static HtmlColumn GetLastColumn(List<HtmlColumn> columns) {
			HtmlColumn lastColumn = null;
			foreach (var item in columns) {
				if (!item.GetIsFullRow()) {
					lastColumn = item;
				}
			}
			return lastColumn;
		}

		/// <summary>
		/// Only a strictly greater width replaces the current pick, so ties keep the earliest
		/// column. Widths of 0 or less never qualify, so the result is null if no normal column has
		/// a positive width. For example, widths 100, 200, 200 pick the second column.
		/// </summary>
		public static HtmlColumn GetLargestColumn(List<HtmlColumn> columns) {
			HtmlColumn largestColumn = null;

			int wideWidth = 0;
			foreach (var item in columns) {
				//Full row columns don't count for these calculations?
				if (item.GetIsFullRow()) {
					continue;
				}
				if (item.Width > wideWidth) {
					wideWidth = item.Width;
					largestColumn = item;
				}
			}
			return largestColumn;
		}

		/// <summary>
		/// Splits the columns into normal and full-row lists, keeping their original order in both.
		/// WriteHtml writes the normal ones as cells and the full-row ones as extra spanning rows
		/// beneath each data row.
		/// </summary>
		public static List<HtmlColumn> GetNormalColumns(List<HtmlColumn> columns, out List<HtmlColumn> fullRowColumns) {

			List<HtmlColumn> normalColumns = new List<HtmlColumn>();
			fullRowColumns = new List<HtmlColumn>();
			foreach (var column in columns) {
				if (!column.GetIsFullRow()) {
					normalColumns.Add(column);
				} else {
					fullRowColumns.Add(column);
				}
			}

			return normalColumns;
		}

		/// <summary>
		/// Null or empty text becomes "". The text is HTML-encoded first and only then are line
		/// breaks turned into break tags, so the inserted tags are not themselves encoded. "\r\n"
		/// is replaced before the single characters, so a CRLF gives one break rather than two.
		/// </summary>
		public static string SpecialHtmlEncode(string displayText) {
            
            string result = displayText;
			if (string.IsNullOrEmpty(result)) {
				result = "";
			}
            result = System.Web.HttpUtility.HtmlEncode(result);
			result = result.Replace("\r\n", "</br>");
			result = result.Replace("\n", "</br>");
			result = result.Replace("\r", "</br>");	
            return result;
        }
        /// <summary>
        /// displayText must not be null because Trim is called on it. Text that is empty or
        /// whitespace only returns "", which drops the title as well. Otherwise the encoded title
        /// is prefixed in bold with a colon, e.g. ("Note", "a&lt;b") gives
        /// "&lt;b&gt;Note:&lt;/b&gt; a&amp;lt;b".
        /// </summary>
        public static string SpecialHtmlEncode(string title, string displayText) {

			if (string.IsNullOrEmpty(displayText.Trim())) {
				return "";
			}
			string innerHtml = SpecialHtmlEncode(displayText);

			string titleString = "";
			if (!string.IsNullOrEmpty(title)) {
				titleString = "<b>" + SpecialHtmlEncode(title) + ":</b> ";
			}

			//finnaly ads the titles and the displaytext together.
			return titleString + innerHtml;
        }
        
        /// <summary>
        /// Like the two-argument SpecialHtmlEncode, but only the title is encoded. displayText is
        /// inserted as raw HTML. It is used for lists that flag a value as raw through
        /// IHtmlListWithRawHtmlDisplay.
        /// </summary>
        public static string RawDisplay(string title, string displayText) {
            if (string.IsNullOrEmpty(displayText.Trim())) {
                return "";
            }
			string theDisplay = displayText;
            string titleString = "";
            if (!string.IsNullOrEmpty(title)) {
                titleString = "<b>" + SpecialHtmlEncode(title) + ":</b> ";
            }

			return titleString + theDisplay;
        }

		/// <summary>
		/// A simple html list writer.
		/// </summary>
		public static void WriteHtml(this IHtmlList HtmlList, TextWriter writer, ThreadReporter threadReporter) {
			// Borders are drawn by default.
			WriteHtml(HtmlList, writer, true, threadReporter);
		}

		/// <summary>
		/// A simple html list writer
		/// </summary>
		public static void WriteHtml(this IHtmlList HtmlList, TextWriter writer, bool drawBorders, ThreadReporter threadReporter) {

			// The output is written in order: the header row, the styles for full-row columns,
			// then each data row followed by its full-row sections. Each column's CellStyle is set
			// during the header pass and reused for every data cell, so that pass must come first.
			string style = HtmlReportGenerator.TableStyle;

			string headerRowStyle = HtmlReportGenerator.HeaderRowStyle;
			string rowStyle = HtmlReportGenerator.RowStyle;
			string altRowStyle = HtmlReportGenerator.AltRowStyle;
			string cellStyle = HtmlReportGenerator.CellStyle;

			ThreadReporter.DoReport(threadReporter, 0, 10, "Initializing Columns");
			if (ThreadReporter.GetIsCancelled(threadReporter)) { return; }
			string html = "";
			// With repeatHeaders the header row goes inside a thead shown as a table-header-group,
			// and the tbody opens after it. Otherwise the header row is simply the first row of
			// the tbody.
			if (repeatHeaders) {
				html = "<table style='" + style + "'><colgroup></colgroup><thead style='display: table-header-group;'><tr style='" + headerRowStyle + "'>";
			} else {
				html = "<table style='" + style + "'><tbody><tr style='" + headerRowStyle + "'>";
			}
			writer.Write(html);
			var columns = HtmlList.GetColumns();
			var normalColumns = GetNormalColumns(columns, out List<HtmlColumn> fullRowColumns);

			var lastColumn = GetLastColumn(columns);

			var largestColumn = GetLargestColumn(columns);

			bool isFirstColumn = true;
			// When full-row sections follow each row, the header cells get no bottom border. The
			// bottom line then comes from the last full-row column.
			bool isLastColumn = fullRowColumns.Count <= 0; //if there are multiple rows don't do a line.

			foreach (var column in normalColumns) {

				var align = GetAlignStyle(column.Alignment);

				string borderStyle = "";
				if (drawBorders) {

					borderStyle = "border-top-style: solid;border-top-width: 1px;border-color: black;";
					if (isLastColumn) {
						borderStyle += "border-bottom-style:solid;border-bottom-width:1px;";
					} else {
						borderStyle += "border-bottom-style:none;";
					}
				}
				if (isFirstColumn) {
					//border left
					if (drawBorders) {
						borderStyle += "border-left-style: solid;border-left-width: 1px;";
					}
					isFirstColumn = false;
				}
				// Only the last normal column in list order gets the right border. The first one
				// processed gets the left border.
				if (column == lastColumn) {
					//border right
					if (drawBorders) {
						borderStyle += "border-right-style: solid;border-right-width: 1px;";
					}
				}
				string width = "";
				// A width of 0 or less hides the column. Its header and data cells are not written
				// at all, and its CellStyle still records display:none.
				if (column.Width <= 0) {
					width = "display: none;";
				} else {
					width = "width: " + column.Width.ToString() + "px;";
				}
				

				column.CellStyle = cellStyle + borderStyle + width + align;

				if (column.Width > 0) {
					html = "<th style='" + column.CellStyle + "'>" + SpecialHtmlEncode(column.ColumnDisplay) + "</th>";
					writer.Write(html);
				}

			}
			//no border left or right


			isLastColumn = false;
			// Full-row columns get left and right borders, and only the last one in the list gets
			// a bottom border. Their styles are stored now and used when each data row is written.
			foreach (var column in fullRowColumns) {

				isLastColumn = column == fullRowColumns[fullRowColumns.Count - 1];

				var align = GetAlignStyle(column.Alignment);

				string borderStyle = "";
				if (drawBorders) {
					if (isLastColumn) {
						borderStyle = "border-bottom-style:solid;border-bottom-width:1px;border-color: black;";
					}
					borderStyle += "border-left-style: solid;border-left-width: 1px;";
					borderStyle += "border-right-style: solid;border-right-width: 1px;";
				}
				//Not using width for full row columns.
				string width = "";
				
				column.CellStyle = cellStyle + borderStyle + width + align;
			}	

			if (repeatHeaders) {
				html = "</tr></thead><tbody>";
			} else {
				html = "</tr>";
			}
			writer.Write(html);
				writer.Flush();

			int colCount = columns.Count;

			int rowCount = HtmlList.GetRowCount();

			ThreadReporter.DoReport(threadReporter, 0, rowCount, "Initializing Rows");
			if (ThreadReporter.GetIsCancelled(threadReporter)) { return; }
			for (int dataRowIndexer = 0; dataRowIndexer < rowCount; dataRowIndexer++) {

				
				object dataRow = HtmlList.GetRowObject(dataRowIndexer);

				// Even rows, starting at row 0, use AltRowStyle and odd rows use RowStyle. So the
				// first data row is white and the second is grey.
				string rowStyleToUse = rowStyle;
				if (dataRowIndexer % 2 == 0) {
					rowStyleToUse = altRowStyle;
				}

				html = "<tr style='" + rowStyleToUse + "'>";
				writer.Write(html);
				// dataColumnIndexer counts through normalColumns and then continues through
				// fullRowColumns. So the index passed to GetDisplay is the column's position in
				// that combined order, hidden columns included.
				int dataColumnIndexer = 0;
				int hiddenCount = 0;
				foreach (var dataColumn in normalColumns) {

					if (dataColumn.Width > 0) {
						html = "<td style='" + dataColumn.CellStyle + "'>";


						html += SpecialHtmlEncode(HtmlList.GetDisplay(dataRow, dataColumnIndexer));

						html += "</td>";
						writer.Write(html);
					} else {
						// Hidden columns are counted so that the full-row cells can span only the
						// visible ones. For example, 5 normal columns with 1 hidden give colspan
						// 4.
						hiddenCount += 1;
					}

					dataColumnIndexer += 1; //<-need to increment regardless

				}

	
				// Full-row columns are grouped by InnerRowNumber, and a new table row is opened
				// each time the number differs from the tracked one, which starts at 0. Each
				// group's spans are held in rowReport. They are written only if at least one value
				// in the group was non-empty, so an all-empty group leaves a blank spanning cell.
				int innerRowIndex = 0;
				bool newLine = false;
				int itemsInRow = 0;
				string rowReport = "";
				bool gotData = false;
				foreach (var dataColumn in fullRowColumns) {
					if (innerRowIndex != dataColumn.InnerRowNumber) {

						if (gotData) {
							html = rowReport;
							writer.Write(html);
						}
						if (newLine) {
							html = "</td>";
							writer.Write(html);
						}
						// This closes the data row, or the previous full-row section, and opens a
						// new row with one cell spanning every visible column. itemsInRow sets how
						// wide each span in the new group will be.
						html = "</tr><tr style='width:100%;" + rowStyleToUse +  "'>";
						html += "<td colspan='" + (normalColumns.Count - hiddenCount).ToString() + "' style='width:100%;" + dataColumn.CellStyle + "'>";
						writer.Write(html);
						gotData = false;
						newLine = true;
						rowReport = "";
						itemsInRow = dataColumn.GetItemsInRow(fullRowColumns);
					}


					string displayValue = "";

					// A list that can return raw HTML decides per value whether it is encoded.
					// Other lists always have the title and value encoded together.
					if (HtmlList is IHtmlListWithRawHtmlDisplay) {
						IHtmlListWithRawHtmlDisplay htmlListWithRawDisplay = (IHtmlListWithRawHtmlDisplay) HtmlList;
						bool isRawDisplayHtml = false;
						displayValue = htmlListWithRawDisplay.GetDisplay(dataRow, dataColumnIndexer, out isRawDisplayHtml);
						if (!isRawDisplayHtml) {
							displayValue = SpecialHtmlEncode(dataColumn.ColumnDisplay, displayValue);
						} else {
							displayValue = RawDisplay(dataColumn.ColumnDisplay, displayValue);
						} 
					} else {
						displayValue = SpecialHtmlEncode(dataColumn.ColumnDisplay, HtmlList.GetDisplay(dataRow, dataColumnIndexer));
					}

					if (!string.IsNullOrEmpty(displayValue)) {
						gotData = true;
					}
					// Each value sits in an inline-block span sized as an equal share of the row,
					// so the items of one inner row lay out side by side.
					rowReport += "<span style='display:inline-block;" + GetSpanWidth(itemsInRow) + "'>";
					rowReport += displayValue;
					rowReport += "</span>";

					if (innerRowIndex != dataColumn.InnerRowNumber) {
						innerRowIndex = dataColumn.InnerRowNumber;
					}



					dataColumnIndexer += 1; //<-need to increment regardless


				}


				// This writes the last group's spans if any had data, closes its cell if a
				// full-row section was opened, and ends the row. Progress is reported after each
				// row is flushed.
				html = "";
				if (gotData) {
					html += rowReport;
				}

				if (newLine) {
					html += "</td>";
				}
				html += "</tr>";
				writer.Write(html);
					writer.Flush();
				ThreadReporter.DoReport(threadReporter, dataRowIndexer, rowCount, "Writing Rows");
				if (ThreadReporter.GetIsCancelled(threadReporter)) { return; }
			}

			html = "</tbody></table>";
			writer.Write(html);
				writer.Flush();
		}

		public static void WriteTotals(this IHtmlList HtmlList, TextWriter writer, ThreadReporter threadReporter) {
			WriteTotals(HtmlList, writer, true, threadReporter);
		}

		/// <summary>
		/// Writes a one-column table with a "Totals" header and one row per entry, each row reading
		/// "key: value" with both parts encoded. Nothing at all is written for lists without
		/// IHtmlListTotals or with null or empty totals.
		/// </summary>
		public static void WriteTotals(this IHtmlList HtmlList, TextWriter writer, bool drawBorders, ThreadReporter threadReporter) {

			string style = HtmlReportGenerator.TableStyle;

			string headerRowStyle = HtmlReportGenerator.HeaderRowStyle;
			string rowStyle = HtmlReportGenerator.RowStyle;
			string altRowStyle = HtmlReportGenerator.AltRowStyle;
			string cellStyle = HtmlReportGenerator.CellStyle;


			if (!(HtmlList is IHtmlListTotals)) {
				writer.Write("");
				return;
			}

			var totals = (HtmlList as IHtmlListTotals).GetTotals();
			if (totals == null) {
				return;
			}
			if (totals.Count <= 0) {
				return;
			}

			ThreadReporter.DoReport(threadReporter, 0, 10, "Initializing Totals");
			if (ThreadReporter.GetIsCancelled(threadReporter)) { return; }
			string html = "";			
			if (repeatHeaders) {
				html = "<table style='" + style + "'><colgroup></colgroup><thead style='display: table-header-group;'><tr style='" + headerRowStyle + "'>";
			} else {
				html = "<table style='" + style + "'><tbody><tr style='" + headerRowStyle + "'>";
			}
			writer.Write(html);

			bool isFirstColumn = true;
			// Because isFirstColumn and isLastColumn are both fixed at true, the single header
			// cell always gets top, bottom and left borders when borders are drawn.
			bool isLastColumn = true;
			string borderStyle = "";
			if (drawBorders) {

				borderStyle = "border-top-style: solid;border-top-width: 1px;border-color: black;";
				if (isLastColumn) {
					borderStyle += "border-bottom-style:solid;border-bottom-width:1px;";
				} else {
					borderStyle += "border-bottom-style:none;";
				}
			}
			if (isFirstColumn) {
				//border left
				if (drawBorders) {
					borderStyle += "border-left-style: solid;border-left-width: 1px;";
				}
			}
			string width = "";

			width = "width: 100%";


			string marginStyle = "";

			string cellStyle2 = cellStyle + borderStyle + width + marginStyle;

				html = "<th style='" + cellStyle2 + "'>Totals</th>";
				writer.Write(html);



			isLastColumn = true;

			// This is the style for every totals data cell: left, right and bottom borders, with
			// no width set.
			borderStyle = "";
		
			if (drawBorders) {
				if (isLastColumn) {
					borderStyle = "border-bottom-style:solid;border-bottom-width:1px;border-color: black;";
				}
				borderStyle += "border-left-style: solid;border-left-width: 1px;";
				borderStyle += "border-right-style: solid;border-right-width: 1px;";
			}
			//Not using width for full row columns.
			width = "";

			string marginStyle2 = "";

			var cellStyle3 = cellStyle + borderStyle + width + marginStyle2;

			if (repeatHeaders) {
				html = "</tr></thead><tbody>";
			} else {
				html = "</tr>";
			}
			writer.Write(html);
				writer.Flush();

			if (ThreadReporter.GetIsCancelled(threadReporter)) { return; }


			// Row striping matches WriteHtml: even entries use AltRowStyle and odd ones use
			// RowStyle. Rows follow the order in which the totals dictionary enumerates its keys.
			int dataRowIndexer = 0;

			//get the string name for each of the rows?
			foreach (var dataRow in totals.Keys) {



				var dataColumn = totals[dataRow];
				string rowStyleToUse = rowStyle;
				if (dataRowIndexer % 2 == 0) {
					rowStyleToUse = altRowStyle;
				}

				html = "<tr style='" + rowStyleToUse + "'>";
				writer.Write(html);
				html = "<td style='" + cellStyle3 + "'>";
				var html2 = SpecialHtmlEncode(dataRow) + ": " + SpecialHtmlEncode(dataColumn);
				html += html2;
				html += "</td>";
				writer.Write(html);

				html = "";

				html += "</tr>";
				writer.Write(html);
					writer.Flush();
				ThreadReporter.DoReport(threadReporter, dataRowIndexer, totals.Count, "Writing Rows");
				if (ThreadReporter.GetIsCancelled(threadReporter)) { return; }
				dataRowIndexer += 1;
			}

			
			html = "</tbody></table>";
			writer.Write(html);
				writer.Flush();
		}

		/// <summary>
		/// Gives each of itemsInRow spans an equal percentage of the width, rounded to a whole
		/// number. For example, 3 items give 33.33, which is written as "width:33%;", and 4 items
		/// give "width:25%;".
		/// </summary>
		private static string GetSpanWidth(int itemsInRow) {
			float infloat = 1f / ((float)itemsInRow) * 100f;
			return "width:" + infloat.ToString("0") + "%;";
		}

		/// <summary>
		/// Lets IHtml content be written through the same WriteHtml call as lists. The work is done
		/// entirely by the object's own WritePartialHtml.
		/// </summary>
		public static void WriteHtml(this IHtml htmlReport, TextWriter writer, ThreadReporter threadReporter) {
			htmlReport.WritePartialHtml(writer, threadReporter);
		}
    }
}
