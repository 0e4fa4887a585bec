namespace Alravik.FRInterfaces
{
    /// <summary>
    /// A matched IFaceGalleryEntry from a matching request.
    /// Implemented by the underlying face recognition API.
    /// </summary>
    public interface IFaceGalleryMatch
    {
        /// <summary>
        /// Unique identifier specific to the class's instance.
        /// Automatically set at creation, commonly used for matching comparison testing.
        /// </summary>
        int EntryID { get; set; }

        // Database identifier
        //  Commonly associated to a secondary database
        //    which stores tabular data associated to face image
        int DatabaseID { get; set; }
        // Identifier of the transaction
        ulong TransactionID { get; set; }

        // Match score
        float MatchScore { get; }
    }
}
