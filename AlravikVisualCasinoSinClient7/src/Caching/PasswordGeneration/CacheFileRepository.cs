/*
 * Persists cache entries as one file each in a shared folder under the common application data
 * directory. The file name encodes the key, and the content is JSON, encrypted when an IEncryption
 * was supplied. Saving encodes the key, serializes, makes sure the folder exists, encrypts, writes
 * and widens the file's access rights. Loading reverses these steps for every file and returns
 * each item with its file creation time, which Cache uses to compute the remaining lifetime.
 * Errors on single files are logged and skipped.
 */
using AclHelpers;
using Caching;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Alravik.VisualCasino.SinClient7.Caching.PasswordGeneration
{
    public class CacheFileRepository
    {
        public static readonly string CacheFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Alravik\\VisualCasino8\\Cache";

        private readonly IEncryption _encryption;
        public CacheFileRepository(IEncryption encription) 
        {
            _encryption = encription;
        }
        /// <summary>
        /// Leaves _encryption null, so files are written and read as plain JSON.
        /// </summary>
        public CacheFileRepository() { }
        /// <summary>
        /// Underscores are escaped first so the '/'-to-'_' step stays reversible: 'a_b/c' becomes
        /// 'a%5Fb_c', and GetKeyFromFromFileName turns that back into 'a_b/c'.
        /// </summary>
        public string GetFileNameFromKey(string key)
        {
            key = key.Replace("_", "%5F");
            while(key.Contains(@"/", StringComparison.CurrentCulture))
            {
                key = key.Replace('/', '_');
            }
            return key;
        }
        public string GetKeyFromFromFileName(string key)
        {
            while (key.Contains(@"_", StringComparison.CurrentCulture))
            {
                key = key.Replace('_', '/');
            }
            return key.Replace("%5F", "_");
        }
        public void SaveCacheItemToFile<T>(string key, T item)
        {
            try
            {
                var keyPath = GetFileNameFromKey(key);
                var textItem = JsonConvert.SerializeObject(item);
                CreateDirectoryIfNotExist();
                var finalContent = _encryption != null ? _encryption.EncryptString(textItem) : textItem;
                _ = _encryption?.DecryptString(finalContent);
                File.WriteAllText(CacheFilesFolder + '\\' + keyPath, finalContent);
                AclHelpers.AclHelpers.GrantReadWriteToEveryone(CacheFilesFolder + '\\' + keyPath, false);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("Cache save error", ex.Message + ":" + ex.StackTrace, LogLevel.Debug);
            }
        }
        public void CreateDirectoryIfNotExist()
        {
            if (!Directory.Exists(CacheFilesFolder))
            {
                Directory.CreateDirectory(CacheFilesFolder);
                try
                {
                    AclHelpers.AclHelpers.GrantReadWriteToEveryone(CacheFilesFolder, true);
                }
                catch (Exception aclerr)
                {
                    ApplicationLogs.AddLog("Cache directory ACL error", aclerr.Message + ": Can't grant access to everyone because current user is not an admin" , LogLevel.Debug);
                }
            }
            if(Directory.Exists(CacheFilesFolder))
            {
                // This grant runs even when the folder already existed and is not inside a try, so
                // its failure reaches the caller.
                AclHelpers.AclHelpers.GrantReadWriteToEveryone(CacheFilesFolder, true);
            }
        }

        public (string key, (T item, DateTime creationDate))[] GetCacheItemsFromFiles<T>()
        {
            var itemsArray = new List<(string key, (T item, DateTime creationDate))>();

            // Directory.GetFiles throws if the folder is missing, so Cache creates the folder
            // before loading. A failing ReadAllText is outside the try and ends the whole load.
            foreach (var file in Directory.GetFiles(CacheFilesFolder))
            {
                var encryptedContent = File.ReadAllText(file);
                try
                {
                    var item = JsonConvert.DeserializeObject<T>(_encryption != null ? _encryption.DecryptString(encryptedContent) : encryptedContent);
                    var fileName = Path.GetFileName(file);
                    // Local time, matching the DateTime.Now that Cache subtracts it from.
                    var creationDate = File.GetCreationTime(file);
                    itemsArray.Add((GetKeyFromFromFileName(fileName), (item, creationDate)));
                }
                catch (Exception ex)
                {
                    ApplicationLogs.AddLog("Cache item loading exception", ex.Message, LogLevel.Debug) ;
                }
            }
            return itemsArray.ToArray();
        }
        /// <summary>
        /// Deletes the files but keeps the folder, leaves the memory cache untouched and silently
        /// ignores any error.
        /// </summary>
        public static void ClearCacheFiles()
        {
            try
            {
                if (Directory.Exists(CacheFilesFolder))
                {
                    var directory = new DirectoryInfo(CacheFilesFolder);
                    foreach (FileInfo fi in directory.GetFiles())
                    {
                        fi.Delete();
                    }
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
