/*
 * Provides RSA encryption and password-based symmetric encryption as static methods. RSA keys
 * travel as the XML strings that GetNewKeys produces, and each RSA call rebuilds a provider from
 * such a string. The string overloads wrap the byte overloads using UTF-16 text and Base64. The
 * symmetric path derives a 256-bit key from a password and an ASCII salt with PasswordDeriveBytes,
 * and uses a constant IV in CBC mode. Encrypt and Decrypt round-trip only with the same password
 * and salt; their text overloads use UTF-8 and Base64, and their file overloads read and write
 * whole files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalnoBex.Cryptography
{
    public class EncryptHelper
    {
        /// <summary>
        /// Its ASCII bytes are the CBC IV for both Encrypt and Decrypt, so the two paths stay
        /// paired only while both read this one constant.
        /// </summary>
        private const string initVector = "@1B2c3D4e5F6g7H8"; // must be 16 bytes
        private const string hashAlgorithm = "SHA1";
        /// <summary>
        /// Shared by key derivation in Encrypt and Decrypt, so changing it derives a different key
        /// and data encrypted before the change no longer decrypts with the same password.
        /// </summary>
        private const int passwordIterations = 2; // can be any number
        /// <summary>
        /// Divided by 8 to request 32 key bytes from PasswordDeriveBytes, and Rijndael then runs
        /// with a 256-bit key.
        /// </summary>
        private const int keySize = 256; // can be 192 or 128

        private static byte[] GetBytes(string randomKeyText)
        {
            // Copies the string's UTF-16 code units as raw memory, two bytes per char, so "ab"
            // gives 4 bytes.
            byte[] bytes = new byte[randomKeyText.Length * sizeof(char)];
            System.Buffer.BlockCopy(randomKeyText.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static string GetNewKeys(bool includePrivate, bool includePublic)
        {
            // A new provider generates a fresh key pair, so each call returns a different pair.
            System.Security.Cryptography.RSACryptoServiceProvider RSA = new System.Security.Cryptography.RSACryptoServiceProvider();
            string keyString = "";

            if (includePrivate)
            {
                // The private XML also carries the public modulus and exponent, so it can encrypt
                // as well as decrypt.
                keyString += RSA.ToXmlString(true);
            }

            if (includePublic)
            {
                // Get the public key

                keyString += "\r\n\r\n" + RSA.ToXmlString(false);
            }

            // Trim drops the leading line breaks when only the public key was requested; with
            // neither flag set the result is an empty string.
            return keyString.Trim();
        }

        /// <summary>
        /// Accepts either a public-only XML key or a full private one; only the private form can
        /// decrypt.
        /// </summary>
        internal static RSACryptoServiceProvider GetRSACryptoServiceProvider(string privateOrpublicXmlString)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(privateOrpublicXmlString);
            return rsa;
        }

        public static byte[] RSAEncrypt(string publicXmlString, byte[] DataToEncrypt)
        {
            // false selects PKCS#1 v1.5 padding; RSADecrypt uses the same setting, and the two
            // must match for decryption to succeed.
            bool OAEP = false;
            try
            {
                // Create a new instance of RSACryptoServiceProvider.
                var rsaProvider = GetRSACryptoServiceProvider(publicXmlString);

                byte[] encryptedData = rsaProvider.Encrypt(DataToEncrypt, OAEP);
                return encryptedData;
            }
            catch (CryptographicException e)
            {
                // Cryptographic failures, such as input too long for the key size, are written to
                // the console and reported to the caller as null instead of being thrown.
                Console.WriteLine(e.Message);

                return null;
            }
        }

        public static string RSAEncrypt(string publicXmlString, string stringToEncrypt)
        {
            // UTF-16 bytes, matching the UnicodeEncoding decode in the string RSADecrypt overload.
            byte[] DataToEncrypt = new System.Text.UnicodeEncoding().GetBytes(stringToEncrypt);
            byte[] encrypted = RSAEncrypt(publicXmlString, DataToEncrypt);
            return Convert.ToBase64String(encrypted);
        }

        public static byte[] RSADecrypt(string privateXmlString, byte[] DataToDecrypt)
        {
            bool OAEP = false;

            try
            {
                // Create a new instance of RSACryptoServiceProvider.
                var RSA = GetRSACryptoServiceProvider(privateXmlString);

                return RSA.Decrypt(DataToDecrypt, OAEP);
            }
            catch (CryptographicException e)
            {
                Console.WriteLine(e.ToString());

                return null;
            }
        }

        public static string RSADecrypt(string privateXmlString, string base64StringToDecrypt)
        {
            // Expects the Base64 text produced by the string RSAEncrypt overload.
            byte[] encrypted = Convert.FromBase64String(base64StringToDecrypt);
            byte[] decrypted = RSADecrypt(privateXmlString, encrypted);
            return new System.Text.UnicodeEncoding().GetString(decrypted);
        }

        public static void Encrypt(string pass, string salt, string originalFileName, string newFileName)
        {
            // The whole file is held in memory, and File.WriteAllBytes overwrites any existing
            // target file.
            byte[] fileBytes = System.IO.File.ReadAllBytes(originalFileName);
            byte[] encBytes = Encrypt(pass, salt, fileBytes);
            System.IO.File.WriteAllBytes(newFileName, encBytes);
        }

        public static string Encrypt(string pass, string salt, string plainText)
        {
            // UTF-8 here pairs with the UTF-8 StreamReader in the string Decrypt overload.
            byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(Encrypt(pass, salt, plainTextBytes));
        }

        public static byte[] Encrypt(string pass, string salt,  byte[] plainTextBytes)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            // Encoding.ASCII turns non-ASCII salt characters into '?', so salts that differ only
            // in such characters derive the same key.
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(salt);

            PasswordDeriveBytes password = new PasswordDeriveBytes(pass, saltValueBytes, hashAlgorithm, passwordIterations);

            // Decrypt repeats this derivation; any difference in pass, salt, hash name or
            // iteration count yields a different key.
            byte[] keyBytes = password.GetBytes(keySize / 8);

            var rijndael = new RijndaelManaged();
            rijndael.Mode = CipherMode.CBC;

            var encryptor = rijndael.CreateEncryptor(keyBytes, initVectorBytes);

            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            // Flushing the final block appends PKCS7 padding, so the output is rounded up to whole
            // 16-byte blocks: 5 input bytes give 16, and 16 give 32.
            cryptoStream.FlushFinalBlock();

            byte[] cipherTextBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            return cipherTextBytes;
        }


        public static void Decrypt(string pass, string salt, string originalFileName, string newFileName)
        {
            // Unlike Encrypt, the data comes first here, followed by pass and salt.
            byte[] fileBytes = Decrypt
           (System.IO.File.ReadAllBytes(originalFileName), pass, salt);
            System.IO.File.WriteAllBytes(newFileName, fileBytes);
        }

        public static string Decrypt(string cipherText, string pass, string salt)
        {
            // Decodes the plaintext bytes as UTF-8, which matches the string Encrypt overload.
            using (var reader = new StreamReader
              (new MemoryStream(Decrypt
              (Convert.FromBase64String(cipherText), pass, salt)), System.Text.Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public static byte[] Decrypt(byte[] cipherTextBytes, string pass, string salt)
        {
            byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            byte[] saltValueBytes = Encoding.ASCII.GetBytes(salt);

            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;

            PasswordDeriveBytes password = new PasswordDeriveBytes(pass, saltValueBytes, hashAlgorithm, passwordIterations);

            byte[] keyBytes = password.GetBytes(keySize / 8);

            var decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

            MemoryStream memoryStream = new MemoryStream(cipherTextBytes);
            CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // Removing the padding means the plaintext is never longer than the ciphertext, so
            // this buffer holds the whole result.
            byte[] tempBytes = new byte[cipherTextBytes.Length + 10]; // 10 needed on really small streams
            int byteCount = 0;

            // Read from the decryption stream.
            while (byteCount < tempBytes.Length)
            {
                // Read can return fewer bytes than requested, so the loop continues until Read
                // returns 0 at the end of the stream.
                int tempByteCount = cryptoStream.Read(tempBytes, byteCount,
                  tempBytes.Length - byteCount);
                if (tempByteCount == 0)
                    break;
                byteCount = byteCount + tempByteCount;
            }

            // Trims the buffer to the bytes actually decrypted: 32 ciphertext bytes holding 20
            // plaintext bytes give a 20-byte result.
            byte[] decryptedText = new byte[byteCount];
            Array.Copy(tempBytes, decryptedText, decryptedText.Length);

            memoryStream.Close();
            cryptoStream.Close();
            return decryptedText;
        }

    }
}
