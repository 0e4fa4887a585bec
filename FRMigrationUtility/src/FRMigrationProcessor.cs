/*
 * Builds a zipped cache of face embeddings from template images in SQL Server and stores it as the
 * LocalFRCache row of SystemConfigurationBlobs. RunMigrationAsync drives the sequence: it
 * optionally deletes the existing row and loads metadata for eligible templates. It then fetches
 * image bytes in batches of 50, locates a face, computes an embedding through the shared gallery
 * and writes one .bin file per template into a common application-data directory. Finally it zips
 * the files belonging to this run's templates and uploads them. Counters are updated with
 * Interlocked from pool threads and read through Volatile for progress events, and every log line
 * goes to both the optional file logger and the LogMessage event.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alravik.VisualCasino.BL;
using Alravik.VisualCasino.ManagedFR;
using Microsoft.Data.SqlClient;

namespace FRMigrationUtility
{
    /// <summary>
    /// Per-run counters and the expected-file set live in instance fields that RunMigrationAsync
    /// resets or replaces, so overlapping runs on one instance would share them.
    /// </summary>
    public class FRMigrationProcessor
    {
        private readonly string _connectionString;
        /// <summary>
        /// Upper bound on the float count read from or written to a cache file; a header outside
        /// 1..250000 makes a read fail and a save do nothing, which keeps a corrupt header from
        /// allocating more than 250000 * 4 = 1,000,000 bytes.
        /// </summary>
        private const int MaxEmbeddingLength = 250000;

        /// <summary>
        /// Counts each record that reached the finally block without cancellation, whether it was
        /// loaded from cache, computed or failed.
        /// </summary>
        private int _processed;
        private int _success;
        private int _failed;
        /// <summary>
        /// Set from the metadata count and not cleared at run start, so progress raised before
        /// loading finishes still shows the previous run's total.
        /// </summary>
        private int _total;
        /// <summary>
        /// Holds the file names this run expects, each a GUID in "N" format (32 hex digits, no
        /// hyphens) plus ".bin"; the zip step uploads only files in this set, ignoring letter case.
        /// </summary>
        private HashSet<string> _expectedEmbeddingFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every use is null-conditional, so without a file logger only the events carry output.
        /// </summary>
        private readonly MigrationFileLogger? _fileLogger;

        /// <summary>
        /// Raised from inside Task.Run bodies, so handlers run on pool threads and must marshal to
        /// a UI thread themselves.
        /// </summary>
        public event EventHandler<ProgressEventArgs>? ProgressChanged;
        public event EventHandler<LogEventArgs>? LogMessage;

        public FRMigrationProcessor(string connectionString, MigrationFileLogger? fileLogger = null)
        {
            _connectionString = connectionString;
            _fileLogger = fileLogger;
        }

        /// <summary>
        /// Returns true only when a LocalFRCache row exists with a non-null blob; the token can
        /// stop the task from starting but does not interrupt a query already running.
        /// </summary>
        public async Task<bool> CheckCacheExistsAsync(CancellationToken ct)
        {
            return await Task.Run(() =>
            {
                using var conn = new SqlConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT COUNT(*) FROM SystemConfigurationBlobs 
                                    WHERE Name = 'LocalFRCache' AND Blob IS NOT NULL";
                // COUNT(*) returns a SQL int, so the unboxing cast to int matches the scalar's
                // type.
                var count = (int)cmd.ExecuteScalar();
                return count > 0;
            }, ct);
        }

        /// <summary>
        /// Steps must stay in this order: the directory exists before images are saved, any
        /// deletion happens before loading, and upload runs only after every batch. Cancellation
        /// throws out of ProcessImagesAsync, so nothing is uploaded, while .bin files already
        /// written stay on disk and are reused next run.
        /// </summary>
        public async Task RunMigrationAsync(CancellationToken ct, bool overwrite)
        {
            _processed = 0;
            _success = 0;
            _failed = 0;

            Directory.CreateDirectory(EmbeddingCacheDirectory);

            Log($"Using cache directory: {EmbeddingCacheDirectory}", Color.FromArgb(166, 173, 200));

            // Overwrite removes only the database row; local .bin files are kept and still reused
            // instead of recomputed.
            if (overwrite)
            {
                await DeleteExistingCacheAsync(ct);
            }

            Log("Loading images metadata from database...", Color.FromArgb(137, 180, 250));
            var faceMetas = await LoadFaceMetadataAsync(ct);
            _total = faceMetas.Count;
            // Built from the freshly loaded metadata so files left by templates that are no longer
            // eligible stay on disk but are never zipped.
            _expectedEmbeddingFiles = new HashSet<string>(faceMetas.Select(m => m.TemplateImageGuid.ToString("N") + ".bin"), StringComparer.OrdinalIgnoreCase);
            Log($"Found {_total} Images to process", Color.FromArgb(166, 227, 161));

            // Returning here leaves the database untouched unless overwrite already removed the
            // row.
            if (_total == 0)
            {
                Log("No Images found to process.", Color.FromArgb(249, 226, 175));
                return;
            }

            Log("Initializing face recognition gallery...", Color.FromArgb(137, 180, 250));
            // One gallery serves every record; each record's task is awaited before the next
            // starts, so ComputeEmbedding never runs concurrently.
            var gallery = new Gallery(1, 0.9f);
            Log("Gallery initialized successfully", Color.FromArgb(166, 227, 161));

            Log("Starting image processing...", Color.FromArgb(137, 180, 250));
            await ProcessImagesAsync(faceMetas, gallery, ct);

            Log("Zipping and uploading cache to database...", Color.FromArgb(137, 180, 250));
            await ZipAndUploadCacheAsync(ct, overwrite);

            Log($"Migration complete! Processed: {_processed}, Success: {_success}, Failed: {_failed}", Color.FromArgb(166, 227, 161));
        }

        /// <summary>
        /// Deletes every LocalFRCache row and logs only when at least one row was removed.
        /// </summary>
        private async Task DeleteExistingCacheAsync(CancellationToken ct)
        {
            await Task.Run(() =>
            {
                using var conn = new SqlConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM SystemConfigurationBlobs WHERE Name = 'LocalFRCache'";
                var rows = cmd.ExecuteNonQuery();
                if (rows > 0)
                {
                    Log("Deleted existing cache from database", Color.FromArgb(249, 226, 175));
                }
            }, ct);
        }

        /// <summary>
        /// Keeps only templates with an image over 30 bytes, for active persons whose category
        /// contains neither excluded text; NOLOCK reads skip waiting on writers' locks and may see
        /// uncommitted rows.
        /// </summary>
        private async Task<List<FaceMeta>> LoadFaceMetadataAsync(CancellationToken ct)
        {
            return await Task.Run(() =>
            {
                var faceMetas = new List<FaceMeta>();
                using var conn = new SqlConnection(_connectionString);
                conn.Open();

                using var cmd = new SqlCommand(@"
                    SELECT Persons.CreatedByCustomerID AS DatabaseID, Persons.PersonID, TemplateImages.TemplateImageGUID
                    FROM TemplateImages WITH(NOLOCK)
                    INNER JOIN Persons WITH(NOLOCK)
                        ON Persons.PersonGUID = TemplateImages.PersonGUID
                    WHERE 
                        DATALENGTH(TemplateImages.Image) > 30
                        AND Persons.IsActive <> 0
                        AND Persons.Category NOT LIKE '%Cheating Devices%'
                        AND Persons.Category NOT LIKE '%Deleted%'", conn);

                // Allows 300 seconds because the join scans every template image's length.
                cmd.CommandTimeout = 300;
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Throwing here disposes the reader and connection through their using
                    // declarations and faults the task with OperationCanceledException.
                    ct.ThrowIfCancellationRequested();
                    // A null creator column becomes DatabaseId 0 instead of throwing.
                    var databaseId = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                    var personId = reader.GetInt32(1);
                    var templateGuid = reader.GetGuid(2);

                    faceMetas.Add(new FaceMeta(databaseId, personId, templateGuid));
                }

                return faceMetas;
            }, ct);
        }

        /// <summary>
        /// Uses ceiling division into batches of 50: with 120 records, (120 + 49) / 50 = 3 batches
        /// at offsets 0, 50 and 100, the last taking Math.Min(50, 20) = 20. Each record runs on the
        /// pool but is awaited before the next, so records are handled one at a time.
        /// </summary>
        private async Task ProcessImagesAsync(List<FaceMeta> faceMetas, Gallery gallery, CancellationToken ct)
        {
            int batchCount = (faceMetas.Count + 50 - 1) / 50;
            int batchIndex = 0;

            while (batchIndex < batchCount)
            {
                ct.ThrowIfCancellationRequested();

                int offset = batchIndex * 50;
                int limit = Math.Min(50, faceMetas.Count - offset);
                var batch = faceMetas.GetRange(offset, limit);

                UpdateProgress($"Processing batch {batchIndex + 1}/{batchCount}...");

                // Only records whose image still qualifies come back, so skipped ones are never
                // counted and _processed can end below _total.
                var faceRecords = await LoadFaceImageBatchAsync(batch, ct);

                foreach (var record in faceRecords)
                {
                    ct.ThrowIfCancellationRequested();

                    // Passing ct makes this await throw TaskCanceledException without running the
                    // body once cancellation is requested.
                    await Task.Run(() =>
                    {
                        if (ct.IsCancellationRequested)
                            return;

                        try
                        {
                            // A readable cache file skips decoding and embedding entirely; it
                            // counts as a success and, through finally, as processed.
                            if (TryLoadEmbeddingFromCache(record.TemplateImageGuid, out var existingEmbedding))
                            {
                                if (!ct.IsCancellationRequested)
                                {
                                    Interlocked.Increment(ref _success);
                                    UpdateProgress($"Loaded cached embedding for {record.TemplateImageGuid}");
                                }
                                return;
                            }

                            // The stream stays open for the image's whole lifetime, as GDI+ images
                            // loaded from a stream require.
                            using var ms = new MemoryStream(record.Data, false);
                            using var originalImage = Image.FromStream(ms);

                            // Falls back to the whole image when no face is found, no image is
                            // produced, or detection throws.
                            Image imageToUse = originalImage;
                            bool ownerFrImage = false;

                            try
                            {
                                // A Bitmap copy is handed to face detection and disposed when this
                                // try block ends.
                                using var bitmap = new Bitmap(originalImage);

                                if (ImageAcquisitionData.LocateFaceFast(bitmap, out var isolatedFace))
                                {
                                    using (isolatedFace)
                                    {
                                        // The image returned by GetImage is treated as owned here
                                        // and disposed after the embedding is computed.
                                        var frImageRef = isolatedFace.ImageForFr;
                                        if (frImageRef != null)
                                        {
                                            var frImage = frImageRef.GetImage();
                                            if (frImage != null)
                                            {
                                                imageToUse = frImage;
                                                ownerFrImage = true;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A detection failure is logged but not counted as a failure; the
                                // embedding is still computed from the original image.
                                _fileLogger?.LogError($"Face detection failed for {record.TemplateImageGuid}", ex);
                                Log($"Face detection failed for {record.TemplateImageGuid}: {ex.Message}", Color.FromArgb(249, 226, 175));
                            }

                            if (ct.IsCancellationRequested)
                                return;

                            // Receives either the face image from detection or the full original
                            // image.
                            float[] embedding = gallery.ComputeEmbedding(imageToUse);

                            // Only the separate face image is disposed here; the original is
                            // disposed by its own using declaration.
                            if (ownerFrImage && !ReferenceEquals(imageToUse, originalImage))
                            {
                                imageToUse.Dispose();
                            }

                            if (ct.IsCancellationRequested)
                                return;

                            // A null or empty embedding counts as a failure. SaveEmbeddingToCache
                            // reports no outcome, so success is counted as soon as it returns.
                            if (embedding != null && embedding.Length > 0)
                            {
                                SaveEmbeddingToCache(record.TemplateImageGuid, embedding);
                                Interlocked.Increment(ref _success);
                            }
                            else
                            {
                                Interlocked.Increment(ref _failed);
                                _fileLogger?.Log($"Failed to compute embedding for {record.TemplateImageGuid} (null or empty embedding)", "ERROR");
                                Log($"Failed to compute embedding for {record.TemplateImageGuid}", Color.FromArgb(243, 139, 168));
                            }
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception ex)
                        {
                            // Errors raised after cancellation are neither counted nor logged.
                            if (!ct.IsCancellationRequested)
                            {
                                Interlocked.Increment(ref _failed);
                                _fileLogger?.LogError($"Error processing {record.TemplateImageGuid}", ex);
                                Log($"Error processing {record.TemplateImageGuid}: {ex.Message}", Color.FromArgb(243, 139, 168));
                            }
                        }
                        finally
                        {
                            // Runs for successes, failures and cache hits alike, so each finished
                            // record advances _processed once and raises one progress event.
                            if (!ct.IsCancellationRequested)
                            {
                                int currentProcessed = Interlocked.Increment(ref _processed);
                                UpdateProgress($"Processed {currentProcessed}/{_total} images");
                            }
                        }
                    }, ct).ConfigureAwait(false);
                }

                batchIndex++;
            }
        }

        private async Task<List<FaceRecord>> LoadFaceImageBatchAsync(List<FaceMeta> batch, CancellationToken ct)
        {
            return await Task.Run(() =>
            {
                var faceRecords = new List<FaceRecord>();
                using var conn = new SqlConnection(_connectionString);
                conn.Open();

                string guidList = string.Join(",", batch.Select((m, i) => $"@g{i}"));
                using var cmd = new SqlCommand($@"
                    SELECT TemplateImageGUID, Image 
                    FROM TemplateImages WITH(NOLOCK)
                    WHERE TemplateImageGUID IN ({guidList})
                        AND DATALENGTH(Image) > 30", conn);
                for (int i = 0; i < batch.Count; i++)
                    cmd.Parameters.Add($"@g{i}", SqlDbType.UniqueIdentifier).Value = batch[i].TemplateImageGuid;

                cmd.CommandTimeout = 120;
                // SequentialAccess streams each row's columns in order, so the GUID in column 0
                // must be read before the image bytes in column 1.
                using var reader = cmd.ExecuteReader(CommandBehavior.SequentialAccess);
                while (reader.Read())
                {
                    ct.ThrowIfCancellationRequested();
                    var guid = reader.GetGuid(0);
                    // A null buffer makes GetBytes return the column's total length, which sizes
                    // the array for the single full read that follows.
                    var dataLength = reader.GetBytes(1, 0, null, 0, 0);
                    var data = new byte[dataLength];
                    reader.GetBytes(1, 0, data, 0, (int)dataLength);

                    // Runs a linear search over at most 50 entries that maps each row back to its
                    // metadata; a GUID outside the batch is dropped.
                    var meta = batch.Find(m => m.TemplateImageGuid == guid);
                    if (meta != null)
                    {
                        faceRecords.Add(new FaceRecord(meta.DatabaseId, meta.PersonId, guid, data));
                    }
                }

                return faceRecords;
            }, ct);
        }

        /// <summary>
        /// Packs the top-level .bin files in the cache directory that belong to templates loaded for
        /// this run into one in-memory zip and stores it as the LocalFRCache blob. Files left by
        /// earlier runs are included only when their template was loaded for this run.
        /// </summary>
        private async Task ZipAndUploadCacheAsync(CancellationToken ct, bool overwrite)
        {
            await Task.Run(() =>
            {
                // The directory is created at run start, so this only triggers if it disappears
                // during the run.
                if (!Directory.Exists(EmbeddingCacheDirectory))
                {
                    Log("No cache directory to upload", Color.FromArgb(249, 226, 175));
                    return;
                }

                // Only files directly in the directory whose names are in this run's expected set
                // are packed; subfolders and other files are ignored.
                var embeddingFiles = Directory.GetFiles(EmbeddingCacheDirectory, "*.bin", SearchOption.TopDirectoryOnly)
                    .Where(f => _expectedEmbeddingFiles.Contains(Path.GetFileName(f)))
                    .ToArray();
                // Returning here leaves the database as it is, which after an overwrite means no
                // LocalFRCache row at all.
                if (embeddingFiles.Length == 0)
                {
                    Log("No embedding files to upload", Color.FromArgb(249, 226, 175));
                    return;
                }

                Log($"Zipping {embeddingFiles.Length} embedding files...", Color.FromArgb(166, 173, 200));

                byte[] zipData;
                using (var memoryStream = new MemoryStream())
                {
                    // leaveOpen is true so the memory stream survives the archive's disposal; the
                    // zip's central directory is written on that disposal, so ToArray must come
                    // after it.
                    using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                    {
                        foreach (var file in embeddingFiles)
                        {
                            ct.ThrowIfCancellationRequested();
                            // A file that cannot be read is logged and the loop moves on to the
                            // next file.
                            try
                            {
                                var entryName = Path.GetFileName(file);
                                var entry = archive.CreateEntry(entryName);
                                using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                                using var entryStream = entry.Open();
                                fileStream.CopyTo(entryStream);
                            }
                            catch (Exception ex)
                            {
                                _fileLogger?.LogError($"Failed to add {file} to zip", ex);
                                Log($"Failed to add {file} to zip: {ex.Message}", Color.FromArgb(243, 139, 168));
                            }
                        }
                    }
                    zipData = memoryStream.ToArray();
                }

                if (zipData.Length == 0)
                {
                    Log("Zip file is empty, not uploading", Color.FromArgb(249, 226, 175));
                    return;
                }

                Log($"Uploading {zipData.Length / 1024.0:N1} KB to database...", Color.FromArgb(166, 173, 200));

                using var conn = new SqlConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandTimeout = 300;

                // Overwrite updates an existing row or inserts a new one; otherwise the blob is
                // inserted only when no row exists yet.
                if (overwrite)
                {
                    cmd.CommandText = @"
                        IF EXISTS (SELECT 1 FROM SystemConfigurationBlobs WHERE Name = 'LocalFRCache')
                            UPDATE SystemConfigurationBlobs SET Blob = @Blob WHERE Name = 'LocalFRCache'
                        ELSE
                            INSERT INTO SystemConfigurationBlobs (Name, Blob) VALUES ('LocalFRCache', @Blob)";
                }
                else
                {
                    cmd.CommandText = @"
                        IF NOT EXISTS (SELECT 1 FROM SystemConfigurationBlobs WHERE Name = 'LocalFRCache')
                            INSERT INTO SystemConfigurationBlobs (Name, Blob) VALUES ('LocalFRCache', @Blob)";
                }

                var param = cmd.CreateParameter();
                param.ParameterName = "@Blob";
                param.SqlDbType = System.Data.SqlDbType.VarBinary;
                param.Value = zipData;
                cmd.Parameters.Add(param);

                // Returns 0 only when the non-overwrite branch found an existing row and skipped
                // the insert.
                var rows = cmd.ExecuteNonQuery();
                if (rows > 0)
                {
                    Log($"Successfully uploaded LocalFRCache ({zipData.Length / 1048576.0:N2} MB) to database", Color.FromArgb(166, 227, 161));
                }
                else
                {
                    Log("Cache already exists and overwrite not enabled", Color.FromArgb(249, 226, 175));
                }
            }, ct);
        }

        /// <summary>
        /// Shared by the load, save and zip steps; CommonApplicationData is machine-wide rather
        /// than per user.
        /// </summary>
        private static readonly string EmbeddingCacheDirectory =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Alravik",
                "VisualCasino8",
                "LocalFRCache");

        /// <summary>
        /// Reads a file written by SaveEmbeddingToCache: an Int32 count followed by that many
        /// Single values, so 512 floats take 4 + 512 * 4 = 2052 bytes. A missing file, a bad count
        /// or a truncated file returns false with a null embedding, which makes the caller
        /// recompute it.
        /// </summary>
        private static bool TryLoadEmbeddingFromCache(Guid templateImageGuid, out float[] embedding)
        {
            embedding = null!;

            if (!Directory.Exists(EmbeddingCacheDirectory))
                return false;

            var cacheFilePath = Path.Combine(EmbeddingCacheDirectory, templateImageGuid.ToString("N") + ".bin");

            if (!File.Exists(cacheFilePath))
                return false;

            try
            {
                using var fileStream = new FileStream(cacheFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(fileStream);

                int length = reader.ReadInt32();
                if (length <= 0 || length > MaxEmbeddingLength)
                    return false;

                var emb = new float[length];
                for (int i = 0; i < length; i++)
                    emb[i] = reader.ReadSingle();

                embedding = emb;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the count-then-floats layout that TryLoadEmbeddingFromCache reads.
        /// FileMode.Create truncates any earlier file, and every failure, including one while
        /// creating the directory, is silently ignored.
        /// </summary>
        private static void SaveEmbeddingToCache(Guid templateImageGuid, float[] embedding)
        {
            if (embedding == null || embedding.Length == 0 || embedding.Length > MaxEmbeddingLength)
                return;

            if (!Directory.Exists(EmbeddingCacheDirectory))
            {
                try
                {
                    Directory.CreateDirectory(EmbeddingCacheDirectory);
                }
                catch
                {
                    return;
                }
            }

            var cacheFilePath = Path.Combine(EmbeddingCacheDirectory, templateImageGuid.ToString("N") + ".bin");

            try
            {
                using var fileStream = new FileStream(cacheFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                using var writer = new BinaryWriter(fileStream);

                writer.Write(embedding.Length);
                foreach (var val in embedding)
                    writer.Write(val);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each counter is read separately with Volatile, so one event may combine values from
        /// slightly different moments. Both outputs run on the calling thread.
        /// </summary>
        private void UpdateProgress(string currentAction)
        {
            int processed = Volatile.Read(ref _processed);
            int success = Volatile.Read(ref _success);
            int failed = Volatile.Read(ref _failed);
            int total = Volatile.Read(ref _total);

            _fileLogger?.LogProgress(processed, total, success, failed, currentAction);

            ProgressChanged?.Invoke(this, new ProgressEventArgs
            {
                Processed = processed,
                Success = success,
                Failed = failed,
                Total = total,
                CurrentAction = currentAction
            });
        }

        /// <summary>
        /// Passes a null level to the file logger and the color only to LogMessage subscribers.
        /// </summary>
        private void Log(string message, Color color)
        {
            _fileLogger?.Log(message, null);
            LogMessage?.Invoke(this, new LogEventArgs { Message = message, Color = color });
        }
    }

    /// <summary>
    /// Carries a copy of the processor's counters taken when UpdateProgress ran, plus the text
    /// describing the current step.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public int Processed { get; set; }
        public int Success { get; set; }
        public int Failed { get; set; }
        public int Total { get; set; }
        public string CurrentAction { get; set; } = string.Empty;
    }

    /// <summary>
    /// Carries one log line and the display color the processor attached to it.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public string Message { get; set; } = string.Empty;
        public Color Color { get; set; }
    }
}
