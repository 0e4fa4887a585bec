/*
 * Binds read-only FoundationBridge.dll queries on a native quality handle that no function here
 * creates or destroys. They return an overall value with a pass flag, counts of applied, passed
 * and failed checks, and per-check detail by index.
 */
using System;
using System.Runtime.InteropServices;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
    public class FbsQualityManaged
    {
        /// <summary>
        /// Each ref bool here uses the default 4-byte Win32 BOOL marshalling, so the native side
        /// writes a BOOL-sized value.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsQualityGetOverallQualityResult")]
        public static extern bool QualityGetOverallQualityResult(
            IntPtr FbsQualityHandle,
            ref float qvalue,
            ref bool passed);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsQualityGetNumberOfAppliedQualityChecks")]
        public static extern bool QualityGetNumberOfAppliedQualityChecks(
            IntPtr FbsQualityHandle,
            ref int applied);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsQualityGetNumberOfPassedQualityChecks")]
        public static extern bool QualityGetNumberOfPassedQualityChecks(
            IntPtr FbsQualityHandle,
            ref int passed);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsQualityGetNumberOfFailedQualityChecks")]
        public static extern bool QualityGetNumberOfFailedQualityChecks(
            IntPtr FbsQualityHandle,
            ref int failed);

        /// <summary>
        /// Keep index below the count from QualityGetNumberOfAppliedQualityChecks; each entry
        /// yields its check type, value and pass flag through ref outputs.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsQualityGetAppliedQualityResult")]
        public static extern bool QualityGetAppliedQualityResult(
            IntPtr FbsQualityHandle,
            int index,
            ref FbsQualityCheckType checktype,
            ref float value,
            ref bool passed);
    }
}
