/*
 * Checks round trips through the Renronia Cast128 and Crypt helpers and the byte lengths of the
 * two hashes. It also checks that licence text encoded for one customer neither decodes nor
 * installs with another customer's key.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Renronia.Cryptography;
using Renronia.Licensing;
using Xunit;

namespace Alravik.Tests.Renronia
{
    public class SecurityTests
    {
        [Fact]
        public void Cast128AndCryptRoundTrip()
        {
            byte[] data = Encoding.ASCII.GetBytes("thirteen char");
            byte[] encrypted = Cast128.Encrypt(data, "key one");
            // 13 bytes pad to 16, two 8-byte CAST-128 blocks, and decryption gives back exactly
            // the 13 original bytes.
            Assert.Equal(16, encrypted.Length);
            Assert.Equal(data, Cast128.Decrypt(encrypted, "key one"));
            Assert.NotEqual(encrypted, Cast128.Encrypt(data, "key two"));

            string secret = Crypt.EncryptString("pässword", "secret key");
            Assert.NotEqual("pässword", secret);
            Assert.Equal("pässword", Crypt.DecryptString(secret, "secret key"));

            // The hash must be repeatable and case-sensitive; 32 and 20 bytes are the digest
            // lengths of SHA-256 and SHA-1.
            Assert.Equal(Crypt.HashStr256("ADMIN"), Crypt.HashStr256("ADMIN"));
            Assert.NotEqual(Crypt.HashStr256("ADMIN"), Crypt.HashStr256("admin"));
            Assert.Equal(32, Convert.FromBase64String(Crypt.HashStr256("x")).Length);
            Assert.Equal(20, Convert.FromBase64String(Crypt.HashStr("x")).Length);
        }

        [Fact]
        public void LicenceTextDecodesOnlyWithItsKey()
        {
            License license = new License();
            license.CustomerName = "Casino";
            // An empty module list is enough to build a licence document to encode.
            XmlDocument doc = license.CreateXmlDocument(new List<Module>());

            // A text encoded for another customer does not decode with this customer's key.
            string foreign = License.ToEncodedString("", "OTHER", doc);
            Assert.ThrowsAny<Exception>(() => License.FromEncodedString("AB", "XYZW", foreign));

            // A damaged or foreign text is refused before anything is installed.
            License current = new License();
            foreach (string text in new[] { "not a licence", foreign })
            {
                // Null is passed for the first two arguments; the text must be refused, with the
                // decode message, before they are used.
                Assert.False(LicenseFileDb.InstallLicense(null, null, current, "XYZW", "AB", text, out string message));
                Assert.Equal("There was an error decoding the file", message);
            }
        }
    }
}
