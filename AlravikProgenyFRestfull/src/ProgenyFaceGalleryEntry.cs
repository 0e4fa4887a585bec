/*
 * Holds a named gallery entry with its IDs, a match score and an ordered list of face data. It is
 * a plain container, and its byte serialization methods throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using Alravik.FRInterfaces;

namespace Alravik.ProgenyFRestfull
{
    public class ProgenyFaceGalleryEntry : IFaceGalleryEntry
    {
        public int EntryID
        {
            set;
            get;
        }

        public int DatabaseID
        {
            set;
            get;
        }

        public ulong TransactionID
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Used by ProgenyFaceGalleryEntrySorter, which treats a score of exactly 0 as unscored.
        /// </summary>
        public float Score
        {
            get;
            set;
        }

		#region IFaceGalleryEntry Members

		public byte[] SerializeOut()
		{
			throw new NotSupportedException();
		}

		public void SerializeIn(byte[] data)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Null face data is accepted here. The loader skips nulls when writing XML but still
		/// counts their positions in the image file names.
		/// </summary>
		public void Add(IFaceData faceData)
		{
			faceDataList.Add(faceData);
		}

        public int FaceDataCount
        {
            get
            {
                return faceDataList.Count;
            }
        }

        public void RemoveAt(int index)
        {
            faceDataList.RemoveAt(index);
        }

		public IFaceData this[int index]
		{
			get 
			{
				return faceDataList[index];
			}
		}

		#endregion

		/// <summary>
		/// Order matters, because the loader names stored images by their position in this list.
		/// </summary>
		List<IFaceData> faceDataList = new List<IFaceData>();
    }
}
