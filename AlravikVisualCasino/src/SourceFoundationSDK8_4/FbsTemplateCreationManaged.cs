/*
 * Binds FoundationBridge.dll functions that build templates through a native template creator
 * handle. The creator is created first, then initialized with a modality, a mode, an algorithm
 * list and a thread count. Landmarks can then be found on an image and its descriptor. Templates
 * are built from an image collection into an id record handle, the kind TemplateMatcherAdd takes,
 * tagged with a person id and a transaction id.
 */
using System;
using System.Runtime.InteropServices;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
    public class FbsTemplateCreationManaged
    {
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateTemplateCreator")]
        public static extern IntPtr CreateTemplateCreator();

        /// <summary>
        /// The algorithm array is marshalled as a pointer to its first element, so
        /// numberOfAlgorithms must not exceed faceAlgorithms.Length.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateCreatorInit")]
        public static extern bool TemplateCreatorInit(
            IntPtr FbsTemplateCreatorHandle,
            FbsModality modality,  //EXP: fbsModalityFaceC
            FbsTemplateCreationMode mode, //EXP: fbsTemplateCreationFaceFreC
            FbsAlgorithm[] faceAlgorithms,
            int numberOfAlgorithms,
            //Number of CPU threads used by the template creator
            int numberOfThreadsA);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyTemplateCreator")]
        public static extern bool DestroyTemplateCreator(out IntPtr FbsTemplateCreatorHandle);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateCreatorFindLandmarks")]
        public static extern bool TemplateCreatorFindLandmarks(
            IntPtr FbsTemplateCreatorHandle,
            IntPtr FbsImageHandle,
            IntPtr FbsImageDescriptorHandle);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateCreatorCreateTemplates")]
        public static extern bool TemplateCreatorCreateTemplates(IntPtr FbsTemplateCreatorHandle,
                                                                 IntPtr FbsImageCollectionHandle,
                                                                 FbsTemplateCreationType templateCreationType,
                                                                 IntPtr FbsIdRecordHandle,
                                                                 ulong personId,
                                                                 ulong transactionId);
    }
}
