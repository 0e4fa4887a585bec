/*
 * Exports SIN alerts that match a SQL filter, writing one .mht file per alert into ExportDirectory
 * and reporting through UpdateEvent. DoExport loads the list on one connection with MHT data
 * switched off, then uses a fresh connection for each alert to fetch its children and write its
 * MHT bytes. An alert that fails is added to Errors, and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.Common;
using Renronia;
using Renronia.Data;

namespace Alravik.VisualCasino.BL.ImportExport
{
	public class SinExport
	{
		public event UpdateEventEventHandler UpdateEvent;

		/// <summary>
		/// Raises UpdateEvent and copies back the handler's cancel flag; while the handler sets
		/// IsPaused, it sleeps one second and raises the event again as Paused, returning if every
		/// handler has unsubscribed.
		/// </summary>
		private void DoUpdateEvent(int progress, int total, string statusDisplay, UpdateStatus updateStatus, object tag, ref bool isCancelled)
		{
			if (UpdateEvent == null)
				return;

			var args = new UpdateEventArgs(progress, total, statusDisplay, updateStatus, tag);
			UpdateEvent(this, args);

			isCancelled = args.Cancelled;

			while (args.IsPaused)
			{
				System.Threading.Thread.Sleep(1000);
				if (UpdateEvent == null)
					return;
				args = new UpdateEventArgs(progress, total, statusDisplay, UpdateStatus.Paused, tag);
				UpdateEvent(this, args);
				isCancelled = args.Cancelled;
			}
		}

		private List<string> clearedDirs = new List<string>();

		private string exportDirectory;

		public string ExportDirectory
		{
			get { return exportDirectory; }
			set { exportDirectory = value; }
		}

		#region Errors
		private List<string> errors = new List<string>();

		public List<string> Errors
		{
			get { return errors; }
		} 
		#endregion

		/// <summary>
		/// The where text is appended verbatim between the select list and ORDER BY, so it must be
		/// empty or a valid SQL fragment.
		/// </summary>
		public void DoExport(IDbConnectionFactory factory, string where)
		{
			clearedDirs.Clear();

			int progress = 0;
			int total = 0;

			string statusDisplay = "Starting Export";
			bool isCancelled = false;

			string filename = "";

			errors.Clear();

			DoUpdateEvent(progress, total, statusDisplay, UpdateStatus.Running, null, ref isCancelled);
			if (isCancelled)
				return;

			List<object> sinAlerts;
			DbConnection conn = factory.CreateConnection();
			try
			{
				try
				{
					// This is set on the type rather than on an instance, and it is reset in
					// finally so that a failing query leaves it off.
					SinAlert.ForceNoMHTData = true;
					sinAlerts = DbObject.GetList<SinAlert>(conn, null, SinAlert.GetPropertiesSelectFrom(false)
					                                              + where + @"
ORDER BY SinAlerts.SinAlertNumber");
				}
				finally
				{
					SinAlert.ForceNoMHTData = false;
				}
			}
			finally
			{
				factory.DisposeConnection(conn);
			}

			total = sinAlerts.Count;

			foreach (SinAlert sin in sinAlerts)
			{
				progress++;

				conn = factory.CreateConnection();
				try
				{
					sin.FetchChildren(conn, null);
					filename = GetFileName(sin);
					sin.ObtainMhtData = true;
					byte[] mhtBytes = sin.GetMhtBytes(conn, null);
					// WriteAllBytes replaces any existing file, so exporting the same alert twice
					// on the same day overwrites the earlier file.
					File.WriteAllBytes(filename, mhtBytes);
				}
				catch (Exception ex)
				{
					statusDisplay = "Error processing " + sin.SinAlertNumber.ToString() + " " + sin.PrimaryNameSummary
								  + "\r\n" + ex.Message + "\r\n" + ex.StackTrace;
					errors.Add(statusDisplay);
					DoUpdateEvent(progress, total, statusDisplay, UpdateStatus.NonCriticalError, ex, ref isCancelled);
				}
				finally
				{
					factory.DisposeConnection(conn);
				}

				statusDisplay = "Exported " + progress.ToString() + " of " + total.ToString();
				// Only the cancel answer from this event is checked, and returning here skips the
				// Ended event.
				DoUpdateEvent(progress, total, statusDisplay, UpdateStatus.Running, filename, ref isCancelled);
				if (isCancelled)
					return;
			}

			// Counts the alerts that succeeded: 10 alerts with 2 failures reports "Completed 8 of
			// 10".
			statusDisplay = "Completed " + (progress - errors.Count).ToString() + " of " + total.ToString();
			DoUpdateEvent(0, 0, statusDisplay, UpdateStatus.Ended, null, ref isCancelled);
		}

		public void DoExport(IDbConnectionFactory factory, string exportDirectory, string where)
		{
			this.exportDirectory = exportDirectory;
			DoExport(factory, where);
		}

		string GetFileName(SinAlert sin)
		{
			string fileName = sin.SinAlertNumber.ToString()
						  + "-" + DateTime.Now.ToString("yyyy-MM-dd")
						  + ".mht";

			// GetDirectories throws if ExportDirectory is null or does not exist, and the catch in
			// DoExport records that as an error for the alert.
			string[] directories = System.IO.Directory.GetDirectories(ExportDirectory);

			// Alert 1234 yields ExportDirectory\1234-yyyy-MM-dd.mht, using the current local date.
			string path = ExportDirectory + "\\" + fileName;

			return path;
		}
	}
}
