// Stand-in for DirectShowLib (the .NET wrapper of Windows DirectShow, a COM capture/playback API).
// DirectShow exists only on Windows, so this keeps just the names the VideoCapture code calls:
// the interfaces, structures, enums and GUID tables. No capture device is ever found
// (GetDevicesOfCat returns an empty array) and the coclasses expose no graph interfaces, so the
// code takes its no-device paths.
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public class DsDevice
    {
        public IMoniker Mon { get; private set; }
        public string Name { get; private set; }
        public string DevicePath { get; private set; }

        /// <summary>
        /// DirectShowLib builds one DsDevice per moniker and reads Name and DevicePath from that
        /// moniker; this stub has nothing that sets Mon, Name or DevicePath, so they stay null.
        /// </summary>
        public static DsDevice[] GetDevicesOfCat(Guid filterCategory) => new DsDevice[0];
    }

    public class DsGuid
    {
        private readonly Guid guid;
        public DsGuid(Guid g) { guid = g; }
        public static implicit operator Guid(DsGuid g) => g.guid;
        public static implicit operator DsGuid(Guid g) => new DsGuid(g);
        public override string ToString() => guid.ToString();
    }

    public class DsLong
    {
        private readonly long value;
        /// <summary>
        /// The stored value cannot be read back in this stub, unlike DirectShowLib's DsLong, which
        /// offers ToInt64 and implicit conversions to and from long.
        /// </summary>
        public DsLong(long v) { value = v; }
        public static DsLong FromInt64(long v) => new DsLong(v);
    }

    public class DsRect
    {
        public int left, top, right, bottom;
        public static DsRect FromRectangle(Rectangle r) => new DsRect { left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom };
    }

    public struct DsCAUUID
    {
        public int cElems;
        public IntPtr pElems;
    }

    public struct PinInfo
    {
        public IBaseFilter filter;
        public PinDirection dir;
        public string name;
    }

    public struct FilterInfo
    {
        public string achName;
        public IFilterGraph pGraph;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public bool fixedSizeSamples;
        public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader2
    {
        public DsRect SrcRect;
        public DsRect TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public long AvgTimePerFrame;
        public int InterlaceFlags;
        public int CopyProtectFlags;
        public int PictAspectRatioX;
        public int PictAspectRatioY;
        public int ControlFlags;
        public int Reserved2;
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class WaveFormatEx
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    public static class DsUtils
    {
        /// <summary>
        /// Empty here; DirectShowLib frees the format block and releases the unknown pointer held
        /// by the media type.
        /// </summary>
        public static void FreeAMMediaType(AMMediaType mediaType) { }
        /// <summary>
        /// Empty here; DirectShowLib releases the COM reference to the filter held in the pin info.
        /// </summary>
        public static void FreePinInfo(PinInfo pinInfo) { }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// Always null here, whereas DirectShowLib looks up DirectShow's message text for the code.
        /// </summary>
        public static string GetErrorText(int hr) => null;
    }

    // Coclasses: no DirectShow here, so they expose none of the graph interfaces.
    public class FilterGraph { }
    /// <summary>
    /// Like FilterGraph, this class and VideoMixingRenderer cannot be cast to any graph interface
    /// here, so such a cast throws InvalidCastException; DirectShowLib's COM classes return the
    /// created object's interface instead.
    /// </summary>
    public class CaptureGraphBuilder2 { }
    public class VideoMixingRenderer { }

    public enum PinDirection { Input, Output }
    public enum FilterState { Stopped, Paused, Running }
    [Flags] public enum WindowStyle { Child = 0x40000000, ClipChildren = 0x02000000 }
    public enum VfwCompressDialogs { Config = 1, About = 2 }
    public enum VMRMode { Windowed = 1, Windowless = 2, Renderless = 4 }
    public enum VMRAspectRatioMode { None, LetterBox }
    [Flags] public enum AMSeekingSeekingFlags { NoPositioning = 0, AbsolutePositioning = 1 }
    public enum EventCode { Complete = 1, UserAbort = 2, ErrorAbort = 3, DeviceLost = 0x1f }
    [Flags] public enum AnalogVideoStandard { None = 0, NTSC_M = 1, PAL_B = 0x10 }
    [Flags] public enum VideoProcAmpFlags { None = 0, Auto = 1, Manual = 2 }
    public enum VideoProcAmpProperty { Brightness, Contrast, Hue, Saturation, Sharpness, Gamma, ColorEnable, WhiteBalance, BacklightCompensation, Gain }

    public enum PhysicalConnectorType
    {
        Video_Tuner = 1, Video_Composite, Video_SVideo, Video_RGB, Video_YRYBY, Video_SerialDigital, Video_ParallelDigital,
        Video_SCSI, Video_AUX, Video_1394, Video_USB, Video_VideoDecoder, Video_VideoEncoder,
        Audio_Tuner = 0x1000, Audio_Line, Audio_Mic, Audio_AESDigital, Audio_SPDIFDigital, Audio_SCSI, Audio_AUX, Audio_1394,
        Audio_USB, Audio_AudioDecoder
    }

    // GUID tables: each value is derived from its name, so every name has its own GUID.
    public abstract class GuidTable
    {
        /// <summary>
        /// Unlike DirectShowLib's tables, which hold DirectShow's fixed identifiers, each value
        /// here is the MD5 hash of the member's name, recomputed on every read; the same name
        /// always gives the same GUID.
        /// </summary>
        protected static Guid G([CallerMemberName] string name = "")
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name)));
        }
    }

    public class MediaType : GuidTable
    {
        public static Guid Video => G(); public static Guid Interleaved => G(); public static Guid Stream => G();
    }

    public class FormatType : GuidTable
    {
        public static Guid VideoInfo => G(); public static Guid VideoInfo2 => G(); public static Guid WaveEx => G();
    }

    public class PinCategory : GuidTable
    {
        public static Guid Capture => G(); public static Guid AnalogVideoIn => G();
    }

    public class FilterCategory : GuidTable
    {
        public static Guid VideoInputDevice => G(); public static Guid AMKSCapture => G();
        public static Guid AudioInputDevice => G(); public static Guid AMKSCrossbar => G();
    }

    public class PropSetID : GuidTable
    {
        public static Guid Pin => G();
    }

    public class MediaSubType : GuidTable
    {
        public static Guid A2B10G10R10 => G(); public static Guid A2R10G10B10 => G(); public static Guid AI44 => G(); public static Guid AIFF => G();
        public static Guid ARGB1555 => G(); public static Guid ARGB1555_D3D_DX7_RT => G(); public static Guid ARGB1555_D3D_DX9_RT => G();
        public static Guid ARGB32 => G(); public static Guid ARGB32_D3D_DX7_RT => G(); public static Guid ARGB32_D3D_DX9_RT => G();
        public static Guid ARGB4444 => G(); public static Guid ARGB4444_D3D_DX7_RT => G(); public static Guid ARGB4444_D3D_DX9_RT => G();
        public static Guid AU => G(); public static Guid AYUV => G(); public static Guid AnalogVideo_NTSC_M => G();
        public static Guid AnalogVideo_PAL_B => G(); public static Guid AnalogVideo_PAL_D => G(); public static Guid AnalogVideo_PAL_G => G();
        public static Guid AnalogVideo_PAL_H => G(); public static Guid AnalogVideo_PAL_I => G(); public static Guid AnalogVideo_PAL_M => G();
        public static Guid AnalogVideo_PAL_N => G(); public static Guid AnalogVideo_PAL_N_COMBO => G(); public static Guid AnalogVideo_SECAM_B => G();
        public static Guid AnalogVideo_SECAM_D => G(); public static Guid AnalogVideo_SECAM_G => G(); public static Guid AnalogVideo_SECAM_H => G();
        public static Guid AnalogVideo_SECAM_K => G(); public static Guid AnalogVideo_SECAM_K1 => G(); public static Guid AnalogVideo_SECAM_L => G();
        public static Guid Asf => G(); public static Guid AtscSI => G(); public static Guid Avi => G(); public static Guid CFCC => G();
        public static Guid CLJR => G(); public static Guid CLPL => G(); public static Guid CPLA => G(); public static Guid DOLBY_AC3_SPDIF => G();
        public static Guid DRM_Audio => G(); public static Guid DVCS => G(); public static Guid DVSD => G(); public static Guid Data708_608 => G();
        public static Guid DolbyAC3 => G(); public static Guid DssAudio => G(); public static Guid DssVideo => G(); public static Guid DtvCcData => G();
        public static Guid DvbSI => G(); public static Guid H264 => G(); public static Guid I420 => G(); public static Guid IA44 => G();
        public static Guid IEEE_FLOAT => G(); public static Guid IF09 => G(); public static Guid IJPG => G(); public static Guid IMC1 => G();
        public static Guid IMC2 => G(); public static Guid IMC3 => G(); public static Guid IMC4 => G(); public static Guid IYUV => G();
        public static Guid Line21_BytePair => G(); public static Guid Line21_GOPPacket => G(); public static Guid Line21_VBIRawData => G();
        public static Guid MDVF => G(); public static Guid MJPG => G(); public static Guid MPEG1Audio => G(); public static Guid MPEG1AudioPayload => G();
        public static Guid MPEG1Packet => G(); public static Guid MPEG1Payload => G(); public static Guid MPEG1System => G();
        public static Guid MPEG1SystemStream => G(); public static Guid MPEG1Video => G(); public static Guid MPEG1VideoCD => G();
        public static Guid Mpeg2Audio => G(); public static Guid Mpeg2Data => G(); public static Guid Mpeg2Program => G();
        public static Guid Mpeg2Transport => G(); public static Guid Mpeg2TransportStride => G(); public static Guid Mpeg2Video => G();
        public static Guid NV12 => G(); public static Guid NV24 => G(); public static Guid None => G(); public static Guid Null => G();
        public static Guid Overlay => G(); public static Guid PCM => G(); public static Guid PCMAudio_Obsolete => G(); public static Guid PLUM => G();
        public static Guid QTJpeg => G(); public static Guid QTMovie => G(); public static Guid QTRle => G(); public static Guid QTRpza => G();
        public static Guid QTSmc => G(); public static Guid RAW_SPORT => G(); public static Guid RGB1 => G(); public static Guid RGB16_D3D_DX7_RT => G();
        public static Guid RGB16_D3D_DX9_RT => G(); public static Guid RGB24 => G(); public static Guid RGB32 => G(); public static Guid RGB32_D3D_DX7_RT => G();
        public static Guid RGB32_D3D_DX9_RT => G(); public static Guid RGB4 => G(); public static Guid RGB555 => G(); public static Guid RGB565 => G();
        public static Guid RGB8 => G(); public static Guid S340 => G(); public static Guid S342 => G(); public static Guid SPDIF_TAG_241h => G();
        public static Guid TELETEXT => G(); public static Guid TVMJ => G(); public static Guid UYVY => G(); public static Guid VPS => G();
        public static Guid VPVBI => G(); public static Guid VPVideo => G(); public static Guid VideoImage => G(); public static Guid WAKE => G();
        public static Guid WAVE => G(); public static Guid WSS => G(); public static Guid WebStream => G(); public static Guid Y211 => G();
        public static Guid Y411 => G(); public static Guid Y41P => G(); public static Guid YUY2 => G(); public static Guid YUYV => G();
        public static Guid YV12 => G(); public static Guid YVU9 => G(); public static Guid YVYU => G(); public static Guid dv25 => G();
        public static Guid dv50 => G(); public static Guid dvh1 => G(); public static Guid dvhd => G(); public static Guid dvsl => G();
    }

    public interface IBaseFilter
    {
        int GetClassID(out Guid pClassID);
        int GetState(int dwMilliSecsTimeout, out FilterState filtState);
        int EnumPins(out IEnumPins ppEnum);
        int QueryFilterInfo(out FilterInfo pInfo);
    }

    public interface IPin
    {
        int ConnectedTo(out IPin ppPin);
        int QueryPinInfo(out PinInfo pInfo);
    }

    public interface IEnumPins { int Next(int cPins, IPin[] ppPins, IntPtr pcFetched); }
    public interface IEnumFilters { int Next(int cFilters, IBaseFilter[] ppFilter, IntPtr pcFetched); }

    public interface IFilterGraph
    {
        int AddFilter(IBaseFilter pFilter, string pName);
        int EnumFilters(out IEnumFilters ppEnum);
        int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt);
    }

    public interface IGraphBuilder : IFilterGraph { int RenderFile(string lpcwstrFile, string lpcwstrPlayList); }
    public interface IFilterGraph2 : IGraphBuilder { }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
        int GetFiltergraph(out IGraphBuilder ppfg);
        int FindInterface(DsGuid pCategory, DsGuid pType, IBaseFilter pf, DsGuid riid, out object ppint);
        int RenderStream(DsGuid PinCategory, DsGuid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
        int FindPin(object pSource, PinDirection pindir, DsGuid PinCategory, DsGuid MediaType, bool fUnconnected, int ZeroBasedIndex, out IPin ppPin);
    }

    public interface IMediaControl
    {
        int Run();
        int Pause();
        int Stop();
        int StopWhenReady();
    }

    public interface IMediaSeeking
    {
        int GetDuration(out long pDuration);
        int GetCurrentPosition(out long pCurrent);
        int SetPositions(DsLong pCurrent, AMSeekingSeekingFlags dwCurrentFlags, DsLong pStop, AMSeekingSeekingFlags dwStopFlags);
    }

    public interface IMediaEventEx
    {
        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);
        int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2);
    }

    public interface IBasicAudio
    {
        int put_Volume(int lVolume);
        int get_Volume(out int plVolume);
    }

    public interface IBasicVideo { int GetCurrentImage(ref int pBufferSize, IntPtr pDIBImage); }

    public interface IVideoWindow
    {
        int put_WindowStyle(WindowStyle WindowStyle);
        int put_Left(int Left);
        int put_Width(int Width);
        int get_Width(out int pWidth);
        int put_Top(int Top);
        int put_Height(int Height);
        int get_Height(out int pHeight);
        int put_Owner(IntPtr Owner);
    }

    public interface IVMRFilterConfig { int SetRenderingMode(VMRMode Mode); }

    public interface IVMRWindowlessControl
    {
        int GetNativeVideoSize(out int lpWidth, out int lpHeight, out int lpARWidth, out int lpARHeight);
        int SetVideoPosition(DsRect lpSRCRect, DsRect lpDSTRect);
        int SetAspectRatioMode(VMRAspectRatioMode AspectRatioMode);
        int SetVideoClippingWindow(IntPtr hwnd);
        int RepaintVideo(IntPtr hwnd, IntPtr hdc);
        int DisplayModeChanged();
        int GetCurrentImage(out IntPtr lpDib);
    }

    public interface IAMStreamConfig
    {
        int SetFormat(AMMediaType pmt);
        int GetFormat(out AMMediaType pmt);
        int GetNumberOfCapabilities(out int piCount, out int piSize);
        int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC);
    }

    public interface IAMCrossbar
    {
        int get_PinCounts(out int OutputPinCount, out int InputPinCount);
        int CanRoute(int OutputPinIndex, int InputPinIndex);
        int Route(int OutputPinIndex, int InputPinIndex);
        int get_IsRoutedTo(int OutputPinIndex, out int InputPinIndex);
        int get_CrossbarPinInfo(bool IsInputPin, int PinIndex, out int PinIndexRelated, out PhysicalConnectorType PhysicalType);
    }

    public interface IAMVideoProcAmp
    {
        int GetRange(VideoProcAmpProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out VideoProcAmpFlags pCapsFlags);
        int Set(VideoProcAmpProperty Property, int lValue, VideoProcAmpFlags Flags);
    }

    public interface IAMAnalogVideoDecoder
    {
        int get_AvailableTVFormats(out AnalogVideoStandard lAnalogVideoStandard);
        int put_TVFormat(AnalogVideoStandard lAnalogVideoStandard);
        int get_TVFormat(out AnalogVideoStandard plAnalogVideoStandard);
    }

    public interface IAMVfwCompressDialogs { int ShowDialog(VfwCompressDialogs iDialog, IntPtr hwnd); }
    public interface ISpecifyPropertyPages { int GetPages(out DsCAUUID pPages); }

    public interface IKsPropertySet
    {
        int Get(Guid guidPropSet, int dwPropID, IntPtr pInstanceData, int cbInstanceData, IntPtr pPropData, int cbPropData, out int pcbReturned);
    }

    public interface IAMVideoCompression { }
    public interface ISampleGrabber { }
}

namespace DirectShowLib.Utils
{
    public static class FilterGraphTools
    {
        /// <summary>
        /// Empty here; DirectShowLib disconnects every pin of the filter.
        /// </summary>
        public static void DisconnectPins(IBaseFilter filter) { }
        /// <summary>
        /// Empty here; DirectShowLib disconnects the pins of every filter in the graph.
        /// </summary>
        public static void DisconnectAllPins(IGraphBuilder graphBuilder) { }
    }
}
