// Stand-in for the Progeny face-detection/enrolment REST server that ProgenyFRestfull calls.
// It only lets 006's code run: HTTPS on 127.0.0.1, one face per image laid out from the image's
// size (49 landmarks in ProgenyFRestfull's order), enrolled images kept in memory per subject id, and
// comparisons scored by a plain pixel difference of small grey thumbnails.
// Start: mono ProgenyServer.exe <port> <token> [server.pfx]   (certificate: make-cert.sh)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace ProgenyServer
{
    public class Server : IDisposable
    {
        readonly TcpListener listener;
        readonly string token;
        readonly X509Certificate2 certificate;
        readonly List<KeyValuePair<string, List<byte[]>>> subjects = new List<KeyValuePair<string, List<byte[]>>>();
        long transactions;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Port 0 takes a free port. The certificate defaults to server.pfx beside this assembly.</summary>
        public Server(int port, string token, string pfxFile = null)
        {
            this.token = token;
            certificate = new X509Certificate2(pfxFile ?? Path.Combine(Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath), "server.pfx"), "progeny");
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Stop();

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ProgenyServer <port> <token> [server.pfx]");
                return 1;
            }
            using (var server = new Server(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null))
            {
                Console.WriteLine("ProgenyServer on https://127.0.0.1:" + server.Port + "/ (Enter to stop)");
                Console.ReadLine();
            }
            return 0;
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Handle(client));
                }
            }
            catch (Exception) { } // listener stopped
        }

        void Handle(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    string[] head = ReadHead(ssl).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var headers = head.Skip(1).Where(h => h.Contains(':')).ToDictionary(
                        h => h.Substring(0, h.IndexOf(':')).Trim().ToLowerInvariant(), h => h.Substring(h.IndexOf(':') + 1).Trim());
                    if (headers.TryGetValue("expect", out var expect) && expect.StartsWith("100"))
                        Write(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
                    byte[] body = new byte[headers.TryGetValue("content-length", out var len) ? int.Parse(len) : 0];
                    for (int read = 0; read < body.Length;)
                        read += Math.Max(1, ssl.Read(body, read, body.Length - read));
                    string[] path = head[0].Split(' ')[1].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                    int status;
                    string reply = Answer(path, body, out status);
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    Write(ssl, "HTTP/1.1 " + status + (status == 200 ? " OK" : " Error") + "\r\nContent-Type: application/json\r\nContent-Length: "
                        + bytes.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(bytes);
                    ssl.Flush();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("ProgenyServer: " + e.Message);
                }
            }
        }

        static string ReadHead(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while (!sb.ToString().EndsWith("\r\n\r\n") && (b = s.ReadByte()) >= 0)
                sb.Append((char)b);
            return sb.ToString();
        }

        static void Write(Stream s, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
        }

        static string Reply(string command, int code, string result) =>
            "{\"command\":\"" + command + "\",\"code\":\"" + code + "\",\"result\":" + result + "}";

        string Answer(string[] path, byte[] body, out int status)
        {
            status = 200;
            string command = path[0];
            if (path[path.Length - 1] != token)
            {
                status = 403;
                return Reply(command, 403, "{\"error\":\"invalid token\"}");
            }
            if (command == "detectFace" && path.Length == 2)
            {
                using (var image = new Bitmap(new MemoryStream(body)))
                    return Reply(command, 200, "[" + Face(image.Width, image.Height) + "]");
            }
            if (command == "enroll" && path.Length == 4)
            {
                lock (subjects)
                {
                    int i = subjects.FindIndex(s => s.Key == path[1]);
                    if (i < 0)
                    {
                        subjects.Add(new KeyValuePair<string, List<byte[]>>(path[1], new List<byte[]>()));
                        i = subjects.Count - 1;
                    }
                    var images = Thumbnails(body);
                    subjects[i].Value.AddRange(images);
                    return Reply(command, 200, "{\"subjectId\":\"" + path[1] + "\",\"images\":" + images.Count + "}");
                }
            }
            if (command == "compareSuspect" && path.Length == 4)
            {
                var probes = Thumbnails(body);
                var matches = new List<string>();
                lock (subjects)
                {
                    var scored = subjects.Select((s, i) => new { i, id = s.Key, score = probes.Count == 0 || s.Value.Count == 0 ? 0
                        : probes.Max(p => s.Value.Max(e => 100f - (float)p.Zip(e, (a, b) => Math.Abs(a - b)).Average() * 100f / 255f)) });
                    foreach (var m in scored.OrderByDescending(m => m.score))
                        matches.Add(string.Format(CultureInfo.InvariantCulture, "{{\"EntryID\":{0},\"DatabaseID\":{1},\"TransactionID\":{2},\"MatchScore\":{3}}}",
                            m.i, int.TryParse(m.id, out var db) ? db : m.i, Interlocked.Increment(ref transactions), m.score));
                }
                return Reply(command, 200, "{\"list\":[" + string.Join(",", matches) + "]}");
            }
            status = 404;
            return Reply(command, 404, "{\"error\":\"no such route\"}");
        }

        /// <summary>The zip's entries that decode as images, each as a 16x16 grey thumbnail.</summary>
        static List<byte[]> Thumbnails(byte[] zip)
        {
            var list = new List<byte[]>();
            using (var archive = new ZipArchive(new MemoryStream(zip)))
                foreach (var entry in archive.Entries)
                {
                    try
                    {
                        var data = new MemoryStream();
                        using (var s = entry.Open()) s.CopyTo(data);
                        data.Position = 0;
                        using (var image = new Bitmap(data))
                        using (var small = new Bitmap(image, 16, 16))
                            list.Add(Enumerable.Range(0, 256).Select(i => small.GetPixel(i % 16, i / 16))
                                .Select(c => (byte)((c.R + c.G + c.B) / 3)).ToArray());
                    }
                    catch (ArgumentException) { } // not an image (e.g. the person's .json)
                }
            return list;
        }

        /// <summary>One face in the middle of the image: its box and 49 landmarks in ProgenyFRestfull's order.</summary>
        static string Face(int width, int height)
        {
            float x = width * 0.25f, y = height * 0.2f, w = width * 0.5f, h = height * 0.6f;
            var points = new List<PointF>();
            void Line(float x1, float y1, float x2, float y2, int n)
            {
                for (int i = 0; i < n; i++)
                    points.Add(new PointF(x + w * (x1 + (x2 - x1) * i / (n - 1)), y + h * (y1 + (y2 - y1) * i / (n - 1))));
            }
            void Ring(float cx, float cy, float rx, float ry, int n)
            {
                for (int i = 0; i < n; i++)
                    points.Add(new PointF(x + w * (cx - rx * (float)Math.Cos(2 * Math.PI * i / n)), y + h * (cy - ry * (float)Math.Sin(2 * Math.PI * i / n))));
            }
            Line(0.15f, 0.25f, 0.40f, 0.22f, 5);   // 0-4 left brow
            Line(0.60f, 0.22f, 0.85f, 0.25f, 5);   // 5-9 right brow
            Line(0.50f, 0.35f, 0.50f, 0.55f, 4);   // 10-13 nose bridge
            Line(0.40f, 0.62f, 0.60f, 0.62f, 5);   // 14-18 nose bottom
            Ring(0.30f, 0.38f, 0.08f, 0.03f, 6);   // 19-24 left eye
            Ring(0.70f, 0.38f, 0.08f, 0.03f, 6);   // 25-30 right eye
            Ring(0.50f, 0.78f, 0.18f, 0.07f, 12);  // 31-42 outer mouth
            Line(0.42f, 0.77f, 0.58f, 0.77f, 3);   // 43-45 upper lip bottom
            Line(0.58f, 0.79f, 0.42f, 0.79f, 3);   // 46-48 lower lip top
            return string.Format(CultureInfo.InvariantCulture, "{{\"rectX\":{0},\"rectY\":{1},\"rectWidth\":{2},\"rectHeight\":{3},\"points\":[{4}]}}",
                x, y, w, h, string.Join(",", points.Select(p => string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1}}}", p.X, p.Y))));
        }
    }
}
