/*
 * Static helpers that send HTTP requests through HttpWebRequest and hand back the response body as
 * a string, or as an image in GetImage. Each request builder passes the URL through
 * ProxySetup.FixUrlServicePoint, applies the ProxySetup's proxy, and routes caller-supplied
 * headers through AddHeader so that restricted headers land on typed properties. Uploads take two
 * shapes: a raw POST body copied from a stream or byte array, and a multipart form with a fixed
 * text field followed by the file. Several methods return the server's error body on an HTTP error
 * status rather than throwing, so callers receive a string either way. Shared state is static: a
 * flag that lets Send alter the https URI parser once per process, and a switch for injected test
 * failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Text;
using System.Web;
using GalnoBex.Logging;
using GalnoBex.Utils;
using Microsoft.Extensions.Logging;

namespace GalnoBex.Web
{
    public class WebRequestHelper
    {
        /// <summary>
        /// Fixed seed, so when fake exceptions are on, the same sequence of failures repeats on
        /// every run.
        /// </summary>
        private static Random exceptionRand = new Random(10);
        /// <summary>
        /// While false, FakeRandomException returns at once and never throws.
        /// </summary>
        private static bool produceFakeExceptions = false;

        public static string HtmlEncode(string input)
        {
            return System.Web.HttpUtility.HtmlEncode(input);
        }
        public static string UrlEncode(string input)
        {
            return System.Web.HttpUtility.UrlEncode(input);
        }

        public static string UrlPathEncode(string input)
        {
            // Each of '/', '?' and '.' is first replaced by what UrlEncode returns for it, and
            // then UrlPathEncode runs over the result. For example, "a/b?c" becomes "a%2fb%3fc",
            // which can sit inside one path segment. A null input throws at the first Replace.
            return System.Web.HttpUtility.UrlPathEncode(input.Replace("/", HttpUtility.UrlEncode("/")).Replace("?", HttpUtility.UrlEncode("?")).Replace(".", HttpUtility.UrlEncode(".")));
        }

        public static string ForceEndSlash(string input)
        {
            if (input.Trim().EndsWith("/")) { return input.Trim(); }
            return input.Trim() + '/';
        }

        public static string UploadFormFile(ProxySetup proxySetup, string url,
            Stream stream,
            out HttpStatusCode statusCode, out string statusDescription, CookieContainer cookieContainer)
        {
            // Passes the literal "UploadFile" as the filename reported in the multipart header.
            return UploadFormFile(proxySetup, url, "UploadFile", stream, out statusCode, out statusDescription, cookieContainer);
        }

        public static string UploadFormFile(ProxySetup proxySetup, 
            string urlToSend, string fileName,
            Stream stream,
            out HttpStatusCode statusCode, out string statusDescription, CookieContainer cookieContainer)
        {
            // These defaults stay in place if no HttpWebResponse is obtained, for example when
            // GetResponse throws.
            statusCode = HttpStatusCode.NoContent;
            statusDescription = "Status code and description where not able to be obtained";

            // The boundary is built from the current tick count in hex, so separate calls get
            // different boundaries.
            string formDataBoundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // The leading CRLF means the body begins with a blank line before the first
            // "--boundary". Each later use of these bytes both ends the previous part and opens
            // the next one.
            byte[] boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + formDataBoundary + "\r\n");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ProxySetup.FixUrlServicePoint(proxySetup, urlToSend));
            request.Proxy = proxySetup.GetProxy();

            request.ContentType = "multipart/form-data; boundary=" + formDataBoundary;
            request.Method = "POST";
            request.KeepAlive = true;
            request.Credentials = System.Net.CredentialCache.DefaultCredentials;
            request.CookieContainer = cookieContainer;

            Stream requestStream = request.GetRequestStream();

            requestStream.Write(boundarybytes, 0, boundarybytes.Length);
            // The first part is a fixed text field named "UploadFile" whose value is also
            // "UploadFile". It is written before the file part.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes("Content-Disposition: form-data; name=\"UploadFile\"\r\n\r\nUploadFile");
            requestStream.Write(bytes, 0, bytes.Length);
            requestStream.Write(boundarybytes, 0, boundarybytes.Length);

            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";

            // The file part is always named "file" and typed application/octet-stream, whatever
            // fileName holds.
            string header = string.Format(headerTemplate, "file", fileName, "application/octet-stream");
            byte[] headerbytes = Encoding.UTF8.GetBytes(header);

            requestStream.Write(headerbytes, 0, headerbytes.Length);

            byte[] buffer = new byte[4096]; // 4KB buffer
            int bytesRead;
            // Copies from the stream's current position to its end in 4 KB chunks. No
            // ContentLength is set, so the total size need not be known in advance.
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                requestStream.Write(buffer, 0, bytesRead);
            }

            // The closing boundary ends in "--", which marks the end of the multipart body. The
            // request stream must be closed before GetResponse is called.
            byte[] trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + formDataBoundary + "--\r\n");
            requestStream.Write(trailer, 0, trailer.Length);
            requestStream.Close();
            requestStream = null;

            WebResponse response = null;
            try
            {
                // Exceptions thrown before this try, such as from GetRequestStream or from reading
                // the input stream, propagate to the caller. Only failures from here on are turned
                // into a return value.
                response = request.GetResponse();
                if (response is HttpWebResponse)
                {
                    statusCode = ((HttpWebResponse)response).StatusCode;
                    statusDescription = ((HttpWebResponse)response).StatusDescription;
                }
                StreamReader reader2 = new StreamReader(response.GetResponseStream());
                return reader2.ReadToEnd();
            }
            catch (Exception ex)
            {
                // On failure the exception message is returned in place of a body, so a caller
                // cannot tell it apart from server text except through statusCode, which stays
                // NoContent.
                string result = ex.Message;
                ApplicationLogs.AddLog("FR File upload error:", ex.Message, LogLevel.Debug);
                return result;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                    response = null;
                }
                request = null;
            }
        }

        public static string UploadFile(ProxySetup proxySetup, string url, string fileName, string contenttype)
        {
            // OpenOrCreate creates an empty file when the path does not exist, in which case zero
            // bytes are posted. The stream is disposed once the upload returns.
            using (FileStream stream = new FileStream(fileName, FileMode.OpenOrCreate))
            {
                // The main overload sets ContentLength to the stream's full Length, so the copy
                // must start at position 0.
                stream.Position = 0;
                return UploadFile(proxySetup, url, stream, contenttype);
            }
        }

        public static string UploadFile(ProxySetup proxySetup, string url, Stream stream, string contenttype)
        {
            HttpStatusCode statusCode;
            string statusDescription;
            // Status outputs are discarded and no cookies are sent.
            return UploadFile(proxySetup, url, stream, contenttype, out statusCode, out statusDescription, null);
        }

        /// <summary>
        /// Used for failure-injection testing. When enabled, it throws when Next(odds) returns 1,
        /// which is a chance of one in odds. UploadFile uses 15, giving one chance in fifteen.
        /// </summary>
        private static void FakeRandomException(int odds)
        {
            if (produceFakeExceptions == false) { return; }

            if (exceptionRand.Next(odds) == 1)
            {
                throw (new Exception("Random Exception"));
            }
        }

        public static string UploadFile(ProxySetup proxySetup, string url, Stream stream, string contenttype, out HttpStatusCode statusCode, out string statusDescription, CookieContainer cookieContainer)
        {
            // Same as the full overload, with no extra headers.
            return UploadFile(proxySetup, url, stream, contenttype, out statusCode, out statusDescription, cookieContainer, null);
        }

        public static string UploadFile(ProxySetup proxySetup, 
            string urlToSend, Stream stream, string contenttype, 
            out HttpStatusCode statusCode, out string statusDescription, 
            CookieContainer cookieContainer, Dictionary<string, string> headerItems)
        {
            statusCode = HttpStatusCode.NoContent;
            statusDescription = "Status code and description where not able to be obtained";
            // This runs before any request is built, so an injected failure leaves no connection
            // open.
            FakeRandomException(15);

            // A null or empty content type falls back to application/octet-stream. A
            // "Content-Type" entry in headerItems is applied afterwards and overrides it.
            if (contenttype == null || contenttype.Length == 0)
            {
                contenttype = "application/octet-stream";
            }
          var uri = new Uri(ProxySetup.FixUrlServicePoint(proxySetup, urlToSend));
            System.Net.HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(uri);
            webrequest.Proxy = proxySetup.GetProxy();

            webrequest.ContentType = contenttype;
            webrequest.Method = "POST";
            webrequest.Timeout = proxySetup.Timeout;
            webrequest.KeepAlive = false;
            webrequest.CookieContainer = cookieContainer;

            if (headerItems != null)
            {
                foreach (string key in headerItems.Keys)
                {
                    AddHeader(webrequest, key, headerItems[key]);
                }
            }
            // The stream must support Length. ContentLength is fixed here from the whole stream,
            // while the loop below writes from the current position, so the two only match when
            // the position is 0.
            long length = stream.Length;
            webrequest.ContentLength = length;

            System.IO.Stream requestStream = webrequest.GetRequestStream();
            // The body is copied in 1 KB reads until Read returns 0.
            int readStepSize = 1024;
            byte[] buffer = new byte[readStepSize];
            int retBytes = 0;

            long total = 0;
            try
            {
                retBytes = stream.Read(buffer, 0, readStepSize);
                while (retBytes > 0)
                {
                    requestStream.Write(buffer, 0, retBytes);
                    total += retBytes;
                    retBytes = stream.Read(buffer, 0, readStepSize);
                }
            }
            catch (Exception exc)
            {
                // Any failure while copying, whatever its cause, is rethrown as a plain Exception.
                // Its message carries the number of bytes written so far and the original message.
                // The inner exception is not attached.
                throw new Exception("File is too large: " + total.ToString() + ": " + exc.Message);
            }

            WebResponse webresponse = null;
            try
            {
                webresponse = webrequest.GetResponse();
                StreamReader sr = new StreamReader(webresponse.GetResponseStream());
                if (webresponse is HttpWebResponse)
                {
                    statusCode = ((HttpWebResponse)webresponse).StatusCode;
                    statusDescription = ((HttpWebResponse)webresponse).StatusDescription;
                }
                // On success the body is returned. The reader itself is not closed, but the
                // finally block closes the response.
                return sr.ReadToEnd();
            }
            catch (WebException wex)
            {
                // A WebException without a response, such as a timeout or a DNS failure, is
                // rethrown unchanged. Exceptions of other types propagate as well.
                WebResponse errorResponse = wex.Response;
                if (errorResponse == null)
                {
                    throw;
                }
                StreamReader sr = new StreamReader(errorResponse.GetResponseStream());

                if (errorResponse is HttpWebResponse)
                {
                    statusCode = ((HttpWebResponse)errorResponse).StatusCode;
                    statusDescription = ((HttpWebResponse)errorResponse).StatusDescription;
                }

                // For an HTTP error status, the error body is returned as if it were a normal
                // result, and the real status is written to the out parameters.
                string errorText = sr.ReadToEnd();
                sr.Close();
                errorResponse.Close();
                return errorText;
            }
            finally
            {
                if (webresponse != null)
                {
                    webresponse.Close();
                    webresponse = null;
                }
                webrequest = null;
            }//finally
        }//func

        /// <summary>
        /// Sends a byte array as a POST body with the proxy's timeout and keep-alive off. It takes
        /// no cookies or extra headers and reports no status. Errors, including HTTP error
        /// statuses, propagate as exceptions.
        /// </summary>
        public static string UploadFileDepricated(ProxySetup proxySetup, string urlToSend, byte[] fileBytes, string contenttype)
        {
            if (contenttype == null || contenttype.Length == 0)
            {
                contenttype = "application/octet-stream";
            }

            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(new Uri(ProxySetup.FixUrlServicePoint(proxySetup, urlToSend)));
            webrequest.Proxy = proxySetup.GetProxy();

            webrequest.ContentType = contenttype;
            webrequest.Method = "POST";
            webrequest.Timeout = proxySetup.Timeout;
            webrequest.KeepAlive = false;

            // ContentLength must match the bytes written exactly, so it is taken from the array
            // before GetRequestStream is called.
            long length = fileBytes.Length;
            webrequest.ContentLength = length;
            System.IO.Stream requestStream = webrequest.GetRequestStream();
            requestStream.Write(fileBytes, 0, fileBytes.Length);

            WebResponse webresponse = null;
            try
            {
                webresponse = webrequest.GetResponse();
                StreamReader sr = new StreamReader(webresponse.GetResponseStream());
                return sr.ReadToEnd();
            }
            finally
            {
                if (webresponse != null)
                {
                    webresponse.Close();
                    webresponse = null;
                }
                webrequest = null;
            }//finally

        }

        /// <summary>
        /// HttpWebRequest rejects certain headers in its Headers collection and requires them to be
        /// set through typed properties. This switch maps those names to their properties and sends
        /// every other name to Headers.Add. The match is case-sensitive, so "accept" goes to the
        /// default branch. "Content-Length" and "If-Modified-Since" values are parsed and throw if
        /// malformed.
        /// </summary>
        public static void AddHeader(HttpWebRequest request, string headerName, string headerValue)
        {
            switch (headerName)
            {
                case "Accept":
                    request.Accept = headerValue;
                    break;
                case "Connection":
                    request.Connection = headerValue;
                    break;
                case "Content-Length":
                    request.ContentLength = long.Parse(headerValue);
                    break;
                case "Content-Type":
                    request.ContentType = headerValue;
                    break;
                case "Expect":
                    request.Expect = headerValue;
                    break;
                case "If-Modified-Since":
                    request.IfModifiedSince = DateTime.Parse(headerValue);
                    break;
                case "Referer":
                    request.Referer = headerValue;
                    break;
                case "Transfer-Encoding":
                    request.TransferEncoding = headerValue;
                    break;
                case "User-Agent":
                    request.UserAgent = headerValue;
                    break;
                default:
                    request.Headers.Add(headerName, headerValue);
                    break;
            }
        }

        /// <summary>
        /// This is the bit cleared from the https parser's flags by LeaveDotsAndSlashesEscaped.
        /// </summary>
        const int UnEscapeDotsAndSlashes = 0x2000000;
        /// <summary>
        /// Makes Send attempt the parser change only on its first call in the process.
        /// </summary>
        static bool calledLeaveDotsAndSlashesEscaped = false;
        /// <summary>
        /// Put this at the start of your code: Leaves the dots and / that may be in the URL 
        /// e/g. https://www.dotnet-snippets.de/aktuell/post/86/how-to-configure-asp-net-core-3-0-to-not-unescape-url-requests-.aspx 
        /// will become: https%3a%2f%2fwww.dotnet-snippets.de%2faktuell%2fpost%2f86%2fhow-to-configure-asp-net-core-3-0-to-not-unescape-url
        /// </summary>
        private static void LeaveDotsAndSlashesEscaped()
        {
            // The flag is set before the reflection runs, so if a member is not found the method
            // returns silently and is never retried.
            calledLeaveDotsAndSlashesEscaped = true;
            MethodInfo getSyntaxMethod =
                typeof(System.UriParser).GetMethod("GetSyntax", BindingFlags.Static | BindingFlags.NonPublic);
            if (getSyntaxMethod == null)
            {
                return;
            }
            // This fetches the shared parser instance for the "https" scheme. Because it is
            // static, the change applies to every https Uri in the process, not only those made
            // here. Other schemes are untouched.
            var uriParser = getSyntaxMethod.Invoke(null, new object[] { "https" });

            var setUpsetFieldInfo = typeof(UriParser).GetField("m_Flags",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.SetField);
            if (setUpsetFieldInfo == null)
            {
                return;
            }
            // Only the UnEscapeDotsAndSlashes bit is cleared. All other parser flags keep their
            // current values.
            var flags = (int)setUpsetFieldInfo.GetValue(uriParser);
            flags &= ~UnEscapeDotsAndSlashes;
            setUpsetFieldInfo.SetValue(uriParser, flags);
        }

        public static string Send(ProxySetup proxySetup, string urlToSend, string method, Dictionary<string, string> headerItems, CookieContainer cookieContainer)
        {
            if (!calledLeaveDotsAndSlashesEscaped)
            {
                //Needed when using brc/crs URLs
                LeaveDotsAndSlashesEscaped();
            }

            // ProxySetup.FixUrlServicePoint receives proxySetup before the null check below.
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(ProxySetup.FixUrlServicePoint(proxySetup, urlToSend));
            webrequest.AuthenticationLevel = AuthenticationLevel.None;
            webrequest.UseDefaultCredentials = true;

            // A null proxySetup means no proxy and the request's default timeout.
            if (proxySetup != null)
            {
                webrequest.Proxy = proxySetup.GetProxy();
                webrequest.Timeout = proxySetup.Timeout;
            }
            else
            {
                webrequest.Proxy = null;
            }
            webrequest.Method = method;
            // A zero ContentLength is set, since this method writes no body.
            webrequest.ContentLength = 0;
            webrequest.CookieContainer = cookieContainer;

            if (headerItems != null)
            {
                foreach (KeyValuePair<string, string> keyPair in headerItems)
                {
                    AddHeader(webrequest, keyPair.Key, keyPair.Value);
                }
            }

            WebResponse webresponse = null;
            try
            {
                webresponse = webrequest.GetResponse();
                StreamReader streamReader = new StreamReader(webresponse.GetResponseStream());
                try
                {
                    // Returns the body as text. The reader is closed here, and the response is
                    // closed in the outer finally.
                    return streamReader.ReadToEnd();
                }
                finally
                {
                    streamReader.Close();
                    streamReader.Dispose();
                }
            }
            catch (WebException exc)
            {
                // Without a response, as on a timeout or a connection failure, the exception
                // message is returned as the result. A caller therefore gets a string in every
                // WebException case.
                if (exc.Response == null)
                {
                    Console.WriteLine("Error code: {0}", exc.Message);
                    return exc.Message;
                }

                using (WebResponse response = exc.Response)
                {
                    // For an error status, the code is written to the console and the server's
                    // error body is returned like a normal body. The using blocks dispose of the
                    // error response and its stream.
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            finally
            {
                if (webresponse != null)
                {
                    webresponse.Close();
                    webresponse = null;
                }
                webrequest = null;
            }//finally
        }

        public static string Send(ProxySetup proxySetup, string url)
        {
            // Plain GET with no extra headers and no cookies.
            return Send(proxySetup, url, "GET", null, null);
        }

        /// <summary>
        /// Keeps every value added under a key, duplicates included, creating the list on first
        /// use. SendForm later writes one key=value pair per list entry.
        /// </summary>
        public static void AddFormData(Dictionary<string, List<string>> formData, string key, string value)
        {
            if (!formData.ContainsKey(key))
            {
                formData[key] = new List<string>();
            }
            formData[key].Add(value);
        }
        public static void AddFormData(Dictionary<string, List<string>> formData, string key, List<string> values)
        {
            if (!formData.ContainsKey(key))
            {
                formData[key] = new List<string>();
            }
            formData[key].AddRange(values);
        }

        /// <summary>
        /// Posts formData as an application/x-www-form-urlencoded body and returns the response
        /// text. Error handling matches Send.
        /// </summary>
        public static string SendForm(ProxySetup proxySetup, string urlToSend, Dictionary<string, string> headerItems, Dictionary<string, List<string>> formData, CookieContainer cookieContainer)
        {
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(ProxySetup.FixUrlServicePoint(proxySetup, urlToSend));
            webrequest.AuthenticationLevel = AuthenticationLevel.None;
            webrequest.UseDefaultCredentials = true;
            webrequest.Proxy = proxySetup.GetProxy();
            webrequest.Method = "POST";
            webrequest.ContentType = "application/x-www-form-urlencoded";
            webrequest.Timeout = proxySetup.Timeout;
            // This zero is replaced by the real body length before the request stream is opened.
            // Because of that, a "Content-Length" entry in headerItems is overwritten as well.
            webrequest.ContentLength = 0;
            webrequest.CookieContainer = cookieContainer;

            if (headerItems != null)
            {
                foreach (KeyValuePair<string, string> keyPair in headerItems)
                {
                    AddHeader(webrequest, keyPair.Key, keyPair.Value);
                }
            }
            string formDataString = "";
            string formDataCharacter = "";
            // Values are URL-encoded but keys are written as given, and pairs are joined with '&'
            // in dictionary enumeration order. For example, {"a": ["1 2", "x"], "b": ["y"]}
            // becomes "a=1+2&a=x&b=y". An empty formData gives an empty body.
            foreach (KeyValuePair<string, List<string>> keyPair in formData)
            {
                foreach (string item in keyPair.Value)
                {
                    formDataString += formDataCharacter + keyPair.Key + "=" + UrlEncode(item);
                    formDataCharacter = "&";
                }
            }
            // ContentLength is the UTF-8 byte count, not the character count, so any non-ASCII
            // characters in the keys are measured correctly.
            byte[] fileBytes = System.Text.Encoding.UTF8.GetBytes(formDataString);

            long length = fileBytes.Length;
            webrequest.ContentLength = length;
            System.IO.Stream requestStream = webrequest.GetRequestStream();
            requestStream.Write(fileBytes, 0, fileBytes.Length);

            WebResponse webresponse = null;
            try
            {
                webresponse = webrequest.GetResponse();
                StreamReader streamReader = new StreamReader(webresponse.GetResponseStream());
                try
                {
                    return streamReader.ReadToEnd();
                }
                finally
                {
                    streamReader.Close();
                    streamReader.Dispose();
                }
            }
            catch (WebException exc)
            {
                if (exc.Response == null)
                {
                    Console.WriteLine("Error code: {0}", exc.Message);
                    return exc.Message;
                }

                using (WebResponse response = exc.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            finally
            {
                if (webresponse != null)
                {
                    webresponse.Close();
                    webresponse = null;
                }
                webrequest = null;
            }//finally
        }//func

        /// <summary>
        /// Downloads a resource with GET and decodes it into a System.Drawing.Image. It returns
        /// null when the request fails with a WebException.
        /// </summary>
        public static System.Drawing.Image GetImage(ProxySetup proxySetup, string urlToSend, Dictionary<string, string> headerItems, CookieContainer cookieContainer)
        {
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(ProxySetup.FixUrlServicePoint(proxySetup, urlToSend));
            webrequest.AuthenticationLevel = AuthenticationLevel.None;
            webrequest.UseDefaultCredentials = true;
            webrequest.Proxy = proxySetup.GetProxy();
            webrequest.Method = "GET";
            webrequest.Timeout = proxySetup.Timeout;
            webrequest.ContentLength = 0;
            webrequest.CookieContainer = cookieContainer;

            if (headerItems != null)
            {
                foreach (KeyValuePair<string, string> keyPair in headerItems)
                {
                    AddHeader(webrequest, keyPair.Key, keyPair.Value);
                }
            }

            WebResponse webresponse = null;
            try
            {
                webresponse = webrequest.GetResponse();

                // Starts at 1 so the read loop runs at least once.
                int bytesRead = 1;

                using (BinaryReader br = new BinaryReader(webresponse.GetResponseStream()))
                {
                    byte[] fileBytes = new byte[0];
                    while (bytesRead > 0)
                    {
                        byte[] thisBuffer = new byte[1024];
                        bytesRead = br.Read(thisBuffer, 0, 1024);
                        if (bytesRead > 0)
                        {
                            // A read can fill less than the 1 KB buffer, so bytesRead is passed
                            // along with the buffer each time. The array is rebuilt on every
                            // chunk.
                            fileBytes = ByteHelper.CombineByteArray(fileBytes, thisBuffer, bytesRead);
                        }
                    }

                    // The MemoryStream is left undisposed because Image.FromStream needs its
                    // stream to stay open for the image's lifetime. Data that is not a valid image
                    // makes FromStream throw, and that exception propagates rather than returning
                    // null.
                    return System.Drawing.Image.FromStream(new MemoryStream(fileBytes));
                }
            }
            catch (WebException exc)
            {
                if (exc.Response == null)
                {
                    Console.WriteLine("Error code: {0}", exc.Message);
                    // When there is no response, as on a timeout or a connection failure, only the
                    // message is logged to the console.
                    return null;
                }

                using (WebResponse response = exc.Response)
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)response;
                    Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        // The error body is read but discarded, and the caller sees only null, not
                        // the HTTP status.
                        string text = reader.ReadToEnd();
                        return null;
                    }
                }
            }
            finally
            {
                if (webresponse != null)
                {
                    webresponse.Close();
                    webresponse = null;
                }
                webrequest = null;
            }//finally
        }//func

    }//class
}//Namespace
