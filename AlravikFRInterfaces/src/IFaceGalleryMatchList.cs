namespace Alravik.FRInterfaces
{
    /// <summary>
    /// A list of IFaceGalleryMatch objects from a matching request
    /// Implemented by the underlying face recognition API.
    /// </summary>
    public interface IFaceGalleryMatchList
    {
        // Total number of results
        int ResultCount { get; }

        // Retrieve a previously added result.
        IFaceGalleryMatch this[int index] { get; }
    }
}
