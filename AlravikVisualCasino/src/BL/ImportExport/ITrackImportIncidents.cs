/*
 * Loads every incident row from the source into ITrackIncident objects, then saves them one at a
 * time to the destination. The source connection used for loading is closed first. The save phase
 * opens one destination connection and one fresh source connection and keeps both for the whole
 * loop, since SaveIncident receives both. A failure on one incident is logged with its number and
 * the loop continues. Cancellation is checked before each phase and after every save, with finally
 * disposing both connections on any exit.
 */
using GalnoBex.Data;
using GalnoBex.Threading;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL.ImportExport
{
	public class ITrackImportIncidents : IImport
	{
		public override string ToString()
		{
			return "7. Incidents";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			reporter.StepTotal = 2;

			// load all the Incidents from iTrack
			reporter.StartStep("Loading ITrack Incidents...");

			// ITrackIncident supplies the query, and SetProperties below reads each of its rows
			// into a new object.
			string selectString = ITrackIncident.GetPropertiesSelectFrom();

			if (reporter.CancelRequested || reporter.IsCancelled) return;

			List<ITrackIncident> allIncidents = new List<ITrackIncident>();

			DbConnection conn = sourceFactory.CreateConnection();
			try
			{
				using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(conn, null, selectString, new Dictionary<string, object>()))
				{
					while (reader.Read())
					{
						ITrackIncident person = new ITrackIncident();
						person.SetProperties(reader);
						allIncidents.Add(person);
					}
				}
			}
			finally
			{
				sourceFactory.DisposeConnection(conn);
			}
			
			reporter.EndStep("ITrack Incidents Loaded...");

			if (reporter.CancelRequested || reporter.IsCancelled) return;
			reporter.StartStep("Saving " + allIncidents.Count.ToString() + " Incidents");
			reporter.EndStep("Saving " + allIncidents.Count.ToString() + " Incidents");

			conn = destFactory.CreateConnection();
			// The loading connection was disposed above, so SaveIncident gets a newly created
			// source connection.
			DbConnection sourceConn = sourceFactory.CreateConnection();
			try
			{
				int counter = 1;
				// For example, 500 incidents give a total of 502: one step per incident plus the
				// two already counted.
				reporter.StepTotal = allIncidents.Count + reporter.StepTotal;
				foreach (ITrackIncident trackIncident in allIncidents)
				{
					reporter.StartStep("Saving Incident (" + counter.ToString() + " of " + allIncidents.Count.ToString() + ")" + trackIncident.IncidentNumber);

					try
					{
						trackIncident.SaveIncident(sourceConn, null, conn, null);
					}
					catch (Exception ex)
					{
						reporter.IncError("Error Saving Incident " + trackIncident.IncidentNumber + ": " + ex.Message + ": " + ex.StackTrace);
					}

					// On cancel the incident just processed has already been saved or logged, and
					// its EndStep is not reported.
					if (reporter.CancelRequested || reporter.IsCancelled) return;

					reporter.EndStep("Saved Incident (" + counter.ToString() + " of " + allIncidents.Count.ToString() + ")" + trackIncident.IncidentNumber);
					counter++;
				}
			}
			finally
			{
				destFactory.DisposeConnection(conn);
				sourceFactory.DisposeConnection(sourceConn);
			}
		}

	}
}
