/*
 * Binds the FoundationBridge.dll template matcher, a native store of id records reached through an
 * IntPtr handle. A matcher is created with a thread count, then initialized with an id, a template
 * folder and a recover flag. Records are added with query-language attributes, counted, fetched or
 * deleted by transaction id, and searched with TemplateMatcherIdentify. Identify combines a
 * record, a probe descriptor and a result list. Further calls set diagnostic file names and dump
 * the store or its configuration to files.
 */
using System;
using System.Runtime.InteropServices;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{
    public class FbsTemplateMatcherManaged
    {
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateTemplateMatcher")]
        public static extern IntPtr CreateTemplateMatcher(int nThreads);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyTemplateMatcher")]
        public static extern IntPtr DestroyTemplateMatcher(ref IntPtr FbsTemplateMatcherHandle);

        /// <summary>
        /// With no CharSet given, every string parameter in this class is marshalled as an ANSI,
        /// null-terminated char pointer.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherInit")]
        public static extern bool TemplateMatcherInit(IntPtr FbsTemplateMatcherHandle,
                                                      string id,
                                                      string templateFolder,
                                                      bool recover);

        /// <summary>
        /// The probe descriptor and result list are separate handles that the caller creates
        /// beforehand and destroys afterwards. Only a bool comes back here, so ids and scores are
        /// read from the result list with ResultListGetIds and ResultListGetScore.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherIdentify")]
        public static extern bool TemplateMatcherIdentify(IntPtr FbsTemplateMatcherHandle,
                                                          IntPtr FbsIdRecordHandle,
                                                          IntPtr FbsProbeDescriptorHandle,
                                                          IntPtr FbsResultListHandle,
                                                          uint threadIndexA);

        /// <summary>
        /// The handle filled through ref can be given to ProbeDescriptorSetConfiguration or
        /// TemplateMatcherConfigurationDump.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherGetConfiguration")]
        public static extern bool TemplateMatcherGetConfiguration(
            IntPtr FbsTemplateMatcherHandle,
            ref IntPtr FbsTemplateMatcherConfigurationHandle);

        /// <summary>
        /// The attributes travel as a pointer to the first uint, the same element type
        /// ProbeDescriptorSetQueryLanguage takes for the probe.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherAdd")]
        public static extern bool TemplateMatcherAdd(
            IntPtr FbsTemplateMatcherHandle,
            IntPtr FbsIdRecordHandle,
            uint[] queryLanguageAttributes);

        /// <summary>
        /// Counts id records, which are addressed by transaction id;
        /// TemplateMatcherGetNumberOfPersons counts persons separately.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherGetNumberOfIdRecords")]
        public static extern bool TemplateMatcherGetNumberOfIdRecords(
            IntPtr FbsTemplateMatcherHandle, out int size);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherGetNumberOfPersons")]
        public static extern bool TemplateMatcherGetNumberOfPersons(
            IntPtr FbsTemplateMatcherHandle,
            out int size);

        /// <summary>
        /// Looks up a record by the same ulong transaction id that TemplateCreatorCreateTemplates
        /// takes and ResultListGetIds reports; the record handle comes back through out.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherGetIdRecord")]
        public static extern bool TemplateMatcherGetIdRecord(
            IntPtr FbsTemplateMatcherHandle,
            out IntPtr FbsIdRecordHandle,
            ulong transactionID);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherDeleteIdRecord")]
        public static extern bool TemplateMatcherDeleteIdRecord(
            IntPtr FbsTemplateMatcherHandle,
            ulong transactionId);

        /// <summary>
        /// Removes every record in one call, while TemplateMatcherDeleteIdRecord removes a single
        /// transaction.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherDeleteAllIdRecords")]
        public static extern bool TemplateMatcherDeleteAllIdRecords(IntPtr FbsTemplateMatcherHandle);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherGetQueryLanguageAttributes")]
        public static extern bool TemplateMatcherGetQueryLanguageAttributes(
            IntPtr FbsTemplateMatcherHandle,
            ulong transactionID,
            out uint data,
            out int datasize);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherGetTransactionID")]
        public static extern bool TemplateMatcherGetTransactionID(
            IntPtr FbsTemplateMatcherHandle,
            out uint data,
            int datasize,
            out ulong transactionID);

        /// <summary>
        /// Reports the largest transaction id held, which a caller can compare against before
        /// choosing an id for TemplateCreatorCreateTemplates.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherGetMaxTransactionID")]
        public static extern bool TemplateMatcherGetMaxTransactionID(
            IntPtr FbsTemplateMatcherHandle,
            out ulong transactionID);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherSetRandomizeFeatures")]
        public static extern bool TemplateMatcherSetRandomizeFeatures(IntPtr FbsTemplateMatcherHandle);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherSetPerflogFilename")]
        public static extern bool TemplateMatcherSetPerflogFilename(IntPtr FbsTemplateMatcherHandle,
                                                                    string filenameA);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherSetFreqImageFilename")]
        public static extern bool TemplateMatcherSetFreqImageFilename(
            IntPtr FbsTemplateMatcherHandle,
            string fileNameA);

        /// <summary>
        /// Each of the three dump calls takes only a target file name, as ANSI text, and reports
        /// success as a bool.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherDumpToFile")]
        public static extern bool TemplateMatcherDumpToFile(IntPtr FbsTemplateMatcherHandle,
                                                            string filenameA);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherDumpBinaryToFile")]
        public static extern bool TemplateMatcherDumpBinaryToFile(IntPtr FbsTemplateMatcherHandle,
                                                                  string filenameA);

        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherDumpShortBinaryToFile")]
        public static extern bool TemplateMatcherDumpShortBinaryToFile(IntPtr FbsTemplateMatcherHandle,
                                                                       string filenameA);

        /// <summary>
        /// Takes the configuration handle from TemplateMatcherGetConfiguration, not the matcher
        /// handle itself.
        /// </summary>
        [DllImport("FoundationBridge.dll", EntryPoint = "fbsTemplateMatcherConfigurationDump")]
        public static extern bool TemplateMatcherConfigurationDump(
            IntPtr FbsTemplateMatcherConfigurationHandle);
    }
}
