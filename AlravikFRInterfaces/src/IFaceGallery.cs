using System.Drawing;

namespace Alravik.FRInterfaces
{
    /// <summary>
    /// A collection of IFaceGalleryEntries.
    /// Implemented by the underlying face recognition API.
    /// </summary>
    public interface IFaceGallery
    {
        // Detect all faces within an image
        // Defaults to a 0-length array if none are found
        IFaceData[] ExtractFaceData(Image image);

        // Detect the first face within an image
        // Use the following code by default:
        //  IFaceData[] faceData = ExtractFaceData(image);
        //  return faceData.Length == 0 ? null : faceData[0];
        IFaceData ExtractFirstFaceData(Image image);

        // Create an empty entry which can be added to the gallery
        //  faceData associates the entry to the provided collection.
        IFaceGalleryEntry CreateEntry(IFaceData[] faceDataList);
        // Add the entry to the gallery
        //  This should create a copy of the entry to avoid 
        //  saving references to the user's unsafe memory
        void Add(IFaceGalleryEntry entry);

        // Total number of entries within the gallery
        int EntryCount { get; }

        // Remove an entry from the gallery
        void RemoveAt(int index);
        // Retrieve a previously added entry.
        IFaceGalleryEntry this[int index] { get; }

        // Find a match(es) for the specified face information
        IFaceGalleryMatchList Find(IFaceData faceData);
    }
}
