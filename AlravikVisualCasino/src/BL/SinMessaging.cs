/*
 * Runs a timed sending job and a timed retrieving job, and provides static helpers that exchange
 * messages with a remote server over HTTP POST. Each Start method loads and resets a ServiceStatus
 * record in the database, saves it, and passes the connection factory and that status to its own
 * SinLogging object. It then arms a System.Threading timer that calls that object's callback. Stop
 * methods record an end time and disarm the timer. The static helpers build query-string URLs from
 * a server root, id and password, and call Send, or UploadFileEx for message uploads.
 */
using System;
using System.Net;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Net.Mail;
using System.IO;
using System.Drawing;
using System.Collections.Generic;

using Renronia.Data;
using Renronia.Web;

using GalnoBex.Data;
using GalnoBex.Logging;

using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Alravik.VisualCasino.BL
{
	public class SinMessaging
	{
		/// <summary>
		/// Each page name is appended to the server root after ForceEndSlash, followed by a query
		/// string that always starts with sinid and password.
		/// </summary>
		public static string inboxUrl = "ipsininbox.php";
		public static string sendUrl = "ipsinsendmht.php";
		public static string messageReceivedUrl = "ipsinmhtdone.php";
		public static string getMessageUrl = "ipsingetmht.php";
		public static string testUrl = "ipsintest.php";

        public String Version { get; set; }
        /// <summary>
        /// Separate SinLogging objects, one per job, built with the same version and given the same
        /// SinSetting instance in the constructor.
        /// </summary>
        private SinLogging sendLog;
		private SinLogging retrieveLog;
		
		/// <summary>
		/// Both timers are created disarmed, with infinite due time and period; only the Start
		/// methods arm them.
		/// </summary>
		private System.Threading.Timer sendTimer;
		private System.Threading.Timer retrieveTimer;
		/// <summary>
		/// Null until the matching Start method loads a status; the Stop methods check for null
		/// before saving.
		/// </summary>
		private ServiceStatus sendServiceStatus;
		private ServiceStatus retrieveServiceStatus;
		private IDbConnectionFactory connectionFactory;

        public SinLogging SendLog
		{
			get
			{
				return sendLog;
			}
		}

		public SinLogging RetrieveLog
		{
			get
			{
				return retrieveLog;
			}
		}

		public IDbConnectionFactory ConnectionFactory
		{
			get
			{
				return connectionFactory;
			}
			set
			{
				connectionFactory = value;
			}
		}

		/// <summary>
		/// The factory passed here becomes the timer state object, so timer-driven callbacks
		/// receive it as their argument.
		/// </summary>
		public SinMessaging(IDbConnectionFactory connectionFactory, SinSetting sinSetting, string version)
		{
			this.connectionFactory = connectionFactory;
            this.Version = version;
			sendLog = new SinLogging(version);
			retrieveLog = new SinLogging(version);
			sendLog.SinSetting = sinSetting;
			retrieveLog.SinSetting = sinSetting;
			sendTimer = new System.Threading.Timer(sendLog.SendCallback, connectionFactory, Timeout.Infinite, Timeout.Infinite);
			retrieveTimer = new System.Threading.Timer(retrieveLog.RetrieveCallback, connectionFactory, Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>
		/// Polls every 500 ms until the send worker reports it is idle, then runs SendCallback on
		/// the caller's thread with null state. The caller is therefore blocked for the whole send.
		/// </summary>
		public void ForceSend()
		{
            while (sendLog.ThreadIsWorking)
            {
                Thread.Sleep(500);
            }
            sendLog.ConnectionFactory = this.connectionFactory;
			sendLog.SendCallback(null);
		}
		
		
		public void StartSend()
		{
			StartSend(sendLog.SinSetting.SinPollingIntervalAsMillisecond);
		}

		public void StartRetrieve()
		{
			StartRetrieve(retrieveLog.SinSetting.SinPollingIntervalAsMillisecond);
		}

		/// <summary>
		/// Database errors while preparing the status are logged and swallowed, so the timer still
		/// starts; sendServiceStatus then keeps its previous value, which is null on a first call.
		/// A due time of 0 fires the first run immediately; for example, 60000 then repeats it
		/// every minute.
		/// </summary>
		public void StartSend(int timerInMilliseconds)
		{
			try
			{
				using (DbConnection connection = connectionFactory.CreateConnection())
				{
					try
					{
						sendServiceStatus = ServiceStatus.GetServiceStatus(connection, null, "SIN Service Send: (" + sendLog.SinSetting.PropertyName + ")");
						// Resetting with the machine name records which host runs the service
						// before the status is saved.
						sendServiceStatus.Reset(Environment.MachineName);
                        sendServiceStatus.CurrentMessage = "Start Send";
						sendServiceStatus.Save(connection, null);
						ApplicationLogs.AddLog("SIN SEND", "SIN Service Send: (" + sendLog.SinSetting.PropertyName + ")", LogLevel.Debug);
					}
					finally
					{
						connectionFactory.DisposeConnection(connection);
					}
				}
			}
			catch(Exception E)
			{
				ApplicationLogs.AddLog("SIN SEND", "Exception: " + E.Message + ": " + E.StackTrace, LogLevel.Debug);
			}

			// Assigned outside the try, so the callback gets the factory even when the status
			// lookup failed.
			sendLog.ConnectionFactory = connectionFactory;
			sendLog.ServiceStatus = this.sendServiceStatus;
			sendTimer.Change(0, timerInMilliseconds); 
		}

		public void StartRetrieve(int timerInMilliseconds)
		{
			try
			{
				using (DbConnection connection = connectionFactory.CreateConnection())
				{
					try
					{
						// The name is built from sendLog's SinSetting, which is the same object
						// retrieveLog holds, so the property name matches.
						retrieveServiceStatus = ServiceStatus.GetServiceStatus(connection, null, "SIN Service Retrieve: (" + sendLog.SinSetting.PropertyName + ")");
						retrieveServiceStatus.Reset(Environment.MachineName);
						retrieveServiceStatus.CurrentMessage = "StartRetrieve";
						retrieveServiceStatus.Save(connection, null);
						ApplicationLogs.AddLog("SIN RETRIEVE", "SIN Service Retrieve: (" + sendLog.SinSetting.PropertyName + ")", LogLevel.Debug);
					}
					finally
					{
						connectionFactory.DisposeConnection(connection);
					}
				}
			}
			catch(Exception E)
			{
				ApplicationLogs.AddLog("SIN RETRIEVE", "Exception: " + E.Message + ": " + E.StackTrace, LogLevel.Debug);
			}

			retrieveLog.ConnectionFactory = connectionFactory;
			retrieveLog.ServiceStatus = this.retrieveServiceStatus;
			retrieveTimer.Change(0, timerInMilliseconds); 
		}

		public void StopSend()
		{
			// Skipped when no status was loaded; the timer is disarmed in every case.
			if (sendServiceStatus != null)
			{
				try
				{
					using (DbConnection connection = connectionFactory.CreateConnection())
					{
						try
						{
							sendServiceStatus.LastEnd = DateTime.Now;
							sendServiceStatus.CurrentMessage = "StopSend";
							sendServiceStatus.Save(connection, null);
						}
						finally
						{
							connectionFactory.DisposeConnection(connection);
						}
					}
				}
				catch(Exception E)
				{
					ApplicationLogs.AddLog("SIN SEND", "Stop Send Exception: " + E.Message + ": " + E.StackTrace, LogLevel.Debug);
				}
			}

			ApplicationLogs.AddLog("SIN SEND", "Stop Send", LogLevel.Debug);
			// Disarming prevents future runs but does not interrupt a callback already running.
			sendTimer.Change(Timeout.Infinite, Timeout.Infinite); 
		}

		public void StopRetrieve()
		{
			if (retrieveServiceStatus != null)
			{
				try
				{
					using (DbConnection connection = connectionFactory.CreateConnection())
					{
						try
						{
							retrieveServiceStatus.LastEnd = DateTime.Now;
							retrieveServiceStatus.CurrentMessage = "StopRetrieve";
							retrieveServiceStatus.Save(connection, null);
						}
						finally
						{
							connectionFactory.DisposeConnection(connection);
						}
					}
				}
				catch(Exception E)
				{
					ApplicationLogs.AddLog("SIN RETRIEVE", "Stop Retrieve Exception: " + E.Message + ": " + E.StackTrace, LogLevel.Debug);
				}
			}
			ApplicationLogs.AddLog("SIN RETRIEVE", "Stop Retrieve", LogLevel.Debug);
			retrieveTimer.Change(Timeout.Infinite, Timeout.Infinite); 
		}

        /// <summary>
        /// Static, so subscribers hear about every instance; both events are raised with a null
        /// sender.
        /// </summary>
        public static event EventHandler AfterSend;
		public static event EventHandler AfterRecieve;

        public static void DoAfterSend()
        {
			if (AfterSend != null)
			{
				AfterSend(null, EventArgs.Empty);
			}
		}
		  
		public static void DoAfterRecieve()
		{
			if (AfterRecieve != null)
			{
				AfterRecieve(null, EventArgs.Empty);
			}
		}

		/// <summary>
		/// All data travels in the query string and the POST body is empty. Every failure, whether
		/// DNS or request, is returned as the exception message with successful set to false.
		/// Callers must therefore read the flag, not the text, to tell success from error.
		/// </summary>
		private static String Send(String urlToSend, out bool successful)
		{
			String stringToReturn = "";
			String sendAddr = ProxySetting.FixUrlServicePoint(ProxySetting.AppProxySetting, urlToSend);
			Uri myUri = new Uri(sendAddr);
			
			IPAddress[] addressList;
			try
			{
				// A host that cannot be resolved ends the call here without any request being
				// made.
				addressList = Dns.GetHostAddresses(myUri.Host);
			}
			catch (Exception E)
			{
				successful = false;
				return E.Message;
			}
			bool sucessfulResult = false;

			if (addressList.Length != 0)
			{
				if (addressList.Length > 1 && addressList[1].ToString().Contains("127.0.0.1"))
				{
					sendAddr = sendAddr.Replace(myUri.Host, addressList[1].ToString());
					sucessfulResult = true;
				}

				if (!sucessfulResult)
				{
					sendAddr = sendAddr.Replace(myUri.Host, addressList[0].ToString());
				}
			}
									   
			HttpWebRequest myWebRequest = (HttpWebRequest)WebRequest.Create(myUri);

			myWebRequest.Proxy = ProxySetting.AppProxySetting.GetProxy();
			myWebRequest.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;
			myWebRequest.UseDefaultCredentials = true;
			myWebRequest.AllowWriteStreamBuffering = true;
			myWebRequest.UserAgent = "MSIE 2";
			myWebRequest.Method = "POST";
			myWebRequest.ContentType = "application/mht";
			myWebRequest.ContentLength = 0;
			myWebRequest.Timeout = ProxySetting.AppProxySetting.Timeout;

			try
			{
				// The whole response body is read as text; the reader is closed even if reading
				// throws.
				StreamReader myResponseStreamReader = new StreamReader(myWebRequest.GetResponse().GetResponseStream());
				try
				{
					successful = true;
					stringToReturn = myResponseStreamReader.ReadToEnd();
				}
				finally
				{
					myResponseStreamReader.Close();
				}
			}
			catch (Exception E)
			{
				successful = false;
				stringToReturn = E.Message;
			}

			return stringToReturn;
		}

		public static String SendTest(String sinServer, String sinId, String sinPass, String version, out bool successful)
		{
			return Send(sinServer.ForceEndSlash() +
				testUrl +
				"?sinid=" + sinId +
				"&password=" + sinPass +
				"&version=" + version, out successful);
		}

		/// <summary>
		/// Splits the response on ":MESSAGEID=", drops empty pieces, trims each piece and skips the
		/// "SUCCESS" token. For example, "SUCCESS:MESSAGEID=12:MESSAGEID=15" yields 12 and 15. The
		/// split runs on whatever text Send returned, including error text when successful is
		/// false.
		/// </summary>
		public static List<String> GetMessageIds(String sinServer, String sinId, String sinPass, out bool successful)
		{
			String response = Send(sinServer.ForceEndSlash() +
				inboxUrl +
				"?sinid=" + sinId +
				"&password=" + sinPass, out successful);
			List<String> messageIds = new List<String>();
			String[] ids = response.Split(new String[] { ":MESSAGEID=" }, StringSplitOptions.RemoveEmptyEntries);
			foreach (String id in ids)
			{
				if (! id.Trim().Equals("SUCCESS")) 
				{
					messageIds.Add(id.Trim());
				}
			}
			return messageIds;
		}

		public static String SendGetMessageRequest(String sinServer, String sinId, String sinPass,
			String messageId, out bool successful)
		{
			return Send(sinServer.ForceEndSlash() +
				getMessageUrl +
				"?sinid=" + sinId +
				"&password=" + sinPass +
				"&msgid=" + messageId, out successful);
		}

		/// <summary>
		/// Sends the id of a fetched message to the server's done page.
		/// </summary>
		public static String SendMessageReceivedRequest(String sinServer, String sinId, String sinPass, 
			String messageId, out bool successful)
		{
			return Send(sinServer.ForceEndSlash() +
				messageReceivedUrl +
				"?sinid=" + sinId +
				"&password=" + sinPass +
				"&msgid=" + messageId, out successful);
		}

		public static String SendMessage(String sinServer, String sinId, String sinPass,
			ISinEntity sinEntity, List<Image> images, bool privateCategory)
		{
			// Serializes the entity and images into an MHT string, passing null as the second
			// argument, and then uploads it.
			string mhtString = SinEntity.ToMhtString(sinEntity, null, images, privateCategory);

			return SendMessage(sinServer, sinId, sinPass, mhtString);
		}

		public static String SendMessage(String sinServer, String sinId, String sinPass,
			String mhtString)
		{
			// Uploads through form field "mhtfile" with file name "test" and type application/mht.
			// Unlike Send, errors here propagate to the caller as exceptions.
			return UploadFileEx(sinServer.ForceEndSlash() +
				sendUrl +
				"?sinid=" + sinId +
				"&password=" + sinPass, 
				"mhtfile", 
				"test", 
				"application/mht", 
				mhtString);
		}

	

		/// <summary>
		/// UploadFileEx 
		/// </summary>
		public static string UploadFileEx(String urlToSend, String fileFormName, String fileName, string contenttype,
			string fileContents)
		{
			// An empty or null form name or content type falls back to "file" and
			// "application/octet-stream".
			if(fileFormName == null || fileFormName.Length == 0)
			{
				fileFormName = "file";
			}

			if(contenttype == null || contenttype.Length == 0)
			{
				contenttype = "application/octet-stream";	
			}

			String destinationWithProxy = ProxySetting.FixUrlServicePoint(ProxySetting.AppProxySetting, urlToSend);
			Uri uriToSend = new Uri(destinationWithProxy);
			// The boundary is the current tick count in hex after ten dashes, so it changes on
			// each call.
			string boundary = "----------" + DateTime.Now.Ticks.ToString("x");

			HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(uriToSend);
			webrequest.Proxy = ProxySetting.AppProxySetting.GetProxy();
			webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
			webrequest.Method = "POST";
			webrequest.Timeout = ProxySetting.AppProxySetting.Timeout;
			webrequest.KeepAlive = false;

			// Build up the post message header
			StringBuilder sb = new StringBuilder();
			sb.Append("--");
			sb.Append(boundary);
			sb.Append("\r\n");
			sb.Append("Content-Disposition: form-data; name=\"");
			sb.Append(fileFormName);
			sb.Append("\"; filename=\"");
			sb.Append(fileName);
			sb.Append("\"");
			sb.Append("\r\n");
			sb.Append("Content-Type: ");
			sb.Append(contenttype);
			sb.Append("\r\n");
			sb.Append("\r\n");

			string postHeader = sb.ToString();
			byte[] postHeaderBytes = Encoding.UTF8.GetBytes(postHeader);

			// Build the trailing boundary string as a byte array
			// ensuring the boundary appears on a line by itself
            byte[] boundaryBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");

            // The declared length must equal the bytes actually written: the UTF-8 header, the
            // UTF-8 file contents and the trailing boundary. The StreamWriter below writes UTF-8
            // without a byte-order mark by default, so its output matches these counts.
            long length = postHeaderBytes.Length + Encoding.UTF8.GetByteCount(fileContents) + boundaryBytes.Length;
            webrequest.ContentLength = length;
            Stream requestStream = webrequest.GetRequestStream();
            requestStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

            StreamWriter sw = new StreamWriter(requestStream);
            try
            {
                sw.Write(fileContents);

                // Write out trailing boundary
                sw.Write("\r\n--" + boundary + "\r\n");
                sw.Flush();
            }
            finally
            {
                // Closing the writer also closes the request stream, which completes the body
                // before the response is requested.
                sw.Close();
            }

			StreamReader myResponseStreamReader = new StreamReader(webrequest.GetResponse().GetResponseStream());
            // Waits 1.5 seconds after the response arrives before reading its body.
            Thread.Sleep(1500);
            string result = myResponseStreamReader.ReadToEnd();
            return result;
        }
	}
}
