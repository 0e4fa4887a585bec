/*
 * Implements face detection, enrolment and search by delegating to a single ProgenyWrapper. Images
 * given in memory are first written to a temporary JPEG, so detection always receives a file name
 * plus an in-memory copy. Entries are enrolled and removed by index in the wrapper, and searches
 * pass face crops taken from face data. The public constructor creates the wrapper. The protected
 * constructor lets a subclass create it later by calling InitWrapper, which must happen before any
 * other member is used.
 */
using Alravik.FRInterfaces;
using GalnoBex.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Alravik.ProgenyFRestfull
{
    public class ProgenyFaceGallery : IFaceGallery, IFaceGalleryFromFile, IFaceGalleryMultiFind, IDisposable
    {
		ProgenyWrapper progenyWrapper;

		public ProgenyFaceGallery()
		{
			InitWrapper();
		}

		/// <summary>
		/// Passing false leaves progenyWrapper null. ProgenyFaceGalleryLoader uses this to create
		/// its folders before the wrapper exists.
		/// </summary>
		protected ProgenyFaceGallery(bool initWrapper)
		{
			if (initWrapper)
			{
				InitWrapper();
			}
		}

		protected void InitWrapper()
		{
			progenyWrapper = new ProgenyWrapper();
		}

        #region IFaceGallery Members
		public IFaceData[] ExtractFaceData(Image image)
		{
            string tempFile = GalnoBex.IO.PathHelper.GetTempFileName("ProgenyFaceGallery", "jpg", true);

            // The temporary file is deleted in the finally block even when detection throws.
            image.Save(tempFile, ImageFormat.Jpeg);

            try
            {
                return ExtractFaceData(tempFile);
            }
            finally
            {
                File.Delete(tempFile);
            }
		}

		public IFaceData[] ExtractFaceData(string imageFileName)
		{
            Image img = null;

            // Copies the file-backed bitmap and disposes it at once, so the detector gets an
            // in-memory image while the file itself is passed by name.
            using (var original = new Bitmap(imageFileName))
            {
                img = new Bitmap(original);
            }

            try
            {
                return progenyWrapper.DetectFaces(imageFileName, img);
            }
            finally
            {
                img.Dispose();
            }
		}

        /// <summary>
        /// Returns the first face found, or null when none is detected; any further faces are
        /// discarded.
        /// </summary>
        public IFaceData ExtractFirstFaceData(Image image)
        {
			IFaceData[] faceDataArray = ExtractFaceData(image);
			if (faceDataArray.Length >= 1)
			{
				return faceDataArray[0];
			}
			return null;
        }

        /// <summary>
        /// Groups face data into a single entry that is not yet enrolled; nothing reaches the
        /// wrapper until Add is called.
        /// </summary>
        public IFaceGalleryEntry CreateEntry(IFaceData[] faceDataList)
        {
			ProgenyFaceGalleryEntry galleryEntry = new ProgenyFaceGalleryEntry();

			foreach (IFaceData faceData in faceDataList)
			{
				galleryEntry.Add(faceData);
			}

			return galleryEntry;
        }


        /// <summary>
        /// ProgenyFaceGalleryLoader overrides this method and RemoveAt to keep its XML entries in
        /// the same index order as the wrapper's subjects.
        /// </summary>
        public virtual void Add(IFaceGalleryEntry entry)
        {
            progenyWrapper.Enroll(entry);
        }

        public virtual int EntryCount
        {
            get
            {
                return progenyWrapper.GalleryCount();
            }
        }

        public virtual void RemoveAt(int index)
        {
            progenyWrapper.RemoveSubject(index);
        }

		/// <summary>
		/// Entries cannot be read back here. ProgenyFaceGalleryLoader overrides this indexer to
		/// rebuild entries from its XML file.
		/// </summary>
		public virtual IFaceGalleryEntry this[int index]
		{
			get 
			{
				throw new NotSupportedException();
			}
		}

        public IFaceGalleryMatchList Find(IFaceData faceData)
        {
            // GetFaceImage produces a disposable image, which is released once the comparison
            // returns.
            using (var img = faceData.GetFaceImage())
            {
                IFaceGalleryMatchList result = null;

                result = progenyWrapper.CompareImage(img);

                return result;
            }
        }
		#endregion 

        #region Disposing
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// No resources are held here; subclasses can override this method.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}

		#endregion

		/// <summary>
		/// Compares all usable face images in one call. Null face data and data that yields no
		/// image are skipped, and every collected image is disposed in finally whether or not the
		/// comparison succeeds.
		/// </summary>
		public IFaceGalleryMatchList Find(IFaceData[] faceDataList)
		{
			List<Image> images = new List<Image>();

            try
            {
                foreach (var faceData in faceDataList)
                {
                    if (faceData == null)
                    {
                        continue;
                    }

                    Image img = faceData.GetFaceImage();

                    if (img != null)
                    {
                        images.Add(img);
                    }
                }

                return progenyWrapper.CompareImages(images.ToArray());
            }
            catch (Exception e)
            {
                // Rethrown as a plain Exception that carries only the message text.
                throw new Exception(e.Message);
            }
            finally
            {
                for (int i=0; i<images.Count; i++)
                {
                    images[i].Dispose();
                }
            }
		}
    }
}
