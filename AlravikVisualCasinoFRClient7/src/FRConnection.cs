using GalnoBex.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Alravik.VisualCasino.FRClient7;

/// <summary>
/// Manage the connection to the FR Server.
/// </summary>
public class FRConnection
{
    #region Routes

    internal const string loginPage = "/login";
    internal const string checkCookie = "/checkCookie";
    internal const string logoutPage = "/logout";
    internal const string profilePage = "/profile";
    internal const string userPage = "/user";
    internal const string createSINAlertPage = "/sin-alert";
    internal const string photoPage = "/photos/upload";

    #endregion

    /// <summary>
    /// Server base URL.
    /// </summary>
    public string FRServerBaseUrl { get; set; }

    /// <summary>
    /// Client's proxy setup.
    /// </summary>
    public ProxySetup ProxySetup { get; set; } 

    /// <summary>
    /// Indicates if the library is connected to the SIN server.
    /// </summary>
    public bool Connected { get; private set; }

    /// <summary>
    /// Cookie used later for REST communication with the SIN Server.
    /// </summary>
    CookieContainer CookieContainer { get; set; } 

    /// <summary>
    /// Initialize the library with SIN server address.
    /// </summary>
    /// <param name="sinServerBaseUrl">Server's base URL.</param>
    public FRConnection(string sinServerBaseUrl)
    {
        Init(new ProxySetup(), sinServerBaseUrl);
    }

    /// <summary>
    /// Initialize the library with the SIN server details.
    /// </summary>
    /// <param name="proxySetup">The client's proxy setup.</param>
    /// <param name="sinServerBaseUrl">The SIN server address.</param>
    public FRConnection(ProxySetup proxySetup, string sinServerBaseUrl)
    {
        Init(proxySetup, sinServerBaseUrl);
    }

    /// <summary>
    /// Initialize the FRConnection instance.
    /// </summary>
    /// <param name="proxySetup">The client's proxy setup.</param>
    /// <param name="sinServerBaseUrl">The FR server base URL.</param>
    void Init(ProxySetup proxySetup, string sinServerBaseUrl)
    {
        ProxySetup = proxySetup;
        FRServerBaseUrl = sinServerBaseUrl;
        CookieContainer = new CookieContainer();
        while (FRServerBaseUrl.EndsWith("/") || FRServerBaseUrl.EndsWith("\\"))
        {
            FRServerBaseUrl = FRServerBaseUrl.Substring(0, FRServerBaseUrl.Length - 1);
        }
    }

    /// <summary>
    /// Verify whether another user has replaced this user's cookie.
    /// </summary>
    /// <param name="username">The user's name.</param>
    /// <returns>True if the user is still logged in.</returns>
    public bool CheckCookie(string username)
    {
        // The response is discarded; only the cookies the request leaves in the container matter.
        WebRequestHelper.Send(ProxySetup, FRServerBaseUrl + checkCookie, "GET", new Dictionary<string, string>(), CookieContainer);

        // With no cookies at all the user is treated as logged out. new Uri throws if the base URL
        // is not absolute.
        if (CookieContainer.Count > 0)
        {
            // The session counts as this user's only while the PLAY_SESSION cookie value contains
            // the URL-encoded username.
            Cookie? playSession = CookieContainer.GetCookies(new Uri(FRServerBaseUrl))["PLAY_SESSION"];
            if (playSession != null && playSession.Value.Contains(WebRequestHelper.UrlEncode(username)))
            {
                Connected = true;
                return true;
            }
        }

        Connected = false;
        return false;
    }

    /// <summary>
    /// Log in to the FR server, ending any previous session first.
    /// </summary>
    /// <param name="username">The user's name.</param>
    /// <param name="password">The user's password.</param>
    /// <returns>True if the login succeeded.</returns>
    public bool Connect(string username, string password)
    {
        HttpStatusCode code;
        string? response = "";

        // Ends any earlier session before logging in; the result of the logout is ignored.
        WebRequestHelper.Send(ProxySetup, FRServerBaseUrl + logoutPage, "GET", null, CookieContainer);

        using (MemoryStream stream = new MemoryStream())
        {
            // Both values are URL-encoded so that '&' or '=' inside them cannot split the form
            // fields. The username is sent in the email field.
            string data = "email=" + WebRequestHelper.UrlEncode(username) + "&password=" + WebRequestHelper.UrlEncode(password);
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            stream.Write(bytes, 0, bytes.Length);
            // Rewinds the stream so the upload reads the form body from the start; left at the
            // end, an empty body would be sent.
            stream.Position = 0;

            WebRequestHelper.UploadFile(
                ProxySetup,
                FRServerBaseUrl + loginPage,
                stream,
                "application/x-www-form-urlencoded",
                out code,
                out response,
                CookieContainer);

            if (CookieContainer.Count > 0)
            {
                Cookie? playSession = CookieContainer.GetCookies(new Uri(FRServerBaseUrl))["PLAY_SESSION"];
                // Success is decided by the session cookie alone; the status code and response
                // body from the upload are not checked.
                if (playSession != null && playSession.Value.Contains(WebRequestHelper.UrlEncode(username)))
                {
                    Connected = true;
                    return true;
                }
            }
            Connected = false;
            return false;
        }
    }

    /// <summary>
    /// Purge the server of any sessions for this device and client.
    /// </summary>
    public void Disconnect()
    {
        WebRequestHelper.Send(ProxySetup, FRServerBaseUrl + logoutPage, "GET", null, CookieContainer);
        // Connected is cleared whatever the logout request returns.
        Connected = false;
    }

    /// <summary>
    /// Send a request over to FR server.
    /// </summary>
    /// <param name="page">The request path.</param>
    /// <returns>Server's response as a string.</returns>
    internal string SendRequest(string page)
    {
        Dictionary<string, string> header = new Dictionary<string, string>();
        header.Add("Accept", "application/json");
        return WebRequestHelper.Send(ProxySetup, FRServerBaseUrl + page, "GET", header, CookieContainer);
    }

    /// <summary>
    /// Send a request over to SIN server.
    /// </summary>
    /// <param name="page">The request path.</param>
    /// <param name="formData">Form data.</param>
    /// <returns>Server's response as a string.</returns>
    internal string SendRequest(string page, Dictionary<string, List<string>> formData)
    {
        Dictionary<string, string> header = new Dictionary<string, string>();
        header.Add("Accept", "application/json");
        return WebRequestHelper.SendForm(ProxySetup, FRServerBaseUrl + page, header, formData, CookieContainer);
    }

    /// <summary>
    /// Send a file over to SIN server.
    /// </summary>
    /// <param name="stream">The file stream.</param>
    /// <returns>Server's response as a string.</returns>
    internal string SendFileRequest(Stream stream)
    {
        HttpStatusCode code;
        string response;
        // Only the helper's return value is passed back; the status code and response out values
        // are dropped.
        return WebRequestHelper.UploadFormFile(
        ProxySetup, 
        FRServerBaseUrl + photoPage, 
        stream,
        out code, 
        out response,
        CookieContainer);
    }
}
