// Stand-in for the FR web server that FRClient7's FRConnection logs in to: a small working replacement
// with the users given at start and in-memory sessions, on http://127.0.0.1:<port>/.
// POST /login (form email, password) sets PLAY_SESSION holding the url-encoded email; a newer
// login of the same user takes the session over. GET /logout ends the session; GET /checkCookie
// keeps it while it is its user's current session and ends it otherwise.
// Start: mono FRServer.exe <port> <email:password> [<email:password> ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace FRServer
{
    public class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, string> users;
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();    // session id -> email
        readonly Dictionary<string, string> current = new Dictionary<string, string>();     // email -> its current session id

        public int Port { get; }

        /// <summary>Port 0 takes a free port.</summary>
        public Server(int port, IDictionary<string, string> users)
        {
            if (port == 0)
            {
                var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                free.Start();
                port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
            }
            this.users = new Dictionary<string, string>(users, StringComparer.OrdinalIgnoreCase);
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        public void Dispose() => listener.Close();

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: FRServer <port> <email:password> [<email:password> ...]");
                return 1;
            }
            var users = args.Skip(1).Select(a => a.Split(new[] { ':' }, 2)).ToDictionary(a => a[0], a => a[1]);
            using (var server = new Server(int.Parse(args[0]), users))
            {
                Console.WriteLine("FRServer on http://127.0.0.1:" + server.Port + "/ (Enter to stop)");
                Console.ReadLine();
            }
            return 0;
        }

        void OnContext(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(ar);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception) { return; } // listener closed
            try
            {
                Handle(context.Request, context.Response);
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                Console.Error.WriteLine("FRServer: " + e.Message);
            }
            context.Response.Close();
        }

        void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string session = request.Cookies["PLAY_SESSION"]?.Value;
            string sid = session?.Split('-')[0];
            string text;
            lock (sessions)
            {
                switch (request.HttpMethod + " " + request.Url.AbsolutePath)
                {
                    case "POST /login":
                        var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                        string email = form["email"] ?? "";
                        if (!users.TryGetValue(email, out var password) || password != form["password"])
                        {
                            response.StatusCode = 401;
                            text = "Invalid email or password";
                            break;
                        }
                        if (current.TryGetValue(email, out var old))
                            sessions.Remove(old);
                        sid = Guid.NewGuid().ToString("N");
                        sessions[sid] = email;
                        current[email] = sid;
                        response.AppendHeader("Set-Cookie", "PLAY_SESSION=" + sid + "-email=" + HttpUtility.UrlEncode(email) + "; Path=/");
                        text = "Logged in";
                        break;
                    case "GET /logout":
                        if (sid != null && sessions.TryGetValue(sid, out var user))
                        {
                            sessions.Remove(sid);
                            current.Remove(user);
                        }
                        EndSession(response, session);
                        text = "Logged out";
                        break;
                    case "GET /checkCookie":
                        bool owner = sid != null && sessions.ContainsKey(sid);
                        if (!owner)
                            EndSession(response, session);
                        text = owner ? "OK" : "Not logged in";
                        break;
                    default:
                        response.StatusCode = 404;
                        text = "Not found";
                        break;
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = "text/plain";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static void EndSession(HttpListenerResponse response, string session)
        {
            if (session != null)
                response.AppendHeader("Set-Cookie", "PLAY_SESSION=; Path=/; Expires=Thu, 01 Jan 1970 00:00:00 GMT");
        }
    }
}
