/*
 * Covers the data helpers. A tracked Log entity builds INSERT and UPDATE text and fills a
 * SqlCommand's parameters. Typed values are read from a data reader. Date criteria render WHERE
 * text or parameters, and XML settings round trip through ProxySetup and XmlHelper. Parameters
 * runs SetParameters on a fresh command and lists the names, so generated SQL can be matched name
 * for name with what is sent.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using GalnoBex.Data;
using GalnoBex.Logging;
using GalnoBex.Web;
using GalnoBex.Xml;
using Xunit;

namespace Alravik.Tests.GalnoBex
{
    public class DataTests
    {
        private static string[] Parameters(ISaver saver)
        {
            using (var command = new SqlCommand())
            {
                saver.SetParameters(command);
                return command.Parameters.Cast<SqlParameter>().Select(p => p.ParameterName).ToArray();
            }
        }

        [Fact]
        public void TrackBuildsInsertAndUpdateWithMatchingParameters()
        {
            Log log = new Log("Cat", "Msg");
            // The identity key is left out of the insert; every other column is sent.
            Assert.Equal("INSERT INTO Logs\r\n(LogInfoID, Category, CreatedDate, LogID, Message)\r\nVALUES (@LogInfoID, @Category, @CreatedDate, @LogID, @Message)",
                log.InsertQuery.Replace("\r", "").Replace("\n", "\r\n"));
            // Parameters follow the same column order as the insert text.
            Assert.Equal(new[] { "LogInfoID", "Category", "CreatedDate", "LogID", "Message" }, Parameters(log));

            DataTable table = new DataTable();
            table.Columns.Add("GlobalLogID", typeof(long));
            table.Columns.Add("LogInfoID", typeof(long));
            table.Columns.Add("LogID", typeof(int));
            foreach (string column in new[] { "Category", "Message", "CustomerID", "CustomerName" })
                table.Columns.Add(column);
            table.Columns.Add("CreatedDate", typeof(DateTime));
            table.Rows.Add(42L, 7L, 1, "Cat", "Msg", "C1", "Casino", DateTime.Today);
            using (var reader = table.CreateDataReader())
            {
                reader.Read();
                // Loading from a reader sets the baseline values, including GlobalLogID, which
                // later keys the update.
                log.SetProperties(reader);
            }
            // Nothing has changed since loading, so the update text is the marker that stands for
            // no query.
            Assert.Equal("--~EmptyQuery~", log.UpdateQuery);
            log.Message = "Changed";
            // After one change only that column is set, keyed by GlobalLogID. Line breaks are
            // flattened to spaces before comparing.
            Assert.Equal("UPDATE Logs SET Message= @Message WHERE GlobalLogID= @GlobalLogID",
                log.UpdateQuery.Replace("\r", "").Replace("\n", " "));
            // The changed columns come first and the key last, the same order as in the update
            // text.
            Assert.Equal(new[] { "Message", "GlobalLogID" }, Parameters(log));
        }

        [Fact]
        public void ReadValueReadsBoolFromBitAndTinyintColumns()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Bit", typeof(bool));
            table.Columns.Add("Tiny", typeof(byte));
            table.Rows.Add(true, (byte)0);
            using (var reader = table.CreateDataReader())
            {
                reader.Read();
                Assert.True(reader.ReadValue("Bit", false));
                // The stored tinyint 0 wins over the true default, so the column reads as false.
                Assert.False(reader.ReadValue("Tiny", true));
            }
        }

        [Fact]
        public void DateSearchCriteriaBuildsWhereClausesAndParameters()
        {
            var criteria = new DateSearchCriteria { DateLimiting = true, DateRange = true, DateRangeStart = new DateTime(2024, 1, 5), DateRangeEnd = new DateTime(2024, 1, 6) };
            // Without UseTimeRange the end is whole-day: midnight after the end day with a strict
            // less-than, so both days are included.
            Assert.Equal("(D >= '20240105 00:00:00.000' AND D < '20240107 00:00:00.000')", criteria.GetWhere("D"));
            criteria.UseTimeRange = true;
            // With UseTimeRange the end is kept as given plus one millisecond, so the end moment
            // itself still passes the strict bound.
            Assert.Equal("(D >= '20240105 00:00:00.000' AND D < '20240106 00:00:00.001')", criteria.GetWhere("D"));
            Assert.Equal("(D >= @s AND D < @e)", criteria.GetWhere("D", "s", "e"));
            var parameters = criteria.GetParameters("s", "e");
            // The parameter value matches the literal form, one millisecond past the given end.
            Assert.Equal(new DateTime(2024, 1, 6).AddMilliseconds(1), parameters["e"]);

            criteria.LastWeeks = true;
            criteria.WeeksValue = 2;
            // LastWeeks with WeeksValue 2 starts 2 × 7 = 14 days before today and switches
            // DateRange off.
            Assert.Equal(DateTime.Today.AddDays(-14), criteria.GetStartDate());
            Assert.False(criteria.DateRange);

            criteria.DateLimiting = false;
            // With DateLimiting off there is no clause and no parameters at all.
            Assert.Equal("", criteria.GetWhere("D"));
            Assert.Empty(criteria.GetParameters("s", "e"));
        }

        [Fact]
        public void XmlHelperAndProxySetupRoundTrip()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Settings/>");
            ProxySetup setup = new ProxySetup { Address = "127.0.0.1", Port = 3128, Username = "u", Password = "p", ForceSSL = false, SSLOptions = SSLOptions.TLS13 };
            setup.WriteXml(doc, "Proxy");
            // A second write updates the existing nodes instead of adding copies.
            setup.WriteXml(doc, "Proxy");
            Assert.Single(doc.SelectNodes("//Proxy/Port"));

            ProxySetup back = ProxySetup.LoadFromNode(doc.SelectSingleNode("//Proxy"));
            Assert.Equal("127.0.0.1", back.Address);
            Assert.Equal(3128, back.Port);
            Assert.Equal("u", back.Username);
            Assert.False(back.ForceSSL);
            Assert.Equal(SSLOptions.TLS13, back.SSLOptions);
            // A stored name the enum lacks falls back to TLS 1.2; missing nodes give defaults.
            doc.SelectSingleNode("//SSLOptions").InnerText = "TLS99";
            Assert.Equal(SSLOptions.TLS12, ProxySetup.LoadFromNode(doc.DocumentElement).SSLOptions);
            // An element with no children gives the default, with ForceSSL on.
            Assert.True(ProxySetup.LoadFromNode(doc.CreateElement("Empty")).ForceSSL);

            XmlNode node = doc.DocumentElement;
            XmlHelper.AddSetValue(node, "Day", "2024-02-03");
            Assert.Equal(new DateTime(2024, 2, 3), XmlHelper.NodeDate(node.SelectSingleNode("Day"), "yyyy-MM-dd"));
            // A date that does not fit the given format gives DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, XmlHelper.NodeDate(node.SelectSingleNode("Day"), "dd/MM/yyyy"));
            Assert.Equal(5, XmlHelper.NodeInt(node.SelectSingleNode("Missing"), 5));
            // Text that is not a whole number gives the default passed, here 9.
            Assert.Equal(9L, XmlHelper.NodeLong(node.SelectSingleNode("Day"), 9));
        }
    }
}
