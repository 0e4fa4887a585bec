/*
 * Exports persons chosen by a SQL where clause to disk, either as one MHT file per person
 * (DoExport) or as a folder of JPEG template images per person (DoImageExport). Both read the
 * person list over one connection and then open a fresh connection per person to fetch its child
 * data. Progress goes out through UpdateEvent, whose handlers can cancel or pause the run. A
 * failure on one person is recorded in Errors and the loop moves on. Output files are grouped into
 * bucket directories by PersonId.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.IO;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;

using Renronia;
using Renronia.Data;
using UpdateStatus = Renronia.UpdateStatus;


namespace Alravik.VisualCasino.BL
{
	public class PersonExport
	{
		// events
		public event UpdateEventEventHandler UpdateEvent;

		// data
		string exportDirectory;
		/// <summary>
		/// Bucket directories already emptied of old .mht files during the current run. It is reset
		/// at the start of each export, so a run clears a directory at most once and never deletes
		/// the files it has just written.
		/// </summary>
		List<string> clearedDirs = new List<string>();
		List<string> errors = new List<string>();

		#region event interface

		/// <summary>
		/// Raises UpdateEvent and copies the handler's Cancelled flag back to the caller. While the
		/// handler keeps IsPaused set, this blocks the export thread and re-raises the event every
		/// second with UpdatePaused, so the handler can resume or cancel. If all handlers
		/// unsubscribe during a pause, it returns with the last cancel value.
		/// </summary>
		private void DoUpdateEvent(int progress, int total, string statusDisplay, UpdateStatus updateStatus, object tag, ref bool isCancelled)
		{
			if (UpdateEvent != null)
			{
				UpdateEventArgs e = new UpdateEventArgs(progress, total, statusDisplay, updateStatus, tag);
				UpdateEvent(this, e);

				isCancelled = e.Cancelled;

				while (e.IsPaused)
				{
					Thread.Sleep(1000);
					if (UpdateEvent == null)
						return;
					e = new UpdateEventArgs(progress, total, statusDisplay, UpdateStatus.UpdatePaused, tag);
					UpdateEvent(this, e);
					isCancelled = e.Cancelled;
				}
			}
		}
		#endregion
		#region Properties

		public string ExportDirectory
		{
			get { return exportDirectory; }
			set { exportDirectory = value; }
		}

		public List<string> Errors
		{
			get { return errors; }
		}

		#endregion

		public void DoImageExport(IDbConnectionFactory factory, string exportDirectory, string where)
		{
			this.exportDirectory = exportDirectory;

			DoImageExport(factory, where);
		}

		public void DoImageExport(IDbConnectionFactory factory, string where)
		{
			clearedDirs.Clear();
			int progress = 0;
			int total = 0;
			string statusDisplay = "Starting Export";
			bool isCancelled = false;
			string fileName = "";

			errors.Clear();
			DoUpdateEvent(progress, total, statusDisplay, UpdateStatus.UpdateNone, null, ref isCancelled);
			if (isCancelled) return;

			DbConnection conn = factory.CreateConnection();
			List<Person> personList;
			try
			{
				// The connection is released as soon as the list is read. Each person then gets
				// its own short-lived connection inside the loop.
				personList = Person.GetList(conn, null, where, "ORDER BY Persons.PersonID");
			}
			finally
			{
				factory.DisposeConnection(conn);
			}

			total = personList.Count;

			foreach (Person person in personList)
			{
				progress += 1;
				conn = factory.CreateConnection();
				try
				{
					person.FetchChildren(conn, null);

					// GetFolderName goes through GetFileName, so image export also deletes old
					// .mht files in each bucket directory the first time it touches it.
					fileName = GetFolderName(person);

					int count = 0;
					foreach (TemplateImage templateImage in person.TemplateImageList)
					{
						count++;
						using (System.Drawing.Image image = templateImage.Bitmap.GetImage())
						{
							// Images are numbered from 1 in TemplateImageList order, so the third
							// image is saved as 3.jpg inside the person's folder.
							image.Save(fileName + "\\" + count.ToString() + ".jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
						}
					}
				}
				catch (Exception ex)
				{
					// An error does not stop the loop. Only a cancel from the handler ends the
					// export early.
					statusDisplay = "Error processing " + person.PersonId.ToString() + " " + person.ToFullName(true) + "\r\n" + ex.Message + "\r\n" + ex.StackTrace;
					errors.Add(statusDisplay);
					DoUpdateEvent(progress, total, statusDisplay, UpdateStatus.UpdateError, ex, ref isCancelled);
					if (isCancelled) return;
				}
				finally
				{
					factory.DisposeConnection(conn);
					person.Dispose();
				}

				statusDisplay = "Exported " + progress.ToString() + " of " + total.ToString();
				DoUpdateEvent(progress, total, statusDisplay, UpdateStatus.UpdateNone, fileName, ref isCancelled);
				if (isCancelled) return;
			}

			// Failed persons still advance progress, so subtracting Errors.Count gives the number
			// written. For example, 10 persons with 2 failures reports "Completed 8 of 10".
			statusDisplay = "Completed " + (progress - errors.Count).ToString() + " of " + total.ToString();
			DoUpdateEvent(0, 0, statusDisplay, UpdateStatus.UpdateComplete, null, ref isCancelled);
		}

		public void DoExport(IDbConnectionFactory factory, string where)
		{
			clearedDirs.Clear();
			int progress = 0;
			int total = 0;
			string statusDisplay = "Starting Export";
			bool isCancelled = false;
			string fileName = "";

			errors.Clear();
			DoUpdateEvent(progress, total, statusDisplay, UpdateStatus.UpdateNone, null, ref isCancelled);
			if (isCancelled) return;

			DbConnection conn = factory.CreateConnection();
			List<Person> personList;
			try
			{
				personList = Person.GetList(conn, null, where, "ORDER BY Persons.PersonID");
			}
			finally
			{
				factory.DisposeConnection(conn);
			}

			total = personList.Count;

			foreach (Person person in personList)
			{
				progress += 1;
				conn = factory.CreateConnection();
				try
				{
					person.FetchChildren(conn, null);
					fileName = GetFileName(person);
					string mhtString = person.ToMhtString(false);

					File.WriteAllText(fileName, mhtString);
				}
				catch (Exception ex)
				{
					statusDisplay = "Error processing " + person.PersonId.ToString() + " " + person.ToFullName(true) + "\r\n" + ex.Message + "\r\n" + ex.StackTrace;
					errors.Add(statusDisplay);
					DoUpdateEvent(progress, total, statusDisplay, UpdateStatus.UpdateError, ex, ref isCancelled);
					if (isCancelled) return;
				}
				finally
				{
					factory.DisposeConnection(conn);
					person.Dispose();
				}

				statusDisplay = "Exported " + progress.ToString() + " of " + total.ToString();
				DoUpdateEvent(progress, total, statusDisplay, UpdateStatus.UpdateNone, fileName, ref isCancelled);
				if (isCancelled) return;
			}

			statusDisplay = "Completed " + (progress - errors.Count).ToString() + " of " + total.ToString();
			DoUpdateEvent(0, 0, statusDisplay, UpdateStatus.UpdateComplete, null, ref isCancelled);
		}

		public void DoExport(IDbConnectionFactory factory, string exportDirectory, string where)
		{
			this.exportDirectory = exportDirectory;

			DoExport(factory, where);
		}

		private string GetFolderName(Person person)
		{
			// Turns the .mht path into a folder path by replacing the extension with the person's
			// FullName stripped of periods, spaces and commas. It then creates that folder if it
			// is missing.
			string fileName = GetFileName(person).Replace(".mht", person.FullName.Replace(".", "").Replace(" ", "").Replace(",", ""));

			if (!Directory.Exists(fileName))
			{
				Directory.CreateDirectory(fileName);
			}

			return fileName;
		}

		private string GetFileName(Person person)
		{
			// Persons are grouped a thousand to a directory. dirId is PersonId / 1000, and its
			// text is padded on the right with zeros to four characters, so PersonId 12345 gives
			// 12 and then 1200, while PersonId 500 gives 0000.
			int dirId = person.PersonId / 1000;
			string dir = dirId.ToString();
			string file = person.CreatedByCustomerId.ToString() + "-" + person.PersonId.ToString() + "-" + DateTime.Now.ToString("yyyy-MM-dd") + ".mht";

			while (dir.Length < 4)
				dir += "0";

			// The pattern contains no wildcards, so this finds only an existing directory of
			// exactly that name directly under ExportDirectory.
			string[] dirs = Directory.GetDirectories(ExportDirectory, dir);

			if (dirs.Length < 1)
			{
				DirectoryInfo di = Directory.CreateDirectory(ExportDirectory + "\\" + dir);

				clearedDirs.Add(ExportDirectory + "\\" + dir);

				return di.FullName + "\\" + file;
			}
			else
			{
				// The first time an existing directory is used in a run, every .mht file in it is
				// deleted. This keeps files from earlier exports, which carry older date stamps in
				// their names, from piling up next to the new ones.
				if (!clearedDirs.Contains(dirs[0]))
				{
					foreach (string oldFile in Directory.GetFiles(dirs[0], "*.mht"))
					{
						File.Delete(oldFile);
					}

					clearedDirs.Add(dirs[0]);
				}

				return dirs[0] + "\\" + file;
			}
		}
	}

}
