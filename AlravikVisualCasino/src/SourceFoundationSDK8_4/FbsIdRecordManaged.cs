/*
 * Builds and serializes native ID records holding face templates. The CreateIdRecord and AddImage
 * overloads funnel into two workers that take native image handles. Each image gets a frontal-face
 * descriptor, joins a temporary collection under consecutive sample ids, and the template creator
 * writes gallery or probe templates into the record. Overloads taking System.Drawing images or
 * file names create native images first and destroy them after the worker. Other overloads load
 * records from bytes or files, and IdRecordSerializeOut turns a record into bytes through a
 * temporary file.
 */
using System;
using System.Diagnostics.Contracts;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using GalnoBex.IO;
using System.Drawing;
using System.Collections.Generic;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4

{
	public class FbsIdRecordManaged
	{
		[DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateIdRecord")]
		public static extern IntPtr CreateIdRecord();

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyIdRecord")]
		public static extern bool DestroyIdRecord(ref IntPtr FbsIdRecordHandle);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsIdRecordSerializeIn")]
		public static extern bool IdRecordSerializeIn(IntPtr FbsIdRecordHandle, byte[] data, int datasize, ulong checksum);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsIdRecordSerializeOut")]
		public static extern bool IdRecordSerializeOut(IntPtr FbsIdRecordHandle, ref IntPtr FbsBlobHandle);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsIdRecordWriteToFile")]
		public static extern bool IdRecordWriteToFile(IntPtr FbsIdRecordHandle, string fileName);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsIdRecordDeleteSample")]
		public static extern bool IdRecordDeleteSample(IntPtr FbsIdRecordHandle, FbsModality modality, FbsInstance instance, ulong sampleId);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsIdRecordGetNumberOfSamples")]
		public static extern bool IdRecordGetNumberOfSamples(IntPtr FbsIdRecordHandle, FbsModality modality, FbsInstance instance, out int outNumberOfSamples);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsIdRecordGetSerializedSample")]
		public static extern bool IdRecordGetSerializedSample(IntPtr FbsIdRecordHandle, FbsModality modality, FbsInstance instance, ulong sampleId, ref IntPtr FbsBlobHandle);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsIdRecordSetPersonId")]
		public static extern bool IdRecordSetPersonId(IntPtr FbsIdRecordHandle, ulong id);

		[DllImport("FoundationBridge.dll", EntryPoint = "fbsIdRecordSetTransactionId")]
		public static extern bool IdRecordSetTransactionId(IntPtr FbsIdRecordHandle, ulong id);

		/// <summary>
		/// Wraps the single handle in a one-item list. The caller keeps ownership of inputImage1L.
		/// </summary>
		public static IntPtr CreateIdRecord(IntPtr templateCreator, ref IntPtr inputImage1L, ulong personId, ulong transactionId, ulong sampleId, bool isProbe)
		{
			// Create list with 1 element and call
			var images = new List<IntPtr> { inputImage1L };
			return CreateIdRecord(templateCreator, ref images, personId, transactionId, sampleId, isProbe);
		}

		/// <summary>
		/// Returns a new record handle that the caller owns and releases with DestroyIdRecord. The
		/// person and transaction ids are set on the record and also passed to template creation.
		/// </summary>
		public static IntPtr CreateIdRecord(IntPtr templateCreator, ref List<IntPtr> inputImages, ulong personId, ulong transactionId, ulong sampleId, bool isProbe)
		{
			IntPtr idRecordHandle = FbsIdRecordManaged.CreateIdRecord();
			if (!FbsIdRecordManaged.IdRecordSetPersonId(idRecordHandle, personId))
				FbsException.CheckErrors(idRecordHandle, true);

			if (!FbsIdRecordManaged.IdRecordSetTransactionId(idRecordHandle, transactionId))
				FbsException.CheckErrors(idRecordHandle, true);

			IntPtr inputImageCollection = FbsImageCollectionManaged.CreateImageCollection();
			try
			{
				// Sample ids count up from sampleId, one per image. For example, sampleId 10 with
				// three images gives 10, 11 and 12.
				for (int i = 0; i < inputImages.Count; i++)
				{
					IntPtr inputImage = inputImages[i];
					IntPtr inputImageDescriptor = FbsImageDescriptorManaged.CreateImageDescriptor();

					// Every descriptor gets the same settings: face modality, frontal instance,
					// the no-checks quality profile and the shared faceAlgorithms list. Each
					// failed setter throws through CheckErrors with the descriptor's error.
					if (!FbsImageDescriptorManaged.ImageDescriptorSetModality(inputImageDescriptor, FbsModality.fbsModalityFaceC))
					{
						// exception
						FbsException.CheckErrors(inputImageDescriptor, true);
					}
					if (!FbsImageDescriptorManaged.ImageDescriptorSetInstance(inputImageDescriptor, FbsInstance.fbsInstanceFaceFrontalC))
					{
						// exception
						FbsException.CheckErrors(inputImageDescriptor, true);
					}
					if (!FbsImageDescriptorManaged.ImageDescriptorSetQualityProfile(inputImageDescriptor, FbsQualityProfile.fbsQualityProfileNoChecksC))
					{
						// exception
						FbsException.CheckErrors(inputImageDescriptor, true);
					}
					if (!FbsImageDescriptorManaged.ImageDescriptorSetAlgorithms(inputImageDescriptor, FbsGlobalManaged.faceAlgorithms, FbsGlobalManaged.faceAlgorithms.Length))
					{
						// exception
						FbsException.CheckErrors(inputImageDescriptor, true);
					}
					// Once added, the descriptor is released only through the collection's destroy
					// in finally. The image handle remains the caller's.
					if (!FbsImageCollectionManaged.ImageCollectionAddImage(inputImageCollection, sampleId, ref inputImage, ref inputImageDescriptor))
					{
						// exception
						FbsException.CheckErrors(inputImageCollection, true);
					}
					sampleId++;
				}

				// create templates
				FbsTemplateCreationType templateType = FbsTemplateCreationType.FbsTemplateCreationTypeGalleryC;
				if (isProbe)
				{

					templateType = FbsTemplateCreationType.FbsTemplateCreationTypeProbeC;
				}
				// The error is read from the collection handle, not from the creator or the
				// record.
				if (!FbsTemplateCreationManaged.TemplateCreatorCreateTemplates(templateCreator, inputImageCollection, templateType, idRecordHandle, personId, transactionId))
				{
					// exception
					FbsException.CheckErrors(inputImageCollection, true);
				}
			}
			finally
			{
				// destroy image collection (this will destroy the image descriptors contained as well)
				if (!FbsImageCollectionManaged.DestroyImageCollection(ref inputImageCollection))
				{
					// exception
					FbsException.CheckErrors(inputImageCollection, true);
				}
			}
			return idRecordHandle;
		}

		/// <summary>
		/// Creates one native image per System.Drawing image in list order, so sampleId goes to the
		/// first image. All of them are destroyed in finally, whether the worker returns or throws.
		/// </summary>
		public static IntPtr CreateIdRecord(IntPtr templateCreator, List<Image> images, ulong personId, ulong transactionId, ulong sampleId, bool isProbe)
		{
			var fbsImages = new List<IntPtr>(images.Count);
			foreach (var img in images)
			{
				IntPtr inputImage = FbsImageManaged.CreateImage(img);
				fbsImages.Add(inputImage);
			}

			try
			{
				return CreateIdRecord(templateCreator, ref fbsImages, personId, transactionId, sampleId, isProbe);
			}
			finally
			{
				for (int i = 0; i < fbsImages.Count; i++)
				{
					var h = fbsImages[i];
					FbsImageManaged.DestroyImage(ref h);
				}
			}
		}
		/// <summary>
		/// The native image lives only for this call and is destroyed after the record is built.
		/// </summary>
		public static IntPtr CreateIdRecord(IntPtr templateCreator, Image image, ulong personId, ulong transactionId, ulong sampleId, bool isProbe)
		{
			IntPtr inputImage = FbsImageManaged.CreateImage(image);
			try
			{
				return CreateIdRecord(templateCreator, ref inputImage, personId, transactionId, sampleId, isProbe);
			}
			finally
			{
				FbsImageManaged.DestroyImage(ref inputImage);
			}
		}

		/// <summary>
		/// Loads the file into a native image that is destroyed once the record is built.
		/// </summary>
		public static IntPtr CreateIdRecord(IntPtr templateCreator, String fileName, ulong personId, ulong transactionId, ulong sampleId, bool isProbe)
		{
			IntPtr inputImage = FbsImageManaged.CreateImage(fileName);
			try
			{
				return CreateIdRecord(templateCreator, ref inputImage, personId, transactionId, sampleId, isProbe);
			}
			finally
			{
				FbsImageManaged.DestroyImage(ref inputImage);
			}
		}

		/// <summary>
		/// Deserializes datasize bytes of data into a new record, passing a checksum argument of 0.
		/// Throws FbsException if the bytes are rejected.
		/// </summary>
		public static IntPtr CreateIdRecord(byte[] data, int datasize)
		{
			IntPtr idRecordHandle = CreateIdRecord();
			if (!IdRecordSerializeIn(idRecordHandle, data, datasize, 0))
			{
				// exception
				FbsException.CheckErrors(idRecordHandle, true);
			}
			return idRecordHandle;
		}

		/// <summary>
		/// File errors come from File.ReadAllBytes before any native call is made.
		/// </summary>
		public static IntPtr CreateIdRecord(String idRecordFileName)
		{
			var data = System.IO.File.ReadAllBytes(idRecordFileName);
			int datasize = data.Length;
			return CreateIdRecord(data, datasize);
		}

		/// <summary>
		/// Same lifetime pattern as the CreateIdRecord overloads: the temporary native image is
		/// destroyed after the add.
		/// </summary>
		public static bool AddImage(IntPtr templateCreator, IntPtr idRecordHandle, Image image, ulong personId, ulong transactionId, ulong sampleId, bool isProbe)
		{
			// Create a temporary IntPtr from Image
			IntPtr tempImagePtr = FbsImageManaged.CreateImage(image);

			try
			{
				// Call the existing method with IntPtr
				return AddImage(templateCreator, idRecordHandle, tempImagePtr, personId, transactionId, sampleId, isProbe);
			}
			finally
			{
				FbsImageManaged.DestroyImage(ref tempImagePtr);
			}
		}
		public static bool AddImage(IntPtr templateCreator, IntPtr idRecordHandle, IntPtr inputImage, ulong personId, ulong transactionId, ulong sampleId, bool isProbe)
		{
			// Create a list containing the single image pointer
			var imagesList = new List<IntPtr> { inputImage };

			// Call the main AddImage method
			return AddImage(templateCreator, idRecordHandle, imagesList, personId, transactionId, sampleId, isProbe);
		}

		/// <summary>
		/// Adds a list of System.Drawing.Image objects to an existing ID record.
		/// </summary>
		public static bool AddImage(IntPtr templateCreator, IntPtr idRecordHandle, List<Image> images, ulong personId, ulong transactionId, ulong sampleId, bool isProbe)
		{
			var inputImages = new List<IntPtr>(images.Count);

			// Convert .NET images to Foundation images
			foreach (var img in images)
			{
				IntPtr fbsImage = FbsImageManaged.CreateImage(img);
				inputImages.Add(fbsImage);
			}

			try
			{
				return AddImage(templateCreator, idRecordHandle, inputImages, personId, transactionId, sampleId, isProbe);
			}
			finally
			{
				// Cleanup local image pointers after the collection has been processed
				for (int i = 0; i < inputImages.Count; i++)
				{
					IntPtr handle = inputImages[i];
					FbsImageManaged.DestroyImage(ref handle);
				}
			}
		}

		/*
		@note	ownership of FbsImageHandle and FbsImageDescriptorHandle stays at calling code!
		*/
		public static bool AddImage(IntPtr templateCreator, IntPtr idRecordHandle, List<IntPtr> inputImages, ulong personId, ulong transactionId, ulong sampleId, bool isProbe)
			{
			// Unlike the CreateIdRecord worker, this writes into an existing record and sets no
			// ids on it; personId and transactionId reach only template creation. It returns true
			// or throws FbsException, never false.
			IntPtr inputImageCollection = FbsImageCollectionManaged.CreateImageCollection();
			try
			{
				// load data into input images
				for (int i = 0; i < inputImages.Count; i++)
				{
					IntPtr inputImage = inputImages[i];
					IntPtr inputImageDescriptor = FbsImageDescriptorManaged.CreateImageDescriptor();

					if (!FbsImageDescriptorManaged.ImageDescriptorSetModality(inputImageDescriptor, FbsModality.fbsModalityFaceC))
					{
						// exception
						FbsException.CheckErrors(inputImageDescriptor, true);
					}
					if (!FbsImageDescriptorManaged.ImageDescriptorSetInstance(inputImageDescriptor, FbsInstance.fbsInstanceFaceFrontalC))
					{
						// exception
						FbsException.CheckErrors(inputImageDescriptor, true);
					}
					if (!FbsImageDescriptorManaged.ImageDescriptorSetQualityProfile(inputImageDescriptor, FbsQualityProfile.fbsQualityProfileNoChecksC))
					{
						// exception
						FbsException.CheckErrors(inputImageDescriptor, true);
					}
					if (!FbsImageDescriptorManaged.ImageDescriptorSetAlgorithms(inputImageDescriptor, FbsGlobalManaged.faceAlgorithms, FbsGlobalManaged.faceAlgorithms.Length))
					{
						// exception
						FbsException.CheckErrors(inputImageDescriptor, true);
					}
					if (!FbsImageCollectionManaged.ImageCollectionAddImage(inputImageCollection, sampleId, ref inputImage, ref inputImageDescriptor))
					{
						// exception
						FbsException.CheckErrors(inputImageCollection, true);
					}
					sampleId++;
				}

				// create templates
				FbsTemplateCreationType templateType = FbsTemplateCreationType.FbsTemplateCreationTypeGalleryC;
				if (isProbe)
				{

					templateType = FbsTemplateCreationType.FbsTemplateCreationTypeProbeC;
				}
				if (!FbsTemplateCreationManaged.TemplateCreatorCreateTemplates(templateCreator, inputImageCollection, templateType, idRecordHandle, personId, transactionId))
				{
					// exception
					FbsException.CheckErrors(inputImageCollection, true);
				}
			}
			finally
			{
				// destroy image collection (this will destroy the image descriptors contained as well)
				if (!FbsImageCollectionManaged.DestroyImageCollection(ref inputImageCollection))
				{
					// exception
					FbsException.CheckErrors(inputImageCollection, true);
				}
			}
			return true;
		}

		/// <summary>
		/// Serializes by writing the record to a temporary file and reading it back, rather than
		/// through the blob-based extern of the same name. The file is deleted in finally even when
		/// the write fails and CheckErrors throws, and File.Delete does not throw for a missing
		/// file.
		/// </summary>
		public static bool IdRecordSerializeOut(IntPtr FbsIdRecordHandle, ref byte[] data, ref int datasize)
		{
			string tempPath = PathHelper.GetTempFileName("AbisIDRecord","tmp", false);

			try
			{
				// Write File to Temp
				if (!IdRecordWriteToFile(FbsIdRecordHandle, tempPath))
				{
					FbsException.CheckErrors(FbsIdRecordHandle, true);
				}
					
				// Read
				data = System.IO.File.ReadAllBytes(tempPath);
				datasize = data.Length;
				return true;
			}
			finally
			{
				// Delete File
				System.IO.File.Delete(tempPath);
			}
		}

		/// <summary>
		/// Builds the 64-bit person id from two 32-bit halves via CombineUInt32.
		/// </summary>
		public static bool IdRecordSetPersonId(IntPtr FbsIdRecordHandle, uint idHigh, uint idLow)
		{
			return IdRecordSetPersonId(FbsIdRecordHandle, CombineUInt32(idHigh, idLow));
		}

		/// <summary>
		/// Puts high in the upper 32 bits and low in the lower 32. For example, high 1 and low 2
		/// give 0x0000000100000002, which is 4294967298.
		/// </summary>
		public static UInt64 CombineUInt32(UInt32 high, UInt32 low)
		{
			return ((ulong)high << 32) | (ulong)low;

		}
	}
}
