/*
 * Holds one session with a server: the base URL, proxy settings and a cookie jar. Connect logs in,
 * and every later request goes through the same jar so the session cookie travels with it. Each
 * send method puts the base URL in front of a page path, adds the program-info headers (file
 * uploads excepted), hands the work to WebRequestHelper and wraps the reply with
 * JsonResult.FromJson. A failed reply is logged at debug level but still returned. It also carries
 * a lazily fetched suspect count and the source name and display text set by SinConnectionFactory.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

using GalnoBex.Json;
using GalnoBex.Web;
using Alravik.VisualCasino.SinClient7.BL;

namespace Alravik.VisualCasino.SinClient7
{
    public class SinConnection2
    {
        /// <summary>
        /// Page paths relative to SinServerBaseUrl. Segments written as :name mark values that
        /// belong in the path, and no method in this class fills them in.
        /// </summary>
        internal const string loginPage = "/api/v1/login";
        internal const string logoutPage = "/api/v1/logout";

        //photos
        internal const string photoPage = "/api/v1/photo/upload";
        internal const string photoPageToShell = "/api/v1/photo/uploadToPhoto/:photoId";
        internal const string photoDownloadPage = "/api/v1/photo/:id";
        internal const string savePhotoPage = "/api/v1/photo/save";

        //shell properties
        internal const string propertiesPage = "/api/v1/property/list";
        internal const string propertiesAllPage = "/api/v1/admin/property/all";
        internal const string propertiesByCodePage = "/api/v1/admin/property/byCode/:code";
        internal const string propertiesByIdPage = "/api/v1/admin/property/byId/:id";

        //shell properties - static
        internal const string eyeColorListPage = "/api/v1/eyeColor/list";
        internal const string hairColorListPage = "/api/v1/hairColor/list";
        internal const string genderListPage = "/api/v1/gender/list/0/100";
        internal const string raceListPage = "/api/v1/race/list/0/100";
        internal const string sourceListPage = "/api/v1/source/list";
        internal const string propertyImport = "/api/v1/admin/property/import";

        //shell tags
        internal const string tagsByNamePage = "/api/v1/tag/byName/:name";
        internal const string tagsListPage = "/api/v1/tag/list/:start/:limit";
        internal const string tagImport = "/api/v1/admin/tag/import/:tagName";

        //suspect
        internal const string saveSuspectPage = "/api/v1/suspect/save";

        //alerts
        internal const string saveAlertPage = "/api/v1/alert/save";
        internal const string fixAlertPropertyPage = "/api/v1/alert/updateProperty";

        internal const string alertNewListPage = "/api/v1/alert/vc6/list/:propertyId/:start/:limit";
        internal const string alertNewListPageDays = "/api/v1/alert/vc6/list/:propertyId/:start/:limit/:days";
        internal const string alertDownloadPage = "/api/v1/alert/vc6/downloadAlert/:propertyId/:alertNumber";
        internal const string alertConfirmPage = "/api/v1/alert/vc6/confirmAlert/:propertyId/:alertNumber";
        internal const string alertExistsPageAdmin = "/api/v1/alert/vc6/admin/findAlert/:alertNumber";

        internal const string alertExistsPage = "/api/v1/alert/findAlert/:alertNumber";
        internal const string alertReadPage = "/api/v1/alert/read/:alertId";
        internal const string alertUnreadPage = "/api/v1/alert/unread/:alertId";

        internal const string alertCommentPageList = "/api/v1/alert/comment/list/:parentId";
        internal const string alertCommentSave = "/api/v1/alert/comment/save";

        //events
        internal const string eventSearchPage = "/api/v1/event/search/:start/:limit";
        internal const string saveEventPage = "/api/v1/event/save";

        //arrest
        internal const string arrestSearchPage = "/api/v1/event/arrest/search/:start/:limit";
        internal const string saveArrestPage = "/api/v1/event/arrest/save";

        //case
        internal const string caseSearchPage = "/api/v1/event/case/search/:start/:limit";
        internal const string saveCasePage = "/api/v1/event/case/save";
        
        //charge
        internal const string chargeSearchPage = "/api/v1/event/charge/search/:start/:limit";
        internal const string saveChargePage = "/api/v1/event/charge/save";

        internal const string suspectDownloadPage = "/api/v1/alert/vc6/downloadSuspect/:id";

        //other
        internal const string profilePage = "/profile";
        internal const string userPage = "/user";
        internal const string createSINAlertPage = "/alerts";
        internal const string publishAlertPage = "/alerts/updateRecipients/:alertId";
        internal const string photoTestPage = "/test/upload/:message";

        //facial recognition
        internal const string startFrSessionPage = "/api/v1/fr/startSession";
        internal const string endFrSessionPage = "/api/v1/fr/endSession/:sessionId";
        internal const string uploadFrImagePage = "/api/v1/fr/uploadForFr/:sessionId/:frameId";
        internal const string frListResultsPage = "/api/v1/fr/listResultsRaw/:groupId";

        // Count suspects
        internal const string statCountPage = "/api/v1/stat/count/:collectionName";

        /// <summary>
        /// Shared by every connection made with the two-argument constructor, which creates it the
        /// first time it is still null.
        /// </summary>
        public static ProxySetup DefaultProxySetup{ get; set; }

        public ProgramInfo programInfo { get; set; }

        public string SinServerBaseUrl { get; set; }
        public ProxySetup ProxySetup { get; set; }

        public bool Connected { get; private set; }
        public User LoggedInUser { get; private set; }
        /// <summary>
        /// Each instance has its own jar, so the sessions of different connections never mix. The
        /// PLAY_SESSION cookie that Connect checks lives here.
        /// </summary>
        private CookieContainer CookieContainer { get; set; }

        // -2 - Not retrieved yet, will retrieve when needed if at all
        // -1 - Retrieval attempted but not succesful
        //  Positive number => Success
        // Retrieval intended to compute suspects to answer alert queries
        public long suspectCount = -2;
        /// <summary>
        /// The server is asked only on the first read. After that the field holds the count or -1,
        /// both above -2, so a failed fetch is not retried. Assigning -2 or less through the setter
        /// makes the next read ask again.
        /// </summary>
        public long SuspectCount
        {
            get
            {
                if (this.suspectCount <= -2)
                {
                    this.suspectCount = Stat.GetCount(this, "Suspect");
                }
                return this.suspectCount;
            }
            set { suspectCount = value; }
        }

        /// <summary>
        /// Reads SuspectCount first, which may trigger the server call. Each trailing comma in the
        /// format divides by 1000 and rounds: 1,234,567 gives ~1M and 45,678 gives ~46K. Below 1000
        /// the plain number is returned, and any negative value, such as the -1 failure marker,
        /// shows as N/A.
        /// </summary>
        public string SuspectCountStr
        {
            get
            {
                if (this.SuspectCount < 0)
                {
                    return "N/A";
                }

                var count_formatted = suspectCount.ToString();
                if (suspectCount >= 1000000)
                {
                    count_formatted = "~" + suspectCount.ToString("#,##0,,M", CultureInfo.InvariantCulture);
                }
                else if (suspectCount >= 1000)
                {
                    count_formatted = "~" + suspectCount.ToString("#,##0,K", CultureInfo.InvariantCulture);
                }
                return count_formatted;
            }
        }

        public SinConnection2(ProgramInfo programInfo, string sinServerBaseUrl)
        {
            this.programInfo = programInfo;
            if (DefaultProxySetup == null)
            {
                DefaultProxySetup = new ProxySetup();
            }
            Init(DefaultProxySetup, programInfo, sinServerBaseUrl);
        }

        public SinConnection2(ProxySetup proxySetup, ProgramInfo programInfo, string sinServerBaseUrl)
        {
            Init(proxySetup, programInfo, sinServerBaseUrl);
        }

        /// <summary>
        /// Assigns all per-instance state and creates a fresh cookie jar, so a new connection never
        /// inherits a session. A null sinServerBaseUrl throws at the EndsWith check.
        /// </summary>
        private void Init(ProxySetup proxySetup, ProgramInfo programInfo, string sinServerBaseUrl)
        {
            this.programInfo = programInfo;
            this.ProxySetup = proxySetup;
            this.SinServerBaseUrl = sinServerBaseUrl;
            this.CookieContainer = new CookieContainer();
            // Strips every trailing slash or backslash so that page paths, which all begin with /,
            // join without doubling. A base ending in a slash and a backslash loses both.
            while (this.SinServerBaseUrl.EndsWith("/") || this.SinServerBaseUrl.EndsWith("\\"))
            {
                this.SinServerBaseUrl = this.SinServerBaseUrl.Substring(0, this.SinServerBaseUrl.Length - 1);
            }
        }

        public bool isHealthy()
        {
            JsonResult jsonResult;
            // Delegates to HealthCheck with this connection. This overload discards the reply that
            // the other one returns.
            return HealthCheck.isHealthy(this, out jsonResult);
        }

        public bool isHealthy(out JsonResult jsonResult)
        {
            return HealthCheck.isHealthy(this, out jsonResult);
        }

        /// <summary>
        /// Accept is always sent. The four identifying headers are added only when programInfo is
        /// set; otherwise the request carries Accept alone and a debug note is written.
        /// </summary>
        private Dictionary<string, string> GetProgramInfoHeaders()
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers.Add("Accept", "text/json");
            if (programInfo == null)
            {
                GalnoBex.Logging.ApplicationLogs.AddLog("ProgramInfo", "Missing ProgramInfo", Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            else
            {
                headers.Add("User-Agent", programInfo.ApplicationName + ":" + programInfo.ApplicationVersion);
                headers.Add("ExternalApplication", programInfo.ApplicationName);
                headers.Add("ExternalAppUserName", programInfo.ApplicationUserName);
                headers.Add("ExternalAppVersion", programInfo.ApplicationVersion);
            }
            return headers;
        }

        public bool Connect(string username, string password, ProgramInfo programInfo)
        {
            string logs;
            return Connect(username, password, programInfo, out logs);
        }
        /// <summary>
        /// Returns true only when every check passes: a non-empty reply, a status exactly equal to
        /// SUCCESS (case-sensitive here, unlike JsonResult.IsSuccess), at least one cookie, and a
        /// PLAY_SESSION cookie whose value contains the URL-encoded username, ignoring case. Each
        /// failure sets Connected to false and appends a CRLF-prefixed note to logs. Exceptions,
        /// such as those from a null programInfo, are caught and reported the same way.
        /// </summary>
        public bool Connect(string username, string password, ProgramInfo programInfo, out string logs)
        {
            logs = "";
            try
            {
                this.programInfo = programInfo;

                string postResult = "";

                // Invalidate any existing session
                HttpStatusCode httpStatusCode;
                string responseText = "";
                // Logs out first so that an earlier session in the cookie jar is not carried into
                // the new login. The reply is discarded.
                postResult = WebRequestHelper.Send(ProxySetup, SinServerBaseUrl + logoutPage, "GET", GetProgramInfoHeaders(), this.CookieContainer);

                // Reset before the attempt, so after a failed login LoggedInUser is an empty User,
                // not the previous one.
                LoggedInUser = new User();
                using (MemoryStream ms = new MemoryStream())
                {
                    Login login = new Login();
                    login.email = username;
                    login.password = password;

                    // Uses the programInfo argument, which was also stored on the instance above,
                    // so the headers built next describe the same application.
                    login.application = programInfo.ApplicationName;
                    login.appUserName = programInfo.ApplicationUserName;
                    login.appVersion = programInfo.ApplicationVersion;

                    string str = Json.ToString(login);
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(str);
                    ms.Write(data, 0, data.Length);
                    ms.Position = 0;

                    var myHeaders = GetProgramInfoHeaders();
                    postResult = WebRequestHelper.UploadFile(ProxySetup, SinServerBaseUrl + loginPage, ms, "application/json", out httpStatusCode, out responseText, this.CookieContainer, myHeaders);

                    if (string.IsNullOrEmpty(postResult))
                    {
                        Connected = false;
                        GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection", "Invalid Result: " + postResult, Microsoft.Extensions.Logging.LogLevel.Debug);
                        logs += "\r\nInvalid Result: " + postResult;
                        return false;
                    }

                    var jsonResult = JsonResult.FromJson(postResult);
                    if(jsonResult.status != JsonResult.STATUS_SUCCESS)
                    {
                        Connected = false;
                        GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection", "Not Connected: " + jsonResult.status, Microsoft.Extensions.Logging.LogLevel.Debug);
                        logs += "\r\nNot Connected: " + jsonResult.status;
                        return false;
                    }

                    if (this.CookieContainer.Count <= 0)
                    {
                        Connected = false;
                        GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection", "Invalid Cookies", Microsoft.Extensions.Logging.LogLevel.Debug);
                        logs += "\r\nInvalid Cookies";
                        return false;
                    }
                    // CookieCollection's name indexer returns null when the cookie is absent, so
                    // .Value then throws and the catch reports a Login Exception.
                    var playSession = this.CookieContainer.GetCookies(new Uri(SinServerBaseUrl))["PLAY_SESSION"].Value;
                    if (playSession.ToLowerInvariant().Contains(WebRequestHelper.UrlEncode(username).ToLowerInvariant()))
                    {
                        Connected = true;
                        LoggedInUser = User.GetProfile((JsonResult)jsonResult);
                        return true;
                    }
                    else
                    {
                        Connected = false;
                        GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection", "Invalid Cookies 2", Microsoft.Extensions.Logging.LogLevel.Debug);
                        logs += "\r\nInvalid Cookies 2";
                        return false;
                    }
                }
            }
            catch (System.Exception e)
            {
                Connected = false;
                GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection", "Login Exception: " + e.Message + ": " + e.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                logs += "\r\nLogin Exception: " + e.Message + ": " + e.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Connected becomes false whatever the server answers. The cookie jar and LoggedInUser are
        /// left as they are.
        /// </summary>
        public void Disconnect()
        {
            WebRequestHelper.Send(ProxySetup, SinServerBaseUrl + logoutPage, "GET", GetProgramInfoHeaders(), this.CookieContainer);
            Connected = false;
        }

        /// <summary>
        /// Serializes obj to JSON and posts it as UTF-8 with content type application/json through
        /// the session cookie jar. The HTTP status code and response text from the upload are not
        /// used. Only the returned body is parsed, and a failed result is logged and still handed
        /// back for the caller to check.
        /// </summary>
        internal JsonResult SendPostRequest(string page, object obj)
        {
            GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection.SendPostRequest", SinServerBaseUrl + page, Microsoft.Extensions.Logging.LogLevel.Debug);
            using (MemoryStream ms = new MemoryStream())
            {
                string str = Json.ToString(obj);
                byte[] data = System.Text.Encoding.UTF8.GetBytes(str);
                ms.Write(data, 0, data.Length);
                ms.Position = 0;
                HttpStatusCode httpStatusCode;
                string responseText;

                var myHeaders = GetProgramInfoHeaders();

                var postRes = WebRequestHelper.UploadFile(ProxySetup, SinServerBaseUrl + page, ms, "application/json", out httpStatusCode, out responseText, this.CookieContainer, myHeaders);
                JsonResult jsonResult = JsonResult.FromJson(postRes);
                if (jsonResult.IsFail())
                {
                    GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection: Error", Json.ToString(jsonResult), Microsoft.Extensions.Logging.LogLevel.Debug);
                }
                return jsonResult;
            }
        }

        /// <summary>
        /// Works like the object overload but sends the given text unchanged, so the caller must
        /// supply valid JSON.
        /// </summary>
        internal JsonResult SendPostRequest(string page, string json)
        {
            GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection.SendPostRequest", SinServerBaseUrl + page, Microsoft.Extensions.Logging.LogLevel.Debug);
            using (MemoryStream ms = new MemoryStream())
            {
                string str = json;
                byte[] data = System.Text.Encoding.UTF8.GetBytes(str);
                ms.Write(data, 0, data.Length);
                ms.Position = 0;
                HttpStatusCode httpStatusCode;
                string responseText;

                var myHeaders = GetProgramInfoHeaders();

                var postRes = WebRequestHelper.UploadFile(ProxySetup, SinServerBaseUrl + page, ms, "application/json", out httpStatusCode, out responseText, this.CookieContainer, myHeaders);
                JsonResult jsonResult = JsonResult.FromJson(postRes);
                if (jsonResult.IsFail())
                {
                    GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection: Error", Json.ToString(jsonResult), Microsoft.Extensions.Logging.LogLevel.Debug);
                }
                return jsonResult;
            }
        }

        /// <summary>
        /// Plain GET. The page string is appended to the base URL exactly as given.
        /// </summary>
        internal JsonResult SendRequest(string page)
        {
            GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection.SendGetRequest", SinServerBaseUrl + page, Microsoft.Extensions.Logging.LogLevel.Debug);
            var myHeaders = GetProgramInfoHeaders();
            var getResult = WebRequestHelper.Send(ProxySetup, SinServerBaseUrl + page, "GET", myHeaders, this.CookieContainer);
            JsonResult jsonResult = JsonResult.FromJson(getResult);
            if (jsonResult.IsFail())
            {
                GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection: Error", Json.ToString(jsonResult), Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            return jsonResult;
        }

        /// <summary>
        /// Posts formData through WebRequestHelper.SendForm, where each key can carry several
        /// values.
        /// </summary>
        internal JsonResult SendRequest(string page, Dictionary<string, List<string>> formData)
        {
            GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection.SendRequest", SinServerBaseUrl + page, Microsoft.Extensions.Logging.LogLevel.Debug);
            var myHeaders = GetProgramInfoHeaders();
            var getResult = WebRequestHelper.SendForm(ProxySetup, SinServerBaseUrl + page, myHeaders, formData, this.CookieContainer);
            JsonResult jsonResult = JsonResult.FromJson(getResult);
            if (jsonResult.IsFail())
            {
                GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection: Error", Json.ToString(jsonResult), Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            return jsonResult;
        }

        /// <summary>
        /// With no page given, the upload goes to the photo upload path.
        /// </summary>
        internal JsonResult SendFileRequest(string fileName, Stream stream)
        {
            return SendFileRequest(photoPage, fileName, stream);
        }

        /// <summary>
        /// Unlike the other send methods, this one passes no program-info headers. Only the proxy,
        /// cookies, file name and stream reach the upload.
        /// </summary>
        internal JsonResult SendFileRequest(string page, string fileName, Stream stream)
        {
            GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection.SendFileRequest", SinServerBaseUrl + page, Microsoft.Extensions.Logging.LogLevel.Debug);
            HttpStatusCode httpStatusCode;
            string responseText;
            JsonResult jsonResult = JsonResult.FromJson(WebRequestHelper.UploadFormFile(ProxySetup, SinServerBaseUrl + page, fileName, stream, out httpStatusCode, out responseText, this.CookieContainer));
            if (jsonResult.IsFail())
            {
                GalnoBex.Logging.ApplicationLogs.AddLog("SinConnection: Error", Json.ToString(jsonResult), Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            return jsonResult; ;
        }

        /// <summary>
        /// imageUrl is relative and gets the base URL put in front, just like the page paths.
        /// </summary>
        internal Image GetImage(string imageUrl)
        {
                var MyHeaders = GetProgramInfoHeaders();
                return WebRequestHelper.GetImage(ProxySetup, this.SinServerBaseUrl + imageUrl, MyHeaders, this.CookieContainer);
        }
        public string Test(string message)
        {
            return TestModel.Test(this, message, true);
        }

        /// <summary>
        /// Any value at or below DateTime.MinValue becomes an empty string. Other values are
        /// written with second precision, no time zone offset and invariant culture.
        /// </summary>
        public static string DateTimeToString(System.DateTime dateTime)
        {
            if(dateTime <= System.DateTime.MinValue)
            {
                return "";
            }

            return dateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null and empty text both map to DateTime.MinValue, so the empty case round-trips with
        /// DateTimeToString. Other text goes to DateTime.Parse with the current culture, which
        /// throws on text it cannot read.
        /// </summary>
        public static System.DateTime StringToDateTime(string dateTimeStr)
        {
            if(dateTimeStr == null)
            {
                return System.DateTime.MinValue;
            }
            else if(string.IsNullOrEmpty(dateTimeStr))
            {
                return System.DateTime.MinValue;
            }
            else
            {
                return System.DateTime.Parse(dateTimeStr);
            }
        }

        /// <summary>
        /// Uses SourceName, which stays null until the connection factory assigns it.
        /// </summary>
        public override string ToString()
        {
            return ":" + BL.Source.GetDisplay(this.SourceName) + " Database";
        }

        /// <summary>
        /// Set by SinConnectionFactory when it builds its source list. GetConnection matches
        /// against this and SourceDisplay.
        /// </summary>
        public string SourceName { get; set; }
        public string SourceDisplay { get; set; }
    }
}
