/*
 * Finds one face in a System.Drawing image, crops it with a margin, and returns the crop with five
 * landmark points measured from the crop's top-left corner. A second, static step can warp such a
 * crop to a square so the landmarks land on fixed eye or five-point targets. A single lazily built
 * instance looks for a YuNet ONNX model and a Haar cascade file once, at construction. Each
 * detection call copies the input into a 24-bit bitmap, runs OpenCV through Emgu, picks one face,
 * and disposes its working objects. TryDetectFace puts a Haar attempt behind a local flag, then
 * runs YuNet and records the winning path in lock-guarded static counters. AlignFace5Landmarks
 * builds a 2x3 similarity matrix by hand before calling WarpAffine, and the debug image helpers
 * share a separate lock and one-time directory flags.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using GalnoBex.Logging;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Emgu.CV.Dnn;
using Microsoft.Extensions.Logging;

namespace Alravik.VisualCasino.ManagedFR
{
    /// <summary>
    /// Light-weight managed face detector.
    /// Supports both Haar cascade and YuNet detection, with Haar cascade first and YuNet as fallback.
    /// </summary>
    internal sealed class ManagedFaceDetector : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safety mode runs the private constructor at most
        /// once, on the first read of Instance. The file search and its logging therefore happen
        /// once per process.
        /// </summary>
        private static readonly Lazy<ManagedFaceDetector> lazy = new Lazy<ManagedFaceDetector>(() => new ManagedFaceDetector());

        /// <summary>
        /// True when construction found at least one of the two model files. TryDetectFace returns
        /// false at once when this is false.
        /// </summary>
        private readonly bool available;
        /// <summary>
        /// Empty when construction found a model; otherwise it holds the warning text that was
        /// logged when neither file exists.
        /// </summary>
        private readonly string initializationError;
        /// <summary>
        /// Full path of the first YuNet ONNX file found, or null. A null or empty value makes
        /// TryDetectFaceYuNet return false before any OpenCV work.
        /// </summary>
        private readonly string modelPath;
        /// <summary>
        /// Full path of the first Haar cascade XML found, or null. TryDetectFaceHaar checks again
        /// that the file exists before each use.
        /// </summary>
        private readonly string haarCascadePath;
        private readonly bool haarAvailable;
        /// <summary>
        /// Debug crops and inputs go under the machine-wide application data folder. The path is
        /// computed once and fixed for the process.
        /// </summary>
        private static readonly string DebugDirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Alravik",
            "VisualCasino8",
            "debugDetectedImages");
        /// <summary>
        /// Serializes directory creation and PNG writes between threads that call the debug
        /// helpers.
        /// </summary>
        private static readonly object DebugIoLock = new object();
        /// <summary>
        /// Set once directory creation has been attempted, whether it worked or not, so a failure
        /// is not retried.
        /// </summary>
        private static bool debugDirectoryEnsured;
        private static bool debugDirectoryAvailable;
        /// <summary>
        /// This flag and the next one limit each kind of save failure to a single warning per
        /// process.
        /// </summary>
        private static bool debugSaveFailedLogged;
        private static bool debugInputSaveFailedLogged;
        
        // Detection statistics
        private static readonly object statsLock = new object();
        /// <summary>
        /// These counters are only read and written inside statsLock. The fallback counter counts
        /// YuNet successes after a Haar attempt; the direct counter counts YuNet successes with no
        /// Haar attempt.
        /// </summary>
        private static long haarSuccessCount = 0;
        private static long yunetFallbackCount = 0;
        private static long yunetDirectCount = 0;

        public static ManagedFaceDetector Instance => lazy.Value;
        
        /// <summary>
        /// Takes the Haar count and the sum of both YuNet counters as one snapshot under the lock,
        /// so a concurrent increment cannot land between the read and the reset. The tuple is built
        /// before the reset, so it still holds the old values. For example, haar=3, fallback=2 and
        /// direct=5 return (3, 7); with resetAfterRead set, all three counters then go back to
        /// zero.
        /// </summary>
        public static (long HaarSuccess, long YuNetTotal) GetStatistics(bool resetAfterRead = false)
        {
            lock (statsLock)
            {
                long yunetTotal = yunetFallbackCount + yunetDirectCount;
                var result = (haarSuccessCount, yunetTotal);
                if (resetAfterRead)
                {
                    haarSuccessCount = 0;
                    yunetFallbackCount = 0;
                    yunetDirectCount = 0;
                }
                return result;
            }
        }
        
        /// <summary>
        /// Clears all three counters under the same lock that TryDetectFace takes when it
        /// increments them.
        /// </summary>
        public static void ResetStatistics()
        {
            lock (statsLock)
            {
                haarSuccessCount = 0;
                yunetFallbackCount = 0;
                yunetDirectCount = 0;
            }
        }

        /// <summary>
        /// Looks for the Haar cascade first, then the YuNet model, and then settles availability.
        /// Either file alone is enough; only when both searches fail does the instance stay
        /// unavailable with initializationError set. No model is loaded here; each detection call
        /// opens the file it needs.
        /// </summary>
        private ManagedFaceDetector()
        {
            // Try to find Haar cascade
            this.haarCascadePath = ResolveHaarCascadePath();
            if (!string.IsNullOrEmpty(this.haarCascadePath))
            {
                this.haarAvailable = true;
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector), 
                    $"Haar cascade classifier found at '{this.haarCascadePath}'.", 
                    LogLevel.Information);
            }
            else
            {
                this.haarAvailable = false;
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector), 
                    "Haar cascade classifier not found. Will use YuNet only.", 
                    LogLevel.Debug);
            }

            // Try to find YuNet
            this.modelPath = ResolveModelPath();
            // No YuNet model was found, so the outcome now depends only on whether a cascade was
            // found.
            if (string.IsNullOrEmpty(this.modelPath))
            {
                if (!this.haarAvailable)
                {
                    this.initializationError = "ManagedFaceDetector: Neither Haar cascade nor YuNet ONNX model found. Place haarcascade_frontalface_default.xml or face_detection_yunet_2022mar.onnx in the ManagedFR or Models folder.";
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector), this.initializationError, LogLevel.Warning);
                    this.available = false;
                    // Returning here leaves available false, so every TryDetectFace call returns
                    // false at its first check.
                    return;
                }
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector), 
                    "YuNet ONNX model not found. Will use Haar cascade only.", 
                    LogLevel.Information);
                // A cascade alone still marks the detector available; whether the cascade is used
                // is decided per call in TryDetectFace.
                this.available = true;
                this.initializationError = string.Empty;
                return;
            }

            // At least one detector is available
            this.available = true;
            this.initializationError = string.Empty;
            ApplicationLogs.AddLog(nameof(ManagedFaceDetector), 
                $"Initialized face detector: Haar={(this.haarAvailable ? "available" : "not found")}, YuNet='{this.modelPath}'.", 
                LogLevel.Information);
        }

        public bool IsAvailable => this.available;

        /// <summary>
        /// Returns true with a cropped face and crop-relative landmarks, or false with detectedFace
        /// at its default, whose FaceImage is null. A false result covers an unavailable detector,
        /// a null image, no usable detection, and any exception in the detector methods, which
        /// catch and log instead of throwing.
        /// </summary>
        public bool TryDetectFace(Image image, out ManagedDetectedFace detectedFace)
        {
            detectedFace = default;
            // This is logged at debug level only; the caller sees just the false result.
            if (!this.available || image == null)
            {
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"TryDetectFace called but detector not available (available={this.available}, image={(image == null ? "null" : "not null")})", LogLevel.Debug);
                return false;
            }

            // The Haar branch below runs only when this local flag is true. While it is false,
            // haarAttempted stays false, and any YuNet success is counted as direct.
            bool useCascadeDetection = false; // Disabled - using YuNet only
            Console.WriteLine($"[ManagedFaceDetector] TryDetectFace image {image.Width}x{image.Height}");
            ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"TryDetectFace called for image {image.Width}x{image.Height}, haarAvailable={useCascadeDetection}, modelPath={(string.IsNullOrEmpty(this.modelPath) ? "null" : "available")}", LogLevel.Debug);

            bool haarAttempted = false;
            // Try Haar cascade first
            if (useCascadeDetection && !string.IsNullOrEmpty(this.haarCascadePath))
            {
                haarAttempted = true;
                // TryDetectFaceHaar returns false for a missing file, an empty result or an
                // exception, so a false here falls through to YuNet.
                if (this.TryDetectFaceHaar(image, out detectedFace))
                {
                    // The count is logged inside the lock, so the logged value matches this call's
                    // own increment.
                    lock (statsLock)
                    {
                        haarSuccessCount++;
                        ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"Haar cascade SUCCESS - Count incremented to {haarSuccessCount}", LogLevel.Debug);
                    }
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "Face detected using Haar cascade.", LogLevel.Debug);
                    return true;
                }
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "Haar cascade detection failed, trying YuNet...", LogLevel.Debug);
            }

            // Fall back to YuNet
            if (!string.IsNullOrEmpty(this.modelPath))
            {
                // On success, detectedFace already holds the YuNet crop; on failure,
                // TryDetectFaceYuNet has reset it to default.
                if (this.TryDetectFaceYuNet(image, out detectedFace))
                {
                    lock (statsLock)
                    {
                        // haarAttempted separates a YuNet success after a failed Haar try from one
                        // where Haar was never tried. GetStatistics reports the two as one sum.
                        if (haarAttempted)
                        {
                            yunetFallbackCount++;
                            ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"YuNet FALLBACK (Haar failed) - Count incremented to {yunetFallbackCount}", LogLevel.Debug);
                        }
                        else
                        {
                            yunetDirectCount++;
                            ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"YuNet DIRECT (Haar not available) - Count incremented to {yunetDirectCount}", LogLevel.Debug);
                        }
                    }
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "Face detected using YuNet.", LogLevel.Debug);
                    return true;
                }
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "YuNet detection failed.", LogLevel.Debug);
            }

            // No detection
            ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "No face detected with either Haar or YuNet. Image will be used as-is.", LogLevel.Debug);
            // Callers must check the return value, because the out value is then the default
            // struct with a null FaceImage.
            detectedFace = default;
            return false;
        }

        /// <summary>
        /// Attempts face detection using Haar cascade via OpenCV.
        /// </summary>
        internal bool TryDetectFaceHaar(Image image, out ManagedDetectedFace detectedFace)
        {
            // Runs an OpenCV Haar cascade on a grayscale copy, keeps the largest face, widens it
            // by 30 pixels per side, and crops it. Landmarks are not detected: they are fixed
            // fractions of the crop's width and height.
            detectedFace = default;
            
            // The file is read when detection runs, not at construction, so a file removed since
            // then yields false without touching OpenCV.
            if (string.IsNullOrEmpty(this.haarCascadePath) || !File.Exists(this.haarCascadePath))
            {
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "Haar cascade file not found: " + (this.haarCascadePath ?? "null"), LogLevel.Debug);
                return false;
            }

            ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"Attempting Haar detection on {image.Width}x{image.Height} image using cascade: {Path.GetFileName(this.haarCascadePath)}", LogLevel.Debug);

            // Declared outside the try so that finally can dispose it on every exit, including the
            // early returns inside the using blocks.
            Bitmap workingBitmap = null;
            try
            {
                // Ensure BGR24 format for OpenCV
                workingBitmap = CreateBgrBitmap(image);
                
                // Convert to grayscale for face detection
                using (var image2 = workingBitmap.ToImage<Bgr, Byte>())
                using (var gray = image2.Convert<Gray, Byte>())
                using (var faceDetector = new CascadeClassifier(this.haarCascadePath))
                {
                    // Fast path: Try once with standard parameters (no preprocessing needed for clear images)
                    var results = faceDetector.DetectMultiScale(gray, 1.25, 3, new Size(30, 30));
                    // DetectMultiScale makes one pass: each pyramid level is 1.25 times the last,
                    // a face needs at least 3 neighbouring hits, and faces under 30x30 are
                    // ignored. An empty result ends the attempt with no retry at other settings.
                    if (results == null || results.Length == 0)
                    {
                        ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"Haar cascade quick attempt failed (fast path - no preprocessing, single parameter set)", LogLevel.Debug);
                        return false;
                    }
                    
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"✓✓✓ Haar cascade SUCCESS! Detected {results.Length} face(s) (fast path: scale=1.25, neighbors=3, minSize=30x30)", LogLevel.Debug);

                    // Use the largest face detected
                    Rectangle bestFace = results[0];
                    // Faces are compared by width times height. The strict greater-than means that
                    // among faces of equal area the first one returned wins; for example, 80x80
                    // (6400) beats 100x60 (6000).
                    int bestArea = bestFace.Width * bestFace.Height;
                    for (int i = 1; i < results.Length; i++)
                    {
                        int area = results[i].Width * results[i].Height;
                        if (area > bestArea)
                        {
                            bestArea = area;
                            bestFace = results[i];
                        }
                    }
                    
                    // Expand the face rectangle slightly for better results
                    bestFace = ExpandRectangle(bestFace, 30);
                    // The expanded box can start outside the image; a face at (10,20,50,60)
                    // becomes left -20, top -10, right 90, bottom 110. Clamping to the working
                    // bitmap keeps the crop inside it before drawing.
                    bestFace = ClampRectangle(bestFace, workingBitmap.Width, workingBitmap.Height);
                    
                    // A Bitmap cannot be created with a zero or negative size, so a degenerate
                    // crop ends the attempt here.
                    if (bestFace.Width <= 0 || bestFace.Height <= 0)
                    {
                        return false;
                    }

                    // Approximate eye positions from face rectangle
                    var leftEye = new PointF(bestFace.Width * 0.35f, bestFace.Height * 0.33f);
                    // These points are relative to the crop's top-left corner, the same frame
                    // TryDetectFaceYuNet returns after its offset step. For a 100x120 crop, the
                    // left eye is (35, 39.6), the nose (50, 60) and the mouth corners (40, 80.4)
                    // and (60, 80.4).
                    var rightEye = new PointF(bestFace.Width * 0.65f, bestFace.Height * 0.33f);
                    var nose = new PointF(bestFace.Width * 0.5f, bestFace.Height * 0.5f);
                    var mouthLeft = new PointF(bestFace.Width * 0.4f, bestFace.Height * 0.67f);
                    var mouthRight = new PointF(bestFace.Width * 0.6f, bestFace.Height * 0.67f);

                    // Extract the face region
                    var faceBitmap = new Bitmap(bestFace.Width, bestFace.Height, PixelFormat.Format24bppRgb);
                    // Drawing the crop rectangle of the working bitmap into a new bitmap of the
                    // same size copies those pixels one to one. The new bitmap goes to the caller
                    // inside the result and is not disposed here.
                    using (var g = Graphics.FromImage(faceBitmap))
                    {
                        g.DrawImage(workingBitmap, new Rectangle(0, 0, bestFace.Width, bestFace.Height), bestFace, GraphicsUnit.Pixel);
                    }

                    detectedFace = new ManagedDetectedFace(faceBitmap, bestFace, leftEye, rightEye, nose, mouthLeft, mouthRight);
                    return true;
                }
            }
            catch (Exception exc)
            {
                // Any OpenCV or GDI+ error is logged at debug level and turned into a false
                // result, which lets TryDetectFace move on to YuNet.
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "TryDetectFaceHaar failed: " + exc.Message, LogLevel.Debug);
                detectedFace = default;
                return false;
            }
            finally
            {
                // This runs after the crop has been copied out, so disposing the working copy does
                // not affect the returned face image.
                workingBitmap?.Dispose();
            }
        }

        /// <summary>
        /// Attempts face detection using YuNet ONNX model via OpenCV DNN.
        /// </summary>
        public bool TryDetectFaceYuNet(Image image, out ManagedDetectedFace detectedFace)
        {
            // Runs the YuNet ONNX detector on a 24-bit copy of the image and keeps the
            // highest-scoring plausible detection. It then widens that box by 100 pixels per side,
            // clamps and crops it, and shifts the five landmarks so they are relative to the crop.
            // A new FaceDetectorYN is created for each call, with its input size set to this
            // image's dimensions.
            detectedFace = default;
            if (string.IsNullOrEmpty(this.modelPath))
            {
                return false;
            }

            Bitmap workingBitmap = null;
            try
            {
                // Ensure BGR24 format for OpenCV
                workingBitmap = CreateBgrBitmap(image);
                // The detector uses a score threshold of 0.4, a non-maximum suppression threshold
                // of 0.3, and keeps up to 5000 candidates, on the default backend and the CPU. All
                // four OpenCV objects are disposed when these using blocks are left.
                using (var image2 = workingBitmap.ToImage<Bgr, Byte>())
                using (Mat mat = image2.Mat)
                using (var faceDetector = new FaceDetectorYN(this.modelPath, string.Empty, new Size(mat.Width, mat.Height), 0.4f, 0.3f, 5000, Emgu.CV.Dnn.Backend.Default, Target.Cpu))
                using (var faces = new Mat())
                {
                    // Detect fills faces with one row per detected face. Zero rows means nothing
                    // passed the 0.4 score threshold.
                    faceDetector.Detect(mat, faces);
                    Console.WriteLine($"[ManagedFaceDetector] YuNet model={this.modelPath}, rows={faces.Rows}, cols={faces.Cols}");
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"YuNet detection output: rows={faces.Rows}, cols={faces.Cols}", LogLevel.Debug);
                    
                    if (faces.Rows <= 0)
                    {
                        Console.WriteLine("[ManagedFaceDetector] YuNet: No faces detected.");
                        ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "YuNet: No faces detected.", LogLevel.Debug);
                        return false;
                    }

                    // GetData returns the Mat contents as a managed array, cast here to float[,]
                    // with one row per detection.
                    float[,] outputArray = faces.GetData(true) as float[,];
                    int cols = outputArray.GetLength(1);
                    // The code reads fixed columns: 0 to 3 are the box x, y, width and height; 4
                    // to 13 are five x,y landmark pairs (left eye, right eye, nose, left mouth
                    // corner, right mouth corner); 14 is the score. Fewer than 15 columns would
                    // index out of range, so such output is rejected first.
                    if (cols < 15)
                    {
                        ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"Unexpected YuNet output dimension: {cols} columns (expected at least 15).", LogLevel.Warning);
                        return false;
                    }

                    // bestScore starts at zero and the comparison is strict, so a row with a zero
                    // or negative score is never chosen, and ties keep the earlier row.
                    int bestIndex = -1;
                    float bestScore = 0;
                    Rectangle bestBounds = Rectangle.Empty;
                    
                    // Log all detections with improved filtering
                    for (int i = 0; i < outputArray.GetLength(0); i++)
                    {
                        float confidence = outputArray[i, 14];
                        
                        // Box values are rounded to whole pixels; for example, an x of 12.6
                        // becomes 13.
                        var bounds = new Rectangle(
                            (int)Math.Round(outputArray[i, 0]),
                            (int)Math.Round(outputArray[i, 1]),
                            (int)Math.Round(outputArray[i, 2]),
                            (int)Math.Round(outputArray[i, 3]));
                        
                        string detectionLog = $"[ManagedFaceDetector] YuNet Detection {i}: score={confidence:F4}, rect={bounds}";
                        Console.WriteLine(detectionLog);
                        ApplicationLogs.AddLog(nameof(ManagedFaceDetector), detectionLog, LogLevel.Debug);

                        // Filter: skip tiny or unrealistic boxes
                        if (bounds.Width <= 1 || bounds.Height <= 1)
                        {
                            ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"Skipping detection {i} due to tiny bounds.", LogLevel.Debug);
                            continue;
                        }
                        
                        // Skip boxes extending too far beyond the image bounds
                        if (bounds.Right > workingBitmap.Width + 5 || 
                            bounds.Bottom > workingBitmap.Height + 5)
                        {
                            ApplicationLogs.AddLog(nameof(ManagedFaceDetector), $"Skipping detection {i} due to out-of-bounds rectangle {bounds}.", LogLevel.Debug);
                            continue;
                        }

                        // Only rows that passed both filters reach here: width and height above 1
                        // pixel, and right and bottom edges no more than 5 pixels past the image.
                        // Negative left or top values are not filtered out; the later clamp
                        // handles them.
                        if (confidence > bestScore)
                        {
                            bestScore = confidence;
                            bestIndex = i;
                            bestBounds = bounds;
                        }
                    }

                    // False here means every row was filtered out.
                    if (bestIndex < 0 || bestScore <= 0)
                    {
                        return false;
                    }

                    // Extract landmarks from best detection
                    var leftEye = new PointF(outputArray[bestIndex, 4], outputArray[bestIndex, 5]);
                    var rightEye = new PointF(outputArray[bestIndex, 6], outputArray[bestIndex, 7]);
                    var nose = new PointF(outputArray[bestIndex, 8], outputArray[bestIndex, 9]);
                    var mouthLeft = new PointF(outputArray[bestIndex, 10], outputArray[bestIndex, 11]);
                    var mouthRight = new PointF(outputArray[bestIndex, 12], outputArray[bestIndex, 13]);

                    // Detect landmark format: normalized (0-1) or absolute (>1)?
                    var faceBoxForNormalization = bestBounds; // Use original unexpanded for format detection
                    // If all four eye coordinates lie in [0,1], the landmarks are read as
                    // fractions of the unexpanded detection box and mapped to image pixels;
                    // otherwise they are taken as image pixels already. For example, a box at
                    // (100,50) sized 80x80 with a left eye of (0.3, 0.4) gives (124, 82). Only the
                    // eye values decide, but the nose and mouth values are converted with them.
                    bool landmarksAreNormalized = outputArray[bestIndex, 4] >= 0f && outputArray[bestIndex, 4] <= 1f &&
                                                   outputArray[bestIndex, 5] >= 0f && outputArray[bestIndex, 5] <= 1f &&
                                                   outputArray[bestIndex, 6] >= 0f && outputArray[bestIndex, 6] <= 1f &&
                                                   outputArray[bestIndex, 7] >= 0f && outputArray[bestIndex, 7] <= 1f;
                    
                    if (landmarksAreNormalized)
                    {
                        // Convert normalized to absolute: (normalized * faceBoxSize) + faceBoxOffset
                        // This must be done BEFORE face box expansion, since landmarks are relative to original box
                        leftEye = new PointF(
                            faceBoxForNormalization.X + outputArray[bestIndex, 4] * faceBoxForNormalization.Width,
                            faceBoxForNormalization.Y + outputArray[bestIndex, 5] * faceBoxForNormalization.Height);
                        rightEye = new PointF(
                            faceBoxForNormalization.X + outputArray[bestIndex, 6] * faceBoxForNormalization.Width,
                            faceBoxForNormalization.Y + outputArray[bestIndex, 7] * faceBoxForNormalization.Height);
                        nose = new PointF(
                            faceBoxForNormalization.X + outputArray[bestIndex, 8] * faceBoxForNormalization.Width,
                            faceBoxForNormalization.Y + outputArray[bestIndex, 9] * faceBoxForNormalization.Height);
                        mouthLeft = new PointF(
                            faceBoxForNormalization.X + outputArray[bestIndex, 10] * faceBoxForNormalization.Width,
                            faceBoxForNormalization.Y + outputArray[bestIndex, 11] * faceBoxForNormalization.Height);
                        mouthRight = new PointF(
                            faceBoxForNormalization.X + outputArray[bestIndex, 12] * faceBoxForNormalization.Width,
                            faceBoxForNormalization.Y + outputArray[bestIndex, 13] * faceBoxForNormalization.Height);
                    }
                    else
                    {
                        // Landmark coordinates are absolute - log warning
                        ApplicationLogs.AddLog(nameof(ManagedFaceDetector), 
                            $"WARNING: YuNet landmarks appear ABSOLUTE, but test shows they should be normalized!", 
                            LogLevel.Warning);
                    }

                    // Expand bounds
                    var expandedFace = ExpandRectangle(bestBounds, 100);
                    // The 100-pixel margin per side is then cut back to the image. For example, a
                    // box (120,90,60,70) in a 640x480 image expands to (20,-10)-(280,260) and
                    // clamps to (20,0)-(280,260), a 260x260 crop.
                    var clampedFace = ClampRectangle(expandedFace, workingBitmap.Width, workingBitmap.Height);

                    // Compare detected vs expanded vs clamped
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector), 
                        $"Face rectangle expansion: Original=({bestBounds.X},{bestBounds.Y},{bestBounds.Width}x{bestBounds.Height}), " +
                        $"Expanded=({expandedFace.X},{expandedFace.Y},{expandedFace.Width}x{expandedFace.Height}), " +
                        $"Clamped=({clampedFace.X},{clampedFace.Y},{clampedFace.Width}x{clampedFace.Height})", 
                        LogLevel.Debug);
                    
                    // A zero-sized crop cannot back a Bitmap, so the attempt ends here.
                    if (clampedFace.Width <= 0 || clampedFace.Height <= 0)
                    {
                        return false;
                    }

                    // Adjust landmark positions to clamped bounds
                    // Subtracting the clamped origin gives coordinates relative to the cropped face
                    var adjustedLeftEye = new PointF(
                        leftEye.X - clampedFace.X,
                        leftEye.Y - clampedFace.Y);
                    // Continuing the example above with the crop at (20,0), a left eye at
                    // (150,120) becomes (130,120). The points are not checked against the crop
                    // size and are returned as computed.
                    var adjustedRightEye = new PointF(
                        rightEye.X - clampedFace.X,
                        rightEye.Y - clampedFace.Y);
                    var adjustedNose = new PointF(
                        nose.X - clampedFace.X,
                        nose.Y - clampedFace.Y);
                    var adjustedMouthLeft = new PointF(
                        mouthLeft.X - clampedFace.X,
                        mouthLeft.Y - clampedFace.Y);
                    var adjustedMouthRight = new PointF(
                        mouthRight.X - clampedFace.X,
                        mouthRight.Y - clampedFace.Y);

                    // Show where landmarks end up after adjustment
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector), 
                        $"YuNet landmarks - Original: L({leftEye.X:F1},{leftEye.Y:F1}) R({rightEye.X:F1},{rightEye.Y:F1}) N({nose.X:F1},{nose.Y:F1}) ML({mouthLeft.X:F1},{mouthLeft.Y:F1}) MR({mouthRight.X:F1},{mouthRight.Y:F1})", 
                        LogLevel.Debug);
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector), 
                        $"YuNet landmarks - Adjusted to bounds({clampedFace.X},{clampedFace.Y},{clampedFace.Width},{clampedFace.Height}): L({adjustedLeftEye.X:F1},{adjustedLeftEye.Y:F1}) R({adjustedRightEye.X:F1},{adjustedRightEye.Y:F1}) N({adjustedNose.X:F1},{adjustedNose.Y:F1}) ML({adjustedMouthLeft.X:F1},{adjustedMouthLeft.Y:F1}) MR({adjustedMouthRight.X:F1},{adjustedMouthRight.Y:F1})", 
                        LogLevel.Debug);

                    // Extract the face region
                    var faceBitmap = new Bitmap(clampedFace.Width, clampedFace.Height, PixelFormat.Format24bppRgb);
                    // The pixels are copied before finally disposes workingBitmap. The caller
                    // receives this bitmap, which it owns, together with clampedFace in
                    // input-image coordinates.
                    using (var g = Graphics.FromImage(faceBitmap))
                    {
                        g.DrawImage(workingBitmap, new Rectangle(0, 0, clampedFace.Width, clampedFace.Height), clampedFace, GraphicsUnit.Pixel);
                    }

                    detectedFace = new ManagedDetectedFace(faceBitmap, clampedFace, adjustedLeftEye, adjustedRightEye, adjustedNose, adjustedMouthLeft, adjustedMouthRight);
                    return true;
                }
            }
            catch (Exception exc)
            {
                // Logged at warning level. An exception anywhere above, including a model file
                // that fails to load, ends this attempt with false.
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "TryDetectFaceYuNet failed: " + exc.Message, LogLevel.Warning);
                detectedFace = default;
                return false;
            }
            finally
            {
                workingBitmap?.Dispose();
            }
        }

        /// <summary>
        /// Grows every side by expandPixels with no bounds check, so the result can start at
        /// negative coordinates. A (10,20,50,60) box grown by 30 becomes left -20, top -10, right
        /// 90, bottom 110, which is 110x120. Callers clamp afterwards.
        /// </summary>
        private static Rectangle ExpandRectangle(Rectangle rect, int expandPixels)
        {
            return Rectangle.FromLTRB(
                rect.Left - expandPixels,
                rect.Top - expandPixels,
                rect.Right + expandPixels,
                rect.Bottom + expandPixels);
        }

        /// <summary>
        /// Builds a new bitmap of the same size whose three channels each hold the weighted luma
        /// 0.299 R + 0.587 G + 0.114 B, computed per pixel through raw pointers. Both bitmaps are
        /// locked as 24-bit, three bytes per pixel in B, G, R order. For B=0, G=100, R=200 the sum
        /// is 59.8 + 58.7 = 118.5, which the byte cast truncates to 118.
        /// </summary>
        private static unsafe Bitmap ConvertToGrayscale(Bitmap source)
        {
            var grayscale = new Bitmap(source.Width, source.Height);
            
            BitmapData srcData = source.LockBits(
                new Rectangle(0, 0, source.Width, source.Height), 
                ImageLockMode.ReadOnly, 
                PixelFormat.Format24bppRgb);
            
            BitmapData gdata = grayscale.LockBits(
                new Rectangle(0, 0, grayscale.Width, grayscale.Height), 
                ImageLockMode.WriteOnly, 
                PixelFormat.Format24bppRgb);
            
            int bytesPerPixel = 3;
            byte* pSrc = (byte*)srcData.Scan0;
            byte* pDst = (byte*)gdata.Scan0;
            int srcStride = srcData.Stride;
            int dstStride = gdata.Stride;
            
            // Each row is reached through the stride, because GDI+ pads rows to a multiple of four
            // bytes; a 10-pixel row uses 30 bytes of a 32-byte stride.
            for (int y = 0; y < source.Height; y++)
            {
                byte* rowSrc = pSrc + (y * srcStride);
                byte* rowDst = pDst + (y * dstStride);
                
                for (int x = 0; x < source.Width; x++)
                {
                    int b = rowSrc[x * bytesPerPixel + 0];
                    int g = rowSrc[x * bytesPerPixel + 1];
                    int r = rowSrc[x * bytesPerPixel + 2];
                    
                    byte gray = (byte)(0.299 * r + 0.587 * g + 0.114 * b);
                    
                    rowDst[x * bytesPerPixel + 0] = gray;
                    rowDst[x * bytesPerPixel + 1] = gray;
                    rowDst[x * bytesPerPixel + 2] = gray;
                }
            }
            
            // Unlocking commits the written buffer to grayscale and releases the lock on source.
            // The caller owns the returned bitmap.
            source.UnlockBits(srcData);
            grayscale.UnlockBits(gdata);
            
            return grayscale;
        }

        /// <summary>
        /// Keeps left and top inside [0, size-1], and right and bottom at most the image size but
        /// at least one pixel past left or top. For a non-empty image the result is therefore at
        /// least 1x1 and inside the image. In a 64x64 image, (-20,10,100,100) becomes left 0, top
        /// 10, right 64, bottom 64, a 64x54 box; a box starting at x=200 shrinks to the last
        /// column, width 1.
        /// </summary>
        private static Rectangle ClampRectangle(Rectangle rect, int width, int height)
        {
            int left = Math.Max(0, Math.Min(rect.X, width - 1));
            int top = Math.Max(0, Math.Min(rect.Y, height - 1));
            int right = Math.Max(left + 1, Math.Min(rect.Right, width));
            int bottom = Math.Max(top + 1, Math.Min(rect.Bottom, height));
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        /// <summary>
        /// Adjusts a point from absolute coordinates to bounds-relative coordinates.
        /// Returns Empty if the point is outside the bounds.
        /// </summary>
        private static PointF AdjustPointToBounds(PointF point, Rectangle bounds)
        {
            // The edges count as inside. With bounds (20,0,260,260), the point (280,100) gives
            // (260,100) and is kept, while (281,100) gives PointF.Empty.
            float x = point.X - bounds.Left;
            float y = point.Y - bounds.Top;
            
            // Validate that adjusted point is within bounds
            if (x < 0 || x > bounds.Width || y < 0 || y > bounds.Height)
            {
                return PointF.Empty;
            }
            
            return new PointF(x, y);
        }

        /// <summary>
        /// Warps a face crop to an outputSize square with WarpAffine, using a similarity transform
        /// (rotation, uniform scale, translation). The transform maps the given landmarks, in the
        /// crop's pixel coordinates, onto fixed targets defined for 112x112 and scaled by
        /// outputSize/112. With useEyesOnly, the two eyes alone set the transform; otherwise all
        /// five points are fitted by least squares, and a failed fit retries with eyes only. A null
        /// matrix or any exception returns a plain resize of the input, and the caller disposes
        /// whichever bitmap comes back.
        /// </summary>
        public static Bitmap AlignFace5Landmarks(
            Bitmap faceImage, 
            PointF leftEye, 
            PointF rightEye, 
            PointF nose, 
            PointF mouthLeft, 
            PointF mouthRight,
            int outputSize = 112,
            bool useEyesOnly = true,
            ManagedFaceDetector detectorForCorrection = null)
        {
            // A null input throws before the try, so it is not turned into a resized copy like
            // other failures.
            if (faceImage == null)
            {
                throw new ArgumentNullException(nameof(faceImage));
            }

            try
            {
                using (var inputImage = faceImage.ToImage<Bgr, Byte>())
                {
                    Mat M;
                    
                    // Target eye positions for the 112x112 reference, scaled for the output size
                    var baseTargetLeftEye = new PointF(38.2946f, 51.6963f);
                    var baseTargetRightEye = new PointF(73.5318f, 51.5014f);
                    
                    if (useEyesOnly)
                    {
                        // Scale the target positions from 112x112 reference to actual output size
                        var targetLeftEye = baseTargetLeftEye;
                        var targetRightEye = baseTargetRightEye;
                        
                        // For example, an outputSize of 224 gives a scale of 2 and moves the left
                        // eye target to (76.5892, 103.3926); at 112 the base values are used
                        // unchanged.
                        if (outputSize != 112)
                        {
                            float scale = outputSize / 112.0f;
                            targetLeftEye = new PointF(
                                baseTargetLeftEye.X * scale,
                                baseTargetLeftEye.Y * scale);
                            targetRightEye = new PointF(
                                baseTargetRightEye.X * scale,
                                baseTargetRightEye.Y * scale);
                        }
                        
                        // This returns null when the two source eyes coincide, and the check after
                        // this branch catches that null.
                        M = EstimateTransformFromEyes(leftEye, rightEye, targetLeftEye, targetRightEye, outputSize);
                    }
                    else
                    {
                        // Standard ArcFace 5-point template - scale for output size
                        PointF[] baseTemplate = new PointF[] 
                        {
                            baseTargetLeftEye,      // Left eye
                            baseTargetRightEye,     // Right eye
                            new PointF(56.0252f, 71.7366f),  // Nose
                            new PointF(41.5493f, 92.3655f),  // Left mouth corner
                            new PointF(70.7299f, 92.2041f)   // Right mouth corner
                        };
                        
                        // Template and source points are paired by index, so the landmarks passed
                        // in must be in the order left eye, right eye, nose, left mouth corner,
                        // right mouth corner.
                        var scaledTemplate = baseTemplate;
                        if (outputSize != 112)
                        {
                            float scale = outputSize / 112.0f;
                            scaledTemplate = new PointF[5];
                            for (int i = 0; i < baseTemplate.Length; i++)
                            {
                                scaledTemplate[i] = new PointF(
                                    baseTemplate[i].X * scale,
                                    baseTemplate[i].Y * scale);
                            }
                        }
                        
                        M = EstimateSimilarityTransform(
                            new PointF[] { leftEye, rightEye, nose, mouthLeft, mouthRight },
                            scaledTemplate);
                        
                        if (M == null)
                        {
                            ApplicationLogs.AddLog(nameof(ManagedFaceDetector),
                                "5-landmark transform failed, falling back to eye-only",
                                LogLevel.Warning);
                            // The retry passes useEyesOnly as true, so it cannot recurse again.
                            // Its result, aligned or a resized copy, is returned directly, and
                            // inputImage is disposed on the way out.
                            return AlignFace5Landmarks(faceImage, leftEye, rightEye, nose, mouthLeft, mouthRight, 
                                outputSize, true, null);
                        }
                    }

                    // Only the eyes-only branch reaches this with M null. The fallback is a plain
                    // resize that ignores the landmarks.
                    if (M == null)
                    {
                        ApplicationLogs.AddLog(nameof(ManagedFaceDetector),
                            "AlignFace5Landmarks: Failed to compute eye transform. Returning resized copy.",
                            LogLevel.Warning);
                        return new Bitmap(faceImage, outputSize, outputSize);
                    }

                    // using (M) disposes the native matrix once warping is done, on both the
                    // normal and the exception path.
                    using (M)
                    {
                        // Log the actual matrix values for debugging
                        if (useEyesOnly)
                        {
                            // Reads the six floats of the 2x3 Cv32F matrix in row order from
                            // native memory and applies them to the source left eye. It logs where
                            // the eye lands against the scaled template position, and logs an
                            // error when the distance is over 2 pixels. This block only logs; the
                            // matrix is used unchanged.
                            float[] afterTrans = new float[6];
                            Marshal.Copy(M.DataPointer, afterTrans, 0, 6);
                            
                            // Extract landmark that we care about (left eye)
                            float testSrcX = leftEye.X;
                            float testSrcY = leftEye.Y;
                            float testDstX = afterTrans[0] * testSrcX + afterTrans[1] * testSrcY + afterTrans[2];
                            float testDstY = afterTrans[3] * testSrcX + afterTrans[4] * testSrcY + afterTrans[5];
                            
                            // Expected: left eye should map to target left eye position (38.2946, 51.6963) for 112x112
                            float expectedDstX = 38.2946f;
                            float expectedDstY = 51.6963f;
                            if (outputSize != 112)
                            {
                                float scale = outputSize / 112.0f;
                                expectedDstX *= scale;
                                expectedDstY *= scale;
                            }
                            
                            ApplicationLogs.AddLog(nameof(ManagedFaceDetector), 
                                $"Transform test: left eye ({testSrcX:F2},{testSrcY:F2}) -> " +
                                $"({testDstX:F2},{testDstY:F2}), expected ({expectedDstX:F2},{expectedDstY:F2})",
                                LogLevel.Debug);
                            
                            // Check if transformed point differs significantly from expected
                            float error = (float)Math.Sqrt(Math.Pow(testDstX - expectedDstX, 2) + Math.Pow(testDstY - expectedDstY, 2));
                            if (error > 2.0f)  // Allow 2 pixel error
                            {
                                ApplicationLogs.AddLog(nameof(ManagedFaceDetector),
                                    $"ERROR: Transform matrix left eye alignment wrong! Error={error:F2} pixels",
                                    LogLevel.Error);
                            }
                        }

                        // WarpAffine maps each output pixel back through the inverse of M and
                        // samples bilinearly. Pixels that fall outside the crop are filled with
                        // black, and the output is exactly outputSize on each side.
                        using (Mat warped = new Mat())
                        {
                            CvInvoke.WarpAffine(
                                inputImage,
                                warped,
                                M,
                                new Size(outputSize, outputSize),
                                Inter.Linear,
                                Warp.Default,
                                BorderType.Constant,
                                new MCvScalar(0, 0, 0));

                            // Convert BGR back to Bitmap
                            Bitmap alignedResult;
                            using (Image<Bgr, Byte> warpedImage = warped.ToImage<Bgr, Byte>(false))
                            {
                                alignedResult = warpedImage.ToBitmap();
                            }

                            return alignedResult;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any Emgu or GDI+ failure, including one in the recursive call, ends as a resize
                // of the unaligned input, so failures still yield a bitmap of the requested size.
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector),
                    "AlignFace5Landmarks: Error during alignment: " + exc.Message + ". Returning resized copy.",
                    LogLevel.Warning);
                return new Bitmap(faceImage, outputSize, outputSize);
            }
        }

        /// <summary>
        /// Closed-form least-squares similarity fit. Both point sets are centred, then dot (sum of
        /// dst·src) and cross (sum of src×dst) are accumulated over the centred pairs; a =
        /// dot/srcVariance and c = cross/srcVariance give scale times cosine and sine. Returns null
        /// for mismatched arrays, fewer than two points, or coincident source points. Example: src
        /// (0,0),(2,0) to dst (0,0),(4,0) gives dot 4, cross 0 and variance 2, so scale 2, rotation
        /// 0 and tx = ty = 0.
        /// </summary>
        private static Mat EstimateSimilarityTransform(PointF[] src, PointF[] dst)
        {
            if (src == null || dst == null || src.Length != dst.Length || src.Length < 2)
            {
                return null;
            }

            try
            {
                int n = src.Length;
                
                // Compute centroids
                float srcCentroidX = 0, srcCentroidY = 0;
                float dstCentroidX = 0, dstCentroidY = 0;
                
                for (int i = 0; i < n; i++)
                {
                    srcCentroidX += src[i].X;
                    srcCentroidY += src[i].Y;
                    dstCentroidX += dst[i].X;
                    dstCentroidY += dst[i].Y;
                }
                
                srcCentroidX /= n;
                srcCentroidY /= n;
                dstCentroidX /= n;
                dstCentroidY /= n;
                
                // Accumulate dot and cross terms plus source variance
                float dot = 0, cross = 0, srcVariance = 0;
                
                for (int i = 0; i < n; i++)
                {
                    float srcDx = src[i].X - srcCentroidX;
                    float srcDy = src[i].Y - srcCentroidY;
                    float dstDx = dst[i].X - dstCentroidX;
                    float dstDy = dst[i].Y - dstCentroidY;
                    
                    dot += dstDx * srcDx + dstDy * srcDy;
                    cross += srcDx * dstDy - srcDy * dstDx;
                    srcVariance += srcDx * srcDx + srcDy * srcDy;
                }
                
                // A spread near zero means every source point is the same, which leaves the scale
                // undefined. The null sends AlignFace5Landmarks to its eyes-only retry.
                if (srcVariance < 1e-10f)
                {
                    return null;
                }
                
                // Compute scale and rotation
                float scale = (float)Math.Sqrt((dot * dot + cross * cross) / (srcVariance * srcVariance));
                // cos0 and sin0 are dot and cross divided by their shared length, so cos0² + sin0²
                // = 1 and the rotation carries no scale of its own.
                float cos0 = dot / srcVariance / scale;
                float sin0 = cross / srcVariance / scale;
                
                // Build the full 2x3 affine transform matrix
                float a = scale * cos0;
                float c = scale * sin0;
                // The translation is chosen so the source centroid lands exactly on the
                // destination centroid after rotation and scale.
                float tx = dstCentroidX - (a * srcCentroidX - c * srcCentroidY);
                float ty = dstCentroidY - (c * srcCentroidX + a * srcCentroidY);
                
                // Create matrix
                Mat transform = new Mat(2, 3, DepthType.Cv32F, 1);
                // The values are in row-major order, matching OpenCV's 2x3 layout: a point (x,y)
                // maps to (a·x − c·y + tx, c·x + a·y + ty).
                float[] values = new float[]
                {
                    a, -c, tx,
                    c, a, ty
                };
                // The Mat is single-channel 32-bit float, 2x3, so its six values are contiguous
                // and Marshal.Copy can fill it directly. The caller disposes it.
                System.Runtime.InteropServices.Marshal.Copy(values, 0, transform.DataPointer, 6);
                
                return transform;
            }
            catch
            {
                // Any exception yields null, the same signal as degenerate input.
                return null;
            }
        }

        /// <summary>
        /// Builds the similarity transform from the eye pair alone. Rotation is the difference
        /// between the angles of the source and target eye-to-eye vectors, and scale is the ratio
        /// of their lengths. Example: source eyes (10,20),(30,20) and targets (40,50),(80,50) give
        /// rotation 0, scale 2, tx 20 and ty 0, so the left eye lands at (40,40), 10 pixels above
        /// its target. Returns null when the eyes are less than 1e-6 apart.
        /// </summary>
        private static Mat EstimateTransformFromEyes(
            PointF srcLeftEye, PointF srcRightEye, 
            PointF dstLeftEye, PointF dstRightEye, 
            int outputSize)
        {
            try
            {
                // Compute centers and distance
                float srcDx = srcRightEye.X - srcLeftEye.X;
                float srcDy = srcRightEye.Y - srcLeftEye.Y;
                float srcDist = (float)Math.Sqrt(srcDx * srcDx + srcDy * srcDy);

                float dstDx = dstRightEye.X - dstLeftEye.X;
                float dstDy = dstRightEye.Y - dstLeftEye.Y;
                float dstDist = (float)Math.Sqrt(dstDx * dstDx + dstDy * dstDy);

                // This check comes before dividing by srcDist; eyes at the same spot would make
                // the scale infinite and the angle meaningless.
                if (srcDist < 1e-6f) 
                {
                    return null;
                }

                // Compute angles
                float srcAngle = (float)Math.Atan2(srcDy, srcDx);
                float dstAngle = (float)Math.Atan2(dstDy, dstDx);

                // Atan2 returns angles in (-π, π], so the difference can exceed π in magnitude.
                // Cos and sin below are periodic, so the matrix comes out the same.
                float rotation = dstAngle - srcAngle;
                // Scale factor: ratio of destination distance to source distance
                float scale = dstDist / srcDist;

                float rotationDegrees = rotation * 180f / (float)Math.PI;
                
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector), 
                    $"Eye alignment: srcAngle={srcAngle * 180f / Math.PI:F2}°, dstAngle={dstAngle * 180f / Math.PI:F2}°, " +
                    $"rotation={rotationDegrees:F2}°, scale={scale:F3}",
                    LogLevel.Debug);

                // Build affine transform:
                // [ a  -b  tx ]
                // [ b   a  ty ]
                // where a = scale * cos(rotation), b = scale * sin(rotation)

                float cos = (float)Math.Cos(rotation);
                float sin = (float)Math.Sin(rotation);

                float a = scale * cos;
                float b = scale * sin;

                // Translate so source left eye maps to target left eye, shifted up by 10 pixels
                float tx = dstLeftEye.X - (a * srcLeftEye.X - b * srcLeftEye.Y);
                float ty = dstLeftEye.Y - (b * srcLeftEye.X + a * srcLeftEye.Y) - 10f;

                float[] data = new float[] {
                    a, -b, tx,
                    b, a, ty
                };

                Mat practicalMat = new Mat(2, 3, DepthType.Cv32F, 1);
                Marshal.Copy(data, 0, practicalMat.DataPointer, 6);

                // VERIFICATION: Compute where transform WOULD map the source eyes
                float verifyLeftX, verifyLeftY;
                // Both eyes are recomputed through the matrix and compared with their targets
                // moved up by 10. Only a left-eye error over 1 pixel on either axis triggers the
                // warning; the right-eye errors are logged only.
                float targetLeftY = dstLeftEye.Y - 10f;
                
                verifyLeftX = a * srcLeftEye.X - b * srcLeftEye.Y + tx;
                verifyLeftY = b * srcLeftEye.X + a * srcLeftEye.Y + ty;
                
                float verifyRightX = a * srcRightEye.X - b * srcRightEye.Y + tx;
                float verifyRightY = b * srcRightEye.X + a * srcRightEye.Y + ty;
                float targetRightY = dstRightEye.Y - 10f;
                
                float leftErrorX = Math.Abs(verifyLeftX - dstLeftEye.X);
                float leftErrorY = Math.Abs(verifyLeftY - targetLeftY);
                float rightErrorX = Math.Abs(verifyRightX - dstRightEye.X);
                float rightErrorY = Math.Abs(verifyRightY - targetRightY);
                
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector),
                    $"Transform matrix: [{a:F4}, {-b:F4}, {tx:F2}; {b:F4}, {a:F4}, {ty:F2}]",
                    LogLevel.Debug);
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector),
                    $"Left eye ({srcLeftEye.X:F2},{srcLeftEye.Y:F2}) -> ({verifyLeftX:F2},{verifyLeftY:F2}), " +
                    $"expected ({dstLeftEye.X:F2},{targetLeftY:F2}) [adjusted -10px], error=({leftErrorX:F2},{leftErrorY:F2})",
                    LogLevel.Debug);
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector),
                    $"Right eye ({srcRightEye.X:F2},{srcRightEye.Y:F2}) -> ({verifyRightX:F2},{verifyRightY:F2}), " +
                    $"expected ({dstRightEye.X:F2},{targetRightY:F2}) [adjusted -10px], error=({rightErrorX:F2},{rightErrorY:F2})",
                    LogLevel.Debug);
                
                if (leftErrorX > 1.0f || leftErrorY > 1.0f)
                {
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector),
                        "WARNING: Transform verification failed! Large error in left eye alignment.",
                        LogLevel.Warning);
                }

                // The caller owns the returned Mat; AlignFace5Landmarks disposes it through using.
                return practicalMat;
            }
            catch (Exception ex)
            {
                // Exceptions, such as a failed Mat allocation, are logged and reported as null.
                ApplicationLogs.AddLog(nameof(ManagedFaceDetector), 
                    "EstimateTransformFromEyes error: " + ex.Message, 
                    LogLevel.Warning);
                return null;
            }
        }

        /// <summary>
        /// Computes affine transformation matrix using 3 point correspondences.
        /// </summary>
        private static Matrix ComputeAffineTransform(PointF[] srcPoints, PointF[] dstPoints)
        {
            // Builds a System.Drawing Matrix from three point pairs. Only the vector from the
            // first point to the second sets scale and rotation, the centroids give the
            // translation steps, and the third points affect only the centroids. Throws
            // ArgumentException unless both arrays hold exactly three points.
            if (srcPoints == null || dstPoints == null || srcPoints.Length != 3 || dstPoints.Length != 3)
            {
                throw new ArgumentException("Affine transformation requires exactly 3 points");
            }

            // Compute centroids
            float srcCentroidX = (srcPoints[0].X + srcPoints[1].X + srcPoints[2].X) / 3.0f;
            float srcCentroidY = (srcPoints[0].Y + srcPoints[1].Y + srcPoints[2].Y) / 3.0f;
            float dstCentroidX = (dstPoints[0].X + dstPoints[1].X + dstPoints[2].X) / 3.0f;
            float dstCentroidY = (dstPoints[0].Y + dstPoints[1].Y + dstPoints[2].Y) / 3.0f;

            // Compute scale
            float srcDx = srcPoints[1].X - srcPoints[0].X;
            float srcDy = srcPoints[1].Y - srcPoints[0].Y;
            float srcDist = (float)Math.Sqrt(srcDx * srcDx + srcDy * srcDy);

            float dstDx = dstPoints[1].X - dstPoints[0].X;
            float dstDy = dstPoints[1].Y - dstPoints[0].Y;
            float dstDist = (float)Math.Sqrt(dstDx * dstDx + dstDy * dstDy);

            float scale = dstDist / srcDist;

            // Compute angle
            float srcAngle = (float)Math.Atan2(srcDy, srcDx);
            float dstAngle = (float)Math.Atan2(dstDy, dstDx);
            float rotation = dstAngle - srcAngle;

            // Build affine matrix using System.Drawing.Drawing2D.Matrix
            var affineMatrix = new Matrix();
            affineMatrix.Translate(-srcCentroidX, -srcCentroidY);
            affineMatrix.Rotate(rotation * 180f / (float)Math.PI);
            affineMatrix.Scale(scale, scale);
            affineMatrix.Translate(dstCentroidX, dstCentroidY);

            return affineMatrix;
        }

        /// <summary>
        /// Writes a face crop as a PNG named from the current UTC time to the millisecond plus the
        /// bounds, such as face_&lt;timestamp&gt;_20_0_260x260.png, under the debug directory. It
        /// returns at once for a null bitmap or when the directory could not be created. Save
        /// errors are caught, and only the first one is logged.
        /// </summary>
        private static void SaveDebugFace(Bitmap faceBitmap, Rectangle bounds, PointF leftEye, PointF rightEye, PointF mouth)
        {
            if (faceBitmap == null)
            {
                return;
            }

            // The directory is created at most once per process; after that,
            // debugDirectoryAvailable decides every save.
            EnsureDebugDirectory();
            if (!debugDirectoryAvailable)
            {
                return;
            }

            string fileName = $"face_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{bounds.Left}_{bounds.Top}_{bounds.Width}x{bounds.Height}.png";
            string filePath = Path.Combine(DebugDirectoryPath, fileName);

            try
            {
                // Writes are serialized on DebugIoLock, the same lock EnsureDebugDirectory takes.
                lock (DebugIoLock)
                {
                    faceBitmap.Save(filePath, ImageFormat.Png);
                }
            }
            catch (Exception exc)
            {
                if (!debugSaveFailedLogged)
                {
                    debugSaveFailedLogged = true;
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "SaveDebugFace failed: " + exc.Message, LogLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Uses the same scheme as SaveDebugFace for a whole input image, saved as
        /// input_&lt;timestamp&gt;.png with its own one-time failure flag.
        /// </summary>
        private static void SaveDebugInputImage(Image image)
        {
            if (image == null)
            {
                return;
            }

            EnsureDebugDirectory();
            if (!debugDirectoryAvailable)
            {
                return;
            }

            string fileName = $"input_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}.png";
            string filePath = Path.Combine(DebugDirectoryPath, fileName);

            try
            {
                lock (DebugIoLock)
                {
                    // The Image is drawn into a new Bitmap, which is saved and then disposed while
                    // the lock is still held.
                    using (var bitmap = new Bitmap(image))
                    {
                        bitmap.Save(filePath, ImageFormat.Png);
                    }
                }
            }
            catch (Exception exc)
            {
                if (!debugInputSaveFailedLogged)
                {
                    debugInputSaveFailedLogged = true;
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "SaveDebugInputImage failed: " + exc.Message, LogLevel.Warning);
                }
            }
        }

        /// <summary>
        /// Double-checked creation: the unlocked check skips the lock once the attempt is done, and
        /// the second check inside the lock stops a waiting thread from repeating it.
        /// Directory.CreateDirectory also succeeds when the folder already exists.
        /// </summary>
        private static void EnsureDebugDirectory()
        {
            if (debugDirectoryEnsured)
            {
                return;
            }

            lock (DebugIoLock)
            {
                if (debugDirectoryEnsured)
                {
                    return;
                }

                try
                {
                    Directory.CreateDirectory(DebugDirectoryPath);
                    debugDirectoryAvailable = true;
                }
                catch (Exception exc)
                {
                    debugDirectoryAvailable = false;
                    ApplicationLogs.AddLog(nameof(ManagedFaceDetector), "EnsureDebugDirectory failed: " + exc.Message, LogLevel.Warning);
                }
                finally
                {
                    // Set in finally so that a failed attempt is also final; later saves see
                    // debugDirectoryAvailable false and return without retrying.
                    debugDirectoryEnsured = true;
                }
            }
        }

        /// <summary>
        /// Redraws any Image into a new 24-bit bitmap of the same size. GDI+ stores this format as
        /// B, G, R bytes per pixel, the channel order the Emgu Bgr conversions expect, and palette
        /// or alpha formats become plain 24-bit colour. The caller disposes the returned bitmap.
        /// </summary>
        private static Bitmap CreateBgrBitmap(Image image)
        {
            var converted = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(converted))
            {
                // DrawImage with only a destination rectangle scales the whole source to fill it;
                // since the sizes match, pixels map one to one.
                graphics.DrawImage(image, new Rectangle(0, 0, converted.Width, converted.Height));
            }
            return converted;
        }

        /// <summary>
        /// Searches seven directories in order: the application base directory, the working
        /// directory, each of those with ManagedFR and Models subfolders, and a ManagedFR folder
        /// beside the base directory. In each one it tries three cascade filenames in order.
        /// Because the directory loop is the outer one, an alt cascade in the base directory wins
        /// over the default cascade in Models. Returns the full path of the first existing file, or
        /// null.
        /// </summary>
        private static string ResolveHaarCascadePath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string currentDir = Environment.CurrentDirectory;

            string[] candidates =
            {
                baseDir,
                Path.Combine(baseDir, "ManagedFR"),
                Path.Combine(baseDir, "Models"),
                currentDir,
                Path.Combine(currentDir, "ManagedFR"),
                Path.Combine(currentDir, "Models"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "ManagedFR")
            };

            string[] filenames = { "haarcascade_frontalface_default.xml", "haarcascade_frontalface_alt.xml", "haarcascade_frontalface_alt2.xml" };

            foreach (var candidate in candidates)
            {
                // Empty entries are skipped; combined with a filename, they would resolve against
                // the working directory.
                if (string.IsNullOrEmpty(candidate))
                {
                    continue;
                }

                foreach (var filename in filenames)
                {
                    // GetFullPath collapses the '..' segment, so the stored and logged path is
                    // absolute.
                    string fullCandidate = Path.GetFullPath(Path.Combine(candidate, filename));
                    if (File.Exists(fullCandidate))
                    {
                        return fullCandidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the same search as ResolveHaarCascadePath over the same directories, plus one fixed
        /// absolute folder checked last, trying three YuNet ONNX filenames per directory. The first
        /// existing file wins; otherwise the result is null.
        /// </summary>
        private static string ResolveModelPath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string currentDir = Environment.CurrentDirectory;

            string[] candidates =
            {
                baseDir,
                Path.Combine(baseDir, "ManagedFR"),
                Path.Combine(baseDir, "Models"),
                currentDir,
                Path.Combine(currentDir, "ManagedFR"),
                Path.Combine(currentDir, "Models"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "ManagedFR"),
                "C:\\Source\\Alravik\\face-detection-yunet-master"
            };

            string[] filenames = { "face_detection_yunet_2022mar.onnx", "face_detection_yunet_2023mar.onnx", "yunet-320x320.onnx" };

            foreach (var candidate in candidates)
            {
                if (string.IsNullOrEmpty(candidate))
                {
                    continue;
                }

                foreach (var filename in filenames)
                {
                    string fullCandidate = Path.GetFullPath(Path.Combine(candidate, filename));
                    if (File.Exists(fullCandidate))
                    {
                        return fullCandidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Holds one detection result. FaceImage is the cropped bitmap, Bounds is the crop
        /// rectangle in input-image pixels, and the landmark points are relative to the crop's
        /// top-left corner. The default value has a null FaceImage and every point at zero, which
        /// is what the detector hands back with a false result.
        /// </summary>
        public readonly struct ManagedDetectedFace
        {
            public ManagedDetectedFace(Bitmap faceImage, Rectangle bounds, PointF leftEye, PointF rightEye, PointF nose, PointF mouthLeft, PointF mouthRight)
            {
                this.FaceImage = faceImage;
                this.Bounds = bounds;
                this.LeftEye = leftEye;
                this.RightEye = rightEye;
                this.Nose = nose;
                this.MouthLeft = mouthLeft;
                this.MouthRight = mouthRight;
                // Mouth is the midpoint of the two corners; for example, (40,90) and (60,92) give
                // (50,91). It is computed once here, not on every read.
                this.Mouth = new PointF((mouthLeft.X + mouthRight.X) * 0.5f, (mouthLeft.Y + mouthRight.Y) * 0.5f);
            }

            /// <summary>
            /// The struct holds the bitmap reference without disposing it, so whoever receives the
            /// result must dispose FaceImage.
            /// </summary>
            public Bitmap FaceImage { get; }
            public Rectangle Bounds { get; }
            public PointF LeftEye { get; }
            public PointF RightEye { get; }
            public PointF Nose { get; }
            public PointF MouthLeft { get; }
            public PointF MouthRight { get; }
            public PointF Mouth { get; }
        }

        /// <summary>
        /// There is nothing to release: the instance keeps only paths and flags, and each detection
        /// creates and disposes its own OpenCV objects.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
