using System.Drawing;

namespace Alravik.FRInterfaces
{
    /// <summary>
    /// A discrete landmark within the face detected during recognition
    /// Implemented by the underlying face recognition API.
    /// </summary>
    public interface IFaceLandmark
    {
        // Textual description of the detail (maybe null)
        string Description { get; set; }
        // Point within the original image that the landmark is present
        Point Point { get; set; }
    }
}
