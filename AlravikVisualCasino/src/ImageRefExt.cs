namespace Alravik.VisualCasino
{
    /// <summary>
    /// Provides extra functions not included in ImageRef released in the Renronia Code Library
    /// </summary>
    public static class ImageRefExt
    {
        /// <summary>
        /// One lock shared by all ImageRef instances, so SetImage calls from different threads run
        /// one at a time.
        /// </summary>
        private static object ImageRefLock = new object();
        public static void SetImageExt(this Renronia.ImageRef imageRef, System.Drawing.Image image)
        {
            lock (ImageRefLock)
            {
                imageRef.SetImage(image);
            }
        }
    }
}
