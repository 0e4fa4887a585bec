using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using static Alravik.VisualCasino.SourceFoundationSDK8_4.FbsCommonManaged;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
    /// <summary>
    /// Static wrappers for engine image handles. Every handle the CreateImage overloads return
    /// belongs to the caller and must be released with DestroyImage.
    /// </summary>
    public class FbsImageManaged
    {
        /// <summary>
        /// Create new empty image in memory storage and return unique handle
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateImage")]
        public static extern IntPtr CreateImage();

        /// <summary>
        /// Destroy image in memory storage specified by unique handle
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyImage")]
        public static extern bool DestroyImage(ref IntPtr imageHandle);

        /// <summary>
        /// The array is marshaled as a bare pointer, so blobSizeA is the only length the native
        /// side sees and must not exceed the array length. The caller below passes a checksum of 0.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsImageReadMem")]
        public static extern bool ImageReadMem(
            IntPtr FbsImageHandle,
            byte[] blobPtr,
            int blobSizeA,
            ulong checksum);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsImageGetBitCount")]
        public static extern bool ImageGetBitCount(IntPtr FbsImageHandle, out int bitCount);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsImageWriteBlob")]
        public static extern bool ImageWriteBlob(
            IntPtr FbsImageHandle,
            FBSImageFormat formatA,
            IntPtr FbsWriteImageDescriptorHandle,
            ref IntPtr FbsBlobHandle);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsImageReadBlob")]
        public static extern bool ImageReadBlob(
            IntPtr fbsImageHandle,
            IntPtr fbsBlobHandle,
            ulong checksum);

        /// <summary>
        /// Loads the file into a temporary blob, then decodes that blob into a new image. The file
        /// is read before the image handle exists, so when CheckErrors throws on a missing or
        /// unreadable file, no image is created. The blob is destroyed on every path, whether the
        /// try succeeds or throws.
        /// </summary>
        public static IntPtr CreateImage(string fileName)
        {
            IntPtr imageHandle;
            // Created outside the try so the finally block always has an assigned handle to
            // destroy.
            IntPtr imageBlob = CreateBlob();
            try
            {
                if (!BlobLoadFromFile(imageBlob, fileName))
                {
                    FbsException.CheckErrors(imageBlob, true);
                }

                imageHandle = CreateImage();
                if (!ImageReadBlob(imageHandle, imageBlob, 0))
                {
                    FbsException.CheckErrors(imageHandle, true);
                }
            }
            finally
            {
                // The SDK wants us to destroy the blob but in this particular case the 
                // Destroy blob fails if there is no image. Go figure. So, we need to 
                // use our own try..catch..finally inside this one for Exception handling.
                // NARGH..

                // As SDK states 
                // "CheckErrors will throw exceptions when a function failed, 
                // uses finally block in order to ensure all cleanup actions."
                if (!DestroyBlob(ref imageBlob))
                {
                    FbsException.CheckErrors(imageBlob, true);
                }
            }
            return imageHandle;
        }

        /// <summary>
        /// Re-encodes the System.Drawing image as JPEG in memory and passes the bytes to the
        /// engine. JPEG is lossy, so the engine sees slightly different pixels than the source
        /// bitmap. The image must not be disposed before this call.
        /// </summary>
        public static IntPtr CreateImage(Image image)
        {
            IntPtr imageHandle = CreateImage();
            byte[] imgBytes;
            int imgLength;
            using (MemoryStream bytestream = new MemoryStream())
            {
                image.Save(bytestream, ImageFormat.Jpeg);
                bytestream.Position = 0;
                // Length equals imgBytes.Length. The int cast assumes the encoded JPEG stays under
                // 2 GB.
                imgLength = (int)bytestream.Length;
                imgBytes = bytestream.ToArray();
            }

            if (!ImageReadMem(imageHandle, imgBytes, imgLength, 0))
            {
                FbsException.CheckErrors(imageHandle, true);
            }

            return imageHandle;
        }
    }
}
