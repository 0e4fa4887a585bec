/*
 * Tests the migration utility's forms, log writer and embedding cache against a loopback port
 * where no server answers. The forms are shown, and their private controls are fetched by
 * reflection. Buttons are clicked, and the Windows message loop is pumped until background work
 * reports back. The cache is reached through private static members of FRMigrationProcessor, and
 * its file layout is checked byte by byte.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FRMigrationUtility;
using Xunit;

namespace Alravik.Tests.FRMigrationUtility
{
    public class FRMigrationUtilityTests
    {
        // Port 1 on the loopback address: nothing listens there.
        const string NoServer = "127.0.0.1,1";

        /// <summary>
        /// Reads a private instance field by name. If the name is not found, GetField returns null
        /// and the GetValue call throws.
        /// </summary>
        static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Pumps the message loop every 20 ms for up to 40 seconds so results posted back to the UI
        /// thread can be handled. The last done() call tells whether the condition was met or time
        /// ran out.
        /// </summary>
        static bool PumpUntil(Func<bool> done)
        {
            for (DateTime end = DateTime.Now.AddSeconds(40); DateTime.Now < end && !done(); Thread.Sleep(20))
                Application.DoEvents();
            return done();
        }

        [Fact]
        public void LoginFormValidatesTheServerAndReportsAFailedConnection()
        {
            using (var form = new LoginForm())
            {
                form.Show();
                var server = Field<ComboBox>(form, "cbServer");
                var status = Field<Label>(form, "lblStatus");
                // Clearing both the list and the text leaves no server, which the form rejects
                // before any connection attempt.
                server.Items.Clear();
                server.Text = "";
                Field<Button>(form, "btnConnect").PerformClick();
                Assert.Equal("Please select or enter a server or dbinit file.", status.Text);

                server.Text = NoServer;
                Field<Button>(form, "btnConnect").PerformClick();
                // The connect attempt finishes only while the loop is pumped, so the status is
                // polled. The status text goes in as the assertion message to show what was
                // displayed.
                Assert.True(PumpUntil(() => status.Text.StartsWith("Connection failed: ")), status.Text);
                // After the failure the button is enabled again, and the form stays open without
                // an OK result.
                Assert.True(PumpUntil(() => Field<Button>(form, "btnConnect").Enabled));
                Assert.NotEqual(DialogResult.OK, form.DialogResult);
                Assert.True(form.Visible);
            }
        }

        [Fact]
        public void LoginFormConnectsToTheServerTypedIntoTheList()
        {
            using (var form = new LoginForm())
            {
                form.Show();
                var server = Field<ComboBox>(form, "cbServer");
                server.Items.Clear();
                // The separate server text box holds another name, but the connection string must
                // take the combo box text.
                Field<TextBox>(form, "txtServer").Text = @"(local)\OTHER";
                server.Text = NoServer;
                Field<Button>(form, "btnConnect").PerformClick();
                Assert.True(PumpUntil(() => Field<Button>(form, "btnConnect").Enabled));
                // The trailing semicolon checks that the whole combo text, port included, is the
                // Data Source value.
                Assert.Contains("Data Source=" + NoServer + ";", form.ConnectionString);
            }
        }

        [Fact]
        public void MigrationFormLogsThatItsStatisticsCouldNotLoad()
        {
            // A two-second connect timeout keeps the failing statistics load short against the
            // closed port.
            using (var form = new MigrationForm("Data Source=" + NoServer + ";Initial Catalog=VisualCasino8;User ID=sa;Password=x;Connect Timeout=2;TrustServerCertificate=true"))
            {
                form.Show();
                var log = Field<RichTextBox>(form, "txtLog");
                Assert.True(PumpUntil(() => log.Text.Contains("Failed to load database statistics: ")), log.Text);
                // The template-image count label shows Error once the statistics load has failed.
                Assert.Equal("Error", Field<Label>(form, "lblDbTemplateImages").Text);
                Assert.True(PumpUntil(() => Field<Button>(form, "btnRefreshStats").Enabled));
                form.Close();
            }
        }

        [Fact]
        public void FileLoggerWritesSessionBannersAndTaggedLines()
        {
            var logger = new MigrationFileLogger();
            // The log path is private, so it is read by reflection in order to inspect and then
            // delete the file.
            string path = Field<string>(logger, "_logFilePath");
            logger.Log("batch 1", "MIGRATION");
            logger.LogError("image unreadable", new InvalidDataException("bad header"));
            logger.Dispose();
            // Logging after Dispose adds nothing to the file.
            logger.Log("after dispose");

            string text = File.ReadAllText(path);
            File.Delete(path);
            Assert.Contains("FR Migration Utility - Session Started: ", text);
            Assert.Contains("[MIGRATION] batch 1", text);
            // LogError writes one line for the message and another with the exception type and
            // text, both tagged ERROR.
            Assert.Contains("[ERROR] ERROR: image unreadable", text);
            Assert.Contains("[ERROR] Exception: InvalidDataException: bad header", text);
            Assert.Contains("FR Migration Utility - Session Ended: ", text);
            Assert.DoesNotContain("after dispose", text);
        }

        [Fact]
        public void EmbeddingCacheFileHoldsCountThenFloats()
        {
            Type processor = typeof(FRMigrationProcessor);
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            MethodInfo save = processor.GetMethod("SaveEmbeddingToCache", flags);
            MethodInfo load = processor.GetMethod("TryLoadEmbeddingFromCache", flags);
            string dir = (string)processor.GetField("EmbeddingCacheDirectory", flags).GetValue(null);
            Guid guid = Guid.NewGuid();
            string file = Path.Combine(dir, guid.ToString("N") + ".bin");
            try
            {
                save.Invoke(null, new object[] { guid, new[] { 0.5f, -1.25f, 3f } });
                byte[] bytes = File.ReadAllBytes(file);
                // Layout is a 4-byte count followed by 4-byte floats. Three values give 4 + 3 × 4
                // = 16 bytes, and the second float starts at offset 8.
                Assert.Equal(16, bytes.Length);
                Assert.Equal(3, BitConverter.ToInt32(bytes, 0));
                Assert.Equal(-1.25f, BitConverter.ToSingle(bytes, 8));

                // The second slot stands in for the out parameter and holds the loaded array after
                // Invoke.
                var args = new object[] { guid, null };
                Assert.True((bool)load.Invoke(null, args));
                Assert.Equal(new[] { 0.5f, -1.25f, 3f }, (float[])args[1]);

                // A header past the limit is refused rather than allocated, and an empty embedding is not written.
                File.WriteAllBytes(file, BitConverter.GetBytes(300000));
                Assert.False((bool)load.Invoke(null, args));
                File.Delete(file);
                save.Invoke(null, new object[] { guid, new float[0] });
                Assert.False(File.Exists(file));
                Assert.False((bool)load.Invoke(null, args));
            }
            finally
            {
                // File.Delete ignores a missing file, so cleanup does not fail when nothing was
                // written.
                File.Delete(file);
            }
        }
    }
}
