/*
 * Turns a face image into a float vector through one of three models: two ONNX Runtime sessions
 * run on the CPU, and a plain grayscale template. Each ComputeEmbedding resizes the image to the
 * model's input size, converts its pixels to floats, and passes the result through
 * EmbeddingVectorUtils.EnsureTargetDimension before returning it. The two ONNX constructors read
 * the tensor layout and size from the model's first input, and they throw when the path is empty
 * or missing, when the process is 32-bit, or when loading fails. The ONNX models return null on a
 * null image or any caught failure, while the template model returns null only for a null image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using GalnoBex.Logging;

namespace Alravik.VisualCasino.ManagedFR
{
    /// <summary>
    /// FaceNet embedding model using ONNX Runtime with CPU execution provider
    /// </summary>
    internal sealed class FaceNetEmbeddingModel : IEmbeddingModel, IDisposable
    {
        /// <summary>
        /// Created once in the constructor and used by every ComputeEmbedding call; it holds native
        /// resources that Dispose releases.
        /// </summary>
        private readonly InferenceSession session;
        /// <summary>
        /// Name of the model's first input, taken from the metadata, under which each call passes
        /// its single tensor.
        /// </summary>
        private readonly string inputName;
        /// <summary>
        /// Fixed after construction, so the retries below change only the layout, colour order and
        /// scaling, never the size of the tensor.
        /// </summary>
        private readonly int inputWidth;
        private readonly int inputHeight;
        /// <summary>
        /// These three are not readonly because TryAlternativeFormat rewrites them, and the new
        /// values stay in force for every later call. A failed call before the first success
        /// changes how every following image is encoded, so calls sharing one instance must not
        /// overlap.
        /// </summary>
        private bool useNchw;
        private bool normalizeToZeroOne;
        private bool useBgr;
        private readonly string modelPath;
        private readonly int defaultWidth;
        private readonly int defaultHeight;
        /// <summary>
        /// Counts format switches over the whole life of the instance and is never reset, so no
        /// more than five switches can ever be tried.
        /// </summary>
        private int retryAttempt = 0;
        /// <summary>
        /// Set on the first successful run; after that, failures no longer trigger any format
        /// switch.
        /// </summary>
        private bool formatConfirmed;

        /// <summary>
        /// Throws FileNotFoundException for an empty or missing path and
        /// PlatformNotSupportedException in a 32-bit process, both before any session exists. The
        /// nchw, width and height arguments are only defaults: the model's input metadata overrides
        /// them when it names a layout or a fixed size. normalizeToZeroOne and bgr are kept exactly
        /// as given.
        /// </summary>
        public FaceNetEmbeddingModel(string modelPath, int width = 160, int height = 160, bool nchw = true, bool normalizeToZeroOne = true, bool bgr = false)
        {
            if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
            {
                throw new FileNotFoundException($"FaceNet ONNX model not found at: {modelPath}");
            }

            this.modelPath = modelPath;
            this.defaultWidth = width;
            this.defaultHeight = height;
            this.useNchw = nchw;
            this.normalizeToZeroOne = normalizeToZeroOne;
            this.useBgr = bgr;

            // Check if running on x86 architecture
            bool isX86 = !Environment.Is64BitProcess;
            bool isX64 = Environment.Is64BitProcess;
            
            // A 32-bit process stops here, so every later step of the constructor runs only in a
            // 64-bit process.
            if (isX86)
            {
                ApplicationLogs.AddLog("FaceNet", "WARNING: Running on x86 (32-bit) architecture. ONNX Runtime 1.19.0 may not support x86. FaceNet embedding model will not be available. Falling back to BasicEmbeddingModel.", LogLevel.Debug);
                throw new PlatformNotSupportedException("ONNX Runtime does not support x86 (32-bit) architecture in version 1.19.0. FaceNet embedding model requires x64 (64-bit) architecture. The system will fall back to BasicEmbeddingModel.");
            }

            var sessionOptions = new SessionOptions();
            
            // Registers the CPU provider explicitly, so inference runs on the CPU.
            sessionOptions.AppendExecutionProvider_CPU();
            
            // Configure memory options
            try
            {
                // Any exception from setting these options is swallowed, so construction goes on
                // with the session's own defaults.
                sessionOptions.EnableMemoryPattern = true;
                sessionOptions.EnableCpuMemArena = true;
            }
            catch
            {
                // Ignore if these options aren't supported
            }

            try
            {
                // Log model file size and architecture info
                var fileInfo = new FileInfo(modelPath);
                // Integer division truncates: a 1.5 MB file logs as 1 MB, and any file under 1 MB
                // logs as 0.
                var sizeMB = fileInfo.Length / 1024 / 1024;
                string msg = $"Loading ONNX model from: {modelPath}, File size: {sizeMB} MB, Process architecture: {(isX64 ? "x64" : "x86")}, OS architecture: {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}";
                ApplicationLogs.AddLog("FaceNet", msg, LogLevel.Debug);
                
                // Each catch below throws, so the constructor never finishes without a session.
                session = new InferenceSession(modelPath, sessionOptions);
                ApplicationLogs.AddLog("FaceNet", "ONNX model loaded successfully", LogLevel.Debug);
            }
            catch (OutOfMemoryException memEx)
            {
                // Each known load failure is logged and rethrown as InvalidOperationException,
                // with the original kept as the inner exception.
                ApplicationLogs.AddLog("FaceNet", $"Out of memory loading model: {memEx.Message}. This is likely due to x86 memory constraints (2GB limit).", LogLevel.Debug);
                throw new InvalidOperationException("Failed to load ONNX model: Out of memory. x86 processes have a 2GB memory limit. Consider using a smaller model or switching to x64.", memEx);
            }
            catch (BadImageFormatException badFormatEx)
            {
                ApplicationLogs.AddLog("FaceNet", $"Bad image format: {badFormatEx.Message}. ONNX Runtime DLLs might be wrong architecture (x64 vs x86).", LogLevel.Debug);
                throw new InvalidOperationException("Failed to load ONNX model: Architecture mismatch. The ONNX Runtime DLLs might be x64 instead of x86. Ensure x86-compatible ONNX Runtime is installed.", badFormatEx);
            }
            catch (DllNotFoundException dllEx)
            {
                ApplicationLogs.AddLog("FaceNet", $"DLL not found: {dllEx.Message}. ONNX Runtime native DLLs might be missing.", LogLevel.Debug);
                throw new InvalidOperationException("Failed to load ONNX model: Missing native DLLs. Ensure ONNX Runtime native binaries are available for x86.", dllEx);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("FaceNet", $"Error loading ONNX model: {ex.GetType().Name}: {ex.Message}", LogLevel.Debug);
                
                // Check if this is the "bad allocation" error that indicates x86 incompatibility
                if (ex.Message.Contains("bad allocation") || ex.Message.Contains("RuntimeException"))
                {
                    if (isX86)
                    {
                        throw new PlatformNotSupportedException("ONNX Runtime does not support x86 (32-bit) architecture. The 'bad allocation' error confirms this limitation. FaceNet embedding model requires x64 (64-bit) architecture.", ex);
                    }
                    else
                    {
                        throw new InvalidOperationException($"Failed to load ONNX model: Bad allocation error. This may indicate:\n1. x86 memory limit exceeded (try smaller model or x64 build)\n2. Wrong ONNX Runtime architecture (x64 DLLs in x86 process)\n3. Corrupted model file\nOriginal error: {ex.Message}", ex);
                    }
                }
                
                // Any other failure is rethrown unchanged, which keeps its original stack trace.
                throw;
            }

            var inputMeta = session.InputMetadata;
            // Only the first input is used, and each call feeds the model exactly one tensor under
            // this name.
            inputName = inputMeta.Keys.First();

            // Determine input shape (accept either [1,3,H,W] or [1,H,W,3])
            var dims = inputMeta[inputName].Dimensions;
            string dimsStr = string.Join(", ", dims);
            string dimMsg = $"Model input shape: [{dimsStr}], ElementType: {inputMeta[inputName].ElementType}";
            ApplicationLogs.AddLog("FaceNet", dimMsg, LogLevel.Debug);
            
            // Determine format and dimensions from model metadata
            if (dims.Length == 4)
            {
                // The channel position picks the layout. [1,3,160,160] gives NCHW at 160x160, and
                // [1,160,160,3] gives NHWC. A non-positive entry, as reported for a dynamic
                // dimension, falls back to the width or height argument, so [1,3,-1,-1] gives NCHW
                // at the size passed in. dims[1] is tested first, so it wins when both positions
                // hold 3.
                if (dims[1] == 3)
                {
                    // NCHW format: [1, 3, H, W]
                    useNchw = true;
                    this.inputHeight = dims[2] > 0 ? dims[2] : height;
                    this.inputWidth = dims[3] > 0 ? dims[3] : width;
                }
                else if (dims[3] == 3)
                {
                    // NHWC format: [1, H, W, 3]
                    useNchw = false;
                    this.inputHeight = dims[1] > 0 ? dims[1] : height;
                    this.inputWidth = dims[2] > 0 ? dims[2] : width;
                }
                else
                {
                    // Unclear, default based on parameter
                    useNchw = nchw;
                    this.inputWidth = width;
                    this.inputHeight = height;
                }
            }
            else
            {
                // Default fallback
                useNchw = nchw;
                this.inputWidth = width;
                this.inputHeight = height;
            }

            string sizeMsg = $"Using input size: {this.inputWidth}x{this.inputHeight}, Format: {(useNchw ? "NCHW" : "NHWC")}, Normalization: {(normalizeToZeroOne ? "[0,1]" : "[-1,1]")}, Color order: {(bgr ? "BGR" : "RGB")}";
            ApplicationLogs.AddLog("FaceNet", sizeMsg, LogLevel.Debug);
        }

        /// <summary>
        /// Each call moves one step further and changes the flags from their current values.
        /// Starting from NCHW, RGB and [0,1], the steps give: NHWC; then NHWC BGR; then NHWC BGR
        /// [-1,1]; then NCHW BGR [-1,1]; then NHWC RGB [-1,1]. Every later call returns false and
        /// changes nothing.
        /// </summary>
        private bool TryAlternativeFormat()
        {
            retryAttempt++;
            switch (retryAttempt)
            {
                case 1:
                    useNchw = !useNchw;
                    ApplicationLogs.AddLog("FaceNet", $"Retry {retryAttempt}: Switching to {(useNchw ? "NCHW" : "NHWC")} format", LogLevel.Debug);
                    return true;
                case 2:
                    useBgr = !useBgr;
                    ApplicationLogs.AddLog("FaceNet", $"Retry {retryAttempt}: Switching to {(useBgr ? "BGR" : "RGB")} color order", LogLevel.Debug);
                    return true;
                case 3:
                    normalizeToZeroOne = !normalizeToZeroOne;
                    ApplicationLogs.AddLog("FaceNet", $"Retry {retryAttempt}: Switching to {(normalizeToZeroOne ? "[0,1]" : "[-1,1]")} normalization", LogLevel.Debug);
                    return true;
                case 4:
                    // Try NCHW with BGR
                    useNchw = true;
                    useBgr = true;
                    ApplicationLogs.AddLog("FaceNet", $"Retry {retryAttempt}: Using NCHW + BGR", LogLevel.Debug);
                    return true;
                case 5:
                    // Try NHWC with RGB and [-1,1]
                    useNchw = false;
                    useBgr = false;
                    normalizeToZeroOne = false;
                    ApplicationLogs.AddLog("FaceNet", $"Retry {retryAttempt}: Using NHWC + RGB + [-1,1]", LogLevel.Debug);
                    return true;
                default:
                    ApplicationLogs.AddLog("FaceNet", "All format combinations exhausted", LogLevel.Debug);
                    return false;
            }
        }

        /// <summary>
        /// Returns null for a null image, a size mismatch, a non-float output or any caught
        /// failure, so callers must handle null. At most one format switch is tried per call, and
        /// only for errors whose message matches the phrases tested in the catch, until a call
        /// has succeeded.
        /// </summary>
        public float[] ComputeEmbedding(Image image)
        {
            // A null image returns null before anything is logged or run.
            if (image == null)
            {
                return null;
            }

            try
            {
                // The flag values are read here; the retry below reads them again after
                // TryAlternativeFormat has changed them.
                float[] inputData = PreprocessImage(image, inputWidth, inputHeight, normalizeToZeroOne, useNchw, useBgr);

                // Determine tensor shape based on format
                int[] shape = useNchw ? new[] { 1, 3, inputHeight, inputWidth } : new[] { 1, inputHeight, inputWidth, 3 };
                
                // Verify array size matches expected shape
                int expectedSize = shape[0] * shape[1] * shape[2] * shape[3];
                // PreprocessImage allocates 3 * width * height floats, which equals the product of
                // either shape; at 160x160 both give 76800.
                if (inputData.Length != expectedSize)
                {
                    ApplicationLogs.AddLog("FaceNet", $"Input array size mismatch: expected {expectedSize}, got {inputData.Length}", LogLevel.Debug);
                    return null;
                }
                
                ApplicationLogs.AddLog("FaceNet", $"Creating tensor: shape=[{string.Join(",", shape)}], format={(useNchw ? "NCHW" : "NHWC")}, " +
                    $"norm={(normalizeToZeroOne ? "[0,1]" : "[-1,1]")}, color={(useBgr ? "BGR" : "RGB")}, " +
                    $"size={inputWidth}x{inputHeight}", LogLevel.Debug);
                
                // Create tensor from array - use DenseTensor directly
                var tensor = new DenseTensor<float>(new Memory<float>(inputData), shape);
                
                // Verify the model's expected input shape
                var modelInputShape = session.InputMetadata[inputName].Dimensions;
                // This block only logs. A mismatch does not stop the run, and when the layout flag
                // disagrees with the channel position in the metadata, neither branch logs
                // anything.
                if (modelInputShape.Length == 4 && modelInputShape[1] > 0 && modelInputShape[3] > 0)
                {
                    // Model expects NCHW [1, 3, H, W] or NHWC [1, H, W, 3]
                    if (modelInputShape[1] == 3 && useNchw) // NCHW expected
                    {
                        if (modelInputShape[2] != inputHeight || modelInputShape[3] != inputWidth)
                        {
                            ApplicationLogs.AddLog("FaceNet", $"Warning: Model expects [{modelInputShape[0]}, {modelInputShape[1]}, {modelInputShape[2]}, {modelInputShape[3]}], " +
                                $"but got [{shape[0]}, {shape[1]}, {shape[2]}, {shape[3]}]", LogLevel.Debug);
                        }
                    }
                    else if (modelInputShape[3] == 3 && !useNchw) // NHWC expected
                    {
                        if (modelInputShape[1] != inputHeight || modelInputShape[2] != inputWidth)
                        {
                            ApplicationLogs.AddLog("FaceNet", $"Warning: Model expects [{modelInputShape[0]}, {modelInputShape[1]}, {modelInputShape[2]}, {modelInputShape[3]}], " +
                                $"but got [{shape[0]}, {shape[1]}, {shape[2]}, {shape[3]}]", LogLevel.Debug);
                        }
                    }
                }
                
                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor(inputName, tensor)
                };

                // Disposing the results releases the output buffers, so the values are copied into
                // a managed array before the method returns.
                using var results = session.Run(inputs);
                // Only the first output is read; the cast yields null when that output is not a
                // float tensor, and the method then returns null.
                var output = results.First().Value as Tensor<float>;
                if (output == null)
                {
                    ApplicationLogs.AddLog("FaceNet", "Model output is null", LogLevel.Debug);
                    return null;
                }

                // output.Length is the total element count over all dimensions, so an output of
                // shape [1, N] becomes a flat array of N floats, read by flat index.
                float[] embedding = new float[output.Length];
                for (int i = 0; i < output.Length; i++)
                {
                    embedding[i] = output.GetValue(i);
                }

                // Marks the current flags as working, which turns off all later retries for this
                // instance.
                formatConfirmed = true;
                return EmbeddingVectorUtils.EnsureTargetDimension(embedding);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("FaceNet", $"Error computing embedding: {ex.Message}", LogLevel.Debug);
                
                // Check if this is the "bad allocation" error that might be due to wrong format
                if (ex.Message.Contains("bad allocation") || ex.Message.Contains("RuntimeException"))
                {
                    // Try alternative formats
                    if (!formatConfirmed && TryAlternativeFormat())
                    {
                        // Reruns the whole pipeline once with the switched flags, but skips the
                        // size check and the shape warning of the first attempt.
                        try
                        {
                            // Retry with new format
                            float[] inputData = PreprocessImage(image, inputWidth, inputHeight, normalizeToZeroOne, useNchw, useBgr);
                            int[] shape = useNchw ? new[] { 1, 3, inputHeight, inputWidth } : new[] { 1, inputHeight, inputWidth, 3 };
                            
                            var tensor = new DenseTensor<float>(new Memory<float>(inputData), shape);
                            var inputs = new List<NamedOnnxValue>
                            {
                                NamedOnnxValue.CreateFromTensor(inputName, tensor)
                            };

                            using var results = session.Run(inputs);
                            var output = results.First().Value as Tensor<float>;
                            if (output == null)
                            {
                                return null;
                            }

                            float[] embedding = new float[output.Length];
                            for (int i = 0; i < output.Length; i++)
                            {
                                embedding[i] = output.GetValue(i);
                            }

                            // The result goes through EnsureTargetDimension before formatConfirmed
                            // is set, so an exception there leaves the format unconfirmed.
                            embedding = EmbeddingVectorUtils.EnsureTargetDimension(embedding);
                            formatConfirmed = true;
                            ApplicationLogs.AddLog("FaceNet", $"Successfully computed embedding with alternative format: " +
                                $"format={(useNchw ? "NCHW" : "NHWC")}, norm={(normalizeToZeroOne ? "[0,1]" : "[-1,1]")}, color={(useBgr ? "BGR" : "RGB")}", LogLevel.Debug);
                            return embedding;
                        }
                        catch (Exception retryEx)
                        {
                            // The switched flags stay in place after a failed retry, so the next
                            // failing call moves on to the following step of the sequence.
                            ApplicationLogs.AddLog("FaceNet", $"Retry also failed: {retryEx.Message}", LogLevel.Debug);
                        }
                    }
                }
                
                // Reports the first error, not the retry error, together with its stack trace,
                // then returns null as every caught failure does.
                ApplicationLogs.AddLog("FaceNet", $"Final error: {ex.Message}\nStack trace: {ex.StackTrace}", LogLevel.Debug);
                return null;
            }
        }

        /// <summary>
        /// Preprocess image for FaceNet embedding model according to specifications:
        /// - Input size: 160x160 (W x H)
        /// - Format: float32 (native float32 tensor)
        /// - Normalization: [0, 1] (divide by 255) if normalizeToZeroOne is true
        /// - Color order: RGB (if bgr is false)
        /// - Layout: NCHW [1,3,160,160] if nchw is true, else NHWC [1,160,160,3]
        /// - No batch dimension beyond the first (1 in shape)
        /// </summary>
        private static unsafe float[] PreprocessImage(Image image, int width, int height, bool normalizeToZeroOne, bool nchw, bool bgr)
        {
            using Bitmap resized = new Bitmap(width, height);
            using Graphics g = Graphics.FromImage(resized);
            // DrawImage stretches the whole image to width x height, so the aspect ratio is not
            // kept; bilinear interpolation smooths the resize.
            g.InterpolationMode = InterpolationMode.Bilinear;
            g.DrawImage(image, 0, 0, width, height);

            // One float per channel per pixel; 160x160 gives 76800 entries.
            float[] input = new float[3 * width * height];
            // Locking as Format24bppRgb returns 3 bytes per pixel, stored in memory in blue,
            // green, red order, which is why byte 0 is read as blue below.
            var bmpData = resized.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format24bppRgb
            );

            byte* basePtr = (byte*)bmpData.Scan0;
            // Rows can be padded to a multiple of 4 bytes, so each row start comes from the stride
            // rather than width * 3. A width of 15 has 45 bytes of pixels in a 48-byte row.
            int stride = bmpData.Stride;

            if (nchw)
            {
                // NCHW format: [1, 3, H, W] - Channels first
                // Process each channel separately for proper NCHW layout
                // Bitmap memory holds B, G, R per pixel
                int[] channelOrder = bgr ? new[] { 0, 1, 2 } : new[] { 2, 1, 0 }; // BGR or RGB
                
                for (int c = 0; c < 3; c++)
                {
                    // With RGB order, output channel 0 reads byte 2 (red) and channel 2 reads byte
                    // 0 (blue); with BGR order, the bytes are copied in memory order.
                    int srcChannel = channelOrder[c];
                    // Each channel fills one contiguous plane. At 160x160, channel 0 fills indices
                    // 0 to 25599, channel 1 starts at 25600 and channel 2 at 51200.
                    int dstIndex = c * height * width;
                    
                    for (int y = 0; y < height; y++)
                    {
                        byte* row = basePtr + y * stride;
                        for (int x = 0; x < width; x++)
                        {
                            float val = row[x * 3 + srcChannel];
                            // With [0,1] scaling, 0 maps to 0 and 255 maps to 1. The other branch
                            // maps 0 to about -0.996, 127.5 to 0 and 255 to about 0.996.
                            if (normalizeToZeroOne)
                            {
                                // Normalization [0, 1]
                                input[dstIndex++] = val / 255f;
                            }
                            else
                            {
                                // Normalization [-1, 1]
                                input[dstIndex++] = (val - 127.5f) / 128f;
                            }
                        }
                    }
                }
            }
            else
            {
                // NHWC format: [1, H, W, 3] - Channels last
                int dstIndex = 0;
                // Channels are interleaved per pixel, row by row: pixel (x=1, y=0) fills indices
                // 3, 4 and 5.
                for (int y = 0; y < height; y++)
                {
                    byte* row = basePtr + y * stride;
                    for (int x = 0; x < width; x++)
                    {
                        byte* pixel = row + x * 3;
                        if (bgr)
                        {
                            // BGR order: Blue, Green, Red
                            if (normalizeToZeroOne)
                            {
                                input[dstIndex++] = pixel[0] / 255f; // B
                                input[dstIndex++] = pixel[1] / 255f; // G
                                input[dstIndex++] = pixel[2] / 255f; // R
                            }
                            else
                            {
                                input[dstIndex++] = (pixel[0] - 127.5f) / 128f;
                                input[dstIndex++] = (pixel[1] - 127.5f) / 128f;
                                input[dstIndex++] = (pixel[2] - 127.5f) / 128f;
                            }
                        }
                        else
                        {
                            // RGB order: Red, Green, Blue (standard)
                            // pixel[2]=Red, pixel[1]=Green, pixel[0]=Blue
                            if (normalizeToZeroOne)
                            {
                                input[dstIndex++] = pixel[2] / 255f; // R
                                input[dstIndex++] = pixel[1] / 255f; // G
                                input[dstIndex++] = pixel[0] / 255f; // B
                            }
                            else
                            {
                                input[dstIndex++] = (pixel[2] - 127.5f) / 128f;
                                input[dstIndex++] = (pixel[1] - 127.5f) / 128f;
                                input[dstIndex++] = (pixel[0] - 127.5f) / 128f;
                            }
                        }
                    }
                }
            }

            // The returned array holds its own copies of the values, so nothing refers to the
            // locked buffer after it is unlocked.
            resized.UnlockBits(bmpData);
            return input;
        }

        public void Dispose()
        {
            // Releases the native session; the instance cannot compute embeddings afterwards.
            session?.Dispose();
        }
    }

    /// <summary>
    /// Basic embedding model that creates low-resolution face templates
    /// </summary>
    internal sealed class BasicEmbeddingModel : IEmbeddingModel
    {
        private readonly int width;
        private readonly int height;

        /// <summary>
        /// The default 16x16 template gives 256 values before EnsureTargetDimension runs. Bitmap
        /// rejects a zero size, so a zero dimension fails when the first embedding is computed.
        /// </summary>
        public BasicEmbeddingModel(int width = 16, int height = 16)
        {
            this.width = width;
            this.height = height;
        }

        public float[] ComputeEmbedding(Image image)
        {
            if (image == null)
            {
                return null;
            }

            using var small = new Bitmap(width, height);
            using var g = Graphics.FromImage(small);
            // No interpolation mode is set, so the Graphics default is used while the image is
            // shrunk.
            g.DrawImage(image, 0, 0, width, height);

            float[] template = new float[width * height];
            int index = 0;
            double mean = 0.0;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color c = small.GetPixel(x, y);
                    // Weighted luma scaled to [0,1]: a pure red pixel (255,0,0) gives 0.299, and
                    // white gives 1.
                    float gray = (0.299f * c.R + 0.587f * c.G + 0.114f * c.B) / 255f;
                    template[index++] = gray;
                    mean += gray;
                }
            }

            // The mean of all grey values is subtracted next, so overall brightness does not
            // affect the template.
            mean /= template.Length;

            double sumSq = 0.0;
            for (int i = 0; i < template.Length; i++)
            {
                // Each value becomes its offset from the mean, and the squares of those offsets
                // are summed.
                template[i] = (float)(template[i] - mean);
                sumSq += template[i] * template[i];
            }

            sumSq = Math.Sqrt(sumSq);
            // A uniform image has every offset at 0 and sumSq at 0, so a vector of zeros is
            // returned unscaled. Otherwise the vector is scaled to unit length; for example,
            // offsets (3, -4) become (0.6, -0.8).
            if (sumSq > 0.0)
            {
                for (int i = 0; i < template.Length; i++)
                {
                    template[i] = (float)(template[i] / sumSq);
                }
            }

            return EmbeddingVectorUtils.EnsureTargetDimension(template);
        }
    }

    /// <summary>
    /// SFace embedding model using ONNX Runtime with CPU execution provider
    /// </summary>
    internal sealed class SFaceEmbeddingModel : IEmbeddingModel, IDisposable
    {
        private readonly InferenceSession session;
        private readonly string inputName;
        private readonly int inputWidth;
        private readonly int inputHeight;
        private readonly bool useNchw;
        private readonly string modelPath;

        /// <summary>
        /// Width and height are used only where the metadata gives no fixed size. This model has no
        /// layout, colour or scaling parameters and no retry, so the layout chosen here never
        /// changes.
        /// </summary>
        public SFaceEmbeddingModel(string modelPath, int width = 112, int height = 112)
        {
            if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
            {
                throw new FileNotFoundException($"SFace ONNX model not found at: {modelPath}");
            }

            this.modelPath = modelPath;

            // Check if running on x86 architecture
            bool isX86 = !Environment.Is64BitProcess;
            bool isX64 = Environment.Is64BitProcess;
            
            if (isX86)
            {
                ApplicationLogs.AddLog("SFace", "WARNING: Running on x86 (32-bit) architecture. ONNX Runtime 1.19.0 may not support x86. SFace embedding model will not be available. Falling back to BasicEmbeddingModel.", LogLevel.Debug);
                throw new PlatformNotSupportedException("ONNX Runtime does not support x86 (32-bit) architecture in version 1.19.0. SFace embedding model requires x64 (64-bit) architecture. The system will fall back to BasicEmbeddingModel.");
            }

            var sessionOptions = new SessionOptions();
            
            // Use CPU execution
            sessionOptions.AppendExecutionProvider_CPU();
            
            // Configure memory options
            try
            {
                sessionOptions.EnableMemoryPattern = true;
                sessionOptions.EnableCpuMemArena = true;
            }
            catch
            {
                // Ignore if these options aren't supported
            }

            try
            {
                // Log model file size and architecture info
                var fileInfo = new FileInfo(modelPath);
                var sizeMB = fileInfo.Length / 1024 / 1024;
                string msg = $"Loading ONNX model from: {modelPath}, File size: {sizeMB} MB, Process architecture: {(isX64 ? "x64" : "x86")}, OS architecture: {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}";
                ApplicationLogs.AddLog("SFace", msg, LogLevel.Debug);
                
                session = new InferenceSession(modelPath, sessionOptions);
                ApplicationLogs.AddLog("SFace", "ONNX model loaded successfully", LogLevel.Debug);
            }
            catch (OutOfMemoryException memEx)
            {
                ApplicationLogs.AddLog("SFace", $"Out of memory loading model: {memEx.Message}. This is likely due to x86 memory constraints (2GB limit).", LogLevel.Debug);
                throw new InvalidOperationException("Failed to load ONNX model: Out of memory. x86 processes have a 2GB memory limit. Consider using a smaller model or switching to x64.", memEx);
            }
            catch (BadImageFormatException badFormatEx)
            {
                ApplicationLogs.AddLog("SFace", $"Bad image format: {badFormatEx.Message}. ONNX Runtime DLLs might be wrong architecture (x64 vs x86).", LogLevel.Debug);
                throw new InvalidOperationException("Failed to load ONNX model: Architecture mismatch. The ONNX Runtime DLLs might be x64 instead of x86. Ensure x86-compatible ONNX Runtime is installed.", badFormatEx);
            }
            catch (DllNotFoundException dllEx)
            {
                ApplicationLogs.AddLog("SFace", $"DLL not found: {dllEx.Message}. ONNX Runtime native DLLs might be missing.", LogLevel.Debug);
                throw new InvalidOperationException("Failed to load ONNX model: Missing native DLLs. Ensure ONNX Runtime native binaries are available for x86.", dllEx);
            }
            catch (Exception ex)
            {
                // Unlike the FaceNet constructor, every other load failure is rethrown as is, with
                // no check of the message.
                ApplicationLogs.AddLog("SFace", $"Error loading ONNX model: {ex.GetType().Name}: {ex.Message}", LogLevel.Debug);
                throw;
            }

            var inputMeta = session.InputMetadata;
            inputName = inputMeta.Keys.First();

            // Determine input shape (accept either [1,3,H,W] or [1,H,W,3])
            var dims = inputMeta[inputName].Dimensions;
            string dimsStr = string.Join(", ", dims);
            string dimMsg = $"Model input shape: [{dimsStr}], ElementType: {inputMeta[inputName].ElementType}";
            ApplicationLogs.AddLog("SFace", dimMsg, LogLevel.Debug);
            
            // Determine format and dimensions from model metadata
            bool nchwFormat = true; // Default to NCHW
            // The same shape rules as FaceNet apply, but a missing or unclear channel position
            // defaults to NCHW instead of to a parameter.
            if (dims.Length == 4)
            {
                if (dims[1] == 3)
                {
                    // NCHW format: [1, 3, H, W]
                    nchwFormat = true;
                    this.inputHeight = dims[2] > 0 ? dims[2] : height;
                    this.inputWidth = dims[3] > 0 ? dims[3] : width;
                }
                else if (dims[3] == 3)
                {
                    // NHWC format: [1, H, W, 3]
                    nchwFormat = false;
                    this.inputHeight = dims[1] > 0 ? dims[1] : height;
                    this.inputWidth = dims[2] > 0 ? dims[2] : width;
                }
                else
                {
                    // Unclear, default to NCHW
                    nchwFormat = true;
                    this.inputWidth = width;
                    this.inputHeight = height;
                }
            }
            else
            {
                // Default fallback
                nchwFormat = true;
                this.inputWidth = width;
                this.inputHeight = height;
            }
            // Assigned once, so every call encodes images in the same layout.
            this.useNchw = nchwFormat;

            string sizeMsg = $"Using input size: {this.inputWidth}x{this.inputHeight}, Format: {(useNchw ? "NCHW" : "NHWC")}";
            ApplicationLogs.AddLog("SFace", sizeMsg, LogLevel.Debug);
        }

        /// <summary>
        /// Returns null for a null image, a size mismatch, a non-float output or any exception; no
        /// second attempt is made.
        /// </summary>
        public float[] ComputeEmbedding(Image image)
        {
            if (image == null)
            {
                return null;
            }

            try
            {
                float[] inputData = PreprocessImage(image, inputWidth, inputHeight, useNchw);

                // Determine tensor shape based on format
                int[] shape = useNchw ? new[] { 1, 3, inputHeight, inputWidth } : new[] { 1, inputHeight, inputWidth, 3 };
                
                // Verify array size matches expected shape
                int expectedSize = shape[0] * shape[1] * shape[2] * shape[3];
                // 112x112 gives 37632 in either layout, and PreprocessImage allocates exactly that
                // many floats.
                if (inputData.Length != expectedSize)
                {
                    ApplicationLogs.AddLog("SFace", $"Input array size mismatch: expected {expectedSize}, got {inputData.Length}", LogLevel.Debug);
                    return null;
                }
                
                // Create tensor from array
                var tensor = new DenseTensor<float>(new Memory<float>(inputData), shape);
                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor(inputName, tensor)
                };

                using var results = session.Run(inputs);
                // Only the first output is read; a non-float output yields null and is logged.
                var output = results.First().Value as Tensor<float>;
                if (output == null)
                {
                    ApplicationLogs.AddLog("SFace", "Model output is null", LogLevel.Debug);
                    return null;
                }

                float[] embedding = new float[output.Length];
                for (int i = 0; i < output.Length; i++)
                {
                    embedding[i] = output.GetValue(i);
                }

                // SFace embeddings are typically L2 normalized, but we'll normalize again to be safe
                float norm = 0f;
                // Scales the vector to unit length: an output of (3, 4) has norm 5 and becomes
                // (0.6, 0.8). A norm of 0 leaves the vector of zeros as it is.
                for (int i = 0; i < embedding.Length; i++)
                {
                    norm += embedding[i] * embedding[i];
                }
                norm = (float)Math.Sqrt(norm);
                if (norm > 0f)
                {
                    for (int i = 0; i < embedding.Length; i++)
                    {
                        embedding[i] /= norm;
                    }
                }

                // The unit-length vector then goes through EnsureTargetDimension like the other
                // models.
                return EmbeddingVectorUtils.EnsureTargetDimension(embedding);
            }
            catch (Exception ex)
            {
                // Every failure, including one during preprocessing, is logged with its stack
                // trace and turned into a null result.
                ApplicationLogs.AddLog("SFace", $"Error computing embedding: {ex.Message}\nStack trace: {ex.StackTrace}", LogLevel.Debug);
                return null;
            }
        }

        /// <summary>
        /// Preprocess image for SFace embedding model according to specifications:
        /// - Input size: 112x112 (W x H)
        /// - Format: float32 (native float32 tensor)
        /// - Color order: BGR
        /// - Normalization: [0, 1] (divide by 255)
        /// - Layout: NCHW [1,3,112,112] if nchw is true, else NHWC [1,112,112,3]
        /// - No batch dimension beyond the first (1 in shape)
        /// </summary>
        private static unsafe float[] PreprocessImage(Image image, int width, int height, bool nchw)
        {
            using Bitmap resized = new Bitmap(width, height);
            using Graphics g = Graphics.FromImage(resized);
            // Stretches the image to the model size without keeping the aspect ratio, using
            // bilinear interpolation.
            g.InterpolationMode = InterpolationMode.Bilinear;
            g.DrawImage(image, 0, 0, width, height);

            // 112x112 gives 37632 floats: three channels for each pixel.
            float[] input = new float[3 * width * height];
            // The 24bpp lock stores each pixel as blue, green, red bytes, so BGR order needs no
            // reordering.
            var bmpData = resized.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format24bppRgb
            );

            byte* basePtr = (byte*)bmpData.Scan0;
            // Rows are addressed through the stride because each row can be padded beyond width *
            // 3 bytes.
            int stride = bmpData.Stride;

            if (nchw)
            {
                // NCHW format: [1, 3, H, W] - Channels first
                // SFace uses BGR order
                for (int c = 0; c < 3; c++)
                {
                    // The memory order is already B, G, R, so output channel c reads byte c
                    // directly.
                    int bmpChannel = c; // BGR: c=0->B(0), c=1->G(1), c=2->R(2)
                    // At 112x112, channel 0 fills indices 0 to 12543, channel 1 starts at 12544
                    // and channel 2 at 25088.
                    int dstIndex = c * height * width;
                    
                    for (int y = 0; y < height; y++)
                    {
                        byte* row = basePtr + y * stride;
                        for (int x = 0; x < width; x++)
                        {
                            // Only [0,1] scaling is used here: a byte value of 51 becomes 0.2.
                            float val = row[x * 3 + bmpChannel];
                            // Normalization [0, 1]
                            input[dstIndex++] = val / 255f;
                        }
                    }
                }
            }
            else
            {
                // NHWC format: [1, H, W, 3] - Channels last
                // SFace uses BGR order
                int dstIndex = 0;
                // Interleaved layout: pixel (x=1, y=0) fills indices 3, 4 and 5 with its blue,
                // green and red values.
                for (int y = 0; y < height; y++)
                {
                    byte* row = basePtr + y * stride;
                    for (int x = 0; x < width; x++)
                    {
                        byte* pixel = row + x * 3;
                        // BGR order: Blue, Green, Red
                        input[dstIndex++] = pixel[0] / 255f; // B
                        input[dstIndex++] = pixel[1] / 255f; // G
                        input[dstIndex++] = pixel[2] / 255f; // R
                    }
                }
            }

            // The float array holds copies of the pixel values, so it stays valid after the bitmap
            // is unlocked and disposed.
            resized.UnlockBits(bmpData);
            return input;
        }

        public void Dispose()
        {
            // Releases the native session; the instance cannot compute embeddings afterwards.
            session?.Dispose();
        }
    }
}
