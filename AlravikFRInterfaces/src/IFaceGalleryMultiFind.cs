namespace Alravik.FRInterfaces
{
    /// <summary>
    /// An optional interface for IFaceGallery to allow
    /// finding matches using multiple faces
    /// </summary>
    public interface IFaceGalleryMultiFind : IFaceGallery
    {
        // Find a match(es) for the specified face information
        IFaceGalleryMatchList Find(IFaceData[] faceData);
    }
}
