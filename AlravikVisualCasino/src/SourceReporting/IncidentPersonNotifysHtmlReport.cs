/*
 * Presents notification attempts through IHtmlList as an HTML table with four columns: who was
 * notified, the person it concerned, the send date and the attempt status. The status text is
 * computed for every cell. A null row, or a column index outside 0 to 3, yields an empty string.
 */
using System;
using System.Collections.Generic;
using GalnoBex.HtmlList;
using GalnoBex.HtmlList.Interfaces;
using Alravik.VisualCasino;
using System.Windows.Forms;

namespace Alravik.VisualCasino.SourceReporting
{
	class IncidentPersonNotifysHtmlReport : IHtmlList
	{
		private List<BL.IncidentPersonNotify> IncidentPersonNotifys;
		
		public IncidentPersonNotifysHtmlReport(List<BL.IncidentPersonNotify> IncidentPersonNotifys)
		{
			this.IncidentPersonNotifys = IncidentPersonNotifys;
		}

		public List<HtmlColumn> GetColumns()
		{
			return new List<HtmlColumn>()
			{
				new HtmlColumn("Notified Employee", 300, 0, HorizontalAlignment.Left),
				new HtmlColumn("Regarding Employee", 275, 0, HorizontalAlignment.Left),
				new HtmlColumn("Date Sent", 150, 0, HorizontalAlignment.Left),
                new HtmlColumn("Status", 100, 0, HorizontalAlignment.Left)
            };
        }

		public int GetRowCount()
		{
			return IncidentPersonNotifys.Count;
		}

		public object GetRowObject(int rowIndex)
		{
			return IncidentPersonNotifys[rowIndex];
		}
		public string GetDisplay(object rowObject, int columnIndex)
		{
			BL.IncidentPersonNotify v = (BL.IncidentPersonNotify)rowObject;
			if (v == null)
			{
				return "";
			}
            string notifyStatus = BL.NoticeEnums.NotifyAttemptStatusToName(v.NotifyAttemptStatus);
            // For failed attempts the stored failure reason is appended after " - " to the status
            // name.
            if (v.NotifyAttemptStatus.Equals(BL.NotifyAttemptStatus.Failed))
            {
                notifyStatus = notifyStatus + " - " + v.NotifyFailureReason;
            }
            switch (columnIndex)
			{
				case 0:
					return v.NotifyPersonDisplayName;
				case 1:
					// Combines the first, middle and last name through PrettyName.
					return Renronia.Toolkit.PrettyName(v.PersonFirstName, v.PersonMiddleName, v.PersonLastName);
				case 2:
					return BL.VisualCasinoToolkit.DateTimeFormatter(v.NotifyAttemptDate);
				case 3:
					return notifyStatus;
				
				default:
					return "";
			}
		}
	}

}
