/*
 * Builds Excel workbooks from list objects that expose columns, row objects and display strings,
 * using the Open XML SDK. Each sheet gets a title block, a header row whose column widths are
 * scaled to a fixed page width, and one row per item. Columns on the list's last inner row are
 * written beneath each item in merged rows, one text line per row. Cells are addressed by A1-style
 * names built from row and column numbers, and GetRow and GetCell create rows and cells on demand.
 * Every GetStylesIndex call appends a new cell format to the workbook's shared stylesheet. The
 * single-list ToExcel reports progress and checks for cancellation through ThreadReporter, then
 * opens the finished temp file through the shell, while the multi-list ToExcel writes one sheet
 * per list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using Color = DocumentFormat.OpenXml.Spreadsheet.Color;
using Font = DocumentFormat.OpenXml.Spreadsheet.Font;
using TextHorizontalAlignmentValues = DocumentFormat.OpenXml.Office2010.Excel.TextHorizontalAlignmentValues;
using GalnoBex;
using GalnoBex.IO;
using GalnoBex.Threading;

namespace GalnoBex.Reporting
{
    /// <summary>
    /// The class holds no instance state. Its only static fields are the two flags at its end, so
    /// each generation call works only on the document it creates itself.
    /// </summary>
    public static class ExcelReportGenerator
    {

        /// <summary>
        /// Wraps the static repeatHeaders field, so a value set here is shared by every caller in
        /// the process.
        /// </summary>
        public static bool RepeatHeaders {
            get {
                return repeatHeaders;
            }
            set {
                repeatHeaders = value;
            }
        }
        #region Excel Seciton

        // Creates a SpreadsheetDocument.
        private static SpreadsheetDocument CreateSpreadsheetWorkbook(string filepath, out WorksheetPart worksheetPart2)
        {
            // The out parameter is always set to null, so callers locate the worksheet part again
            // through the workbook's Sheet list.
            worksheetPart2 = null;
            // Create a spreadSheet document by supplying the filepath.
            // By default, AutoSave = true, Editable = true, and Type = xlsx.
            SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(filepath,
                SpreadsheetDocumentType.Workbook);

            // Add a WorkbookPart to the document.
            WorkbookPart workbookpart = spreadsheetDocument.AddWorkbookPart();
            // The Workbook root must exist before the Sheets collection is appended to it below.
            workbookpart.Workbook = new Workbook();

            // Add a WorksheetPart to the WorkbookPart.
            WorksheetPart worksheetPart = workbookpart.AddNewPart<WorksheetPart>();
            // The SheetData child is required: GetRow and GetCell look it up with
            // GetFirstChild<SheetData>() and would throw on a worksheet without it.
            worksheetPart.Worksheet = new Worksheet(new SheetData());

            // Add Sheets to the Workbook.
            Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.
                AppendChild<Sheets>(new Sheets());

            // Append a new worksheet and associate it with the workbook.
            Sheet sheet = new Sheet()
            {
                Id = spreadsheetDocument.WorkbookPart.
                    GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = "sheet1"
            };
            // This single "sheet1" entry with SheetId 1 is the sheet both ToExcel methods pick up
            // with Descendants<Sheet>().First().
            sheets.Append(sheet);

            // Only the workbook part is saved here. The document stays open and is returned to the
            // caller, which must Close it to write the file.
            workbookpart.Workbook.Save();
            return spreadsheetDocument;
        }

        /// <summary>
        /// 1 maps to "A" (or "a"), 26 maps to "Z" and 27 maps to "AA".
        /// </summary>
        private static string NumberToString(int number, bool isCaps)
        {
            // Starts empty, so a number of 0 or less yields an empty string.
            string name = "";
            while (number > 0)
            {
                // Works as base 26 with no zero digit. 65 and 97 are the character codes of 'A'
                // and 'a'. For example, 28 gives (27 % 26) = 1, which is 'B', and then number
                // becomes 27 / 26 = 1, which gives 'A', so the result is "AB".
                char c = (char)((isCaps ? 65 : 97) + ((number - 1) % 26));
                name = c.ToString() + name;
                // Subtracting 1 before dividing makes 26 end as "Z" alone: (26 - 1) / 26 = 0 stops
                // the loop, rather than leaving a carry that would produce "AZ".
                number = (number - 1) / 26;
            }
            return name;
        }

        private static string NumberToString(int number)
        {
            // Callers always get capital letters, as cell references use.
            return NumberToString(number, true);
        }

        private static string GetCellName(int row, int column)
        {
            // Column letters come first, then the row number. For example, row 3 and column 2 give
            // "B3".
            return (NumberToString(column) + row);
        }

        private static string GetRangeName(int row1, int column1, int row2, int column2)
        {
            // Row 1, columns 1 to 4 give "A1:D1", the form MergeRange splits on ':'.
            return GetCellName(row1, column1) + ":" + GetCellName(row2, column2);
        }

        private static string GetColumnName(string cellName)
        {
            // Takes the first run of letters. "AB12" gives "AB", and a name without letters gives
            // an empty string.
            Regex regex = new Regex("[A-Za-z]+");
            Match match = regex.Match(cellName);

            return match.Value;
        }

        private static uint GetRowIndex(string cellName)
        {
            // Takes the first run of digits. uint.Parse throws a FormatException when the name
            // holds no digits, because the match value is then empty.
            Regex regex = new Regex(@"\d+");
            Match match = regex.Match(cellName);

            return uint.Parse(match.Value);
        }

        /// <summary>
        /// Writes the whole text into the cell and discards both the written text and the
        /// remainder.
        /// </summary>
        private static string UpdateCellText(Cell cell, string value)
        {
            string outputVal;
            return UpdateCellText(cell, value, false, out outputVal);
        }
        /// <summary>
        /// returns the text for the next cell
        /// </summary>
        private static string UpdateCellText(Cell cell, string value, bool continueNextRow, out string outputText)
        {
            // The remainder defaults to empty, so a caller's loop stops when the text held no
            // further line.
            string outValue = "";
            // The text is stored inline in the cell as a string rather than in the shared string
            // table.
            cell.DataType = CellValues.String;

            // Set the value of cell
            // replace "/r/n" with "/n" so that I can denote a new row
            value = value.Replace("\r\n", "\n");
            // In continuation mode only the first line stays in this cell, and the trimmed rest is
            // returned. For example, "Notes: a\nb\nc" writes "Notes: a" and returns "b\nc". The
            // next call writes "b" and returns "c", and a third writes "c" and returns "". A null
            // value throws at the Replace call above.
            if (continueNextRow)
            {
                string[] values = value.Split(new string[] { "\n" }, 2, StringSplitOptions.None);
                // Split with a count of 2 always yields at least one element, so values[0] exists
                // even for an empty string.
                if (values.Length >= 1)
                {
                    value = values[0];
                }
                if (values.Length >= 2)
                {
                    outValue = values[1].Trim();
                }
            }
            // Truncation happens after the split, so it applies only to the line kept in this
            // cell. The result is at most 20003 characters, which stays below Excel's
            // 32,767-character cell limit.
            if (value.Length > 20000)
            {
                value = value.Substring(0, 20000) + "...";
            }

            cell.CellValue = new CellValue(value);
            // outputText receives the text actually stored (possibly truncated). The return value
            // is the unwritten remainder.
            outputText = value;
            return outValue;
        }

        /// <summary>
        /// ToString() uses the current culture, so the date is stored as text in a
        /// machine-dependent format rather than as an Excel date serial.
        /// </summary>
        private static void UpdateCellText(Cell cell, DateTime value)
        {
            UpdateCellText(cell, value.ToString());
        }

        // Given a worksheet, a row index and a column index, inserts a cell into the worksheet.
        // If the cell already exists, returns it.
        private static Cell GetCell(Worksheet worksheet, int rowIndex, int columnIndex)
        {
            // GetRow creates the row when it is absent, so the row appears in SheetData as a side
            // effect of any cell lookup.
            Row row = GetRow(worksheet, rowIndex);
            if (row == null)
            {
                return null;
            }
            string cellName = GetCellName(rowIndex, columnIndex);
            // The match ignores case and reads CellReference from every cell in the row. Cells
            // created in this class always carry a reference, but a cell without one would throw a
            // NullReferenceException here.
            Cell cell = row.Elements<Cell>().Where(c => string.Compare
                   (c.CellReference.Value, cellName, true) == 0).FirstOrDefault();
            if (cell == null)
            {
                Cell refCell = new Cell() { CellReference = cellName };
                cell = refCell;
                // A new cell is appended when the row has fewer children than columnIndex.
                // Otherwise it goes to zero-based position columnIndex. For example, with cells A,
                // B and C present and columnIndex 2, the new cell is placed before C.
                if (row.ChildElements.Count < columnIndex)
                {
                    row.AppendChild(cell);
                }
                else
                {
                    row.InsertAt(cell, columnIndex);
                }
            }

            return cell;
        }
        // Given a worksheet and a row number, return the row.
        // If there is no row, creates one.
        private static Row GetRow(Worksheet worksheet, int rowIndex)
        {
            // Each call scans the sheet's rows linearly, so the cost of every lookup grows with
            // the number of rows already written.
            Row row = worksheet.GetFirstChild<SheetData>().Elements<Row>().
              Where(r => r.RowIndex == rowIndex).FirstOrDefault();
            if (row == null)
            {
                SheetData sheetData = worksheet.GetFirstChild<SheetData>();
                // New rows go to the end of SheetData. The file keeps ascending row order only
                // while callers ask for increasing row numbers, as both ToExcel methods do.
                row = new Row() { RowIndex = Convert.ToUInt32(rowIndex) };
                sheetData.Append(row);
            }
            return row;
        }

        /// <summary>
        /// Parses an A1 name into column letters and row number, then makes sure both the row and a
        /// cell with exactly that name exist. Unlike GetCell, the name comparison here is
        /// case-sensitive.
        /// </summary>
        private static void CreateSpreadsheetCellIfNotExist(Worksheet worksheet, string cellName)
        {
            string referencecolumn = GetColumnName(cellName);
            uint rowIndex = GetRowIndex(cellName);


            IEnumerable<Row> rows = worksheet.Descendants<Row>().Where(r =>
                   r.RowIndex.Value == rowIndex);

            // No row with that index exists, so a new row is built holding just this one cell.
            if (rows.Count() == 0)
            {
                Row row;

                // Row doesn't exist, create the row.
                row = new Row() { RowIndex = new UInt32Value(rowIndex) };
                Cell cell = new Cell() { CellReference = new StringValue(cellName) };

                // The row is created with this one cell and appended after all existing rows, so
                // it must not be used for a row number lower than one already present if order
                // matters.
                row.Append(cell);

                // Now, you must insert the row into the worksheet. The approach 
                // you take depends upon whether your worksheet contains existing
                // rows.
                worksheet.Descendants<SheetData>().First().Append(row);

                // The worksheet part is saved each time a row or cell is added, and not otherwise.
                worksheet.Save();
            }
            else
            {
                //existing row  
                //You can have rows without cell defined
                //so, if you do not find the required cell create the cell and insert in the row
                Row row = rows.First();

                // The new cell is appended at the end of the row regardless of column order.
                // Merging A7:F7 on a fresh row therefore leaves cells A7 and then F7.
                IEnumerable<Cell> cells = row.Elements<Cell>().Where(c => c.CellReference.Value == cellName);
                if (cells.Count() == 0)
                {
                    Cell cell = new Cell() { CellReference = new StringValue(cellName) };
                    row.Append(cell);

                    worksheet.Save();
                }
            }
        }

        private static Worksheet GetWorksheet(SpreadsheetDocument document, string worksheetName)
        {
            // Finds sheets by their display name. This returns null when no sheet has that name.
            IEnumerable<Sheet> sheets =
                document.WorkbookPart.Workbook.Descendants<Sheet>().
              Where(s => s.Name == worksheetName);

            if (sheets.Count() == 0)
            {
                // The specified worksheet does not exist.
                return null;
            }

            // The cast assumes the sheet's relationship id points to a worksheet part.
            WorksheetPart worksheetPart = (WorksheetPart)document.WorkbookPart.
                     GetPartById(sheets.First().Id);

            return worksheetPart.Worksheet;
        }

        private static void MergeTwoCells(SpreadsheetDocument document, Worksheet worksheet, string cell1Name, string cell2Name)
        {
            // Returns silently, without merging, when the sheet is missing or either corner name
            // is empty.
            if (worksheet == null || string.IsNullOrEmpty(cell1Name) || string.IsNullOrEmpty(cell2Name))
            {
                return;
            }

            // Both corner cells are created first, so the merged range always has concrete start
            // and end cells in the sheet data.
            CreateSpreadsheetCellIfNotExist(worksheet, cell1Name);
            CreateSpreadsheetCellIfNotExist(worksheet, cell2Name);

            MergeCells mergeCells;
            // An existing MergeCells container is reused. Repeated merges of the same range are
            // not checked for, so each call adds another entry.
            if (worksheet.Elements<MergeCells>().Count() > 0)
            {
                mergeCells = worksheet.Elements<MergeCells>().First();
            }
            else
            {
                // SpreadsheetML fixes the order of worksheet children. The chain checks candidate
                // predecessors from the latest in schema order to the earliest and inserts
                // mergeCells after the first one found.
                mergeCells = new MergeCells();

                // Insert a MergeCells object into the specified position.
                if (worksheet.Elements<CustomSheetView>().Count() > 0)
                {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<CustomSheetView>().First());
                }
                else if (worksheet.Elements<DataConsolidate>().Count() > 0)
                {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<DataConsolidate>().First());
                }
                else if (worksheet.Elements<SortState>().Count() > 0)
                {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<SortState>().First());
                }
                else if (worksheet.Elements<AutoFilter>().Count() > 0)
                {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<AutoFilter>().First());
                }
                else if (worksheet.Elements<Scenarios>().Count() > 0)
                {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<Scenarios>().First());
                }
                else if (worksheet.Elements<ProtectedRanges>().Count() > 0)
                {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<ProtectedRanges>().First());
                }
                else if (worksheet.Elements<SheetProtection>().Count() > 0)
                {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<SheetProtection>().First());
                }
                else if (worksheet.Elements<SheetCalculationProperties>().Count() > 0)
                {
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<SheetCalculationProperties>().First());
                }
                else
                {
                    // In both generators none of the listed elements exist, so MergeCells lands
                    // directly after SheetData and ahead of the page-setup elements, which follow
                    // it in schema order.
                    worksheet.InsertAfter(mergeCells, worksheet.Elements<SheetData>().First());
                }
            }

            // Create the merged cell and append it to the MergeCells collection.
            MergeCell mergeCell = new MergeCell()
            {
                Reference = new StringValue(cell1Name + ":" + cell2Name)
            };

            // Each call adds one range reference such as "A1:C1".
            mergeCells.Append(mergeCell);

            // Saves the worksheet part after every merge.
            worksheet.Save();
        }

        private static void MergeTwoCells(string docName, string sheetName, string cell1Name, string cell2Name)
        {
            // Opens the file for editing. Disposing the document at the end of the using block
            // writes the change under the SDK's default AutoSave.
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(docName, true))
            {
                Worksheet worksheet = GetWorksheet(document, sheetName);

                MergeTwoCells(document, worksheet, cell1Name, cell2Name);
            }
        }

        private static void MergeRange(SpreadsheetDocument document, Worksheet worksheet, string rangeName)
        {
            // refNameList = A1:D3
            string[] refNameList = rangeName.Split(':');
            string cell1Name = refNameList[0];
            string cell2Name = refNameList[1];


            MergeTwoCells(document, worksheet, cell1Name, cell2Name);
        }

        private static void AdjustRowHeight(SpreadsheetDocument document, Worksheet worksheet, int rowIndex, double height)
        {
            // Every row with the index is changed (normally one). If no such row exists yet
            // nothing happens, so callers create the row before setting its height.
            List<Row> rows = worksheet.Descendants<Row>().Where(r =>
                   (int)r.RowIndex.Value == rowIndex).ToList();

            foreach (Row row in rows)
            {
                row.Height = height;
                // Marks the height as custom so the stored value is applied instead of an
                // automatic height.
                row.CustomHeight = true;
            }
        }

        private static double CalculateRowHeight(string value, int fontSize, double totalWidth)
        {
            // Empty or null text gets a near-zero height of 0.1 points.
            if (string.IsNullOrEmpty(value))
            {
                return .1d;
            }

            // The 1x1 bitmap only supplies a Graphics object to measure text with. Nothing is
            // drawn.
            using (Bitmap bitmap = new Bitmap(1, 1))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // The width is rounded to whole pixels and used as the wrap width. The
                    // measured height therefore includes all wrapped lines of the text at that
                    // width.
                    int useWidth = Convert.ToInt32(totalWidth);
                    System.Drawing.Font useFont = new System.Drawing.Font("Calibri", fontSize);
                    SizeF stringSize = g.MeasureString(value, useFont, useWidth);
                    //now this height seems to be pixels.  Excel requires it to be point height.
                    double height = Convert.ToDouble((stringSize.Height + 5) * 72 / 96);
                    return height;
                }
            }
        }

        /// <summary>
        /// Returns a new solid pattern fill whose foreground colour is the given hex ARGB string.
        /// Callers pass eight-digit values, and solid fills show their foreground colour.
        /// </summary>
        public static Fill GenerateFill(string backgroundColor)
        {
            Fill fill = new Fill();
            PatternFill patternFill = new PatternFill() { PatternType = PatternValues.Solid };
            ForegroundColor foregroundColor = new ForegroundColor();
            foregroundColor.Rgb = new HexBinaryValue() { Value = backgroundColor };

            patternFill.Append(foregroundColor);
            patternFill.PatternType = PatternValues.Solid;
            fill.Append(patternFill);

            return fill; // backgroundColour is a string containing hex colour e.g. '88888888'
        }
        /// <summary>
        /// Each call appends a new font, fill, border and cell format without looking for an equal
        /// existing one. Calling twice with the same arguments therefore yields two different
        /// indexes. The returned value is the zero-based index of the new cell format, which cells
        /// take as their StyleIndex.
        /// </summary>
        private static int GetStylesIndex(SpreadsheetDocument spreadsheetDocument, bool isBold, int fontSize, string foreColor, string backColor)
        {

            WorkbookStylesPart workbookStylesPart = spreadsheetDocument.WorkbookPart.WorkbookStylesPart;
            // Creates the styles part the first time any style is requested for this document.
            if (workbookStylesPart == null)
            {
                workbookStylesPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorkbookStylesPart>();
            }

            // ***  FONT  ***
            Font font1 = new Font(new Bold(), new FontSize() { Val = fontSize }, new Color() { Rgb = foreColor },
                new FontName() { Val = "Calibri" });
            // The font is built with a Bold child. Setting the Bold property to null removes it
            // for non-bold styles.
            if (!isBold)
            {
                font1.Bold = null;
            }


            // On the first call the stylesheet starts with empty Fonts, Fills, Borders and
            // CellFormats collections, so the first entries appended get index 0.
            if (workbookStylesPart.Stylesheet == null)
            {
                workbookStylesPart.Stylesheet = new Stylesheet();
                workbookStylesPart.Stylesheet.Fonts = new Fonts();
                workbookStylesPart.Stylesheet.CellFormats = new CellFormats();
                workbookStylesPart.Stylesheet.Fills = new Fills();
                workbookStylesPart.Stylesheet.Borders = new Borders();
            }

            Fill fill = GenerateFill(backColor);

            workbookStylesPart.Stylesheet.Fills.Append(fill);
            workbookStylesPart.Stylesheet.Fonts.Append(font1);

            // ***  BORDERS  ***
            Border border1 = new Border();
            // The empty border is appended, but the cell format always refers to border 0.
            workbookStylesPart.Stylesheet.Borders.Append(border1);


            // Ids are taken as the last position after appending. On a fresh document the first
            // call gives font 0, fill 0 and format 0, and the second gives 1, 1 and 1.
            UInt32Value fontId = Convert.ToUInt32(workbookStylesPart.Stylesheet.Fonts.ChildElements.Count - 1);
            UInt32Value fillId = Convert.ToUInt32(workbookStylesPart.Stylesheet.Fills.ChildElements.Count - 1);

            CellFormat fontFormat = new CellFormat() { FontId = fontId, ApplyFont = true, FillId = fillId, ApplyFill = true, BorderId = 0 };
            // Top alignment with wrapping lets multi-line text grow downward inside the cell's
            // width.
            fontFormat.Alignment = new Alignment() { Vertical = VerticalAlignmentValues.Top, WrapText = true };

            fontFormat.ApplyAlignment = true;
            // ++++++++++++++  THE IMPORTANT PART  ++++++++++++++
            workbookStylesPart.Stylesheet.CellFormats.Append(fontFormat);

            // Writes the stylesheet part after every added format.
            workbookStylesPart.Stylesheet.Save();

            // In the single-list ToExcel, the six calls on a fresh document therefore return 0
            // through 5 in call order.
            return workbookStylesPart.Stylesheet.CellFormats.ChildElements.Count - 1;
        }
        /// <summary>
        /// Builds an 11-point bold font and appends a fill and a border. The new cell format uses
        /// only the new font, with fill 0 and border 0 and no ApplyFill flag. It returns that
        /// format's index.
        /// </summary>
        private static int GetStylesIndexOld(SpreadsheetDocument spreadsheetDocument)
        {

            WorkbookStylesPart workbookStylesPart = spreadsheetDocument.WorkbookPart.WorkbookStylesPart;
            if (workbookStylesPart == null)
            {
                workbookStylesPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorkbookStylesPart>();
            }

            // ***  FONT  ***
            Font font1 = new Font(new Bold(), new FontSize() { Val = 11 }, new Color() { Rgb = "000000" },
                new FontName() { Val = "Calibri" });
            if (workbookStylesPart.Stylesheet == null)
            {
                workbookStylesPart.Stylesheet = new Stylesheet();
                workbookStylesPart.Stylesheet.Fonts = new Fonts();
                workbookStylesPart.Stylesheet.CellFormats = new CellFormats();
                workbookStylesPart.Stylesheet.Fills = new Fills();
                workbookStylesPart.Stylesheet.Borders = new Borders();
            }

            Fill fill = GenerateFill("000000");

            workbookStylesPart.Stylesheet.Fills.Append(fill);

            // ***  BORDERS  ***
            Border border1 = new Border();
            workbookStylesPart.Stylesheet.Borders.Append(border1);

            workbookStylesPart.Stylesheet.Fonts.Append(font1);
            workbookStylesPart.Stylesheet.Save();


            UInt32Value fontId = Convert.ToUInt32(workbookStylesPart.Stylesheet.Fonts.ChildElements.Count - 1);
            CellFormat fontFormat = new CellFormat() { FontId = fontId, FillId = 0, BorderId = 0, ApplyFont = true };

            // ++++++++++++++  THE IMPORTANT PART  ++++++++++++++
            workbookStylesPart.Stylesheet.CellFormats.Append(fontFormat);

            workbookStylesPart.Stylesheet.Save();

            return workbookStylesPart.Stylesheet.CellFormats.ChildElements.Count - 1;
        }


        //***********  ALIGNMENT CODE  ***********
        public static TextHorizontalAlignmentValues GetAlignStyle(HorizontalAlignment alignment)
        {
            // Maps the WinForms alignment to the Office 2010 text alignment enum. Any value
            // outside the three cases falls back to Left.
            switch (alignment)
            {
                case HorizontalAlignment.Center:
                    return TextHorizontalAlignmentValues.Center;
                case HorizontalAlignment.Left:
                    return TextHorizontalAlignmentValues.Left;
                case HorizontalAlignment.Right:
                    return TextHorizontalAlignmentValues.Right;
            }
            return TextHorizontalAlignmentValues.Left;
        }
        #endregion

        public static double GetExcelWidth(double pixels)
        {
            // Width 0 or less gives 0. Widths up to 12 pixels give the minimum of 1.
            if (pixels <= 0)
            {
                return 0;
            }
            if ((pixels - 12) <= 0)
            {
                return 1;
            }
            double excelWidth;
            // Assumes 12 pixels of padding and 7 pixels per character unit. For example, 82 pixels
            // give (82 - 12) / 7 + 1 = 11 units, and 150 pixels give about 20.71.
            excelWidth = (pixels - 12) / 7 + 1;
            return excelWidth;
        }


        public static HtmlList.Interfaces.HtmlColumn GetLastColumn(List<HtmlList.Interfaces.HtmlColumn> columns)
        {
            // Returns the last column in list order whose InnerRowNumber is 0, or null when there
            // is none.
            HtmlList.Interfaces.HtmlColumn lastColumn = null;

            foreach (HtmlList.Interfaces.HtmlColumn column in columns)
            {
                if (column.InnerRowNumber == 0)
                {
                    lastColumn = column;
                }
            }
            return lastColumn;
        }

        public static HtmlList.Interfaces.HtmlColumn GetLargestColumn(List<HtmlList.Interfaces.HtmlColumn> columns)
        {
            // Starting at 0 means columns of width 0 or less never qualify, so the result is null
            // when no row-0 column has a positive width.
            HtmlList.Interfaces.HtmlColumn largestColumn = null;
            int largestSize = 0;
            foreach (HtmlList.Interfaces.HtmlColumn column in columns)
            {
                // The strict comparison keeps the earlier column on equal widths.
                if (column.InnerRowNumber == 0 && column.Width > largestSize)
                {
                    largestSize = column.Width;
                    largestColumn = column;
                }
            }
            return largestColumn;
        }

        /// <summary>
        /// Splits the columns by comparing each InnerRowNumber with the value HtmlColumn.GetMaxRow
        /// returns for the list. Matching columns go to fullRowColumns and the rest are returned.
        /// Both lists keep input order.
        /// </summary>
        public static List<HtmlList.Interfaces.HtmlColumn> GetNormalColumns(List<HtmlList.Interfaces.HtmlColumn> columns, out List<HtmlList.Interfaces.HtmlColumn> fullRowColumns)
        {
            List<HtmlList.Interfaces.HtmlColumn> normalColumns = new List<HtmlList.Interfaces.HtmlColumn>();
            fullRowColumns = new List<HtmlList.Interfaces.HtmlColumn>();
            int fullRowIndex = HtmlList.Interfaces.HtmlColumn.GetMaxRow(columns);

            foreach (HtmlList.Interfaces.HtmlColumn column in columns)
            {
                if (column.InnerRowNumber != fullRowIndex)
                {
                    normalColumns.Add(column);
                }
                else
                {
                    fullRowColumns.Add(column);
                }
            }
            return normalColumns;
        }

        public static string SpecialHtmlEncode(string displayText)
        {
            // Encodes first, so markup in the text is escaped, and then turns line breaks into
            // "</br>". CRLF is replaced before lone LF and CR, so a Windows line break becomes one
            // tag and not two. For example, "a\r\nb" gives "a</br>b".
            return HttpUtility.HtmlEncode(displayText).Replace("\r\n", "</br>").Replace("\n", "</br>").Replace("\r", "</br>");
        }

        public static string SpecialHtmlEncode(string title, string displayText)
        {
            // Blank text returns "" even when a title is given, so a labelled value never appears
            // without content.
            if (string.IsNullOrWhiteSpace(displayText))
            {
                return "";
            }
            string encodedString = SpecialHtmlEncode(displayText);
            string titleString = "";
            if (!string.IsNullOrEmpty(title))
            {
                // The title is encoded and bolded with a colon. For example, title "Note" with
                // text "x<y" gives "<b>Note:</b> x&lt;y".
                titleString = "<b>" + SpecialHtmlEncode(title) + ":</b> ";
            }

            return titleString + encodedString;
        }



        #region Excel Generation Methods
        //************************************************
        // Excel Generaion Methods
        //************************************************

        public static object ToExcel(this HtmlList.Interfaces.IHtmlList HtmlList, bool isLandscape, string title, string subTitle, System.Drawing.Image image, ThreadReporter threadReporter)
        {
            // Uses drawBorders = false and otherwise forwards every argument.
            return ToExcel(HtmlList, false, isLandscape, title, subTitle, image, threadReporter);
        }

        /// <summary>
        /// Every return path yields null. The visible result is the temp .xlsx file, opened through
        /// the shell only when generation reaches the end without cancellation or an exception.
        /// </summary>
        public static object ToExcel(this HtmlList.Interfaces.IHtmlList HtmlList, bool drawBorders, bool isLandscape, string title, string subTitle, System.Drawing.Image image, ThreadReporter threadReporter)
        {
            WorkbookPart workbookPart = null;
            WorksheetPart worksheetPart = null;
            SpreadsheetDocument document = null;
            string docName = PathHelper.GetTempFileName("xlsx", true);
            // Gates opening the file in the finally block. Cancellation or an exception leaves it
            // false, so the file is closed but not opened.
            bool success = false;
            try
            {

                // The first phase reports progress as steps out of 10. A cancellation here happens
                // before any document exists, so there is nothing to close.
                ThreadReporter.DoReport(threadReporter, 0, 10, "Initializing Excel");
                if (ThreadReporter.GetIsCancelled(threadReporter))
                {
                    return null;
                }

                // The out part is always null, so the sheet is located again through the
                // workbook's Sheet list below.
                document = CreateSpreadsheetWorkbook(docName, out worksheetPart);
                workbookPart = document.WorkbookPart;

                Sheet sheet = document.WorkbookPart.Workbook.Descendants<Sheet>().First();
                WorksheetPart worksheetPart2 = (WorksheetPart)document.WorkbookPart.GetPartById(sheet.Id);
                Worksheet firstWorksheet = worksheetPart2.Worksheet;


                sheet = document.WorkbookPart.Workbook.Descendants<Sheet>().First();
                firstWorksheet = worksheetPart2.Worksheet;


                // A freshly created sheet has no PageSetup, so this branch runs and appends one
                // after SheetData with the requested orientation.
                PageSetup pageSetup = firstWorksheet.Descendants<PageSetup>().FirstOrDefault();
                OrientationValues ov = OrientationValues.Portrait;
                if (pageSetup == null)
                {
                    pageSetup = new PageSetup();
                    if (isLandscape)
                    {
                        ov = OrientationValues.Landscape;
                    }
                    else
                    {
                        ov = OrientationValues.Portrait;
                    }
                    pageSetup.Orientation = ov;
                    firstWorksheet.AppendChild(pageSetup);
                }

                // ***********************
                // Start Adding to Excel

                int rowIndex = 1;
                int columnIndex = 1;

                ThreadReporter.DoReport(threadReporter, 1, 10, "Initializing Columns");
                if (ThreadReporter.GetIsCancelled(threadReporter))
                {
                    return null;
                }
                // Columns whose InnerRowNumber matches the list's maximum become full-row columns
                // written under each item. The others become cells in the item's own row.
                List<HtmlList.Interfaces.HtmlColumn> columns = HtmlList.GetColumns();
                List<HtmlList.Interfaces.HtmlColumn> fullRowColumns;
                List<HtmlList.Interfaces.HtmlColumn> normalColumns = GetNormalColumns(columns, out fullRowColumns);


                //***************************
                //***************************
                // Merge Cells
                // +++++++++++++++  MERGING  +++++++++++++++          
                //Can only merge colums on the top page.
                //Can specify on same page by rows such as A3 to F3 or A3:F3
                //Or can denote larger merges by rows, such as A3:D5 (A3 to D5)
                string mergeRange = GetRangeName(rowIndex, 1, rowIndex, normalColumns.Count / 2);
                // The title merge spans column A to half the number of normal columns. Six normal
                // columns give "A1:C1". With fewer than two, the end column number is 0,
                // NumberToString yields no letters, and the range becomes "A1:1".
                MergeRange(document, firstWorksheet, mergeRange);

                // ++++++++++++++  THE MAGIC HAPPENS HERE  ++++++++++++++
                int style1_10_Fore_0_Back_888 = GetStylesIndex(document, false, 10, "00000000", "00888888");
                int style2_10_Fore_0_Back_888 = GetStylesIndex(document, false, 10, "00000000", "00888888");
                int styleIndex3_11_Fore_0_Back_C4C4C4 = GetStylesIndex(document, false, 11, "00000000", "00C4C4C4");
                int styleIndex4_11_Fore_0_Back_FFF = GetStylesIndex(document, false, 11, "00000000", "00FFFFFF");
                int styleIndex5_11_Fore_0_bold_Back_FFF = GetStylesIndex(document, true, 11, "00000000", "00FFFFFF");
                int styleIndex6_11_Fore_FFF_bold_Back_888 = GetStylesIndex(document, true, 11, "00FFFFFF", "00888888");

                // Rows 1 to 3 hold the title, subtitle and current date, each in the bold format
                // with the "00FFFFFF" fill and starting in column A.
                Cell cell = GetCell(firstWorksheet, rowIndex, columnIndex);
                cell.StyleIndex = Convert.ToUInt32(styleIndex5_11_Fore_0_bold_Back_FFF);
                UpdateCellText(cell, title);
                rowIndex++;

                mergeRange = GetRangeName(rowIndex, 1, rowIndex, normalColumns.Count / 2);
                MergeRange(document, firstWorksheet, mergeRange);

                cell = GetCell(firstWorksheet, rowIndex, columnIndex);
                cell.StyleIndex = Convert.ToUInt32(styleIndex5_11_Fore_0_bold_Back_FFF);
                UpdateCellText(cell, subTitle);
                rowIndex++;

                mergeRange = GetRangeName(rowIndex, 1, rowIndex, normalColumns.Count / 2);
                MergeRange(document, firstWorksheet, mergeRange);

                cell = GetCell(firstWorksheet, rowIndex, columnIndex);
                cell.StyleIndex = Convert.ToUInt32(styleIndex5_11_Fore_0_bold_Back_FFF);
                UpdateCellText(cell, DateTime.Now);
                rowIndex++;

                // Two rows are skipped after the date, so the header row is row 6.
                rowIndex++;
                rowIndex++;

                //***************************
                //***************************
                HtmlList.Interfaces.HtmlColumn lastNormalColumn = GetLastColumn(columns);
                HtmlList.Interfaces.HtmlColumn biggestColumn = GetLargestColumn(columns);
                // The count of full-row columns decides whether each item is followed by a step to
                // a fresh row.
                int fullRows = fullRowColumns.Count;

                double totalWidth = 0;
                double pixWidth = 1;

                // Sums the widths of all normal columns, including those of width 0, which add
                // nothing.
                foreach (HtmlList.Interfaces.HtmlColumn column in normalColumns)
                {
                    totalWidth += column.Width;
                }
                // The scale factor makes the visible columns fill 1100 pixels in landscape or 900
                // in portrait. For example, widths 100, 200 and 300 in portrait give 900 / 600 =
                // 1.5, so the columns become 150, 300 and 450 pixels. A total of 0 gives an
                // infinite factor, but then no column passes the width check below.
                if (isLandscape)
                {
                    pixWidth = 1100 / totalWidth;
                }
                else
                {
                    pixWidth = 900 / totalWidth;
                }

                // From here totalWidth accumulates scaled pixels. It is later the wrap width for
                // measuring full-row text.
                totalWidth = 0;

                // Counts normal columns of width 0, which get no header cell and shrink the later
                // merge span.
                int notAddedColumns = 0;
                // Reuses an existing Columns element or starts a new one. A new one is inserted
                // only after the loop, once it holds every column definition.
                DocumentFormat.OpenXml.Spreadsheet.Columns sheetColumns = firstWorksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.Columns>();
                bool newSheetColumns = false;

                if (sheetColumns == null)
                {
                    sheetColumns = new DocumentFormat.OpenXml.Spreadsheet.Columns();
                    newSheetColumns = true;
                }

                foreach (HtmlList.Interfaces.HtmlColumn column in normalColumns)
                {
                    TextHorizontalAlignmentValues hAlign = GetAlignStyle(column.Alignment);
                    totalWidth += (column.Width * pixWidth);
                    if (column.Width > 0)
                    {

                        DoubleValue width = new DoubleValue(GetExcelWidth(column.Width * pixWidth));

                        // Min and Max are equal, so each element sizes one column. columnIndex
                        // advances only for visible columns, so header cells and width definitions
                        // have no gaps.
                        Column col = new Column()
                        {
                            Min = Convert.ToUInt32(columnIndex),
                            Max = Convert.ToUInt32(columnIndex),
                            Width = width,
                            CustomWidth = true
                        };
                        sheetColumns.Append(col);

                        // Header captions use the bold format with font colour "00FFFFFF" and fill
                        // "00888888".
                        cell = GetCell(firstWorksheet, rowIndex, columnIndex);
                        cell.StyleIndex = Convert.ToUInt32(styleIndex6_11_Fore_FFF_bold_Back_888);
                        UpdateCellText(cell, column.ColumnDisplay);

                        columnIndex++;
                    }
                    else
                    {
                        notAddedColumns++;
                    }
                }
                if (newSheetColumns)
                {
                    // Columns must precede SheetData in the worksheet's schema order, hence
                    // position 0.
                    firstWorksheet.InsertAt(sheetColumns, 0);
                }

                string mergeRange2 = GetRangeName(rowIndex, 1, rowIndex, normalColumns.Count - notAddedColumns);

                // Data starts on the row after the header.
                rowIndex++;

                //***************************
                //***************************

                int rowCount = columns.Count;

                // Alternates per item, so the first item uses the "00FFFFFF" fill format and the
                // second the "00C4C4C4" one, and so on.
                bool useAlternate = false;

                // From here progress counts items rather than setup steps. The item count is read
                // once.
                int totalRows = HtmlList.GetRowCount();
                ThreadReporter.DoReport(threadReporter, 0, totalRows, "Adding Rows");
                if (ThreadReporter.GetIsCancelled(threadReporter))
                {
                    return null;
                }
                for (int outerRowCounter = 0; outerRowCounter < totalRows; outerRowCounter++)
                {
                    object curRow = HtmlList.GetRowObject(outerRowCounter);
                    // Here columnIndex is zero-based and counts every normal column. It is the
                    // index passed to GetDisplay, and the cell column is columnIndex + 1.
                    columnIndex = 0;
                    notAddedColumns = 0;
                    // Creates the row and its column-A cell at the start of every item, before any
                    // data cell is placed.
                    Cell dummyCell = GetCell(firstWorksheet, rowIndex, columnIndex + 1);

                    foreach (HtmlList.Interfaces.HtmlColumn column in normalColumns)
                    {
                        if (column.Width > 0)
                        {
                            cell = GetCell(firstWorksheet, rowIndex, columnIndex + 1);
                            // A null display string makes the line-break Replace in UpdateCellText
                            // throw, which ends generation through the catch block.
                            UpdateCellText(cell, HtmlList.GetDisplay(curRow, columnIndex));

                            if (useAlternate)
                            {
                                cell.StyleIndex = Convert.ToUInt32(styleIndex3_11_Fore_0_Back_C4C4C4);
                            }
                            else
                            {
                                cell.StyleIndex = Convert.ToUInt32(styleIndex4_11_Fore_0_Back_FFF);
                            }
                        }
                        else
                        {
                            notAddedColumns++;
                        }
                        columnIndex++;
                    }

                    // columnIndex continues past the normal columns, so full-row columns read
                    // their displays at the following indexes.
                    foreach (HtmlList.Interfaces.HtmlColumn column in fullRowColumns)
                    {
                        string fullRowDisplay = HtmlList.GetDisplay(curRow, columnIndex);
                        // The column caption prefixes the value as "Caption: value". An empty
                        // value clears the whole string, so that column adds no row.
                        string finalFullRowDisplay = column.ColumnDisplay + ": " + fullRowDisplay;
                        if (string.IsNullOrEmpty(fullRowDisplay))
                        {
                            finalFullRowDisplay = "";
                        }
                        // Each pass writes one line of the text into its own row and keeps the
                        // rest. For example, caption "Notes" with value "x\ny" produces a row
                        // "Notes: x" and then a row "y".
                        while (!string.IsNullOrEmpty(finalFullRowDisplay))
                        {
                            rowIndex++;

                            // The merge covers the visible columns. Six normal columns with one of
                            // width 0 give column A through E.
                            mergeRange2 = GetRangeName(rowIndex, 1, rowIndex, normalColumns.Count - notAddedColumns);

                            MergeRange(document, firstWorksheet, mergeRange2);

                            Cell cell3 = GetCell(firstWorksheet, rowIndex, 1);

                            // Full-row lines take the same alternating fill as their item's cells.
                            if (useAlternate)
                            {
                                cell3.StyleIndex = Convert.ToUInt32(styleIndex3_11_Fore_0_Back_C4C4C4);
                            }
                            else
                            {
                                cell3.StyleIndex = Convert.ToUInt32(styleIndex4_11_Fore_0_Back_FFF);
                            }

                            string nextFullRowDisplay;
                            finalFullRowDisplay = UpdateCellText(cell3, finalFullRowDisplay, true, out nextFullRowDisplay);

                            // The height is measured from the line actually written, at 11 points
                            // over the scaled total width, so a long line that wraps gets a taller
                            // row.
                            double rowHeight = CalculateRowHeight(nextFullRowDisplay, 11, totalWidth);
                            AdjustRowHeight(document, firstWorksheet, rowIndex, rowHeight);
                        }
                        columnIndex++;
                    }

                    // The while loop has already advanced rowIndex once per written line. This
                    // step moves past the last of them, so the next item starts on a fresh row.
                    if (fullRows > 0)
                    {
                        rowIndex++;
                    }

                    useAlternate = !useAlternate;
                    // Reports progress after each item and stops early, returning null, if the
                    // reporter was cancelled.
                    ThreadReporter.DoReport(threadReporter, outerRowCounter + 1, totalRows, "Adding Rows");
                    if (ThreadReporter.GetIsCancelled(threadReporter))
                    {
                        return null;
                    }
                }

                ThreadReporter.DoReport(threadReporter, totalRows, totalRows, "Completing");

                // Saves the workbook part. The worksheet and style parts were saved as they
                // changed, and Close below writes the package.
                workbookPart.Workbook.Save();
                success = true;
                return null;
            }
            catch (Exception ex)
            {
                // Any exception is shown in a message box and the method returns null.
                // Exception.Source holds the name of the application or object that raised the
                // exception.
                MessageBox.Show("Error: " + ex.Message + " Line: " + ex.Source, "Error");
                return null;
            }
            finally
            {
                // clean up
                if (document != null)
                {
                    // Closing writes the package and releases the temp file. This runs before
                    // Process.Start so the opened file is complete and not held by this process.
                    document.Close();
                }
                if (success)
                {
                    // With shell execution, the file opens in whatever application is associated
                    // with .xlsx.
                    Process.Start(new ProcessStartInfo(docName) { UseShellExecute = true });
                }
            }
        }

        private static void ValidateOpenXml(string fileName)
        {

            // Results go to the file's name plus ".error". The file is appended to, so repeated
            // runs accumulate, each numbering its errors from 1.
            using (var sw = System.IO.File.AppendText(fileName + ".error"))
            {
                try
                {
                    OpenXmlValidator validator = new OpenXmlValidator();
                    int count = 0;
                    // Opens the spreadsheet for editing and reports each schema error with its
                    // description, XPath and part URI.
                    foreach (var error in validator.Validate(SpreadsheetDocument.Open(fileName, true)))
                    {
                        count++;
                        sw.WriteLine("Error " + count.ToString());
                        sw.WriteLine("Description: " + error.Description);
                        sw.WriteLine("Path: " + error.Path.XPath);
                        sw.WriteLine("Part: " + error.Part.Uri?.ToString());
                        sw.WriteLine("-------------------------------------------");
                    }
                }
                catch (Exception ex)
                {
                    // Failures to open or validate are written to the same error file, not thrown.
                    sw.WriteLine(ex.Message);
                }
                sw.Flush();
            }
        }

        /// <summary>
        /// Writes one sheet per list, taking titles and subtitles at the same positions as the
        /// lists. If either string list is shorter, indexing throws and is caught, so the method
        /// returns null. Nothing is reported to the ThreadReporter and the file is not opened.
        /// </summary>
        public static object ToExcel(List<HtmlList.Interfaces.IHtmlList> HtmlLists, bool drawBorders, bool isLandscape, List<string> titles, List<string> subTitles, System.Drawing.Image image, ThreadReporter threadReporter)
        {
            SpreadsheetDocument document = null;
            Sheet firstSheet;
            Worksheet firstWorksheet;
            try
            {

                string docName = PathHelper.GetTempFileName("xlsx", false);
                WorksheetPart createdWorksheetPart;
                document = CreateSpreadsheetWorkbook(docName, out createdWorksheetPart);

                WorkbookPart workbookPart = document.WorkbookPart;

                firstSheet = document.WorkbookPart.Workbook.Descendants<Sheet>().First();
                firstWorksheet = ((WorksheetPart)document.WorkbookPart.GetPartById(firstSheet.Id)).Worksheet;

                // The orientation chosen here is reused for every later sheet.
                PageSetup pageSetup = firstWorksheet.Descendants<PageSetup>().FirstOrDefault();
                OrientationValues ov = OrientationValues.Portrait;
                if (pageSetup == null)
                {
                    pageSetup = new PageSetup();
                    if (isLandscape)
                    {
                        ov = OrientationValues.Landscape;
                    }
                    else
                    {
                        ov = OrientationValues.Portrait;
                    }
                    pageSetup.Orientation = ov;
                    firstWorksheet.AppendChild(pageSetup);
                }

                // want to set all of these for each page but for that I need to repeat anything after this point so this has to be an external method.
                FixPageSetup(document, firstWorksheet, ov);


                // FixPageSetup has just added margins and print options to the first sheet. Each
                // later sheet gets the same treatment when it is created inside the loop.
                for (int sheetCounter = 0; sheetCounter < HtmlLists.Count; sheetCounter++)
                {

                    HtmlList.Interfaces.IHtmlList HtmlList = HtmlLists[sheetCounter];
                    string title = titles[sheetCounter];
                    string subTitle = subTitles[sheetCounter];

                    // Sheets after the first get their own part and a Sheet entry numbered
                    // sheetCounter + 1, named "sheet2", "sheet3" and so on. firstWorksheet is
                    // re-pointed, so everything below writes to the new sheet.
                    if (sheetCounter > 0)
                    {
                        WorksheetPart nextWorksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                        nextWorksheetPart.Worksheet = new Worksheet(new SheetData());
                        workbookPart.Workbook.GetFirstChild<Sheets>().Append(new Sheet()
                        {
                            Id = workbookPart.GetIdOfPart(nextWorksheetPart),
                            SheetId = Convert.ToUInt32(sheetCounter + 1),
                            Name = "sheet" + (sheetCounter + 1)
                        });
                        firstWorksheet = nextWorksheetPart.Worksheet;
                        // A PageSetup is appended first because FixPageSetup inserts its elements
                        // before the existing PageSetup and sets fields on it. It would throw
                        // without one.
                        firstWorksheet.AppendChild(new PageSetup() { Orientation = ov });
                        FixPageSetup(document, firstWorksheet, ov);
                    }

                    // ***********************
                    // Start Adding to Excel
                    int rowIndex = 1;
                    int columnIndex = 1;

                    List<HtmlList.Interfaces.HtmlColumn> columns = HtmlList.GetColumns();
                    List<HtmlList.Interfaces.HtmlColumn> fullRowColumns;
                    List<HtmlList.Interfaces.HtmlColumn> normalColumns = GetNormalColumns(columns, out fullRowColumns);


                    //***************************
                    //***************************
                    // Merge Cells
                    // +++++++++++++++  MERGING  +++++++++++++++          
                    //Can only merge colums on the top page.
                    //Can specify on same page by rows such as A3 to F3 or A3:F3
                    //Or can denote larger merges by rows, such as A3:D5 (A3 to D5)
                    string mergeRange = GetRangeName(rowIndex, 1, rowIndex, normalColumns.Count / 2);
                    // Same half-width title merge as the single-list version, starting at row 1 of
                    // the current sheet.
                    MergeRange(document, firstWorksheet, mergeRange);

                    // ++++++++++++++  THE MAGIC HAPPENS HERE  ++++++++++++++
                    int attentionStyle = GetStylesIndex(document, false, 10, "00000000", "FFFFFF00");
                    int titleStyle = GetStylesIndex(document, true, 12, "00000000", "FFFFFF00");

                    Cell cell = GetCell(firstWorksheet, rowIndex, columnIndex);
                    cell.StyleIndex = Convert.ToUInt32(titleStyle);
                    UpdateCellText(cell, title);
                    rowIndex++;

                    mergeRange = GetRangeName(rowIndex, 1, rowIndex, normalColumns.Count / 2);
                    MergeRange(document, firstWorksheet, mergeRange);

                    cell = GetCell(firstWorksheet, rowIndex, columnIndex);
                    cell.StyleIndex = Convert.ToUInt32(titleStyle);
                    UpdateCellText(cell, subTitle);
                    rowIndex++;

                    // The date row uses the title format but is not merged.
                    cell = GetCell(firstWorksheet, rowIndex, columnIndex);
                    cell.StyleIndex = Convert.ToUInt32(titleStyle);
                    UpdateCellText(cell, DateTime.Now);
                    rowIndex++;

                    rowIndex++;
                    rowIndex++;

                    //***************************
                    //***************************
                    HtmlList.Interfaces.HtmlColumn lastNormalColumn = GetLastColumn(columns);
                    HtmlList.Interfaces.HtmlColumn biggestColumn = GetLargestColumn(columns);
                    int fullRows = fullRowColumns.Count;

                    double totalWidth = 0;
                    double pixWidth = 1;
                    foreach (HtmlList.Interfaces.HtmlColumn column in normalColumns)
                    {
                        totalWidth += column.Width;
                    }
                    // Same scaling as the single-list version: visible columns fill 1100 pixels in
                    // landscape and 900 in portrait.
                    if (isLandscape)
                    {
                        pixWidth = 1100 / totalWidth;
                    }
                    else
                    {
                        pixWidth = 900 / totalWidth;
                    }
                    totalWidth = 0;
                    int notAddedColumns = 0;
                    foreach (HtmlList.Interfaces.HtmlColumn column in normalColumns)
                    {
                        TextHorizontalAlignmentValues hAlign = GetAlignStyle(column.Alignment);
                        totalWidth += (column.Width * pixWidth);
                        // The Columns element is looked up for every column. It is created at
                        // position 0, ahead of SheetData, when the first visible column needs it.
                        DocumentFormat.OpenXml.Spreadsheet.Columns sheetColumns = firstWorksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.Columns>();

                        if (column.Width > 0)
                        {
                            DoubleValue width = new DoubleValue(GetExcelWidth(column.Width * pixWidth));
                            Column col = new Column()
                            {
                                Min = Convert.ToUInt32(columnIndex),
                                Max = Convert.ToUInt32(columnIndex),
                                Width = width,
                                CustomWidth = true
                            };
                            if (sheetColumns == null)
                            {
                                // InsertAt returns the inserted element, so later columns append
                                // to it.
                                sheetColumns = firstWorksheet.InsertAt(new DocumentFormat.OpenXml.Spreadsheet.Columns(), 0);
                            }
                            sheetColumns.Append(col);

                            cell = GetCell(firstWorksheet, rowIndex, columnIndex);
                            // Header captions on these sheets also use the 12-point bold title
                            // format.
                            cell.StyleIndex = Convert.ToUInt32(titleStyle);
                            UpdateCellText(cell, column.ColumnDisplay);

                            columnIndex++;
                        }
                        else
                        {
                            notAddedColumns++;
                        }
                    }
                    string mergeRange2 = GetRangeName(rowIndex, 1, rowIndex, normalColumns.Count - notAddedColumns);

                    rowIndex++;

                    //***************************
                    //***************************

                    int rowCount = columns.Count;

                    bool useAlternate = false;

                    // The item count is re-read on every iteration.
                    for (int outerRowCounter = 0; outerRowCounter < HtmlList.GetRowCount(); outerRowCounter++)
                    {
                        object curRow = HtmlList.GetRowObject(outerRowCounter);
                        columnIndex = 0;
                        notAddedColumns = 0;
                        Cell dummyCell = GetCell(firstWorksheet, rowIndex, columnIndex + 1);

                        foreach (HtmlList.Interfaces.HtmlColumn column in normalColumns)
                        {
                            // Data cells get no StyleIndex, so they use cell format 0. In this
                            // workbook that is the first format appended, the 10-point plain one
                            // created for the first sheet.
                            if (column.Width > 0)
                            {
                                cell = GetCell(firstWorksheet, rowIndex, columnIndex + 1);
                                UpdateCellText(cell, HtmlList.GetDisplay(curRow, columnIndex));
                            }
                            else
                            {
                                notAddedColumns++;
                            }
                            columnIndex++;
                        }

                        foreach (HtmlList.Interfaces.HtmlColumn column in fullRowColumns)
                        {
                            string fullRowDisplay = HtmlList.GetDisplay(curRow, columnIndex);
                            string finalFullRowDisplay = column.ColumnDisplay + ": " + fullRowDisplay;
                            if (string.IsNullOrEmpty(fullRowDisplay))
                            {
                                finalFullRowDisplay = "";
                            }
                            while (!string.IsNullOrEmpty(finalFullRowDisplay))
                            {
                                rowIndex++;

                                mergeRange2 = GetRangeName(rowIndex, 1, rowIndex, normalColumns.Count - notAddedColumns);

                                MergeRange(document, firstWorksheet, mergeRange2);

                                Cell cell3 = GetCell(firstWorksheet, rowIndex, 1);

                                // Only full-row lines of alternate items get the 10-point format
                                // of the current sheet. The other lines keep the default format 0.
                                if (useAlternate)
                                {
                                    cell3.StyleIndex = Convert.ToUInt32(attentionStyle);
                                }

                                string nextFullRowDisplay;
                                finalFullRowDisplay = UpdateCellText(cell3, finalFullRowDisplay, true, out nextFullRowDisplay);

                                double rowHeight = CalculateRowHeight(nextFullRowDisplay, 11, totalWidth);
                                AdjustRowHeight(document, firstWorksheet, rowIndex, rowHeight);

                            }
                            columnIndex++;
                        }

                        if (fullRows > 0)
                        {
                            rowIndex++;
                        }

                        useAlternate = !useAlternate;
                    }

                }

                // Returns the first sheet's Sheet element. The finally block closes the document
                // before the caller receives it.
                return firstSheet;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message + " Line: " + ex.Source, "Error");
                return null;
            }
            finally
            {
                if (document != null)
                {
                    // Closing writes the file, which stays at its temp path.
                    document.Close();
                }
            }
        }

        private static void FixPageSetup(SpreadsheetDocument document, Worksheet firstWorksheet, OrientationValues orientation)
        {
            // Margins are in inches, as SpreadsheetML defines them.
            PageMargins pageMargins = new PageMargins();
            pageMargins.Left = ((DoubleValue)(0.45D));
            pageMargins.Right = ((DoubleValue)(0.45D));
            pageMargins.Top = ((DoubleValue)(0.5D));
            pageMargins.Bottom = ((DoubleValue)(0.5D));
            pageMargins.Header = ((DoubleValue)(0.3D));
            pageMargins.Footer = ((DoubleValue)(0.3D));
            // Inserted before the sheet's PageSetup. A sheet whose only PageSetup is nested deeper
            // is not handled, since Descendants could return it while InsertBefore expects a
            // direct child.
            firstWorksheet.InsertBefore(pageMargins, firstWorksheet.Descendants<PageSetup>().FirstOrDefault());

            PrintOptions printOptions = new PrintOptions();
            printOptions.GridLines = ((BooleanValue)(false));
            printOptions.Headings = ((BooleanValue)(false));
            printOptions.HorizontalCentered = ((BooleanValue)(false));
            printOptions.VerticalCentered = ((BooleanValue)(false));
            // Placed before the margins, giving print options, margins and page setup in that
            // order, as the schema requires.
            firstWorksheet.InsertBefore(printOptions, pageMargins);

            // A sheet without a PageSetup makes the assignments below throw a
            // NullReferenceException.
            PageSetup pageSetup = firstWorksheet.Descendants<PageSetup>().FirstOrDefault();
            pageSetup.BlackAndWhite = ((BooleanValue)(false));
            pageSetup.CellComments = CellCommentsValues.None;
            pageSetup.Draft = ((BooleanValue)(false));
            pageSetup.FirstPageNumber = ((UInt32Value)(1u));
            pageSetup.PageOrder = PageOrderValues.DownThenOver;
            pageSetup.Scale = ((UInt32Value)(0u));
            pageSetup.FitToHeight = ((UInt32Value)(0u));
            // FitToWidth 1 with FitToHeight 0 asks for one page wide and as many pages tall as
            // needed.
            pageSetup.FitToWidth = ((UInt32Value)(1u));
            pageSetup.PaperSize = ((UInt32Value)(1u));
            pageSetup.Errors = PrintErrorValues.Displayed;

        }
        public static bool ExcelInstalled {
            get {
                // Checks whether a COM class is registered under the "Excel.Application" ProgID.
                // This runs on every access and creates no instance.
                Type officeType = Type.GetTypeFromProgID("Excel.Application");
                return officeType != null;
            }
        }

        #endregion

        /// <summary>
        /// Public and static, so a change affects every later caller in the process.
        /// </summary>
        public static bool IncludeHeaderImage = true;

        /// <summary>
        /// Backing field for RepeatHeaders, false until a caller sets it.
        /// </summary>
        private static bool repeatHeaders = false;
    }
}
