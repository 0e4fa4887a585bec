using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Alravik.VisualCasino.SinClient7.BL.Finders
{
	public class SuspectFinder : Finder<Suspect>
	{
		public List<string> suspectIds { get; set; }
		[JsonIgnore()]
		public Dictionary<string, List<string>> suspectIdsBySource { get; set; }

		/// <summary>
		/// Hides the base Caching. Finder.search needs both this and the base value to be true.
		/// </summary>
		public bool Caching { get; set; }

		public SuspectFinder()
		{
			suspectIds = new List<string>();
			suspectIdsBySource = new Dictionary<string, List<string>>();
			this.start=0;
			this.limit = 10;
			this.Caching = true;
		}

		protected override string getEndPoint()
		{
			return "/api/v1/suspect/search/bare";
		}

		/// <summary>
		/// Deep copy through JSON. suspectIdsBySource is not serialized, so the clone shares the
		/// original's dictionary.
		/// </summary>
		public override Finder<Suspect> clone()
		{
			SuspectFinder clone = GalnoBex.Json.Json.ToObject<SuspectFinder>(GalnoBex.Json.Json.ToString(this), true);
			clone.suspectIdsBySource = suspectIdsBySource;
			return clone;
		}

		/// <summary>
		/// If sent with a valid searchText, with a bunch of fake ids, it should get back an error message
		/// If the url rejects the call, then it will type to the desktops session not found.
		/// If no error happens then that is a good sign
		/// </summary>
		public static SuspectFinder TestRequestLimits(int objectIdCount, out bool isSuccess)
		{
			SuspectFinder finder = new SuspectFinder();
			finder.idList = new List<string>();
			// The same id is repeated objectIdCount times, so the request grows with the count.
			// For example, 3 gives three copies joined by commas.
			for (int i = 0; i < objectIdCount; i++)
			{
				finder.AddIdListMerged("59bbe45346e0fb0001cecac8");
			}

			JsonResult result = SinConnectionFactory.defaultFactory.GetConnection().SendPostRequest("/api/v1/suspect/testSize", finder);
			if (result.status == "SUCCESS")
			{
				finder = GalnoBex.Json.Json.ToObject<SuspectFinder>(result.result.ToString());
			}

			// Judged from the searchText the server echoes back. It fails if empty, which includes
			// a non-SUCCESS reply, or if it contains "Exception".
			isSuccess = true;
			if (string.IsNullOrEmpty(finder.searchText))
			{
				// searchText should always have a value
				isSuccess = false;
			}
			else if (finder.searchText.Contains("Exception"))
			{
				// if has exception then the call wasn't accepted
				isSuccess = false;
			}

			return finder;
		}
	}
}
