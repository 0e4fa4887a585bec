using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Renronia.Cryptography
{
    /// <summary>
    /// CAST-128 (CAST5) in ECB mode. The key is the text's bytes, at most 16 of them; the data is
    /// padded with zero bytes to whole 8-byte blocks, and trailing zero bytes are dropped again on
    /// decryption.
    /// </summary>
    public static class Cast128
    {
        public static byte[] Encrypt(byte[] data, string key)
        {
            byte[] padded = new byte[(data.Length + 7) / 8 * 8];
            Array.Copy(data, padded, data.Length);
            return Process(true, padded, key);
        }

        public static byte[] Decrypt(byte[] data, string key)
        {
            byte[] plain = Process(false, data, key);
            int length = plain.Length;
            while (length > 0 && plain[length - 1] == 0)
                length--;
            return plain.Take(length).ToArray();
        }

        private static byte[] Process(bool encrypt, byte[] data, string key)
        {
            Cast5Engine engine = new Cast5Engine();
            engine.Init(encrypt, new KeyParameter(Encoding.Default.GetBytes(key).Take(16).ToArray()));
            byte[] result = new byte[data.Length];
            for (int offset = 0; offset + 8 <= data.Length; offset += 8)
                engine.ProcessBlock(data, offset, result, offset);
            return result;
        }
    }

    /// <summary>
    /// Text hashes (base64 of SHA-1 or SHA-256 over the UTF-8 bytes) and text encryption (base64
    /// of Cast128 over the UTF-8 bytes).
    /// </summary>
    public static class Crypt
    {
        public static string HashStr(string text)
        {
            using (SHA1 sha = SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        public static string HashStr256(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        public static string EncryptString(string text, string key)
        {
            return Convert.ToBase64String(Cast128.Encrypt(Encoding.UTF8.GetBytes(text), key));
        }

        public static string DecryptString(string text, string key)
        {
            return Encoding.UTF8.GetString(Cast128.Decrypt(Convert.FromBase64String(text), key));
        }
    }
}
