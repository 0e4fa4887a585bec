/*
 * Turns the rows of a WinForms ListView into a ReportViewer report by rewriting an embedded RDLC
 * template to fit the list's column count, alignment and widths, then binding the rows and a title
 * block to it. The constructor copies every item into GenericReport rows. ModifyRdlcXml then loads
 * the template, lets BeforeModifyRdlc subscribers edit it, clones the template cells and columns,
 * and scales their widths. It reloads the result into reportViewer1 with fresh data sources.
 * DisplayReport shows one form embedded or as a dialog, while DisplayPdf and DisplayExcel render
 * it to a temp file and open that. A null GenericReportBindingSource.DataSource marks an empty
 * report, which Show and ShowDialog refuse to display.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Reporting.WinForms;
using System.Xml;

namespace Renronia.Reporting {
    public partial class ListviewReportForm : Form {

		public const string imageHeaderName = "imageHeaderTitle";

		public const string titleHeaderName = "textboxTitle";

		/// <summary>
		/// Taken from the first row's ColumnCount, or 0 when there are no rows; it sets how many
		/// cell and column copies ModifyRdlcXml makes from the single template column.
		/// </summary>
		private int columnCount;
		private ListView listView;
		private List<GenericReport> genericReportList;
		private ReportData reportData;
		/// <summary>
		/// When above zero, AdjustWidths scales column widths against this pixel total instead of
		/// the sum of the ListView's column widths.
		/// </summary>
		private int pixelWidthPerPage;
		private bool rowCanGrow;

        /// <summary>
        /// Set only by the hiding Show and ShowDialog below, so it reads true until one of them has
        /// run with data.
        /// </summary>
        public bool IsEmpty { get { return isEmpty; } }
		private bool isEmpty = true;

		/// <summary>
		/// The order matters: rows and columnCount must be filled before ModifyRdlcXml, which reads
		/// columnCount, rowCanGrow, pixelWidthPerPage and genericReportList while it rebuilds the
		/// definition.
		/// </summary>
		public ListviewReportForm(ListView listView, string title, string subTitle, Image image, int pixelWidthPerPage, bool rowCanGrow) {
            InitializeComponent();

            this.listView = listView;

            reportData = new ReportData(image, title, subTitle);

            genericReportList = new List<GenericReport>(listView.Items.Count);

            this.Text = "Report - " + title;

			// In virtual mode the Items collection has no stored items, so each index up to
			// VirtualListSize is requested from the list view one at a time.
			if (listView.VirtualMode) {
				for (int i = 0; i < listView.VirtualListSize; i++) {
					genericReportList.Add(new ListviewReport(listView.Items[i]));
				}
			}
			else {
				foreach (ListViewItem listViewItem in listView.Items) {
					genericReportList.Add(new ListviewReport(listViewItem));
				}
			}

            if (genericReportList.Count > 0) {
                columnCount = genericReportList[0].ColumnCount;
            }
            else {
                columnCount = 0;
            }
            this.pixelWidthPerPage = pixelWidthPerPage;
            this.rowCanGrow = rowCanGrow;

            // Cleared first so that, when genericReportList is empty, ModifyRdlcXml leaves it null
            // and Show and ShowDialog treat the report as empty.
            GenericReportBindingSource.DataSource = null;
            ModifyRdlcXml();

			Renronia.Controls.ToolStripTextBoxDisposeHelper.CreateToolStripDisposeHelpers(reportViewer1);
        }

		/// <summary>
        /// Display report using current Snap-In container.
        /// </summary>
        /// <example>
        /// ListviewReportForm.DisplayReport(this, listViewItemSearchResults, title);
        /// </example>
        /// <param name="snapInContainer">Pass in 'this'.  Only works if Snap-In is hosting report.</param>
        /// <param name="listView">ListView that contains the report data.</param>
        /// <param name="title">Title of the report.</param>
        /// <param name="subTitle">Subtitle of the report.</param>
        /// <param name="image">Image displayed at the top of the report.</param>
        public static void DisplayReport(Control snapInContainer, ListView listView, string title, string subTitle, Image image) {
			DisplayReport(snapInContainer, listView, title, subTitle, image, 0, false);
		}

		/// <summary>
        /// Display report using current Snap-In container.
        /// </summary>
        /// <example>
        /// ListviewReportForm.DisplayReport(this, listViewItemSearchResults, title);
        /// </example>
        /// <param name="snapInContainer">Pass in 'this'.  Only works if Snap-In is hosting report.</param>
        /// <param name="listView">ListView that contains the report data.</param>
        /// <param name="title">Title of the report.</param>
        /// <param name="subTitle">Subtitle of the report.</param>
        /// <param name="image">Image displayed at the top of the report.</param>
        /// <param name="pixelWidthPerPage">forces column count break if pixel width exceeds this value.</param>
        /// <param name="rowCanGrow">flags printed rows to grow in height if row is longer than single row height.</param>
        public static void DisplayReport(Control snapInContainer, ListView listView, string title, string subTitle, Image image, int pixelWidthPerPage, bool rowCanGrow) {
            // The using block disposes the form on return, so in the embedded case it is detached
            // and made top-level again before that happens.
            using (var form = new ListviewReportForm(listView, title, subTitle, image, pixelWidthPerPage, rowCanGrow)) {
                // With a container, the form is shown as a borderless child control; the base Show
                // runs only when there is data, and it sets IsEmpty either way.
                if (snapInContainer != null) {
                    form.TopLevel = false;
                    form.FormBorderStyle = FormBorderStyle.None;
                    snapInContainer.Controls.Add(form);
                    form.Parent = snapInContainer;
                    form.Show();
                    if (!form.IsEmpty) {
                        // If the container is itself a Form, that form is run modally with the
                        // report's title and blocks here until closed; for any other control the
                        // report is detached straight away.
                        var hostingForm = snapInContainer as Form;
                        if (hostingForm != null) {
                            hostingForm.Text = form.Text;
                            hostingForm.Shown += snapInForm_Shown;
                            hostingForm.ShowDialog();
                        }
                        snapInContainer.Controls.Remove(form);
                        form.Parent = null;
                        form.TopLevel = true;
                    }
                }
                else {
                    form.ShowDialog();
                }
            }
        }

        private static void snapInForm_Shown(object sender, EventArgs e) {
            // Takes the hosting form's first child control as the report form, docks it to fill
            // the host and shows it again once the host is on screen.
            var reportForm = (sender as Form).Controls[0] as Form;
            reportForm.Dock = DockStyle.Fill;
            reportForm.Show();
        }

        /// <summary>
        /// Display report as PDF.
        /// </summary>
        /// <param name="listView">ListView with report data.</param>
        /// <param name="title">Title of the report.</param>
        /// <param name="subTitle">Subtitle of the report</param>
        /// <param name="image">Image to be displayed in the report.</param>
        public static void DisplayPdf(ListView listView, string title, string subTitle, Image image) {
			DisplayPdf(listView, title, subTitle, image, 0, false);
		}

		/// <summary>
        /// Display report as PDF.
        /// </summary>
        /// <param name="listView">ListView with report data.</param>
        /// <param name="title">Title of the report.</param>
        /// <param name="subTitle">Subtitle of the report</param>
        /// <param name="image">Image to be displayed in the report.</param>
        /// <param name="pixelWidthPerPage">Number of pixels per pdf page.</param>
        /// <param name="rowCanGrow">flags printed rows to grow in height if row is longer than single row height.</param>
        public static void DisplayPdf(ListView listView, string title, string subTitle, Image image, int pixelWidthPerPage, bool rowCanGrow) {
            // The form is never displayed here; rendering works from the definition and data
            // already loaded by the constructor.
            using (var form = new ListviewReportForm(listView, title, subTitle, image, pixelWidthPerPage, rowCanGrow)) {
                Warning[] warnings;
                string[] streamids;
                string mimeType;
                string encoding;
                string extension;
                byte[] bytes = form.reportViewer1.LocalReport.Render("PDF", null, out mimeType, out encoding, out extension, out streamids, out warnings);
                // A random name is used, with the renderer's extension added. The export is
                // written to the user's temp folder.
                string filename = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + "." + extension);
                File.WriteAllBytes(filename, bytes);
                // UseShellExecute hands the file to the shell, which opens it with whatever
                // program is registered for its extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filename) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Display report as Excel.
        /// </summary>
        /// <param name="listView">ListView with report data.</param>
        /// <param name="title">Title of the report.</param>
        /// <param name="subTitle">Subtitle of the report</param>
        /// <param name="image">Image to be displayed in the report.</param>
        public static void DisplayExcel(ListView listView, string title, string subTitle, Image image) {
			DisplayExcel(listView, title, subTitle, image, 0, false);
		}

		/// <summary>
        /// Display report as Excel.
        /// </summary>
        /// <param name="listView">ListView with report data.</param>
        /// <param name="title">Title of the report.</param>
        /// <param name="subTitle">Subtitle of the report</param>
        /// <param name="image">Image to be displayed in the report.</param>
        /// <param name="pixelWidthPerPage">Number of pixels per  page.</param>
        /// <param name="rowCanGrow">flags printed rows to grow in height if row is longer than single row height.</param>
		public static void DisplayExcel(ListView listView, string title, string subTitle, Image image, int pixelWidthPerPage, bool rowCanGrow) {
            using (var form = new ListviewReportForm(listView, title, subTitle, image, pixelWidthPerPage, rowCanGrow)) {
                Warning[] warnings;
                string[] streamids;
                string mimeType;
                string encoding;
                string extension;
                byte[] bytes = form.reportViewer1.LocalReport.Render("Excel", null, out mimeType, out encoding, out extension, out streamids, out warnings);
                // The random name loses its own extension and gets the renderer's, so the file
                // opens as a spreadsheet.
                string filename = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + "." + extension);
                File.WriteAllBytes(filename, bytes);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filename) { UseShellExecute = true });
            }
        }

        /// <summary>
        /// Sets the text alignment of a header and value cell pair from the ListView column shown
        /// at columnIndex, then sets CanGrow on the value cell from rowCanGrow. An alignment
        /// outside the three handled cases leaves the template text as it was.
        /// </summary>
        private void ModifyNode(XmlDocument doc, XmlNamespaceManager nsmgr, ref XmlNode columnNode, ref XmlNode valueNode, int columnIndex) {
            var alignment = ColumnAlignment(columnIndex);
            switch (alignment) {
                case HorizontalAlignment.Center:
                    columnNode.SelectSingleNode("//rd:TextAlign", nsmgr).InnerText = "Center";
                    valueNode.SelectSingleNode("//rd:TextAlign", nsmgr).InnerText = "Center";
                    break;
                case HorizontalAlignment.Left:
                    columnNode.SelectSingleNode("//rd:TextAlign", nsmgr).InnerText = "Left";
                    valueNode.SelectSingleNode("//rd:TextAlign", nsmgr).InnerText = "Left";
                    break;
                case HorizontalAlignment.Right:
                    columnNode.SelectSingleNode("//rd:TextAlign", nsmgr).InnerText = "Right";
                    valueNode.SelectSingleNode("//rd:TextAlign", nsmgr).InnerText = "Right";
                    break;
            }
            if (rowCanGrow) {
                valueNode.SelectSingleNode("//rd:CanGrow", nsmgr).InnerText = "true";
            }
            else {
                valueNode.SelectSingleNode("//rd:CanGrow", nsmgr).InnerText = "false";
            }
        }

        /// <summary>
        /// Repeats the designer's data source wiring after reportViewer1.Reset and the reload of
        /// the definition, using the same dataset names the RDLC refers to, so the rebuilt report
        /// still finds its data.
        /// </summary>
        private void ReInitializeComponent() {
            ReportDataSource genericReportDataSource = new ReportDataSource();
            ReportDataSource reportDataDataSource = new ReportDataSource();
            ((ISupportInitialize)GenericReportBindingSource).BeginInit();
            ((ISupportInitialize)ReportDataBindingSource).BeginInit();
            GenericReportBindingSource.DataSource = typeof(GenericReport);
            ReportDataBindingSource.DataSource = typeof(ReportData);
            genericReportDataSource.Name = "Renronia_Reporting_GenericReport";
            genericReportDataSource.Value = GenericReportBindingSource;
            reportDataDataSource.Name = "Renronia_Reporting_ReportData";
            reportDataDataSource.Value = ReportDataBindingSource;
            reportViewer1.LocalReport.DataSources.Add(genericReportDataSource);
            reportViewer1.LocalReport.DataSources.Add(reportDataDataSource);
            ((ISupportInitialize)GenericReportBindingSource).EndInit();
            ((ISupportInitialize)ReportDataBindingSource).EndInit();
        }

        private void ModifyRdlcXml() {
            // The rd prefix is bound to the RDL 2005 report-definition namespace, the default
            // namespace of the template elements, so XPath needs it to match them.
            const string ns = "http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition";
            const string startColumnName = "StartColumn0";
            const string startValueName = "StartValue0";

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(reportViewer1.LocalReport.ReportEmbeddedResource)) {
                XmlDocument doc = new XmlDocument();
                doc.Load(stream);

                DoBeforeModifyRdlc(doc);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("rd", ns);

                #region Add columns and values based on column counts

                // Each template header cell is named StartColumn0 and each value cell StartValue0;
                // a document may hold more than one such pair, matched by their position in the
                // two lists.
                XmlNodeList columnList = doc.SelectNodes("//*[@Name='" + startColumnName + "']");
                XmlNodeList valueList = doc.SelectNodes("//*[@Name='" + startValueName + "']");

                for (int count = 0; count < columnList.Count; count++) {
                    XmlNode columnNode = columnList[count];
                    XmlNode valueNode = valueList[count];
                    // Copying starts at 1 because the template cell itself serves as column 0. For
                    // example, with columnCount 4, index runs 1 to 3 and three copies are appended
                    // for each template pair.
                    const int i = 1;
                    for (int index = i; index < columnCount; index++) {
                        // When the named element sits two levels inside a TableCell, the whole
                        // cell is cloned, renamed, pointed at its own field and aligned; otherwise
                        // only the named element is cloned and renamed beside the original.
                        if (columnNode.ParentNode.ParentNode.Name == "TableCell") {
                            XmlNode newCellNode = columnNode.ParentNode.ParentNode.Clone();
                            XmlNode newValueNode = valueNode.ParentNode.ParentNode.Clone();
                            // Dropping the last character of StartColumn0 and appending the index
                            // gives names such as StartColumn3 and, for values, StartValue3, with
                            // fields Fields!Column3 and Fields!Value3.
                            newCellNode.SelectSingleNode("//@Name[.='" + startColumnName + "']").Value = startColumnName.Substring(0, startColumnName.Length - 1) + index.ToString();
                            newValueNode.SelectSingleNode("//@Name[.='" + startValueName + "']").Value = startValueName.Substring(0, startValueName.Length - 1) + index.ToString();
                            newCellNode.SelectSingleNode("//rd:Value", nsmgr).InnerText = "=Fields!Column" + index.ToString() + ".Value";
                            newValueNode.SelectSingleNode("//rd:Value", nsmgr).InnerText = "=Fields!Value" + index.ToString() + ".Value";
                            ModifyNode(doc, nsmgr, ref newCellNode, ref newValueNode, index);
                            columnNode.ParentNode.ParentNode.ParentNode.AppendChild(newCellNode);
                            valueNode.ParentNode.ParentNode.ParentNode.AppendChild(newValueNode);
                        }
                        else {
                            XmlNode newCellNode = columnNode.Clone();
                            XmlNode newValueNode = valueNode.Clone();
                            newCellNode.Attributes["Name"].Value = startColumnName.Substring(0, startColumnName.Length - 1) + index.ToString();
                            newValueNode.Attributes["Name"].Value = startValueName.Substring(0, startValueName.Length - 1) + index.ToString();
                            columnNode.ParentNode.AppendChild(newCellNode);
                            valueNode.ParentNode.AppendChild(newValueNode);
                        }
                    }
                }
                #endregion

                #region modify properties of starting cells

                {
                    // Only the first template pair is restyled for column 0: it is cloned, aligned
                    // through ModifyNode and swapped in place of the original. Pairs not inside a
                    // TableCell stay as they are.
                    XmlNode columnNode = columnList[0];
                    XmlNode valueNode = valueList[0];
                    if (columnNode.ParentNode.ParentNode.Name == "TableCell") {
                        XmlNode newCellNode = columnNode.ParentNode.ParentNode.Clone();
                        XmlNode newValueNode = valueNode.ParentNode.ParentNode.Clone();
                        ModifyNode(doc, nsmgr, ref newCellNode, ref newValueNode, 0);
                        columnNode.ParentNode.ParentNode.ParentNode.ReplaceChild(newCellNode, columnNode.ParentNode.ParentNode);
                        valueNode.ParentNode.ParentNode.ParentNode.ReplaceChild(newValueNode, valueNode.ParentNode.ParentNode);
                    }
                }

                #endregion

                #region column GUI XML nodes.

                // The first TableColumn is cloned columnCount minus one times so the table has one
                // width entry per column; with columnCount 0 or 1 nothing is added.
                XmlNode width = doc.GetElementsByTagName("TableColumn")[0];
                const int templateColumnCount = 1;
                for (int index = templateColumnCount; index < columnCount; index++) {
                    XmlNode newNode = width.Clone();
                    width.ParentNode.AppendChild(newNode);
                }
                #endregion

                AdjustWidths(doc, nsmgr);

                // The definition is loaded from memory rather than the embedded resource, so the
                // edited copy is the one the viewer renders.
                reportViewer1.Reset();
                using (var ms = new MemoryStream()) {
                    doc.Save(ms);
                    // Save leaves the stream at its end, so it is rewound before the viewer reads
                    // it.
                    ms.Position = 0;
                    reportViewer1.LocalReport.LoadReportDefinition(ms);
                    ReInitializeComponent();

                    // Rebinding the data sources here is what makes the report viewer pick up the new schema.
                    GenericReportBindingSource.DataSource = null;
                    // Left null for an empty list, which is how the display methods detect an
                    // empty report.
                    if (genericReportList.Count > 0) {
                        GenericReportBindingSource.DataSource = genericReportList;
                    }
                    ReportDataBindingSource.DataSource = reportData;
                }
            }
        }

		/// <summary>
		/// Static, so one subscription applies to every report built afterwards; handlers receive
		/// the loaded XmlDocument as sender and may edit it before any cells are cloned.
		/// </summary>
		public static event EventHandler BeforeModifyRdlc;

		private static void DoBeforeModifyRdlc(XmlDocument doc) {
			if (BeforeModifyRdlc != null) {
                BeforeModifyRdlc(doc, EventArgs.Empty);
            }
		}

		/// <summary>
		/// Looks only at the first item's subitem in that column and returns false when the list
		/// has no items.
		/// </summary>
		public bool IsBold(int column) {
            return listView.Items.Count > 0 && listView.Items[0].SubItems[column].Font.Bold;
		}

		/// <summary>
		/// Matches on DisplayIndex, the on-screen order, not on the position in Columns; if the
		/// user dragged the third column to the front, ColumnAlignment(0) returns that column's
		/// alignment. No match gives Left.
		/// </summary>
		public HorizontalAlignment ColumnAlignment(int column) {
			ListView.ColumnHeaderCollection cs = listView.Columns;
			foreach (ColumnHeader colHeader in cs) {
				if (colHeader.DisplayIndex == column) {
					return colHeader.TextAlign;
				}
			}
			return HorizontalAlignment.Left;
		}

		/// <summary>
		/// Hides Form.Show instead of overriding it, so the empty check applies only when called
		/// through a ListviewReportForm reference.
		/// </summary>
		public new void Show() {
            if (GenericReportBindingSource.DataSource == null) {
                isEmpty = true;
				return;
			}
            isEmpty = false;
			base.Show();
		}

		/// <summary>
		/// For an empty report this tells the user, records IsEmpty and returns Cancel without
		/// opening the form.
		/// </summary>
		public new DialogResult ShowDialog() {
            if (GenericReportBindingSource.DataSource != null) {
                isEmpty = false;
                return base.ShowDialog();
            }
            MessageBox.Show("Report is empty");
            isEmpty = true;
            return DialogResult.Cancel;
        }

		#region Events

		private void ListviewReportForm_Load(object sender, EventArgs e) {
            reportViewer1.RefreshReport();
        }

        /// <summary>
        /// Switched to print layout after each render so the viewer shows paged output fitted to
        /// the page width.
        /// </summary>
        private void reportViewer1_RenderingComplete(object sender, RenderingCompleteEventArgs e) {
            reportViewer1.SetDisplayMode(DisplayMode.PrintLayout);
            reportViewer1.ZoomMode = ZoomMode.PageWidth;
        }

		/// <summary>
		/// Rendering is cancelled and the handler removed before the viewer is disposed; reportData
		/// is cleaned once, since it is set to null afterwards.
		/// </summary>
		private void ListviewReportForm_FormClosing(object sender, FormClosingEventArgs e) {
			reportViewer1.CancelRendering(-1); 
			reportViewer1.RenderingComplete -= reportViewer1_RenderingComplete;
			reportViewer1.Dispose();
			if (reportData != null) {
                reportData.CleanUp();
                reportData = null;
				listView = null;
			}
		}

		#endregion

		/// <summary>
		/// Shares 9.8 printable inches among the TableColumn nodes by pixel proportion. For
		/// example, with ListView columns 100, 200 and 100 pixels the total is 400, so the middle
		/// column gets 200 / 400 * 9.8 = 4.900in. With pixelWidthPerPage 800 it gets 2.450in
		/// instead, and the total can be wider than a page.
		/// </summary>
		private void AdjustWidths(XmlDocument doc, XmlNamespaceManager nsmgr) {
			int totalWidth = 0;
			foreach(ColumnHeader colHeader in listView.Columns) {
				totalWidth += colHeader.Width;
			}
			const float totalPrintableWidth = 9.8f;
			if (pixelWidthPerPage > 0) {
				totalWidth = pixelWidthPerPage;
			}
			XmlNodeList tableColumnList = doc.GetElementsByTagName("TableColumn");
			int listViewColumnIndex = 0;
			foreach (XmlNode node in tableColumnList) {
				// TableColumn nodes are paired with ListView columns by their position in Columns.
				float newWidthInInches = listView.Columns[listViewColumnIndex++].Width / (float)totalWidth * totalPrintableWidth;
				node.SelectSingleNode("rd:Width", nsmgr).InnerText = newWidthInInches.ToString("0.000") + "in";
			}
		}
	}

	/// <summary>
	/// Adapter that lets any IReportGrid source be passed to the ListView-based display methods.
	/// </summary>
	public class ReportGrid {
		/// <summary>
		/// Convert anything that implements IReportGrid into a ListView that can be used for display in ReportViewer.
		/// </summary>
		/// <param name="reportGrid"></param>
		/// <returns></returns>
		/// <example>
		/// MyTable table = new MyTable();
		/// ListView listView = ReportGrid.GetListView(table);
		/// ListviewReportForm.DisplayReport(this, listView, title, subTitle, image);
		/// </example>
		public static ListView GetListView(IReportGrid reportGrid) {
			// Columns come first so that each row's subitems line up with a header and its width.
			ListView view = new ListView();
			for (int column = 0; column < reportGrid.ColumnCount; column++) {
				ColumnHeader header = new ColumnHeader();
				header.Text = reportGrid.GetColumn(column);
				header.Width = reportGrid.GetWidth(column);
				view.Columns.Add(header);
			}
			for (int row = 0; row < reportGrid.RowCount; row++) {
				ListViewItem item = new ListViewItem();
				for (int column = 0; column < reportGrid.ColumnCount; column++) {
					if (column == 0) {
						// A new ListViewItem already holds one subitem, so column 0 writes into it
						// and later columns are appended.
						item.SubItems[0].Text = reportGrid.GetValue(row, column);
					}
					else {
						item.SubItems.Add(reportGrid.GetValue(row, column));
					}
					if (reportGrid.IsBold(row, column)) {
						// A new Font is built from the subitem's current font with the bold style,
						// since a Font's style cannot be changed in place.
						item.SubItems[column].Font = new Font(item.SubItems[column].Font, FontStyle.Bold);
					}
				}
				view.Items.Add(item);
			}
			return view;
		}
	}
}
