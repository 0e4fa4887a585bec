using System;
using System.Drawing;
using System.Linq;
using System.IO;
using GalnoBex.Logging;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Face;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace Alravik.VisualCasino.ManagedFR
{
    /// <summary>
    /// Combines seven component scores, each 0-100, into one weighted 0-100 quality value for the
    /// largest face given.
    /// </summary>
    public class FaceQualityScorer
    {
        private readonly CascadeClassifier _faceDetector;
        private readonly CascadeClassifier _eyeDetector;
        private readonly FacemarkLBF _facemark;

        // RetinaFace ONNX detector (preferred for robust face + landmark detection)
        private readonly RetinaFaceDetector _retinaDetector;
        private readonly bool _retinaAvailable;

        public static class ImageSizeQuality
        {
            /// <summary>
            /// Compute an image size quality score (0-100) based on the smallest
            /// image dimension. Very small images (for example, 13x13) receive a
            /// score of 0.
            /// </summary>
            /// <param name="widthPx">Image width in pixels.</param>
            /// <param name="heightPx">Image height in pixels.</param>
            /// <param name="minPx">Minimum recommended dimension. At or above this size score starts increasing.</param>
            /// <param name="maxPx">Dimension at which score saturates to 100.</param>
            public static int Score(int widthPx, int heightPx, int minPx = 50, int maxPx=50)
            {
                // With the default minPx equal to maxPx, any dimension below 50 scores 0 and all
                // others score 100. The interpolation below runs only when minPx <= minDimension <
                // maxPx, so its divisor is always positive. With minPx 50 and maxPx 100, a 75 px
                // side scores 50.
                if (widthPx <= 0 || heightPx <= 0)
                {
                    return 0;
                }

                int minDimension = Math.Min(widthPx, heightPx);

                if (minDimension < minPx) // Less than recommended minimum so very low score and basically definitely unusable for face recognition
                {
                    return 0;
                }

                if (minDimension >= maxPx) // Unlikely to be any larger than this score, saturate
                {
                    return 100;
                }

                double score = (double)(minDimension - minPx) / (maxPx - minPx) * 100.0;
                return Math.Min(Math.Max((int)Math.Round(score, MidpointRounding.AwayFromZero), 0), 100);
            }
        }

        /// <summary>
        /// Construction does not throw; failures are logged. If creating FacemarkLBF throws,
        /// RetinaFace loading is never attempted and _retinaAvailable stays false.
        /// </summary>
        public FaceQualityScorer()
        {
            try
            {
                FacemarkLBFParams facemarkParams = new FacemarkLBFParams();
                _facemark = new FacemarkLBF(facemarkParams);

                // Initialize RetinaFace model located next to the ManagedFR DLL if present
                try
                {
                    var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
                    var modelInBase = Path.Combine(baseDir, "retinaface-resnet50.onnx");
                    var modelInManaged = Path.Combine(baseDir, "ManagedFR", "retinaface-resnet50.onnx");
                    string? modelPath = null;

                    // The application base directory is checked before its ManagedFR subfolder,
                    // and the first file found is used.
                    if (File.Exists(modelInBase))
                    {
                        modelPath = modelInBase;
                    }
                    else if (File.Exists(modelInManaged))
                    {
                        modelPath = modelInManaged;
                    }

                    if (modelPath != null)
                    {
                        _retinaDetector = new RetinaFaceDetector(modelPath);
                        _retinaAvailable = true;
                        ApplicationLogs.AddLog(
                            "FaceQualityScorer",
                            $"RetinaFace detector initialized from '{modelPath}'.",
                            Microsoft.Extensions.Logging.LogLevel.Information);
                    }
                    else
                    {
                        _retinaAvailable = false;
                        ApplicationLogs.AddLog(
                            "FaceQualityScorer",
                            "RetinaFace model 'retinaface-resnet50.onnx' not found; FaceQualityScorer will fall back to Haar-based logic.",
                            Microsoft.Extensions.Logging.LogLevel.Warning);
                    }
                }
                catch (Exception exRetina)
                {
                    // The scorer is still built. The RetinaFace overload then finds no face and
                    // scores 0.
                    _retinaAvailable = false;
                    ApplicationLogs.AddLog(
                        "FaceQualityScorer",
                        $"Failed to initialize RetinaFace detector: {exRetina.Message}: {exRetina.StackTrace}",
                        Microsoft.Extensions.Logging.LogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("FaceQualityScorer Initialization", $"Exception : {ex.Message}: {ex.StackTrace}", Microsoft.Extensions.Logging.LogLevel.Error);
            }
        }

        public int ScoreFaceImage(Bitmap bitmap)
        {
            // Backwards-compatible overload: delegate and ignore landmark outputs.
            return ScoreFaceImage(bitmap, out _, out _);
        }

        /// <summary>
        /// Primary quality scoring entry point that uses RetinaFace
        /// detection and returns both the best face rectangle and the five
        /// RetinaFace landmarks (if available).
        /// </summary>
        public int ScoreFaceImage(Bitmap bitmap, out System.Drawing.Rectangle faceRect, out System.Drawing.PointF[] retinaLandmarks)
        {
            // Outputs are set first so they hold Empty and null on every path, including no
            // detection and exceptions.
            faceRect = System.Drawing.Rectangle.Empty;
            retinaLandmarks = null;

            try
            {
                // Prefer RetinaFace when available for face detection + landmarks
                System.Drawing.Rectangle[] faces = Array.Empty<System.Drawing.Rectangle>();
                System.Drawing.PointF[] lm = null;

                // RetinaFace is the only face source here. If it is unavailable or finds nothing,
                // faces stays empty and ScoreImage returns 0.
                if (_retinaAvailable && _retinaDetector != null)
                {
                    var best = _retinaDetector.DetectBestFace(bitmap, 0.001f);
                    if (best.HasValue)
                    {
                        faceRect = best.Value.Item1;
                        retinaLandmarks = best.Value.Item2;
                        faces = new[] { best.Value.Item1 };
                        lm = best.Value.Item2;
                    }
                }

                using (var image = bitmap.ToMat().ToImage<Bgr, byte>())
                {
                    // ScoreImage runs downstream using the RetinaFace-derived
                    // rectangle and landmarks; no further detection frameworks
                    // are involved.
                    return ScoreImage(faces, image, lm);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("FaceQualityScorer scoring detected face (RetinaFace)", $"Exception : {ex.Message}: {ex.StackTrace}", Microsoft.Extensions.Logging.LogLevel.Error);
            }

            // Reached only after a logged exception, and the result is then 0.
            return 0;
        }

        public int ScoreFaceImage(ref Bitmap bitmap, Rectangle[]? faces)
        {
            try
            {
                // A null faces array counts as empty and scores 0. Any exception is logged and
                // gives 0.
                using (var image = bitmap.ToMat().ToImage<Bgr, byte>())
                {
                    // Pure Emgu.CV implementation: operates directly on the
                    // caller-provided face rectangles without landmarks.
                    return ScoreImage(faces ?? Array.Empty<Rectangle>(), image, null);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("FaceQualityScorer scoring detected face", $"Exception : {ex.Message}: {ex.StackTrace}", Microsoft.Extensions.Logging.LogLevel.Error);
            }

            return 0;
        }

        public int ScoreFaceImage(string imagePath, Rectangle[]? faces)
        {
            try
            {
                Console.WriteLine($"Processing image: {imagePath}");
                // Same rules as the Bitmap overload: null faces score 0 and an exception gives
                // 0.
                using (var image = new Image<Bgr, byte>(imagePath))
                {
                    // Pure Emgu.CV implementation: operates directly on the
                    // provided face rectangles without landmarks.
                    return ScoreImage(faces ?? Array.Empty<Rectangle>(), image, null);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error processing image: " + ex.Message);
                return 0;
            }
        }

        private int ScoreImage(Rectangle[] faces, Image<Bgr, byte> image, PointF[]? retinaLandmarks)
        {
            // Gray copy of the whole picture and of just the face itself.
            // When no faces are given the score is 0.

            Image<Gray, byte> grayAll = image.Convert<Gray, byte>();


            // No face rectangle means a score of 0, whichever overload called this.
            if (faces.Length == 0)
            {
                return 0;
            }

            // Only the largest face is scored.
            Rectangle face = faces.OrderByDescending(f => f.Width * f.Height).First();
            // Brightness, contrast and sharpness below are measured on this face region only, not
            // on the whole picture.
            Image<Gray, byte> grayFace = grayAll.Copy(face);

            // The weights sum to 650, which is MAX_TOTAL_SCORE. Each component is 0-100, so
            // totalScore / 650 is also 0-100. The three pose terms carry 300 of the 650.
            const double SIZE_WEIGHT = 150.0;      // weight (3x)
            const double ROLL_WEIGHT = 100.0;
            const double PITCH_WEIGHT = 100.0;
            const double YAW_WEIGHT = 100.0;
            const double BRIGHTNESS_WEIGHT = 50.0;
            const double CONTRAST_WEIGHT = 50.0;
            const double SHARPNESS_WEIGHT = 100.0;

            // Max possible total score
            const double MAX_TOTAL_SCORE = SIZE_WEIGHT + ROLL_WEIGHT + PITCH_WEIGHT + YAW_WEIGHT + BRIGHTNESS_WEIGHT + SHARPNESS_WEIGHT + CONTRAST_WEIGHT;

            double sizeScore = ComputeSizeScore(face, grayAll.Width, grayAll.Height); // 0-100, with weight 150 (3x)

            // Pose-related defaults when no landmarks are available.
            double rollScore = 50.0;
            double pitchScore = 50.0;
            double yawScore = 50.0;

            // With fewer than five landmarks, roll, pitch and yaw stay at 50. The rectangle-only
            // overloads always pass null here. With every other component at 100 the result is
            // (35000 + 15000) / 650 = 76.9, rounded to 77.
            if (retinaLandmarks != null && retinaLandmarks.Length >= 5)
            {
                // RetinaFace order: [0] left eye, [1] right eye, [2] nose, [3] left mouth, [4] right mouth
                var leftEyeF = retinaLandmarks[0];
                var rightEyeF = retinaLandmarks[1];
                var noseF = retinaLandmarks[2];
                var leftMouthF = retinaLandmarks[3];
                var rightMouthF = retinaLandmarks[4];

                var mouthCenterF = new PointF(
                    (leftMouthF.X + rightMouthF.X) / 2f,
                    (leftMouthF.Y + rightMouthF.Y) / 2f);

                // Roll: eye line angle from horizontal (0 deg is best, 45+ is worst)
                rollScore = ComputeRollScore(leftEyeF, rightEyeF); // 0-100
                // Pitch: eye-to-mouth distance relative to face height
                pitchScore = ComputePitchScore(leftEyeF, rightEyeF, mouthCenterF, face); // 0-100
                // Yaw: nose horizontal position relative to eye span (0.5 is best, 0.0 or 1.0 is worst)
                yawScore = ComputeYawScore(leftEyeF, rightEyeF, noseF); // 0-100
            }

            double avgIntensity = grayFace.GetAverage().Intensity;
            double stdDev = GetStandardDeviation(grayFace);
            double brightnessScore = ComputeBrightnessScore(avgIntensity); // 0-100
            double contrastScore = ComputeContrastScore(stdDev); // 0-100
            double blurValue = DetectBlur(grayFace);
            double sharpnessScore = ComputeSharpnessScore(blurValue); // 0-100

            double totalScore = sizeScore * SIZE_WEIGHT + rollScore * ROLL_WEIGHT + pitchScore * PITCH_WEIGHT + yawScore * YAW_WEIGHT + brightnessScore * BRIGHTNESS_WEIGHT + sharpnessScore * SHARPNESS_WEIGHT + contrastScore * CONTRAST_WEIGHT;

            // Normalize total score to 0-100, round, then clamp
            double normalizedScore = MAX_TOTAL_SCORE > 0 ? (totalScore / MAX_TOTAL_SCORE) : 0.0;
            // Half values round away from zero, so 76.5 becomes 77.
            int finalScore = (int)Math.Round(normalizedScore, MidpointRounding.AwayFromZero);
            string sharpnessCategory;
            // This category only labels the console output. The score itself comes from
            // ComputeSharpnessScore.
            if (blurValue < 100) sharpnessCategory = "Very Blurry (unusable)"; // very unlikely to be usable for facial recognition
            else if (blurValue < 500) sharpnessCategory = "Blurry/Soft"; // significant blur, does detract but depends on overall score - could be acceptable if other components are very good
            else if (blurValue < 1000) sharpnessCategory = "Acceptable"; // Some blurring, detracts from score significantly as only 1 of 7 components, but again depends on overall score
            else if (blurValue < 2000) sharpnessCategory = "Good";
            else sharpnessCategory = "Excellent"; // Sharpness is 100%

            Console.WriteLine($"Size Score: {sizeScore:F1}");
            Console.WriteLine($"Roll Score: {rollScore:F1}");
            Console.WriteLine($"Pitch Score: {pitchScore:F1}");
            Console.WriteLine($"Yaw Score: {yawScore:F1}");
            Console.WriteLine($"Brightness Score: {brightnessScore:F1}");
            Console.WriteLine($"Sharpness Score: {sharpnessScore:F1} (Laplacian variance={blurValue:F1}, Quality={sharpnessCategory})");
            Console.WriteLine($"Contrast Score: {contrastScore:F1}");
            Console.WriteLine($"Final Face Quality Score: {finalScore}");

            return Math.Min(Math.Max(finalScore, 0), 100);
        }

        private int CalculateTiltFromLandmarks(PointF leftEyeCenter, PointF rightEyeCenter)
        {
            double dy = rightEyeCenter.Y - leftEyeCenter.Y;
            double dx = rightEyeCenter.X - leftEyeCenter.X;
            double angle = Math.Abs(Math.Atan2(dy, dx) * 180.0 / Math.PI);

            // 0 degrees = perfect, 45+ degrees = bad
            double tiltScore = Math.Max(0, 1.0 - (angle / 45.0)) * 15;
            return (int)tiltScore;
        }

        private int CalculateFaceTiltScore(Image<Gray, byte> image, Rectangle[] faces)
        {
            try
            {
                // Detect facial landmarks
                var landmarks = new VectorOfVectorOfPointF();
                var facesVector = new VectorOfRect(faces);

                if (!_facemark.Fit(image, facesVector, landmarks) || landmarks.Size == 0)
                {
                    // Fallback to simple eye-based tilt detection
                    return CalculateTiltFromEyes(image, faces[0]);
                }

                var points = landmarks[0].ToArray();
                var leftEye = new PointF(
                    (points[36].X + points[37].X + points[38].X + points[39].X + points[40].X + points[41].X) / 6,
                    (points[36].Y + points[37].Y + points[38].Y + points[39].Y + points[40].Y + points[41].Y) / 6
                );

                var rightEye = new PointF(
                    (points[42].X + points[43].X + points[44].X + points[45].X + points[46].X + points[47].X) / 6,
                    (points[42].Y + points[43].Y + points[44].Y + points[45].Y + points[46].Y + points[47].Y) / 6
                );

                // Calculate angle from horizontal
                double dy = rightEye.Y - leftEye.Y;
                double dx = rightEye.X - leftEye.X;
                double angle = Math.Abs(Math.Atan2(dy, dx) * 180.0 / Math.PI);

                // 0 degrees = perfect, 45+ degrees = bad
                double tiltScore = Math.Max(0, 1.0 - (angle / 45.0)) * 15;
                return (int)tiltScore;
            }
            catch (Exception)
            {
                return CalculateTiltFromEyes(image, faces[0]);
            }
        }

        // Fallback method using OpenCV's eye detector directly
        private int CalculateTiltFromEyes(Image<Gray, byte> image, Rectangle face)
        {
            try
            {
                using (var faceROI = image.Copy(face))
                {
                    var eyes = _eyeDetector.DetectMultiScale(faceROI, 1.1, 3);

                    if (eyes.Length >= 2)
                    {
                        // Take the two largest eye detections
                        var sortedEyes = eyes.OrderByDescending(e => e.Width * e.Height).Take(2).ToArray();

                        var leftEye = new Point(sortedEyes[0].X + sortedEyes[0].Width / 2,
                                              sortedEyes[0].Y + sortedEyes[0].Height / 2);
                        var rightEye = new Point(sortedEyes[1].X + sortedEyes[1].Width / 2,
                                               sortedEyes[1].Y + sortedEyes[1].Height / 2);

                        // Ensure left and right are correct
                        if (leftEye.X > rightEye.X)
                        {
                            var temp = leftEye;
                            leftEye = rightEye;
                            rightEye = temp;
                        }

                        // Calculate tilt
                        double dy = rightEye.Y - leftEye.Y;
                        double dx = rightEye.X - leftEye.X;
                        double angle = Math.Abs(Math.Atan2(dy, dx) * 180.0 / Math.PI);

                        double tiltScore = Math.Max(0, 1.0 - (angle / 45.0)) * 10; // Lower weight using fallback method
                        return (int)tiltScore;
                    }
                    else
                    {
                        return 5; // Default partial score
                    }
                }
            }
            catch (Exception)
            {
                return 5; // Default partial score
            }
        }

        /// <summary>
        /// The image has a single channel, so the first element of the stdDev output is the face's
        /// standard deviation.
        /// </summary>
        private double GetStandardDeviation(Image<Gray, byte> image)
        {
            Mat mean = new Mat();
            Mat stdDev = new Mat();
            CvInvoke.MeanStdDev(image, mean, stdDev, null);

            return stdDev.GetData(true).Cast<double>().First();
        }

        private double DetectBlur(Image<Gray, byte> image)
        {
            // Laplacian of the image; its variance measures sharpness
            Mat img = new Mat();
            // A 64-bit float output keeps the negative Laplacian responses that an 8-bit result
            // would clip to zero. A ksize of 1 selects OpenCV's 3x3 aperture.
            CvInvoke.Laplacian(image, img, Emgu.CV.CvEnum.DepthType.Cv64F, ksize: 1, scale: 1, delta: 0, Emgu.CV.CvEnum.BorderType.Reflect101);

            Mat stdDev = new Mat(), mean = new Mat();
            CvInvoke.MeanStdDev(img, mean, stdDev, null);

            // Squaring the standard deviation gives the variance that ComputeSharpnessScore bands.
            return Math.Pow(stdDev.GetData(true).Cast<double>().First(), 2);
        }

        // Converts a raw score value into a 0-1 range, clamping at the ends.
        private static double Clamp01(double value)
        {
            if (value < 0) return 0;
            if (value > 1) return 1;
            return value;
        }

        private static double ComputeSizeScore(Rectangle face, int imageWidth, int imageHeight)
        {
            // Bigger face is generally better; also clamp to [0,1]
            int minDim = Math.Min(face.Width, face.Height);
            // Only the smaller side of the face rectangle counts; the image width and height do
            // not change the result. 60 px scores 0, 70 px scores 50, and 80 px or more scores
            // 100.
            if (minDim <= 0) return 0;
            // Below 60 is too small, 80 and above scores full marks
            if (minDim < 60) return 0;
            if (minDim >= 80) return 100;

            double value = (float)(minDim - 60) / 20.0; // 60-80 px scaled 0-1
            return Clamp01(value) * 100;
        }

        private static double ComputeRollScore(PointF leftEye, PointF rightEye)
        {
            // A dy of 10 over a dx of 100 gives 5.7 deg and a score of 87.3. If the right eye lies
            // left of the left eye, dx is negative, the angle exceeds 90 and the score is 0.
            double dy = rightEye.Y - leftEye.Y;
            double dx = rightEye.X - leftEye.X;
            double angle = Math.Abs(Math.Atan2(dy, dx) * 180.0 / Math.PI);

            // 0 deg is perfect, 45 deg+ is very bad
            double score = 1.0 - Clamp01(angle / 45.0);
            return score * 100;
        }

        private static double ComputePitchScore(PointF leftEye, PointF rightEye, PointF mouthCenter, Rectangle faceBox)
        {
            // Vertical distance between eye line and mouth relative to face height.
            // Typical value: ~0.4 of the face height.
            double eyeLineY = (leftEye.Y + rightEye.Y) / 2.0;
            double mouthY = mouthCenter.Y;
            // This is negative when the mouth lies above the eye line. Its difference from 0.4
            // then exceeds 0.4, and the score is 0.
            double noseApproxY = mouthY - eyeLineY; // distance between eye line and mouth

            // A zero-height box gives a neutral 50 rather than dividing by zero.
            if (faceBox.Height <= 0) return 50;

            // ratio of (eye-to-mouth distance) to face height (roughly 0.35-0.45 for neutral pitch)
            double ratio = Math.Abs(noseApproxY / faceBox.Height - 0.4);

            // 0.0 is perfect, 0.15+ means strongly leaning up or down => very bad
            double score = 1.0 - Clamp01(ratio / 0.15);
            // For a 100 px face box, an eye-to-mouth distance of 40 px scores 100 and 47.5 px
            // scores 50. At 55 px or more, or 25 px or less, the score is 0.
            return score * 100;
        }

        private static double ComputeYawScore(PointF leftEye, PointF rightEye, PointF nose)
        {
            // If face is frontal, nose X roughly centered between eyes.
            double leftDist = Math.Abs(nose.X - leftEye.X);
            double rightDist = Math.Abs(nose.X - rightEye.X);
            double total = leftDist + rightDist;

            // All three points share one X coordinate, so a neutral 50 is used to avoid dividing
            // by zero.
            if (total <= 1e-6) return 50;

            // Ideal value: leftDist == rightDist => ratio 0.5
            // Very bad: ratio near 0 or 1
            double ratio = Math.Abs(leftDist - rightDist) / total; // 0 (ideal) .. 1 (bad)
            // A nose 20 px from each eye scores 100. Distances of 25 and 15 px give a ratio of
            // 0.25 and a score of 50. Distances of 30 and 10 px give 0.5 and a score of 0.
            double score = 1.0 - Clamp01(ratio / 0.5); // 0.5+ is very bad
            return score * 100;
        }

        // Brightness: best at mid-gray (128), hurt at very dark or washed-out
        private static double ComputeBrightnessScore(double meanIntensity)
        {
            // Difference from mid-gray 128, normalized roughly to [0,1] for typical 8-bit images
            double diff = Math.Abs(meanIntensity - 128.0);
            // A mean of 64 scores 50, a mean of 0 scores 0, and a mean of 255 scores about 0.8.
            double normalized = diff / 128.0; // 0 ideal, 1 very extreme
            double score = 1.0 - Clamp01(normalized);
            return score * 100;
        }

        // Contrast: higher standard deviation up to the threshold (64) is better, lower negatively scores
        private static double ComputeContrastScore(double stdDev)
        {
            // A standard deviation of 32 scores 50, and 64 or more scores 100.
            return Clamp01(stdDev / 64.0) * 100;
        }

        // Sharpness: map Laplacian variance to a 0-100 sharpness score.
        // Backed by simple bands: <100 => very blurry, 100-499 => blurry/soft,
        // 500-999 => acceptable, 1000-1999 => good, 2000+ => excellent.
        private static double ComputeSharpnessScore(double laplacianVariance)
        {
            // 100 is the minimum for face photos for good quality, less than 100 is just a plain blurry photo. Very difficult to use for photo matching/comparison.
            //FYI: If the face is or has been moving quickly (even for enrolment) it will end up in this band - and basically very difficult to do any useful facial comparison
            if (laplacianVariance < 100) return 0;
            // Above 2000 is the minimum for excellent sharpness and has no difference to how facial comparisons can be done - sharpness peaks here.
            if (laplacianVariance >= 2000) return 100;

            // A variance of 1050 lies halfway between 100 and 2000 and scores 50.
            double value = (laplacianVariance - 100.0) / (2000.0 - 100.0); // between 100 and 2000
            return Clamp01(value) * 100;
        }
    }
}
