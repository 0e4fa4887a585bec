/*
 * Event records are saved and searched over SinConnection2 with the same flow as Case. InsertEvent
 * tags the object with ACTION_EXPORT, Save posts it and keeps the server id on SUCCESS, and
 * FindEvent returns a parsed list or null. EventExpanded adds lists of related arrests, cases,
 * charges and dispositions. It builds its display text and date from the first arrest, falling
 * back to the first disposition's type or to lastUpdateDate_date. DispositionBinder,
 * DispositionData and Reference are plain shapes for disposition records, and DispositionBinder
 * keeps any JSON fields it has no member for.
 */
using System;
using System.Collections.Generic;
using GalnoBex.Json;
using GalnoBex.Logging;
using Alravik.VisualCasino.SinClient7.BL.Finders;


namespace Alravik.VisualCasino.SinClient7.BL.Event
{
	public class Event : IdObject
	{
		public string suspect_id;
		public string eventType;
		public string localParam; 

		public JsonResult InsertEvent(SinConnection2 connection)
		{
			this.action = ACTION_EXPORT;
			return this.Save(connection);
		}

		private static JsonResult FindEventJsonResult(SinConnection2 connection, EventFinder eventFinder, int start, int limit)
		{

			JsonResult jsonResult;
			try
			{
				string uri = "/api/v1/event/search/:start/:limit".Replace(":start", start.ToString()).Replace(":limit", limit.ToString());
				jsonResult = connection.SendPostRequest(uri, eventFinder);
			}
			catch (Exception ex)
			{
				Console.Out.WriteLine(ex.Message);
				jsonResult = null;
			}

			return jsonResult;
		}

		public static List<Event> FindEvent(SinConnection2 connection, EventFinder eventFinder, int start, int limit)
		{
			List<Event> result;
			try
			{
				JsonResult jsonResult = FindEventJsonResult(connection, eventFinder, start, limit);
				result = Json.ToObject<List<Event>>(jsonResult.result.ToString());
			}
			catch (Exception ex)
			{
				Console.Out.WriteLine(ex.Message);
				result = null;
			}

			return result;
		}

		internal JsonResult Save(SinConnection2 connection)
		{
			string uri = "/api/v1/event/save";
			JsonResult jsonResult = connection.SendPostRequest(uri, this);
			if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
				this.id = Json.ToObject<Event>(jsonResult.result.ToString()).id;
			return jsonResult;
		}

		public static string Test(SinConnection2 sinConnection, bool testUnknownData)
		{
			Event event_ = new();
			string date = DateTime.Now.ToString();

			// suspect_id and the "Date" reference embed the same local-time string, and the later
			// search reuses that string as its first reference value.
			event_.suspect_id = "test" + date;
			event_.eventType = "TEST";

			// localParam is filled only when testUnknownData is true; otherwise it stays null.
			if (testUnknownData)
				event_.localParam = "LOCAL:" + date;
			event_.references.Add(new SimpleRef("Date", date));
			event_.references.Add(new SimpleRef("Reference", "Ref Test"));
			string text = "";
			text = text + "\r\nSENT JSON TO SAVE: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(event_);
			JsonResult jsonResult1 = event_.InsertEvent(sinConnection);
			text = text + "\r\nInsert Results: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(jsonResult1);
			EventFinder eventFinder = new();
			// The finder's reference list is replaced with a new empty one before the two search
			// references are added.
			eventFinder.references = new List<SimpleRef>();
			eventFinder.references.Add(new SimpleRef("Date", date));
			eventFinder.references.Add(new SimpleRef("Date", "SOME BAD SEARCH"));
			text = text + "\r\nSENT JSON TO SEARCH: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(eventFinder);
			JsonResult result = FindEventJsonResult(sinConnection, eventFinder, 0, 10);
			text = text + "\r\nSearch Results: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(result);
			return text;
		}

		/// <summary>
		/// EventExpanded overrides this; here the summary is only the eventType, for example
		/// "Event: TEST".
		/// </summary>
		public virtual string ToDisplay()
		{
			return "Event: " + this.eventType;
		}

	}

#pragma warning disable
    public class EventExpanded : Event
    {
        public List<Arrest> arrestBinderList { get; set; }
        public List<Case> caseBinderList { get; set; }
        public List<Charge> chargeBinderList { get; set; }
        public List<DispositionBinder> dispositionBinderList { get; set; }

        public override string ToDisplay()
        {
            Arrest arrest = null;
            // The null-conditional count treats a null list like an empty one, which leaves arrest
            // null.
            if (arrestBinderList?.Count > 0)
                arrest = arrestBinderList[0];

            string display = "";
            if (arrest != null)
            {
                // The date comes from GetDateStr, which reads the same first arrest, followed by
                // three strings from Arrest helpers in this order.
                display += GetDateStr() + arrest.GetCommaFacilityStr() + arrest.GetCommaArrestingAgencyStr() + arrest.GetCommaArrestingOfficerStr();
            }

                // This branch is also reached when an arrest exists but all four parts are empty.
                if ( string.IsNullOrEmpty(display))
            {
                string str = dispositionBinderList?.Count > 0 ? dispositionBinderList[0]?.type : null;
                if (string.IsNullOrEmpty(str))
                    str = "Arrest";
                // Only the first character is upper-cased: a disposition type "release" gives
                // "Event: Release", and no disposition type gives "Event: Arrest".
                str = str[0].ToString().ToUpper() + str.Substring(1);

                display = "Event: " + str;
            }

            return display;
        }

        public string GetDateStr()
        {
            // Returns the first arrest's arrestDate on the first pass; an empty list yields an
            // empty string.
            foreach (Arrest arrest in arrestBinderList)
                return arrest.arrestDate;

            return "";
        }

        public DateTime GetDate()
        {
            string str = "";
            // Any exception inside the try, including a failed culture-dependent DateTime.Parse,
            // is logged at Debug level and answered with lastUpdateDate_date.
            try
            {
                str = GetDateStr();

                if (string.IsNullOrEmpty(str))
                {
                    ApplicationLogs.AddLog("EventExpanded", "DateStr is empty using lastUpdateDate", Microsoft.Extensions.Logging.LogLevel.Debug);
                    return lastUpdateDate_date;
                }
                else
                    return DateTime.Parse(str);
            }
            catch
            {
                ApplicationLogs.AddLog("EventExpanded", "GetDate() Parse Exception: " + str, Microsoft.Extensions.Logging.LogLevel.Debug);
                return lastUpdateDate_date;
            }
        }

    }
#pragma warning restore

public class DispositionBinder : IdObject
    {
        public bool isRead { get; set; }
        /// <summary>
        /// Newtonsoft gathers JSON properties with no matching member into UnknownFields when
        /// reading, and writes them back when serializing.
        /// </summary>
        [Newtonsoft.Json.JsonExtensionData]
        public Dictionary<string, Newtonsoft.Json.Linq.JToken> UnknownFields { get; set; }
        /// <summary>
        /// These hide the inherited members of the same names with a string id and a list of
        /// name/value Reference objects.
        /// </summary>
        public new string id { get; set; }
        public new List<Reference> references { get; set; }
        public List<string> idList { get; set; }
        public DispositionData data { get; set; }
        public string event_id { get; set; }
        public string type { get; set; }
        public string arrestingAgency { get; set; }
        public string scheduledRelease { get; set; }

        public string ToDisplay()
        {
            string display = "Disposition: ";

            if (data != null)
            {
                // Number is added whenever data exists, even when dcNumber is empty.
                display += " Number: " + data.dcNumber;
            }

            if (!string.IsNullOrEmpty(data?.facility))
                display += " - Facility: " + data.facility;

            // A booking date appears only together with an event date; for example, data with
            // dcNumber "12" and eventDate "x" and nothing else gives "Disposition:  Number: 12 -
            // Event date: x".
            if (!string.IsNullOrEmpty(data?.eventDate))
            {
                if (!string.IsNullOrEmpty(data.originalBookDateTime))
                    display += " - Booking Date: " + data.originalBookDateTime;

                display += " - Event date: " + data.eventDate;
            }

            if (!string.IsNullOrEmpty(data?.database))
                display += " - Data base: " + data.database;

            if (!string.IsNullOrEmpty(arrestingAgency))
                display += " - Arresting agency: " + arrestingAgency;

            if (!string.IsNullOrEmpty(scheduledRelease))
                display += " - Scheduled release: " + scheduledRelease;

            if (!string.IsNullOrEmpty(data?.age))
            {
                display += " - Age: " + data.age;
            }

            return display;
        }
    }

    public class Reference
    {
        public string name { get; set; }
        public string value { get; set; }
    }

     public class DispositionData
    {
        public string database { get; set; }
        public string dcNumber { get; set; }
        public string originalBookDateTime { get; set; }
        public string facility { get; set; }
        public string age { get; set; }
        public string eventDate { get; set; }


    }
}
