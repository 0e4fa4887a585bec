/*
 * Streams employee image attachment rows from the source and saves each one to the destination as
 * soon as it is read, without collecting them first. The source reader stays open for the whole
 * run. Each row gets its own short-lived destination connection, created and disposed around
 * SaveAttachment. An error on a row is logged and the next row is read. A cancel request returns
 * from inside the loop, and the outer finally still disposes the source connection.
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
	public class ITrackImportEmployeeImages : IImport
	{
		public delegate byte[] DecryptImage(byte[] input);
		public static ITrackImportEmployeeImages.DecryptImage DecryptImageCall;

		public override string ToString()
		{
			return "12. Employee Images";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			reporter.StepTotal = 2;

			// load all the Employee Images from iTrack
			reporter.StartStep("Loading ITrack EmployeeImages...");

			string selectString = ITrackIncidentAttachment.GetPropertiesSelectFromForEmployee();

			if (reporter.CancelRequested || reporter.IsCancelled) return;

			List<ITrackIncidentAttachment> allIncidentAttachments = new List<ITrackIncidentAttachment>();

			int savedCounter = 0;
			DbConnection conn = sourceFactory.CreateConnection();
			try
			{
				// With CommandBehavior.SequentialAccess, the columns of each row have to be read
				// in ascending order and only once, so SetProperties must consume the row that
				// way.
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
								// The destination connection is disposed even when SaveAttachment
								// throws; that exception then reaches the catch below and the loop
								// continues.
								person.SaveAttachment(conn2, null);
							}
							finally
							{
								destFactory.DisposeConnection(conn2);
							}
							savedCounter++;
							// 5 * 1060 is 5300, the same fixed total used in the else branch. Once
							// that many images are saved, the total follows the count plus 10. For
							// example, the 5301st save sets it to 5311, keeping the total above
							// the saved count.
							if (savedCounter >= 5 * 1060)
							{
								reporter.StepTotal = savedCounter + 10;
							}
							else
							{
								reporter.StepTotal = 5300;
							}
							reporter.StartStep("Saved " + savedCounter.ToString() + " Employee Images");
							reporter.EndStep("Saved " + savedCounter.ToString() + " Employee Images");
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
