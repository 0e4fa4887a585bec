namespace Alravik.FRInterfaces
{
    /// <summary>
    /// An entry within a IFaceGallery.
    /// Implemented by the underlying face recognition API.
    /// </summary>
    public interface IFaceGalleryEntry
    {
        #region Database
        // These values should be defined at creation
        //  and never change.

        // Unique identifier specific to the class's instance.
        //  Automatically set at creation, commonly used for matching comparison testing.
        int EntryID { get; set; }
        // Database identifier
        //  Commonly associated to a secondary database
        //    which stores tabular data associated to face image
        //  This value might not be unique as multiple faces
        //    could be stored within the entry
        int DatabaseID { get; set; }
        // Identifier of the transaction
        ulong TransactionID { get; set; }

        // Name of the entry
        string Name { get; set; }
        #endregion

        #region Serialization
        // Serialize the data into a byte[]
        byte[] SerializeOut();
        // Serialize previously serialized creature data into the property (created by an SerializeOut call).
        //  Data MUST have been created by the SAME class.
        void SerializeIn(byte[] data);
        #endregion

        #region FaceData
        // Add a face to the entry
        void Add(IFaceData faceData);

        // Total number of faces within the gallery
        int FaceDataCount { get; }

        // Remove an faceData from the entry
        void RemoveAt(int index);
        // Retrieve a previously added faceData.
        IFaceData this[int index] { get; }
        #endregion
    }
}
