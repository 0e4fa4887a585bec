/*
 * Encrypts bytes or text with a fixed RSA public key held as XML, returning raw ciphertext or
 * Base64 text. Each call builds a fresh provider from that key, so no key state is kept between
 * calls.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Alravik.VisualCasino.BL
{
    class CIDSecurityClientEncrypt
    {
        internal static RSACryptoServiceProvider GetPublicRSACryptoServiceProvider()
        {
            RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
            provider.FromXmlString(PublicXmlString());
            return provider;
        }

        internal static byte[] RSAEncrypt(byte[] DataToEncrypt)
        {
            // false selects PKCS#1 v1.5 padding instead of OAEP, and the decrypting side has to
            // use the same padding mode.
            bool DoOAEPPadding = false;

            try
            {
                return GetPublicRSACryptoServiceProvider().Encrypt(DataToEncrypt, DoOAEPPadding);
            }
            catch (CryptographicException e)
            {
                Console.WriteLine(e.Message);

                return null;
            }
        }

        internal static string RSAEncrypt(string stringToEncrypt)
        {
            // Text becomes UTF-16 bytes before encryption, so "abc" encrypts 6 bytes; the
            // ciphertext is then Base64-encoded.
            return Convert.ToBase64String(RSAEncrypt(((new UnicodeEncoding()).GetBytes(stringToEncrypt))));
        }

        internal static string PublicXmlString()
        {
            return
@"<RSAKeyValue>
	<Modulus>rsT4j45nHIPXJgGvzPoeWPEOwH/WQuqRbE66vhK/k1YTgJRcnrJuqvh1pUvNmNkOQy56h2xZ+DIo+ytCBTqCGcE3Xll6e5I9WdLSMLuolbK5NK/AyZmC9LBBH3iVkXafzHEnXh8woQqTaXCQosbh/pq+vhUKRdJQNgcnFlEysFc=</Modulus>
	<Exponent>AQAB</Exponent>
</RSAKeyValue>";
                    
        }

    }
}
