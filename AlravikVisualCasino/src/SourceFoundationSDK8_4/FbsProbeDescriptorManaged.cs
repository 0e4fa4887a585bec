/*
 * Binds FoundationBridge.dll functions that build a native probe descriptor. Once it is created, a
 * matcher configuration, person and transaction id lists and query-language attributes are
 * attached through its handle. Its handle fills the probe argument of TemplateMatcherIdentify.
 */
using System;
using System.Runtime.InteropServices;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
    public class FbsProbeDescriptorManaged
    {
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateProbeDescriptor")]
        public static extern IntPtr CreateProbeDescriptor();

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyProbeDescriptor")]
        public static extern bool DestroyProbeDescriptor(ref IntPtr FbsProbeDescriptorHandle);

        /// <summary>
        /// The configuration goes by ref, the same shape TemplateMatcherGetConfiguration fills, so
        /// a matcher's configuration can be handed over directly.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsProbeDescriptorSetConfiguration")]
        public static extern bool ProbeDescriptorSetConfiguration(
            IntPtr FbsProbeDescriptorHandle,
            ref IntPtr FbsTemplateMatcherConfigurationHandle);

        /// <summary>
        /// The ulong array is marshalled as a pointer to its first element, so listsize must not
        /// exceed personlist.Length; the transaction list below follows the same rule.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsProbeDescriptorSetPersonList")]
        public static extern bool ProbeDescriptorSetPersonList(
            IntPtr FbsProbeDescriptorHandle,
            FbsListType listtype,
            ulong[] personlist,
            int listsize);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsProbeDescriptorSetTransactionList")]
        public static extern bool ProbeDescriptorSetTransactionList(
            IntPtr FbsProbeDescriptorHandle,
            FbsListType listtype,
            ulong[] transactionList,
            int listsize);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsProbeDescriptorSetQueryLanguage")]
        public static extern bool ProbeDescriptorSetQueryLanguage(
            IntPtr FbsProbeDescriptorHandle,
            uint[] attributes);
    }
}
