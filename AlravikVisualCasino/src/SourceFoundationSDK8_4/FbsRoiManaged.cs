/*
 * Creates and destroys a native region-of-interest handle, the kind passed to
 * StandardImageCreatorCalculateCropCoordinates.
 */
using System;
using System.Runtime.InteropServices;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
    public class FbsRoiManaged
    {
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateRoi")]
        public static extern IntPtr CreateRoi();

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyRoi")]
        public static extern bool DestroyRoi(ref IntPtr RoiHandle);
    }
}
