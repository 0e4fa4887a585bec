/*
 * Charge carries one charge record and talks to the server the same way Case does. InsertCharge
 * sets ACTION_EXPORT and calls Save, which posts the object and copies back the id when the status
 * is SUCCESS. FindCharge posts a ChargeFinder to a paged search path and returns a parsed list, or
 * null on any failure. Test saves a generated charge, searches for it and returns a text log, and
 * ToDisplay gives a short summary.
 */
using System;
using System.Collections.Generic;
using GalnoBex.Json;

namespace Alravik.VisualCasino.SinClient7.BL.Event
{
	public class Charge : IdObject
	{
		public string event_id;
	    public int? arrestNumber;
	    public int? chargeId;
	    public string caseNumber;				
	    public string crimeType;
	    public int? counts;
	    public string modifier;
	    public string controlNumber;
	    public string warrantNumber;
	    public string arrestCode;
	    public string chargeDescription;
	    public string bondType;
	    public double? bondAmount;
	    public string courtType;
	    public string courtTime;
	    public string chargeStatus;
	    public string offenseDate;
	    public string arrestDate;
	    public string arrestingAgency;

		public JsonResult InsertCharge(SinConnection2 connection)
		{
			// Save does not set action itself, so this step decides the action the posted body
			// carries.
			this.action = ACTION_EXPORT;
			return this.Save(connection);
		}

		private static JsonResult FindChargeJsonResult(SinConnection2 connection, ChargeFinder chargeFinder, int start, int limit)
		{

			JsonResult jsonResult;
			try
			{
				// The placeholders are replaced as plain text: start 20 and limit 10 give
				// /api/v1/event/charge/search/20/10.
				string uri = "/api/v1/event/charge/search/:start/:limit".Replace(":start", start.ToString()).Replace(":limit", limit.ToString());
				jsonResult = connection.SendPostRequest(uri, chargeFinder);
			}
			catch (Exception ex)
			{
				Console.Out.WriteLine(ex.Message);
				jsonResult = null;
			}

			return jsonResult;
		}

		public static List<Charge> FindCharge(SinConnection2 connection, ChargeFinder chargeFinder, int start, int limit)
		{
            List<Charge> result;
			try
			{
				JsonResult jsonResult = FindChargeJsonResult(connection, chargeFinder, start, limit);
				// A null from the helper makes this line throw, and the catch turns that into a
				// null list.
				result = Json.ToObject<List<Charge>>(jsonResult.result.ToString());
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
			string uri = "/api/v1/event/charge/save";
			JsonResult jsonResult = connection.SendPostRequest(uri, this);
			// The status check ignores case; on other statuses the id is left unchanged.
			if (jsonResult.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
				this.id = Json.ToObject<Charge>(jsonResult.result.ToString()).id;
			return jsonResult;
		}

		public static string Test(SinConnection2 sinConnection)
		{
			Random random = new Random(DateTime.Now.Millisecond);
			Charge charge = new(); 
			// The upper bound is exclusive, so num runs from 1000 to 9999999; it fills
			// arrestNumber, caseNumber and the ChargeNumber reference.
			int num = random.Next(1000, 10000000);

			charge.event_id = "586bb1bfbc2d955437df9e85";
			charge.arrestNumber = new int?(num);
			charge.arrestingAgency = "TEST";
			charge.caseNumber = num.ToString();
			charge.chargeDescription = "TEST";
	
			charge.references.Add(new SimpleRef("ChargeNumber", num.ToString()));
			charge.references.Add(new SimpleRef("Reference", "Ref Test"));
			string text = "";
			text = text + "\r\nSENT JSON TO SAVE: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(charge);
			JsonResult jsonResult1 = charge.InsertCharge(sinConnection);
			text = text + "\r\nInsert Results: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(jsonResult1);
			ChargeFinder chargeFinder = new();
			chargeFinder.references.Add(new SimpleRef("ChargeNumber", num.ToString()));
			// Both search references use the name ChargeNumber, one with the saved number and one
			// with a literal text value.
			chargeFinder.references.Add(new SimpleRef("ChargeNumber", "SOME BAD SEARCH"));
			text = text + "\r\nSENT JSON TO SEARCH: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(chargeFinder);
			JsonResult result = FindChargeJsonResult(sinConnection, chargeFinder, 0, 10);
			text = text + "\r\nSearch Results: " + DateTime.Now.ToString() + ":\r\n" + Json.ToString(result);
			return text;
		}


		public string ToDisplay()
		{
			string display = "Charge: "; 

			// This uses chargeId, not the server id: chargeId 7 with description THEFT gives
			// "Charge: 7, THEFT", and no chargeId gives "Charge: N/A".
			if (chargeId.HasValue)
			{
				display += chargeId.ToString();
			}
			else display += "N/A";

			if (!string.IsNullOrEmpty(chargeDescription))
			{
				display += ", " + chargeDescription;
			}

			return display;
		}
	}
}
