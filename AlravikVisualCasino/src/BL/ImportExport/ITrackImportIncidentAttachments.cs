/*
 * Streams incident attachment rows from the source and saves each one to the destination as it is
 * read, without holding them in a list. The source reader stays open for the whole run, while each
 * row opens and disposes its own destination connection around SaveAttachment. A failing row is
 * logged with its message and stack trace and the next row is read. A cancel request returns from
 * inside the loop, and the outer finally disposes the source connection.
 */
using GalnoBex.Data;
using GalnoBex.Threading;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Renronia.Data;
using System.Security.Cryptography;
using GalnoBex.Utils;

namespace Alravik.VisualCasino.BL.ImportExport
{
	public class ITrackImportIncidentAttachments : IImport
	{
		public delegate byte[] DecryptImage(byte[] input);
		public static ITrackImportIncidentAttachments.DecryptImage DecryptImageCall;

		public override string ToString()
		{
			return "10. Incident Attachments";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			reporter.StepTotal = 2;

			// load all the Incident Attachments from iTrack
			reporter.StartStep("Loading ITrack Incident Attachments...");

			string selectString = ITrackIncidentAttachment.GetPropertiesSelectFromForIncidents();

			if (reporter.CancelRequested || reporter.IsCancelled) return;

			List<ITrackIncidentAttachment> allIncidentAttachments = new List<ITrackIncidentAttachment>();

			int savedCounter = 0;
			DbConnection conn = sourceFactory.CreateConnection();
			try
			{
				// SequentialAccess means each row's columns have to be read in ascending order,
				// once each, so SetProperties must read the row in that order.
				using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(conn, null, CommandBehavior.SequentialAccess, selectString, new Dictionary<string, object>()))
				{
					while (reader.Read())
					{
						try
						{
							if (reporter.CancelRequested || reporter.IsCancelled) return;

							ITrackIncidentAttachment person = new ITrackIncidentAttachment();

							person.SetProperties(reader);

							DbConnection conn2 = destFactory.CreateConnection();
							try
							{
								// Both SetProperties and this save sit inside the per-row try, so
								// a bad row or a failed save costs only that row.
								person.SaveAttachment(conn2, null);
							}
							finally
							{
								destFactory.DisposeConnection(conn2);
							}
							savedCounter++;
							// The total is fixed at 17000 until that many attachments are saved,
							// then tracks the count plus 2. For example, the 17001st save sets it
							// to 17003.
							if (savedCounter >= 17000)
							{
								reporter.StepTotal = savedCounter + 2;
							}
							else
							{
								reporter.StepTotal = 17000;
							}
							reporter.StartStep("Saved " + savedCounter.ToString() + " Incident Attachments");
							reporter.EndStep("Saved " + savedCounter.ToString() + " Incident Attachments");
						}
						catch (Exception ex)
						{
							reporter.IncError("Error importing: " + ex.Message + " : " + ex.StackTrace);
						}
					}
				}
			}
			finally
			{
				sourceFactory.DisposeConnection(conn);
			}
		}

	}
}
