/*
 * Streams subject attachment rows from the source, using ITrackIncidentAttachment's plain select
 * rather than the employee or incident variants. Each row is saved to the destination as soon as
 * it is read. The source reader remains open throughout, and every row opens and disposes its own
 * destination connection around SaveAttachment. Row errors are logged and skipped. A cancel
 * request returns from within the loop, with the outer finally disposing the source connection.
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
	public class ITrackImportSubjectImages : IImport
	{
		public delegate byte[] DecryptImage(byte[] input);
		public static ITrackImportSubjectImages.DecryptImage DecryptImageCall;

		public override string ToString()
		{
			return "6 c. Subject Attachments";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			reporter.StepTotal = 2;

			// load all the Subject Attachments from iTrack
			reporter.StartStep("Loading ITrack Subject Attachments...");

			string selectString = ITrackIncidentAttachment.GetPropertiesSelectFrom();

			if (reporter.CancelRequested || reporter.IsCancelled) return;

			List<ITrackIncidentAttachment> allIncidentAttachments = new List<ITrackIncidentAttachment>();

			int savedCounter = 0;
			DbConnection conn = sourceFactory.CreateConnection();
			try
			{
				// Under SequentialAccess, each row's columns have to be read in ascending order
				// and only once, so SetProperties has to read them in order.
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
								// Any exception from SetProperties or this save is caught per row,
								// so one bad attachment does not stop the import.
								person.SaveAttachment(conn2, null);
							}
							finally
							{
								destFactory.DisposeConnection(conn2);
							}
							savedCounter++;
							// 5 * 1060 equals the 5300 set in the else branch. From the 5300th
							// saved attachment on, the total becomes the count plus 10; for
							// example, 5400 saved gives 5410.
							if (savedCounter >= 5 * 1060)
							{
								reporter.StepTotal = savedCounter + 10;
							}
							else
							{
								reporter.StepTotal = 5300;
							}
							reporter.StartStep("Saved " + savedCounter.ToString() + " Person Attachments");
							reporter.EndStep("Saved " + savedCounter.ToString() + " Person Attachments");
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
