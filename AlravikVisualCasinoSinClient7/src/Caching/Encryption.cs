/*
 * Encrypts and decrypts strings with Rijndael using 128-bit blocks, CBC mode and PKCS7 padding,
 * keyed by a password held as a SecureString. EncryptString draws a fresh 16-byte IV, AesEncrypt
 * writes that IV ahead of the ciphertext, and the whole buffer is hex-encoded. DecryptString
 * hex-decodes, and AesDecrypt reads the IV back off the front before decrypting the rest. The
 * password comes either from a fixed value or from a delegate, and is turned into key bytes afresh
 * on each call.
 */
using GalnoBex.Logging;
using Caching;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Alravik.VisualCasino.SinClient7.Caching
{
    public class Encryption : IEncryption
    {
        /// <summary>
        /// One shared generator supplies the random IVs for every instance.
        /// </summary>
        private static readonly RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();

        private readonly SecureString _password;
        private readonly Func<SecureString> _getPassword;
        public Encryption(SecureString password)
        {
            _password = password;
        }
        public Encryption(Func<SecureString> getPassword)
        {
            _getPassword = getPassword;
        }
        /// <summary>
        /// Prefers the fixed password; when none was given, the delegate is asked on each read, so
        /// a changed delegate result takes effect on the next call.
        /// </summary>
        protected SecureString Password
        {
            get
            {
                return _password switch
                {
                    null => _getPassword.Invoke(),
                    _ => _password,
                };
            }
        }
        #region public mehods ========================================
        public string EncryptString(string plainText)
        {
            // The password's UTF-8 bytes are used directly as the key, so they must come to a
            // length Rijndael accepts, such as 16 bytes for a 16-character ASCII password.
            var key = Encoding.UTF8.GetBytes(SecureStringToString(Password));
            // A new random IV per call means the same text encrypts to a different result each
            // time.
            var iv = new byte[16];
            rng.GetBytes(iv);
            // Output is hex of IV plus ciphertext: "abc" pads to one 16-byte block, so 16 + 16 =
            // 32 bytes, giving 64 hex characters.
            return ByteArrayToHexString(AesEncrypt(plainText, key, iv));
        }
        public string DecryptString(string encryptedText)
        {
            var key = Encoding.UTF8.GetBytes(SecureStringToString(Password));
            return AesDecrypt(StringToByteArray(encryptedText), key);
        }
        #endregion public mehods ========================================
        #region aes mehods ========================================
        /// <summary>
        /// Expects the layout AesEncrypt produces: the first 16 bytes are the IV and the remainder
        /// is the ciphertext.
        /// </summary>
        public string AesDecrypt(byte[] inputBytes, byte[] keyBytes)
        {
            var encryptedBytes = inputBytes;
            var ivFromEncryptedBytes = new byte[16];
            var outputText = string.Empty;
            using (var memoryStream = new MemoryStream(encryptedBytes))
            {
                // Reading the IV advances the stream, so the CryptoStream wrapped around it sees
                // only ciphertext.
                memoryStream.Read(ivFromEncryptedBytes, 0, ivFromEncryptedBytes.Length);
                using (var cryptoStream = new CryptoStream(memoryStream, GetCryptoAlgorithm().CreateDecryptor(keyBytes, ivFromEncryptedBytes), CryptoStreamMode.Read))
                {
                    using (var srDecrypt = new StreamReader(cryptoStream))
                    {
                        // StreamReader defaults to UTF-8, matching the encoding AesEncrypt applies
                        // to the plain text.
                        outputText = srDecrypt.ReadToEnd();
                    }
                }
            }
            return outputText;
        }

        public byte[] AesEncrypt(string inputText, byte[] keyBytes, byte[] IvBytes)
        {
            var plainTexBytes = Encoding.UTF8.GetBytes(inputText);
            byte[] fullCipher = null;
            using (var memoryStream = new MemoryStream())
            {
                // The IV is written first so AesDecrypt can recover it without separate storage.
                memoryStream.Write(IvBytes, 0, IvBytes.Length);
                using (var cryptoStream = new CryptoStream(memoryStream, GetCryptoAlgorithm().CreateEncryptor(keyBytes, IvBytes), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTexBytes, 0, plainTexBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    // The buffer is taken after FlushFinalBlock so the padded last block is
                    // included.
                    fullCipher = memoryStream.ToArray();
                }
            }
            return fullCipher;
        }

        #endregion aes mehods ========================================
        #region helpers ----------------------------------------------------------
        public static string ByteArrayToHexString(byte[] ba)
        {
            // BitConverter yields text like "0A-FF"; removing the dashes leaves uppercase hex
            // "0AFF".
            return BitConverter.ToString(ba).Replace("-", "");
        }

        public static byte[] StringToByteArray(string hex)
        {
            // Parses two characters at each even index: "0AFF" gives 0x0A and 0xFF; an odd length
            // makes the last Substring run past the end and throw.
            return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
        }
        public static SecureString StringToSecureString(string text)
        {
            var secureString = new SecureString();
            text.ToCharArray().ToList().ForEach(secureString.AppendChar);
            return secureString;
        }
        protected string SecureStringToString(SecureString? value)
        {
            var valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                // Runs even when conversion throws, zeroing and freeing the unmanaged copy of the
                // password.
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }
        private RijndaelManaged GetCryptoAlgorithm()
        {
            //these cryptography settings need to match those used when the data was encrypted
            var managed = new RijndaelManaged();
            managed.Padding = PaddingMode.PKCS7;
            managed.Mode = CipherMode.CBC;
            managed.KeySize = 128;
            managed.BlockSize = 128;
            return managed;
        }
        #endregion ----------------------------------------------------------
    }
}
