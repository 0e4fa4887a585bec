/*
 * Streams the involved-person rows produced by ITrackSubjectInvolved's select and saves each to
 * the destination as soon as it is read. Nothing is kept in memory between rows. The source reader
 * stays open for the run, while each row gets its own destination connection, disposed after Save
 * whether or not it throws. An error on a row is logged and the next row is read. A cancel request
 * returns from inside the loop, and finally disposes the source connection.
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
	public class ITrackImportSubjectsInvolved : IImport
	{
		public override string ToString()
		{
			return "11. Other Persons Involved (Subjects / Suspects)";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			reporter.StepTotal = 2;

			// load all the Subjects Involved from iTrack
			reporter.StartStep("Loading ITrack Subjects Involved...");

			string selectString = ITrackSubjectInvolved.GetPropertiesSelectFrom();

			if (reporter.CancelRequested || reporter.IsCancelled) return;

			List<ITrackSubjectInvolved> allSubjectInv = new List<ITrackSubjectInvolved>();

			int savedCounter = 0;
			DbConnection conn = sourceFactory.CreateConnection();
			try
			{
				// SequentialAccess requires each row's columns to be read in ascending order and
				// only once, so SetProperties must follow that order.
				using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(conn, null, CommandBehavior.SequentialAccess, selectString, new Dictionary<string, object>()))
				{
					while (reader.Read())
					{
						try
						{
							if (reporter.CancelRequested || reporter.IsCancelled) return;

							ITrackSubjectInvolved person = new ITrackSubjectInvolved();

							person.SetProperties(reader);

							DbConnection conn2 = destFactory.CreateConnection();
							try
							{
								// This is the only save call here, and it takes just the
								// destination connection; nothing is read back from the source.
								person.Save(conn2, null);
							}
							finally
							{
								destFactory.DisposeConnection(conn2);
							}
							savedCounter++;
							// The total is held at 55 until 55 rows are saved, then set to the
							// count plus 2. For example, the 56th save sets it to 58.
							if (savedCounter >= 55)
							{
								reporter.StepTotal = savedCounter + 2;
							}
							else
							{
								reporter.StepTotal = 55;
							}
							reporter.StartStep("Saved " + savedCounter.ToString() + " Person Involved");
							reporter.EndStep("Saved " + savedCounter.ToString() + " Person Involved");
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
