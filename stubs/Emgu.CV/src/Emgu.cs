// Stand-in for Emgu.CV, the OpenCV wrapper the face code was written against (not served by NuGet).
// Only the members the suite calls, each handing the work on to OpenCvSharp4 and its native runtime.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Cv = OpenCvSharp;

namespace Emgu.CV
{
    /// <summary>
    /// Like Emgu's own loader, loads the native library from beside this assembly before first use, so it is found
    /// even when the assemblies run from a shadow copy (as under test runners). The library carries its own libjpeg
    /// under the system's names: the system libjpeg (used by System.Drawing) is put first in the global scope, and
    /// the library binds to its own copy.
    /// </summary>
    internal static class NativeLoader
    {
        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string fileName, int flags);

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Load()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) return;
            dlopen("libjpeg.so.62", 0x102); // RTLD_NOW | RTLD_GLOBAL
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(new Uri(typeof(NativeLoader).Assembly.CodeBase).LocalPath), "libOpenCvSharpExtern.so");
            if (System.IO.File.Exists(path)) dlopen(path, 0xA); // RTLD_NOW | RTLD_DEEPBIND
        }
    }

    public interface IInputArray { }
    public interface IOutputArray : IInputArray { }
    public interface IInputOutputArray : IOutputArray { }
    internal interface IHasMat { Cv.Mat CvMat { get; } }

    public class Mat : IInputOutputArray, IHasMat, IDisposable
    {
        internal Cv.Mat M;
        internal Mat(Cv.Mat m) { M = m; }
        public Mat() : this(new Cv.Mat()) { }
        public Mat(int rows, int cols, DepthType type, int channels) : this(new Cv.Mat(rows, cols, Cv.MatType.MakeType((int)type, channels))) { }
        Cv.Mat IHasMat.CvMat => M;
        public int Rows => M.Rows;
        public int Cols => M.Cols;
        public int Width => M.Width;
        public int Height => M.Height;
        public int NumberOfChannels => M.Channels();
        public IntPtr DataPointer => M.Data;

        /// <summary>Copies the pixels out as [rows, cols] (one channel) or [rows, cols, channels].</summary>
        public Array GetData(bool jagged = true)
        {
            using var c = M.Clone();
            Type t = c.Depth() switch { 0 => typeof(byte), 1 => typeof(sbyte), 2 => typeof(ushort), 3 => typeof(short), 4 => typeof(int), 5 => typeof(float), _ => typeof(double) };
            int ch = c.Channels();
            Array a = ch == 1 ? Array.CreateInstance(t, c.Rows, c.Cols) : Array.CreateInstance(t, c.Rows, c.Cols, ch);
            var bytes = new byte[(int)(c.Total() * c.ElemSize())];
            if (bytes.Length > 0) Marshal.Copy(c.Data, bytes, 0, bytes.Length);
            Buffer.BlockCopy(bytes, 0, a, 0, bytes.Length);
            return a;
        }

        public void CopyTo(Mat m) => M.CopyTo(m.M);
        /// <summary>
        /// tryShareData is ignored, so the image always gets its own copy of the pixels, whereas
        /// Emgu, when asked, may let the image share the Mat's buffer.
        /// </summary>
        public Image<TColor, TDepth> ToImage<TColor, TDepth>(bool tryShareData = false) where TColor : struct, IColor where TDepth : new()
            => new Image<TColor, TDepth>(Image<TColor, TDepth>.ToChannels(M, M.Channels()));
        public void Dispose() => M.Dispose();
    }

    /// <summary>
    /// TDepth is never used, so the pixels keep whatever depth the source Mat had, unlike Emgu,
    /// whose Image stores its data at the depth TDepth names.
    /// </summary>
    public class Image<TColor, TDepth> : IInputOutputArray, IHasMat, IDisposable where TColor : struct, IColor where TDepth : new()
    {
        private readonly Mat mat;
        internal Image(Cv.Mat m) { mat = new Mat(m); }
        public Image(string fileName) : this(ToChannels(Cv.Cv2.ImRead(fileName, Cv.ImreadModes.Color), 3)) { }
        Cv.Mat IHasMat.CvMat => mat.M;
        public Mat Mat => mat;
        public int Width => mat.Width;
        public int Height => mat.Height;

        /// <summary>Converts m (with `from` channels) to this image's channel count; m is kept when it already fits.</summary>
        internal static Cv.Mat ToChannels(Cv.Mat m, int from)
        {
            int to = default(TColor).Dimension;
            if (from == to) return m.Clone();
            var code = (from, to) switch
            {
                (1, 3) => Cv.ColorConversionCodes.GRAY2BGR,
                (4, 3) => Cv.ColorConversionCodes.BGRA2BGR,
                (3, 1) => Cv.ColorConversionCodes.BGR2GRAY,
                _ => Cv.ColorConversionCodes.BGRA2GRAY,
            };
            var r = new Cv.Mat();
            Cv.Cv2.CvtColor(m, r, code);
            return r;
        }

        /// <summary>
        /// Only the channel count changes: TOtherDepth is not applied, so an 8-bit image converted
        /// to a float image keeps 8-bit pixels, unlike Emgu's Convert, which also converts the
        /// depth.
        /// </summary>
        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>() where TOtherColor : struct, IColor where TOtherDepth : new()
            => new Image<TOtherColor, TOtherDepth>(Image<TOtherColor, TOtherDepth>.ToChannels(mat.M, mat.NumberOfChannels));

        public Image<TColor, TDepth> Copy(Rectangle roi)
        {
            using var sub = new Cv.Mat(mat.M, new Cv.Rect(roi.X, roi.Y, roi.Width, roi.Height));
            return new Image<TColor, TDepth>(sub.Clone());
        }

        public TColor GetAverage()
        {
            var s = Cv.Cv2.Mean(mat.M);
            object c = default(TColor).Dimension == 1 ? new Gray(s.Val0) : new Bgr(s.Val0, s.Val1, s.Val2);
            return (TColor)c;
        }

        /// <summary>
        /// Always builds a 24-bit BGR bitmap, grey and four-channel images included, unlike Emgu,
        /// which gives an 8-bit indexed bitmap with a grey palette for a Gray, byte image.
        /// </summary>
        public Bitmap ToBitmap() => BitmapExtension.ToBitmap(mat.M);
        public void Dispose() => mat.Dispose();
    }

    public static class BitmapExtension
    {
        /// <summary>32-bit bitmaps give 4 channels (BGRA), all others 3 (BGR).</summary>
        public static Mat ToMat(this Bitmap bitmap)
        {
            bool alpha = Image.IsAlphaPixelFormat(bitmap.PixelFormat) || bitmap.PixelFormat == PixelFormat.Format32bppRgb;
            var format = alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb;
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, format);
            try
            {
                using var view = Cv.Mat.FromPixelData(bitmap.Height, bitmap.Width, alpha ? Cv.MatType.CV_8UC4 : Cv.MatType.CV_8UC3, data.Scan0, data.Stride);
                return new Mat(view.Clone());
            }
            finally { bitmap.UnlockBits(data); }
        }

        public static Image<TColor, TDepth> ToImage<TColor, TDepth>(this Bitmap bitmap) where TColor : struct, IColor where TDepth : new()
        {
            using var m = bitmap.ToMat();
            return m.ToImage<TColor, TDepth>();
        }

        internal static Bitmap ToBitmap(Cv.Mat m)
        {
            var bmp = new Bitmap(m.Width, m.Height, PixelFormat.Format24bppRgb);
            using var bgr = new Cv.Mat();
            if (m.Channels() == 1) Cv.Cv2.CvtColor(m, bgr, Cv.ColorConversionCodes.GRAY2BGR); else if (m.Channels() == 4) Cv.Cv2.CvtColor(m, bgr, Cv.ColorConversionCodes.BGRA2BGR); else m.CopyTo(bgr);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                using var view = Cv.Mat.FromPixelData(bmp.Height, bmp.Width, Cv.MatType.CV_8UC3, data.Scan0, data.Stride);
                bgr.CopyTo(view);
            }
            finally { bmp.UnlockBits(data); }
            return bmp;
        }
    }

    public static class CvInvoke
    {
        internal static Cv.Mat In(IInputArray a) => a == null ? null : ((IHasMat)a).CvMat;

        public static void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code, int dstCn = 0)
            => Cv.Cv2.CvtColor(In(src), In(dst), (Cv.ColorConversionCodes)code, dstCn);

        public static void Laplacian(IInputArray src, IOutputArray dst, DepthType ddepth, int ksize = 1, double scale = 1, double delta = 0, BorderType borderType = BorderType.Reflect101)
            => Cv.Cv2.Laplacian(In(src), In(dst), Cv.MatType.MakeType((int)ddepth, 1), ksize, scale, delta, (Cv.BorderTypes)borderType);

        /// <summary>Writes the per-channel mean and standard deviation as channels x 1 double matrices.</summary>
        public static void MeanStdDev(IInputArray arr, IOutputArray mean, IOutputArray stdDev, IInputArray mask = null)
        {
            if (mask == null) Cv.Cv2.MeanStdDev(In(arr), In(mean), In(stdDev));
            else Cv.Cv2.MeanStdDev(In(arr), In(mean), In(stdDev), In(mask));
        }

        public static void WarpAffine(IInputArray src, IOutputArray dst, IInputArray mapMatrix, Size dsize, Inter interpMethod = Inter.Linear, Warp warpMethod = Warp.Default, BorderType borderMode = BorderType.Constant, MCvScalar borderValue = default)
            => Cv.Cv2.WarpAffine(In(src), In(dst), In(mapMatrix), new Cv.Size(dsize.Width, dsize.Height), (Cv.InterpolationFlags)((int)interpMethod | (int)warpMethod), (Cv.BorderTypes)borderMode, new Cv.Scalar(borderValue.V0, borderValue.V1, borderValue.V2, borderValue.V3));
    }

    public class CascadeClassifier : IDisposable
    {
        private readonly Cv.CascadeClassifier c;
        public CascadeClassifier(string fileName)
        {
            c = new Cv.CascadeClassifier(fileName);
            if (c.Empty()) throw new ArgumentException("Unable to load cascade classifier from " + fileName);
        }

        public Rectangle[] DetectMultiScale(IInputArray image, double scaleFactor = 1.1, int minNeighbors = 3, Size minSize = default, Size maxSize = default)
            => c.DetectMultiScale(CvInvoke.In(image), scaleFactor, minNeighbors, 0, new Cv.Size(minSize.Width, minSize.Height), new Cv.Size(maxSize.Width, maxSize.Height))
                .Select(r => new Rectangle(r.X, r.Y, r.Width, r.Height)).ToArray();

        public void Dispose() => c.Dispose();
    }

    public class FaceDetectorYN : IDisposable
    {
        private readonly Cv.FaceDetectorYN d;
        public FaceDetectorYN(string model, string config, Size inputSize, float scoreThreshold = 0.9f, float nmsThreshold = 0.3f, int topK = 5000, Dnn.Backend backendId = Dnn.Backend.Default, Dnn.Target targetId = Dnn.Target.Cpu)
            => d = Cv.FaceDetectorYN.Create(model, config, new Cv.Size(inputSize.Width, inputSize.Height), scoreThreshold, nmsThreshold, topK, (Cv.Dnn.Backend)backendId, (Cv.Dnn.Target)targetId);

        /// <summary>Each row of faces: box x, y, width, height, five landmark points, score.</summary>
        public int Detect(IInputArray image, IOutputArray faces) => d.Detect(CvInvoke.In(image), CvInvoke.In(faces));
        public void Dispose() => d.Dispose();
    }
}

namespace Emgu.CV.Structure
{
    public struct Bgr : IColor
    {
        public Bgr(double blue, double green, double red) { Blue = blue; Green = green; Red = red; }
        public double Blue, Green, Red;
        public int Dimension => 3;
    }

    public struct Gray : IColor
    {
        public Gray(double intensity) { Intensity = intensity; }
        public double Intensity;
        public int Dimension => 1;
    }

    public struct MCvScalar
    {
        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0) { V0 = v0; V1 = v1; V2 = v2; V3 = v3; }
        public double V0, V1, V2, V3;
    }
}

namespace Emgu.CV
{
    public interface IColor { int Dimension { get; } }
}

namespace Emgu.CV.CvEnum
{
    public enum DepthType { Default = -1, Cv8U = 0, Cv8S = 1, Cv16U = 2, Cv16S = 3, Cv32S = 4, Cv32F = 5, Cv64F = 6 }
    public enum ColorConversion { Bgra2Bgr = 1 }
    public enum BorderType { Constant = 0, Reflect101 = 4 }
    public enum Inter { Linear = 1 }
    public enum Warp { Default = 0 }
}

namespace Emgu.CV.Dnn
{
    public enum Backend { Default = 0 }
    public enum Target { Cpu = 0 }
}

namespace Emgu.CV.Util
{
    public class VectorOfRect : IInputArray
    {
        internal readonly Rectangle[] Items;
        /// <summary>
        /// Keeps a reference to the caller's array, so later changes to it show in the vector,
        /// unlike Emgu, which copies the rectangles into a native vector here.
        /// </summary>
        public VectorOfRect(Rectangle[] values) { Items = values; }
    }

    public class VectorOfPointF
    {
        private readonly PointF[] items;
        internal VectorOfPointF(PointF[] values) { items = values; }
        /// <summary>
        /// Hands out the held array itself, so changes to the result change the vector, unlike
        /// Emgu, whose ToArray copies the points out of the native vector.
        /// </summary>
        public PointF[] ToArray() => items;
    }

    public class VectorOfVectorOfPointF : IInputOutputArray
    {
        internal PointF[][] Items = new PointF[0][];
        public int Size => Items.Length;
        public VectorOfPointF this[int index] => new VectorOfPointF(Items[index]);
    }
}

namespace Emgu.CV.Face
{
    public class FacemarkLBFParams
    {
        internal readonly Cv.Face.FacemarkLBF.Params P = new Cv.Face.FacemarkLBF.Params();
    }

    public class FacemarkLBF : IDisposable
    {
        private readonly Cv.Face.FacemarkLBF f;
        public FacemarkLBF(FacemarkLBFParams parameters) { f = Cv.Face.FacemarkLBF.Create(parameters.P); }

        public bool Fit(IInputArray image, Util.VectorOfRect faces, Util.VectorOfVectorOfPointF landmarks)
        {
            using var rects = Cv.InputArray.Create(faces.Items.Select(r => new Cv.Rect(r.X, r.Y, r.Width, r.Height)).ToArray());
            bool ok = f.Fit(CvInvoke.In(image), rects, out Cv.Point2f[][] points);
            landmarks.Items = points.Select(v => v.Select(p => new PointF(p.X, p.Y)).ToArray()).ToArray();
            return ok;
        }

        public void Dispose() => f.Dispose();
    }
}

namespace Emgu.CV.Flann
{
    /// <summary>Named by a using in the suite; nothing in it is called.</summary>
    internal static class Unused { }
}
