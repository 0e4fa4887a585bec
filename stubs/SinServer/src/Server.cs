// Stand-in for the alert-network (SIN) web server that SinClient7 talks to. It is not that
// server: a small in-memory replacement so the client can run and be tested on 127.0.0.1. It
// answers the routes the client calls with the same reply envelope, session cookie and multipart
// handling; everything it returns is stored from or computed out of earlier requests.
// Start: mono SinServer.exe <port> <email>:<password> [<email>:<password> ...]
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;

namespace SinServer
{
    public class Server
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        // Finder and bookkeeping members that are not record fields to match on.
        static readonly HashSet<string> NotFields = new HashSet<string> { "references", "idList", "action", "mappedScore", "textScore", "sortScore", "floatScore", "isRead", "lastUpdateDate", "limit", "start", "sortType", "descending", "searchText", "startDate", "endDate", "lastDays", "scoreMap", "idListMerged", "delayedResults", "Caching", "suspectIds" };

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, string> passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        readonly Dictionary<string, List<JObject>> store = new Dictionary<string, List<JObject>>();
        readonly Dictionary<string, byte[]> photoBytes = new Dictionary<string, byte[]>();
        readonly Dictionary<string, double[]> thumbs = new Dictionary<string, double[]>();
        int seq, alertSeq;

        // The request being handled (requests are served one at a time).
        HttpListenerRequest req;
        string[] seg;
        System.Collections.Specialized.NameValueCollection query;
        byte[] body;
        JObject me;

        public string BaseUrl { get; }

        public Server(int port, IEnumerable<string> logins)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            JObject corp = new JObject { ["id"] = NewId(), ["name"] = "Local Corporation", ["description"] = "" };
            foreach (string login in logins)
            {
                int i = login.IndexOf(':');
                string email = login.Substring(0, i);
                passwords[email] = login.Substring(i + 1);
                string first = email.Split('@')[0];
                C("users").Add(new JObject { ["identifier"] = NewId(), ["email"] = email, ["firstName"] = first, ["name"] = first, ["lastName"] = "", ["lastLogin"] = "", ["active"] = true, ["emailValidated"] = true, ["corporation"] = corp, ["description"] = "" });
            }
            C("sources").Add(new JObject { ["id"] = NewId(), ["name"] = "sin", ["display"] = "SIN", ["url"] = BaseUrl, ["description"] = "Alert network", ["isActive"] = true, ["isMain"] = true });
            C("sources").Add(new JObject { ["id"] = NewId(), ["name"] = "umbra", ["display"] = "PDE", ["url"] = BaseUrl, ["description"] = "Enrolment", ["isActive"] = true, ["isMain"] = false });
            foreach (string n in new[] { "Male", "Female", "Unknown" }) C("genders").Add(new JObject { ["id"] = NewId(), ["name"] = n, ["isActive"] = true });
            foreach (string n in new[] { "White", "Black", "Asian", "Hispanic", "Other" }) C("races").Add(new JObject { ["id"] = NewId(), ["name"] = n, ["isActive"] = true });
            foreach (string n in new[] { "Brown", "Blue", "Green", "Hazel", "Gray" }) C("eyeColors").Add(new JObject { ["id"] = NewId(), ["name"] = n, ["description"] = n, ["isActive"] = true });
            foreach (string n in new[] { "Black", "Brown", "Blond", "Red", "Gray", "Bald" }) C("hairColors").Add(new JObject { ["id"] = NewId(), ["name"] = n, ["description"] = n, ["isActive"] = true });
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args.Skip(1));
            server.Start();
            Console.WriteLine("SIN stand-in listening on " + server.BaseUrl + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                try { Handle(ctx); }
                catch (Exception e) { try { Reply(ctx, Env("ERROR", e.Message)); } catch { } }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            req = ctx.Request;
            string raw = req.RawUrl;
            int q = raw.IndexOf('?');
            string path = q < 0 ? raw : raw.Substring(0, q);
            query = HttpUtility.ParseQueryString(q < 0 ? "" : raw.Substring(q + 1));
            if (path.StartsWith("/api/v1/")) path = path.Substring(7);
            seg = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            using (MemoryStream ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
            string token = req.Cookies["PLAY_SESSION"]?.Value.Split('-')[0];
            me = token != null && sessions.TryGetValue(token, out string email) ? User(email) : null;

            if (Is("login")) { Login(ctx); return; }
            if (Is("logout"))
            {
                if (token != null) sessions.Remove(token);
                ctx.Response.AppendHeader("Set-Cookie", "PLAY_SESSION=; Path=/; Expires=Thu, 01 Jan 1970 00:00:00 GMT");
                Reply(ctx, Env("SUCCESS", "logged out"));
                return;
            }
            if (Is("health")) { Reply(ctx, Env("SUCCESS", new JObject { ["time"] = Ms(DateTime.Now) })); return; }
            if (me == null) { Reply(ctx, Env("ERROR", "NOT LOGGED IN")); return; }
            if (req.HttpMethod == "GET" && seg.Length == 2 && seg[0] == "photo")
            {
                if (!photoBytes.TryGetValue(seg[1], out byte[] data)) { ctx.Response.StatusCode = 404; Reply(ctx, NotFound()); return; }
                ctx.Response.ContentType = "image/jpeg";
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
                return;
            }
            Reply(ctx, Route());
        }

        void Login(HttpListenerContext ctx)
        {
            JObject login = Body();
            string email = (string)login["email"];
            if (email == null || !passwords.TryGetValue(email, out string pw) || pw != (string)login["password"])
            {
                Reply(ctx, Env("ERROR", "Invalid email or password"));
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            sessions[token] = email;
            ctx.Response.AppendHeader("Set-Cookie", "PLAY_SESSION=" + token + "-email=" + HttpUtility.UrlEncode(email) + "; Path=/; HttpOnly");
            JObject user = User(email);
            JObject result = (JObject)user.DeepClone();
            user["lastLogin"] = Ms(DateTime.Now).ToString();
            Reply(ctx, Env("SUCCESS", result));
        }

        JObject Route()
        {
            if (Is("profile")) return Env("SUCCESS", me);
            if (Is("user", "*")) return Found(C("users").FirstOrDefault(u => (string)u["identifier"] == seg[1]));
            if (Is("stat", "count", "*")) return Env("SUCCESS", new JObject { ["collectionName"] = seg[2], ["count"] = C(seg[2].ToLowerInvariant() + "s").Count });
            if (Is("source", "list")) return Env("SUCCESS", new JArray(C("sources")));
            if (Is("eyeColor", "list")) return Env("SUCCESS", new JArray(C("eyeColors")));
            if (Is("hairColor", "list")) return Env("SUCCESS", new JArray(C("hairColors")));
            if (Is("gender", "list", "*", "*")) return Page(C("genders"), int.Parse(seg[2]), int.Parse(seg[3]));
            if (Is("race", "list", "*", "*")) return Page(C("races"), int.Parse(seg[2]), int.Parse(seg[3]));
            if (Is("admin", "property", "all") || Is("property", "list")) return Env("SUCCESS", new JArray(C("properties")));
            if (Is("admin", "property", "byCode", "*")) return Env("SUCCESS", new JArray(C("properties").Where(p => (string)p["propertyCode"] == seg[3])));
            if (Is("admin", "property", "byId", "*")) return Found(Find("properties", seg[3]));
            if (Is("admin", "property", "import")) return ImportProperty();
            if (Is("tag", "byName", "*")) return Found(C("tags").FirstOrDefault(t => Eq(t["name"], seg[2])));
            if (Is("tag", "list", "*", "*")) return Page(C("tags"), int.Parse(seg[2]), int.Parse(seg[3]));
            if (Is("admin", "tag", "import", "*"))
                return Env("SUCCESS", C("tags").FirstOrDefault(t => Eq(t["name"], seg[3])) ?? Save("tags", new JObject { ["name"] = seg[3], ["description"] = "", ["isActive"] = true }));
            if (Is("suspect", "save")) return Env("SUCCESS", SaveSuspect(Body()));
            if (Is("alert", "vc6", "downloadSuspect", "*")) return Found(Find("suspects", seg[3]));
            if (Is("suspect", "search", "bare")) return SearchSuspects(Body());
            if (Is("suspect", "testSize"))
            {
                JObject finder = Body();
                if (string.IsNullOrEmpty((string)finder["searchText"])) finder["searchText"] = "ids:" + Ids(finder).Count;
                return Env("SUCCESS", finder);
            }
            if (Is("alert", "save")) return Env("SUCCESS", SaveAlert(Body()));
            if (Is("alert", "updateProperty"))
            {
                JObject sent = Body(), alert = Find("alerts", (string)sent["id"]);
                if (alert == null) return NotFound();
                alert["property_id"] = sent["property_id"];
                return Env("SUCCESS", new JObject { ["id"] = alert["id"] });
            }
            if (Is("alert", "vc6", "list", "*", "*", "*") || Is("alert", "vc6", "list", "*", "*", "*", "*"))
            {
                DateTime since = seg.Length > 6 ? DateTime.Now.AddDays(-int.Parse(seg[6])) : DateTime.MinValue;
                return Page(C("alerts").Where(a => ForProperty(a, seg[3]) && Date(a) >= since).OrderByDescending(Date), int.Parse(seg[4]), int.Parse(seg[5]));
            }
            if (Is("alert", "vc6", "downloadAlert", "*", "*")) return Found(AlertByNumber(seg[4]));
            if (Is("alert", "vc6", "confirmAlert", "*", "*"))
            {
                JObject alert = AlertByNumber(seg[4]);
                if (alert == null) return NotFound();
                JArray confirmed = (JArray)(alert["confirmedBy"] ?? (alert["confirmedBy"] = new JArray()));
                if (!confirmed.Any(c => (string)c == seg[3])) confirmed.Add(seg[3]);
                return Env("SUCCESS", alert);
            }
            if (Is("alert", "vc6", "admin", "findAlert", "*")) return Found(AlertByNumber(seg[4]));
            if (Is("alert", "findAlert", "*")) return Found(AlertByNumber(seg[2]));
            if (Is("alert", "read", "*") || Is("alert", "unread", "*"))
            {
                JObject alert = Find("alerts", seg[2]);
                if (alert == null) return NotFound();
                alert["isRead"] = seg[1] == "read";
                return Env("SUCCESS", new JObject { ["id"] = alert["id"], ["isRead"] = alert["isRead"] });
            }
            if (Is("alert", "search")) return SearchAlerts(Body());
            if (Is("alert", "comment", "list", "*"))
            {
                List<JObject> comments = C("comments").Where(c => (string)c["alert_id"] == seg[3]).ToList();
                return comments.Count == 0 ? NotFound() : Env("SUCCESS", new JArray(comments));
            }
            if (Is("alert", "comment", "save"))
            {
                JObject comment = Body();
                if (Find("alerts", (string)comment["alert_id"]) == null) return NotFound();
                comment["user_full_name"] = ((string)me["firstName"] + " " + (string)me["lastName"]).Trim();
                comment["display_name"] = me["name"];
                comment["property_name"] = Find("properties", (string)comment["property_id"])?["name"];
                return Env("SUCCESS", Save("comments", comment));
            }
            if (Is("alerts")) return Env("SUCCESS", FormAlert(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))));
            if (Is("alerts", "updateRecipients", "*"))
            {
                JObject alert = Find("alerts", seg[2]);
                if (alert == null) return NotFound();
                if (HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))["recipientSubmit"] == "send") alert["isPublished"] = true;
                return Env("SUCCESS", alert);
            }
            if (Is("photo", "save")) return Env("SUCCESS", new JObject { ["id"] = Save("photos", Body())["id"] });
            if (Is("photo", "upload"))
            {
                JObject photo = Save("photos", new JObject { ["fileName"] = "" });
                photoBytes[(string)photo["id"]] = FilePart(out string fileName);
                photo["fileName"] = fileName;
                return Env("SUCCESS", new JObject { ["id"] = photo["id"] });
            }
            if (Is("photo", "uploadToPhoto", "*"))
            {
                if (Find("photos", seg[2]) == null) return NotFound();
                photoBytes[seg[2]] = FilePart(out _);
                thumbs.Remove(seg[2]);
                return Env("SUCCESS", new JObject { ["id"] = seg[2] });
            }
            if (Is("event", "save")) return Env("SUCCESS", Save("events", Body()));
            if (seg.Length == 3 && seg[0] == "event" && seg[2] == "save" && Kinds.Contains(seg[1])) return Env("SUCCESS", Save(seg[1] + "s", Body()));
            if (Is("event", "search", "*", "*")) return Page(C("events").Where(Matcher(Body())), int.Parse(seg[2]), int.Parse(seg[3]));
            if (seg.Length == 5 && seg[0] == "event" && seg[2] == "search" && Kinds.Contains(seg[1])) return Page(C(seg[1] + "s").Where(Matcher(Body())), int.Parse(seg[3]), int.Parse(seg[4]));
            if (Is("event", "search") || Is("event", "searchExtV2"))
            {
                JObject finder = Body();
                IEnumerable<JObject> events = C("events").Where(Matcher(finder));
                if (seg[1] == "searchExtV2") events = events.Select(Expand);
                return Page(events, (int?)finder["start"] ?? 0, (int?)finder["limit"] ?? 0);
            }
            if (Is("fr", "startSession")) return Env("SUCCESS", new JObject { ["session"] = Save("frSessions", new JObject { ["frames"] = new JArray(), ["polls"] = 0 }) });
            if (Is("fr", "uploadForFr", "*", "*"))
            {
                JObject session = Find("frSessions", seg[2]);
                if (session == null) return NotFound();
                string frameId = NewId();
                photoBytes[frameId] = FilePart(out _);
                ((JArray)session["frames"]).Add(frameId);
                session["polls"] = 0;
                return Env("SUCCESS", new JObject { ["id"] = frameId, ["frameId"] = seg[3] });
            }
            if (Is("fr", "endSession", "*"))
            {
                JObject session = Find("frSessions", seg[2]);
                if (session == null) return NotFound();
                session["ended"] = true;
                return Env("SUCCESS", new JObject { ["sessionId"] = seg[2] });
            }
            if (Is("fr", "listResultsRaw", "*")) return FrResults(Find("frSessions", seg[2]));
            if (Is("enrollment", "databases"))
            {
                if (req.HttpMethod == "GET") return Env("SUCCESS", new JArray(C("enrollmentDatabases")));
                return Env("SUCCESS", new JObject { ["id"] = Save("enrollmentDatabases", Body())["id"] });
            }
            if (Is("enrollment"))
            {
                if (req.HttpMethod == "GET") return Env("SUCCESS", new JArray(C("enrollments").Where(e => (string)e["enrollmentDatabaseId"] == query["enrollmentDatabaseId"])));
                JObject enrollment = Save("enrollments", Body());
                Notify(enrollment);
                return Env("SUCCESS", new JObject { ["id"] = enrollment["id"] });
            }
            if (Is("enrollment", "byReference"))
                return Found(C("enrollments").FirstOrDefault(e => (string)e["enrollmentDatabaseId"] == query["enrollmentDatabaseId"] && (string)e["referenceId"] == query["referenceId"]));
            if (Is("enrollment", "notification"))
            {
                string reference = query["referenceId"];
                bool all = query["includeAcknowledged"] == "true";
                return Env("SUCCESS", new JArray(C("notifications").Where(n => (string)n["enrollmentDatabaseId"] == query["enrollmentDatabaseId"]
                    && (string.IsNullOrEmpty(reference) || (string)n["referenceId"] == reference) && (all || !(bool)n["acknowledged"]))));
            }
            if (Is("enrollment", "notification", "*"))
            {
                JObject notification = Find("notifications", seg[2]);
                if (notification == null) return NotFound();
                notification["acknowledged"] = query["acknowledge"] == "true";
                return Env("SUCCESS", new JObject { ["id"] = notification["id"] });
            }
            if (Is("enrollment", "test", "*"))
            {
                if (Find("enrollmentDatabases", seg[2]) == null) return NotFound();
                return Env("SUCCESS", new JObject { ["enrollments"] = C("enrollments").Count(e => (string)e["enrollmentDatabaseId"] == seg[2]) });
            }
            return Env("ERROR", "Unknown route " + string.Join("/", seg));
        }

        static readonly string[] Kinds = { "arrest", "case", "charge" };

        JObject ImportProperty()
        {
            var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
            string code = form["propertyCode"];
            if (!C("properties").Any(p => (string)p["propertyCode"] == code))
                Save("properties", new JObject { ["name"] = form["name"], ["description"] = form["description"], ["url"] = form["url"], ["propertyCode"] = code, ["corporation"] = me["corporation"], ["location"] = null, ["isActive"] = true });
            return Env("SUCCESS", new JArray(C("properties").Where(p => (string)p["propertyCode"] == code)));
        }

        JObject SaveSuspect(JObject sent)
        {
            JObject old = Find("suspects", (string)sent["id"]);
            JArray photos = new JArray(((JArray)old?["photos"] ?? new JArray()).Where(p => !Changes(sent["photos"], p, "REMOVE")));
            foreach (JObject p in Items(sent["photos"]).Where(p => (string)p["action"] != "REMOVE" && !photos.Any(o => Eq(o["id"], (string)p["id"]))))
                photos.Add(Clean(p));
            JArray aliases = new JArray(((JArray)old?["aliases"] ?? new JArray()).Where(a => !Changes(sent["aliases"], a, "REMOVE") && !Changes(sent["aliases"], a, "UPDATE")));
            foreach (JObject a in Items(sent["aliases"]).Where(a => (string)a["action"] != "REMOVE"))
            {
                if (string.IsNullOrEmpty((string)a["id"])) a["id"] = NewId();
                aliases.Add(Clean(a));
            }
            sent["photos"] = photos;
            sent["aliases"] = aliases;
            return Save("suspects", sent);
        }

        JObject SaveAlert(JObject sent)
        {
            JObject old = Find("alerts", (string)sent["id"]);
            sent["suspects"] = new JArray(Items(sent["suspects"]).Select(s => Find("suspects", (string)s["id"]) ?? Clean(s)));
            sent["photos"] = new JArray(Items(sent["photos"]).Where(p => (string)p["action"] != "REMOVE").GroupBy(p => (string)p["id"]).Select(g => Clean(g.First())));
            int number = (int?)old?["alertNumber"] ?? ++alertSeq;
            sent["alertNumber"] = number;
            sent["alertNumberFull"] = old?["alertNumberFull"] ?? DateTime.Now.Year + "-" + number.ToString("D5");
            sent["sinAlertDate"] = (long?)old?["sinAlertDate"] ?? Ms(DateTime.Now);
            sent["user_id"] = old?["user_id"] ?? me["identifier"];
            sent["isRead"] = old?["isRead"] ?? false;
            return Save("alerts", sent);
        }

        JObject FormAlert(System.Collections.Specialized.NameValueCollection form)
        {
            JObject suspect = new JObject { ["firstName"] = form["firstName"], ["middleName"] = form["middleName"], ["lastName"] = form["lastName"], ["weight"] = form["weight"], ["height"] = form["height"], ["gender"] = form["gender"], ["race"] = form["race"], ["hair"] = form["hair"], ["eyes"] = form["eyes"], ["dateOfBirth"] = form["dateOfBirth"] };
            suspect["photos"] = new JArray(form.AllKeys.Where(k => Regex.IsMatch(k, @"^photos\[\d+\]\.id$")).Select(k => new JObject { ["id"] = form[k] }));
            suspect["aliases"] = new JArray((form.GetValues("aliasEdit") ?? new string[0]).Select(i => new JObject { ["id"] = NewId(), ["firstName"] = form["aliasFirstName" + i], ["middleName"] = form["aliasMiddleName" + i], ["lastName"] = form["aliasLastName" + i] }));
            Save("suspects", suspect);
            return SaveAlert(new JObject { ["description"] = form["description"], ["property_id"] = form["property.id"], ["isPublished"] = false, ["suspects"] = new JArray(suspect), ["photos"] = suspect["photos"] });
        }

        JObject SearchSuspects(JObject finder)
        {
            JObject history = null;
            if ((bool?)finder["delayedResults"] == true)
            {
                history = Find("searchHistories", query["searchHistoryId"]);
                if (history == null)
                    return Env("PENDING", Save("searchHistories", new JObject { ["searchStatus"] = "RUNNING", ["results"] = new JArray(), ["fullResults"] = new JArray() }));
            }
            List<string> ids = Ids(finder);
            IEnumerable<JObject> found = C("suspects").Where(s => ids.Count == 0 || ids.Contains((string)s["id"]) || Items(s["idList"]).Any(i => ids.Contains((string)i)));
            foreach (string token in ((string)finder["searchText"] ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = token.IndexOf(':');
                string key = colon < 0 ? "" : token.Substring(0, colon).ToLowerInvariant();
                string field = key == "tag" ? "tags" : key;
                if (field == "gender" || field == "race" || field == "eyes" || field == "hair" || field == "tags")
                {
                    string[] values = token.Substring(colon + 1).Split(',');
                    found = found.Where(s => (s[field] is JArray list ? list.Select(v => (string)v) : new[] { (string)s[field] }).Any(v => values.Any(x => Eq(v, x))));
                }
                else
                    found = found.Where(s => Text(s, "firstName", "middleName", "lastName", "name", "description").Contains(token.ToLowerInvariant()) || Items(s["aliases"]).Any(a => Text(a, "firstName", "middleName", "lastName").Contains(token.ToLowerInvariant())));
            }
            found = found.Where(Dated(finder));
            string sort = (string)finder["sortType"];
            if (sort == "list.sort.type.alphabetical") found = found.OrderBy(s => Text(s, "lastName", "firstName", "middleName"));
            if (sort == "list.sort.type.latest") found = found.OrderByDescending(Date);
            if ((bool?)finder["descending"] == true) found = found.Reverse();
            JObject page = Page(found, (int?)finder["start"] ?? 0, (int?)finder["limit"] ?? 0);
            if (history == null) return page;
            history["searchStatus"] = "COMPLETED";
            history["fullResults"] = page["result"];
            history["results"] = new JArray(page["result"].Select(s => s["id"]));
            page["result"] = history;
            return page;
        }

        JObject SearchAlerts(JObject finder)
        {
            List<string> ids = Ids(finder);
            string[] words = ((string)finder["searchText"] ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            IEnumerable<JObject> found = C("alerts").Where(a =>
                (ids.Count == 0 || ids.Contains((string)a["id"]))
                && (finder["alertNumber"] == null || (long)finder["alertNumber"] == (long?)a["alertNumber"])
                && ((bool?)finder["sentOnly"] != true || Eq(a["user_id"], (string)me["identifier"]))
                && ((bool?)finder["onlyPublished"] != true || (bool?)a["isPublished"] == true)
                && ((bool?)finder["draftOnly"] != true || (bool?)a["isPublished"] != true)
                && ((bool?)finder["readOnly"] != true || (bool?)a["isRead"] == true)
                && ((bool?)finder["newOnly"] != true || (bool?)a["isRead"] != true)
                && words.All(w => (Text(a, "description", "alertNumberFull") + " " + string.Join(" ", Items(a["suspects"]).Select(s => Text(s, "firstName", "middleName", "lastName")))).Contains(w)));
            return Page(found.Where(Dated(finder)).OrderByDescending(Date), (int?)finder["start"] ?? 0, (int?)finder["limit"] ?? 0);
        }

        JObject FrResults(JObject session)
        {
            if (session == null) return NotFound();
            JArray frames = (JArray)session["frames"];
            // The first poll after an upload reports the search as running.
            session["polls"] = (int)session["polls"] + 1;
            if (frames.Count == 0 || (int)session["polls"] == 1) return Env("PENDING", new JObject { ["sessionId"] = session["id"] });
            var hits = C("suspects")
                .Select(s => new { s, score = Items(s["photos"]).SelectMany(p => frames.Select(f => Score((string)p["id"], (string)f))).DefaultIfEmpty(0).Max() })
                .Where(h => h.score > 0).OrderByDescending(h => h.score).Take(50).ToList();
            long now = Ms(DateTime.Now);
            return Env("SUCCESS", new JArray(hits.Select((h, i) => new JObject { ["rank"] = i + 1, ["matchScore"] = h.score, ["matchName"] = h.s["id"], ["matchId"] = h.s["id"], ["matchSearchDate"] = now, ["matchObject"] = null })));
        }

        // A notification is raised for each stored suspect whose photos match the enrolled photos.
        void Notify(JObject enrollment)
        {
            foreach (JObject suspect in C("suspects"))
            {
                var scores = Items(suspect["photos"]).SelectMany(p => Items(enrollment["photos"]).Select(e => Score((string)p["id"], (string)e["id"]))).Where(x => x >= 1.0).ToList();
                if (scores.Count == 0) continue;
                JObject match = new JObject { ["id"] = suspect["id"], ["matchDescription"] = Text(suspect, "firstName", "lastName"), ["matchSource"] = "sin", ["matchCollection"] = "Suspect", ["photos"] = suspect["photos"] };
                Save("notifications", new JObject
                {
                    ["enrollmentDatabaseId"] = enrollment["enrollmentDatabaseId"], ["referenceId"] = enrollment["referenceId"], ["triggerEnrollmentPDEId"] = enrollment["id"],
                    ["triggerSuspectId"] = suspect["id"], ["triggerName"] = ((string)suspect["firstName"] + " " + (string)suspect["lastName"]).Trim(), ["topScore"] = scores.Max(), ["matchCount"] = scores.Count,
                    ["matches"] = new JObject { [(string)suspect["id"]] = match }, ["triggerPhotos"] = enrollment["photos"], ["searchStatus"] = "COMPLETED", ["notificationStatus"] = "PENDING", ["acknowledged"] = false
                });
            }
        }

        // Same picture scores about 2, unrelated pictures 0: grey 16x16 thumbnails, mean difference.
        double Score(string photoA, string photoB)
        {
            double[] a = Thumb(photoA), b = Thumb(photoB);
            if (a == null || b == null) return 0;
            return Math.Max(0, 2 - a.Zip(b, (x, y) => Math.Abs(x - y)).Average() / 8);
        }

        double[] Thumb(string photoId)
        {
            if (photoId == null || !photoBytes.TryGetValue(photoId, out byte[] data)) return null;
            if (thumbs.TryGetValue(photoId, out double[] cached)) return cached;
            double[] v = null;
            try
            {
                using (Image img = Image.FromStream(new MemoryStream(data)))
                using (Bitmap bmp = new Bitmap(img, 16, 16))
                {
                    v = new double[256];
                    for (int i = 0; i < 256; i++)
                    {
                        Color c = bmp.GetPixel(i % 16, i / 16);
                        v[i] = c.R * 0.299 + c.G * 0.587 + c.B * 0.114;
                    }
                }
            }
            catch (ArgumentException) { }
            return thumbs[photoId] = v;
        }

        JObject Expand(JObject ev)
        {
            JObject x = (JObject)ev.DeepClone();
            foreach (string kind in Kinds) x[kind + "BinderList"] = new JArray(C(kind + "s").Where(o => Eq(o["event_id"], (string)ev["id"])));
            x["dispositionBinderList"] = new JArray();
            return x;
        }

        // Every field the finder sets must be equal, and one of its references must be present.
        Func<JObject, bool> Matcher(JObject finder) => o =>
            finder.Properties().All(p => NotFields.Contains(p.Name) || (p.Value.Type != JTokenType.String && p.Value.Type != JTokenType.Integer && p.Value.Type != JTokenType.Float) || (string)p.Value == "" || o[p.Name]?.ToString() == p.Value.ToString())
            && (Items(finder["references"]).Count == 0 || Items(finder["references"]).Any(r => Items(o["references"]).Any(x => Eq(x["name"], (string)r["name"]) && (string)x["value"] == (string)r["value"])));

        Func<JObject, bool> Dated(JObject finder)
        {
            long? start = (long?)finder["startDate"], end = (long?)finder["endDate"];
            int? days = (int?)finder["lastDays"];
            DateTime from = days.HasValue ? DateTime.Now.AddDays(-days.Value) : start.HasValue ? FromMs(start.Value) : DateTime.MinValue;
            DateTime to = end.HasValue ? FromMs(end.Value) : DateTime.MaxValue;
            return o => Date(o) >= from && Date(o) <= to;
        }

        bool ForProperty(JObject alert, string propertyId) =>
            (string)alert["property_id"] == propertyId || new[] { "recipients", "recipientsOverflow", "recipientsOverflow2" }.Any(r => Items(alert[r]).Any(p => (string)p["id"] == propertyId));

        JObject AlertByNumber(string number) => C("alerts").FirstOrDefault(a => (string)a["alertNumber"] == number || (string)a["alertNumberFull"] == number);

        List<string> Ids(JObject finder) =>
            ((string)finder["idListMerged"] ?? "").Split(',').Concat(Items(finder["idList"]).Concat(Items(finder["suspectIds"])).Select(i => (string)i)).Where(i => !string.IsNullOrEmpty(i)).ToList();

        static bool Changes(JToken sent, JToken old, string action) => Items(sent).Any(s => (string)s["action"] == action && Eq(s["id"], (string)old["id"]));

        static JObject Clean(JToken o)
        {
            JObject c = (JObject)o.DeepClone();
            c.Remove("action");
            return c;
        }

        JObject Save(string collection, JObject o)
        {
            o.Remove("action");
            if (string.IsNullOrEmpty((string)o["id"])) o["id"] = NewId();
            List<JObject> list = C(collection);
            list.RemoveAll(x => (string)x["id"] == (string)o["id"]);
            list.Add(o);
            o["lastUpdateDate"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            return o;
        }

        JObject Page(IEnumerable<JObject> items, int start, int limit)
        {
            List<JObject> all = items.ToList();
            JObject env = Env("SUCCESS", new JArray(all.Skip(start).Take(limit > 0 ? limit : int.MaxValue)));
            env["total"] = all.Count;
            env["start"] = start;
            env["limit"] = limit;
            return env;
        }

        byte[] FilePart(out string fileName)
        {
            string text = Latin1.GetString(body);
            string boundary = "\r\n--" + req.ContentType.Substring(req.ContentType.IndexOf("boundary=") + 9).Trim('"');
            int header = text.IndexOf("name=\"file\"");
            fileName = Regex.Match(text.Substring(header), "filename=\"([^\"]*)\"").Groups[1].Value;
            int start = text.IndexOf("\r\n\r\n", header) + 4;
            int end = text.IndexOf(boundary, start);
            return body.Skip(start).Take((end < 0 ? body.Length : end) - start).ToArray();
        }

        void Reply(HttpListenerContext ctx, JObject env)
        {
            byte[] data = Encoding.UTF8.GetBytes(env.ToString(Newtonsoft.Json.Formatting.None));
            ctx.Response.ContentType = "text/json; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        static JObject Env(string status, JToken result) => new JObject { ["status"] = status, ["description"] = "", ["result"] = result, ["total"] = result is JArray a ? a.Count : 1, ["start"] = 0, ["limit"] = 0 };
        static JObject NotFound() => Env("ERROR", "NOT FOUND");
        static JObject Found(JObject o) => o == null ? NotFound() : Env("SUCCESS", o);

        bool Is(params string[] pattern) => seg.Length == pattern.Length && pattern.Zip(seg, (p, s) => p == "*" || p == s).All(b => b);
        JObject Body() => JObject.Parse(Encoding.UTF8.GetString(body));
        List<JObject> C(string name) => store.TryGetValue(name, out List<JObject> list) ? list : store[name] = new List<JObject>();
        JObject Find(string collection, string id) => string.IsNullOrEmpty(id) ? null : C(collection).FirstOrDefault(o => (string)o["id"] == id);
        JObject User(string email) => C("users").First(u => Eq(u["email"], email));
        string NewId() => (++seq).ToString("x24");
        static IList<JToken> Items(JToken t) => t as JArray ?? (IList<JToken>)new List<JToken>();
        static bool Eq(JToken t, string s) => string.Equals((string)t, s, StringComparison.OrdinalIgnoreCase);
        static string Text(JToken o, params string[] fields) => string.Join(" ", fields.Select(f => (string)o[f])).ToLowerInvariant();
        static DateTime Date(JObject o) => DateTime.TryParse((string)o["lastUpdateDate"], out DateTime d) ? d : DateTime.MinValue;
        static long Ms(DateTime d) => new DateTimeOffset(d).ToUnixTimeMilliseconds();
        static DateTime FromMs(long ms) => new DateTime(1970, 1, 1).AddMilliseconds(ms);
    }
}
