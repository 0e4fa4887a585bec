/*
 * Loads the subject persons returned by ITrackPerson's subjects select into memory, then saves
 * each through SavePerson with false. The loading connection is closed before the single
 * destination connection for saving is opened. A failure on one person is logged with the name,
 * stack trace included, and the loop continues. Cancellation is checked before both phases and
 * after each save. The steps mirror the Employees import; only the select and the flag passed to
 * SavePerson differ.
 */
using GalnoBex.Data;
using GalnoBex.Threading;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;

namespace Alravik.VisualCasino.BL.ImportExport
{
	public class ITrackImportSubjects : IImport
	{
		public override string ToString()
		{
			return "6 b. Subjects";
		}

		public void Import(IDbConnectionFactory sourceFactory, IDbConnectionFactory destFactory, ThreadReporter reporter)
		{
			reporter.StepProgress = 0;
			reporter.StepTotal = 2;

			// load all the persons from iTrack
			reporter.StartStep("Loading ITrack Subjects...");

			string selectString = ITrackPerson.GetPropertiesSelectFromSubjects();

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
						// Every returned row becomes a person; no filtering is done here.
						person.SetProperties(reader);
						allPersons.Add(person);
					}
				}
			}
			finally
			{
				sourceFactory.DisposeConnection(conn);
			}
			
			reporter.EndStep("ITrack Subjects Loaded...");

			if (reporter.CancelRequested || reporter.IsCancelled) return;
			reporter.StartStep("Saving " + allPersons.Count.ToString() + " Persons");
			reporter.EndStep("Saving " + allPersons.Count.ToString() + " Persons");

			conn = destFactory.CreateConnection();
			try
			{
				int counter = 1;
				// For example, 75 subjects give a total of 77.
				reporter.StepTotal = allPersons.Count + reporter.StepTotal;
				foreach (ITrackPerson thePerson in allPersons)
				{
					reporter.StartStep("Saving Person " + thePerson.FirstName + " " + thePerson.LastName + " (" + counter.ToString() + " of " + allPersons.Count.ToString() + ")");

					try
					{
						// false here, where the Employees import passes true.
						thePerson.SavePerson(conn, null, false);
					}
					catch (Exception ex)
					{
						reporter.IncError("Error Saving Person " + thePerson.FirstName + " " + thePerson.LastName + ": " + ex.Message + ": " + ex.StackTrace);
					}

					// finally still disposes the destination connection when this returns.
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
