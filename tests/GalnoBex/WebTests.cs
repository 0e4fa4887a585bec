/*
 * Sends a three-byte file through WebRequestHelper.UploadFormFile to an HttpListener on a loopback
 * port, then picks the captured request apart. The server task records the Content-Type and the
 * raw body and replies "stored", which the helper must return. The body is split on the boundary
 * named in the Content-Type to check each part's layout.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GalnoBex.Web;
using Xunit;

namespace Alravik.Tests.GalnoBex
{
    public class WebTests
    {
        [Fact]
        public void UploadFormFileSendsEachPartWithItsHeadersAndTheFileAsItsBytes()
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped right
            // away so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                string contentType = null;
                byte[] body = null;
                Task serve = Task.Run(() =>
                {
                    HttpListenerContext ctx = listener.GetContext();
                    contentType = ctx.Request.ContentType;
                    using (var received = new MemoryStream())
                    {
                        ctx.Request.InputStream.CopyTo(received);
                        body = received.ToArray();
                    }
                    byte[] reply = Encoding.UTF8.GetBytes("stored");
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                    ctx.Response.Close();
                });

                HttpStatusCode code;
                string description;
                // ForceSSL is turned off so the request stays on plain http, which this listener
                // serves.
                Assert.Equal("stored", WebRequestHelper.UploadFormFile(new ProxySetup { ForceSSL = false }, "http://127.0.0.1:" + port + "/photos/upload", "face.png",
                    new MemoryStream(new byte[] { 1, 2, 3 }), out code, out description, new CookieContainer()));
                // The wait ensures the server task has set body and contentType before they are
                // parsed.
                serve.Wait();

                // The boundary is the text after "boundary=", which is 9 characters long. Element
                // 0 of the split is whatever comes before the first delimiter, and the last
                // element is what follows the closing delimiter.
                string[] parts = Encoding.ASCII.GetString(body).Split(new[] { "--" + contentType.Substring(contentType.IndexOf("boundary=") + 9) }, StringSplitOptions.None);
                Assert.Equal("--\r\n", parts.Last());
                // Elements 1 through length − 2 are the real parts, and each must begin with a
                // line break and then its Content-Disposition header.
                foreach (string part in parts.Skip(1).Take(parts.Length - 2))
                    Assert.StartsWith("\r\nContent-Disposition: form-data; name=", part);
                string file = parts[parts.Length - 2];
                Assert.DoesNotContain("multipart", file);
                // The file part must end with a blank line, then the raw bytes 1, 2, 3 (kept as
                // U+0001 to U+0003 by ASCII decoding), then CRLF before the closing delimiter.
                Assert.EndsWith("\r\n\r\n\u0001\u0002\u0003\r\n", file);
            }
        }
    }
}
