/*
 * Starts SinServer.exe through StandIn with a login pair, initialises SinConnectionFactory's
 * default factory against it, and takes one connection. With that connection it reads the cached
 * gender and race lists and imports a property. It then writes a small JPEG and inserts an alert
 * carrying a suspect and that photo. Finally it reads the suspect and the property's new alerts
 * back and disconnects. The suspect's id is read only after InsertAlert and is then passed to
 * GetSuspect, so the read-back depends on the insert having run first.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Alravik.VisualCasino.SinClient7;
using Alravik.VisualCasino.SinClient7.BL;
using GalnoBex.Web;

namespace Alravik.Examples
{
    /// <summary>SinClient7's SinConnectionFactory against the SinServer stand-in: look-ups, a suspect and its alert.</summary>
    public static class SinExample
    {
        public static void Run(string[] args)
        {
            using (var server = new StandIn("SinServer.exe", "ann@example.org:secret"))
            {
                var programInfo = new ProgramInfo { ApplicationGuid = Guid.NewGuid(), ApplicationName = "Examples", ApplicationVersion = "1.0", ApplicationUserName = "ann" };
                SinConnectionFactory.InitDefault(new ProxySetup { ForceSSL = false }, "http://127.0.0.1:" + server.Port, "ann@example.org", "secret", programInfo);
                // The connection comes from the default factory that InitDefault has just set up.
                SinConnection2 connection = SinConnectionFactory.defaultFactory.GetConnection();
                Console.WriteLine("connected: " + connection.Connected + " as " + connection.LoggedInUser?.email + ", sources: " + string.Join(", ", SinConnectionFactory.GetDefaultList().Select(c => c.SourceName + "/" + c.SourceDisplay)));
                Console.WriteLine("genders: " + string.Join(", ", Gender.GetCachedActiveGendersAsStrings(connection)));
                Console.WriteLine("races: " + string.Join(", ", Race.GetCachedActiveRacesAsStrings(connection)));

                // ImportPropery returns a collection, and [0] takes its first element, so this
                // throws if nothing is returned.
                Property property = Property.ImportPropery(connection, new Property { name = "Grand Palace", description = "Example property", propertyCode = "GP1" })[0];
                Console.WriteLine("property: " + property.name + " (" + property.propertyCode + ") id " + property.id);

                // A 120×160 solid-colour JPEG at a fixed temp path is the photo attached to the
                // alert.
                string photo = Path.Combine(Path.GetTempPath(), "sin-example.jpg");
                using (var bitmap = new Bitmap(120, 160))
                {
                    using (var g = Graphics.FromImage(bitmap))
                        g.Clear(Color.SteelBlue);
                    bitmap.Save(photo, ImageFormat.Jpeg);
                }
                var suspect = new Suspect { firstName = "John", middleName = "Q", lastName = "Doe", gender = "Male", race = "White", dateOfBirth_date = new DateTime(1980, 5, 17), description = "Seen at table 7" };
                var alert = new Alert { description = "Card counting" };
                JsonResult saved = alert.InsertAlert(connection, property, suspect, new List<string> { photo }, true);
                Console.WriteLine("alert saved: " + saved.status + ", suspect id " + suspect.id);

                Suspect back = Suspect.GetSuspect(connection, suspect.id);
                // The birth date is formatted as yyyy-MM-dd, so 17 May 1980 prints as 1980-05-17.
                Console.WriteLine("suspect read back: " + back.getName() + ", born " + back.dateOfBirth_date.ToString("yyyy-MM-dd") + ", " + back.gender + ", " + back.photos.Count + " photo(s)");
                // Looks up alerts by the imported property's id and prints each alert with its
                // suspects' names joined by commas.
                foreach (Alert a in Alert.GetNewAlerts(connection, property.id))
                    Console.WriteLine("alert " + a.alertNumberFull + ": " + a.description + ", published " + a.isPublished + ", suspects: " + string.Join(", ", a.suspects.Select(s => s.getName())));
                // Disconnect runs before the using block ends and kills the server process.
                connection.Disconnect();
            }
        }
    }
}
