/*
 * Creates photo records on the server, uploads image bytes into them, and downloads them through a
 * process-wide cache. StartUploadPhoto first saves an empty record to get an id, then caches the
 * caller's image under that id so DownloadImage can return it at once. It then queues a background
 * JPEG upload with retries. UploadPhoto sends the file in one call and parses the returned Photo.
 * PhotoCache keeps entries in a static OrderedDictionary keyed by photo id, guarded by a lock on
 * that dictionary, and trims it toward 100 entries by evicting the oldest.
 */
using GalnoBex.Json;
using System;
using System.Collections.Generic;

using System.Threading;
using System.Linq;
using System.Drawing.Imaging;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class Photo : IdObject
    {
        /// <summary>
        /// Posts this object. On SUCCESS, only the id from the returned Photo is copied back; other
        /// fields stay as they were. The JsonResult is returned so callers can check the status.
        /// </summary>
        public JsonResult Save(SinConnection2 connection)
        {
            JsonResult jr = connection.SendPostRequest("/api/v1/photo/save", this);
            if (jr.status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                Photo photo = GalnoBex.Json.Json.ToObject<Photo>(jr.result.ToString());
                this.id = photo.id;
            }
            return jr;
        }

        /// <summary>
        /// QueueUserWorkItem passes a single state object, so this bundles the worker's arguments.
        /// img is a clone owned by the worker and disposed when it finishes.
        /// </summary>
        internal class PhotoUploadStuffer
        {
            public SinConnection2 connection;
            public string fileName;
            public System.Drawing.Image img;
            public Photo photo;
        }
        /// <summary>
        /// If Save fails, the photo is returned unsaved and nothing is cached or queued. Save must
        /// come first because the cache key and the upload path both use the id it assigns.
        /// </summary>
        public static Photo StartUploadPhoto(SinConnection2 connection, string fileName, System.Drawing.Image img)
        {
            Photo photo = new Photo();
            if (!photo.Save(connection).status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                return photo;
            }

            PhotoUploadStuffer pus = new PhotoUploadStuffer();
            pus.connection = connection;
            pus.fileName = fileName;
            // The worker gets a clone because it disposes its image when done, while the caller
            // keeps the original.
            pus.img = (System.Drawing.Image)img.Clone();

            pus.photo = photo;

            // The cache holds the caller's original image, not the clone, so that object is shared
            // with the cache.
            PhotoCache.ForceCacheItem(photo, img);
            // Returns before the upload has happened; the server copy may still be missing or fail
            // later.
            ThreadPool.QueueUserWorkItem(UploadPhotoToShell, pus);
            return photo;
        }

        public static Photo StartUploadPhoto(SinConnection2 connection, string fileName, System.Drawing.Image img, List<SimpleRef> references)
        {
            Photo photo = new Photo();
            // References are set before Save so they are sent when the record is created; the
            // caller's list is assigned, not copied.
            photo.references = references;
            if (!photo.Save(connection).status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                return photo;
            }

            PhotoUploadStuffer pus = new PhotoUploadStuffer();
            pus.connection = connection;
            pus.fileName = fileName;
            pus.img = (System.Drawing.Image)img.Clone();

            pus.photo = photo;

            PhotoCache.ForceCacheItem(photo, img);
            ThreadPool.QueueUserWorkItem(UploadPhotoToShell, pus);
            return photo;
        }


        public static Photo UploadPhoto(SinConnection2 connection, string fileName, System.IO.Stream stream)
        {
            // No address is given here, unlike the uploadToPhoto path, so no record is created
            // beforehand.
            JsonResult jr = connection.SendFileRequest(fileName, stream);
            return GalnoBex.Json.Json.ToObject<Photo>(jr.result.ToString());
        }


        /// <summary>
        /// Trace: the first failure sets tryCount to 1, and the sixth sets it to 6, which passes 5
        /// and stops. So there are at most six attempts, with no pause between them. Each attempt
        /// re-encodes the image to JPEG. An exception ends the attempts. In every case the cloned
        /// image is disposed.
        /// </summary>
        private static void UploadPhotoToShell(Object state)
        {
            PhotoUploadStuffer pus = (PhotoUploadStuffer)state;
            int tryCount = 0;
            try
            {
                while (!UploadPhotoToShell(pus.connection, pus.photo, pus.fileName, pus.img).status.Equals("SUCCESS", StringComparison.OrdinalIgnoreCase))
                {
                    tryCount++;
                    if (tryCount > 5)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                pus.img.Dispose();
            }
        }
        public static JsonResult UploadPhotoToShell(SinConnection2 connection, Photo photo, string fileName, System.IO.Stream stream)
        {
            // The photo's id is substituted into the path, so the photo must already be saved.
            string theAddress = "/api/v1/photo/uploadToPhoto/:photoId".Replace(":photoId", photo.id);
            return connection.SendFileRequest(theAddress, fileName, stream);

        }
        public static JsonResult UploadPhotoToShell(SinConnection2 connection, Photo photo, string fileName, System.Drawing.Image img)
        {
            // Encodes to JPEG in memory and rewinds to 0 so the upload reads from the start. The
            // stream is disposed once the call returns.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                img.Save(stream, ImageFormat.Jpeg);

                stream.Position = 0;
                return UploadPhotoToShell(connection, photo, fileName, stream);
            }
        }

        public static Photo UploadPhoto(SinConnection2 connection, string fileName, System.Drawing.Image img)
        {
            // Same encode-and-rewind as the shell upload, but sent through the one-step
            // UploadPhoto.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                img.Save(stream, ImageFormat.Jpeg);

                stream.Position = 0;
                return UploadPhoto(connection, fileName, stream);
            }
        }

        /// <summary>
        /// Each file is opened read-only and sent under its full path as the file name. An
        /// exception on any file ends the loop, and the photos already uploaded are not returned.
        /// </summary>
        public static List<Photo> UploadPhotos(SinConnection2 connection, List<String> fileNames)
        {
            List<Photo> rVal = new List<Photo>();
            for (int i = 0; i < fileNames.Count; i++)
            {
                string filename = fileNames[i];
                using (System.IO.FileStream stream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {

                    stream.Position = 0;
                    Photo photo = Photo.UploadPhoto(connection, filename, stream);
                    rVal.Add(photo);
                }
            }

            return rVal;
        }

        public static List<Photo> UploadPhotos(SinConnection2 connection, List<System.Drawing.Image> images)
        {
            List<Photo> rVal = new List<Photo>();
            for (int i = 0; i < images.Count; i++)
            {
                System.Drawing.Image img = images[i];
                // File names come from the list index: UploadPhoto0.jpeg, UploadPhoto1.jpeg and so
                // on.
                Photo photo = Photo.UploadPhoto(connection, "UploadPhoto" + i.ToString() + ".jpeg", img);
                rVal.Add(photo);
            }

            return rVal;
        }

        /// <summary>
        /// Each item must be a System.Drawing.Image, or the cast throws. The returned photos may
        /// still be uploading in the background.
        /// </summary>
        public static List<Photo> StartUploadPhotos(SinConnection2 connection, List<ItemSimpleRef> imagesWithReferences)
        {
            List<Photo> rVal = new List<Photo>();
            for (int i = 0; i < imagesWithReferences.Count; i++)
            {
                ItemSimpleRef isr = imagesWithReferences[i];
                System.Drawing.Image img = (System.Drawing.Image)isr.item;
                Photo photo = Photo.StartUploadPhoto(connection, "UploadPhoto" + i.ToString() + ".jpeg", img, isr.references);
                rVal.Add(photo);
            }

            return rVal;
        }

        public static System.Drawing.Image DownloadImage(SinConnection2 connection, String photoId)
        {
            // A bare Photo carrying only the id is enough, because the cache and the download path
            // use nothing else.
            Photo photo = new Photo();
            photo.id = photoId;
            return Photo.DownloadImage(connection, photo);
        }

        public static System.Drawing.Image DownloadImage(SinConnection2 connection, Photo photo)
        {
            return photo.DownloadImage(connection);
        }

        public static System.Drawing.Image DownloadImageNoCache(SinConnection2 connection, Photo photo)
        {

            return photo.DownloadImageNoCache(connection);
        }

        /// <summary>
        /// Goes through PhotoCache, so a cached or force-cached image is returned without a
        /// request.
        /// </summary>
        public System.Drawing.Image DownloadImage(SinConnection2 connection)
        {
            return this.GetImage(connection).image;
        }


        public System.Drawing.Image DownloadImageNoCache(SinConnection2 connection)
        {
            // Always requests /api/v1/photo/{id} directly and neither reads nor updates the cache.
            string theAddress = "/api/v1/photo/:id".Replace(":id", this.id);
            return connection.GetImage(theAddress);
        }

        public PhotoCache GetImage(SinConnection2 connection)
        {
            return PhotoCache.GetCacheItem(connection, this);
        }
    }


    public class PhotoCache
    {
        /// <summary>
        /// OrderedDictionary keeps insertion order and lookups do not reorder it, so RemoveAt(0)
        /// evicts the oldest inserted entry, first in first out. The dictionary is also the lock
        /// object for every cache access.
        /// </summary>
        static System.Collections.Specialized.OrderedDictionary photoCacheList = new System.Collections.Specialized.OrderedDictionary();
        public static int GetPhotoCacheCount
        {
            get
            {
                lock (photoCacheList)
                {
                    return photoCacheList.Count;
                }
            }
        }
        /// <summary>
        /// A hit is returned when its image is non-null and reports a positive Height. If reading
        /// Height throws (for example on a disposed image), the entry is logged and removed. An
        /// existing entry with a null image has its image replaced in place. The download runs
        /// while the lock is held, so other cache calls wait for it.
        /// </summary>
        internal static PhotoCache GetCacheItem(SinConnection2 connection, Photo photo)
        {
            lock (photoCacheList)
            {
                PhotoCache photoCache = null;
                if (photoCacheList.Contains(photo.id))
                {
                    photoCache = (PhotoCache)photoCacheList[photo.id];
                    if (photoCache.image != null)
                    {
                        try
                        {
                            if (photoCache.image.Height > 0)
                            {
                                return photoCache;
                            }
                            else
                            {
                                photoCache = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            GalnoBex.Logging.ApplicationLogs.AddLog("Photo.cs", "Exception loading cache: " + ex.Message + ": " + ex.StackTrace, Microsoft.Extensions.Logging.LogLevel.Debug);
                            photoCacheList.Remove(photo.id);
                            photoCache = null;
                        }
                    }
                }

                System.Drawing.Image img = photo.DownloadImageNoCache(connection);
                if (photoCache == null)
                {
                    photoCache = new PhotoCache(photo, img);
                    photoCacheList.Add(photo.id, photoCache);
                }
                else
                {
                    photoCache.image = img;
                }
                // Trace: diffMem counts removals and the loop stops after the eleventh, so one
                // call evicts at most 11 entries. With one insert per call, the count normally
                // drops from 101 back to 100 after a single removal.
                int diffMem = 0;
                while (photoCacheList.Count > 100)
                {
                    diffMem++;
                    photoCacheList.RemoveAt(0);
                    if (diffMem > 10)
                        break;
                }
                return photoCache;
            }
        }

        /// <summary>
        /// An existing entry for the id wins and the new image is ignored. Otherwise the entry is
        /// added and the oldest ones are evicted until at most 100 remain.
        /// </summary>
        internal static PhotoCache ForceCacheItem(Photo photo, System.Drawing.Image img)
        {
            lock (photoCacheList)
            {
                if (photoCacheList.Contains(photo.id))
                {
                    return (PhotoCache)photoCacheList[photo.id];
                }
                else
                {
                    PhotoCache rVal = new PhotoCache(photo, img);

                    photoCacheList.Add(photo.id, rVal);
                    while (photoCacheList.Count > 100)
                    {
                        photoCacheList.RemoveAt(0);
                    }

                    return rVal;
                }


            }
        }

        public PhotoCache(Photo photo, System.Drawing.Image image)
        {
            this.photo = photo;
            this.image = image;
            // Stamped at construction, including for force-cached images that were never
            // downloaded. It is not refreshed when GetCacheItem swaps in a new image.
            downloadDate = DateTime.Now;
        }


        public Photo photo;
        public System.Drawing.Image image;
        public DateTime downloadDate;
    }
}
