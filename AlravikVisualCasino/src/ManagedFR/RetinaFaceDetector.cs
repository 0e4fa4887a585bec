using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Alravik.VisualCasino.ManagedFR
{
    /// <summary>
    /// Wraps RetinaFace ONNX model for face detection, producing a bounding box and 5 landmarks.
    /// The implementation is defensive (auto-detects input layout and decodes outputs heuristically)
    /// to support common RetinaFace exports without needing PyTorch.
    /// </summary>
    internal sealed class RetinaFaceDetector : IDisposable
    {
        /// <summary>
        /// All instances in the process share the first model's bytes and session. A later
        /// modelPath is only checked for existence; its file is never read.
        /// </summary>
        private static byte[] _sharedModelBytes;
        private static InferenceSession _sharedSession;

        private readonly InferenceSession _session;
        private readonly string _inputName;
        private readonly int _inputWidth;
        private readonly int _inputHeight;
        private readonly bool _useNchw; // true => [1,3,H,W], false => [1,H,W,3]

        public RetinaFaceDetector(string modelPath)
        {
            if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
                throw new FileNotFoundException("RetinaFace ONNX model not found at: " + modelPath);

            var options = new SessionOptions();
            options.AppendExecutionProvider_CPU();

            // Cache the model bytes so multiple engines in the same process can create sessions quickly.
            if (_sharedModelBytes == null)
            {
                var bytes = File.ReadAllBytes(Path.GetFullPath(modelPath));
                // CompareExchange keeps whichever read finished first. A racing thread's copy is
                // dropped, so every session is built from the same bytes.
                System.Threading.Interlocked.CompareExchange(ref _sharedModelBytes, bytes, null);
            }

            if (_sharedSession == null)
            {
                var created = new InferenceSession(_sharedModelBytes, options);
                // Only one session may win the race. A session created by a losing thread is
                // disposed at once, so none is leaked.
                if (System.Threading.Interlocked.CompareExchange(ref _sharedSession, created, null) != null)
                {
                    created.Dispose();
                }
            }

            _session = _sharedSession;
            var inputMeta = _session.InputMetadata;
            // Only the first model input is fed. Any further inputs are never supplied.
            _inputName = inputMeta.Keys.First();
            var dims = inputMeta[_inputName].Dimensions.ToArray();

            // Default to NCHW 640x640. If model metadata says otherwise, adapt.
            _useNchw = true;
            _inputWidth = 640;
            _inputHeight = 640;

            // If neither dims[1] nor dims[3] is 3, or the rank is not 4, the NCHW 640x640 defaults
            // stay in force.
            if (dims.Length == 4)
            {
                // Dynamic dimensions may appear as -1 at runtime; only trust static ones.
                if (dims[1] == 3)
                {
                    _useNchw = true;
                    _inputHeight = dims[2] > 0 ? dims[2] : _inputHeight;
                    _inputWidth = dims[3] > 0 ? dims[3] : _inputWidth;
                }
                else if (dims[3] == 3)
                {
                    _useNchw = false;
                    _inputHeight = dims[1] > 0 ? dims[1] : _inputHeight;
                    _inputWidth = dims[2] > 0 ? dims[2] : _inputWidth;
                }
            }
        }

        /// <summary>
        /// Detects the best (highest-confidence) face in the provided image and returns its bounding box
        /// and 5 facial landmarks in original image coordinates.
        /// </summary>
        public (Rectangle Box, PointF[] Landmarks)? DetectBestFace(Image image, float scoreThreshold = 0.5f)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));

            var input = PreprocessImage(image, _inputWidth, _inputHeight, _useNchw);
            // This shape order must match the element order written by PreprocessImage for the
            // same _useNchw value.
            var dims = _useNchw ? new[] { 1, 3, _inputHeight, _inputWidth } : new[] { 1, _inputHeight, _inputWidth, 3 };
            var tensor = new DenseTensor<float>(input, dims);
            var inputs = new[] { NamedOnnxValue.CreateFromTensor(_inputName, tensor) };

            using (var results = _session.Run(inputs))
            {
                // Try to find typical RetinaFace outputs by name.
                // Common export node names: "bbox", "confidence", "landmark".
                var bboxOut = results.FirstOrDefault(r => r.Name == "bbox" || r.Name.Contains("bbox", StringComparison.OrdinalIgnoreCase));
                var confOut = results.FirstOrDefault(r => r.Name == "confidence" || r.Name.Contains("confidence", StringComparison.OrdinalIgnoreCase));
                var landmOut = results.FirstOrDefault(r => r.Name == "landmark" || r.Name.Contains("landmark", StringComparison.OrdinalIgnoreCase));

                // If names were not found, fall back to shape-based discovery.
                if (bboxOut == null || confOut == null || landmOut == null)
                {
                    // Shape matching only fills slots that name matching left empty. The first
                    // float tensor of shape [1,N,4], [1,N,2] or [1,N,10] fills each slot.
                    foreach (var r in results)
                    {
                        var t = r.Value as Tensor<float>;
                        if (t == null) continue;
                        var d = t.Dimensions.ToArray();
                        if (d.Length == 3 && d[0] == 1)
                        {
                            if (d[2] == 4 && bboxOut == null) bboxOut = r;
                            else if (d[2] == 2 && confOut == null) confOut = r;
                            else if (d[2] == 10 && landmOut == null) landmOut = r;
                        }
                    }
                }

                if (bboxOut == null || confOut == null || landmOut == null)
                    return null;

                var bboxT = (Tensor<float>)bboxOut.Value;       // [1, N, 4]
                var confT = (Tensor<float>)confOut.Value;       // [1, N, 2]
                var landmT = (Tensor<float>)landmOut.Value;     // [1, N, 10]

                var dimsBbox = bboxT.Dimensions.ToArray();
                // N comes from the bbox tensor alone. The confidence and landmark tensors are
                // indexed with the same prior index.
                int numPriors = dimsBbox.Length >= 2 ? dimsBbox[1] : 0;
                if (numPriors <= 0) return null;

                int bestIdx = -1;
                // The threshold is the starting best, so a prior must score strictly above it to
                // be chosen here.
                float bestScore = scoreThreshold;
                float maxConfSeen = float.MinValue;
                int argMaxIdx = -1;

                // Find the highest-scoring prior over threshold; if none, use the one with maximum confidence.
                for (int i = 0; i < numPriors; i++)
                {
                    // Column 1 of the [1,N,2] confidence tensor is read as the face score.
                    float pos = confT[0, i, 1];
                    if (pos > maxConfSeen)
                    {
                        maxConfSeen = pos;
                        argMaxIdx = i;
                    }
                    if (pos > bestScore)
                    {
                        bestScore = pos;
                        bestIdx = i;
                    }
                }

                if (bestIdx < 0)
                {
                    // If nothing passes the threshold, the single highest-scoring prior is still
                    // returned when it exceeds 0.0001. A result therefore does not guarantee score
                    // > scoreThreshold.
                    if (maxConfSeen > 0.0001f && argMaxIdx >= 0)
                    {
                        bestScore = maxConfSeen;
                        bestIdx = argMaxIdx;
                    }
                    else
                    {
                        return null;
                    }
                }

                // Priors are generated in the model's output order, so bestIdx indexes both. At
                // 640x640 the full set is 80*80*2 + 40*40*2 + 20*20*2 = 16800. A larger N leaves
                // high indices without a prior, and those return null.
                var priors = GeneratePriorBoxes(_inputWidth, _inputHeight, maxBoxes: numPriors);
                if (bestIdx >= priors.Count) return null;

                // Decode one RetinaFace detection.
                var prior = priors[bestIdx];
                float pdx = bboxT[0, bestIdx, 0];
                float pdy = bboxT[0, bestIdx, 1];
                float pdw = bboxT[0, bestIdx, 2];
                float pdh = bboxT[0, bestIdx, 3];

                // Offsets are decoded with variances 0.1 (centre) and 0.2 (log size). For example,
                // prior cx=0.5, w=16/640=0.025 and pdx=2 give cx=0.5+2*0.1*0.025=0.505; pdw=0
                // leaves w at 0.025.
                float cx = prior.cx + pdx * 0.1f * prior.w;
                float cy = prior.cy + pdy * 0.1f * prior.h;
                float w = prior.w * (float)Math.Exp(pdw * 0.2f);
                float h = prior.h * (float)Math.Exp(pdh * 0.2f);

                // Coordinates are normalized to the stretched input. Because the resize ignores
                // aspect ratio, they scale straight to the original width and height.
                float x1 = (cx - w / 2f) * image.Width;
                float y1 = (cy - h / 2f) * image.Height;
                float x2 = (cx + w / 2f) * image.Width;
                float y2 = (cy + h / 2f) * image.Height;

                var box = Rectangle.FromLTRB((int)Math.Round(x1), (int)Math.Round(y1), (int)Math.Round(x2), (int)Math.Round(y2));
                // The box is clipped to the image and may come out empty when the decoded box lies
                // wholly outside it.
                box = Rectangle.Intersect(box, new Rectangle(0, 0, image.Width, image.Height));

                // Landmarks: 5 points, each pair (x,y) normalized relative to prior.
                var landmarks = new PointF[5];
                for (int i = 0; i < 5; i++)
                {
                    // Landmarks use the same 0.1 centre variance. They are not clipped, so points
                    // can fall outside the image.
                    float lx = prior.cx + landmT[0, bestIdx, i * 2] * 0.1f * prior.w;
                    float ly = prior.cy + landmT[0, bestIdx, i * 2 + 1] * 0.1f * prior.h;
                    landmarks[i] = new PointF(lx * image.Width, ly * image.Height);
                }

                return (box, landmarks);
            }
        }

        /// <summary>
        /// Order is grid (stride 8, 16, 32), then row i, then column j, then each min size. Grid
        /// sizes, centres and widths all follow the actual input size.
        /// </summary>
        private static List<(float cx, float cy, float w, float h)> GeneratePriorBoxes(int inputWidth, int inputHeight, int maxBoxes)
        {
            // Must match the RetinaFace mobilenet configuration:
            // 'min_sizes': [[16, 32], [64, 128], [256, 512]], 'steps': [8, 16, 32]
            // Feature maps: 640x640 input -> 80x80, 40x40, 20x20 grids
            // NOTE: min_sizes are in PIXELS, must normalize by input size!

            var boxes = new List<(float cx, float cy, float w, float h)>();

            // Feature map grids with their min sizes
            var grids = new[]
            {
                (step: 8, minSizes: new[] { 16, 32 }),      // Stride 8, sizes 16-32 pixels
                (step: 16, minSizes: new[] { 64, 128 }),    // Stride 16, sizes 64-128 pixels
                (step: 32, minSizes: new[] { 256, 512 })    // Stride 32, sizes 256-512 pixels
            };

            for (int fi = 0; fi < grids.Length && boxes.Count < maxBoxes; fi++)
            {
                var (step, minSizes) = grids[fi];
                int rows = (int)Math.Ceiling(inputHeight / (double)step);
                int cols = (int)Math.Ceiling(inputWidth / (double)step);
                
                for (int i = 0; i < rows && boxes.Count < maxBoxes; i++)
                {
                    for (int j = 0; j < cols && boxes.Count < maxBoxes; j++)
                    {
                        foreach (int minSize in minSizes)
                        {
                            // Generation stops as soon as maxBoxes priors exist, so the list never
                            // exceeds the model's N.
                            if (boxes.Count >= maxBoxes) break;
                            
                            // Python: cx = (j + 0.5) * steps[k] / self.image_size[1]
                            // Grid dimensions are ceil(input_size / step), as in the Python prior box.
                            float cx = (j + 0.5f) * step / inputWidth;
                            float cy = (i + 0.5f) * step / inputHeight;
                            
                            // Python: s_kx = self.min_sizes[k][0] / self.image_size[1]
                            // s_kx = minSize / inputWidth (normalize pixels to [0,1] range)
                            float w = (float)minSize / inputWidth;
                            float h = (float)minSize / inputHeight;
                            
                            boxes.Add((cx, cy, w, h));
                        }
                    }
                }
            }

            return boxes;
        }

        private static float[] PreprocessImage(Image image, int width, int height, bool nchw)
        {
            // This constructor stretches the image to exactly width x height, without preserving
            // aspect ratio.
            using (var resized = new Bitmap(image, new Size(width, height)))
            {
                var data = new float[3 * width * height];

                // Format24bppRgb stores each pixel as B,G,R bytes in memory. Rows are addressed by
                // Stride because it can exceed width*3 with padding.
                var bmpData = resized.LockBits(
                    new Rectangle(0, 0, width, height),
                    ImageLockMode.ReadOnly,
                    PixelFormat.Format24bppRgb);

                try
                {
                    // Pointer access requires the project to allow unsafe code.
                    unsafe
                    {
                        byte* ptr = (byte*)bmpData.Scan0;
                        int stride = bmpData.Stride;

                        if (nchw)
                        {
                            // Only the per-channel mean is subtracted, with no scaling. Values
                            // range from about -123 to 151.
                            float[] mean = { 104f, 117f, 123f };

                            // One plane per channel in 0..255 space, mean-subtracted.
                            for (int c = 0; c < 3; c++)
                            {
                                // The channel index is also the byte offset, so planes are written
                                // in B,G,R order.
                                int inIndex = c; // 0=B,1=G,2=R in BGR layout

                                int outBase = c * width * height;

                                for (int y = 0; y < height; y++)
                                {
                                    byte* row = ptr + y * stride;

                                    for (int x = 0; x < width; x++)
                                    {
                                        float v = row[x * 3 + inIndex];
                                        data[outBase++] = v - mean[c];
                                    }
                                }
                            }
                        }
                        else
                        {
                            // NHWC with the same mean/scale
                            float[] mean = { 104f, 117f, 123f };

                            int idx = 0;

                            for (int y = 0; y < height; y++)
                            {
                                byte* row = ptr + y * stride;

                                for (int x = 0; x < width; x++)
                                {
                                    // B,G,R
                                    data[idx++] = row[x * 3 + 0] - mean[0];
                                    data[idx++] = row[x * 3 + 1] - mean[1];
                                    data[idx++] = row[x * 3 + 2] - mean[2];
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // The bits are unlocked in finally, so the bitmap is released even if filling
                    // the array throws.
                    resized.UnlockBits(bmpData);
                }
                return data;
            }
        }

        /// <summary>
        /// The session is shared by every instance, so no instance releases it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
