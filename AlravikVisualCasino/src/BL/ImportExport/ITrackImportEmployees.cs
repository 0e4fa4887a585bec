/*
 * Loads every person row returned by ITrackPerson's select into memory, then saves each one to the
 * destination through SavePerson, passing true. Loading and saving use separate connections, and
 * the source one is closed before saving begins. Errors on a single person are logged with the
 * person's name and do not stop the run. Cancellation is checked before each phase and after every
 * save. This is the employee half of the person import; the Subjects import runs the same steps
 * with its own select and false.
 */
using GalnoBex.Data;
using GalnoBex.Threading;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL.ImportExport
{
	public class ITrackImportEmployees : IImport
	{
		public override string ToString()
		{
			return "6 a. Employees";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			reporter.StepTotal = 2;

			// load all the persons from iTrack
			reporter.StartStep("Loading ITrack Employees...");

			string selectString = ITrackPerson.GetPropertiesSelectFrom();

			if (reporter.CancelRequested || reporter.IsCancelled) return;

			List<ITrackPerson> allPersons = new List<ITrackPerson>();

			DbConnection conn = sourceFactory.CreateConnection();
			try
			{
				using (DbDataReader reader = ConnectionUtils.ExecuteDataReader(conn, null, selectString, new Dictionary<string, object>()))
				{
					while (reader.Read())
					{
						ITrackPerson person = new ITrackPerson();
						// SetProperties fills the person from the current row; no row is skipped,
						// even one with empty names.
						person.SetProperties(reader);
						allPersons.Add(person);
					}
				}
			}
			finally
			{
				sourceFactory.DisposeConnection(conn);
			}
			
			reporter.EndStep("ITrack Employees Loaded...");

			if (reporter.CancelRequested || reporter.IsCancelled) return;
			reporter.StartStep("Saving " + allPersons.Count.ToString() + " Persons");
			reporter.EndStep("Saving " + allPersons.Count.ToString() + " Persons");

			conn = destFactory.CreateConnection();
			try
			{
				int counter = 1;
				// The total grows by one step per person on top of the two already counted, e.g.
				// 120 persons give 122.
				reporter.StepTotal = allPersons.Count + reporter.StepTotal;
				foreach (ITrackPerson thePerson in allPersons)
				{
					reporter.StartStep("Saving Person " + thePerson.FirstName + " " + thePerson.LastName + " (" + counter.ToString() + " of " + allPersons.Count.ToString() + ")");

					try
					{
						// The true flag is the only difference from the Subjects import's save
						// call.
						thePerson.SavePerson(conn, null, true);
					}
					catch (Exception ex)
					{
						reporter.IncError("Error Saving Person " + thePerson.FirstName + " " + thePerson.LastName + ": " + ex.Message + ": " + ex.StackTrace);
					}

					// Returning here still runs finally, so the destination connection is disposed
					// on cancel.
					if (reporter.CancelRequested || reporter.IsCancelled) return;

					reporter.EndStep("Saved Person " + thePerson.FirstName + " " + thePerson.LastName + " (" + counter.ToString() + " of " + allPersons.Count.ToString() + ")");
					counter++;
				}
			}
			finally
			{
				destFactory.DisposeConnection(conn);
			}
		}

	}
}
