using System.Drawing;

namespace Alravik.FRInterfaces
{
    /// <summary>
    /// The result of facial extraction performed by IFaceGallery.
    /// Implemented by the underlying face recognition API.
    /// </summary>
    public interface IFaceData
    {
        // Extraction quality score (usually a float), return null if none is available
        //  This value usually has the same range as IFaceGalleryResult.MatchScore.
        // If possible, set this to a non-null value to indicate the quality of the detection
        object Quality { get; set; }
        // Return a string breakdown of the quality, if Quality is null
        //  or if additional detail is available, return it here
        string QualityDetails { get; }

        // Serialize the data into a byte[], used for writing to a database
        byte[] SerializeOut();
        // Serialize previously serialized creature data into the property (created by an SerializeOut call).
        //  Data MUST have been created by the SAME class.
        void SerializeIn(byte[] data);

        // Binary data of the extracted face image
        // Recommend cropping the source image to reject background noise
        //   prior to serialization
        byte[] FaceImage { get; set; }
        // Rectangle which outlines the face
        Rectangle FaceRect { get; }

        // Location of the face's left eye
        Point LeftEye { get; }
        // Location of the face's right eye
        Point RightEye { get; }
        // Location of the face's mouth
        Point Mouth { get; }

        // Additional landmarks included with the recognition API
        // Note: The left/right eye and mouth landmarks listed above
        //  should also be included here
        // Defaults to a 0-length array if not supported
        IFaceLandmark[] Landmarks { get; }
    }
}
