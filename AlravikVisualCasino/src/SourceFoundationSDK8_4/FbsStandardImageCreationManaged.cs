using System;
using System.Runtime.InteropServices;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
    /// <summary>
    /// Wrappers that turn a face image into a standardized image. The raw create entry point stays
    /// private, and callers use CreateStandardImageCreator or the initialized variant.
    /// </summary>
    public class FbsStandardImageCreationManaged
    {
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateStandardImageCreator")]
        private static extern IntPtr fbsCreateStandardImageCreator();

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsStandardImageCreatorInit")]
        public static extern bool StandardImageCreatorInit(
            IntPtr fbsStandardImageCreatorHandle,
            FbsModality modality,
            FbsStandardImageCreationMode mode);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyStandardImageCreator")]
        public static extern bool DestroyStandardImageCreator(out IntPtr FbsStandardImageCreatorHandle);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsStandardImageCreatorPerformImageChecks")]
        public static extern bool StandardImageCreatorPerformImageChecks(
            IntPtr fbsStandardImageCreatorHandle,
            IntPtr fbsImageHandle,
            IntPtr fbsImageDescriptorHandle);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsStandardImageCreatorSetParameter")]
        public static extern bool StandardImageCreatorSetParameter(
            IntPtr fbsStandardImageCreatorHandle,
            FbsStandardImageCreationParameter parameter,
            float value);

        /// <summary>
        /// The Roi handle is passed by value, so it must come from CreateRoi before this call.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsStandardImageCreatorCalculateCropCoordinates")]
        public static extern bool StandardImageCreatorCalculateCropCoordinates(
            IntPtr FbsStandardImageCreatorHandle,
            IntPtr FbsImageHandle,
            IntPtr FbsImageDescriptorHandle,
            IntPtr FbsRoiHandle,
            FbsStandardImageType type);

        /// <summary>
        /// The input image and descriptor come first, and the output pair second. The output
        /// handles are passed by value, so the caller must create both before the call.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsStandardImageCreatorCreateStandardImage")]
        public static extern bool StandardImageCreatorCreateStandardImage(
            IntPtr FbsStandardImageCreatorHandle,
            IntPtr FbsImageHandleInpute,
            IntPtr FbsImageDescriptorHandleInpute,
            IntPtr FbsImageHandleOutput,
            IntPtr FbsImageDescriptorHandleOutput,
            FbsStandardImageType type);

        public static IntPtr CreateStandardImageCreator()
        {
            return fbsCreateStandardImageCreator();
        }

        /// <summary>
        /// Returns a creator in ISO face mode with a full-frontal aspect ratio of 0.75 and a
        /// width-to-eye-distance ratio of 4.0. Worked numbers: 0.75 is 1536 / 2048, width over
        /// height. Read as width over eye distance, 4.0 with eyes 120 px apart allows a width of at
        /// most 480 px, which gives a height of 640 px at 0.75. The caller owns the handle and
        /// releases it with DestroyStandardImageCreator.
        /// </summary>
        public static IntPtr CreateStandardImageCreatorInitialized()
        {
            IntPtr standardImageCreatorHandle = CreateStandardImageCreator();

            // Standardization settings ISO MUST be the same as feature extractor banks. ISOVM has slightly 
            // different standardization settings. To create a ISOVM template the ISOVM standardization 
            // settings MUST be used

            if (!StandardImageCreatorInit(standardImageCreatorHandle,
                FbsModality.fbsModalityFaceC,
                FbsStandardImageCreationMode.fbsStandardImageCreationFaceIsoC))
            {
                // When CheckErrors throws here, no parameter has been set and no handle is
                // returned.
                FbsException.CheckErrors(standardImageCreatorHandle, true);
            }

            // ISO face standardization settings and ISOVM face standardization supports only 1:1 aspect 
            // ratio, as specified in the settings (fbsStandardImageCreationParameterIsoAspectRatioC = 
            // param.fbsStandardImageCreationParameterIsoAspectRatioC). fbsStandardImageCreationParameterIsoAspectRatioC = 1.0
            // so it does not need to be changed from default (1536 / 2048 = 0.75)
            //
            // Initialized settings for front facing images approximate 1536 by 2048 pixels face/eye centered 
            // output images (e.g. output image aspect ratio of ISO portrait image). The width and
            // height normalization can be changed independently in the future.
            //
            // fbsStandardImageCreationParameterFullFrontalAspectRatioC = 0.75f : setting for 1536 by 2048
            // aspect ratio
            if (!StandardImageCreatorSetParameter(standardImageCreatorHandle,
                FbsStandardImageCreationParameter.fbsStandardImageCreationParameterFullFrontalAspectRatioC,
                0.75f))
            {
                FbsException.CheckErrors(standardImageCreatorHandle, true);
            }

            // Initialized to maintain consistency with existing DataBlade behaviour. This value is not
            // normally changed.
            //
            // fbsStandardImageCreationParameterFullFrontalMaxDestWidthToEyeDistRatioC = 4.f
            // increase to expand crop region and seek earing per ISO specification.
            //
            // If width to eye distance ratio is too great feature extractors are known
            // to exhibit a consistent bias. The configurations used for SDK8.4.3 ISOVM templates is 4.f.
            if (!StandardImageCreatorSetParameter(standardImageCreatorHandle,
                FbsStandardImageCreationParameter.fbsStandardImageCreationParameterFullFrontalMaxDestWidthToEyeDistRatioC,
                4.0f))
            {
                FbsException.CheckErrors(standardImageCreatorHandle, true);
            }

            // face geometry parameters are set through Foundation SDK environment properties options.
            // Please refer to face extractor documentation.

            return standardImageCreatorHandle;
        }
    }
}
