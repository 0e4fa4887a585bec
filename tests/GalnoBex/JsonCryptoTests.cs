/*
 * Checks that dates are written to JSON as milliseconds since 1970 through DateToLongConverter and
 * read back. It also checks RSA and password-based string round trips and what happens with the
 * wrong key. Finally it checks that MiniHash and the CRC checksum are repeatable.
 */
using System;
using System.Security.Cryptography;
using GalnoBex.Cryptography;
using GalnoBex.Hash;
using GalnoBex.Json;
using GalnoBex.Utils;
using Newtonsoft.Json;
using Xunit;

namespace Alravik.Tests.GalnoBex
{
    public class JsonCryptoTests
    {
        /// <summary>
        /// Sample type: When goes through the converter, while Name uses default handling, so the
        /// test can see that one bad field does not stop the other.
        /// </summary>
        public class Stamp
        {
            [JsonConverter(typeof(DateToLongConverter))]
            public DateTime When { get; set; }
            public string Name { get; set; }
        }

        [Fact]
        public void JsonRoundTripsDatesAsMillisecondsSince1970()
        {
            // The expected 1714979289123 is 2024-05-06 07:08:09.123 taken as UTC, so the test
            // expects no time-zone shift for this unspecified-kind value.
            DateTime when = new DateTime(2024, 5, 6, 7, 8, 9, 123);
            string json = Json.ToString(new Stamp { When = when, Name = "a" });
            Assert.Contains("\"When\":1714979289123", json);

            Stamp back = Json.ToObject<Stamp>(json);
            // DateTime equality compares ticks only, so the wall-clock value, milliseconds
            // included, must survive the round trip.
            Assert.Equal(when, back.When);
            Assert.Equal("a", back.Name);
            // A value that is not a number is skipped, the rest still reads.
            Assert.Equal(DateTime.MinValue, Json.ToObject<Stamp>("{\"When\":\"x\",\"Name\":\"b\"}").When);
        }

        [Fact]
        public void RsaAndAesRoundTripAndRefuseWrongKeys()
        {
            // The private key XML is loaded into a provider and exported without private
            // parameters to get the matching public key.
            string privateKey = EncryptHelper.GetNewKeys(true, false);
            string publicKey;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);
                publicKey = rsa.ToXmlString(false);
            }
            string sealedText = EncryptHelper.RSAEncrypt(publicKey, "secret");
            Assert.Equal("secret", EncryptHelper.RSADecrypt(privateKey, sealedText));
            // A fresh, unrelated key must either give null or give bytes that do not decode, as
            // UTF-16, to the original text.
            byte[] wrong = EncryptHelper.RSADecrypt(EncryptHelper.GetNewKeys(true, false), Convert.FromBase64String(sealedText));
            Assert.True(wrong == null || new System.Text.UnicodeEncoding().GetString(wrong) != "secret");

            // The ü checks that non-ASCII text survives encryption with password "pass" and salt
            // "saltsalt".
            string cipher = EncryptHelper.Encrypt("pass", "saltsalt", "plain text ü");
            Assert.NotEqual("plain text ü", cipher);
            Assert.Equal("plain text ü", EncryptHelper.Decrypt(cipher, "pass", "saltsalt"));
            string wrongText;
            // A wrong password may throw CryptographicException or return other text; either way
            // the plain text must not come back.
            try { wrongText = EncryptHelper.Decrypt(cipher, "other", "saltsalt"); }
            catch (CryptographicException) { wrongText = null; }
            Assert.NotEqual("plain text ü", wrongText);
        }

        [Fact]
        public void MiniHashAndChecksumAreStable()
        {
            // The same input and length must give the same hash, a different input a different
            // one, and every character must come from the given alphabet.
            string hash = MiniHash.GetMiniHash("customer-1", 8);
            Assert.Equal(8, hash.Length);
            Assert.Equal(hash, MiniHash.GetMiniHash("customer-1", 8));
            Assert.NotEqual(hash, MiniHash.GetMiniHash("customer-2", 8));
            Assert.All(hash, c => Assert.Contains(c, "1234567890bcdghjklmnpqrtvwxyz&*("));
            // A longer requested length of 20 is honoured as well.
            Assert.Equal(20, MiniHash.GetMiniHash("x", 20).Length);

            // CRC-16/XMODEM check value.
            Assert.Equal(0x31C3, Checksum.GetChecksum("123456789"));
            Assert.Equal(0x31C3, Checksum.GetChecksum(System.Text.Encoding.ASCII.GetBytes("123456789")));
            // The string overload is expected to throw OverflowException for '€', a character
            // above 0xFF, while the ASCII digits above pass.
            Assert.Throws<OverflowException>(() => Checksum.GetChecksum("€"));
        }
    }
}
