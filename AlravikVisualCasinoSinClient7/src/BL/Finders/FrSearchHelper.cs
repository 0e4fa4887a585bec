/*
 * Runs a photo face-match search across several connections on a background thread, then resolves
 * the matched names into suspects. BeginSearch starts DoSearch, which opens a session per
 * connection, uploads the image, and calls GetStatus every 200 ms until no session is pending.
 * GetStatus fetches results for pending sessions. When a session finishes with matches, it
 * searches suspects by the matched names and keeps only matches that map to a returned suspect.
 * Once nothing is pending, matches below 1.0 are dropped and HasResults fires unless cancelled;
 * GetResultListMap then turns the sessions into score maps per source.
 */
using System;
using System.Collections.Generic;
using Alravik.VisualCasino.SinClient7.BL;

namespace Alravik.VisualCasino.SinClient7.BL.Finders
{
	public class FrSearchHelper
	{
		/// <summary>
		/// Template for the suspect name search. When set, GetStatus clones it for each session;
		/// otherwise a new SuspectFinder is used.
		/// </summary>
		public Finder<Suspect> suspectFinder { get; set; }

		bool isCancelled;
		bool isRunning;
		bool isStarted;
		bool hasError;
		Exception exception;

		/// <summary>
		/// Keyed by FR session id. DoSearch replaces it with a fresh dictionary before opening
		/// sessions.
		/// </summary>
		Dictionary<string, SessionResult> runningSessions = new Dictionary<string, SessionResult>();

		/// <summary>
		/// Setting it stops DoSearch at its next check and suppresses HasResults. It does not end
		/// sessions already opened.
		/// </summary>
		public bool IsCancelled { get => isCancelled; set => isCancelled = value; }
		public bool IsRunning { get => isRunning; }
		public bool IsStarted { get => isStarted; }
		public bool HasError { get => hasError; }
		public Exception Exception { get => exception; }
		public System.Drawing.Image image;


		/// <summary>
		/// Single-use: a second call throws, since isStarted is never cleared. The image is kept on
		/// the instance for the upload on the worker thread.
		/// </summary>
		public void BeginSearch(List<SinConnection2> sinConnections, System.Drawing.Image image)
		{
			if((this.isStarted))
			{
				throw new Exception("Can not run this multiple times.  Please start a new FrSearchHelper");
			}
			this.isStarted = true;
			this.isRunning = true;
			this.image = image;
			System.Threading.Thread thread = new System.Threading.Thread(DoSearch);
			thread.Start(sinConnections);
		}

		/// <summary>
		/// Called by DoSearch every 200 ms, and callable from outside. When a pending session stops
		/// pending with matches, its match names go as comma-joined idListMerged into a suspect
		/// search of up to 500. Only matches that map to a returned suspect are kept. A duplicate
		/// matchName within one session makes nameDict.Add throw.
		/// </summary>
		public void GetStatus(out int pendingCount, out int completedCount)
		{
			pendingCount = 0;
			completedCount = 0;
			// With no sessions, both counts stay 0 and HasResults is not raised.
			if (runningSessions.Count > 0)
			{
				foreach (string key in runningSessions.Keys)
				{
					SessionResult result = runningSessions[key];
					if (result.isPending)
					{

						result.results = FrMatch.GetResults(result.connection, result.sessionId, false, out bool isPending);
						result.isPending = isPending;
						if (!result.isPending && result.results.Count > 0)
						{
							// time to do name searches
							Finder<Suspect> finder;
							if (suspectFinder == null)
							{
								finder = new SuspectFinder();
							}
							else
							{
								finder = suspectFinder.clone();
							}

							Dictionary<string, FrMatch> nameDict = new Dictionary<string, FrMatch>();
							finder.idList = new List<string>();
							foreach (FrMatch match in result.results)
							{
								nameDict.Add(match.matchName, match);
								finder.AddIdListMerged(match.matchName);
							}
							finder.start = 0;
							finder.limit = 500;

							List<Suspect> suspects = finder.search(result.connection);
							List<FrMatch> newResults = new List<FrMatch>();
							foreach (Suspect sus in suspects)
							{
								FrMatch tempFrMatch;
								if (nameDict.TryGetValue(sus.id, out tempFrMatch))
								{
									newResults.Add(tempFrMatch);
								}
								else if (sus.idList != null)
								{
									foreach (String str in sus.idList)
									{
										if (nameDict.TryGetValue(str, out tempFrMatch))
										{
											// the id doesn't match, probably an id conversion
											tempFrMatch.matchId = sus.id;
											newResults.Add(tempFrMatch);
											break;
										}
									}
								}
							}
							// remap results to the new value
							result.results = newResults;
						}
					}
				}

				pendingCount = 0;
				completedCount = 0;
				int count = 0;
				foreach (string key in runningSessions.Keys)
				{
					SessionResult result = runningSessions[key];
					if (result.isPending)
					{
						pendingCount += 1;
					}
					else
					{
						completedCount += 1;
						if (result.results != null)
						{
							count += result.results.Count;
						}
					}
				}
				// Once nothing is pending, every call filters scores and raises HasResults again.
				if (pendingCount == 0)
				{
					RemoveBadResults(1.0f);
					this.DoHasResults();
				}
			}
		}

		/// <summary>
		/// Keeps matches scoring at least minimum: with 1.0, a 0.99 match is dropped and a 1.0
		/// match stays.
		/// </summary>
		private void RemoveBadResults(float minimum)
		{
			foreach (string key in runningSessions.Keys)
			{
				SessionResult result = runningSessions[key];
				if (result.results != null)
				{
					List<FrMatch> newResults = new List<FrMatch>();
					foreach (FrMatch match in result.results)
					{
						if (match.matchScore >= minimum)
						{
							newResults.Add(match);
						}
					}
					result.results = newResults;
				}
			}
		}

		public event EventHandler HasResults;
		/// <summary>
		/// Raised on whichever thread called GetStatus, which is the DoSearch worker during
		/// polling.
		/// </summary>
		private void DoHasResults()
		{
			if ((HasResults != null) && !isCancelled)
			{
				HasResults(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// A failing connection is logged and recorded in exception and hasError, but the loop goes
		/// on and that connection gets no session entry. If every connection fails, the first poll
		/// finds no sessions, the loop ends, and HasResults is not raised.
		/// </summary>
		private void DoSearch(object obj)
		{
			try
			{
				List<SinConnection2> sinConnections = (List<SinConnection2>)obj;
				runningSessions = new Dictionary<string, SessionResult>();
				foreach (SinConnection2 connection in sinConnections)
				{
					try
					{
						if (this.isCancelled)
						{
							return;
						}
						// Cancellation is checked before starting a session and before uploading,
						// so a cancel stops work on the remaining connections.
						string sessionId = FrMatch.StartFrSession(connection);
						SessionResult result = new SessionResult(sessionId, connection);
						if (this.isCancelled)
						{
							return;
						}
						FrMatch.SendFrSearchPhoto(result.connection, result.sessionId, "0", this.image);
						result.imageUploaded = true;
						runningSessions.Add(sessionId, result);
					}
					catch (Exception ex)
					{
						GalnoBex.Logging.ApplicationLogs.AddLog("FrSearchHelper", "Exception performing search on connection: " + connection.SourceDisplay + ": " + ex.Message + ": " + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
						exception = ex;
						hasError = true;
					}
				}

				int pendingCount = 0;
				do
				{
					System.Threading.Thread.Sleep(200);
					if (isCancelled)
					{
						return;
					}

					int completedCount;
					GetStatus(out pendingCount, out completedCount);
				} while (pendingCount != 0);
			}
			catch (Exception ex)
			{
				GalnoBex.Logging.ApplicationLogs.AddLog("FrSearchHelper", "Exception performing search: " + ex.Message + ": " + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
				this.exception = ex;
				this.isRunning = false;
				hasError = true;
			}
			finally
			{
				this.isRunning = false;
			}
		}


		/// <summary>
		/// The callback is attached before the search thread starts, so it cannot miss HasResults.
		/// </summary>
		public static FrSearchHelper BeginSearch(System.Drawing.Image image, List<SinConnection2> sinConnections, Finder<Suspect> suspectFinder, EventHandler callback)
		{
			FrSearchHelper fsh = new FrSearchHelper();
			fsh.suspectFinder = suspectFinder;
			if (callback != null)
			{
				fsh.HasResults += callback;
			}
			fsh.BeginSearch(sinConnections, image);
			return fsh;
		}


		/// <summary>
		/// One entry per session, keyed by the connection's source name. Each match becomes a
		/// ScoreMap with its name as id, its score, and sortScore 0.
		/// </summary>
		public Dictionary<string, List<ScoreMap>> GetResultListMap()
		{
			Dictionary<string, List<ScoreMap>> scoreMapsBySource = new Dictionary<string, List<ScoreMap>>();

			foreach (string key in runningSessions.Keys)
			{
				List<ScoreMap> scoreMaps = new List<ScoreMap>();
				SessionResult result = runningSessions[key];

				foreach (FrMatch match in result.results)
				{
					ScoreMap map = new ScoreMap();
					map.id = match.matchName;
					map.score = match.matchScore;
					map.sortScore = 0;
					scoreMaps.Add(map);
				}
				scoreMapsBySource.Add(result.connection.SourceName, scoreMaps);
			}

			return scoreMapsBySource;
		}
	}

	/// <summary>
	/// isPending starts true, so GetStatus queries each new session at least once.
	/// </summary>
	public class SessionResult
	{
		public string sessionId;
		public SinConnection2 connection;
		public List<FrMatch> results;
		public bool imageUploaded;
		public bool isPending = true;

		public SessionResult(string sessionId, SinConnection2 connection)
		{
			this.sessionId = sessionId;
			this.connection = connection;
		}
	}
}
