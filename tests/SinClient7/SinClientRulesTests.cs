/*
 * Tests client-side helpers that need no server: string encryption to hex, the cache and its file
 * store, random passwords, reply-envelope parsing, millisecond dates, culture-independent
 * timestamps and trimming of base URLs. Most tests build one object, call it once or twice and
 * compare the results. The two cache tests use the shared cache folder on disk. The replacement
 * test clears that folder and resets the cache's static file repository when it finishes, and the
 * key test deletes the files it wrote.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Alravik.VisualCasino.FRClient7;
using Alravik.VisualCasino.SinClient7;
using Alravik.VisualCasino.SinClient7.BL;
using Alravik.VisualCasino.SinClient7.BL.Finders;
using Alravik.VisualCasino.SinClient7.Caching;
using Alravik.VisualCasino.SinClient7.Caching.PasswordGeneration;
using GalnoBex.Web;
using Xunit;

namespace Alravik.Tests.SinClient7
{
    /// <summary>
    /// SinClient7's jobs that need no server, and FRClient7's base-URL rule.
    /// </summary>
    public class SinClientRulesTests
    {
        [Fact]
        public void EncryptionRoundTripsThroughHexWithAFreshIvEachTime()
        {
            // Both instances in this test get the same 16-character passphrase, so either one can
            // decrypt what the other wrote.
            var encryption = new Encryption(Encryption.StringToSecureString("0123456789abcdef"));
            string first = encryption.EncryptString("cached reply {\"status\":\"SUCCESS\"}");
            string second = encryption.EncryptString("cached reply {\"status\":\"SUCCESS\"}");

            Assert.Matches("^[0-9A-F]+$", first);
            // Encrypting the same text twice gives different hex, so each result carries its own
            // IV, yet both must decrypt to the original.
            Assert.NotEqual(first, second);
            Assert.Equal("cached reply {\"status\":\"SUCCESS\"}", encryption.DecryptString(first));
            // This constructor takes a function that yields the key when needed; it must still
            // read the first instance's output, so the key works the same however it is supplied.
            Assert.Equal("cached reply {\"status\":\"SUCCESS\"}", new Encryption(() => Encryption.StringToSecureString("0123456789abcdef")).DecryptString(second));
        }

        [Fact]
        public void ReplacingACachedItemKeepsItsFile()
        {
            // The cache file is named after its key inside the shared cache folder; the test
            // checks that the file outlives a replacement.
            string file = CacheFileRepository.CacheFilesFolder + "\\replaced-key";
            var saved = new System.Threading.ManualResetEventSlim();
            // If replacing the key raises an expiry callback for the old item, this handler holds
            // it for up to 2000 ms until saved is set, so any file work done on expiry runs after
            // the new value has been stored.
            Cache.OnCacheItemExpired holdUntilSaved = (key, value, reason) => { if ((string)key == "replaced-key") saved.Wait(2000); };
            Cache.Instance.OnChacheItemEdpired += holdUntilSaved;
            // Clearing the folder first means no stored files from earlier runs are loaded into
            // the cache.
            CacheFileRepository.ClearCacheFiles();
            Cache.Instance.InitCache(null);
            try
            {
                Cache.Instance.Set("replaced-key", JsonResult.FromJson("{\"status\":\"SUCCESS\",\"result\":1}"));
                Cache.Instance.Set("replaced-key", JsonResult.FromJson("{\"status\":\"SUCCESS\",\"result\":2}"));
                saved.Set();
                // Polls up to 20 times at 100 ms, stopping early if the file vanishes, so a late
                // deletion caused by the old entry's expiry is seen before the assertion.
                for (int i = 0; i < 20 && File.Exists(file); i++) System.Threading.Thread.Sleep(100);
                Assert.True(File.Exists(file));
            }
            finally
            {
                Cache.Instance.OnChacheItemEdpired -= holdUntilSaved;
                // The cache keeps its file repository in a private static field, so reflection
                // nulls it to stop this test's repository carrying into later tests.
                typeof(Cache).GetField("fileRepository", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                CacheFileRepository.ClearCacheFiles();
            }
        }

        [Fact]
        public void CacheFileKeysReadBackUnchanged()
        {
            var repository = new CacheFileRepository();
            // The second key holds plus, slash and equals signs, so the key-to-file-name mapping
            // must be reversible for characters a file name can't hold as they are.
            string[] keys = { "casino_7.1", "q+r/s=" };
            foreach (string key in keys) repository.SaveCacheItemToFile(key, JsonResult.FromJson("{\"status\":\"SUCCESS\",\"result\":7}"));
            try
            {
                Assert.All(keys, key => Assert.Contains(repository.GetCacheItemsFromFiles<JsonResult>(), item => item.key == key));
            }
            finally
            {
                // Files are deleted under the mapped name from GetFileNameFromKey, not the raw
                // key, because the raw key may contain a slash.
                foreach (string key in keys) File.Delete(CacheFileRepository.CacheFilesFolder + "\\" + repository.GetFileNameFromKey(key));
            }
        }

        [Fact]
        public void GeneratedPasswordsFollowTheirOptions()
        {
            // Default options give a 16-character password with an upper-case letter, a lower-case
            // letter, a digit and one of the listed symbols.
            string password = CryptoPassword.GenerateRandomPassword();
            Assert.Equal(16, password.Length);
            Assert.Contains(password, char.IsUpper);
            Assert.Contains(password, char.IsLower);
            Assert.Contains(password, char.IsDigit);
            Assert.Contains(password, c => "!@$?_-".IndexOf(c) >= 0);

            // Length alone is not enough: characters are added until enough of them differ.
            string digits = CryptoPassword.GenerateRandomPassword(new PasswordOptions { RequiredLength = 2, RequiredUniqueChars = 6, RequireDigit = true });
            Assert.True(digits.Distinct().Count() >= 6);
            Assert.Contains(digits, char.IsDigit);
            // Options that require nothing give an empty string.
            Assert.Equal("", CryptoPassword.GenerateRandomPassword(new PasswordOptions()));
        }

        [Fact]
        public void ReplyEnvelopeParsingAndNotFound()
        {
            // The status is matched without regard to case, so a lower-case success still counts.
            JsonResult ok = JsonResult.FromJson("{\"status\":\"success\",\"result\":{\"id\":\"a1\",\"name\":\"VIP\"},\"total\":1}");
            Assert.True(ok.IsSuccess());
            Assert.False(ok.IsFail());
            Assert.Equal("VIP", ok.GetResultValue("name"));
            // A missing result field reads back as an empty string, not null.
            Assert.Equal("", ok.GetResultValue("missing"));
            Assert.Equal("a1", ok.ToObject<Tag>(null).id);

            JsonResult pending = JsonResult.FromJson("{\"status\":\"PENDING\",\"result\":{}}");
            Assert.True(pending.IsPending());
            Assert.False(pending.IsFail());

            JsonResult notFound = JsonResult.FromJson("{\"status\":\"ERROR\",\"result\":\"NOT FOUND\"}");
            Assert.True(notFound.IsFail());
            // A failed reply whose result is a plain string converts to null.
            Assert.Null(notFound.ToObject<Suspect>(null));

            JsonResult broken = JsonResult.FromJson("<html>Bad Gateway</html>");
            // A body that isn't JSON becomes an exception-status result holding the raw text, so
            // callers still get a failure they can inspect.
            Assert.Equal(JsonResult.STATUS_EXCEPTION, broken.status);
            Assert.True(broken.IsFail());
            Assert.Contains("Bad Gateway", (string)broken.result);
        }

        [Fact]
        public void JavaDatesTravelAsMillisecondsSince1970()
        {
            var finder = new SuspectFinder { startDate = new System.DateTime(1970, 1, 2) };
            // One day after the epoch: 24 × 3600 × 1000 = 86400000 ms.
            Assert.Equal(86400000L, finder.startDate_long);
            Assert.Null(finder.endDate_long);
            string json = global::GalnoBex.Json.Json.ToString(finder);
            Assert.Contains("\"startDate\":86400000", json);
            // An unset end date is null and is left out of the JSON entirely.
            Assert.DoesNotContain("endDate", json);

            Alert alert = global::GalnoBex.Json.Json.ToObject<Alert>("{\"sinAlertDate\":1700000000000}");
            Assert.Equal(1700000000000L, alert.sinAlertDate);
            // 1700000000000 ms is 1,700,000,000 seconds after the epoch, and the expected DateTime
            // is that instant with no local-time offset applied.
            Assert.Equal(new System.DateTime(2023, 11, 14, 22, 13, 20), alert.sinAlertDateFromLong_date);
        }

        [Fact]
        public void TimestampsKeepTheirFormUnderAnyCulture()
        {
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                // Thai culture uses the Buddhist calendar and Finnish uses a different time
                // separator, so a culture-dependent format would break under either.
                foreach (string name in new[] { "th-TH", "fi-FI" })
                {
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(name);
                    Assert.Equal("2024-03-05T13:04:05", SinConnection2.DateTimeToString(new System.DateTime(2024, 3, 5, 13, 4, 5)));
                }
            }
            finally
            {
                // Restores the thread's culture so later tests on this thread are unaffected.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void BaseUrlsLoseTrailingSeparators()
        {
            // Any run of trailing slashes and backslashes, mixed or not, is removed, while a path
            // below the host is kept.
            Assert.Equal("http://127.0.0.1:9", new FRConnection(new ProxySetup(), "http://127.0.0.1:9/\\/").FRServerBaseUrl);
            Assert.Equal("http://127.0.0.1:9/fr", new FRConnection("http://127.0.0.1:9/fr/").FRServerBaseUrl);
            Assert.Equal("http://127.0.0.1:9/sin", new SinConnection2(new ProxySetup(), new ProgramInfo(), "http://127.0.0.1:9/sin\\//").SinServerBaseUrl);
        }
    }
}
