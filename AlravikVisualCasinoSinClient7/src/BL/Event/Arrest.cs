/*
 * Holds one arrest record linked to an event and moves it to and from the server's arrest
 * endpoints. To save, the instance is posted as JSON, and on success the id the server assigned is
 * copied back. To search, an ArrestFinder is posted and the result is parsed into a list. The
 * GetComma helpers fill empty facility, agency and officer fields from the inherited references
 * before formatting them, and ToDisplay builds a one-line summary from the fields as they stand.
 */
using System;
using System.Collections.Generic;
using GalnoBex.Json;

namespace Alravik.VisualCasino.SinClient7.BL.Event
{
	public class Arrest : IdObject
	{
		public string event_id;

		public string arrestNumber;
		public string scheduledRelease;
		public List<string> alias;
		public string bookingDate;
		public string dateReleased;
		public string arrestingOfficer;
		public string badge;
		public string arrestingAgency;
		public string arrestDate;
		public string inmateClassification;
		public string address;
		public string zipCode;
		public string bondAgency;
		public string facility;
		public string retrievedOn;
		public string dateOfBirth;
		public int? age;
		public bool? isApproximateDOB;

		/// <summary>
		/// When the field is empty, it takes the value of the last reference named Facility
		/// (ignoring case) and writes it into the field, so later calls and ToDisplay see it.
		/// Returns "" when neither source has a value, otherwise for example ", Facility: North".
		/// </summary>
		public string GetCommaFacilityStr()
		{
			if (string.IsNullOrEmpty(this.facility))
			{
				foreach (SimpleRef sref in this.references)
				{
					if (sref.name.Equals("Facility", StringComparison.OrdinalIgnoreCase))
					{
						this.facility = sref.value;
					}
				}
			}
			if (string.IsNullOrEmpty(this.facility))
			{
				return "";
			}
			return ", Facility: " + this.facility;
		}

		/// <summary>
		/// Same fallback as GetCommaFacilityStr, matching a reference named ArrestingAgency and
		/// storing the value in arrestingAgency.
		/// </summary>
		public string GetCommaArrestingAgencyStr()
		{
			if (string.IsNullOrEmpty(this.arrestingAgency))
			{
				foreach (SimpleRef sref in this.references)
				{
					if (sref.name.Equals("ArrestingAgency", StringComparison.OrdinalIgnoreCase))
					{
						this.arrestingAgency = sref.value;
					}
				}
			}
			if (string.IsNullOrEmpty(this.arrestingAgency))
			{
				return "";
			}
			return ", Arresting Agency: " + this.arrestingAgency;
		}

		/// <summary>
		/// Same fallback, matching a reference named ArrestingOfficer and storing the value in
		/// arrestingOfficer.
		/// </summary>
		public string GetCommaArrestingOfficerStr()
		{
			if (string.IsNullOrEmpty(this.arrestingOfficer))
			{
				foreach (SimpleRef sref in this.references)
				{
					if (sref.name.Equals("ArrestingOfficer", StringComparison.OrdinalIgnoreCase))
					{
						this.arrestingOfficer = sref.value;
					}
				}
			}
			if (string.IsNullOrEmpty(this.arrestingOfficer))
			{
				return "";
			}
			return ", Arresting Officer: " + this.arrestingOfficer;
		}

		/// <summary>
		/// Marks the record for export before Save posts it.
		/// </summary>
		public JsonResult InsertArrest(SinConnection2 connection)
		{
			this.action = IdObject.ACTION_EXPORT;
			return Save(connection);
		}

		/// <summary>
		/// Paging goes in the path: start 0 and limit 10 give /api/v1/event/arrest/search/0/10. Any
		/// exception is written to the console and null is returned.
		/// </summary>
		private static JsonResult FindArrestJsonResult(SinConnection2 connection, ArrestFinder arrestFinder, int start, int limit)
		{
			try
			{
				string endPoint = "/api/v1/event/arrest/search/:start/:limit".Replace(":start", start.ToString()).Replace(":limit", limit.ToString());
				JsonResult jsonResult = connection.SendPostRequest(endPoint, arrestFinder);

				return jsonResult;
			}
			catch (Exception e)
			{
				Console.Out.WriteLine(e.Message);
				return null;
			}
		}

		public static List<Arrest> FindArrest(SinConnection2 connection, ArrestFinder arrestFinder, int start, int limit)
		{
			List<Arrest> retValue = null;
			try
			{
				// A null JsonResult from the request, or a result that does not parse, raises an
				// exception that is caught here, so callers get null rather than an empty list.
				retValue = GalnoBex.Json.Json.ToObject<List<Arrest>>(FindArrestJsonResult(connection, arrestFinder, start, limit).result.ToString());
			}
			catch (Exception e)
			{
				Console.Out.WriteLine(e.Message);
				retValue = null;
			}
			return retValue;
		}

		/// <summary>
		/// Only the id is taken from the returned record. The status check ignores case, and other
		/// fields stay as sent.
		/// </summary>
		internal JsonResult Save(SinConnection2 connection)
		{
			JsonResult jsonResult = connection.SendPostRequest("/api/v1/event/arrest/save", this);
			if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
			{
				Arrest testArrest = Json.ToObject<Arrest>(jsonResult.result.ToString());
				this.id = testArrest.id;
			}
			return jsonResult;
		}

		/// <summary>
		/// Saves an arrest with a random arrest number, then searches for that number together with
		/// a value that should not match. Returns a timestamped text log of each request and
		/// response.
		/// </summary>
		public static String Test(SinConnection2 sinConnection)
		{
			Random random = new Random(DateTime.Now.Millisecond);

			Arrest saveArrest = new Arrest();
			int rand = random.Next(1000, 10000000);
			saveArrest.event_id = "586bb1bfbc2d955437df9e85";
			saveArrest.arrestNumber = rand.ToString();
			saveArrest.address = "TEST";
			saveArrest.references.Add(new SimpleRef("ArrestNumber", rand.ToString()));
			saveArrest.references.Add(new SimpleRef("Reference", "Ref Test"));

			string testResults = "";
			testResults += "\r\nSENT JSON TO SAVE: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(saveArrest);

			JsonResult jsonResult = saveArrest.InsertArrest(sinConnection);
			testResults += "\r\nInsert Results: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(jsonResult);

			ArrestFinder finder = new ArrestFinder();
			finder.references.Add(new SimpleRef("ArrestNumber", rand.ToString()));
			finder.references.Add(new SimpleRef("ArrestNumber", "SOME BAD SEARCH"));
			testResults += "\r\nSENT JSON TO SEARCH: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(finder);

			JsonResult jsonResult2 = FindArrestJsonResult(sinConnection, finder, 0, 10);
			testResults += "\r\nSearch Results: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(jsonResult2);

			return testResults;
		}

		/// <summary>
		/// Reads the fields directly, so officer and agency taken from references appear only after
		/// the matching GetComma method has copied them in. Example: arrestNumber "42" and
		/// bookingDate "B" give "Arrest: 42 - Booking Date: B".
		/// </summary>
		public string ToDisplay()
		{
			string retValue = "Arrest: ";
			if (this.arrestNumber != null)
			{
				retValue += this.arrestNumber.ToString();
			}
			if (!string.IsNullOrEmpty(this.bookingDate))
			{
				retValue += " - Booking Date: " + this.bookingDate;
			}
			if (!String.IsNullOrEmpty(this.dateReleased))
			{
				retValue += " - Release Date: " + this.dateReleased;
			}
			if (!String.IsNullOrEmpty(this.arrestingOfficer))
			{
				retValue += " - Arresting Officer: " + this.arrestingOfficer;
			}
			if (!String.IsNullOrEmpty(this.arrestingAgency))
			{
				retValue += " - Arresting Agency: " + this.arrestingAgency;
			}
			return retValue;
		}
	}
}
