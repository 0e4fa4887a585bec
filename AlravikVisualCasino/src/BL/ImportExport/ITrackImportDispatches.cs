/*
 * Loads every dispatch row from the source into ITrackDispatch objects, then saves each one to the
 * destination. Loading finishes and its connection is closed before saving starts. The save phase
 * holds one destination connection and a fresh source connection for the whole loop, because
 * SaveDispatch is handed both. A failure on one dispatch is logged through IncError with its
 * message and stack trace and the loop goes on. A cancel request stops the import between
 * dispatches, and finally disposes both connections.
 */
using GalnoBex.Data;
using GalnoBex.Threading;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL.ImportExport
{
	public class ITrackImportDispatches : IImport
	{
		public override string ToString()
		{
			return "9. Dispatches";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			reporter.StepTotal = 2;

			// load all the Dispatches from iTrack
			reporter.StartStep("Loading ITrack Dispatches...");

			// The query text comes from ITrackDispatch, and SetProperties below fills each object
			// from the rows it returns.
			string selectString = ITrackDispatch.GetPropertiesSelectFrom();

			if (reporter.CancelRequested || reporter.IsCancelled) return;

			List<ITrackDispatch> allDispatches = new List<ITrackDispatch>();

			DbConnection conn = sourceFactory.CreateConnection();
			try
			{
				using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(conn, null, selectString, new Dictionary<string, object>()))
				{
					while (reader.Read())
					{
						// Every row becomes a dispatch; nothing is filtered or de-duplicated at
						// this stage.
						ITrackDispatch person = new ITrackDispatch();
						person.SetProperties(reader);
						allDispatches.Add(person);
					}
				}
			}
			finally
			{
				sourceFactory.DisposeConnection(conn);
			}
			
			reporter.EndStep("ITrack Dispatches Loaded...");

			if (reporter.CancelRequested || reporter.IsCancelled) return;
			reporter.StartStep("Saving " + allDispatches.Count.ToString() + " Dispatches");
			reporter.EndStep("Saving " + allDispatches.Count.ToString() + " Dispatches");

			conn = destFactory.CreateConnection();
			// A new source connection is needed because the loading connection was already
			// disposed above.
			DbConnection sourceConn = sourceFactory.CreateConnection();
			try
			{
				int counter = 1;
				// For example, 300 dispatches give a total of 302: the two earlier steps plus one
				// per dispatch.
				reporter.StepTotal = allDispatches.Count + reporter.StepTotal;
				foreach (ITrackDispatch trackDispatch in allDispatches)
				{
					reporter.StartStep("Saving Dispatch (" + counter.ToString() + " of " + allDispatches.Count.ToString() + ")" + trackDispatch.DispatchNumber);

					try
					{
						trackDispatch.SaveDispatch(sourceConn, null, conn, null);
					}
					catch (Exception ex)
					{
						reporter.IncError("Error Saving Dispatch " + trackDispatch.DispatchNumber + ": " + ex.Message + ": " + ex.StackTrace);
					}

					// This check runs after the save, so the current dispatch has already been
					// written or logged as failed; on cancel its EndStep is skipped.
					if (reporter.CancelRequested || reporter.IsCancelled) return;

					reporter.EndStep("Saved Dispatch (" + counter.ToString() + " of " + allDispatches.Count.ToString() + ")" + trackDispatch.DispatchNumber);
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
