/*
 * Orders gallery entries by descending score, then by name, then by ascending DatabaseID, and
 * places null entries last.
 */
using System;
using System.Collections;

namespace Alravik.ProgenyFRestfull
{
	public class ProgenyFaceGalleryEntrySorter : IComparer
	{
		#region IComparer Members

        public virtual int Compare(object x, object y)
        {
            // Objects of any other type make these casts throw InvalidCastException.
            ProgenyFaceGalleryEntry xEntry = (ProgenyFaceGalleryEntry)x;
            ProgenyFaceGalleryEntry yEntry = (ProgenyFaceGalleryEntry)y;

            if (xEntry == null && yEntry != null)
                return 1;
            else if (yEntry == null && xEntry != null)
                return -1;
            else if (yEntry == null && xEntry == null)
                return 0;
			
            // A score of exactly 0 is treated as unscored and replaced by float.MinValue, so it
            // sorts after every real score, including a negative one: an entry scoring -5 comes
            // before one scoring 0.
            float xScore = System.Single.MinValue;
            float yScore = System.Single.MinValue;

			if (xEntry.Score != 0)
            {
                xScore = xEntry.Score;
            }

			if (yEntry.Score != 0)
            {
                yScore = yEntry.Score;
            }

			int val = 0; 

            if (xScore > yScore)
                return -1;
            else if (yScore > xScore)
                return 1;
            else
            {
                // Equal scores fall back to the culture-sensitive String.Compare on names, then to
                // DatabaseID. Example: IDs 3 and 7 give -4, so entry 3 sorts first.
                val = String.Compare(xEntry.Name, yEntry.Name);

                if (val == 0)
                {
                    val = xEntry.DatabaseID - yEntry.DatabaseID;
                }

                return val;
            }
        }
		#endregion

	}
}
