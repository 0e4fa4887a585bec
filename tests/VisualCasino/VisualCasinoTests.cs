/*
 * Tests desktop-application parts that run without hardware or a database: reading a scanner's zip
 * of fields and images, version data through XML files and data readers, permission sorting, JPEG
 * capture and camera lookup, download URLs, login guards, log uploading, an HTML report section
 * and entity XML with aliases. Each test builds its own input, often a temporary file or an
 * in-memory table, passes it to one class and checks the result. The scanner, version and log
 * tests delete the temporary files they create.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml;
using Alravik.VisualCasino.BL.ThirdParty;
using Alravik.VisualCasino.Setup;
using Ionic.Zip;
using UserManagement;
using VersionManagement;
using VideoCapture;
using Xunit;

namespace Alravik.Tests.VisualCasino
{
    public class VisualCasinoTests
    {
        [Fact]
        public void ScanHolderReadsScannerZipAndMergesSources()
        {
            // A random file name under the temp folder keeps parallel runs from sharing the zip.
            string zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            using (var zip = new ZipFile())
            using (var photo = new Bitmap(6, 4))
            using (var png = new MemoryStream())
            {
                photo.Save(png, ImageFormat.Png);
                // The JSON gives the surname from three sources, one of them padded with a leading
                // space, and two birth dates, one with day and month set to -1; the assertions
                // below show how these merge.
                zip.AddEntry("MMMInfo.json", "{\"codeLineSurname\":\" SMITH\",\"aamvSurname\":\"SMITH\",\"rFSurname\":\"Smith\"," +
                    "\"aamvDateOfBirth\":{\"Day\":-1,\"Month\":-1,\"Year\":1980},\"codeLineDateOfBirth\":{\"Day\":1,\"Month\":1,\"Year\":1980}," +
                    "\"aamvLicenceNumber\":\"D123\",\"codeLineDocumentType\":\"P\",\"checksum\":-2,\"securityCheck\":4,\"status\":\"OK\"}");
                // The photo entry holds the PNG bytes of a 6 × 4 bitmap; no IR entry is added, so
                // irImage stays null.
                zip.AddEntry("photoImage", png.ToArray());
                zip.Save(zipPath);
            }
            var holder = new _3MScanHolder();
            holder.LoadFromZip(zipPath);
            File.Delete(zipPath);

            // The three surnames give two entries: the space-padded SMITH doesn't appear on its
            // own, while the differently cased Smith is kept.
            Assert.Equal(new[] { "SMITH", "Smith" }, holder.GetLastNameList());
            // The date with day and month of -1 is dropped, leaving only the complete code-line
            // date.
            Assert.Equal(new[] { new DateTime(1980, 1, 1) }, holder.GetDateOfBirthList());
            // The AAMV licence is listed first, then the code-line document type P.
            Assert.Equal(new[] { "AAMV License", "P" }, holder.GetDocumentTypes());
            // With these checksum and security-check values the scan still counts as valid, but
            // the warning flag is set.
            Assert.True(holder.IsValid(out bool warning));
            Assert.True(warning);
            Assert.Equal("N/A", holder.GetStatus());
            Assert.Equal(new Size(6, 4), holder.photoImage.Size);
            Assert.Null(holder.irImage);

            // A second scan clears the first one's values before its own are read.
            using (var zip = new ZipFile())
            {
                zip.AddEntry("MMMInfo.json", "{\"securityCheck\":1}");
                using (var stream = new MemoryStream())
                {
                    zip.Save(stream);
                    stream.Position = 0;
                    // This overload reads an already opened ZipFile, built here in memory, instead
                    // of a path.
                    holder.LoadFromZip(ZipFile.Read(stream));
                }
            }
            Assert.Null(holder.photoImage);
            Assert.Equal("", holder.rFSurname);
            // A security check of 1 is judged invalid, unlike the 4 in the first scan.
            Assert.False(holder.IsSecurityCheckValid());
        }

        [Fact]
        public void VersionDataExportsToXmlFilesAndImportsBack()
        {
            // The description contains angle brackets and an ampersand, so XML escaping must
            // survive the round trip.
            var version = new VersionData
            {
                VersionGuid = Guid.NewGuid(), ApplicationGuid = Guid.NewGuid(), MinAppVersion = "8.0", TargetAppVersion = "8.1",
                TargetWebVersion = "2", TargetDbVersion = "132", TargetTestDate = new DateTime(2024, 5, 1, 10, 0, 0),
                TargetLiveDate = new DateTime(2024, 6, 1), Description = "Fixes <alerts> & reports", IsReady = true, Rank = 7,
                CreationDate = new DateTime(2024, 4, 30)
            };
            var change = new VersionChange { VersionChangeGuid = Guid.NewGuid(), VersionGuid = version.VersionGuid, Title = "Alerts", Description = "a & b", Rank = 1, CreationDate = version.CreationDate };
            var update = new VersionUpdate { VersionUpdateGuid = Guid.NewGuid(), VersionGuid = version.VersionGuid, TargetFileName = "UpdateFile.sql", FileType = FileType.Application, FileSize = 1234, Rank = 2, CreationDate = version.CreationDate };

            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string file = dir + "/" + version.VersionGuid + "Version.xml";
            VersionXml.ToXml(version, new List<VersionChange> { change }, new List<VersionUpdate> { update }).Save(file);

            // The version is read through the file method, while changes and updates are parsed
            // from the loaded XmlDocument; each list must hold exactly one item.
            VersionData read = VersionData.GetVersionFromFile(file, version.VersionGuid);
            var doc = new XmlDocument();
            doc.Load(file);
            VersionChange readChange = VersionXml.VersionChangeFromXml(doc).Single();
            VersionUpdate readUpdate = VersionXml.VersionUpdateFromXml(doc).Single();
            // The folder is removed before the assertions, so a failing assertion still leaves no
            // temporary files behind.
            Directory.Delete(dir, true);

            Assert.Equal(version.VersionGuid, read.VersionGuid);
            Assert.Equal("Fixes <alerts> & reports", read.Description);
            Assert.Equal(version.TargetTestDate, read.TargetTestDate);
            Assert.True(read.IsReady);
            // IsInstalled was never set, so it reads back false.
            Assert.False(read.IsInstalled);
            Assert.Equal(7, read.Rank);
            Assert.Equal("a & b", readChange.Description);
            Assert.Equal(update.VersionUpdateGuid, readUpdate.VersionUpdateGuid);
            Assert.Equal(1234, readUpdate.FileSize);
            Assert.Equal(FileType.Application, readUpdate.FileType);
        }

        [Fact]
        public void VersionRowsKeepTheirStoredCreationDate()
        {
            var stored = new DateTime(2023, 11, 2, 8, 30, 0);
            var updates = new System.Data.DataTable();
            // GUID columns are typed Guid and the rest are strings; the case-insensitive EndsWith
            // matches both VersionUpdateGUID and VersionGuid.
            foreach (string column in new[] { "VersionUpdateGUID", "VersionGuid", "OriginalFileName", "TargetFileName", "FileType", "Description" })
                updates.Columns.Add(column, column.EndsWith("GUID", StringComparison.OrdinalIgnoreCase) ? typeof(Guid) : typeof(string));
            updates.Columns.Add("FileSize", typeof(long));
            updates.Columns.Add("Rank", typeof(int));
            updates.Columns.Add("CreationDate", typeof(DateTime));
            // Row values follow column order: the six columns above, then FileSize, Rank and
            // CreationDate.
            updates.Rows.Add(Guid.NewGuid(), Guid.NewGuid(), "a.sql", "b.sql", "Application", "", 10L, 1, stored);
            var changes = new System.Data.DataTable();
            changes.Columns.Add("VersionChangeGUID", typeof(Guid));
            changes.Columns.Add("VersionGuid", typeof(Guid));
            changes.Columns.Add("Title", typeof(string));
            changes.Columns.Add("Description", typeof(string));
            changes.Columns.Add("Rank", typeof(int));
            changes.Columns.Add("CreationDate", typeof(DateTime));
            changes.Rows.Add(Guid.NewGuid(), Guid.NewGuid(), "Alerts", "", 1, stored);

            var update = new VersionUpdate();
            using (var reader = updates.CreateDataReader())
            {
                // Read moves the reader onto the only row, which SetPropertiesWithReader needs as
                // its current row.
                reader.Read();
                update.SetPropertiesWithReader(reader);
            }
            var change = new VersionChange();
            using (var reader = changes.CreateDataReader())
            {
                reader.Read();
                change.SetPropertiesWithReader(reader);
            }

            // CreationDate must come from the stored column, not from the time of loading.
            Assert.Equal(stored, update.CreationDate);
            Assert.Equal(stored, change.CreationDate);
        }

        [Fact]
        public void PermissionsSortByKindThenRankAndByCodeDescending()
        {
            var permissions = new Permissions();
            // The application permission is inserted first, so the sort has to move it.
            permissions.PermissionList.Insert(0, new ApplicationPermission("AppX", "App", "App"));

            permissions.SortByRank();
            // Sorting by rank puts the built-in common permissions first, in their own rank order,
            // and the application permission after them.
            Assert.Equal(new[] { "ViewUserManager", "AddDeleteUsers", "AddDeleteGroups", "ModifyGroups", "ModifyUsers", "ResetPassword", "AppX" },
                permissions.PermissionList.Select(p => p.Code));

            permissions.SortByCode();
            // Sorting by code is descending text order across both kinds, so AppX falls between
            // ModifyGroups and AddDeleteUsers.
            Assert.Equal(new[] { "ViewUserManager", "ResetPassword", "ModifyUsers", "ModifyGroups", "AppX", "AddDeleteUsers", "AddDeleteGroups" },
                permissions.PermissionList.Select(p => p.Code));

            // The constructor rejects a code of 51 characters.
            Assert.Throws<ArgumentException>(() => new CommonPermission(new string('x', 51), "n", "d"));
        }

        [Fact]
        public void CaptureWritesJpegWithClampedQualityAndFindsNoDevice()
        {
            using (var image = new Bitmap(16, 16))
            {
                using (Graphics g = Graphics.FromImage(image))
                    g.FillEllipse(Brushes.Red, 2, 2, 12, 12);
                // The stream starts with the JPEG start-of-image marker FF D8.
                byte[] q100 = Capture_ImageToStreamJpg.ImageToStreamJpg(image, 100).ToArray();
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, q100.Take(2));
                // Quality is clamped: 120 gives the same bytes as 100, and -5 the same bytes as 0.
                Assert.Equal(q100, Capture_ImageToStreamJpg.ImageToStreamJpg(image, 120).ToArray());
                Assert.Equal(Capture_ImageToStreamJpg.ImageToStreamJpg(image, 0).ToArray(), Capture_ImageToStreamJpg.ImageToStreamJpg(image, -5).ToArray());
            }
            // The test expects a machine with no capture hardware, so the list is empty and no
            // crossbar named Crossbar is found.
            Assert.Empty(CaptureHelper.GetCaptureList());
            Assert.Null(CaptureHelper.FindCrossbarDevice("Crossbar"));

            // A software camera has no device path; the search goes on past it.
            var software = new DirectShowLib.DsDevice();
            var usb = new DirectShowLib.DsDevice();
            // Name and DevicePath are set through reflection, and the software camera's path is
            // left unset.
            typeof(DirectShowLib.DsDevice).GetProperty("Name").SetValue(software, "Virtual Cam");
            typeof(DirectShowLib.DsDevice).GetProperty("Name").SetValue(usb, "USB Camera");
            typeof(DirectShowLib.DsDevice).GetProperty("DevicePath").SetValue(usb, @"\\?\usb#vid_046d");
            // FindDevice returns the very object from the list whose path matches.
            Assert.Same(usb, CaptureHelper.FindDevice(new List<DirectShowLib.DsDevice> { software, usb }, @"\\?\usb#vid_046d"));
        }

        [Fact]
        public void DownloadUrlsAreBuiltOnTheProductionBases()
        {
            // Each expected URL is a download or licence base address joined to a fixed relative
            // path.
            Assert.Equal("https://deploy.vendor.example/Downloads/2008SQLEXPR_x86_ENU.exe", VC6Download.DownloadSql2008Location);
            Assert.Equal("https://deploy.vendor.example/Downloads/ABIS_Foundation_SDK_8.4.ECO.zip", VC6Download.FRDownloadUrl);
            Assert.Equal("https://deploy.vendor.example/publish.htm", VC6Download.OneClickUrl);
            Assert.Equal("https://license.vendor.example/GetApplicationBioLicenseUpdate.ashx", VC6Download.DefaultLicenseUpdateUrl);
            Assert.Equal("https://license.vendor.example/LogExtract/UploadLogs.ashx", VC6Download.DefaultLogUploadUrl);
        }

        [Fact]
        public void LoginUserRefusesBlankUserOrDomainBeforeAnyDatabaseCall()
        {
            // Neither a connection factory nor a connection exists, so reaching the database would throw.
            var user = new LoginUser(null, null);
            // A whitespace-only user name is rejected first, and the out GUID is left empty.
            Assert.Equal(LoginError.BlankEnvironmentUserName, user.DoDomainLogin("  ", "pw", "CASINO", "8", null, null, out Guid property));
            Assert.Equal(Guid.Empty, property);
            // A blank domain is reported only once the user name has passed.
            Assert.Equal(LoginError.BlankEnvironmentUserDomainName, user.DoDomainLogin("bob", "pw", " ", "8", null, null, out property));
            // The longer overload reports a blank user name in the same way.
            Assert.Equal(LoginError.BlankEnvironmentUserName, user.DoDomainLogin(null, "", "pw", "CASINO", "8", true, null, null, out property));
            // None of the refused attempts marks the user as logged in.
            Assert.False(user.IsLoggedIn);
            Assert.Equal("Too many users logged in", LoginUser.LoginErrorToString(LoginError.TooManyUsers));
        }

        [Fact]
        public void LogUploaderSendsOnlyDayOldLogsAndNeedsALicence()
        {
            // The log folder path is converted to forward slashes before use.
            string folder = global::GalnoBex.Logging.JsonLogger.logFolder.Replace('\\', '/');
            Directory.CreateDirectory(folder);
            // A unique name keeps the test file apart from real logs in the shared log folder.
            string old = Path.Combine(folder, "uploadtest_json_" + Guid.NewGuid().ToString("N") + ".log");
            File.WriteAllText(old, "{\"logs\":[]}");
            try
            {
                // Without an old file there is nothing to send, which counts as done.
                File.SetLastWriteTime(old, DateTime.Now);
                Assert.True(Alravik.VisualCasino.Uploader.LogUploader.UploadJsonLogs());

                // A day-old file is zipped, but no licence is loaded, so nothing is sent and the file keeps its name.
                File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));
                Assert.False(Alravik.VisualCasino.Uploader.LogUploader.UploadJsonLogs());
                // Because the upload failed, the file is neither renamed nor removed.
                Assert.True(File.Exists(old));
            }
            finally
            {
                File.Delete(old);
            }
        }

        [Fact]
        public void IncidentVideoSectionWritesOneEncodedRowPerVideo()
        {
            var videos = new List<Alravik.VisualCasino.BL.IncidentVideo>
            {
                new Alravik.VisualCasino.BL.IncidentVideo { VideoDate = new DateTime(2024, 3, 9, 22, 15, 0), VideoIdentifier = "Cam <7>", TapeColourName = "Red", ReleaseDate = new DateTime(2024, 3, 10), ReleasedBy = "Gaming Board", IsReleased = true },
                new Alravik.VisualCasino.BL.IncidentVideo { VideoIdentifier = "Cam 8", ReturnDate = null, IsReleased = false }
            };
            // The report is written into a StringWriter, so the HTML can be searched as text.
            var writer = new StringWriter();
            global::GalnoBex.Reporting.HtmlReportGenerator.WriteHtml(new Alravik.VisualCasino.SourceReporting.IncidentVideosHtmlReport(videos), writer, null);
            string html = writer.ToString();

            Assert.Contains("Release Date", html);
            // The identifier is HTML-encoded: its angle brackets appear as entities and never raw.
            Assert.Contains("Cam &lt;7&gt;", html);
            Assert.DoesNotContain("Cam <7>", html);
            Assert.Contains("Gaming Board", html);
            // Rows follow list order: the released video's Yes comes before the Cam 8 row, and the
            // unreleased video's No comes after it.
            Assert.True(html.IndexOf("Yes") < html.IndexOf("Cam 8") && html.IndexOf("Cam 8") < html.LastIndexOf("No"));
            // The second video's unset dates print as nothing, not as DateTime.MinValue with year
            // 0001.
            Assert.DoesNotContain("0001", html);
        }

        [Fact]
        public void SinEntityWithoutOwnBirthDateLoadsAliasBirthDateOnTheAliasOnly()
        {
            var children = new Alravik.VisualCasino.BL.SinChildren();
            children.Aliases.Add(new Alravik.VisualCasino.BL.Name("Ann", "", "Lee") { DOB = new DateTime(1980, 5, 6) });
            // The entity has no birth date of its own; only its single alias carries one.
            XmlDocument xml = Alravik.VisualCasino.BL.SinEntity.ToXml(new Alravik.VisualCasino.BL.SinEntity(), children);

            var loaded = new Alravik.VisualCasino.BL.SinEntity();
            var loadedChildren = new Alravik.VisualCasino.BL.SinChildren();
            // Loading fills the fresh entity and child list from the XML and reports success
            // through the out flag.
            Alravik.VisualCasino.BL.SinEntity.SetPropretiesFromXml(loaded, loadedChildren, xml, out bool successful);

            Assert.True(successful);
            // The alias's birth date must not be copied onto the entity, which keeps
            // DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, loaded.DOB);
            Assert.Equal(new DateTime(1980, 5, 6), ((Alravik.VisualCasino.BL.Name)loadedChildren.Aliases.Single()).DOB);
        }
    }
}
