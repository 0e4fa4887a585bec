/*
 * Wraps shared entry points of the native bridge library: the version string, blobs, licenses and
 * the last-error query. Native strings and buffers are copied into managed strings and byte
 * arrays, and the native objects stay owned by their handles. Blobs and licenses come from a
 * create call and are released by the matching destroy call, which takes the handle by reference.
 * GetLastError feeds FbsException.CheckErrors, which the other wrappers here use to report native
 * failures.
 */
using System;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4

{
	public class FbsCommonManaged
	{
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsGetFoundationVersionStr")]
		private static extern IntPtr fbsGetFoundationVersionStr();
		/// <summary>
		/// Receives the message pointer written by fbsGetLastError. Because it is static, every
		/// caller of GetLastError writes to this one field, and its text is read right after each
		/// call.
		/// </summary>
		private static IntPtr lastErrorMessage;

		// fbsCreateBlob
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateBlob")]
		public static extern IntPtr CreateBlob();

		// fbsDestroyBlob
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyBlob")]
		public static extern bool DestroyBlob(ref IntPtr blobPtr);
		
		// fbsBlobGetCStr
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsBlobGetCStr")]
		private static extern IntPtr fbsBlobGetCStr(IntPtr FbsBlobHandle);

		public static string BlobGetCStr(IntPtr FbsBlobHandle)
		{
			// The blob owns the native string; copy it without freeing it.
			return Marshal.PtrToStringAnsi(fbsBlobGetCStr(FbsBlobHandle));
		}

		// fbsBlobGetDataPointer
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsBlobGetDataPointer")]
		private static extern bool fbsBlobGetDataPointer(IntPtr FbsBlobHandle, ref IntPtr data, ref int dataSize);

		/// <summary>
		/// Returns the native call's result unchanged. data is null unless the native side gave a
		/// nonzero pointer and a size of at least 0, so a size of 0 gives an empty array. dataSize
		/// keeps whatever the native call wrote.
		/// </summary>
		public static bool BlobGetDataPointer(IntPtr FbsBlobHandle, ref byte[] data, ref int dataSize)
		{
			// The blob owns the native buffer; copy its bytes without freeing it.
			IntPtr dataPtr = IntPtr.Zero;
			bool result = fbsBlobGetDataPointer(FbsBlobHandle, ref dataPtr, ref dataSize);
			data = null;
			if (dataPtr != IntPtr.Zero && dataSize >= 0)
			{
				data = new byte[dataSize];
				Marshal.Copy(dataPtr, data, 0, dataSize);
			}
			return result;
		}

		// fbsBlobLoadFromFile
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsBlobLoadFromFile")]
		public static extern bool BlobLoadFromFile(IntPtr fbsBlobHandle, string fileName);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateLicense")]
		private static extern IntPtr fbsCreateLicense();
		
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyLicense")]
		public static extern bool DestroyLicense(ref IntPtr licenseHandle);
		
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsAddLicense")]
		private static extern bool fbsAddLicense(IntPtr fbsLicenseHandle, string productID, string customerID, string license);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsGetLastError")]
		private static extern void fbsGetLastError(IntPtr handle, ref int code, ref IntPtr msg);


		public static string GetFoundationVersionStr()
		{
			// A null pointer from the native side makes PtrToStringAnsi return null, so callers
			// can get null here.
			return Marshal.PtrToStringAnsi(fbsGetFoundationVersionStr());
		}

		public static IntPtr CreateLicense()
		{
			return fbsCreateLicense();
		}

		/// <summary>
		/// A false result means the reason must be read with GetLastError on this same license
		/// handle, as InitLicenseWithoutUAC does.
		/// </summary>
		public static bool AddLicense(IntPtr fbsLicenseHandle, string productID, string customerID, string license)
		{
			return fbsAddLicense(fbsLicenseHandle, productID, customerID, license);
		}

		

		/// <summary>
		/// Copies the native message into a managed string without freeing the native text. code
		/// and message are written in place, so callers pass initialized locals.
		/// </summary>
		public static void GetLastError(IntPtr handle, ref int code, ref string message)
		{
			fbsGetLastError(handle, ref code, ref lastErrorMessage);
			message = Marshal.PtrToStringAnsi(lastErrorMessage);
		}

	}
}
