/*
 * Declares P/Invoke bindings for native image descriptors, which tell template creation how to
 * treat one image: modality, instance, quality profile, landmarks and the algorithms to generate.
 * FbsIdRecordManaged creates one descriptor per image and sets its modality, instance, quality
 * profile and algorithms before adding it with its image to a collection.
 */
using System;
using System.Runtime.InteropServices;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4

{
	public class FbsImageDescriptorManaged
	{
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateImageDescriptor")]
		public static extern IntPtr CreateImageDescriptor();

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyImageDescriptor")]
		public static extern bool DestroyImageDescriptor(ref IntPtr imageDescriptorHandle);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsImageDescriptorSetModality")]
		public static extern bool ImageDescriptorSetModality(IntPtr FbsImageDescriptorHandle, FbsModality modality);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsImageDescriptorSetInstance")]
		public static extern bool ImageDescriptorSetInstance(IntPtr FbsImageDescriptorHandle, FbsInstance instance);

		/// <summary>
		/// The getter receives a handle from the native side through out, while the manual setter
		/// passes the caller's handle by reference.
		/// </summary>
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsImageDescriptorGetAutoLandmarkList")]
		public static extern bool ImageDescriptorGetAutoLandmarkList(IntPtr FbsImageDescriptorHandle, out IntPtr FbsLandmarkListHandle);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsImageDescriptorSetManualLandmarkList")]
		public static extern bool ImageDescriptorSetManualLandmarkList(IntPtr FbsImageDescriptorHandle, ref IntPtr FbsLandmarkListHandle);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsImageDescriptorSetQualityProfile")]
		public static extern bool ImageDescriptorSetQualityProfile(IntPtr FbsImageDescriptorHandle, FbsQualityProfile qualityProfile);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsImageDescriptorGetQuality")]
		public static extern bool ImageDescriptorGetQuality(IntPtr FbsImageDescriptorHandle, ref IntPtr FbsQualityHandle);

		/// <summary>
		/// numberOfAlgorithms tells the native side how many entries to read from the array. The
		/// callers here pass faceAlgorithms with its Length.
		/// </summary>
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsImageDescriptorSetAlgorithms")]
		public static extern bool ImageDescriptorSetAlgorithms(IntPtr FbsImageDescriptorHandle, FbsAlgorithm[] algorithmsToGenerate, int numberOfAlgorithms);
	}
}
