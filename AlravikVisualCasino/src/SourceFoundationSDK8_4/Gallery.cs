/*
 * Keeps a native face-template gallery and lets callers enroll and identify faces against it
 * through handles from the Fbs native bridge. Each Gallery creates its own template creator, its
 * own template matcher and its own temp folder, and the finalizer tears them down. Every
 * enrollment overload builds a native IdRecord from a file, an image, bytes or an existing handle
 * and passes it to the core AddIdRecord(ref nint, …, transactionId, …). That core method adds the
 * record to the matcher and keeps parallel local person and transaction id lists, which
 * DeleteIdRecord later searches. Identify overloads build a probe record and pass it to the core
 * Identify, which filters the native result list. Ids come from static counters shared across all
 * galleries, and most native work runs under the shared IsolatedFace.IsolatedFaceLocker.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;

namespace Alravik.VisualCasino.SourceFoundationSDK8_4
{

    public class Gallery
    {

        /// <summary>
        /// Convenience constructor that uses the global XML config setting and the accurate
        /// template creation mode, passing only the matcher thread count through.
        /// </summary>
        public Gallery(int threads)
            : this(
                  FbsGlobalManaged.XmlConfigSetting,
                  FbsTemplateCreationMode.fbsTemplateCreationModeAccurateC,
                  threads)
        {
        }

        /// <summary>
        /// Static state shared by every Gallery in the process: galleryCounter numbers the temp
        /// folder so each new instance gets a distinct folder name, and idCounter hands out the
        /// instance id.
        /// </summary>
        static int galleryCounter = 0;
        static int idCounter = 0;
        /// <summary>
        /// Auto-assigned ids are pre-incremented before use, so the first generated person id is 1,
        /// the first transaction id is 10001 and the first sample id is 1001.
        /// </summary>
        static ulong personIdCounter = 0;
        static ulong transactionIdCounter = 10000;
        static ulong sampleIdCounter = 1000;

        /// <summary>
        /// Gallery built once by TestGallery and reused by every later call to it.
        /// </summary>
        static Gallery miniTestGallery = null;

        /// <summary>
        /// Per-instance working folder given to the matcher at init and deleted recursively by the
        /// finalizer.
        /// </summary>
        private string galleryFolder;

        /// <summary>
        /// Native handles owned by this instance: created in the constructor and released only in
        /// the finalizer.
        /// </summary>
        private nint templateMatcher;
        private nint templateCreator;

        int id;

        /// <summary>
        /// transactionIds and personIds are parallel: entry i of one belongs to entry i of the
        /// other, and DeleteIdRecord relies on this pairing when it removes both at the same index.
        /// </summary>
        List<ulong> transactionIds = new List<ulong>();
        /// <summary>
        /// Transaction ids whose native delete threw; Identify drops any match that carries one of
        /// these, and only DeleteAll clears them.
        /// </summary>
        List<ulong> invalidTransactionIds = new List<ulong>();
        /// <summary>
        /// Person ids in enrollment order, duplicates allowed; DeleteIdRecord removes only the
        /// first match per call.
        /// </summary>
        List<ulong> personIds = new List<ulong>();

        // The constructor.
        public Gallery(string XmlConfigSetting, FbsTemplateCreationMode fbsTemplateCreationMode, int threads)
        {
            // The whole setup runs under the shared lock so the static counters and the native
            // global and creator initialization cannot interleave with another gallery's work.
            lock (IsolatedFace.IsolatedFaceLocker)
            {
                galleryCounter++;

                FbsGlobalManaged.InitGlobals();

                this.id = (int)idCounter++;

                // Builds the folder from the temp path plus "\GalleryData" and the counter, so the
                // first gallery gets a folder ending in GalleryData1 and the second one ending in
                // GalleryData2.
                galleryFolder = System.IO.Path.GetTempPath();
                galleryFolder = galleryFolder + "\\GalleryData" + galleryCounter.ToString();
                if (!Directory.Exists(this.galleryFolder))
                {
                    Directory.CreateDirectory(this.galleryFolder);
                }

                // Create the TemplateCreator.
                FbsGlobalManaged.InitTemplateCreator(out templateCreator, fbsTemplateCreationMode);

                // The matcher is created with the requested thread count, then initialized with
                // the XML setting and this gallery's folder; on failure CheckErrors is asked to
                // report the matcher's error with its flag set.
                templateMatcher = FbsTemplateMatcherManaged.CreateTemplateMatcher(threads);
                if (!FbsTemplateMatcherManaged.TemplateMatcherInit(templateMatcher, XmlConfigSetting, this.galleryFolder, false))
                {
                    FbsException.CheckErrors(templateMatcher, true);
                }
            }
        }

        /// <summary>
        /// Finalizer, running on the finalizer thread and taking the shared lock: it clears all
        /// records, destroys both native handles, then removes the temp folder and its contents.
        /// </summary>
        ~Gallery()
        {
            lock (IsolatedFace.IsolatedFaceLocker)
            {

                // Runs while the matcher handle is still valid, so it must come before
                // DestroyTemplateMatcher.
                this.DeleteAll();

                FbsTemplateMatcherManaged.DestroyTemplateMatcher(ref templateMatcher);

                FbsTemplateCreationManaged.DestroyTemplateCreator(out templateCreator);

                if (Directory.Exists(this.galleryFolder))
                {
                    Directory.Delete(this.galleryFolder, true);
                }
            }
        }

        /// <summary>
        /// Asks the native matcher for its count instead of counting personIds, so it can differ
        /// from the local lists; PersonCount below returns the same value.
        /// </summary>
        public int ActualPersonCount
        {
            get
            {
                int actualSize;
                FbsTemplateMatcherManaged.TemplateMatcherGetNumberOfPersons(templateMatcher, out actualSize);
                return actualSize;
            }
        }

        /// <summary>
        /// Native record count from the matcher, same value as IdRecordCount.
        /// </summary>
        public int ActualIdRecordCount
        {
            get
            {
                int actualSize;
                FbsTemplateMatcherManaged.TemplateMatcherGetNumberOfIdRecords(templateMatcher, out actualSize);
                return actualSize;
            }
        }

        /// <summary>
        /// Draws the next transaction id from the shared counter (10005 becomes 10006) and
        /// delegates to the explicit-id byte overload.
        /// </summary>
        public bool AddIdRecord(byte[] idRecordData, uint personIdHigh, uint personIdLow, bool disposeIdRecord, out string errorMessage)
        {
            transactionIdCounter++;
            UInt64 transactionId = transactionIdCounter;
            return this.AddIdRecord(idRecordData, personIdHigh, personIdLow, transactionId, disposeIdRecord, out errorMessage);
        }

        public bool AddIdRecord(byte[] idRecordData, uint personIdHigh, uint personIdLow, ulong transactionId, bool disposeIdRecord, out string errorMessage)
        {
            lock (IsolatedFace.IsolatedFaceLocker)
            {
                // Deserializes the byte array into a new native record; the length is passed
                // explicitly and a null array would fail on Length before any native call.
                nint idRecord = FbsIdRecordManaged.CreateIdRecord(idRecordData, (int)idRecordData.Length);

                return this.AddIdRecord(ref idRecord, personIdHigh, personIdLow, transactionId, disposeIdRecord, out errorMessage);
            }
        }

        /// <summary>
        /// Same pattern as the byte overload: the next shared transaction id is taken and the
        /// caller's handle is passed on by ref.
        /// </summary>
        public bool AddIdRecord(ref nint idRecord, uint personIdHigh, uint personIdLow, bool disposeIdRecord, out string errorMessage)
        {
            transactionIdCounter++;
            UInt64 transactionId = transactionIdCounter;
            return this.AddIdRecord(ref idRecord, personIdHigh, personIdLow, transactionId, disposeIdRecord, out errorMessage);
        }

        /// <summary>
        /// Core enrollment that every other AddIdRecord overload ends in: it stamps the combined
        /// person id and the transaction id onto the record, adds it to the matcher with the id as
        /// a two-element high/low array, and records both ids locally.
        /// </summary>
        public bool AddIdRecord(ref nint idRecord, uint personIdHigh, uint personIdLow, ulong transactionId, bool disposeIdRecord, out string errorMessage)
        {
            lock (IsolatedFace.IsolatedFaceLocker)
            {

                // errorMessage starts empty and is only filled when the matcher rejects the
                // record.
                errorMessage = "";
                bool answer = true;

                // Joins the two 32-bit halves into the 64-bit id that is stored on the record and
                // in personIds.
                ulong personId = FbsIdRecordManaged.CombineUInt32(personIdHigh, personIdLow);

                try
                {

                    FbsIdRecordManaged.IdRecordSetPersonId(idRecord, personId);
                    FbsIdRecordManaged.IdRecordSetTransactionId(idRecord, transactionId);

                    var personIds = new uint[] { personIdHigh, personIdLow };

                    // On rejection the person id and both halves are logged at Debug level, the
                    // matcher's error text becomes errorMessage, and the method returns false
                    // instead of throwing.
                    if (!FbsTemplateMatcherManaged.TemplateMatcherAdd(templateMatcher, idRecord, personIds))
                    {
                        ApplicationLogs.AddLog("Gallery", "Error Adding IdRecord: PersonId: " +
                            personId.ToString() +
                            ", High ID: " +
                            personIdHigh.ToString() +
                            ", Low ID: " +
                            personIdLow.ToString(), LogLevel.Debug);
                        errorMessage = FbsException.CheckErrors(templateMatcher);

                        answer = false;
                    }
                    // Appended whether or not TemplateMatcherAdd succeeded, which keeps
                    // transactionIds and personIds the same length.
                    transactionIds.Add(transactionId);
                    this.personIds.Add(personId);
                }
                finally
                {
                    // The finally block releases the handle when asked, even if a setter or the
                    // add throws; after a call with disposeIdRecord true the caller must not use
                    // the handle again.
                    if (disposeIdRecord)
                    {
                        FbsIdRecordManaged.DestroyIdRecord(ref idRecord);
                    }
                }
                return answer;
            }
        }

        /// <summary>
        /// The handle produced by the inner overload has already been passed to DestroyIdRecord, so
        /// it is simply discarded here.
        /// </summary>
        public bool AddIdRecord(string fileName, out string errorMessage)
        {
            nint idRecord;
            return this.AddIdRecord(fileName, out idRecord, out errorMessage);
        }

        public bool AddIdRecord(string fileName, UInt64 personId, out string errorMessage)
        {
            nint idRecord;
            return this.AddIdRecord(fileName, personId, out idRecord, out errorMessage);
        }

        /// <summary>
        /// Auto-assigns a fresh person, transaction and sample id, each advanced by one; with
        /// counters at 0, 10000 and 1000 the record gets 1, 10001 and 1001.
        /// </summary>
        public bool AddIdRecord(string fileName, out nint idRecord, out string errorMessage)
        {
            lock (IsolatedFace.IsolatedFaceLocker)
            {
                personIdCounter++;
                transactionIdCounter++;
                sampleIdCounter++;

                ulong personId = personIdCounter;
                ulong transactionId = transactionIdCounter;
                ulong sampleId = sampleIdCounter;

                // PersonId: Numeric identifier of the person associated with this IdRecord. This ID must be unique among all people in the gallery.
                // TransactionId: Numeric identifier for the transaction, record insertion, or identification.
                // SampleId: Numeric identifier of the sample from which this IdRecord was extracted.
                idRecord = FbsIdRecordManaged.CreateIdRecord(templateCreator, fileName, (UInt64)personId, (UInt64)transactionId, (UInt64)sampleId, false);

                UInt32 personIdHigh;
                UInt32 personIdLow;
                // Splits the new person id for the core method; person id 1 gives high 0 and low
                // 1.
                FRUtilMethods.SplitUInt64(personId, out personIdHigh, out personIdLow);
                // Passing true means the handle returned through idRecord has already been given
                // to DestroyIdRecord by the time this returns.
                return this.AddIdRecord(ref idRecord, personIdHigh, personIdLow, transactionId, true, out errorMessage);
            }
        }

        /// <summary>
        /// The caller chooses the person id, so only the transaction and sample counters advance;
        /// keeping person ids unique is left to the caller.
        /// </summary>
        public bool AddIdRecord(string fileName, UInt64 personId, out nint idRecord, out string errorMessage)
        {
            lock (IsolatedFace.IsolatedFaceLocker)
            {
                transactionIdCounter++;
                sampleIdCounter++;

                ulong transactionId = transactionIdCounter;
                ulong sampleId = sampleIdCounter;

                // PersonId: Numeric identifier of the person associated with this IdRecord. This ID must be unique among all people in the gallery.
                // TransactionId: Numeric identifier for the transaction, record insertion, or identification.
                // SampleId: Numeric identifier of the sample from which this IdRecord was extracted.
                idRecord = FbsIdRecordManaged.CreateIdRecord(templateCreator, fileName, personId, (UInt64)transactionId, (UInt64)sampleId, false);

                UInt32 personIdHigh;
                UInt32 personIdLow;
                FRUtilMethods.SplitUInt64(personId, out personIdHigh, out personIdLow);
                return this.AddIdRecord(ref idRecord, personIdHigh, personIdLow, transactionId, true, out errorMessage);
            }
        }

        /// <summary>
        /// Duplicate-enrollment entry point that throws away the handle the inner overload leaves
        /// behind.
        /// </summary>
        public bool AddIdRecord(string fileName, int dupCount, out int failCount, out string errorMessage)
        {
            nint idRecord;
            return this.AddIdRecord(fileName, out idRecord, dupCount, out failCount, out errorMessage);
        }

        /// <summary>
        /// Extracts a template once from the image file, serializes it, then enrolls dupCount
        /// copies rebuilt from those bytes, each under its own person and transaction id; it
        /// returns true whatever happens, with rejections counted in failCount and errorMessage
        /// holding the last add's message.
        /// </summary>
        public bool AddIdRecord(string fileName, out nint idRecord, int dupCount, out int failCount, out string errorMessage)
        {
            failCount = 0;
            errorMessage = "";

            lock (IsolatedFace.IsolatedFaceLocker)
            {
                personIdCounter++;
                transactionIdCounter++;
                sampleIdCounter++;

                ulong personId = personIdCounter;
                ulong transactionId = transactionIdCounter;
                ulong sampleId = sampleIdCounter;

                // The image is loaded through System.Drawing and disposed as soon as the template
                // has been created from it.
                List<System.Drawing.Image> images = new List<System.Drawing.Image>();
                images.Add(System.Drawing.Image.FromFile(fileName));
                // PersonId: Numeric identifier of the person associated with this IdRecord. This ID must be unique among all people in the gallery.
                // TransactionId: Numeric identifier for the transaction, record insertion, or identification.
                // SampleId: Numeric identifier of the sample from which this IdRecord was extracted.
                idRecord = FbsIdRecordManaged.CreateIdRecord(templateCreator, images, (UInt64)personId, (UInt64)transactionId, (UInt64)sampleId, false);

                foreach (System.Drawing.Image image in images)
                {
                    image.Dispose();
                }

                // Test serialization/deserialization.
                // Serialize the idRecord
                int idRecordSize = 0;
                byte[] idRecordBuffer = null;
                // Serializes the record into a newly filled buffer and reports its size, so the
                // loop can rebuild identical records after the original is destroyed.
                FbsIdRecordManaged.IdRecordSerializeOut(idRecord, ref idRecordBuffer, ref idRecordSize);

                // destroy idRecord
                FbsIdRecordManaged.DestroyIdRecord(ref idRecord);

                // deserialize and add the idRecord
                for (int enrollIndex = 0; enrollIndex < dupCount; enrollIndex++)
                {
                    // With dupCount zero the loop never runs: one person id is used up and the
                    // record is created and destroyed, but nothing is enrolled.
                    UInt32 personIdHigh;
                    UInt32 personIdLow;
                    FRUtilMethods.SplitUInt64(personId, out personIdHigh, out personIdLow);

                    // Each pass needs a fresh record because the core AddIdRecord destroys the one
                    // it is given.
                    idRecord = FbsIdRecordManaged.CreateIdRecord(idRecordBuffer, idRecordSize);

                    if (!AddIdRecord(ref idRecord, personIdHigh, personIdLow, transactionId, true, out errorMessage))

                    {
                        failCount++;
                    }
                    // Counters advance after every copy; starting from person id 5 with dupCount 3
                    // the copies get 5, 6 and 7 and the counter ends at 8, which was never
                    // enrolled.
                    personIdCounter++;
                    transactionIdCounter++;
                    sampleIdCounter++;

                    personId = personIdCounter;
                    transactionId = transactionIdCounter;
                    sampleId = sampleIdCounter;
                }
                return true;
            }
        }

        /// <summary>
        /// Linear search for the first entry with this person id; its paired transaction id is what
        /// the matcher deletes by, and it is returned through the out parameter.
        /// </summary>
        public bool DeleteIdRecord(ulong personId, out ulong transactionId)
        {
            lock (IsolatedFace.IsolatedFaceLocker)
            {
                // Stays 0 when the person is not in the local list, in which case the method
                // returns false and changes nothing.
                transactionId = 0;

                for (int i = 0; i < personIds.Count; i++)
                {
                    if (personIds[i] == personId)
                    {
                        transactionId = transactionIds[i];

                        try
                        {
                            if (!FbsTemplateMatcherManaged.TemplateMatcherDeleteIdRecord(templateMatcher, transactionId))
                            {
                                FbsException.CheckErrors(templateMatcher, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            // When the native delete throws, the failure is logged, the old
                            // transaction id is added to invalidTransactionIds so Identify ignores
                            // it, and a new counter value is returned to the caller in its place.
                            UInt32 personIdHigh;
                            UInt32 personIdLow;
                            FRUtilMethods.SplitUInt64(personId, out personIdHigh, out personIdLow);
                            ApplicationLogs.AddLog("FacialRecognition", "Error Removing FR Data for Person " +
                                personIdLow.ToString() + " \r\n " +
                                ex.Message + "\r\n " +
                                ex.StackTrace, LogLevel.Debug);
                            transactionIdCounter++;
                            invalidTransactionIds.Add(transactionId);
                            transactionId = transactionIdCounter;   // Create a new value for delete.
                        }
                        // Removing at the same index from both lists keeps the pairing, and this
                        // runs even after a failed native delete, so the method then still returns
                        // true.
                        personIds.RemoveAt(i);
                        transactionIds.RemoveAt(i);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Joins the two halves into the 64-bit key that the personIds search uses.
        /// </summary>
        public bool DeleteIdRecord(uint personIdHigh, uint personIdLow, out ulong transactionId)
        {
            ulong personId = FbsIdRecordManaged.CombineUInt32(personIdHigh, personIdLow);
            return this.DeleteIdRecord(personId, out transactionId);
        }

        /// <summary>
        /// Clears the native matcher and all three local lists, including the invalidated
        /// transaction ids; it takes no lock itself, while the finalizer calls it under the lock.
        /// </summary>
        public void DeleteAll()
        {
            if (!FbsTemplateMatcherManaged.TemplateMatcherDeleteAllIdRecords(this.templateMatcher))
            {
                FbsException.CheckErrors(this.templateMatcher, true);
            }
            this.personIds.Clear();
            this.transactionIds.Clear();
            this.invalidTransactionIds.Clear();
        }

        /// <summary>
        /// The probe is created with the probe flag set and is not destroyed, so the caller owns
        /// idRecordHandle and must release it; every probe also uses up one person, transaction and
        /// sample id.
        /// </summary>
        public ResultList Identify(System.Drawing.Image image, out nint idRecordHandle, int maxResults, float maxThreshold, ResultList limitedList)
        {
            lock (IsolatedFace.IsolatedFaceLocker)
            {
                personIdCounter++;
                transactionIdCounter++;
                sampleIdCounter++;

                ulong personId = personIdCounter;
                ulong transactionId = transactionIdCounter;
                ulong sampleId = sampleIdCounter;

                nint probeIdRecordHandle = FbsIdRecordManaged.CreateIdRecord(templateCreator, image, personId, transactionId, sampleId, true);
                idRecordHandle = probeIdRecordHandle;
                return this.Identify(ref probeIdRecordHandle, false, maxResults, maxThreshold, limitedList);
            }
        }

        /// <summary>
        /// File variant: the probe is built from the file and destroyed after the search.
        /// </summary>
        public ResultList Identify(string fileName, int maxResults, float maxThreshold, ResultList limitedList)
        {
            lock (IsolatedFace.IsolatedFaceLocker)
            {
                personIdCounter++;
                transactionIdCounter++;
                sampleIdCounter++;

                ulong personId = personIdCounter;
                ulong transactionId = transactionIdCounter;
                ulong sampleId = sampleIdCounter;

                nint probeIdRecordHandle = FbsIdRecordManaged.CreateIdRecord(templateCreator, fileName, personId, transactionId, sampleId, true);
                return this.Identify(ref probeIdRecordHandle, true, maxResults, maxThreshold, limitedList);
            }
        }

        /// <summary>
        /// Image variant that destroys its probe, unlike the overload that hands the handle out.
        /// </summary>
        public ResultList Identify(System.Drawing.Image image, int maxResults, float maxThreshold, ResultList limitedList)
        {
            lock (IsolatedFace.IsolatedFaceLocker)
            {
                personIdCounter++;
                transactionIdCounter++;
                sampleIdCounter++;

                ulong personId = personIdCounter;
                ulong transactionId = transactionIdCounter;
                ulong sampleId = sampleIdCounter;

                nint probeIdRecordHandle = FbsIdRecordManaged.CreateIdRecord(templateCreator, image, personId, transactionId, sampleId, true);
                return this.Identify(ref probeIdRecordHandle, true, maxResults, maxThreshold, limitedList);
            }
        }

        /// <summary>
        /// Core search: it copies the matcher's configuration into a new probe descriptor, runs
        /// identification into a new result list, filters the matches into a managed ResultList,
        /// and releases the native objects in finally.
        /// </summary>
        public ResultList Identify(ref nint probeIdRecord, bool destroyIdRecord, int maxResults, float maxThreshold, ResultList limitedList)
        {

            lock (IsolatedFace.IsolatedFaceLocker)
            {

                nint verifyConfig = System.IntPtr.Zero;
                if (!FbsTemplateMatcherManaged.TemplateMatcherGetConfiguration(templateMatcher, ref verifyConfig))
                {
                    FbsException.CheckErrors(templateMatcher, true);
                }

                nint resultList = FbsResultListManaged.CreateResultList();
                nint probeDescriptor = FbsProbeDescriptorManaged.CreateProbeDescriptor();

                try
                {
                    // The descriptor gets the matcher's own configuration, so the probe is
                    // compared under the same settings the gallery was initialized with.
                    if (!FbsProbeDescriptorManaged.ProbeDescriptorSetConfiguration(probeDescriptor, ref verifyConfig))
                    {
                        FbsException.CheckErrors(probeDescriptor);
                    }

                    UInt32 callbackHandle = 0; // This application does not use this callback.

                    if (!FbsTemplateMatcherManaged.TemplateMatcherIdentify(templateMatcher, probeIdRecord, probeDescriptor, resultList, callbackHandle))
                    {
                        FbsException.CheckErrors(templateMatcher);
                    }

                    // The native count bounds the loop; maxResults can cut it shorter.
                    int numberOfMatches;
                    if (!FbsResultListManaged.ResultListNumberResults(resultList, out numberOfMatches))
                    {
                        FbsException.CheckErrors(resultList, true);
                    }

                    ResultList answer = new ResultList();

                    List<UInt64> limitCheck = new List<UInt64>();

                    // Looping stops at maxResults entries or at the first score below
                    // maxThreshold, so entries after that first low score are never examined.
                    for (UInt32 matchIndex = 0; matchIndex < numberOfMatches; matchIndex++)
                    {
                        if (matchIndex >= maxResults)
                        {
                            break;
                        }
                        int matchFound = 1;

                        UInt64 matchedPersonId;
                        Single score;

                        if (!FbsResultListManaged.ResultListGetScore(resultList, matchIndex, FbsModality.fbsModalityUnknownC, out score))
                        {
                            FbsException.CheckErrors(resultList, true);
                        }

                        if (!FbsResultListManaged.ResultListGetIds(resultList, matchIndex, out matchedPersonId, out UInt64 transactionId))
                        {
                            FbsException.CheckErrors(resultList, true);
                        }

                        if (matchFound != 0)
                        {
                            if (score < maxThreshold)
                            {
                                break;
                            }
                            else
                            {
                                bool addRecord = true;
                                // A match is dropped when its transaction was invalidated by a
                                // failed delete, or when a limitedList is given and does not
                                // contain the person.
                                if (this.invalidTransactionIds.Contains(transactionId))
                                {
                                    addRecord = false;
                                }
                                else if (limitedList != null && !limitedList.HasId(matchedPersonId))
                                {
                                    addRecord = false;
                                }
                                if (addRecord)
                                {
                                    answer.AddScore(matchedPersonId, transactionId, score, 0);
                                    // With maxThreshold at or below zero and a limitedList, each
                                    // person who scores a match is removed from the caller's
                                    // limitedList, so the caller's object is changed by this call.
                                    if (maxThreshold <= 0 && limitedList != null)
                                    {
                                        limitedList.RemoveAllPerson(matchedPersonId);
                                    }
                                }
                            }
                        }
                    }

                    // Whatever stays in limitedList is then appended with score 0 and its numRods;
                    // with A, B and C in the list and only A matching, the answer holds A with its
                    // score, then B and C at 0.
                    if (maxThreshold <= 0 && limitedList != null)
                    {
                        for (int limitIdx = 0; limitIdx < limitedList.Count; limitIdx++)
                        {
                            UInt64 matchedPersonId;
                            UInt64 transactionId;
                            string image;
                            Single score;
                            int numRods;
                            limitedList.GetScore(limitIdx, out matchedPersonId, out transactionId, out image, out score, out numRods);
                            answer.AddScore(matchedPersonId, transactionId, 0, numRods);
                        }
                    }

                    return answer;
                }
                finally
                {
                    // Cleanup runs on success and on exceptions: the probe is released only when
                    // requested, while the descriptor and the result list are always released.
                    if (destroyIdRecord)
                    {
                        if (!FbsIdRecordManaged.DestroyIdRecord(ref probeIdRecord))
                        {
                            FbsException.CheckErrors(probeIdRecord, true);
                        }
                    }

                    if (!FbsProbeDescriptorManaged.DestroyProbeDescriptor(ref probeDescriptor))
                    {
                        FbsException.CheckErrors(probeDescriptor);
                    }

                    if (!FbsResultListManaged.DestroyResultList(ref resultList))
                    {
                        FbsException.CheckErrors(resultList);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the person count from the native matcher; same query as ActualPersonCount.
        /// </summary>
        public int PersonCount
        {
            get
            {
                int answer;
                FbsTemplateMatcherManaged.TemplateMatcherGetNumberOfPersons(templateMatcher, out answer);
                return answer;
            }
        }

        public int IdRecordCount
        {
            get
            {
                int answer;
                FbsTemplateMatcherManaged.TemplateMatcherGetNumberOfIdRecords(templateMatcher, out answer);
                return answer;
            }
        }

        /// <summary>
        /// Smoke test that builds a one-thread gallery on first use, enrolls two images from a
        /// relative Data folder, identifies the first image with threshold 2 and up to 100 results,
        /// and returns one line per result plus the native counts.
        /// </summary>
        public static string TestGallery()
        {
            string answer = "";
            string errorMsg = "";
            if (Gallery.miniTestGallery == null)
            {
                // Enrollment happens only on the first call; later calls reuse the cached gallery
                // and only identify, so its counts stay the same between calls.
                Gallery.miniTestGallery = new Gallery(1);
                if (Gallery.miniTestGallery.AddIdRecord(@"Data\000001a.jpg", out errorMsg))
                {
                    answer += "Added \r\n    ";
                };
                if (Gallery.miniTestGallery.AddIdRecord(@"Data\000001b.jpg", out errorMsg))
                {
                    answer += "Added \r\n    ";
                };
            }

            Gallery testGallery = Gallery.miniTestGallery;
            ResultList results = testGallery.Identify(@"Data\000001a.jpg", 100, 2, null);

            if (results != null)
            {
                for (int i = 0; i < results.Count; i++)
                {
                    ulong PersonId;
                    ulong TransactionId;
                    string image;
                    float score;
                    int numRods;
                    results.GetScore(i, out PersonId, out TransactionId, out image, out score, out numRods);
                    answer += i.ToString() + ": id = " + PersonId.ToString() + ": tranasctionId = " + TransactionId.ToString() + ": score = " + score.ToString() + "\r\n";
                }
            }
            // Counts come from the native matcher, so they reflect what was actually accepted.
            answer += testGallery.PersonCount.ToString() + " Persons, " + testGallery.IdRecordCount.ToString() + " ID Records";

            return answer;
        }

    }

    /// <summary>
    /// P/Invoke bindings for the native verifier in FoundationBridge.dll; each bool return reports
    /// whether the native call succeeded, and the handle passed to DestroyVerifier is given by ref.
    /// </summary>
    public class FbsVerifierManaged
    {
        [System.Runtime.InteropServices.DllImport("FoundationBridge.dll", EntryPoint = "fbsCreateVerifier")]
        public static extern nint CreateVerifier();

        [System.Runtime.InteropServices.DllImport("FoundationBridge.dll", EntryPoint = "fbsDestroyVerifier")]
        public static extern bool DestroyVerifier(ref nint FbsVerifierHandle);

        [System.Runtime.InteropServices.DllImport("FoundationBridge.dll", EntryPoint = "fbsVerifierInit")]
        public static extern bool VerifierInit(nint FbsVerifierHandle, string id);

        [System.Runtime.InteropServices.DllImport("FoundationBridge.dll", EntryPoint = "fbsVerifierVerify")]
        public static extern bool VerifierVerify(nint FbsVerifierHandle, nint FbsIdRecordHandleProbe, nint FbsIdRecordHandleGallery, nint FbsResultListHandle, UInt32 threadIndexA);

    }

    public class FRUtilMethods
    {
        /// <summary>
        /// Splits by byte layout through BitConverter: on a little-endian machine bytes 0–3 form
        /// the low half, so 0x0000000100000002 gives high 1 and low 2.
        /// </summary>
        static public void SplitUInt64(UInt64 source, out UInt32 high, out UInt32 low)
        {
            byte[] vBytes = BitConverter.GetBytes(source);
            low = BitConverter.ToUInt32(vBytes, 0);
            high = BitConverter.ToUInt32(vBytes, 4);
        }
    }

    /// <summary>
    /// Owns one native IdRecord built from a list of images; it keeps its own copy of the image
    /// list but does not dispose those images.
    /// </summary>
    public class IdRecordHolder : IDisposable
    {
        protected System.Collections.Generic.List<System.Drawing.Image> images = new System.Collections.Generic.List<System.Drawing.Image>();

        protected nint idRecordHandle = System.IntPtr.Zero;
        public nint IdRecordHandle
        {
            get
            {
                return this.idRecordHandle;
            }
        }

        /// <summary>
        /// Write-only property that forwards straight to the native setter and passes any failure
        /// to CheckErrors.
        /// </summary>
        public ulong PersonId
        {
            set
            {
                if (!FbsIdRecordManaged.IdRecordSetPersonId(this.idRecordHandle, value))
                {
                    FbsException.CheckErrors(this.idRecordHandle, true);
                }
            }
        }

        /// <summary>
        /// Write-only transaction id setter, with the same error path as PersonId.
        /// </summary>
        public ulong TransactionId
        {
            set
            {
                if (!FbsIdRecordManaged.IdRecordSetTransactionId(this.idRecordHandle, value))
                {
                    FbsException.CheckErrors(this.idRecordHandle, true);
                }
            }
        }

        /// <summary>
        /// Person and transaction ids arrive as uint and are widened to ulong, so ids above 32 bits
        /// cannot be set through this constructor.
        /// </summary>
        public IdRecordHolder(nint templateCreator, System.Collections.Generic.List<System.Drawing.Image> images, uint personId, uint transactionId, ulong sampleId, bool isProbe)
        {
            this.images.AddRange(images);
            this.idRecordHandle = FbsIdRecordManaged.CreateIdRecord(templateCreator, images,
                (ulong)personId, (ulong)transactionId, (ulong)sampleId, isProbe);
        }

        /// <summary>
        /// Dispose(false) skips the destroy branch, so only an explicit Dispose releases the native
        /// record.
        /// </summary>
        ~IdRecordHolder()
        {
            this.Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The handle is reset to zero after destruction, so a second Dispose finds nothing to
            // destroy and does nothing.
            if (disposing && this.idRecordHandle != System.IntPtr.Zero)
            {
                if (!FbsIdRecordManaged.DestroyIdRecord(ref this.idRecordHandle))
                {
                    FbsException.CheckErrors(this.idRecordHandle, true);
                }
                this.idRecordHandle = System.IntPtr.Zero;
            }
        }
        public void Dispose()
        {
            // Explicit disposal releases the record, then tells the GC that the finalizer is no
            // longer needed.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
