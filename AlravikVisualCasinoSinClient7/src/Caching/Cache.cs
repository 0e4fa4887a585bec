/*
 * Keeps one process-wide in-memory cache of JsonResult values and can mirror it to files on disk
 * through CacheFileRepository. Instance creates the shared object lazily. InitCache(IEncryption)
 * then attaches the file repository and reloads saved entries, giving each only the part of its
 * absolute lifetime left since its file was created. Set writes to memory with an absolute expiry
 * and, once a repository exists, to a file as well. When such an entry leaves memory, the eviction
 * callback raises OnChacheItemEdpired and deletes its file unless the entry was replaced.
 */
using Alravik.VisualCasino.SinClient7;
using Alravik.VisualCasino.SinClient7.Caching.PasswordGeneration;
using GalnoBex.Logging;
using Caching;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Alravik.VisualCasino.SinClient7.Caching
{
    public class Cache
    {
        ///<summary> The following Cache implimentation is a Singleton utilizing delegates so that the specific cache implimentation and settings can be varied by the consumer </summary>
        #region Members ------------------------------
        private static Cache? instance = null; // the Cache, although not enforced in code , needs to be readonly
        /// <summary>
        /// Static and shared by every caller; it stays null until InitCache(IEncryption) runs, and
        /// while it is null Set and eviction touch memory only.
        /// </summary>
        private static CacheFileRepository? fileRepository = null;
        private readonly MemoryCache cache = null;
        public delegate void OnCacheItemExpired(object key, object value, EvictionReason reason);
        public event OnCacheItemExpired OnChacheItemEdpired;
        private static readonly object syncObject = new object();
        /// <summary>
        /// Lifetime given to each new entry by Set, and used at load time to work out what remains;
        /// changing it through InitCache(TimeSpan) affects only entries added afterwards.
        /// </summary>
        private TimeSpan absoluteExpirationTimeSpan = TimeSpan.FromDays(90);
        #endregion Members ------------------------------
        #region Contructors ------------------------------
        private Cache(MemoryCacheOptions MemoryCacheOptions)
        {
            cache = new MemoryCache(MemoryCacheOptions);
        }
        /// <summary>
        /// Método que retorna sempre a mesma instância do cache
        /// </summary>
        public static Cache Instance
        {
            get
            {
                // Double-checked lock: the outer test skips locking once the instance exists, and
                // the inner one stops two threads that both saw null from each creating a cache.
                if (instance == null)
                    lock (syncObject)
                    {
                        if (instance == null)
                            instance = new Cache(new MemoryCacheOptions());
                    }
                return instance;
            }
        }
        public void InitCache(TimeSpan absoluteExpirationTimeSpan)
        {
            this.absoluteExpirationTimeSpan = absoluteExpirationTimeSpan;
        }
        public void InitCache(IEncryption encryption)
        {
            lock (syncObject)
            {
                fileRepository = new CacheFileRepository(encryption);
                if (instance == null)
                {
                    instance = this; // in the close case only
                }
                // Runs inside the lock so a second InitCache call cannot replace the repository
                // while files are being read.
                LoadCacheItemsFromRepository();
            }
        }
        private static void LoadCacheItemsFromRepository()
        {
            fileRepository.CreateDirectoryIfNotExist();
            var items = fileRepository.GetCacheItemsFromFiles<JsonResult>();
            instance.Add(items);
        }
        private void Add((string key, (JsonResult item, DateTime creationDate))[] items)
        {
            foreach (var item in items)
            {
                try
                {
                    // Remaining lifetime is the configured lifetime minus the file's age. With 90
                    // days and a file created 30 days ago, the entry gets 60 days; a file 100 days
                    // old gives -10 days, so the entry is kept for only 10 seconds.
                    var slidding = absoluteExpirationTimeSpan - (DateTime.Now - item.Item2.creationDate);
                    // Entries loaded here register no eviction callback, so their expiry raises no
                    // event and leaves their file in place.
                    instance.cache.Set(item.key, item.Item2.item, new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = slidding > TimeSpan.Zero ? slidding : TimeSpan.FromSeconds(10) });
                }
                catch (Exception ex)
                {
                    // A failing entry is logged and skipped so the rest still load.
                    ApplicationLogs.AddLog("Cache item adding error", ex.Message, LogLevel.Information);
                }
            }
        }
        public void Set(string key, JsonResult cacheItem)
        {
            var memoryCacheEntryOptions = new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = absoluteExpirationTimeSpan };
            memoryCacheEntryOptions.RegisterPostEvictionCallback(EvictionCallbackAsync);
            instance.cache.Set(key, cacheItem, memoryCacheEntryOptions);
            if (fileRepository != null)
            {
                fileRepository.SaveCacheItemToFile(key, cacheItem);
            }
        }

        private void EvictionCallbackAsync(object key, object value, EvictionReason reason, object state)
        {
            if (OnChacheItemEdpired != null)
            {
                OnChacheItemEdpired.Invoke(key, value, reason);
            }
            // Setting an existing key evicts the old entry with Replaced after the new value's
            // file has already been written, so deleting here would remove that new file.
            if (fileRepository != null && reason != EvictionReason.Replaced)
            {
                DeleteExpiredCacheItemFile(key);
            }
        }
        private void DeleteExpiredCacheItemFile(object key)
        {
            if (key == null)
                return;
            var keyPath = fileRepository.GetFileNameFromKey(key.ToString());
            try
            {
                // Builds the same path SaveCacheItemToFile wrote to, using the encoded key as the
                // file name.
                File.Delete(CacheFileRepository.CacheFilesFolder + '\\' + keyPath);
            }
            catch (Exception direx)
            {
                ApplicationLogs.AddLog("Cache File Repository", direx.Message + ":" + direx.StackTrace, LogLevel.Debug);
            }
        }
        public object Get(string key)
        {
            return Cache.Instance.cache.Get(key);
        }
        public T? Get<T>(string key)
        {
            var op = new MemoryCacheEntryOptions();
            op.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(10);
            // A missing or expired key yields null; a stored value of another type makes the cast
            // throw.
            return (T?)Cache.Instance.cache.Get(key);
        }

        /// <summary>
        /// Método que gera um hash para uma cache key específico.
        /// Alghoritmo com algumas conssessões a velocidade do mesmo
        /// </summary>
        public string GetHash(string key)
        {
            // Hashes the key's UTF-16 bytes with SHA-256 and returns 44 Base64 characters, which
            // may include '/'.
            return Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.Unicode.GetBytes(key)));
        }

        /// <summary>
        /// Método que limpa o cache
        /// </summary>
        public void Clear()
        {
            Cache.Instance.cache.Clear();
        }
        #endregion Contructors ------------------------------
    }
}
