/*
 * Posts a stream's full content to a URL through the application's proxy settings and returns the
 * response body as text. The file overload opens the file, sends it and closes it.
 */
using Alravik.VisualCasino.BL;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Net;

namespace Alravik.VisualCasino.Uploader
{
    public class WebRequestHelper
    {
        public static string Send(string urlToSend, Stream attachmentStream)
        {
            var wRequest = (HttpWebRequest)WebRequest.Create(ProxySetting.FixUrlServicePoint(
                    ProxySetting.AppProxySetting, urlToSend));
            wRequest.Proxy = (IWebProxy)ProxySetting.AppProxySetting.GetProxy();
            wRequest.AuthenticationLevel = System.Net.Security.AuthenticationLevel.None;
            // The current Windows user's default credentials are offered to the server when it
            // asks for them.
            wRequest.UseDefaultCredentials = true;
            wRequest.AllowWriteStreamBuffering = true;
            wRequest.Method = "POST";
            wRequest.ContentType = "application/xml";
            wRequest.Timeout = ProxySetting.AppProxySetting.Timeout;
            if (attachmentStream != null)
            {
                // ContentLength must be set before the request stream is opened. The stream is
                // read from its start, whatever its current position.
                wRequest.ContentLength = attachmentStream.Length;
                byte[] buffer = new byte[attachmentStream.Length];
                attachmentStream.Position = 0;
                attachmentStream.Read(buffer, 0, (int)attachmentStream.Length);
                wRequest.GetRequestStream().Write(buffer, 0, (int)attachmentStream.Length);
            }

            // A null attachment sends the POST without a body. An HTTP error status makes
            // GetResponse throw a WebException instead of returning.
            StreamReader sr = new StreamReader(wRequest.GetResponse().GetResponseStream());
            try
            {
                return sr.ReadToEnd();
            }
            finally
            {
                sr.Close();
                sr.Dispose();
            }
        }

        public static string Send(string url, string attachmentFileName)
        {
            using (Stream reader = new FileStream(attachmentFileName, FileMode.Open))
            {
                return Send(url, reader);
            }
        }
    }
}
