/*
 * Binds FoundationBridge.dll functions for a native result list. It is created and handed to
 * TemplateMatcherIdentify, then read entry by entry for person and transaction ids and a
 * per-modality score before it is destroyed.
 */
using System;
using System.Runtime.InteropServices;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
    public class FbsResultListManaged
    {
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateResultList")]
        public static extern IntPtr CreateResultList();

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyResultList")]
        public static extern bool DestroyResultList(ref IntPtr ResultListHandle);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsResultListNumberResults")]
        public static extern bool ResultListNumberResults(IntPtr FbsResultListHandle,
                                                          out int numberOfScores);

        /// <summary>
        /// index is a uint while ResultListNumberResults gives an int count, so loops cast between
        /// them; keep index below that count.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsResultListGetIds")]
        public static extern bool ResultListGetIds(
            IntPtr FbsResultListHandle,
            uint index,
            out ulong outPersonId,
            out ulong outTransactionId);

        /// <summary>
        /// Each call asks for the score of one modality only.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsResultListGetScore")]
        public static extern bool ResultListGetScore(
            IntPtr FbsResultListHandle,
            uint index,
            FbsModality modality,
            out float outScore);
    }
}
