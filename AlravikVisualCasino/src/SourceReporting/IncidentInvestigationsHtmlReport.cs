/*
 * Presents incident investigation notes through IHtmlList as an HTML table with three columns:
 * formatted note date and time, the creator's associate number, and the full comments under an
 * empty header. A null row, or any column index other than 0 to 2, displays as an empty string.
 */
using System.Collections.Generic;
using GalnoBex.HtmlList;
using GalnoBex.HtmlList.Interfaces;
using Alravik.VisualCasino;
using System.Windows.Forms;

namespace Alravik.VisualCasino.SourceReporting
{
	class IncidentInvestigationsHtmlReport : IHtmlList
	{
		private List<BL.IncidentInvestigation> incidentInvestigations;
		
		public IncidentInvestigationsHtmlReport(List<BL.IncidentInvestigation> incidentInvestigations)
		{
			this.incidentInvestigations = incidentInvestigations;
		}

		public List<HtmlColumn> GetColumns()
		{
			return new List<HtmlColumn>()
			{
				new HtmlColumn("Date/Time", 200, 0, HorizontalAlignment.Left),
				new HtmlColumn("Created By", 300, 0, HorizontalAlignment.Left),
				new HtmlColumn("", 500, 1, HorizontalAlignment.Left)
			};
		}

		public int GetRowCount()
		{
			return incidentInvestigations.Count;
		}

		public object GetRowObject(int rowIndex)
		{
			return incidentInvestigations[rowIndex];
		}
		public string GetDisplay(object rowObject, int columnIndex)
		{
			BL.IncidentInvestigation v = (BL.IncidentInvestigation)rowObject;
			if (v == null)
			{
				return "";
			}
			switch (columnIndex)
			{
				case 0:
					return BL.VisualCasinoToolkit.DateTimeFormatterDisplay(v.NoteDate);
				case 1:
					return v.CreatedByUserAssociateNumber;
				case 2:
					return v.LargeComments;
				
				default:
					return "";
			}
		}
	}

}
