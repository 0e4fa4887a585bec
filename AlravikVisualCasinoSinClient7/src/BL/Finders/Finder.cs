/*
 * Base class for paged server searches; the criteria object itself is serialized as the POST body.
 * Subclasses supply the endpoint and a clone. search posts the criteria, caches successful
 * responses under a key built from the endpoint plus the serialized criteria, and deserializes the
 * result into a list of T. In delayed mode the server returns a search-history record. search
 * polls it every second, remembering its id per source name, until the record reports COMPLETED.
 * searchAsync runs the same search on a new thread and reports through a SimpleTask.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Alravik.VisualCasino.SinClient7.BL.Event;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Alravik.VisualCasino.SinClient7.Caching;
using System.Text.RegularExpressions;
using GalnoBex.Logging;
	
namespace Alravik.VisualCasino.SinClient7.BL.Finders
{
	#pragma warning disable CS0168 // Variable is declared but never used
	public abstract class Finder<T> where T : IdObject
	{
		[DefaultValue(50)]
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int limit { get; set; }
		[DefaultValue(0)]
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int start { get; set; }
		[DefaultValue(null)]
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string sortType { get; set; }
		[DefaultValue(false)]
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool descending { get; set; }
		[DefaultValue(null)]
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string id { get; set; }
		[DefaultValue(null)]
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string searchText { get; set; }
		/// <summary>
		/// Appends one clause, with a leading space, to searchText. Category "name" with values
		/// "Bob", "", " Ann " adds " name:Bob,Ann". Category "text" (any case) drops the label and
		/// joins the values with spaces. Null or empty values are skipped, and nothing is added
		/// when every value is empty. A null searchText becomes just the new clause.
		/// </summary>
		public void appendSearchText(string category, List<string> values)
		{
			bool anything = false;
			string label = category + ":";
			string sep = ",";
			if(category.Equals("text", StringComparison.OrdinalIgnoreCase))
			{
				label = "";
				sep = " ";
			}
			string cur = "";
			foreach(string val in values)
			{
				if(!string.IsNullOrEmpty(val))
				{
					anything = true;
					label += cur + val.Trim();
					cur = sep;
				}
			}
			if(anything)
			{
				searchText += " " + label;
			}
		}
		/// <summary>
		/// Left out of the JSON. startDate_long is serialized under the name startDate instead,
		/// converted by DateTimeHelper.DateTimeToJavaDate, and omitted when no date is set.
		/// </summary>
		[DefaultValue(null)]
		[JsonIgnore]
		public DateTime? startDate { get; set; }
		[JsonProperty(PropertyName = "startDate", NullValueHandling = NullValueHandling.Ignore)]
		public long? startDate_long
		{
			get
			{
				if(!startDate.HasValue)
				{
					return null;
				}
				return GalnoBex.Utils.DateTimeHelper.DateTimeToJavaDate(startDate.Value);
			}
		}
        /// <summary>
        /// Paired with endDate_long in the same way as startDate.
        /// </summary>
        [DefaultValue(null)]
        [JsonIgnore]
		public DateTime? endDate { get; set; }
		[JsonProperty(PropertyName = "endDate", NullValueHandling = NullValueHandling.Ignore)]
		public long? endDate_long
		{
			get
			{
				if(!endDate.HasValue)
				{
					return null;
				}
				return GalnoBex.Utils.DateTimeHelper.DateTimeToJavaDate(endDate.Value);
			}
		}
		[DefaultValue(null)]
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int? lastDays { get; set; }
        [DefaultValue(null)]
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<SimpleRef> references { get; set; }
		public List<ScoreMap> scoreMap { get; set; }
		/// <summary>
		/// Not sent in the request body.
		/// </summary>
		[JsonIgnore()]
		public Dictionary<string, List<ScoreMap>> scoreMapsBySource { get; set; }
		public List<string> idList { get; set; }
		/// <summary>
		/// Comma-joined ids built by AddIdListMerged.
		/// </summary>
		public string idListMerged { get; set; }

		/// <summary>
		/// When true, search takes the search-history path. searchAsync sets it on this instance,
		/// and it stays set for later calls.
		/// </summary>
		[DefaultValue(null)]
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public bool delayedResults { get; set; }

		/// <summary>
		/// This flag only gates reading the cache in search. A successful non-delayed response is
		/// stored whatever its value.
		/// </summary>
		public bool Caching { get; set; }

		[JsonIgnore]
		public bool ignoreSorting;

		protected abstract string getEndPoint();
		public abstract Finder<T> clone();

		/// <summary>
		/// Last search-history id for each connection source name. It is reused as the
		/// searchHistoryId query value on the next delayed search.
		/// </summary>
		private Dictionary<string, string> searchHistoryIdList = new Dictionary<string, string>();

		public Finder()
		{
			Caching = true;
		}

		private void AddSearchHistory(string sourceName, string searchHistoryId)
		{
			lock(searchHistoryIdList)
			{
				if (searchHistoryIdList.ContainsKey(sourceName))
				{
					searchHistoryIdList[sourceName] = searchHistoryId;
				}
				else
				{
					searchHistoryIdList.Add(sourceName, searchHistoryId);
				}
			}
		}

		/// <summary>
		/// Example: calls with "a" and then "b" leave "a,b". Once the string is non-empty, an empty
		/// id still adds a trailing comma.
		/// </summary>
		public void AddIdListMerged(string id)
		{
			if (String.IsNullOrEmpty(idListMerged))
			{
				idListMerged = id;
			}
			else
			{
				idListMerged = idListMerged + "," + id;
			}
		}

		/// <summary>
		/// Marks this finder for delayed results before the thread starts, so the background search
		/// polls the search-history endpoint. The connection travels in Tag, and the caller watches
		/// the task's IsRunning, Status and Result.
		/// </summary>
		public GalnoBex.Threading.SimpleTask<List<T>> searchAsync(SinConnection2 connection)
		{
			GalnoBex.Threading.SimpleTask<List<T>> task = new GalnoBex.Threading.SimpleTask<List<T>>();
			task.Tag = connection;
			task.IsRunning = true;
			this.delayedResults = true;
			System.Threading.Thread thread = new System.Threading.Thread(searchThreadSafe);
			thread.Start(task);
			return task;
		}
		/// <summary>
		/// Static in a generic class, so there is one lock per closed T: all searches of the same
		/// T, across instances and threads, run one at a time.
		/// </summary>
		private static object syncObject = new Object();
		/// <summary>
		/// Status ends as "completed", or as the exception message with IsError set. IsRunning is
		/// cleared in every case.
		/// </summary>
		private void searchThreadSafe(object obj)
		{
			GalnoBex.Threading.SimpleTask<List<T>> task = (GalnoBex.Threading.SimpleTask<List<T>>)obj;
			try
			{
				task.Status = "running";
				task.Result = search((SinConnection2)task.Tag);
				task.Status = "completed";
			}
			catch (Exception ex)
			{
				task.IsError = true;
				task.Status = ex.Message;
			}
			finally
			{
				task.IsRunning = false;
			}
		}

		public virtual List<T> search(SinConnection2 connection)
		{
			JsonResult jsonResult;
			return this.search(connection, out jsonResult);
		}
		public virtual List<T> search(SinConnection2 connection, out JsonResult jsonResult, DateTime? mostrecentDate = null)
		{
			// The lock is re-entrant for the same thread, which the delayed-result polling below
			// relies on when it calls search recursively.
			lock(syncObject)
			{
				try
				{
					List<T> retValue = new List<T>();
					string endPoint = getEndPoint();
					JsonResult cachedResult;
					// Delayed searches append the last search-history id stored for this
					// connection's source, or an empty value on the first call.
					if (this.delayedResults)
					{
						string searchHistoryId;
						if (searchHistoryIdList.ContainsKey(connection.SourceName))
						{
							searchHistoryId = searchHistoryIdList[connection.SourceName];
						}
						else
						{ 
							searchHistoryId = "";
						}
						endPoint += "?searchHistoryId=" + searchHistoryId;
					}
					
					// The key covers the whole serialized criteria, so any change to paging,
					// dates, text or references gives a different cache entry.
					string cachekey = endPoint + JsonConvert.SerializeObject(this);
					
					// The cache is read only when Caching is true (for a SuspectFinder, its own
					// Caching must also be true) and either start is not 0 or no startDate is set.
					// For example, start 0 with a startDate always goes to the server.
					if(((this as SuspectFinder)?.Caching ?? true) && Caching && (start != 0 || !startDate.HasValue))
					{
						cachedResult = Cache.Instance.Get<JsonResult>(Cache.Instance.GetHash(cachekey));
					}
					else
					{
						cachedResult = null;
					}
					if (cachedResult != null)
					{
						GalnoBex.Logging.ApplicationLogs.AddLog("Cache hit SinConnection.SendPostRequest", connection.SinServerBaseUrl + endPoint, Microsoft.Extensions.Logging.LogLevel.Debug);
						jsonResult = cachedResult;
						if (jsonResult.result !=null)
						{
							retValue = GalnoBex.Json.Json.ToObject<List<T>>(jsonResult.result.ToString());
							// The newest lastUpdateDate_date in the cached list decides staleness.
							// When it is at least one whole day old, a clone is posted in the
							// background and its response replaces the cache entry, while this
							// call still returns the cached list.
							DateTime? modified = retValue.OrderByDescending(x => x.lastUpdateDate_date).FirstOrDefault()?.lastUpdateDate_date;
							if(modified.HasValue)
							{
								var now = DateTime.Now;
								TimeSpan? diff = now - modified;
								if(diff.Value.Days >=1)
								{
									// The clone keeps the background request independent of later
									// changes to this finder.
									Finder<T> refreshFinder = this.clone();
									Task.Run(() =>
									{
										try
										{
											return connection.SendPostRequest(endPoint, refreshFinder);
										}
										catch (System.Exception)
										{
											GalnoBex.Logging.ApplicationLogs.AddLog("update request failed SinConnection.SendPostRequest", connection.SinServerBaseUrl + endPoint, Microsoft.Extensions.Logging.LogLevel.Debug);
											return null;
										}
									}).ContinueWith(t =>
									{
										Cache.Instance.Set(Cache.Instance.GetHash(cachekey), t.Result);
									});
								}
							}
						}
						else
						{
							// A cached entry without a result is fetched again and overwritten,
							// whatever the new status.
							jsonResult = connection.SendPostRequest(endPoint, this);
							Cache.Instance.Set(Cache.Instance.GetHash(cachekey), jsonResult);
						}
					}
					else
					{
						jsonResult = connection.SendPostRequest(endPoint, this);

						// Only SUCCESS of a search without delayed results is cached, and SUCCESS
						// and PENDING are processed. Any other status returns an empty list.
						if (jsonResult.status == "SUCCESS" || jsonResult.status == "PENDING")
						{
							if (jsonResult.status == "SUCCESS" && !this.delayedResults)
							{
								Cache.Instance.Set(Cache.Instance.GetHash(cachekey), jsonResult);
							}

							if (this.delayedResults)
							{
								// A COMPLETED SearchHistory returns its fullResults. Otherwise its
								// id is stored, the thread waits one second, and the search
								// repeats with that id until it completes.
								SearchHistory<T> search = GalnoBex.Json.Json.ToObject<SearchHistory<T>>(jsonResult.result.ToString());
								if (search.searchStatus == "COMPLETED")
								{
									this.AddSearchHistory(connection.SourceName, search.id);
									return search.fullResults;
								}
								else
								{
									System.Threading.Thread.Sleep(1000);
									this.AddSearchHistory(connection.SourceName, search.id);
									return this.search(connection, out jsonResult);
								}
							}
							else
							{
								if (jsonResult?.result != null)
								{
									// Quoted numeric strings are compacted by FixNumbers before
									// deserializing.
									retValue = GalnoBex.Json.Json.ToObject<List<T>>(FixNumbers(jsonResult?.result.ToString()));
								}
								else
								{
									retValue = new List<T>();
								}
							}
						}
					}
					try
					{
						EventExpanded ex = (retValue?.Count > 0 ? retValue[0]: default) as EventExpanded;
						if (endPoint == "/api/v1/event/searchExt" && ex != null)
						{
							int a = ex.arrestBinderList.Count;
						}
					}
					catch (System.Exception)
					{
						
					}
					return retValue;
				}
				catch(Exception ex)
				{
					// Logged at Debug with its stack trace and rethrown to the caller.
					GalnoBex.Logging.ApplicationLogs.AddLog("Finder", "Exception: " + ex.Message + ": " + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
					throw ex;
				}
			}
		}

		/// <summary>
		/// Removes spaces inside quoted numeric strings: a run of digits and spaces, optionally
		/// followed by a point and two to four digits. Example: "12 345" becomes "12345" and "1
		/// 000.5 0" becomes "1000.50". Each changed text is replaced everywhere it appears in the
		/// JSON, and only spaces are removed, not other whitespace.
		/// </summary>
		private string FixNumbers(string inputJsonString)
		{
			Regex rx = new Regex("\"[0-9]+[0-9\\s]*(\\.(\\s*[0-9]){2,4})?\"");
			var matches = rx.Matches(inputJsonString);

			foreach(var exp in matches)
			{
				if(exp.ToString().IndexOf(" ") != -1)
				{
					var removedSpaces = exp.ToString().Replace(" ","");
					inputJsonString = inputJsonString.Replace(exp.ToString(), removedSpaces);
				}
			}

			return inputJsonString;
		}
	}
	#pragma warning restore CS0168 // Variable is declared but never used
}
