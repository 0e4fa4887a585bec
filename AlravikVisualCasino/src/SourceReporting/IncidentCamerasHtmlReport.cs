/*
 * Adapts a list of incident camera records to the IHtmlList interface so they can be rendered as
 * an HTML table of camera number, formatted time and comments. The third column has no header. A
 * null row, or a column index outside 0 to 2, displays as an empty string.
 */
using System.Collections.Generic;
using GalnoBex.HtmlList;
using GalnoBex.HtmlList.Interfaces;
using Alravik.VisualCasino;
using System.Windows.Forms;

namespace Alravik.VisualCasino.SourceReporting
{
	class IncidentCamerasHtmlReport : IHtmlList
	{
		private List<BL.IncidentCamera> incidentCameras;
		
		public IncidentCamerasHtmlReport(List<BL.IncidentCamera> incidentCameras)
		{
			this.incidentCameras = incidentCameras;
		}

		public List<HtmlColumn> GetColumns()
		{
			return new List<HtmlColumn>()
			{
				new HtmlColumn("Camera Number", 200, 0, HorizontalAlignment.Left),
				new HtmlColumn("Time", 300, 0, HorizontalAlignment.Left),
				new HtmlColumn("", 500, 1, HorizontalAlignment.Left)
			};
		}

		public int GetRowCount()
		{
			return incidentCameras.Count;
		}

		public object GetRowObject(int rowIndex)
		{
			return incidentCameras[rowIndex];
		}
		public string GetDisplay(object rowObject, int columnIndex)
		{
			BL.IncidentCamera v = (BL.IncidentCamera)rowObject;
			if (v == null)
			{
				return "";
			}
			switch (columnIndex)
			{
				case 0:
					return v.CameraNumber;
				case 1:
					return BL.VisualCasinoToolkit.TimeFormatterDisplay(v.Time);
				case 2:
					return v.Comments;
				
				default:
					return "";
			}
		}
	}

}
