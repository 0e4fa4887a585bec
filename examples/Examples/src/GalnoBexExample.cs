/*
 * Builds a window with a three-row ListViewColor, a TagControl holding two categories and a
 * TestsControl loaded with the diagnostics from Testers, then passes it to Window.Show with two
 * callbacks. The first prints the list and the tags, renders the list as an HTML report in the
 * temp folder and clicks Start on the tests. The second waits for the testers to stop running,
 * then prints each one's status and the first logged database connection error. Once Show returns,
 * a small object makes a JSON round trip and a phrase an EncryptHelper round trip.
 */
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GalnoBex.Controls;
using GalnoBex.Cryptography;
using GalnoBex.Debugging;
using GalnoBex.HtmlList;
using GalnoBex.Json;
using GalnoBex.Reporting;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.Tests;

namespace Alravik.Examples
{
    /// <summary>GalnoBex's ListViewColor, TagControl and TestsControl (AlravikVisualCasino's tests) in a window, an HTML report of the list, a JSON and an AES round trip.</summary>
    public static class GalnoBexExample
    {
        /// <summary>
        /// Its instances serve as both the categories and the tags added below.
        /// </summary>
        class Tag : IDisplay
        {
            public string Text;
            public string ToDisplay() => Text;
        }

        /// <summary>
        /// Public fields of three types for the JSON round trip to write and read back.
        /// </summary>
        class Chip
        {
            public string Table;
            public int Amount;
            public DateTime Seen;
        }

        public static void Run(string[] args)
        {
            var form = new Form { Text = "GalnoBex", Width = 640, Height = 640 };
            var list = new ListViewColor { View = View.Details, FullRowSelect = true, Dock = DockStyle.Top, Height = 150 };
            list.Columns.Add("Table", 120);
            list.Columns.Add("Game", 160);
            list.Columns.Add("Amount", 100, HorizontalAlignment.Right);
            foreach (var row in new[] { new[] { "Table 7", "Blackjack", "2,500" }, new[] { "Table 9", "Roulette", "1,200" }, new[] { "Table 12", "Baccarat", "8,000" } })
                list.Items.Add(new ListViewItem(row));
            // This makes SelectedItems[0] the Roulette row when the first callback prints it.
            list.Items[1].Selected = true;
            var tags = new TagControl { Dock = DockStyle.Top, Height = 90 };
            Tag people = new Tag { Text = "Persons" }, games = new Tag { Text = "Games" };
            // The first argument is the category and the second the tag placed under it, so
            // Persons ends with two tags and Games with one.
            tags.Add(people, new Tag { Text = "VIP" }, false);
            tags.Add(people, new Tag { Text = "Banned" }, false);
            tags.Add(games, new Tag { Text = "Blackjack" }, false);
            // 001's diagnostics reach the database first; it is set to 127.0.0.1, where none runs.
            Database2.Servername = "127.0.0.1";
            Database2.ControlDbFactory = Database2.DbConnectionFactory;
            List<ITest> tests = Testers.GetTests();
            var testsControl = new TestsControl { Dock = DockStyle.Fill };
            testsControl.InitTests("Visual Casino diagnostics", tests);
            // The fill control goes in first; docking runs in reverse order, so the list takes the
            // top strip, the tags sit under it and the tests fill the rest.
            form.Controls.Add(testsControl);
            form.Controls.Add(tags);
            form.Controls.Add(list);

            Window.Show(form, () =>
            {
                tags.Redraw();
                Console.WriteLine("ListViewColor rows (selected: " + list.SelectedItems[0].Text + "):");
                foreach (ListViewItem item in list.Items)
                    Console.WriteLine("  " + string.Join(" | ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)));
                Console.WriteLine("TagControl:");
                foreach (Tag category in tags.GetCategories<Tag>())
                    Console.WriteLine("  " + category.Text + ": " + string.Join(", ", tags.GetTags<Tag>(category).Select(t => t.Text)));

                var report = new ListViewHtmlListReport();
                report.Initialize(list, false, false);
                string file = Path.Combine(Path.GetTempPath(), "galnobex-example.html");
                using (var writer = new StreamWriter(file))
                    HtmlReportGenerator.GetHtml(writer, "Tables", "Tonight", "", null, ImageFormat.Png, report, "End of report", null);
                string html = File.ReadAllText(file);
                Console.WriteLine("HTML report: " + file + " (" + html.Length + " chars), cells: "
                    + string.Join(", ", Regex.Matches(html, "<td[^>]*>([^<]*)</td>").Cast<Match>().Select(m => m.Groups[1].Value).Where(t => t.Trim().Length > 0)));
                ((Button)testsControl.Controls.Find("buttonStart", true)[0]).PerformClick();
            }, () =>
            {
                List<TesterControl> testers = Window.All(testsControl).OfType<TesterControl>().ToList();
                // At most 300 rounds of 100 ms, about 30 seconds, pumping messages so the testers
                // can update; the loop ends as soon as none of them reads Running.
                for (int i = 0; i < 300 && testers.Any(t => t.StatusText == "Running"); i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
                Console.WriteLine("TestsControl after Start:");
                // Zip pairs tests and testers by position and stops at the end of the shorter
                // sequence.
                foreach (var (test, tester) in tests.Zip(testers, (t, c) => (t, c)))
                    Console.WriteLine("  " + test.TestName + ": " + tester.StatusText);
                foreach (var log in GalnoBex.Logging.ApplicationLogs.Logs.Where(l => l.Category == "Database Connection Exception").Take(1))
                    Console.WriteLine("  logged: " + log.Category + ": " + log.Message.Replace("\r", "").Replace("\n", " "));
            });

            var chip = new Chip { Table = "Table 7", Amount = 2500, Seen = new DateTime(2024, 3, 1, 21, 30, 0) };
            string json = Json.ToString(chip);
            // Reading the JSON back into a new Chip shows whether all three fields survive the
            // round trip.
            Chip back = Json.ToObject<Chip>(json);
            Console.WriteLine("JSON: " + json + " -> " + back.Table + ", " + back.Amount + ", " + back.Seen.ToString("yyyy-MM-dd HH:mm"));

            // Decrypt recovers the text only with the same pass phrase and salt that Encrypt was
            // given.
            string cipher = EncryptHelper.Encrypt("pass phrase", "salt1234", "meet at table 7");
            Console.WriteLine("AES: " + cipher + " -> " + EncryptHelper.Decrypt(cipher, "pass phrase", "salt1234"));
        }
    }
}
