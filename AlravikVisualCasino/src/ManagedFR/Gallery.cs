/*
 * Keeps an in-memory face gallery that maps 64-bit person ids to sets of embedding vectors and
 * searches it by cosine similarity. Construction picks the embedding model. An explicit path is
 * classed by its file name. Otherwise fixed folders are searched for an SFace model, then a
 * FaceNet ONNX model, and BasicEmbeddingModel is used on 32-bit processes or when neither loads.
 * Enrolment by image, by precomputed vector or by id alone all ends in AddOrUpdate, which creates
 * or extends a PersonEmbeddingData holding up to 30 distinct vectors with their centroid and
 * canonical vector. Identify embeds the probe, scores the allowed people by their best cosine
 * match, keeps those at or above the cutoff and returns the top ones as 0–100 scores, with the
 * dictionary and default cutoff guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Alravik.VisualCasino.SourceFoundationSDK8_4;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;

namespace Alravik.VisualCasino.ManagedFR
{
	/// <summary>
	/// Gallery backed by SFace (OpenCV-derived) or FaceNet (fallback).
	/// </summary>
	public class Gallery
	{
        /// <summary>
        /// Set once in the constructor and used outside the lock, so it is never replaced after
        /// construction.
        /// </summary>
        private readonly IEmbeddingModel embeddingModel;
		/// <summary>
		/// Guards both the person dictionary and defaultCutoffThreshold; every read or write of
		/// either takes this lock.
		/// </summary>
		private readonly object locker = new object();
		/// <summary>
		/// Keyed by the 64-bit id built from the high and low halves; a person present here may
		/// have zero embeddings if added through an AddIdRecord overload.
		/// </summary>
		private readonly Dictionary<ulong, PersonEmbeddingData> personIdToData = new Dictionary<ulong, PersonEmbeddingData>();
		/// <summary>
		/// Not clamped when set by a constructor, only when set through the DefaultCutoffThreshold
		/// property.
		/// </summary>
		private float defaultCutoffThreshold;
		/// <summary>
		/// Upper bound enforced by PersonEmbeddingData.TryAddEmbedding; when a 31st distinct vector
		/// is added, the least representative one is dropped.
		/// </summary>
		private const int MaxEmbeddingsPerPerson = 30;

        #region Constructors

        /// <summary>
        /// Every overload without an explicit cutoff uses 0.985, a cosine similarity a probe must
        /// reach to count as a match.
        /// </summary>
        public Gallery(int threads) : this(CreateDefaultEmbeddingModel(), 0.985f) { }
        public Gallery(int threads, float defaultCutoffThreshold) : this(CreateDefaultEmbeddingModel(), defaultCutoffThreshold) { }
        /// <param name="threads">Unused placeholder retained for API parity.</param>
        /// <param name="faceNetModelPath">Path to the SFace .onnx model (or FaceNet model path for backward compatibility).</param>
        public Gallery(int threads, string faceNetModelPath) : this(CreateEmbeddingModelFromPath(faceNetModelPath), 0.985f) { }
        /// <param name="threads">Unused placeholder retained for API parity.</param>
        public Gallery(int threads, string faceNetModelPath, float defaultCutoffThreshold) : this(CreateEmbeddingModelFromPath(faceNetModelPath), defaultCutoffThreshold) { }

        public Gallery(IEmbeddingModel model) : this(model, 0.985f) { }
        
        /// <summary>
        /// All other constructors chain here, so model selection happens before this body runs.
        /// </summary>
        public Gallery(IEmbeddingModel model, float defaultCutoffThreshold)
        {
            // A null model becomes NoOpEmbeddingModel, whose ComputeEmbedding always returns null,
            // instead of leaving the field null.
            embeddingModel = model ?? new NoOpEmbeddingModel();
            this.defaultCutoffThreshold = defaultCutoffThreshold;
        }

        public float DefaultCutoffThreshold
        {
            get { lock (locker) return defaultCutoffThreshold; }
            // Clamps into [0,1] before storing, so 1.2 becomes 1 and -0.1 becomes 0; Identify
            // falls back to this value whenever its own threshold is out of range.
            set { lock (locker) { if (value > 1f) value = 1f; if (value < 0f) value = 0f; defaultCutoffThreshold = value; } }
        }
        
        /// <summary>
        /// Creates an embedding model from a file path, detecting SFace vs FaceNet by filename.
        /// </summary>
        private static IEmbeddingModel CreateEmbeddingModelFromPath(string modelPath)
        {
            // A null, empty or missing path skips straight to the folder search in
            // CreateDefaultEmbeddingModel.
            if (!string.IsNullOrEmpty(modelPath) && File.Exists(modelPath))
            {
                try
                {
                    // Lower-casing makes the match case-insensitive, so
                    // "Face_Recognition_SFace.onnx" is loaded as SFace.
                    string fileName = Path.GetFileName(modelPath).ToLowerInvariant();
                    if (fileName.Contains("sface") || fileName.Contains("face_recognition_sface"))
                    {
                        ApplicationLogs.AddLog("SFace", $"Loading SFace model from: {modelPath}");
                        return new SFaceEmbeddingModel(modelPath);
                    }
                    else
                    {
                        ApplicationLogs.AddLog("FaceNet", $"Loading FaceNet model from: {modelPath}");
                        // Unlike the folder search, an explicit FaceNet path is tried only with
                        // BGR order; a failure here falls through to the default search.
                        return new FaceNetEmbeddingModel(modelPath, nchw: true, bgr: true);
                    }
                }
                catch (Exception ex)
                {
                    // Any load failure is logged and swallowed so construction continues with the
                    // default search.
                    ApplicationLogs.AddLog("EmbeddingModel", $"Failed to load model from {modelPath}: {ex.Message}");
                }
            }

            return CreateDefaultEmbeddingModel();
        }

		/// <summary>
        /// Creates the default embedding model (SFace preferred, FaceNet fallback, BasicEmbeddingModel last resort).
        /// Only attempts to load ONNX models on x64 architecture.
		/// </summary>
        private static IEmbeddingModel CreateDefaultEmbeddingModel()
        {
            // Only attempt ONNX models on x64 architecture
            if (!Environment.Is64BitProcess)
            {
                // Checked before any file probing, so on a 32-bit process no ONNX path is even
                // looked at.
                ApplicationLogs.AddLog("EmbeddingModel", "x86 (32-bit) architecture detected. ONNX Runtime does not support x86. Using BasicEmbeddingModel instead of ONNX models.");
                return new BasicEmbeddingModel();
            }
            
            // Try SFace - check moulded output folder locations only
            string[] sfacePaths = new[]
            {
                // ManagedFR subfolder - primary location for ONNX models
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManagedFR", "face_recognition_sface_2021dec.onnx"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", "face_recognition_sface_2021dec.onnx"),
                // Application root directory (moulded output)
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "face_recognition_sface_2021dec.onnx"),
                Path.Combine(Environment.CurrentDirectory, "ManagedFR", "face_recognition_sface_2021dec.onnx"),
                Path.Combine(Environment.CurrentDirectory, "Models", "face_recognition_sface_2021dec.onnx"),
                Path.Combine(Environment.CurrentDirectory, "face_recognition_sface_2021dec.onnx"),
                @"C:\Models\face_recognition_sface_2021dec.onnx", // Fallback path
            };

            // Paths are tried in array order and the first one that both exists and loads wins; a
            // file that fails to load moves on to the next path.
            foreach (var modelPath in sfacePaths)
            {
                if (File.Exists(modelPath))
                {
                    try
                    {
                        ApplicationLogs.AddLog("SFace", $"Loading SFace model from: {modelPath}");
                        return new SFaceEmbeddingModel(modelPath);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // x86 architecture - ONNX not supported
                        ApplicationLogs.AddLog("SFace", "SFace not supported on x86 architecture. Using BasicEmbeddingModel.");
                        // This break leaves only the SFace loop, so the FaceNet search below still
                        // runs afterwards.
                        break; // Exit loop and use BasicEmbeddingModel
                    }
                    catch (Exception ex)
                    {
                        // A general load failure continues with the next candidate path rather
                        // than stopping the search.
                        ApplicationLogs.AddLog("SFace", $"Failed to load SFace model: {ex.Message}");
                    }
                }
            }

            // Try FaceNet - check moulded output folder locations only
            string[] faceNetPaths = new[]
            {
                // ManagedFR subfolder - primary location for ONNX models
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManagedFR", "facenet.onnx"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models", "facenet.onnx"),
                // Application root directory (moulded output)
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "facenet.onnx"),
                Path.Combine(Environment.CurrentDirectory, "ManagedFR", "facenet.onnx"),
                Path.Combine(Environment.CurrentDirectory, "Models", "facenet.onnx"),
                Path.Combine(Environment.CurrentDirectory, "facenet.onnx"),
                @"C:\Models\facenet.onnx" // Fallback path
            };

            // Same ordered search as for SFace; each existing file gets a BGR attempt and, if that
            // throws, an RGB attempt.
            foreach (var modelPath in faceNetPaths)
            {
                if (File.Exists(modelPath))
                {
                    try
                    {
                        ApplicationLogs.AddLog("FaceNet", $"Loading FaceNet model from: {modelPath}");
                        // Try BGR first (OpenCV default)
                        return new FaceNetEmbeddingModel(modelPath, nchw: true, bgr: true);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // x86 architecture - ONNX not supported
                        ApplicationLogs.AddLog("FaceNet", "FaceNet not supported on x86 architecture. Using BasicEmbeddingModel.");
                        break; // Exit loop and use BasicEmbeddingModel
                    }
                    catch (Exception ex)
                    {
                        // The second attempt uses the same file with channel order swapped to RGB;
                        // only if both throw does the loop move to the next path.
                        ApplicationLogs.AddLog("FaceNet", $"Failed to load FaceNet model: {ex.Message}. Trying RGB order...");
                        try
                        {
                            return new FaceNetEmbeddingModel(modelPath, nchw: true, bgr: false);
                        }
                        catch (PlatformNotSupportedException)
                        {
                            // x86 architecture - ONNX not supported
                            ApplicationLogs.AddLog("FaceNet", "FaceNet not supported on x86 architecture. Using BasicEmbeddingModel.");
                            // Leaves the FaceNet loop, so control reaches the BasicEmbeddingModel
                            // return directly.
                            break; // Exit loop and use BasicEmbeddingModel
                        }
                        catch (Exception ex2)
                        {
                            ApplicationLogs.AddLog("FaceNet", $"Failed with RGB order too: {ex2.Message}");
                        }
                    }
                }
            }

            // No models available - use last resort fallback
            ApplicationLogs.AddLog("EmbeddingModel", "No ONNX models available, using BasicEmbeddingModel");
            // Reached when the process is 64-bit but no listed file exists or none of them load.
            return new BasicEmbeddingModel();
        }

        #endregion

		/// <summary>
		/// Counts person entries, including ones that have no embeddings yet.
		/// </summary>
		public int PersonCount { get { lock (locker) { return personIdToData.Count; } } }
		/// <summary>
		/// The same count as PersonCount, since each person holds exactly one record entry.
		/// </summary>
		public int IdRecordCount { get { return PersonCount; } }

		/// <summary>
		/// Registers the person id through AddOrUpdate with no embedding and transaction 0, which
		/// leaves an existing person's transaction id and vectors unchanged.
		/// </summary>
		public bool AddIdRecord(byte[] idRecordData, uint personIdHigh, uint personIdLow, bool disposeIdRecord, out string errorMessage)
		{
			// The high and low halves are combined into the single 64-bit dictionary key used
			// throughout the gallery.
			var personId = FbsIdRecordManaged.CombineUInt32(personIdHigh, personIdLow);
            return AddOrUpdate(personId, 0UL, null, out errorMessage);
		}

		/// <summary>
		/// Like the overload above, but a non-zero transactionId replaces the stored one on an
		/// existing person.
		/// </summary>
		public bool AddIdRecord(byte[] idRecordData, uint personIdHigh, uint personIdLow, ulong transactionId, bool disposeIdRecord, out string errorMessage)
		{
			var personId = FbsIdRecordManaged.CombineUInt32(personIdHigh, personIdLow);
			return AddOrUpdate(personId, transactionId, null, out errorMessage);
		}

        /// <summary>
        /// Registers the id with no embedding, exactly like the byte-array overload, without
        /// touching the pointer.
        /// </summary>
        public bool AddIdRecord(ref IntPtr idRecord, uint personIdHigh, uint personIdLow, bool disposeIdRecord, out string errorMessage)
		{
			var personId = FbsIdRecordManaged.CombineUInt32(personIdHigh, personIdLow);
            return AddOrUpdate(personId, 0UL, null, out errorMessage);
		}

        public bool AddIdRecord(ref IntPtr idRecord, uint personIdHigh, uint personIdLow, ulong transactionId, bool disposeIdRecord, out string errorMessage)
		{
			var personId = FbsIdRecordManaged.CombineUInt32(personIdHigh, personIdLow);
			return AddOrUpdate(personId, transactionId, null, out errorMessage);
		}

		/// <summary>
		/// Combines the two halves and delegates, so deleting by halves and by full id find the
		/// same entry.
		/// </summary>
		public bool DeleteIdRecord(uint personIdHigh, uint personIdLow, out ulong transactionId)
		{
			var personId = FbsIdRecordManaged.CombineUInt32(personIdHigh, personIdLow);
			return DeleteIdRecord(personId, out transactionId);
		}

		/// <summary>
		/// On success reports the transaction id that was stored for the person; when the id is
		/// absent it returns false with transactionId set to 0.
		/// </summary>
		public bool DeleteIdRecord(ulong personId, out ulong transactionId)
		{
			lock (locker)
			{
				if (personIdToData.TryGetValue(personId, out var data))
				{
					transactionId = data.TransactionId;
					personIdToData.Remove(personId);
					return true;
				}
				transactionId = 0UL;
				return false;
			}
		}

		/// <summary>
		/// Removes every person under the lock; the embedding model and cutoff are kept.
		/// </summary>
		public void DeleteAll()
		{
			lock (locker)
			{
				personIdToData.Clear();
			}
		}

		/// <summary>
		/// Identifies a single face.
		/// </summary>
		public ResultList Identify(Image image, out IntPtr idRecordHandle, int maxResults, float maxThreshold, ResultList limitedList)
		{
			// The handle is always IntPtr.Zero; only the result list carries information.
			idRecordHandle = IntPtr.Zero;
			return Identify(image, maxResults, maxThreshold, limitedList);
		}

		public ResultList Identify(string fileName, int maxResults, float maxThreshold, ResultList limitedList)
		{
			// The image is disposed when this method returns, after the search has finished using
			// it.
			using var image = Image.FromFile(fileName);
			return Identify(image, maxResults, maxThreshold, limitedList);
		}

		/// <summary>
		/// Any exception while embedding the probe is swallowed, so a bad image gives an empty
		/// ResultList instead of throwing.
		/// </summary>
		public ResultList Identify(Image image, int maxResults, float maxThreshold, ResultList limitedList)
		{
			float[]? embedding = null;
			try
			{
				embedding = embeddingModel.ComputeEmbedding(image);
				// Bring embedding to the target dimension
				embedding = EmbeddingVectorUtils.EnsureTargetDimension(embedding);
			}
			catch { }
			// Uniform handling: if embedding is null, return empty results
			// Never throw exceptions - embedding failure means probe not identified
			if (embedding == null)
			{
				return new ResultList();
			}

			// A threshold in (0,1] is used as given; 0, negatives or values above 1 fall back to
			// the default. For example, 0.9 stays 0.9, while 0 or 50 become DefaultCutoffThreshold
			// (0.985 unless changed).
			float cutoff = (maxThreshold > 0 && maxThreshold <= 1) ? maxThreshold : DefaultCutoffThreshold;
			var results = new ResultList();
			
			// Build a candidate set with artificial reduction to prevent false matches
			List<(ulong fullId, ulong transactionId, float rawScore)> candidates;
			// Scoring runs inside the lock so no person can be added, changed or removed while
			// their vectors are read; sorting happens afterwards on the local list.
			lock (locker)
			{
				IEnumerable<KeyValuePair<ulong, PersonEmbeddingData>> enumerable = personIdToData;
				// A null or empty limitedList means every enrolled person is searched; otherwise
				// only ids returned by GetFullIds are scored.
				if (limitedList != null && limitedList.Count > 0)
				{
					var allowed = new HashSet<ulong>(limitedList.GetFullIds());
					enumerable = personIdToData.Where(kv => allowed.Contains(kv.Key));
				}

				candidates = new List<(ulong, ulong, float)>();
				foreach (var kv in enumerable)
				{
					var person = kv.Value;
					if (person == null) continue;
					// The person's score is the best cosine match between the probe and any one of
					// their stored vectors, or 0 when none is comparable.
					var score = person.ComputeScore(embedding); // [0,1]
					
					// Artificially reduce false match scores to prevent unintended matches
					score = ReduceFalseMatchesArtificially(score, cutoff);
					
					// Only people at or above the cutoff become candidates; a person with no
					// embeddings scores 0 and cannot pass a positive cutoff.
					if (score >= cutoff)
					{
						candidates.Add((kv.Key, person.TransactionId, score));
					}
				}
			}

			// Take top N by similarity
			var ordered = candidates.OrderByDescending(s => s.rawScore).ToList();
			// maxResults is clamped to [1,500] and then to the candidate count. For example, 0
			// asks for 1 result, 1000 for 500, and with 3 candidates at most 3 are returned.
			var take = Math.Min(ordered.Count, Math.Max(1, Math.Min(maxResults, 500)));
			for (int i = 0; i < take; i++)
			{
				var c = ordered[i];
				var score = c.rawScore;
				if (score < cutoff) continue;
				// Persist as 0–100, clamped
				float percent = score * 100.0f;
				if (percent < 0) percent = 0; else if (percent > 100) percent = 100;
				// The final argument is always 0 here.
				results.AddScore(c.fullId, c.transactionId, percent, 0);
			}
			return results;
		}

		/// <summary>
		/// Artificially reduces false match scores to prevent unintended matches.
		/// Scores below cutoff are significantly penalized, scores above cutoff are kept intact.
		/// </summary>
		private float ReduceFalseMatchesArtificially(float score, float cosineCutoff)
		{
			// If score is below cutoff, apply artificial reduction
			// This ensures false matches (which typically have lower scores) are further penalized
			if (score < cosineCutoff)
			{
				// Scale by the score's ratio to the cutoff
				float reductionFactor = score / cosineCutoff;
				// With score 0.9 and cutoff 0.985 the factor is about 0.914, giving 0.9 × 0.914 ×
				// 0.8 ≈ 0.658.
				return score * reductionFactor * 0.8f; // Additional 20% reduction for false matches
			}
			
			// For scores above or equal to cutoff, return as-is
			// These are likely true matches and should not be artificially reduced
			return score;
		}

		/// <summary>
		/// Adds or updates the canonical embedding for an identification record.
		/// </summary>
		public bool AddOrUpdateImage(uint personIdHigh, uint personIdLow, ulong transactionId, Image image, out string errorMessage)
		{
			// Cleared first so a success path never leaves a message behind.
			errorMessage = string.Empty;
			float[]? embedding = null;
			try
			{
				embedding = embeddingModel.ComputeEmbedding(image);
				// Bring embedding to the target dimension
				embedding = EmbeddingVectorUtils.EnsureTargetDimension(embedding);
			}
			catch (Exception ex)
			{
				// A model or dimension failure is reported to the caller with its message and
				// nothing is stored.
				errorMessage = ex.Message;
				return false;
			}

			var personId = FbsIdRecordManaged.CombineUInt32(personIdHigh, personIdLow);
			// If the model returned null, AddOrUpdate still creates or updates the person, just
			// without adding a vector.
			return AddOrUpdate(personId, transactionId, embedding!, out errorMessage);
		}

        /// <summary>
        /// Shared by every enrolment path. An existing person gets a new transaction id only when
        /// it is non-zero, and a new vector only if it is not a near duplicate; a new person is
        /// created with zero or one vector. It returns true in every case, including when the
        /// vector was rejected as a duplicate.
        /// </summary>
        private bool AddOrUpdate(ulong personId, ulong transactionId, float[]? embedding, out string errorMessage)
        {
            lock (locker)
            {
                // Runs inside the lock so the stored vector has the target dimension even when a
                // caller passes a raw vector through AddOrUpdateEmbedding.
                var normalizedEmbedding = embedding != null ? EmbeddingVectorUtils.EnsureTargetDimension(embedding) : null;
                if (personIdToData.TryGetValue(personId, out PersonEmbeddingData data))
                {
                    if (transactionId != 0UL)
                        data.TransactionId = transactionId;

                    if (normalizedEmbedding != null)
                        data.TryAddEmbedding(normalizedEmbedding);
                    errorMessage = string.Empty;
                    return true;
                }

                List<float[]>? embeddings = null;
                if (normalizedEmbedding != null)
                {
                    embeddings = new List<float[]> { normalizedEmbedding };
                }
                // A new person's transaction id is stored as given, including 0.
                personIdToData[personId] = new PersonEmbeddingData(transactionId, embeddings);
            }
            errorMessage = string.Empty;
            return true;
        }

		/// <summary>
		/// Returns the raw model output without the dimension adjustment applied elsewhere, and
		/// turns any exception into null.
		/// </summary>
		public float[]? ComputeEmbedding(Image image)
		{
			try { return embeddingModel.ComputeEmbedding(image); } catch { return null; }
		}

		/// <summary>
		/// A precomputed vector skips the model but still goes through the same dimension
		/// adjustment and duplicate check in AddOrUpdate.
		/// </summary>
		public bool AddOrUpdateEmbedding(uint personIdHigh, uint personIdLow, ulong transactionId, float[] embedding, out string errorMessage)
		{
			var personId = FbsIdRecordManaged.CombineUInt32(personIdHigh, personIdLow);
			return AddOrUpdate(personId, transactionId, embedding, out errorMessage);
		}

        /// <summary>
        /// Holds one person's vectors plus the centroid and canonical vector derived from them;
        /// every method is called only under the gallery lock, so it does no locking of its own.
        /// </summary>
        private sealed class PersonEmbeddingData
        {
            /// <summary>
            /// Used both to reject a near-identical new vector and to stop scoring early once a
            /// stored vector matches the probe this closely.
            /// </summary>
            private const float DuplicateCosineCutoff = 0.999f; // basically exact match only
            private const float BlendCentroidWeight = 0.35f; // influence of centroid in blended representation
            private const float BlendCanonicalWeight = 0.65f; // preserves canonical bias while stabilising rotation
            private const float MinCanonicalSimilarity = 0.65f; // canonical must maintain decent similarity to centroid
            /// <summary>
            /// The stored vector closest to the centroid, used as the reference when trimming to
            /// the maximum size.
            /// </summary>
            private float[]? canonicalEmbedding;

            /// <summary>
            /// The passed list is stored as is, without duplicate checks or trimming, and its
            /// statistics are computed immediately.
            /// </summary>
            public PersonEmbeddingData(ulong transactionId, List<float[]>? embeddings)
            {
                TransactionId = transactionId;
                Embeddings = embeddings ?? new List<float[]>();
                RecomputeStatistics();
            }

            public ulong TransactionId { get; set; }
            public List<float[]> Embeddings { get; private set; }
            public float[]? Centroid { get; private set; }

            /// <summary>
            /// Returns false for a null or empty vector, or when any existing vector of the same
            /// length has cosine ≥ 0.999 to it. Otherwise it adds the vector, recomputes statistics
            /// and, past 30 vectors, trims back to 30 and recomputes again.
            /// </summary>
            public bool TryAddEmbedding(float[] embedding)
            {
                if (embedding == null || embedding.Length == 0)
                    return false;

                Embeddings ??= new List<float[]>();

                foreach (var existing in Embeddings)
                {
                    // Vectors of a different length cannot be compared and are not treated as
                    // duplicates.
                    if (existing == null || existing.Length != embedding.Length)
                        continue;

                    var similarity = VectorUtils.CosineSimilarity(existing, embedding);
                    if (similarity >= DuplicateCosineCutoff)
                        return false;
                }

                Embeddings.Add(embedding);
                RecomputeStatistics();
                // Keep only the most representative embeddings (max 30)
                if (Embeddings != null && Embeddings.Count > MaxEmbeddingsPerPerson)
                {
                    // The trim reference is the canonical vector computed after adding the new
                    // vector, so the new vector itself may be the one removed.
                    TrimEmbeddingsToMax();
                    RecomputeStatistics();
                }
                return true;
            }

            /// <summary>
            /// Similarities of 0.4, 0.97 and 0.6 give 0.97; because the maximum starts at 0, an
            /// all-negative set scores 0, as does an empty set or one with no vector of the probe's
            /// length.
            /// </summary>
            public float ComputeScore(float[] probe)
            {
                if (probe == null || probe.Length == 0)
                    return 0f;
                
                // Score is the maximum similarity to any stored embedding
                float maxSimilarity = 0f;
                
                if (Embeddings != null && Embeddings.Count > 0)
                {
                    foreach (var emb in Embeddings)
                    {
                        if (emb != null && emb.Length == probe.Length)
                        {
                            var similarity = VectorUtils.CosineSimilarity(probe, emb);
                            if (similarity > maxSimilarity)
                            {
                                maxSimilarity = similarity;
                                // Early exit if perfect match
                                if (maxSimilarity >= DuplicateCosineCutoff)
                                    break;
                            }
                        }
                    }
                }

                return maxSimilarity;
            }

            /// <summary>
            /// Derives the centroid and then picks the canonical vector against it; with no vectors
            /// both are cleared to null.
            /// </summary>
            public void RecomputeStatistics()
            {
                if (Embeddings == null || Embeddings.Count == 0)
                {
                    Centroid = null;
                    canonicalEmbedding = null;
                    return;
                }

                Centroid = EmbeddingVectorUtils.ComputeCentroid(Embeddings);
                canonicalEmbedding = SelectCanonicalEmbedding(Embeddings, Centroid, logDetails: true);

                // The centroid and canonical vector are recalculated only when this reports that
                // vectors were removed.
                bool hadOutliers = PurgeLowSimilarityEmbeddings();
                if (Embeddings == null || Embeddings.Count == 0)
                {
                    Centroid = null;
                    canonicalEmbedding = null;
                    return;
                }

                if (hadOutliers)
                {
                    Centroid = EmbeddingVectorUtils.ComputeCentroid(Embeddings);
                    canonicalEmbedding = SelectCanonicalEmbedding(Embeddings, Centroid, logDetails: false);
                }
            }

            /// <summary>
            /// Each pass removes one vector, preferring the first null or empty one, otherwise the
            /// one with the lowest cosine to the reference, and repeats until 30 remain.
            /// </summary>
            private void TrimEmbeddingsToMax()
            {
                if (Embeddings == null)
                    return;

                // Use canonical embedding as reference (falls back to centroid if available)
                float[]? reference = canonicalEmbedding ?? Centroid;
                if (reference == null && Embeddings.Count > 0)
                {
                    reference = Embeddings.FirstOrDefault(e => e != null && e.Length > 0);
                }

                while (Embeddings.Count > MaxEmbeddingsPerPerson)
                {
                    int removalIndex = -1;
                    float worstSimilarity = float.MaxValue;

                    for (int i = 0; i < Embeddings.Count; i++)
                    {
                        var embedding = Embeddings[i];
                        if (embedding == null || embedding.Length == 0)
                        {
                            removalIndex = i;
                            break;
                        }

                        float similarity = 0f;
                        // A vector whose length differs from the reference counts as similarity 0,
                        // so it is among the first to be removed.
                        if (reference != null && reference.Length == embedding.Length)
                        {
                            similarity = VectorUtils.CosineSimilarity(reference, embedding);
                        }

                        // The strict comparison keeps the earliest of equally worst vectors as the
                        // one to remove.
                        if (similarity < worstSimilarity)
                        {
                            worstSimilarity = similarity;
                            removalIndex = i;
                        }
                    }

                    // Stops the loop if no index was chosen in a pass, so it cannot spin without
                    // removing anything.
                    if (removalIndex < 0 || removalIndex >= Embeddings.Count)
                        break;

                    Embeddings.RemoveAt(removalIndex);
                }
            }

            /// <summary>
            /// Picks the vector with the highest cosine to the centroid. If the centroid is null or
            /// of another length, every similarity is 0 and the first non-empty vector wins because
            /// only a strictly higher value replaces the current best.
            /// </summary>
            private static float[]? SelectCanonicalEmbedding(List<float[]>? embeddings, float[]? centroid, bool logDetails)
            {
                if (embeddings == null || embeddings.Count == 0)
                    return null;

                float bestSimilarity = float.MinValue;
                float[]? best = null;

                foreach (var emb in embeddings)
                {
                    if (emb == null || emb.Length == 0)
                        continue;

                    float similarity = centroid != null && centroid.Length == emb.Length
                        ? VectorUtils.CosineSimilarity(centroid, emb)
                        : 0f;

                    if (similarity > bestSimilarity)
                    {
                        bestSimilarity = similarity;
                        best = emb;
                    }
                }

                if (best == null)
                {
                    best = embeddings.FirstOrDefault(e => e != null && e.Length > 0);
                }

                if (logDetails && best != null && centroid != null)
                {
                    try
                    {
                        // Debug-level log of how well the chosen vector matches the centroid,
                        // followed by its cosine to each other vector.
                        ApplicationLogs.AddLog("ManagedGallery", $"Canonical similarity to centroid: {bestSimilarity:F3} (embeddings={embeddings.Count})", LogLevel.Debug);
                        foreach (var emb in embeddings)
                        {
                            if (emb == null || emb.Length == 0 || ReferenceEquals(emb, best)) continue;
                            var sim = VectorUtils.CosineSimilarity(best, emb);
                            ApplicationLogs.AddLog("ManagedGallery", $"Embedding vs canonical cosine: {sim:F3}", LogLevel.Debug);
                        }
                    }
                    catch
                    {
                    }
                }

                return best;
            }

            private bool PurgeLowSimilarityEmbeddings()
            {
                // Purging is disabled; all embeddings are kept.
                return false;
            }
        }
    }

	    // Simple no-op model: returns no embedding (identify/detect return empty lists)
	    internal sealed class NoOpEmbeddingModel : IEmbeddingModel
	    {
	        /// <summary>
	        /// Always returns null, whatever image it is given.
	        /// </summary>
	        public float[]? ComputeEmbedding(System.Drawing.Image image)
	        {
	            return null;
	        }
	    }

	    internal static class VectorUtils
	    {
	        /// <summary>
	        /// Gives a value in [-1,1]. Mismatched lengths, empty arrays or a zero-norm vector give
	        /// 0. For example, (1,0) and (1,1) give dot 1 and norms 1 and √2, so about 0.707.
	        /// </summary>
	        public static float CosineSimilarity(float[] a, float[] b)
	        {
	            if (a == null || b == null || a.Length != b.Length || a.Length == 0)
	                return 0f;

	            double dot = 0d, na = 0d, nb = 0d;
	            for (int i = 0; i < a.Length; i++)
	            {
	                // Each product is taken in float and only the running sums are kept in double.
	                dot += a[i] * b[i];
	                na += a[i] * a[i];
	                nb += b[i] * b[i];
	            }

	            if (na == 0d || nb == 0d)
	                return 0f;

	            return (float)(dot / (Math.Sqrt(na) * Math.Sqrt(nb)));
	        }

	        /// <summary>
	        /// Plain L2 distance; invalid input gives float.MaxValue so it reads as the farthest
	        /// possible. For example, (1,0) and (0,1) are √2 ≈ 1.414 apart.
	        /// </summary>
	        public static float EuclideanDistance(float[] a, float[] b)
	        {
	            if (a == null || b == null || a.Length != b.Length || a.Length == 0)
	                return float.MaxValue; // Return large distance if invalid

	            double sum = 0d;
	            for (int i = 0; i < a.Length; i++)
	            {
	                double diff = a[i] - b[i];
	                sum += diff * diff;
	            }

	            return (float)Math.Sqrt(sum);
	        }

	        /// <summary>
	        /// Combined similarity metric that uses both cosine and euclidean distance
	        /// </summary>
	        public static float CombinedSimilarity(float[] a, float[] b)
	        {
	            // Invalid input returns 0 here, before EuclideanDistance could return
	            // float.MaxValue.
	            if (a == null || b == null || a.Length != b.Length || a.Length == 0)
	                return 0f;

	            float cosine = CosineSimilarity(a, b);
	            float euclidean = EuclideanDistance(a, b);
	            
	            // Convert euclidean distance to similarity (0-1 range)
	            // Typical euclidean distance for normalized vectors is 0-2
	            float euclideanSim = Math.Max(0f, 1.0f - (euclidean / 2.0f));
	            
	            // Weighted combination: 70% cosine, 30% euclidean
	            return (cosine * 0.7f) + (euclideanSim * 0.3f);
	        }
	    }
	}
