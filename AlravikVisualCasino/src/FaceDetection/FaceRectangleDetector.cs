using System;
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Dnn;

namespace FaceDetection
{
    /// <summary>
    /// Simple wrapper for the OpenCV YuNet face detector.
    /// Returns the rectangles around detected faces.
    /// </summary>
    public sealed class FaceRectangleDetector : IDisposable
    {
        /* ---------- Fields ---------- */
        private readonly FaceDetectorYN _model;

        /* ---------- Construction ---------- */
        public FaceRectangleDetector(Size inputSize)
        {
            // The model path is relative, so the file is looked up from the working directory.
            // Detect expects images of inputSize. Detections scoring below 0.9 are dropped, 0.3 is
            // the overlap limit for suppression, and topK limits the candidates to five.
            _model = new FaceDetectorYN(
                model: "face_detection_yunet_2022mar.onnx",
                config: string.Empty,
                inputSize: inputSize,
                scoreThreshold: 0.9f,
                nmsThreshold: 0.3f,
                topK: 5,
                backendId: Emgu.CV.Dnn.Backend.Default,
                targetId: Emgu.CV.Dnn.Target.Cpu
            );
        }

        /* ---------- Detection ---------- */

        /// <summary>
        /// Detects faces and returns their bounding rectangles.
        /// </summary>
        public IReadOnlyList<System.Drawing.Rectangle> GetFaceRectangles(Bitmap image)
        {
            using Mat src = image.ToMat();      // may be 3- or 4-channel
            using Mat bgr = new();              // BGR buffer for detector

            // YuNet needs 3-channel BGR.  Convert only if image has alpha.
            if (src.NumberOfChannels == 4)
                CvInvoke.CvtColor(src, bgr, ColorConversion.Bgra2Bgr);
            else
                src.CopyTo(bgr);                // already BGR, copy as is

            using Mat faces = new();
            // Each row holds x, y, width and height, then five landmark points and a score. Only
            // the first four values are used below.
            _model.Detect(bgr, faces);          // n × 15 float32 rows

            var result = new List<System.Drawing.Rectangle>();
            // With no faces the matrix has no rows, so GetData is never reached.
            if (faces.Rows <= 0) return result;

            float[,] detRows = (float[,])faces.GetData();

            for (int r = 0; r < detRows.GetLength(0); r++)
            {
                // Casting truncates toward zero, so 12.7 becomes 12 and -3.4 becomes -3. Faces at
                // the border can give rectangles reaching outside the image.
                var rect = new System.Drawing.Rectangle(
                               (int)detRows[r, 0],  // X
                               (int)detRows[r, 1],  // Y
                               (int)detRows[r, 2],  // Width
                               (int)detRows[r, 3]); // Height
                result.Add(rect);
            }
            return result;
        }

        /* ---------- Cleanup ---------- */
        public void Dispose() => _model?.Dispose();
    }
}
