/*
 * Binds FoundationBridge.dll functions for a native landmark list reached only through an IntPtr
 * handle: create and destroy it, append typed x/y points, count them, read one back by index and
 * read a roll angle. Each call besides creation returns a bool, which callers check before passing
 * the handle to FbsException.CheckErrors, as FbsImageManaged does.
 */
using System;
using System.Runtime.InteropServices;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
    public class FbsLandmarkListManaged
    {
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateLandmarkListHandle")]
        public static extern IntPtr CreateLandmarkListHandle();

        /// <summary>
        /// Taking the handle by ref lets the native side overwrite the caller's variable.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyLandmarkListHandle")]
        public static extern bool DestroyLandmarkListHandle(ref IntPtr FbsLandmarkListHandle);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsLandmarkListAddFaceLandmark")]
        public static extern bool LandmarkListAddFaceLandmark(
            IntPtr FbsLandmarkListHandle,
            int x,
            int y,
            FbsLandmarkType type);

        /// <summary>
        /// Keep indexA below the count from LandmarkListGetNumberOfLandmarks; results arrive only
        /// through the three ref arguments.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsLandmarkListGetFaceLandmark")]
        public static extern bool LandmarkListGetFaceLandmark(
            IntPtr FbsLandmarkListHandle,
            int indexA,
            ref int x,
            ref int y,
            ref FbsLandmarkType type);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsLandmarkListGetNumberOfLandmarks")]
        public static extern bool LandmarkListGetNumberOfLandmarks(
            IntPtr FbsLandmarkListHandle,
            ref int numberOfLandmarks);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsLandmarkListGetRollAngle")]
        public static extern bool LandmarkListGetRollAngle(
            IntPtr FbsLandmarkListHandle,
            ref float rollAngle);
    }
}
