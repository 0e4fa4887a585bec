/*
 * Case carries one case record and moves it to and from the server over SinConnection2. InsertCase
 * sets ACTION_EXPORT and calls Save, which posts the object and copies the server id back into
 * this instance when the status is SUCCESS. FindCase posts a CaseFinder to a paged search path and
 * parses the result into a list, returning null on any failure. Test chains an insert and a search
 * into a text log.
 */
using System;
using System.Collections.Generic;
using GalnoBex.Json;

namespace Alravik.VisualCasino.SinClient7.BL.Event
{
	public class Case : IdObject
	{
		public string event_id;
		public int? arrestNumber;
	    public int? caseId;
	    public string caseNumber;
	    public string status;
	    public string bondType;
	    public double? bondAmount;
	    public double? fineAmount;
	    public string sentence;
	    public string courtTime;

		/// <summary>
		/// Save does not set action itself, so this step decides the action the posted body
		/// carries.
		/// </summary>
		public JsonResult InsertCase(SinConnection2 connection)
		{
			this.action = ACTION_EXPORT;
			return this.Save(connection);
		}

		private static JsonResult FindCaseJsonResult(SinConnection2 connection, CaseFinder caseFinder, int start, int limit)
		{

			JsonResult jsonResult;
			try
			{
				// The placeholders are replaced as plain text: start 0 and limit 10 give
				// /api/v1/event/case/search/0/10.
				string uri = "/api/v1/event/case/search/:start/:limit".Replace(":start", start.ToString()).Replace(":limit", limit.ToString());
				jsonResult = connection.SendPostRequest(uri, caseFinder);
			}
			catch (Exception ex)
			{
				Console.Out.WriteLine(ex.Message);
				jsonResult = null;
			}

			return jsonResult;
		}

		public static List<Case> FindCase(SinConnection2 connection, CaseFinder caseFinder, int start, int limit)
		{
            List<Case> result;
			try
			{
				JsonResult jsonResult = FindCaseJsonResult(connection, caseFinder, start, limit);
				// A null from the helper makes this line throw, and the catch then returns null,
				// so a failed request and an unparsable result look the same to the caller.
				result = Json.ToObject<List<Case>>(jsonResult.result.ToString());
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
			string uri = "/api/v1/event/case/save";
			JsonResult jsonResult = connection.SendPostRequest(uri, this);
			// The status check ignores case; on any other status the id stays as it was.
			if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
				this.id = Json.ToObject<Case>(jsonResult.result.ToString()).id;
			return jsonResult;
		}

		public static string Test(SinConnection2 sinConnection)
		{
			// The seed is 0–999 from the clock's milliseconds, and the exclusive upper bound puts
			// num in 1000 to 999999.
			int num = new Random(DateTime.Now.Millisecond).Next(1000, 1000000);
			Case icase = new();
			icase.event_id = "586bb1bfbc2d955437df9e85";
			icase.arrestNumber = new int?(num);
			icase.caseNumber = num.ToString();
			icase.status = "TEST";
			icase.references.Add(new SimpleRef("Case", num.ToString()));
			icase.references.Add(new SimpleRef("Reference", "Ref Test"));
			string text = "";
			text = text + "\r\nSENT JSON TO SAVE: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(icase);
			JsonResult jsonResult1 = icase.InsertCase(sinConnection);
			text = text + "\r\nInsert Results: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(jsonResult1);
			CaseFinder caseFinder = new();
			caseFinder.references.Add(new SimpleRef("Case", num.ToString()));
			caseFinder.references.Add(new SimpleRef("Date", "SOME BAD SEARCH"));
			text = text + "\r\nSENT JSON TO SEARCH: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(caseFinder);
			JsonResult result = FindCaseJsonResult(sinConnection, caseFinder, 0, 10);
			text = text + "\r\nSearch Results: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(result);
			return text;
		}

		public string ToDisplay()
		{
			string display = "Case: ";

			// This uses caseId, not the server id: caseId 5, status OPEN and fineAmount 100 give
			// "Case: 5 - OPEN - Fine Amount: 100".
			if (caseId.HasValue)
			{
				display += caseId.ToString();
			}
			else display += "N/A";

			if (!string.IsNullOrEmpty(status))
			{
				display += " - " + status;
			}

			if (bondAmount.HasValue)
			{
				display += " - Bond Amount: " + bondAmount.ToString();
			}

			if (fineAmount.HasValue)
			{
				display += " - Fine Amount: " + fineAmount.ToString();
			}

			if (!string.IsNullOrEmpty(sentence))
			{
				display += " - Sentence: " + sentence;
			}

			return display;
		}
	}
}
