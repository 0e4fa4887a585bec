/*
 * Declares P/Invoke bindings for a native image collection that groups native images and their
 * descriptors under 64-bit sample ids. FbsIdRecordManaged creates one collection per template run,
 * adds each image with its descriptor, passes it to the template creator and destroys it
 * afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4

{
	public class FbsImageCollectionManaged
	{
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateImageCollection")]
		public static extern IntPtr CreateImageCollection();

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyImageCollection")]
		public static extern bool DestroyImageCollection(ref IntPtr FbsImageCollectionHandle);

		/// <summary>
		/// ref lets the native call write back to the caller's image and descriptor variables. The
		/// sample id given here is the key ImageCollectionGetImage looks up.
		/// </summary>
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsImageCollectionAddImage")]
		public static extern bool ImageCollectionAddImage(IntPtr FbsImageCollectionHandle, ulong sampleId, ref IntPtr FbsImageHandle, ref IntPtr FbsImageDescriptorHandle);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsImageCollectionGetSize")]
		public static extern bool ImageCollectionGetSize(IntPtr FbsImageCollectionHandle, out int size);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsImageCollectionGetSampleId")]
		public static extern bool ImageCollectionGetSampleId(IntPtr FbsImageCollectionHandle, int index, out ulong sampleId);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsImageCollectionGetImage")]
		public static extern bool ImageCollectionGetImage(IntPtr FbsImageCollectionHandle, ulong sampleId, out IntPtr FbsImageHandle);

	}
}
