/*
 * Wraps DirectShow work for an analog capture card: it lists capture and crossbar devices, builds
 * a filter graph from them, reads and applies crossbar routings, picks a capture format and grabs
 * a still frame from a running graph. The device lookups feed BuildFilter, and BuildGraph adds the
 * resulting filters to the caller's graph. BuildGraph links the crossbar's decoder outputs to the
 * capture filter and the capture pin to a renderer made from a fixed CLSID. GetRoutingList builds
 * its own graph in the same way to reach the crossbar's IAMCrossbar, and FindRouting and
 * SetCrossbar then apply a chosen entry. Every member is static and no state is kept between
 * calls, so the caller owns each graph, filter and interface returned. The remaining members turn
 * DirectShow values into display text or fit a video size into a control.
 */
using GalnoBex.Logging;
using DirectShowLib;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace VideoCapture
{
    public class CaptureHelper
    {
        /// <summary>
        /// Fixed at false; the getter has no other branch.
        /// </summary>
        public static bool UseCaptureNew => false;

        public static void checkHR(int hr, string msg)
        {
        }

        /// <summary>
        /// Adds the crossbar, then the capture filter, then the renderer to pGraph, in that order,
        /// because each connection needs both of its filters already in the graph. Each stage runs
        /// only if the filters it needs were found. Without a crossbar, only the capture and
        /// renderer stages run. Without a capture filter, only the crossbar is added and
        /// videoFilter stays null. Pins are found by exact display name through GetPin, so a card
        /// whose pins carry other names will not match here.
        /// </summary>
        public static void BuildGraph(IGraphBuilder pGraph, string deviceName, string crossbarDeviceName, out IBaseFilter captureFilter,
            out IBaseFilter crossbarFilter, out IBaseFilter videoFilter)
        {
            ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.BuildGraph() - Starting, deviceName='{deviceName}', crossbarDeviceName='{crossbarDeviceName}'", Microsoft.Extensions.Logging.LogLevel.Debug);
            
            // videoFilter is only set once a capture filter exists, so it has to start as null for
            // the paths that skip the renderer.
            videoFilter = null;
            var hr = 0;
            var vmr9 = new Guid("{B87BEB7B-8D29-423F-AE4D-6582C10175AC}"); // CLSID_VideoMixingRenderer
            
            ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.BuildGraph() - Finding crossbar device: '{crossbarDeviceName}'", Microsoft.Extensions.Logging.LogLevel.Debug);
            // FindDevice matches on either the friendly name or the device path, so
            // crossbarDeviceName may be either; it is still passed to AddFilter as the filter's
            // name in the graph.
            var crossbarDevice = FindCrossbarDevice(crossbarDeviceName);
            ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.BuildGraph() - Crossbar device found: {(crossbarDevice != null ? "Yes" : "No")}", Microsoft.Extensions.Logging.LogLevel.Debug);
            
            // BuildFilter returns null for a null device, so a missing crossbar falls into the
            // else branch instead of throwing.
            crossbarFilter = BuildFilter(crossbarDevice);
            if (crossbarFilter != null)
            {
                hr = pGraph.AddFilter(crossbarFilter, crossbarDeviceName);
                ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.BuildGraph() - AddFilter(crossbar) result: hr=0x{hr:X8}", Microsoft.Extensions.Logging.LogLevel.Debug);
                checkHR(hr, "Can not add crossbar: " + crossbarDeviceName);
            }
            else
            {
                ApplicationLogs.AddLog(nameof(VideoCapture), "CaptureHelper.BuildGraph() - crossbarFilter is null, skipping", Microsoft.Extensions.Logging.LogLevel.Debug);
            }

            ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.BuildGraph() - Finding capture device: '{deviceName}'", Microsoft.Extensions.Logging.LogLevel.Debug);
            var captureDevice = FindCaptureDevice(deviceName);
            ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.BuildGraph() - Capture device found: {(captureDevice != null ? "Yes" : "No")}", Microsoft.Extensions.Logging.LogLevel.Debug);
            
            captureFilter = BuildFilter(captureDevice);
            if (captureFilter != null)
            {
                hr = pGraph.AddFilter(captureFilter, deviceName);
                ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.BuildGraph() - AddFilter(capture) result: hr=0x{hr:X8}", Microsoft.Extensions.Logging.LogLevel.Debug);
                checkHR(hr, "Can not add capture filter: " + deviceName);
            }
            else
            {
                ApplicationLogs.AddLog(nameof(VideoCapture), "CaptureHelper.BuildGraph() - ERROR: captureFilter is null!", Microsoft.Extensions.Logging.LogLevel.Debug);
            }

            // Both filters must be in the graph before ConnectDirect. The video and audio decoder
            // outputs of the crossbar each go to the matching analog input of the capture filter.
            if (captureFilter != null && crossbarFilter != null)
            {
                ApplicationLogs.AddLog(nameof(VideoCapture), "CaptureHelper.BuildGraph() - Connecting crossbar and capture filters", Microsoft.Extensions.Logging.LogLevel.Debug);
                
                // Connect output from crossbar to the input of the capture device
                hr = pGraph.ConnectDirect(
                    GetPin(crossbarFilter, "0: Video Decoder Out"),
                    GetPin(captureFilter, "Analog Video In"),
                    null);
                ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.BuildGraph() - ConnectDirect(video) result: hr=0x{hr:X8}", Microsoft.Extensions.Logging.LogLevel.Debug);
                checkHR(hr, "Can't connect video " + crossbarDeviceName + " and " + deviceName);

                hr = pGraph.ConnectDirect(
                    GetPin(crossbarFilter, "1: Audio Decoder Out"),
                    GetPin(captureFilter, "Analog Audioinput"),
                    null);
                ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.BuildGraph() - ConnectDirect(audio) result: hr=0x{hr:X8}", Microsoft.Extensions.Logging.LogLevel.Debug);
                checkHR(hr, "Can't connect audio " + crossbarDeviceName + " and " + deviceName);
            }

            // The renderer is only created when there is a capture filter to feed it, which keeps
            // a graph with no capture device free of an unconnected renderer.
            if (captureFilter != null)
            {
                ApplicationLogs.AddLog(nameof(VideoCapture), "CaptureHelper.BuildGraph() - Adding Video Renderer", Microsoft.Extensions.Logging.LogLevel.Debug);
                
                // Add Video Mixing Renderer filter
                IBaseFilter vmr9Filter = (IBaseFilter)Activator.CreateInstance(Type.GetTypeFromCLSID(vmr9));
                hr = pGraph.AddFilter(vmr9Filter, "Video Renderer");
                ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.BuildGraph() - AddFilter(VideoRenderer) result: hr=0x{hr:X8}", Microsoft.Extensions.Logging.LogLevel.Debug);
                checkHR(hr, "Can't add Video Renderer to graph");

                // Return the video renderer filter
                videoFilter = vmr9Filter;
                
                // Links the capture filter's "Capture" pin straight to the renderer's first input;
                // ConnectDirect inserts no intermediate filters, so the two pins must agree on a
                // media type themselves.
                hr = pGraph.ConnectDirect(GetPin(captureFilter, "Capture"), GetPin(vmr9Filter, "VMR Input0"), null);
                ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.BuildGraph() - ConnectDirect(capture->renderer) result: hr=0x{hr:X8}", Microsoft.Extensions.Logging.LogLevel.Debug);
                checkHR(hr, "Can't connect " + deviceName + " and Video Renderer");
            }
            
            ApplicationLogs.AddLog(nameof(VideoCapture), "CaptureHelper.BuildGraph() - Complete", Microsoft.Extensions.Logging.LogLevel.Debug);
        }

        /// <summary>
        /// Turns an enumerated device into a filter by binding its moniker to IBaseFilter. A null
        /// device gives null, and so does a bound object that does not implement IBaseFilter,
        /// because of the "as" cast.
        /// </summary>
        public static IBaseFilter BuildFilter(DsDevice device)
        {
            if (device == null)
            {
                return null;
            }
            object @object = null;
            var guid = typeof(IBaseFilter).GUID;
            device.Mon.BindToObject(null, null, ref guid, out @object);
            return @object as IBaseFilter;
        }

        /// <summary>
        /// Walks the filter's pins one at a time and returns the first whose name equals pinname
        /// exactly (case-sensitive). Returns null when none matches, and callers pass that result
        /// straight into ConnectDirect.
        /// </summary>
        public static IPin GetPin(IBaseFilter filter, string pinname)
        {
            IEnumPins epins;
            var hr = filter.EnumPins(out epins);
            checkHR(hr, "Can't enumerate pins");
            // Buffer for the fetched-count output of IEnumPins.Next; four bytes hold the single
            // count value.
            var nthis = Marshal.AllocCoTaskMem(4);
            IPin[] pins = new IPin[1];
            
            // Next returns 0 (S_OK) only while it still fills the one requested slot, so the loop
            // ends after the last pin.
            while (epins.Next(1, pins, nthis) == 0)
            {
                PinInfo pinfo;
                pins[0].QueryPinInfo(out pinfo);
                
                bool found = (pinfo.name == pinname);
                // The pin info is released before the match is acted on, so the name comparison
                // must already be stored in found.
                DsUtils.FreePinInfo(pinfo);
                
                if (found)
                {
                    return pins[0];
                }
            }
            
            return null;
        }

        /// <summary>
        /// Queries the pin's info and discards it; nothing is returned or logged.
        /// </summary>
        public static void TestPin(IPin pin)
        {
            PinInfo pinfo;
            pin.QueryPinInfo(out pinfo);
        }

        /// <summary>
        /// Checks each device in list order against the friendly name first and the device path
        /// second, returning the first hit. Both comparisons are ordinal and case-sensitive.
        /// Returns null for no match or an empty list.
        /// </summary>
        public static DsDevice FindDevice(List<DsDevice> devices, string name)
        {
            foreach (var dev in devices)
            {
                if (dev.Name.Equals(name))
                {
                    return dev;
                }
                else if (string.Equals(dev.DevicePath, name))
                {
                    return dev;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches the merged, de-duplicated capture list from GetCaptureList, so a lookup
        /// enumerates devices afresh on every call.
        /// </summary>
        public static DsDevice FindCaptureDevice(string name)
        {
            ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.FindCaptureDevice() - Looking for device: '{name}'", Microsoft.Extensions.Logging.LogLevel.Debug);
            var result = FindDevice(GetCaptureList(), name);
            ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.FindCaptureDevice() - Device found: {(result != null ? "Yes" : "No")}", Microsoft.Extensions.Logging.LogLevel.Debug);
            return result;
        }

        /// <summary>
        /// Enumerates crossbars afresh on each call and searches them by name or device path.
        /// </summary>
        public static DsDevice FindCrossbarDevice(string name)
        {
            ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.FindCrossbarDevice() - Looking for crossbar: '{name}'", Microsoft.Extensions.Logging.LogLevel.Debug);
            var result = FindDevice(GetCrossbarList(), name);
            ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.FindCrossbarDevice() - Crossbar found: {(result != null ? "Yes" : "No")}", Microsoft.Extensions.Logging.LogLevel.Debug);
            return result;
        }

        /// <summary>
        /// Builds the capture device list from two categories. All VideoInputDevice entries come
        /// first; AMKSCapture entries are then added only if they have a non-empty name, their
        /// device path is not already in the list, and their name matches no audio input device.
        /// Any exception is logged and whatever was gathered so far is returned, so the result may
        /// be partial or empty rather than a failure.
        /// </summary>
        public static List<DsDevice> GetCaptureList()
        {
            ApplicationLogs.AddLog(nameof(VideoCapture), "CaptureHelper.GetCaptureList() - Enumerating capture devices", Microsoft.Extensions.Logging.LogLevel.Debug);
            var captureDevices = new List<DsDevice>();
            try
            {
                DsDevice[] videoInputDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.GetCaptureList() - Found {videoInputDevices?.Length ?? 0} VideoInputDevice(s)", Microsoft.Extensions.Logging.LogLevel.Debug);
                captureDevices.AddRange(videoInputDevices);
                
                var captureCollection = DsDevice.GetDevicesOfCat(FilterCategory.AMKSCapture);
                ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.GetCaptureList() - Found {captureCollection?.Length ?? 0} AMKSCapture device(s)", Microsoft.Extensions.Logging.LogLevel.Debug);
                
                var audios = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);
                bool found;
                    
                // For example, a card that lists the same device path under both categories
                // appears once. A kernel capture filter whose name equals an audio input's name is
                // left out as an audio source. An unnamed entry is always dropped.
                foreach (var capture in captureCollection)
                {
                    found = false;
                    if (capture.Name != null && capture.Name.Length > 0)
                    {
                        foreach (var device in captureDevices)
                        {
                            if (capture.DevicePath.Equals(device.DevicePath))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            foreach (var audio in audios)
                            {
                                if (audio.Name != null && capture.Name.Equals(audio.Name))
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Entries with no name are marked as found purely so that the check below
                        // skips them.
                        found = true;
                    }
                    if (!found)
                    {
                        captureDevices.Add(capture);
                    }
                }
                
                ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.GetCaptureList() - Total devices after filtering: {captureDevices.Count}", Microsoft.Extensions.Logging.LogLevel.Debug);
                for (int i = 0; i < captureDevices.Count; i++)
                {
                    ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.GetCaptureList() - Device[{i}]: Name='{captureDevices[i].Name}'", Microsoft.Extensions.Logging.LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog(nameof(VideoCapture), $"CaptureHelper.GetCaptureList() - ERROR: {ex.Message}", Microsoft.Extensions.Logging.LogLevel.Debug);
            }
            return captureDevices;
        }

        /// <summary>
        /// Returns every AMKSCrossbar device with no filtering. Unlike GetCaptureList, this has no
        /// try/catch, so an enumeration error reaches the caller.
        /// </summary>
        public static List<DsDevice> GetCrossbarList()
        {
            var crossbarDevices = new List<DsDevice>();
            var crossbarCollection = DsDevice.GetDevicesOfCat(FilterCategory.AMKSCrossbar);
            crossbarDevices.AddRange(crossbarCollection);
            return crossbarDevices;
        }

        /// <summary>
        /// Builds one Routing for each crossbar input pin whose connector type sorts below
        /// Audio_Tuner, the video connector types in DirectShow's enum. Input pin i becomes
        /// VideoInputIndex, and the related-pin index the crossbar reports for it becomes
        /// AudioInputIndex. The first output pin that CanRoute accepts becomes VideoOutputIndex,
        /// and that output's related-pin index becomes AudioOutputIndex. IsConnected says whether
        /// that output is currently routed from input i. When no output can take the input, the
        /// output indices stay at -1 and the output type stays at Video_VideoDecoder.
        /// </summary>
        public static List<Routing> GetRoutingList(IAMCrossbar crossbar)
        {
            var routings = new List<Routing>();
            crossbar.get_PinCounts(out int outputPinCount, out int inputPinCount);
            for (int i = 0; i < inputPinCount; i++)
            {
                bool isInput = true;
                crossbar.get_CrossbarPinInfo(isInput, i, out int maVideoInputIndex, out var physicalConnectorType);
                // Audio input pins are skipped, so list positions count video inputs only. For
                // example, with inputs [Tuner, Composite, AudioLine, SVideo], FindRouting index 2
                // gives the SVideo routing, whose VideoInputIndex is 3.
                if (physicalConnectorType < PhysicalConnectorType.Audio_Tuner)
                {
                    var routing = new Routing();
                    routing.AMCrossbar = crossbar;
                    routing.VideoInputIndex = i;
                    routing.AudioInputIndex = maVideoInputIndex;
                    routing.InputPhysicalConnectorType = physicalConnectorType;

                    routing.VideoOutputIndex = -1;
                    routing.AudioOutputIndex = -1;
                    routing.OutputPhysicalConnectorType = PhysicalConnectorType.Video_VideoDecoder;
                    for (int j = 0; j < outputPinCount; j++)
                    {
                        // CanRoute returns 0 (S_OK) when the output can take this input; the loop
                        // breaks after the first such output, so only one output is recorded per
                        // input.
                        if (crossbar.CanRoute(j, i) == 0)
                        {
                            crossbar.get_CrossbarPinInfo(false, j, out int maAudioInputIndex, out var physicalConnectorTypeAudio);
                            routing.VideoOutputIndex = j;
                            routing.AudioOutputIndex = maAudioInputIndex;
                            routing.OutputPhysicalConnectorType = physicalConnectorTypeAudio;

                            crossbar.get_IsRoutedTo(j, out int maInputPinIndexConnectedOut);
                            routing.IsConnected = maInputPinIndexConnectedOut == i;
                            break;
                        }
                    }

                    routings.Add(routing);
                }
            }
            return routings;
        }

        /// <summary>
        /// Builds a throwaway graph from the two devices just to obtain the crossbar filter, then
        /// reads its routings. Any exception gives an empty list. That includes a null device or a
        /// missing crossbar, where the null IAMCrossbar fails inside the overload above.
        /// </summary>
        public static List<Routing> GetRoutingList(DsDevice captureDevice, DsDevice crossbarDevice)
        {
            try
            {
                BuildGraph(
                    new FilterGraph() as IGraphBuilder,
                    captureDevice.Name,
                    crossbarDevice.Name,
                    out var captureFilter,
                    out var crossbarFilter,
                    out var videoFilter);
                return GetRoutingList(crossbarFilter as IAMCrossbar);
            }
            catch
            {
                return new List<Routing>();
            }
        }

        /// <summary>
        /// Rebuilds a graph and the whole routing list on every call, then picks the entry at
        /// index.
        /// </summary>
        public static Routing FindRouting(DsDevice captureDevice, DsDevice crossbarDevice, int index)
        {
            return FindRouting(GetRoutingList(captureDevice, crossbarDevice), index);
        }

        /// <summary>
        /// Returns the routing at index, or null when the list is empty, the index is negative or
        /// the index is past the end. The last case is caught from the list's out-of-range
        /// exception.
        /// </summary>
        public static Routing FindRouting(List<Routing> routings, int index)
        {
            if (routings.Count == 0)
            {
                return null;
            }
            if (index < 0)
            {
                return null;
            }
            
            try
            {
                return routings[index];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Routes audio first and ignores any exception from it, then routes video and returns that
        /// HRESULT. A null routing or null crossbar returns 0 without touching the device, the same
        /// value S_OK has, so callers cannot tell that case from success.
        /// </summary>
        public static int SetCrossbar(IAMCrossbar crossbar, Routing routing)
        {
            if (routing == null)
            {
                return 0;
            }
            if (crossbar == null)
            {
                return 0;
            }
            try
            {
                crossbar.Route(routing.AudioOutputIndex, routing.AudioInputIndex);
            }
            catch
            {
            }
            
            var result = crossbar.Route(routing.VideoOutputIndex, routing.VideoInputIndex);
            return result;
        }

        /// <summary>
        /// Asks the capture graph builder for IAMStreamConfig on the filter's video capture pin;
        /// the result is null if the returned object does not implement it.
        /// </summary>
        internal static IAMStreamConfig GetStreamConfig(ICaptureGraphBuilder2 pGraph, IBaseFilter filter)
        {
            object o;
            var iid_IAMStreamConfig = typeof(IAMStreamConfig).GUID;
            var hr = pGraph.FindInterface(PinCategory.Capture, MediaType.Video, filter, iid_IAMStreamConfig, out o);
            checkHR(hr, "GetStreamConfig failed");
            return o as IAMStreamConfig;
        }

        /// <summary>
        /// Walks the pin's capabilities and applies the first VideoInfo format whose OutputCaps
        /// equals selectedCap, returning true. If nothing matches, SetFormat(null) is called and
        /// false is returned. If the capability count cannot be read, it returns false without
        /// calling SetFormat.
        /// </summary>
        internal static bool SetStreamConfig(ICaptureGraphBuilder2 pGraph, IBaseFilter filter, OutputCaps selectedCap)
        {
            var config = GetStreamConfig(pGraph, filter);
            int capacount, structSize;
            var hr = config.GetNumberOfCapabilities(out capacount, out structSize);
            if (hr >= 0)
            {
                // Scratch buffer sized by GetNumberOfCapabilities for each GetStreamCaps call; it
                // is freed in the outer finally, including on the early return.
                var capBuffer = Marshal.AllocCoTaskMem(structSize);
                try
                {
                    AMMediaType t;
                    // A single VideoInfoHeader instance is reused, since PtrToStructure overwrites
                    // it for each capability.
                    var vi = new VideoInfoHeader();
                    
                    for (var i = 0; i < capacount; i++)
                    {
                        hr = config.GetStreamCaps(i, out t, capBuffer);
                        // Formats other than VideoInfo, such as VideoInfo2, are never compared, so
                        // a selectedCap that only exists in another format type can never match.
                        if (hr >= 0 && t.formatType.Equals(FormatType.VideoInfo))
                        {
                            try
                            {
                                Marshal.PtrToStructure(t.formatPtr, vi);
                                var outputCaps = new OutputCaps(t, vi);
                                if (outputCaps.Equals(selectedCap))
                                {
                                    config.SetFormat(t);
                                    return true;
                                }
                            }
                            finally
                            {
                                // Each media type from GetStreamCaps is freed even after SetFormat
                                // has used it, because the finally also runs on the return inside
                                // the try.
                                DsUtils.FreeAMMediaType(t);
                            }
                        }
                    }
                    
                    config.SetFormat(null);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(capBuffer);
                }
            }
            return false;
        }

        /// <summary>
        /// Prints bit count, width, height and compression for each VideoInfo capability to the
        /// console. The first one with width 1080 or an absolute height of 1080 is written back and
        /// applied, and the applied format is then read back into vi.
        /// </summary>
        public static void Test(IAMStreamConfig config)
        {
            var hr = config.GetNumberOfCapabilities(out int capacount, out int structSize);
            if (hr >= 0)
            {
                var capBuffer = Marshal.AllocCoTaskMem(structSize);
                try
                {
                    AMMediaType t;
                    var vi = new VideoInfoHeader();
                    
                    for (var i = 0; i < capacount; i++)
                    {
                        hr = config.GetStreamCaps(i, out t, capBuffer);
                        if (hr >= 0 && t.formatType.Equals(FormatType.VideoInfo))
                        {
                            try
                            {
                                Marshal.PtrToStructure(t.formatPtr, vi);
                                Console.WriteLine(
                                    " BC:" + vi.BmiHeader.BitCount.ToString() +
                                    " W:" + vi.BmiHeader.Width.ToString() +
                                    " H:" + vi.BmiHeader.Height.ToString() +
                                    " C:" + vi.BmiHeader.Compression.ToString());

                                // Height is taken as an absolute value because a negative biHeight
                                // marks a top-down bitmap, so 1920x-1080 also matches.
                                if (vi.BmiHeader.Width == 1080 || Math.Abs(vi.BmiHeader.Height) == 1080)
                                {
                                    Marshal.StructureToPtr(vi, t.formatPtr, false);
                                    if (config.SetFormat(t) >= 0)
                                    {
                                        if (config.GetFormat(out t) >= 0)
                                        {
                                            Marshal.PtrToStructure(t.formatPtr, vi);
                                        }
                                    }
                                    break;
                                }
                            }
                            finally
                            {
                                DsUtils.FreeAMMediaType(t);
                            }
                        }
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(capBuffer);
                }
            }
        }

        /// <summary>
        /// Turns a media subtype GUID into the name of the first matching MediaSubType field,
        /// checked in the order listed. Any GUID not listed comes back as "Unknown - " followed by
        /// the GUID in its default hyphenated form.
        /// </summary>
        public static string MediaSubTypeToString(Guid mediaSubTypeGuid)
        {
            if (mediaSubTypeGuid.Equals(MediaSubType.A2B10G10R10)) return "A2B10G10R10";
            if (mediaSubTypeGuid.Equals(MediaSubType.A2R10G10B10)) return "A2R10G10B10";
            if (mediaSubTypeGuid.Equals(MediaSubType.AI44)) return "AI44";
            if (mediaSubTypeGuid.Equals(MediaSubType.AIFF)) return "AIFF";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_NTSC_M)) return "AnalogVideo_NTSC_M";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_PAL_B)) return "AnalogVideo_PAL_B";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_PAL_D)) return "AnalogVideo_PAL_D";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_PAL_G)) return "AnalogVideo_PAL_G";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_PAL_H)) return "AnalogVideo_PAL_H";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_PAL_I)) return "AnalogVideo_PAL_I";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_PAL_M)) return "AnalogVideo_PAL_M";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_PAL_N)) return "AnalogVideo_PAL_N";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_PAL_N_COMBO)) return "AnalogVideo_PAL_N_COMBO";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_SECAM_B)) return "AnalogVideo_SECAM_B";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_SECAM_D)) return "AnalogVideo_SECAM_D";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_SECAM_G)) return "AnalogVideo_SECAM_G";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_SECAM_H)) return "AnalogVideo_SECAM_H";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_SECAM_K)) return "AnalogVideo_SECAM_K";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_SECAM_K1)) return "AnalogVideo_SECAM_K1";
            if (mediaSubTypeGuid.Equals(MediaSubType.AnalogVideo_SECAM_L)) return "AnalogVideo_SECAM_L";
            if (mediaSubTypeGuid.Equals(MediaSubType.ARGB1555)) return "ARGB1555";
            if (mediaSubTypeGuid.Equals(MediaSubType.ARGB1555_D3D_DX7_RT)) return "ARGB1555_D3D_DX7_RT";
            if (mediaSubTypeGuid.Equals(MediaSubType.ARGB1555_D3D_DX9_RT)) return "ARGB1555_D3D_DX9_RT";
            if (mediaSubTypeGuid.Equals(MediaSubType.ARGB32)) return "ARGB32";
            if (mediaSubTypeGuid.Equals(MediaSubType.ARGB32_D3D_DX7_RT)) return "ARGB32_D3D_DX7_RT";
            if (mediaSubTypeGuid.Equals(MediaSubType.ARGB32_D3D_DX9_RT)) return "ARGB32_D3D_DX9_RT";
            if (mediaSubTypeGuid.Equals(MediaSubType.ARGB4444)) return "ARGB4444";
            if (mediaSubTypeGuid.Equals(MediaSubType.ARGB4444_D3D_DX7_RT)) return "ARGB4444_D3D_DX7_RT";
            if (mediaSubTypeGuid.Equals(MediaSubType.ARGB4444_D3D_DX9_RT)) return "ARGB4444_D3D_DX9_RT";
            if (mediaSubTypeGuid.Equals(MediaSubType.Asf)) return "Asf";
            if (mediaSubTypeGuid.Equals(MediaSubType.AtscSI)) return "AtscSI";
            if (mediaSubTypeGuid.Equals(MediaSubType.AU)) return "AU";
            if (mediaSubTypeGuid.Equals(MediaSubType.Avi)) return "Avi";
            if (mediaSubTypeGuid.Equals(MediaSubType.AYUV)) return "AYUV";
            if (mediaSubTypeGuid.Equals(MediaSubType.CFCC)) return "CFCC";
            if (mediaSubTypeGuid.Equals(MediaSubType.CLJR)) return "CLJR";
            if (mediaSubTypeGuid.Equals(MediaSubType.CLPL)) return "CLPL";
            if (mediaSubTypeGuid.Equals(MediaSubType.CPLA)) return "CPLA";
            if (mediaSubTypeGuid.Equals(MediaSubType.Data708_608)) return "Data708_608";
            if (mediaSubTypeGuid.Equals(MediaSubType.DOLBY_AC3_SPDIF)) return "DOLBY_AC3_SPDIF";
            if (mediaSubTypeGuid.Equals(MediaSubType.DolbyAC3)) return "DolbyAC3";
            if (mediaSubTypeGuid.Equals(MediaSubType.DRM_Audio)) return "DRM_Audio";
            if (mediaSubTypeGuid.Equals(MediaSubType.DssAudio)) return "DssAudio";
            if (mediaSubTypeGuid.Equals(MediaSubType.DssVideo)) return "DssVideo";
            if (mediaSubTypeGuid.Equals(MediaSubType.DtvCcData)) return "DtvCcData";
            if (mediaSubTypeGuid.Equals(MediaSubType.dv25)) return "dv25";
            if (mediaSubTypeGuid.Equals(MediaSubType.dv50)) return "dv50";
            if (mediaSubTypeGuid.Equals(MediaSubType.DvbSI)) return "DvbSI";
            if (mediaSubTypeGuid.Equals(MediaSubType.DVCS)) return "DVCS";
            if (mediaSubTypeGuid.Equals(MediaSubType.dvh1)) return "dvh1";
            if (mediaSubTypeGuid.Equals(MediaSubType.dvhd)) return "dvhd";
            if (mediaSubTypeGuid.Equals(MediaSubType.DVSD)) return "DVSD";
            if (mediaSubTypeGuid.Equals(MediaSubType.dvsl)) return "dvsl";
            if (mediaSubTypeGuid.Equals(MediaSubType.H264)) return "H264";
            if (mediaSubTypeGuid.Equals(MediaSubType.I420)) return "I420";
            if (mediaSubTypeGuid.Equals(MediaSubType.IA44)) return "IA44";
            if (mediaSubTypeGuid.Equals(MediaSubType.IEEE_FLOAT)) return "IEEE_FLOAT";
            if (mediaSubTypeGuid.Equals(MediaSubType.IF09)) return "IF09";
            if (mediaSubTypeGuid.Equals(MediaSubType.IJPG)) return "IJPG";
            if (mediaSubTypeGuid.Equals(MediaSubType.IMC1)) return "IMC1";
            if (mediaSubTypeGuid.Equals(MediaSubType.IMC2)) return "IMC2";
            if (mediaSubTypeGuid.Equals(MediaSubType.IMC3)) return "IMC3";
            if (mediaSubTypeGuid.Equals(MediaSubType.IMC4)) return "IMC4";
            if (mediaSubTypeGuid.Equals(MediaSubType.IYUV)) return "IYUV";
            if (mediaSubTypeGuid.Equals(MediaSubType.Line21_BytePair)) return "Line21_BytePair";
            if (mediaSubTypeGuid.Equals(MediaSubType.Line21_GOPPacket)) return "Line21_GOPPacket";
            if (mediaSubTypeGuid.Equals(MediaSubType.Line21_VBIRawData)) return "Line21_VBIRawData";
            if (mediaSubTypeGuid.Equals(MediaSubType.MDVF)) return "MDVF";
            if (mediaSubTypeGuid.Equals(MediaSubType.MJPG)) return "MJPG";
            if (mediaSubTypeGuid.Equals(MediaSubType.MPEG1Audio)) return "MPEG1Audio";
            if (mediaSubTypeGuid.Equals(MediaSubType.MPEG1AudioPayload)) return "MPEG1AudioPayload";
            if (mediaSubTypeGuid.Equals(MediaSubType.MPEG1Packet)) return "MPEG1Packet";
            if (mediaSubTypeGuid.Equals(MediaSubType.MPEG1Payload)) return "MPEG1Payload";
            if (mediaSubTypeGuid.Equals(MediaSubType.MPEG1System)) return "MPEG1System";
            if (mediaSubTypeGuid.Equals(MediaSubType.MPEG1SystemStream)) return "MPEG1SystemStream";
            if (mediaSubTypeGuid.Equals(MediaSubType.MPEG1Video)) return "MPEG1Video";
            if (mediaSubTypeGuid.Equals(MediaSubType.MPEG1VideoCD)) return "MPEG1VideoCD";
            if (mediaSubTypeGuid.Equals(MediaSubType.Mpeg2Audio)) return "Mpeg2Audio";
            if (mediaSubTypeGuid.Equals(MediaSubType.Mpeg2Data)) return "Mpeg2Data";
            if (mediaSubTypeGuid.Equals(MediaSubType.Mpeg2Program)) return "Mpeg2Program";
            if (mediaSubTypeGuid.Equals(MediaSubType.Mpeg2Transport)) return "Mpeg2Transport";
            if (mediaSubTypeGuid.Equals(MediaSubType.Mpeg2TransportStride)) return "Mpeg2TransportStride";
            if (mediaSubTypeGuid.Equals(MediaSubType.Mpeg2Video)) return "Mpeg2Video";
            if (mediaSubTypeGuid.Equals(MediaSubType.None)) return "None";
            if (mediaSubTypeGuid.Equals(MediaSubType.Null)) return "Null";
            if (mediaSubTypeGuid.Equals(MediaSubType.NV12)) return "NV12";
            if (mediaSubTypeGuid.Equals(MediaSubType.NV24)) return "NV24";
            if (mediaSubTypeGuid.Equals(MediaSubType.Overlay)) return "Overlay";
            if (mediaSubTypeGuid.Equals(MediaSubType.PCM)) return "PCM";
            if (mediaSubTypeGuid.Equals(MediaSubType.PCMAudio_Obsolete)) return "PCMAudio_Obsolete";
            if (mediaSubTypeGuid.Equals(MediaSubType.PLUM)) return "PLUM";
            if (mediaSubTypeGuid.Equals(MediaSubType.QTJpeg)) return "QTJpeg";
            if (mediaSubTypeGuid.Equals(MediaSubType.QTMovie)) return "QTMovie";
            if (mediaSubTypeGuid.Equals(MediaSubType.QTRle)) return "QTRle";
            if (mediaSubTypeGuid.Equals(MediaSubType.QTRpza)) return "QTRpza";
            if (mediaSubTypeGuid.Equals(MediaSubType.QTSmc)) return "QTSmc";
            if (mediaSubTypeGuid.Equals(MediaSubType.RAW_SPORT)) return "RAW_SPORT";
            if (mediaSubTypeGuid.Equals(MediaSubType.RGB1)) return "RGB1";
            if (mediaSubTypeGuid.Equals(MediaSubType.RGB16_D3D_DX7_RT)) return "RGB16_D3D_DX7_RT";
            if (mediaSubTypeGuid.Equals(MediaSubType.RGB16_D3D_DX9_RT)) return "RGB16_D3D_DX9_RT";
            if (mediaSubTypeGuid.Equals(MediaSubType.RGB24)) return "RGB24";
            if (mediaSubTypeGuid.Equals(MediaSubType.RGB32)) return "RGB32";
            if (mediaSubTypeGuid.Equals(MediaSubType.RGB32_D3D_DX7_RT)) return "RGB32_D3D_DX7_RT";
            if (mediaSubTypeGuid.Equals(MediaSubType.RGB32_D3D_DX9_RT)) return "RGB32_D3D_DX9_RT";
            if (mediaSubTypeGuid.Equals(MediaSubType.RGB4)) return "RGB4";
            if (mediaSubTypeGuid.Equals(MediaSubType.RGB555)) return "RGB555";
            if (mediaSubTypeGuid.Equals(MediaSubType.RGB565)) return "RGB565";
            if (mediaSubTypeGuid.Equals(MediaSubType.RGB8)) return "RGB8";
            if (mediaSubTypeGuid.Equals(MediaSubType.S340)) return "S340";
            if (mediaSubTypeGuid.Equals(MediaSubType.S342)) return "S342";
            if (mediaSubTypeGuid.Equals(MediaSubType.SPDIF_TAG_241h)) return "SPDIF_TAG_241h";
            if (mediaSubTypeGuid.Equals(MediaSubType.TELETEXT)) return "TELETEXT";
            if (mediaSubTypeGuid.Equals(MediaSubType.TVMJ)) return "TVMJ";
            if (mediaSubTypeGuid.Equals(MediaSubType.UYVY)) return "UYVY";
            if (mediaSubTypeGuid.Equals(MediaSubType.VideoImage)) return "VideoImage";
            if (mediaSubTypeGuid.Equals(MediaSubType.VPS)) return "VPS";
            if (mediaSubTypeGuid.Equals(MediaSubType.VPVBI)) return "VPVBI";
            if (mediaSubTypeGuid.Equals(MediaSubType.VPVideo)) return "VPVideo";
            if (mediaSubTypeGuid.Equals(MediaSubType.WAKE)) return "WAKE";
            if (mediaSubTypeGuid.Equals(MediaSubType.WAVE)) return "WAVE";
            if (mediaSubTypeGuid.Equals(MediaSubType.WebStream)) return "WebStream";
            if (mediaSubTypeGuid.Equals(MediaSubType.WSS)) return "WSS";
            if (mediaSubTypeGuid.Equals(MediaSubType.Y211)) return "Y211";
            if (mediaSubTypeGuid.Equals(MediaSubType.Y411)) return "Y411";
            if (mediaSubTypeGuid.Equals(MediaSubType.Y41P)) return "Y41P";
            if (mediaSubTypeGuid.Equals(MediaSubType.YUY2)) return "YUY2";
            if (mediaSubTypeGuid.Equals(MediaSubType.YUYV)) return "YUYV";
            if (mediaSubTypeGuid.Equals(MediaSubType.YV12)) return "YV12";
            if (mediaSubTypeGuid.Equals(MediaSubType.YVU9)) return "YVU9";
            if (mediaSubTypeGuid.Equals(MediaSubType.YVYU)) return "YVYU";
            return "Unknown - " + mediaSubTypeGuid.ToString();
        }

        /// <summary>
        /// Takes a still from the renderer. It pauses the graph, requests a stop once it is ready,
        /// copies the current image into a new Bitmap and restarts the graph in the finally, so the
        /// graph is running again whether the grab succeeded, returned null or threw. Null inputs
        /// return null before the graph is touched.
        /// </summary>
        public static Bitmap CaptureFrameBasicVideo(IBasicVideo basicVideo, IMediaControl mediaControl)
        {
            var snapshotSize = 0;
            IntPtr snapshotPtr = IntPtr.Zero;
            if (basicVideo == null || mediaControl == null)
            {
                return null;
            }
            mediaControl.Pause();
            mediaControl.StopWhenReady();
            try
            {
                // The first call is made with a zero pointer, so it only reports the required byte
                // count; the second call fills a buffer of that size.
                basicVideo.GetCurrentImage(ref snapshotSize, snapshotPtr); //gets the size of the image
                snapshotPtr = Marshal.AllocCoTaskMem(snapshotSize);
                basicVideo.GetCurrentImage(ref snapshotSize, snapshotPtr);
                
                int stride;
                var bitmapInfoHeader = new BitmapInfoHeader();
                // The image starts with a BITMAPINFOHEADER, and its Size field gives the offset at
                // which the pixels begin.
                Marshal.PtrToStructure(snapshotPtr, bitmapInfoHeader);
                
                // A zero height would make the stride division below throw, so it returns null
                // instead.
                if (bitmapInfoHeader.Height == 0)
                {
                    return null;
                }
                // For example, a 640x480 image with ImageSize 1228800 gives a stride of 1228800 /
                // 480 = 2560 bytes, which is four bytes per pixel. The pixels are read as 32-bit
                // RGB whatever BitCount says.
                stride = bitmapInfoHeader.ImageSize / bitmapInfoHeader.Height;
                
                Bitmap bitmap;
                // The wrapping Bitmap only points at the unmanaged buffer, so it is copied into an
                // independent Bitmap before the buffer is freed.
                using (var wrapped = new Bitmap(bitmapInfoHeader.Width, bitmapInfoHeader.Height, stride, PixelFormat.Format32bppRgb, IntPtr.Add(snapshotPtr, bitmapInfoHeader.Size)))
                {
                    bitmap = new Bitmap(wrapped);
                }
                // The buffer holds the rows bottom-up when the height is positive, so a vertical
                // flip puts the image upright.
                bitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);
                Marshal.FreeCoTaskMem(snapshotPtr);
                return bitmap;
            }
            finally
            {
                mediaControl.Run();
            }
        }

        /// <summary>
        /// Gives display text for a crossbar connector type; values not listed, including the audio
        /// decoder's neighbours, give "Unknown".
        /// </summary>
        public static string StringFromPinType(PhysicalConnectorType physicalConnectorType)
        {
            switch (physicalConnectorType)
            {
                case PhysicalConnectorType.Video_Tuner:
                    return "Video Tuner";
                case PhysicalConnectorType.Video_Composite:
                    return "Video Composite";
                case PhysicalConnectorType.Video_SVideo:
                    return "Video SVideo";
                case PhysicalConnectorType.Video_RGB:
                    return "Video RGB";
                case PhysicalConnectorType.Video_YRYBY:
                    return "Video YRYBY";
                case PhysicalConnectorType.Video_SerialDigital:
                    return "Video SerialDigital";
                case PhysicalConnectorType.Video_ParallelDigital:
                    return "Video ParallelDigital";
                case PhysicalConnectorType.Video_SCSI:
                    return "Video SCSI";
                case PhysicalConnectorType.Video_AUX:
                    return "Video AUX";
                case PhysicalConnectorType.Video_1394:
                    return "Video 1394";
                case PhysicalConnectorType.Video_USB:
                    return "Video USB";
                case PhysicalConnectorType.Video_VideoDecoder:
                    return "Video Decoder";
                case PhysicalConnectorType.Video_VideoEncoder:
                    return "Video Encoder";
                case PhysicalConnectorType.Audio_Tuner:
                    return "Audio Tuner";
                case PhysicalConnectorType.Audio_Line:
                    return "Audio Line";
                case PhysicalConnectorType.Audio_Mic:
                    return "Audio Mic";
                case PhysicalConnectorType.Audio_AESDigital:
                    return "Audio AESDigital";
                case PhysicalConnectorType.Audio_SPDIFDigital:
                    return "Audio SPDIFDigital";
                case PhysicalConnectorType.Audio_SCSI:
                    return "Audio SCSI";
                case PhysicalConnectorType.Audio_AUX:
                    return "Audio AUX";
                case PhysicalConnectorType.Audio_1394:
                    return "Audio 1394";
                case PhysicalConnectorType.Audio_USB:
                    return "Audio USB";
                case PhysicalConnectorType.Audio_AudioDecoder:
                    return "Audio Decoder";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Fits a video of actualWidth x actualHeight into the control while keeping its aspect
        /// ratio. It first tries the full control height and switches to the full width when that
        /// would overflow. For example, a 1920x1080 video in an 800x600 control gives 1067 at
        /// height 600, which is too wide, so the width becomes 800 and the height round(0.5625*800)
        /// = 450. A 640x480 video in the same control fits exactly at 800x600.
        /// </summary>
        public static void MaximizeControl(int controlWidth, int controlHeight, int actualWidth, int actualHeight, out int maximizedWidth, out int maximizedHeight)
        {
            //calc ar
            float ar = (float)actualWidth / actualHeight;
            //try height
            int w, h;
            h = controlHeight;
            w = (int)Math.Round(ar * h);
            if (w > controlWidth)
            {
                float invAr = (float)actualHeight / actualWidth;
                w = controlWidth;
                h = (int)Math.Round(invAr * w);
            }
            maximizedHeight = h;
            maximizedWidth = w;
        }
    }
}
