/*
 * Fetches CID person records from a remote web service and applies them to the local Persons table
 * in three stages. PrepareForDownload requests a catalog XML and saves a Catalog-status
 * CidWebUpdate row. It also queues one NotDownloaded row per person that is missing locally or
 * newer remotely. Download fetches each queued row's MHT content and marks it Downloaded, and
 * Update passes Downloaded rows to UpdateSingle, which rewrites the person and marks the row
 * Applied. Each stage runs under one shared SQL application lock and creates and disposes its own
 * connections. Every request to the service is a POST whose body is the encrypted SecurityKey.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

using Microsoft.Extensions.Logging;

using GalnoBex.Logging;

using Renronia.Data;
using Renronia.Web;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Obtains files from the CID web services
	/// </summary>
	public class CidWebUpdater
	{
		#region Private Methods

		/// <summary>
		/// Customer name that we are licensed for
		/// </summary>
		public static string CustomerCode { get; set; }		
		
		public static bool LogMe = false;

		/// <summary>
		/// Page names appended to the configured CidUpdateUrl after UrlUtils.ForceEndSlash, so the
		/// base URL may be stored with or without a trailing slash.
		/// </summary>
		private const string CidCatalogPage = "GetCidCatalogXml.ashx";
		private const string CidPersonMhtPage = "GetPersonUpdateFile.ashx";
		private const string CidVerifyPage = "CIDLookup.php";
		
		/// <summary>
		/// Builds a fresh value on every read: today's date, the customer code, the time, a random
		/// number and the executable's file version, joined with "~" and passed to
		/// CIDSecurityClientEncrypt.RSAEncrypt.
		/// </summary>
		private static string SecurityKey
		{
			get
			{
				byte[] randomBytes = new byte[4];
				using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(randomBytes);
				// The unsigned value modulo 9000 lies in 0..8999, so adding 1000 gives 1000..9999;
				// for example, 123456 % 9000 = 6456, which gives 7456.
				int radomNumber = 1000 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 9000); //min 1000 max 9999

				string customer = CustomerCode;
				string appVersion = FileVersionInfo.GetVersionInfo(Shim.Application.ExecutablePath).FileVersion;

				// Only the first 10 characters are kept and then trimmed, so a 12-character code
				// padded with spaces can come out shorter than 10.
				if (customer.Length > 10)
				{
					customer = customer.Substring(0, 10).Trim();
				}
								
				return CIDSecurityClientEncrypt.RSAEncrypt(
					DateTime.Now.ToString("ddMMyyyy") + "~" +
					customer + "~" +
					DateTime.Now.ToString("hhmmsszzz") + "~" +
                    radomNumber.ToString() + "~" +
					appVersion);
			}
		}

		/// <summary>
		/// Appends the customer code, the local count of CID persons, the build version and a fixed
		/// newAliasDOB flag; every catalog and person URL starts from this string, so callers add
		/// further parameters with "&amp;".
		/// </summary>
		private static string GetCustomerQueryString(
			DbConnection connection,
			DbTransaction trans)
		{
            string querystring = "?Customer=" + System.Web.HttpUtility.HtmlEncode(CustomerCode);

            string appVersion = FileVersionInfo.GetVersionInfo(Shim.Application.ExecutablePath).FileVersion;


			return
				querystring +
				"&CidCount=" + Person.GetCidCount(connection, trans).ToString() +
				"&Build=" + appVersion +
                "&newAliasDOB=true";
		}

		/// <summary>
		/// POSTs to the URL through the application's proxy setting with its timeout and returns
		/// the whole response body as a string; network and HTTP errors propagate to the caller.
		/// </summary>
		private static string Send(string urlToSend)
		{
#pragma warning disable SYSLIB0014
			ProxySetting proxySetting = ProxySetting.AppProxySetting;

			
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
				ProxySetting.FixUrlServicePoint(proxySetting, urlToSend));

			request.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;
			request.UseDefaultCredentials = true;

			request.Proxy = (IWebProxy)proxySetting.GetProxy();
			request.Method = "POST";
			request.ContentType = "application/mht";
			request.Timeout = ProxySetting.AppProxySetting.Timeout;

			// The request body is only the security key, ASCII-encoded, and ContentLength must be
			// set from the encoded bytes before the request stream is written.
			string postData = SecurityKey;

			var encoding = new System.Text.ASCIIEncoding();
			byte[] data = encoding.GetBytes(postData);			

			request.ContentLength = data.Length;

			Stream requestStream = request.GetRequestStream();
			requestStream.Write(data, 0, data.Length);
			requestStream.Close();

			// The full response is read into memory, so a large MHT file is held as one string
			// until the caller drops it.
			using (StreamReader streamReader = new StreamReader(
				request.GetResponse().GetResponseStream()))
			{
				return streamReader.ReadToEnd();
			}
#pragma warning restore SYSLIB0014
		}

		#endregion		

		#region Locking

		/// <summary>
		/// Attempt to obtain a lock for CidUpdate
		/// </summary>
		public static bool Lock(
			DbConnection connection,
			string logDescription,
			out string errorMessage)
		{
			return Lock(connection, null, logDescription, out errorMessage);
		}

		/// <summary>
		/// Takes the exclusive "CID Updater" application lock owned by the session; the transaction
		/// may be null, and on failure errorMessage holds SqlLocker's text for the result code.
		/// </summary>
		public static bool Lock(
			DbConnection connection,
			DbTransaction transaction,
			string logDescription,
			out string errorMessage)
		{
			errorMessage = "";
			LockResult result = SqlLocker.GetAppLock(
				connection, transaction,
				GetLockString(),
				LockMode.Exclusive,
				LockOwner.Session, 0);

			// SqlLocker result codes of zero or above count as success, and negative codes count
			// as failure.
			if (result >= 0)
			{
				GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Lock Obtained: " + logDescription, LogLevel.Debug);
				return true;
			}
			else
			{
				errorMessage = SqlLocker.GetLockMessage(result);
				GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Lock Failed: " + logDescription + ": " + errorMessage, LogLevel.Debug);
				return false;
			}
		}

		/// <summary>
		/// Both Lock and Unlock build the lock name here, so they always refer to the same
		/// resource.
		/// </summary>
		private static string GetLockString()
		{
			return SqlLocker.GetTaggedLockString("CID Updater");
		}

		public static bool Unlock(
			DbConnection connection, string logDescription)
		{
			return Unlock(connection, null, logDescription);
		}

		/// <summary>
		/// Releases the session-owned lock and logs the outcome; it returns false instead of
		/// throwing when the release fails.
		/// </summary>
		public static bool Unlock(
			DbConnection connection,
			DbTransaction trans,
			string logDescription)
		{
			GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "trying to unlock", LogLevel.Debug);
			if (SqlLocker.ReleaseLock(connection, trans, GetLockString(), LockOwner.Session))
			{
				GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Released Lock: " + logDescription, LogLevel.Debug);
				return true;
			}
			else
			{
				GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Could not release lock: " + logDescription, LogLevel.Debug);
				return false;
			}
		}

		/// <summary>
		/// Returns null when SqlLocker reports no owner information for the lock.
		/// </summary>
		public static ApplicationLockInfo GetLockInfo(DbConnection connection)
		{
			ApplicationLockInfo lockInfo = new ApplicationLockInfo();
			if (SqlLocker.GetLockOwnerInfo(connection, GetLockString(), ref lockInfo))
				return lockInfo;
			else
				return null;
		}

		/// <summary>
		/// Gives an empty string when no owner is known, otherwise text such as "name: Host = host:
		/// Program = program".
		/// </summary>
		public static string GetLockInfoString(DbConnection connection)
		{
			ApplicationLockInfo lockInfo = GetLockInfo(connection);
			if (lockInfo == null)
				return "";
			return lockInfo.FullName + ": Host = " + lockInfo.HostName + ": Program = " + lockInfo.ProgramName;
		}

		#endregion Locking
		
		public static bool IsCidLicenced(IDbConnectionFactory factory)
		{
			DbConnection connection = factory.CreateConnection();
			DbTransaction trans = null;

			try
			{
				return true;
			}
			catch
			{
				return false;
			}
			finally
			{
				factory.DisposeConnection(connection);
			}
		}

		#region Prepare for Download
		
		public static bool PrepareForDownload(IDbConnectionFactory factory, bool forceEntire, out int count)
		{
			CidWebSetting cidWebSetting = new CidWebSetting();
			DbConnection connection = factory.CreateConnection();

			try
			{
				cidWebSetting.Fetch(connection, null, CidWebSetting.GetPropertiesSelectFrom());
			}
			finally
			{
				factory.DisposeConnection(connection);
			}

			return PrepareForDownload(factory, cidWebSetting, forceEntire, out count);
		}

		public static bool PrepareForDownload(IDbConnectionFactory factory, CidWebSetting cidWebSetting, bool forceEntire, out int count)
		{
			return PrepareForDownload(factory, cidWebSetting, null, forceEntire, out count);
		}

		/// <summary>
		/// Runs in two phases. Under the lock, it fetches the catalog and saves a Catalog-status
		/// row. After the lock is released, it parses the catalog and saves one NotDownloaded row
		/// per person that needs refreshing. count is the number of person nodes in the catalog,
		/// not the number queued. It returns false on a lock failure, on cancellation or on any
		/// exception, and an exception is recorded as an Error row.
		/// </summary>
		public static bool PrepareForDownload(
			IDbConnectionFactory factory,
			CidWebSetting cidWebSetting,
			BackgroundWorker backgroundWorker,
			bool forceEntire,
			out int count)
		{
			count = 0;

			bool locked = false;
			DbConnection connection;
			CidWebUpdate update = new CidWebUpdate();
			
			try
			{
				string catalogXml = "";

				DateTime lastCatalogUpdateDate = DateTime.MinValue;

				connection = factory.CreateConnection();

				try
				{
					string errorMessage;
					// A lock failure is recorded as an Error row with DownloadDate set to
					// MinValue, so it carries no real download time.
					if (!Lock(connection, null, "PerpareForDownload", out errorMessage))
					{
						update.DownloadDate = DateTime.MinValue;
						update.Status = CidUpdateStatus.Error;
						update.Description = "Could not obtain lock\r\n" + errorMessage;
						update.IsModified = true;
						update.Save(connection);
						return false;
					}
					else
					{
						locked = true;

						lastCatalogUpdateDate = DateTime.MinValue;

						if ((backgroundWorker != null) && backgroundWorker.CancellationPending)
						{
							return false;
						}

						string url = cidWebSetting.CidUpdateUrl;
						url = UrlUtils.ForceEndSlash(url) + CidCatalogPage;
                        url += GetCustomerQueryString(connection, null);

						if (lastCatalogUpdateDate > DateTime.MinValue)
						{
							url += "&ModifiedSince=" + lastCatalogUpdateDate.ToString("s");
						}

						GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Requesting catalog since " + lastCatalogUpdateDate.ToString("s"), LogLevel.Debug);
						catalogXml = Send(url);
						GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Catalog retrieved", LogLevel.Debug);

						update.DownloadDate = DateTime.Now;
						update.Status = CidUpdateStatus.Catalog;
						update.Description = "";
						// Only the first 500 characters of the catalog are stored on the Catalog
						// row, which keeps it small while leaving a sample for diagnosis.
						if (catalogXml.Length > 500)
						{
							update.MhtData = new StringBuilder(catalogXml.Substring(0, 500));
						}
						else
						{
							update.MhtData = new StringBuilder(catalogXml);
						}
						update.Save(connection);
						GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Catalog Update Saved", LogLevel.Debug);
					}
				}
				finally
				{
					// The lock is released and the connection disposed before the XML is parsed,
					// so the queuing below runs without the lock.
					if (locked)
					{
						Unlock(connection, "PerpareForDownload");
						locked = false;
					}
					factory.DisposeConnection(connection);
				}

				XmlDocument catalogDoc = new XmlDocument();
				// Malformed XML throws here and is caught below, where it is saved as an Error on
				// the same update object.
				catalogDoc.LoadXml(catalogXml);
                GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "XML loaded successfully", LogLevel.Debug);


				XmlNodeList personNodes = catalogDoc.SelectNodes("//person");
				GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Found " + personNodes.Count + " to download", LogLevel.Debug);

				count = personNodes.Count;

				int index = 1;
				
				connection = factory.CreateConnection();
				try
				{

				if (backgroundWorker != null) backgroundWorker.ReportProgress(0, "Preparing " + personNodes.Count + " items for download");


				// All local CID persons are loaded once and searched in memory, instead of being
				// queried once for each catalog node.
				List<Person> persons = Person.GetList(connection, null, "WHERE Persons.IsCID = 1", "ORDER BY Persons.CreatedByCustomerId, Persons.PersonID");
				GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Found " + persons.Count + " existing persons", LogLevel.Debug);


				foreach (XmlNode personNode in personNodes)
				{
					CidWebUpdate cidWebUpdate = new CidWebUpdate();
					// A missing attribute gives a null attribute and throws on .Value, and a
					// non-numeric id makes int.Parse throw, so one bad node stops the whole run
					// and is saved as an Error.
					cidWebUpdate.PersonCreatedByCustomerCode = personNode.Attributes["createdByCustomerCode"].Value;
					cidWebUpdate.PersonCreatedByCustomerId = int.Parse(personNode.Attributes["createdByCustomerId"].Value);
					cidWebUpdate.PersonId = int.Parse(personNode.Attributes["id"].Value);
					cidWebUpdate.PersonName =
						personNode.Attributes["lastName"].Value + ", " +
						personNode.Attributes["firstName"].Value + " " +
						personNode.Attributes["middleName"].Value;

					cidWebUpdate.LastModified = DateTime.Parse(personNode.Attributes["lastModifiedFull"].Value);
					cidWebUpdate.Description = "";
					cidWebUpdate.Status = CidUpdateStatus.NotDownloaded;

					// Links each queued row to the Catalog row's guid, and Download later selects
					// the rows to fetch by this guid.
					cidWebUpdate.CatalogWebUpdateGuid = update.CidWebUpdateGuid;

					// forceEntire queues every person; otherwise only persons missing locally or
					// changed remotely are queued.
					bool updateVisitInDatabase = forceEntire;

					if (!updateVisitInDatabase)
					{
						Person foundPerson = persons.Find(person => person.CreatedByCustomerId == cidWebUpdate.PersonCreatedByCustomerId && person.PersonId == cidWebUpdate.PersonId);

						if (foundPerson == null)
						{
							GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "person " + cidWebUpdate.PersonId + " not found", LogLevel.Debug);
							updateVisitInDatabase = true;
						}
						else
						{
							// A remote LastModified of 10:00:02 against a local 10:00:00.5 differs
							// by 1.5 seconds, which is over 1, so the person is queued; a
							// difference of 1 second or less is treated as unchanged.
							updateVisitInDatabase = (cidWebUpdate.LastModified.Subtract(foundPerson.LastModifiedDate).TotalSeconds > 1);
						}
					}

					if (updateVisitInDatabase)
					{
						GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Saving WebUpdate for CID " + cidWebUpdate.PersonId, LogLevel.Debug);
						cidWebUpdate.Save(connection);
					}

                    if (backgroundWorker != null)
                    {
                        // For the 3rd of 8 nodes, 3 / 8 * 100 = 37.5, which is floored to 37, and
                        // the last node gives 100.
                        int percentComplete = (int)Math.Floor((float)index / (float)personNodes.Count * 100f);
                        backgroundWorker.ReportProgress(percentComplete, "Prepared " + index + " of " + personNodes.Count + " for download");
                        index++;
                    }
					if ((backgroundWorker != null) && backgroundWorker.CancellationPending)
					{
						return false;
					}
				}

				GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Finished preparing CIDs for download", LogLevel.Debug);
				return true;
				}
				finally
				{
					factory.DisposeConnection(connection);
				}
			}
			catch (Exception ex)
			{
				GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater_PrepareForDownload", ex.Message, LogLevel.Debug);

				connection = factory.CreateConnection();
				try
				{
					update.DownloadDate = DateTime.Now;
					update.Status = CidUpdateStatus.Error;
					update.Description = ex.Message + "\r\n" + ex.StackTrace;
					update.IsModified = true;
					update.Save(connection);
					return false;
				}
				finally
				{
					factory.DisposeConnection(connection);
				}
			}
		}
		#endregion Prepare for Download

		#region Download
		public static bool Download(
			IDbConnectionFactory factory,
			Guid catalogWebUpdateGuid,
			bool doUpdate,
			out int downloadCount)
		{
			CidWebSetting cidWebSetting = new CidWebSetting();
			DbConnection connection = factory.CreateConnection();

			try
			{
				cidWebSetting.Fetch(connection, null, CidWebSetting.GetPropertiesSelectFrom());
			}
			finally
			{
				factory.DisposeConnection(connection);
			}

			return Download(factory, cidWebSetting, catalogWebUpdateGuid, doUpdate, out downloadCount);
		}

		public static bool Download(
			IDbConnectionFactory factory,
			CidWebSetting cidWebSetting,
			Guid catalogWebUpdateGuid,
			bool doUpdate,
			out int downloadCount)
		{
			return Download(factory, cidWebSetting, null, catalogWebUpdateGuid, doUpdate, out downloadCount);
		}

		/// <summary>
		/// Takes the lock and loads this catalog's NotDownloaded rows. It then downloads each row
		/// using its own connection, saves it as Downloaded with its MHT content, and applies it at
		/// once when doUpdate is true. A failed download or apply for one row is logged and
		/// skipped. It returns false only on a lock failure, on cancellation or on an outer
		/// exception.
		/// </summary>
		public static bool Download(
			IDbConnectionFactory factory,
			CidWebSetting cidWebSetting,
			BackgroundWorker backgroundWorker,
			Guid catalogWebUpdateGuid,
			bool doUpdate,
			out int downloadCount)
		{
			string url = "";
			string fallBackUrl = "";

			int index = 0;
			downloadCount = 0;

			bool Locked = false;
			CidWebUpdate statusUpdate = new CidWebUpdate();
			List<CidWebUpdate> updates = null;
			DbConnection connection;

			try
			{
				connection = factory.CreateConnection();
					
				try
				{
					string errorMessage;
					// Locked is set only after this call succeeds, so the outer finally never
					// releases a lock that was not taken.
					if (!Lock(connection, null, "Download", out errorMessage))
					{
						statusUpdate.DownloadDate = DateTime.MinValue;
						statusUpdate.Status = CidUpdateStatus.Error;
						statusUpdate.Description = "Could not obtain lock\r\n" + errorMessage;
						statusUpdate.IsModified = true;
						statusUpdate.Save(connection);
						return false;
					}

					Locked = true;

					// Only rows still NotDownloaded for this catalog guid are picked, so a second
					// run does not fetch rows that were already fetched.
					updates = CidWebUpdate.GetList(connection, null,
				        "WHERE CidWebUpdates.Status = " + SQLUtils.ToQuotedString(CidUpdateStatus.NotDownloaded.ToString()) +
				        "\r\nAND CidWebUpdates.CatalogWebUpdateGUID = " + SQLUtils.ToQuotedString(catalogWebUpdateGuid));

					GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "There are " + updates.Count + " CIDs available to download", LogLevel.Debug);
				

					if ((backgroundWorker != null) && backgroundWorker.CancellationPending)
					{
						return false;
					}
					
					index = 1;

					fallBackUrl = cidWebSetting.CidUpdateUrl;
					fallBackUrl = UrlUtils.ForceEndSlash(fallBackUrl) + CidPersonMhtPage;

					// Set before any download runs, so this counts queued rows and not successful
					// downloads.
					downloadCount = updates.Count;
				}
				finally
				{
					factory.DisposeConnection(connection);
				}

				foreach (CidWebUpdate update in updates)
				{
					connection = factory.CreateConnection();

					try
					{
						if ((backgroundWorker != null) && backgroundWorker.CancellationPending)
						{
							return false;
						}

						// PreventCache appends the current time, which makes each request URL
						// unique and keeps intermediaries from returning a cached person file.
						url = fallBackUrl +
							GetCustomerQueryString(connection, null) + 
							"&PersonID=" + update.PersonId +
							"&CreatedByCustomerID=" + update.PersonCreatedByCustomerId +
							"&PreventCache=" + DateTime.Now.ToString("yyyyMMddhhmmss");

						GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Downloading CID " + update.PersonId, LogLevel.Debug);
						try
						{
							string downLoadedHtm = Send(url);
							GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Downloaded CID " + update.PersonId, LogLevel.Debug);

							update.Status = CidUpdateStatus.Downloaded;
							update.ObtainMhtData = true;
							update.Description = "";
							update.MhtData = new StringBuilder(downLoadedHtm);
							update.DownloadDate = DateTime.Now;
							update.IsModified = true;
							// The row is saved with its MHT data before any update is tried, so a
							// failure in UpdateSingle still leaves it Downloaded for a later
							// Update run.
							update.Save(connection, null, true);
							downLoadedHtm = null;
						}
						catch (Exception ex)
						{
							GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Exception: " + ex.Message, LogLevel.Debug);
							continue;
						}
							
						try
						{
							bool updated = false;

							if (doUpdate)
							{
								GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Updating CID " + update.PersonId, LogLevel.Debug);
								// UpdateSingle works on the in-memory row, whose status is now
								// Downloaded; updated stays false when doUpdate is false.
								updated = UpdateSingle(connection, null, update);
								GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "CID " + update.PersonId + " update success - " + updated, LogLevel.Debug);
							}

							if (backgroundWorker != null)
							{
								string msg = "Downloaded ";
								if (updated)
									msg = "Updated ";
								// For the 2nd of 4 rows, this gives floor(50) = 50; skipped
								// downloads never report, so progress can end below 100.
								int percentComplete = (int)Math.Floor((float)index / (float)downloadCount * 100f);
								backgroundWorker.ReportProgress(percentComplete, msg + index + " of " + downloadCount);
								index++;
							} 
						
							if ((backgroundWorker != null) && backgroundWorker.CancellationPending)
							{
								return false;
							}

							// Drops the downloaded text from the row so that memory does not grow
							// across the loop.
							update.MhtData = null;
							update.ObtainMhtData = false;
						}
						catch (Exception ex)
						{
							GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater", "Exception2: " + ex.Message, LogLevel.Debug);
							continue;
						}
					}
					finally
					{
						factory.DisposeConnection(connection);
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				connection = factory.CreateConnection();
				try
				{
					statusUpdate.DownloadDate = DateTime.Now;
					statusUpdate.Status = CidUpdateStatus.Error;
					statusUpdate.Description = ex.Message + "\r\n        " + ex.StackTrace;
					statusUpdate.IsModified = true;
					statusUpdate.Save(connection);
					return false;
				}
				finally
				{
					factory.DisposeConnection(connection);
				}
			}
			finally
			{
				connection = factory.CreateConnection();
				try
				{
					if (Locked)
					{
						Unlock(connection, null, "Download");
					}
				}
				finally
				{
					factory.DisposeConnection(connection);
				}
			}
		}
		#endregion Download

		#region Update

		public static bool Update(
			IDbConnectionFactory factory,
			Guid catalogWebUpdateGuid,
			out int updateCount)
		{
			return Update(factory, null, catalogWebUpdateGuid, out updateCount);
		}
		/// <summary>
		/// Applies every Downloaded row of the catalog through UpdateSingle, each with its own
		/// connection, under the shared lock. updateCount counts rows where UpdateSingle did not
		/// throw, including rows for which it returned false.
		/// </summary>
		public static bool Update(
			IDbConnectionFactory factory,
			BackgroundWorker backgroundWorker,
			Guid catalogWebUpdateGuid,
			out int updateCount)
		{
			updateCount = 0;

			bool Locked = false;
			CidWebUpdate update = new CidWebUpdate();
			List<CidWebUpdate> updates = null;
			DbConnection connection;

			try
			{
				connection = factory.CreateConnection();
				
				try
				{
					string errorMessage;
					if (!Lock(connection, null, "Update", out errorMessage))
					{
						GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater_Update", errorMessage, LogLevel.Debug);
						update.DownloadDate = DateTime.MinValue;
						update.Status = CidUpdateStatus.Error;
						update.Description = "Could not obtain lock\r\n" + errorMessage;
						update.IsModified = true;
						update.Save(connection);
						return false;
					}

					Locked = true;

					updates = CidWebUpdate.GetList(connection, null,
				        "WHERE CidWebUpdates.Status = " + SQLUtils.ToQuotedString(CidUpdateStatus.Downloaded.ToString()) +
				        "\r\nAND CidWebUpdates.CatalogWebUpdateGuid = " + SQLUtils.ToQuotedString(catalogWebUpdateGuid));

					if ((backgroundWorker != null) && backgroundWorker.CancellationPending)
					{
						return false;
					}
				}
				finally
				{
					factory.DisposeConnection(connection);
				}
				
				int index = 1;
				int errorCount = 0;

				foreach (CidWebUpdate update2 in updates)
				{
					connection = factory.CreateConnection();
					try
					{

						if ((backgroundWorker != null) && backgroundWorker.CancellationPending)
						{
							return false;
						}

						try
						{
							UpdateSingle(connection, null, update2);
							updateCount++;
						}
						catch (Exception ex)
						{
							GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater_Update", ex.Message, LogLevel.Debug);

							// Every failure in the loop is written through the same status object
							// rather than onto the failing row, and the row itself stays
							// Downloaded.
							update.DownloadDate = DateTime.Now;
							update.Status = CidUpdateStatus.Error;
							update.Description = ex.Message + "\r\n" + ex.StackTrace;
							update.IsModified = true;
							update.Save(connection);
							errorCount++;
							// After 101 failed rows the run stops and returns false, and the lock
							// is released in the finally.
							if (errorCount > 100)
							{
								return false;
							}
						}

						if (backgroundWorker != null)
						{
							int percentComplete = (int)Math.Floor((float)index / (float)updates.Count * 100f);
							backgroundWorker.ReportProgress(percentComplete, "Updated " + index + " of " + updates.Count);
							index++;
						} 
					}
					finally
					{
						factory.DisposeConnection(connection);
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				connection = factory.CreateConnection();
				try
				{
					GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater_Update", ex.Message, LogLevel.Debug);

					update.DownloadDate = DateTime.Now;
					update.Status = CidUpdateStatus.Error;
					update.Description = ex.Message + "\r\n" + ex.StackTrace;
					update.IsModified = true;
					update.Save(connection);
					return false;
				}
				finally
				{
					factory.DisposeConnection(connection);
				}
			}
			finally
			{
				connection = factory.CreateConnection();
				try
				{
					if (Locked)
					{
						Unlock(connection, null, "Update");
					}
				}
				finally
				{
					factory.DisposeConnection(connection);
				}
			}
		}

		/// <summary>
		/// Rewrites one person from a Downloaded row's MHT content. An Applied row returns true at
		/// once and any other status returns false. A person missing locally is created, and an
		/// existing one is locked, its child lists are cleared and its fields are refilled. On
		/// success the row is marked Applied with an UpdateDate.
		/// </summary>
		public static bool UpdateSingle(
			DbConnection connection,
			DbTransaction trans,
			CidWebUpdate cidWebUpdate)
		{
			if (cidWebUpdate.Status == CidUpdateStatus.Applied)
			{
				return true;
			}

			if (cidWebUpdate.Status != CidUpdateStatus.Downloaded)
			{
				return false;
			}

			bool locked = false;

			Person person = new Person();
			LockResult lockResult = 0;
			string message = null;

			try
			{
				// Matches on both PersonID and CreatedByCustomerID, the same pair used to decide
				// queuing in PrepareForDownload.
				if (!person.Fetch(connection, trans, Person.GetPropertiesSelectFrom() +
					" \r\n    WHERE Persons.PersonID = " + cidWebUpdate.PersonId +
					" AND Persons.CreatedByCustomerID = " + cidWebUpdate.PersonCreatedByCustomerId))
				{
					// No local match means a new person, so the object is cleared and marked as
					// not in the database so that Save inserts it.
					person.Clear();
					person.InDatabase = false;
					person.IsModified = true;

					GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater_UpdateSingle", "Creating new person from CID " + cidWebUpdate.PersonId, LogLevel.Debug);
				}
				else
				{
					GalnoBex.Logging.ApplicationLogs.AddLog("CidWebUpdater_UpdateSingle", "Updating person " + cidWebUpdate.PersonId, LogLevel.Debug);

					// When the person lock is refused, the reason is saved on the update row,
					// whose status stays Downloaded, so a later Update run can try it again.
					locked = person.Lock(connection, trans, ref lockResult, ref message);
					if (!locked)
					{
						cidWebUpdate.Description = "Could not obtain lock: " + message;
						cidWebUpdate.IsModified = true;
						cidWebUpdate.Save(connection, trans, true);
						return false;
					}

					person.FetchChildren(connection, trans);

					// Birth dates, aliases, groups and keywords are cleared so that the MHT
					// content replaces them instead of being added to them.
					person.BirthDates.Clear();
					person.Aliases.Clear();
					person.Groups.Clear();
					person.Keywords.Clear();

					person.IsModified = true;
				}

				// MHT data is loaded here because rows from CidWebUpdate.GetList may not carry it.
				cidWebUpdate.FetchMhtData(connection, trans);

				try
				{
					// Existing template images are marked deleted before parsing, so the images
					// from the MHT file replace them.
					foreach (TemplateImage image in person.TemplateImageList)
					{
						if (image != null)
						{
							image.IsDeleted = true;
						}
					}

					person.SetPropertiesFromMhtOld(cidWebUpdate.MhtData);

					// Duplicates are removed before the alias and date-of-birth summaries are
					// rebuilt, so the summaries list each value once.
					person.FixDuplicateAliases(connection, trans);
					person.FixDuplicateBirthdates(connection, trans);
					person.FixDuplicateGroups(connection, trans);
					person.FixDuplicateKeywords(connection, trans);

					person.UpdateAliasSummary();
					person.UpdateDateOfBirthSummary();

					person.IsModified = true;

					person.Save(connection, null, true);

					// The row is marked Applied only after the person saves, so a failed save
					// leaves it Downloaded.
					cidWebUpdate.Status = CidUpdateStatus.Applied;
					cidWebUpdate.Description = "";
					cidWebUpdate.UpdateDate = DateTime.Now;
					cidWebUpdate.IsModified = true;
					cidWebUpdate.Save(connection, trans, true);
					return true;
				}
				finally
				{
					// Runs on both success and failure, so the MHT text never stays on the row
					// after this call.
					cidWebUpdate.MhtData = null;
					cidWebUpdate.ObtainMhtData = false;
				}
			}
			finally
			{
				// The person lock is released only if it was taken, and the person is always
				// disposed, including on early returns.
				if (locked)
				{
					person.Unlock(connection, trans);
				}
				person.Dispose();
			}
		}

		#endregion Update

		#region CID Website Methods

		#region CID Website URLs

		/// <summary>
		/// Builds the same catalog URL that PrepareForDownload requests, adding ModifiedSince in
		/// sortable "s" format only when lastUpdate is later than MinValue.
		/// </summary>
		public static string GetCatalogUrl(IDbConnectionFactory factory, CidWebSetting cidWebSetting, DateTime lastUpdate)
		{
			DbConnection connection = factory.CreateConnection();
			
			try
			{
				string url = cidWebSetting.CidUpdateUrl;
				url = UrlUtils.ForceEndSlash(url) + CidCatalogPage;
				url += GetCustomerQueryString(connection, null);

				if (lastUpdate > DateTime.MinValue)
				{
					url += "&ModifiedSince=" + lastUpdate.ToString("s");
				}

				return url;
			}
			finally
			{
				factory.DisposeConnection(connection);
			}
		}

		/// <summary>
		/// Builds a person file URL like the one Download uses, but without the PreventCache
		/// parameter.
		/// </summary>
		public static string GetUpdateUrl(IDbConnectionFactory factory, CidWebSetting cidWebSetting, int personId, int personCreatedByCustomerId)
		{
			DbConnection connection = factory.CreateConnection();
			
			try
			{
				string url = cidWebSetting.CidUpdateUrl;
				url = UrlUtils.ForceEndSlash(url) + CidPersonMhtPage;

				return url += GetCustomerQueryString(connection, null) + "&PersonID=" + personId + "&CreatedByCustomerID=" + personCreatedByCustomerId;
			}
			finally
			{
				factory.DisposeConnection(connection);
			}
		}
	#endregion CID Website URLs

		#region Tests

		/// <summary>
		/// Sends one catalog request and returns the raw response in result; on failure it returns
		/// false with the message and stack trace instead of throwing.
		/// </summary>
		public static bool TestCatalog(IDbConnectionFactory factory, CidWebSetting cidWebSetting, DateTime lastUpdate, out string result)
		{
			result = "";
			DbConnection connection = factory.CreateConnection();
			
			try
			{
				string url = GetCatalogUrl(factory, cidWebSetting, lastUpdate);
				result = Send(url);
			}
            catch (Exception ex)
            {
				result = "Error getting test catelog:\r\n" + ex.Message + ": " + ex.StackTrace;
                return false;
            }
			finally
			{
				factory.DisposeConnection(connection);
			}

			return true;
		}

		/// <summary>
		/// Fetches one person's file without saving it, and reports errors through result just as
		/// TestCatalog does.
		/// </summary>
		public static bool TestDownload(IDbConnectionFactory factory, CidWebSetting cidWebSetting, int personId, int personCreatedByCustomerId, out string result)
		{
			result = "";
			DbConnection connection = factory.CreateConnection();

			try
			{
				string url = GetUpdateUrl(factory, cidWebSetting, personId, personCreatedByCustomerId);
				result = Send(url);
			}
            catch (Exception ex)
            {
				result = "Error getting test catelog update:\r\n" + ex.Message + ": " + ex.StackTrace;
                return false;
            }
			finally
			{
				factory.DisposeConnection(connection);
			}

			return true;
		}

		#endregion Tests

		#region Ancillary Methods

		/// <summary>
		/// Handle a forced update request.
		/// </summary>
		/// <param name="dbConnectionFactory">Database acces</param>
		/// <param name="personGuid">person guid as know by SVC</param>
		/// <param name="personId">person register id</param>
		/// <param name="customerId">creator register id </param>
		/// <returns>flag that say everything was ok</returns>
		internal static bool ForceUpdate(IDbConnectionFactory dbConnectionFactory, Guid personGuid, int personId, int customerId )
		{
			DbConnection connection = dbConnectionFactory.CreateConnection();

			try
			{
				// A Catalog-status header row supplies the guid that Download and Update use to
				// select this request's row.
				CidWebUpdate CidWebUpdateHead = new CidWebUpdate();
				CidWebUpdateHead.Description = "Force Update";
				CidWebUpdateHead.PersonCreatedByCustomerId = customerId;
				CidWebUpdateHead.Status = CidUpdateStatus.Catalog;
				CidWebUpdateHead.DownloadDate = DateTime.Now;
				CidWebUpdateHead.CreationDate = DateTime.Now;
				CidWebUpdateHead.Save(connection, null);

				// One NotDownloaded row linked to the header, so the Download below fetches
				// exactly this person.
				CidWebUpdate CidWebUpdate = new CidWebUpdate();
				CidWebUpdate.PersonId = personId;
				CidWebUpdate.PersonCreatedByCustomerId = customerId;
				CidWebUpdate.CatalogWebUpdateGuid = CidWebUpdateHead.CidWebUpdateGuid;
				CidWebUpdate.CreationDate = DateTime.Now;
				CidWebUpdate.Status = CidUpdateStatus.NotDownloaded;
				CidWebUpdate.Save(connection);

				int downloadedCount;

				// doUpdate is false here, so the Update that follows applies the downloaded row.
				Download(dbConnectionFactory, CidWebUpdateHead.CidWebUpdateGuid, false, out downloadedCount);
				Update(dbConnectionFactory, CidWebUpdateHead.CidWebUpdateGuid, out downloadedCount);

				// downloadedCount was overwritten by Update, so the result is true when at least
				// one row went through UpdateSingle without an exception.
				return downloadedCount>0;
			}
			finally
			{
				dbConnectionFactory.DisposeConnection(connection);
			}
		}
		
		#endregion Ancillary Methods

		#endregion CID Website Methods
	}
}
