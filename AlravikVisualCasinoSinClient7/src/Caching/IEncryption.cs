/*
 * Contract for turning plain strings into encrypted strings and back.
 */
namespace Caching
{
    public interface IEncryption
    {
        public string EncryptString(string plainText);
        public string DecryptString(string encryptedText);
    }
} 
