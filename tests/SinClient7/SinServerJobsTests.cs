/*
 * Runs the SinClient7 business-layer calls end to end against a SinServer.Server hosted inside the
 * test process. The fixture picks a free loopback port, starts the server with one account,
 * registers the default connection factory against the server's base URL, and keeps a temporary
 * folder of generated PNG files. xUnit builds the fixture once for the test class, shares it with
 * every test, and disposes it after the last one. All tests reach the same server, so records
 * saved by one test stay visible to the others, and each search keys on a last name or code that
 * only one test saves. A picture kind seeds its pattern, so the same kind always yields the same
 * image, and the face-search and enrolment tests depend on that.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alravik.VisualCasino.SinClient7;
using Alravik.VisualCasino.SinClient7.BL;
using Alravik.VisualCasino.SinClient7.BL.Event;
using Alravik.VisualCasino.SinClient7.BL.Finders;
using GalnoBex.Web;
using Xunit;

namespace Alravik.Tests.SinClient7
{
    /// <summary>
    /// Starts the SIN stand-in on a free 127.0.0.1 port and sets up 005 the way its caller does.
    /// </summary>
    public class SinServerFixture : System.IDisposable
    {
        /// <summary>
        /// The only account the server is started with, passed to it as a single "email:password"
        /// entry.
        /// </summary>
        public const string Email = "analyst@example.com", Password = "S3cret!";
        public readonly SinServer.Server Server;
        public readonly ProgramInfo Info = new ProgramInfo { ApplicationName = "VisualCasino", ApplicationVersion = "8.0", ApplicationUserName = "tester" };
        public readonly ProxySetup Proxy = new ProxySetup { ForceSSL = false };
        /// <summary>
        /// A new GUID in the folder name keeps picture files from different runs apart.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "sin" + System.Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Counter behind the numbered picture file names; only PictureFile changes it.
        /// </summary>
        int images;

        public SinServerFixture()
        {
            // Binding to port 0 makes the operating system choose a free port, which is read back
            // and released so the server can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new SinServer.Server(port, new[] { Email + ":" + Password });
            Server.Start();
            Directory.CreateDirectory(folder);
            // Registers the default factory that Connection and GetPDEConnection draw from, giving
            // it the server's base URL with a trailing slash.
            SinConnectionFactory.InitDefault(Proxy, Server.BaseUrl + "/", Email, Password, Info);
        }

        /// <summary>
        /// Every read asks the default factory's GetConnection for the connection.
        /// </summary>
        public SinConnection2 Connection => SinConnectionFactory.defaultFactory.GetConnection();

        /// <summary>
        /// Every read imports the property with code 501 again and returns the first entry of the
        /// list that comes back, so tests expect all reads to refer to the same property.
        /// </summary>
        public Property Casino => Property.ImportPropery(Connection, new Property { name = "Grand Palace", description = "Main floor", propertyCode = "501" })[0];

        /// <summary>
        /// A picture unlike the others: a 4 x 4 grid of black and white cells picked by kind.
        /// </summary>
        public static Bitmap Picture(int kind)
        {
            // Seeding Random with kind makes the 16 black or white cells repeatable: Picture(40)
            // in one call and in another produce identical pixels.
            var random = new System.Random(kind);
            var bmp = new Bitmap(64, 64);
            using (Graphics g = Graphics.FromImage(bmp))
                for (int cell = 0; cell < 16; cell++)
                    g.FillRectangle(random.Next(2) == 0 ? Brushes.Black : Brushes.White, cell % 4 * 16, cell / 4 * 16, 16, 16);
            return bmp;
        }

        public string PictureFile(int kind)
        {
            // The counter is increased before use, so the first file is 1.png and the next 2.png;
            // two files for the same kind still get separate names.
            string file = Path.Combine(folder, (++images) + ".png");
            using (Bitmap bmp = Picture(kind)) bmp.Save(file, ImageFormat.Png);
            return file;
        }

        /// <summary>
        /// Saves a suspect the way the program does: through an exported alert.
        /// </summary>
        public Suspect SaveSuspect(string first, string last, int picture, string gender = "Male")
        {
            var suspect = new Suspect { firstName = first, lastName = last, gender = gender };
            // The suspect is stored by inserting an alert for it at the Casino property with one
            // picture file, and callers later read suspect.id from the returned object.
            new Alert { description = "Export of " + first }.InsertAlert(Connection, Casino, suspect, new List<string> { PictureFile(picture) }, false);
            return suspect;
        }

        public void Dispose()
        {
            // The server is stopped first, then the picture folder is deleted with everything in
            // it.
            Server.Stop();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit create one SinServerFixture for all tests of this class and pass
    /// it to each test instance.
    /// </summary>
    public class SinServerJobsTests : IClassFixture<SinServerFixture>
    {
        readonly SinServerFixture sin;
        readonly SinConnection2 connection;

        public SinServerJobsTests(SinServerFixture sin)
        {
            this.sin = sin;
            // The connection is fetched once per test instance and used for every call in that
            // test.
            connection = sin.Connection;
        }

        [Fact]
        public void LoginOpensSessionsAndAWrongPasswordIsRefused()
        {
            Assert.True(connection.Connected);
            Assert.Equal(SinServerFixture.Email, connection.LoggedInUser.email);
            Assert.True(connection.isHealthy());
            // The default list is expected to hold two sources, in the order sin then umbra.
            Assert.Equal(new[] { "sin", "umbra" }, SinConnectionFactory.GetDefaultList().Select(c => c.SourceName));
            Assert.True(SinConnectionFactory.defaultFactory.GetPDEConnection().Connected);
            Assert.Equal(connection.LoggedInUser.identifier, User.GetUser(connection, connection.LoggedInUser.identifier).identifier);
            Assert.True(User.GetProfile(connection).LastLogin > new System.DateTime(2000, 1, 1));

            // A separate connection to the same base URL, built without the factory, so the failed
            // login leaves the shared connection untouched.
            var other = new SinConnection2(sin.Proxy, sin.Info, sin.Server.BaseUrl);
            Assert.False(other.Connect(SinServerFixture.Email, "wrong", sin.Info, out string logs));
            Assert.Contains("Not Connected: ERROR", logs);
            Assert.False(other.Connected);
            // A connection that never logged in is expected to report a suspect count of -1.
            Assert.Equal(-1, Stat.GetCount(other, "Suspect"));
        }

        [Fact]
        public void LookupListsAndImports()
        {
            Assert.Contains("Female", Gender.GetCachedActiveGendersAsStrings(connection));
            Assert.Equal("Asian", Race.getRaceList(connection).Single(r => r.name == "Asian").name);
            Assert.Contains("Hazel", EyeColor.GetCachedActiveEyeColorsAsStrings(connection));
            Assert.NotNull(HairColor.GetHairColor(connection, "blond"));

            Property casino = sin.Casino;
            Assert.Equal("Grand Palace", Property.GetProperty(connection, "501").name);
            Assert.Equal("501", Property.GetPropertyById(connection, casino.id).propertyCode);
            Assert.Single(Property.GetProperties(connection, "501"));
            Assert.Contains(Property.GetCachedActiveProperties(connection), p => p.id == casino.id);

            Tag vip = Tag.ImportTag(connection, "High roller");
            // Importing a tag whose name already exists must give back the existing id rather than
            // a second tag.
            Assert.Equal(vip.id, Tag.ImportTag(connection, "High roller").id);
            Assert.Equal(vip.id, Tag.GetTag(connection, "High roller").id);
            Assert.Null(Tag.GetTag(connection, "Unknown"));
            Assert.Contains("High roller", Tag.GetListAsStrings(connection, true));
            Assert.True(Stat.GetCount(connection, "Suspect") >= 0);
        }

        [Fact]
        public void SuspectIsSavedWithPhotosAndDownloaded()
        {
            Photo first = Photo.UploadPhoto(connection, "front.png", SinServerFixture.Picture(10));
            var suspect = new Suspect { firstName = "Ann", lastName = "Lee", gender = "Female" };
            suspect.aliases.Add(new Alias { firstName = "Annie", lastName = "Lee" });
            // This overload takes uploaded Photo objects, and the suspect's id is read back
            // afterwards.
            new Alert().InsertAlert(connection, sin.Casino, suspect, new List<Photo> { first });

            Suspect stored = Suspect.GetSuspect(connection, suspect.id);
            Assert.Equal("Ann", stored.firstName);
            Assert.Equal("Annie", stored.aliases.Single().firstName);
            Assert.Equal(first.id, stored.photos.Single().id);
            using (Image image = Photo.DownloadImageNoCache(connection, stored.photos[0]))
                Assert.Equal(64, image.Width);

            // Saving again without the old photo and alias marks both for removal.
            Photo second = Photo.UploadPhoto(connection, "side.png", SinServerFixture.Picture(11));
            stored.aliases.Clear();
            new Alert().InsertAlert(connection, sin.Casino, stored, new List<Photo> { second });
            Suspect again = Suspect.GetSuspect(connection, suspect.id);
            Assert.Equal(second.id, again.photos.Single().id);
            Assert.Empty(again.aliases);
            // An identifier that no saved suspect has must give null.
            Assert.Null(Suspect.GetSuspect(connection, "ffffffffffffffffffffffff"));
        }

        [Fact]
        public void AlertIsCreatedReadBackMarkedReadAndCommented()
        {
            Property casino = sin.Casino;
            var alert = new Alert { description = "Card counting at table 4" };
            var suspect = new Suspect { firstName = "Bob", lastName = "Stone" };
            // This overload takes picture file paths; with true as the last argument the alert
            // read back is expected to be published.
            alert.InsertAlert(connection, casino, suspect, new List<string> { sin.PictureFile(20), sin.PictureFile(21) }, true);
            Assert.NotNull(alert.id);
            Assert.True(alert.alertNumber > 0);

            // Alerts are looked up by property id plus the alert number as a string.
            Alert read = Alert.GetAlert(connection, casino.id, alert.alertNumber.ToString());
            Assert.Equal("Card counting at table 4", read.description);
            Assert.Equal("Bob", read.suspects.Single().firstName);
            Assert.Equal(2, read.photos.Count);
            Assert.True(read.isPublished);
            Assert.True(read.sinAlertDateFromLong_date > new System.DateTime(2000, 1, 1));
            Assert.Equal(alert.id, Alert.FindAlert(connection, alert.alertNumberFull, false).id);
            Assert.Equal(alert.id, Alert.ConfirmAlert(connection, casino.id, alert.alertNumber.ToString()).id);
            Assert.Contains(Alert.GetNewAlertsDays(connection, casino.id, "0", "100", "7"), a => a.id == alert.id);

            // Marking as read must put the alert into the read-only finder's results and marking
            // as unread must take it out; Caching is off so each search asks the server again.
            Assert.True(read.markAsRead(connection));
            Assert.Contains(new AlertFinder { readOnly = true, Caching = false }.search(connection), a => a.id == alert.id);
            Assert.True(read.markAsUnread(connection));
            Assert.DoesNotContain(new AlertFinder { readOnly = true, Caching = false }.search(connection), a => a.id == alert.id);

            // With no comments yet the list is null rather than empty.
            Assert.Null(AlertComment.GetCommentList(connection, alert.id));
            AlertComment comment = AlertComment.AddComment(connection, alert.id, connection.LoggedInUser.identifier, casino.id, "Seen again at 22:10");
            AlertComment listed = AlertComment.GetCommentList(connection, alert.id).Single();
            Assert.Equal(comment.id, listed.id);
            Assert.Equal("Seen again at 22:10", listed.comment);
            // The comment carries the name of the property whose id was passed to AddComment.
            Assert.Equal("Grand Palace", listed.property_name);

            Property other = Property.ImportPropery(connection, new Property { name = "River Hall", description = "", propertyCode = "502" })[0];
            // Moving the alert to the property with code 502 makes it appear among that property's
            // new alerts.
            read.UpdateAlertProperty(connection, other, suspect);
            Assert.Contains(Alert.GetNewAlerts(connection, other.id), a => a.id == alert.id);
        }

        [Fact]
        public void EventsArrestsCasesAndChargesAreSavedAndSearched()
        {
            var ev = new Event { suspect_id = "s-42", eventType = "BOOKING" };
            ev.references.Add(new SimpleRef("Booking", "B-77"));
            Assert.True(ev.InsertEvent(connection).IsSuccess());
            var arrest = new Arrest { event_id = ev.id, arrestNumber = "A-1", facility = "County" };
            arrest.InsertArrest(connection);
            new Case { event_id = ev.id, caseNumber = "C-1", status = "OPEN" }.InsertCase(connection);
            new Charge { event_id = ev.id, caseNumber = "C-1", chargeDescription = "Theft" }.InsertCharge(connection);

            var byRef = new EventFinder();
            // One reference matches nothing and the other matches the booking, and the finder is
            // still expected to return exactly that one event.
            byRef.references = new List<SimpleRef> { new SimpleRef("Booking", "none"), new SimpleRef("Booking", "B-77") };
            Assert.Equal(ev.id, Event.FindEvent(connection, byRef, 0, 10).Single().id);
            // No RELEASE event is ever saved, so the result is empty.
            Assert.Empty(Event.FindEvent(connection, new EventFinder { eventType = "RELEASE" }, 0, 10));
            Assert.Equal(arrest.id, Arrest.FindArrest(connection, new ArrestFinder { arrestNumber = "A-1" }, 0, 10).Single().id);
            Assert.Equal("OPEN", Case.FindCase(connection, new CaseFinder { caseNumber = "C-1" }, 0, 10).Single().status);
            Assert.Equal("Theft", Charge.FindCharge(connection, new ChargeFinder { event_id = ev.id }, 0, 10).Single().chargeDescription);

            // The expanded view collects the arrests and charges that share the event's id.
            EventExpanded expanded = new EventExpandedFinder { suspect_id = "s-42", Caching = false }.search(connection).Single();
            Assert.Equal("County", expanded.arrestBinderList.Single().facility);
            Assert.Single(expanded.chargeBinderList);
            Assert.StartsWith("Event: BOOKING", new EventFinder { suspect_id = "s-42" }.search(connection).Single().ToDisplay());
        }

        [Fact]
        public void FinderPagesSortsAndWaitsForDelayedResults()
        {
            foreach (string first in new[] { "Cara", "Abe", "Bea" })
                sin.SaveSuspect(first, "Pager", 30, first == "Abe" ? "Male" : "Female");

            // Lower-case "pager" must match "Pager"; with alphabetical sort and limit 2 the first
            // page is Abe and Bea, while reply.total still counts all 3.
            var page = new SuspectFinder { searchText = "pager", sortType = "list.sort.type.alphabetical", limit = 2 };
            Assert.Equal(new[] { "Abe", "Bea" }, page.search(connection, out JsonResult reply).Select(s => s.firstName));
            Assert.Equal(3, reply.total);
            // start = 2 skips the first two results, leaving only Cara.
            page.start = 2;
            Assert.Equal("Cara", page.search(connection).Single().firstName);
            var women = new SuspectFinder { searchText = "pager", limit = 10 };
            // The gender filter, given in lower case, keeps Cara and Bea, so 2 suspects.
            women.appendSearchText("gender", new List<string> { "female" });
            Assert.Equal(2, women.search(connection).Count);

            var delayed = new SuspectFinder { searchText = "pager", limit = 10 };
            // searchAsync returns a task that is polled until it stops running before its result
            // is read.
            global::GalnoBex.Threading.SimpleTask<List<Suspect>> task = delayed.searchAsync(connection);
            while (task.IsRunning) Thread.Sleep(100);
            // Status becomes the assertion message if the task ended in error.
            Assert.False(task.IsError, task.Status);
            Assert.Equal(3, task.Result.Count);
        }

        [Fact]
        public void DelayedSearchRunsAgainOnTheSameFinderAndANewOne()
        {
            foreach (string first in new[] { "Cara", "Abe", "Bea" })
                sin.SaveSuspect(first, "Repeat", 31);

            var delayed = new SuspectFinder { searchText = "repeat", limit = 10 };
            // The same finder runs twice in a row and then a fresh finder runs once; each run must
            // find all 3 suspects.
            foreach (SuspectFinder finder in new[] { delayed, delayed, new SuspectFinder { searchText = "repeat", limit = 10 } })
            {
                global::GalnoBex.Threading.SimpleTask<List<Suspect>> task = finder.searchAsync(connection);
                while (task.IsRunning) Thread.Sleep(100);
                Assert.False(task.IsError, task.Status);
                Assert.Equal(3, task.Result.Count);
            }
        }

        [Fact]
        public void FaceSearchFindsTheStoredSuspectFirst()
        {
            // The wanted suspect is saved with picture 40 and the other with 41, and the search
            // uses Picture(40), so the wanted one has identical pixels.
            Suspect wanted = sin.SaveSuspect("Face", "Match", 40);
            sin.SaveSuspect("Other", "Face", 41);
            var done = new ManualResetEventSlim();
            // The completion callback sets the event, and the test waits at most 20 seconds for
            // it.
            FrSearchHelper search = FrSearchHelper.BeginSearch(SinServerFixture.Picture(40), new List<SinConnection2> { connection }, null, (s, e) => done.Set());
            // After the callback fires, the test still polls IsRunning until the search has
            // finished before reading its results.
            Assert.True(done.Wait(20000));
            while (search.IsRunning) Thread.Sleep(50);
            Assert.False(search.HasError);
            // Results are grouped by source name; the best match from the "sin" source is the one
            // with the highest score.
            ScoreMap best = search.GetResultListMap()["sin"].OrderByDescending(m => m.score).First();
            Assert.Equal(wanted.id, best.id);
            Assert.True(best.score >= 1.0);

            // A session goes through these steps in order: start, send a photo, end, and only then
            // read the results.
            string session = FrMatch.StartFrSession(connection);
            FrMatch.SendFrSearchPhoto(connection, session, "0", SinServerFixture.Picture(40));
            Assert.Equal(session, FrMatch.EndFrSession(connection, session));
            Assert.Equal(wanted.id, FrMatch.GetResults(connection, session)[0].matchName);
        }

        [Fact]
        public void EnrolmentRecordsRaiseNotificationsThatCanBeAcknowledged()
        {
            Suspect known = sin.SaveSuspect("Enrol", "Known", 50);
            // The enrolment calls run on the factory's PDE connection, not the main one.
            SinConnection2 pde = SinConnectionFactory.defaultFactory.GetPDEConnection();
            var database = new EnrollmentDatabase { name = "Self exclusion", email = "desk@example.com", propertyId = sin.Casino.id };
            // Saving fills in database.id, which the enrolment record then points to.
            database.Save(pde);
            Assert.Contains(EnrollmentDatabase.GetList(pde, out _), d => d.id == database.id && d.name == "Self exclusion");

            var person = new EnrollmentPDE { enrollmentDatabaseId = database.id, referenceId = "R-1", firstName = "Enrol", lastName = "Known" };
            person.photos.Add(Photo.UploadPhoto(pde, "enrol.png", SinServerFixture.Picture(50)));
            // The enrolled face is Picture(50), the same one saved for the known suspect, so
            // saving it is expected to raise a notification.
            Assert.True(person.Save(pde).IsSuccess());
            Assert.Equal(person.id, EnrollmentPDE.GetList(pde, database, out _).Single().id);
            Assert.Equal("Known", EnrollmentPDE.FromReferenceId(pde, database, "R-1", true).lastName);
            Assert.Null(EnrollmentPDE.FromReferenceId(pde, database, "R-9", true));

            // With false the list is expected to hold only unacknowledged notifications, which is
            // why it is empty once this one is acknowledged.
            EnrollmentPDENotification notification = EnrollmentPDENotification.GetList(pde, database, false, out _).Single();
            Assert.Equal(known.id, notification.triggerSuspectId);
            Assert.True(notification.topScore >= 1.0);
            Assert.True(notification.Acknowledged(pde, true).IsSuccess());
            Assert.Empty(EnrollmentPDENotification.GetList(pde, database, false, out _));
            // Looking the notification up by reference id still finds it after it is acknowledged,
            // now flagged as acknowledged.
            Assert.True(EnrollmentPDENotification.FromReferenceId(pde, database, "R-1", true, true, out _).Single().acknowledged);
        }
    }
}
