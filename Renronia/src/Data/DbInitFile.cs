using System;
using System.Collections.Generic;
using System.IO;
using Renronia.Cryptography;

namespace Renronia.Data
{
    /// <summary>
    /// Connection settings kept in a ".dbinit" text file of Name=Value lines (Server, Database,
    /// Username, Password); the password is stored encrypted with Crypt.EncryptString.
    /// </summary>
    public class DbInitFile
    {
        public string Server { get; set; }
        public string Database { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public static DbInitFile Load(string fileName, string encryptionKey)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(fileName))
            {
                int equals = line.IndexOf('=');
                if (equals > 0)
                    values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return new DbInitFile
            {
                Server = values["Server"],
                Database = values["Database"],
                Username = values["Username"],
                Password = Crypt.DecryptString(values["Password"], encryptionKey)
            };
        }

        /// <summary>
        /// The .dbinit files of an application, in CommonApplicationData\Alravik\appName.
        /// </summary>
        public static IEnumerable<string> FindDbInitFiles(string appName)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alravik", appName);
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.dbinit") : new string[0];
        }
    }
}
