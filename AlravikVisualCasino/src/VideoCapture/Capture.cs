/*
 * Wraps a DirectShow filter graph that shows a capture device or a video file inside a Windows
 * Forms control, drawing through a windowless Video Mixing Renderer. A caller sets
 * ConfigurationKey or CaptureConfig, calls one Initialize overload, then calls StartPreview.
 * Initialize picks the source in a fixed order (file name, then device path, then device name),
 * builds and renders the graph, and applies the saved format, analog standard, crossbar input and
 * video processing values. All graph interfaces live in shared fields, which FreeCaptureFilters
 * clears before each rebuild and after any failure. When Picolo.Initialize accepts the source
 * filter, analog standard and crossbar calls go through the Picolo class instead of the DirectShow
 * interfaces.
 */
#region using rules

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Drawing.Imaging;
using System.IO;
using DirectShowLib;
using DirectShowLib.Utils;
using GalnoBex.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

#endregion

namespace VideoCapture
{
    /// <summary>
    /// A class used for video capture from DirectX video capture devices.  
    /// </summary>
    /// <remarks>
    /// Some code in this class is based on examples provided in the Microsoft
    /// DirectX SDK.  To learn more about DirectShow programming, refer to the
    /// DirectX SDK documentation located at
    /// DXSDK\Samples\Multimedia\DirectShow.
    /// </remarks>
    class Capture
    {
        #region Constants

        // Constants defined for assumed capture resolution if we're unable to determine the video size.
        private const int defaultWidth = 640;
        /// <summary>
        /// SetVideoPosition falls back to these sizes when no renderer exists or the renderer
        /// reports a zero aspect height, which gives a 4:3 shape.
        /// </summary>
        private const int defaultHeight = 480;

        // Default capture rate in frames-per-second to attempt to use.
        public const double DefaultFrameRate = 15.0;

        #endregion

        #region Class Variables

        // DirectShow interfaces
        private VideoCaptureGraphBuilder videoCaptureGraphBuilder = null;
        /// <summary>
        /// Bound from the chosen device moniker. It stays null when a file is the source, because
        /// FreeCaptureFilters clears it and InitializeCaptureFilters(string) never sets it.
        /// </summary>
        private IBaseFilter videoCaptureBaseFilter = null;
        /// <summary>
        /// Created lazily by InitializeFilterGraph and reused until FreeCaptureFilters clears it.
        /// The media control, audio, seeking and event interfaces used elsewhere are all obtained
        /// by casting this object.
        /// </summary>
        private IGraphBuilder filterGraph = null;
        /// <summary>
        /// Found on the source's capture pin by InitializeCaptureFilters(DsDevice). It stays null
        /// when neither the interleaved nor the video capture pin exposes it.
        /// </summary>
        private IAMVideoCompression amVideoCompression = null;
        /// <summary>
        /// Format interface of the capture pin. Device initialization fails with VFW_E_NO_INTERFACE
        /// without it, and SetFormat, GetOutputCapsList and GetDefaultOutputCaps all read through
        /// it.
        /// </summary>
        private IAMStreamConfig amStreamConfig = null;
        /// <summary>
        /// Set only by InitializeCrossbar, when an analog video input pin leads to a crossbar. The
        /// old wrapper is always disposed before it is replaced or cleared.
        /// </summary>
        private Crossbar crossbar = null;
        /// <summary>
        /// Obtained lazily in StartPreview from filterGraph. StopPreview stops it if it is present.
        /// FreeCaptureFilters clears it, so the next StartPreview takes it from the new graph.
        /// </summary>
        private IMediaControl mediaControl = null;
        private IAMAnalogVideoDecoder amAnalogVideoDecoder = null;
        /// <summary>
        /// Set by InitializeVMR. Frame capture, live repainting in the paint handler and the native
        /// size used by SetVideoPosition all depend on whether this is non-null.
        /// </summary>
        private IVMRWindowlessControl vmrWindowlessControl = null;
        /// <summary>
        /// Cast to IBaseFilter in BuildCaptureGraph and passed to RenderStream as the intermediate
        /// filter between the capture pin and the renderer.
        /// </summary>
        private ISampleGrabber sampleGrabber = null;
        /// <summary>
        /// Cast from the source filter. InitializeVideoProcAmp writes the saved video processing
        /// values through it, and only when it is non-null.
        /// </summary>
        private IAMVideoProcAmp amVideoProcAmp = null;

        /// <summary>
        /// Number of crossbar inputs. InitializeCrossbar fills it through Crossbar.GetInputCount
        /// once a crossbar is found.
        /// </summary>
        private int videoInputCount;

        // DirectShow control variables
        private System.Windows.Forms.Control previewControl = null;

        // Variables associated with capture configurations.
        private CaptureConfig captureConfig = new CaptureConfig();
        /// <summary>
        /// Key passed to CaptureConfig.Load, Save, GetLastVolume and SaveLastVolume. Setting it
        /// through the property reloads the configuration and tears down the graph.
        /// </summary>
        private string configurationKey = String.Empty;
        /// <summary>
        /// A non-empty value switches initialization and graph building to file playback.
        /// InitializeCaptureFilters() overwrites it from captureConfig.FileName whenever a
        /// configuration exists.
        /// </summary>
        private string fileName = "";

        /// <summary>
        /// True once BuildCaptureGraph has rendered the device stream. The next build uses it to
        /// disconnect the source pins first, and FreeCaptureFilters resets it.
        /// </summary>
        public bool graphBuilt = false;
        /// <summary>
        /// Set only after IMediaControl.Run succeeds. BuildCaptureGraph refuses to rebuild while it
        /// is true, and the paint handler lets the renderer repaint only while it is true.
        /// </summary>
        private bool previewing = false;
        /// <summary>
        /// Letterboxed area in preview-control client coordinates, computed by SetVideoPosition.
        /// The paint handler fills everything outside it with the back color or draws sampleBitmap
        /// into it.
        /// </summary>
        private Rectangle videoRectangle = new Rectangle();
        /// <summary>
        /// Copy of the last frame taken by CaptureFrameVMR. The paint handler draws it when live
        /// preview is not running.
        /// </summary>
        private Bitmap sampleBitmap = null;
        /// <summary>
        /// These two flags make attaching and detaching idempotent, so one control never gets the
        /// same handler twice across repeated graph builds.
        /// </summary>
        private bool paintHandlerAttached = false;
        private bool resizeHandlerAttached = false;


        /// <summary>
        /// True when Picolo.Initialize returned a non-negative result for the current source
        /// filter. FreeCaptureFilters and file initialization reset it.
        /// </summary>
        private bool picolo = false;


        /// <summary>
        /// Running object table registration, created at the end of each device build and disposed
        /// in FreeCaptureFilters.
        /// </summary>
        private ROTEntry rotEntry;


        #endregion

        #region prototypes

        /// <summary>
        /// Native property-dialog call used by both property page helpers. ppUnk is passed by ref,
        /// so a single object serves as the one-element object array that cObjects counts.
        /// lpPageClsID points at a COM block of page GUIDs.
        /// </summary>
        [DllImport("oleaut32.dll")]
        public static extern int OleCreatePropertyFrame(
            IntPtr hwndOwner,			// Parent window
            int x,						// x (Unused)
            int y,						// y (Unused)
            [MarshalAs(UnmanagedType.LPWStr)]string lpszCaption,	// Caption for the dialog box
            int cObjects,				// Number of pointers in lpUnk
            [MarshalAs(UnmanagedType.Interface, ArraySubType = UnmanagedType.IUnknown)]
		    ref object ppUnk,			// Array of object pointers.
            int cPages,					// Number of property pages
            IntPtr lpPageClsID,			// Array of CLSIDs for the property pages
            int lcid,					// Locale identifier
            int dwReserved,				// Reserved
            IntPtr lpvReserved			// Reserved
        );

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the name of the video file used as source.
        /// </summary>
        public string FileName
        {
            get
            {
                return this.fileName;
            }
            // A name set here lasts only until the next initialization. InitializeCaptureFilters()
            // replaces it with captureConfig.FileName whenever a configuration exists.
            set
            {
                this.fileName = value;
            }
        }

        /// <summary>
        /// Reflects the most recent initialization; FreeCaptureFilters sets it back to false.
        /// </summary>
        public bool IsPicolo
        {
            get
            {
                return this.picolo;
            }
        }

        /// <summary>
        /// Gets or sets the capture configuration.
        /// </summary>
        /// <seealso cref="CaptureConfig"/>
        public CaptureConfig CaptureConfig
        {
            get
            {
                return this.captureConfig;
            }
            // Replaces the configuration without touching the graph. The new values take effect at
            // the next Initialize call, unlike ConfigurationKey, which tears the graph down at
            // once.
            set
            {
                this.captureConfig = value;
            }
        }

        /// <summary>
        /// Gets the IGraphBuilder interface of the Filter Graph being used.
        /// </summary>
        /// <seealso cref="CaptureConfig"/>
        public IGraphBuilder FilterGraph
        {
            get
            {
                return this.filterGraph;
            }
        }

        /// <summary>
        /// Gets the IBaseFilter interface for the current video source.
        /// </summary>
        public IBaseFilter VideoCaptureBaseFilter
        {
            get
            {
                return this.videoCaptureBaseFilter;
            }
        }

        /// <summary>
        /// These interface getters return whatever the last initialization found. Each becomes null
        /// after FreeCaptureFilters, so a caller must fetch them again after every
        /// re-initialization.
        /// </summary>
        public IAMStreamConfig AMStreamConfig
        {
            get
            {
                return this.amStreamConfig;
            }
        }

        public IAMAnalogVideoDecoder AMAnalogVideoDecoder
        {
            get
            {
                return this.amAnalogVideoDecoder;
            }
        }

        public IAMVideoProcAmp AMVideoProcAmp
        {
            get
            {
                return this.amVideoProcAmp;
            }
        }

        public Crossbar Crossbar
        {
            get
            {
                return this.crossbar;
            }
        }

        /// <summary>
        /// Gets or sets the Control object used for video capture preview.
        /// </summary>
        public System.Windows.Forms.Control PreviewControl
        {
            get
            {
                return previewControl;
            }
            set
            {
                previewControl = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether video preview is currently active.
        /// </summary>
        public bool Previewing
        {
            get
            {
                return this.previewing;
            }
        }

        public static string GeneralRegKey = "";

        /// <summary>
        /// Gets or sets the registry key used to persist capture configurations.
        /// </summary>
        public string ConfigurationKey
        {
            get
            {
                return this.configurationKey;
            }
            set
            {
                this.configurationKey = value;
                // The running graph is stopped and every filter released before the new
                // configuration loads, so a caller must call Initialize again to get video back.
                StopPreview();
                FreeCaptureFilters();
                // When Load reports failure, a fresh CaptureConfig replaces the old one, so no
                // values from the previous key are carried over.
                if (captureConfig.Load(configurationKey) == false)
                {
                    captureConfig = new CaptureConfig();
                }
            }
        }

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// The finalizer passes false, so only the graph is stopped here. Filters are released only
        /// by an explicit Dispose().
        /// </summary>
        ~Capture()
        {
            Dispose(false);
        }

        /// <summary>
        /// Stopping always happens. FreeCaptureFilters runs only when disposing is true, because it
        /// detaches handlers from the preview control and disposes managed wrapper objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            StopPreview();
            if (disposing)
            {
                FreeCaptureFilters();
            }
        }

        /// <summary>
        /// Suppressing finalization after the full cleanup keeps the finalizer from calling
        /// StopPreview a second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Class Functions

        /// <summary>
        /// Free the existing capture and preview filters.
        /// </summary>
        private void FreeCaptureFilters()
        {
            // Handlers are detached first, while previewControl is still referenced, so no resize
            // or paint event reaches a half-released renderer during teardown.
            ApplicationLogs.AddLog("VideoCapture", "FreeCaptureFilters() - Releasing capture resources", LogLevel.Debug);
            DetatchResizeHandler();
            DetatchPaintHandler();
            // The three flags are reset together, so Previewing, IsPicolo and the rebuild check in
            // BuildCaptureGraph all describe the empty state afterwards.
            this.graphBuilt = false;
            this.previewing = false;
            this.picolo = false;

            // Dispose ROT entry
            if (rotEntry != null)
            {
                // A failure while revoking the table entry is swallowed, so the rest of the
                // teardown still runs.
                try
                {
                    rotEntry.Dispose();
                }
                catch { }
                rotEntry = null;
            }

            if (this.filterGraph != null)
            {
                // Pins are disconnected while the graph reference is still held. Every interface
                // field is then set to null, so a new initialization must obtain each one again.
                FilterGraphTools.DisconnectAllPins(this.filterGraph);
            }
            this.videoCaptureBaseFilter = null;
            this.filterGraph = null;
            this.amVideoCompression = null;
            this.amStreamConfig = null;
            this.amAnalogVideoDecoder = null;
            this.amVideoProcAmp = null;
            // The crossbar and graph builder wrappers are disposed, not just dropped. Both are
            // recreated by the next device initialization.
            if (this.crossbar != null)
            {
                crossbar.Dispose();
                this.crossbar = null;
            }
            this.vmrWindowlessControl = null;
            this.sampleGrabber = null;
            this.mediaControl = null;
            if (videoCaptureGraphBuilder != null)
            {
                videoCaptureGraphBuilder.Dispose();
                videoCaptureGraphBuilder = null;
            }
        }

        /// <summary>
        /// Create the new Filter Graph and Video Source.
        /// </summary>
        private bool InitializeFilterGraph()
        {
            // An existing graph is reused. A new FilterGraph is created only after
            // FreeCaptureFilters has cleared the field. The result is false only if the cast to
            // IGraphBuilder yields null.
            ApplicationLogs.AddLog("VideoCapture", "InitializeFilterGraph() - Creating filter graph", LogLevel.Debug);
            if (filterGraph == null)
            {
                filterGraph = new FilterGraph() as IGraphBuilder;
            }
            bool result = (filterGraph != null);
            ApplicationLogs.AddLog("VideoCapture", $"InitializeFilterGraph() - Filter graph created: {result}", LogLevel.Debug);
            return result;
        }

        /// <summary>
        /// Checks if the pin is connected, and releases its and its partner's filters if connected.
        /// </summary>
        /// <param name="pin">an IPin</param>
        private void CheckConnected(IPin pin)
        {
            // QueryPinInfo and ConnectedTo each add a reference to what they return. This helper
            // releases the pin's own filter reference and, if the pin is connected, the partner
            // pin and its filter, but not the pin passed in.
            PinInfo pinInfo;

            if (pin != null && pin.QueryPinInfo(out pinInfo) >= 0 && pinInfo.filter != null)
            {
                Marshal.ReleaseComObject(pinInfo.filter);
            }
            IPin connectedPin = null;
            if (pin.ConnectedTo(out connectedPin) >= 0 && connectedPin != null)
            {
                if (connectedPin.QueryPinInfo(out pinInfo) >= 0 && pinInfo.filter != null)
                {
                    Marshal.ReleaseComObject(pinInfo.filter);
                }
                Marshal.ReleaseComObject(connectedPin);
            }
        }

        /// <summary>
        /// Searches for and configures a video crossbar device if one is present.
        /// </summary>
        private int InitializeCrossbar()
        {
            // hr starts as VFW_E_NOT_FOUND and keeps that value unless an analog video input pin
            // is found. InitializeCaptureFilters(DsDevice) treats this code as success with no
            // crossbar.
            int hr = unchecked((int)0x80040216); // VFW_E_NOT_FOUND;
            // A one-element array, because IEnumPins.Next fills an array. Each pin fetched is
            // released at the end of its loop pass.
            IPin[] pins = new IPin[1];
            IEnumPins pinEnum = null;
            PinInfo pinInfo = new PinInfo();
            IKsPropertySet ksPropertySet = null;
            Guid category = new Guid();
            int returned;
            bool found = false;
            bool isFound = false;

            // Free the current crossbar device.
            if (this.crossbar != null)
            {
                crossbar.Dispose();
                this.crossbar = null;
            }

            // Find the input pin for this capture filter and see if it is connected
            // to a crossbar.
            if (this.videoCaptureBaseFilter.EnumPins(out pinEnum) >= 0)
            {
                // Buffer for the pin category property, sized for one GUID (16 bytes). The finally
                // block frees it even if a COM call throws.
                int size = Marshal.SizeOf(typeof(Guid));
                IntPtr ptr = Marshal.AllocCoTaskMem(size);
                try
                {
                    // The loop ends when a crossbar has been found, when Next returns non-zero
                    // because the enumerator is exhausted, or at the break after a failed crossbar
                    // creation.
                    while (found == false && pinEnum.Next(1, pins, IntPtr.Zero) == 0)
                    {
                        if (pins[0].QueryPinInfo(out pinInfo) == 0)
                        {
                            if (pinInfo.dir == PinDirection.Input)
                            {
                                ksPropertySet = pins[0] as IKsPropertySet;
                                // Reads the pin category through the pin's property set (the pin
                                // set, property id 0). Only a call that returns 0 updates
                                // category.
                                if (ksPropertySet != null && ksPropertySet.Get(PropSetID.Pin, 0,
                                                    IntPtr.Zero, 0, ptr, size, out returned) == 0)
                                {
                                    category = (Guid)Marshal.PtrToStructure(ptr, typeof(Guid));
                                    if (category.Equals(PinCategory.AnalogVideoIn))
                                    {
                                        isFound = true;
                                    }
                                }
                                // Once isFound is true it stays true. The crossbar is built from
                                // the pin on which the analog video input category was first seen.
                                if (isFound)
                                {
                                    int hrCreate = 0;

                                    // See if there is a crossbar device attached to this pin
                                    crossbar = new Crossbar(pins[0], out hrCreate);

                                    // A failed Crossbar construction puts its HRESULT into hr and
                                    // stops the search.
                                    if (crossbar == null || hrCreate < 0)
                                    {
                                        hr = hrCreate;
                                        break;
                                    }
                                    // We found the crossbar.
                                    hr = crossbar.GetInputCount(out videoInputCount);
                                    // hr now holds GetInputCount's result. A crossbar that cannot
                                    // report its inputs still ends the search, but the call
                                    // returns that failure.
                                    found = true;
                                }
                            }
                            // Releases the filter reference that QueryPinInfo added to pinInfo.
                            Marshal.ReleaseComObject(pinInfo.filter);
                        }
                        Marshal.ReleaseComObject(pins[0]);
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(ptr);
                    ptr = IntPtr.Zero;
                }
                Marshal.ReleaseComObject(pinEnum);
            }
            return hr;
        }

        /// <summary>
        /// Sets up the capture and preview filters.
        /// </summary>
        private int InitializeCaptureFilters()
        {
            // Selection order: a non-empty file name wins, then a device whose path equals
            // captureConfig.DevicePath, then a device whose name equals captureConfig.Name. If
            // nothing matches, all filters are freed and E_FAIL is returned.
            ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters() - Starting", LogLevel.Debug);
            if (captureConfig != null)
            {
                // The configured file name replaces whatever FileName held, so an empty configured
                // name switches the source back to a device.
                this.fileName = captureConfig.FileName;
                ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters() - CaptureConfig exists, FileName='{this.fileName}'", LogLevel.Debug);
            }
            else
            {
                ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters() - CaptureConfig is null", LogLevel.Debug);
            }

            // ------------------------------------------
            // Select and configure the capture devices.
            // ------------------------------------------
            if (this.fileName != "")
            {
                ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters() - Using file source: " + this.fileName, LogLevel.Debug);
                return InitializeCaptureFilters(this.fileName);
            }

            if (captureConfig != null)
            {
                ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters() - Looking for device, DevicePath='{captureConfig.DevicePath}', Name='{captureConfig.Name}'", LogLevel.Debug);
                // The list holds video input devices first, then the kernel-streaming devices that
                // GetDeviceList kept, so earlier categories win when several devices match.
                List<DsDevice> deviceList = GetDeviceList();
                ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters() - Found {deviceList?.Count ?? 0} devices", LogLevel.Debug);
                if (deviceList != null)
                {
                    for (int i = 0; i < deviceList.Count; i++)
                    {
                        ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters() - Device[{i}]: Name='{deviceList[i].Name}', Path='{deviceList[i].DevicePath}'", LogLevel.Debug);
                    }
                    foreach (DsDevice device in deviceList)
                    {
                        // An empty saved path accepts the first device in the list. Example:
                        // DevicePath is empty and the devices are A then B. A is used, Name
                        // becomes A's name, and the DsDevice overload later stores A's path into
                        // the configuration.
                        if (captureConfig.DevicePath.Length == 0 ||
                            device.DevicePath == captureConfig.DevicePath)
                        {
                            ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters() - Found matching device by path: '" + device.Name + "'", LogLevel.Debug);
                            // Name is refreshed from the matched device, so a later save stores a
                            // name that belongs to the saved path.
                            captureConfig.Name = device.Name;
                            return InitializeCaptureFilters(device);
                        }
                    }

                    // try to recover by using name only (in case the device path has changed)
                    ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters() - Device not found by path, checking by name", LogLevel.Debug);
                    // Second pass by exact name, for a device whose path changed. The
                    // configuration keeps its old DevicePath, because the DsDevice overload fills
                    // the path only when it is empty.
                    foreach (DsDevice device in deviceList)
                    {
                        if (device.Name == captureConfig.Name)
                        {
                            ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters() - Found matching device by name: '" + device.Name + "'", LogLevel.Debug);
                            return InitializeCaptureFilters(device);
                        }
                    }
                    ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters() - ERROR: Device not found! Looking for: Name='{captureConfig.Name}', Path='{captureConfig.DevicePath}'", LogLevel.Debug);
                }
            }
            // Reached when the configuration is null, the device list is null, or no device
            // matches by path or by name.
            ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters() - FAILED, freeing capture filters", LogLevel.Debug);
            FreeCaptureFilters();
            return unchecked((int)0x80004005);
        }

        /// <summary>
        /// Retrieve the current setting in the requested field
        /// </summary>
        /// <param name="streamConfig">The IAMStreamConfig interface from the video capture filter.</param>
        /// <param name="fieldName">The name of the field to retrieve.</param>
        /// <returns>Object representing the current value of the field.</returns>
        /// <remarks>
        /// This function uses reflection to locate the requested field in the AMMediaType block
        /// returned from IAMStreamConfig.GetFormat. It can currently handle fields of simple types
        /// or enumerations.
        /// </remarks>
        protected object getStreamConfigSetting(IAMStreamConfig streamConfig, string fieldName)
        {
            // A null interface throws NotSupportedException rather than returning a value, so
            // callers check AMStreamConfig first.
            if (streamConfig == null)
            {
                throw new NotSupportedException();
            }

            object returnValue = null;

            AMMediaType media = new AMMediaType();

            // The finally block frees the media type on every path after GetFormat, including
            // paths that throw, because the format block behind formatPtr is separate COM memory.
            try
            {
                // A failing HRESULT becomes an exception. A positive success code passes through
                // ThrowExceptionForHR without throwing.
                int hr = streamConfig.GetFormat(out media);
                if (hr != 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                object formatStruct;

                // The formatPtr member points to different structures depending on the formatType,
                // so use the formatType to figure out which structure to map to.
                if (media.formatType == FormatType.WaveEx)
                {
                    // Each supported format type gets a fresh instance of the matching managed
                    // layout, and PtrToStructure then fills that existing object from formatPtr.
                    formatStruct = new WaveFormatEx();
                }
                else if (media.formatType == FormatType.VideoInfo)
                {
                    formatStruct = new VideoInfoHeader();
                }
                else if (media.formatType == FormatType.VideoInfo2)
                {
                    formatStruct = new VideoInfoHeader2();
                }
                else
                {
                    throw new NotSupportedException("This device does not support a recognized format block.");
                }

                // Retrieve the nested structure
                Marshal.PtrToStructure(media.formatPtr, formatStruct);

                // Find the wanted field with reflection
                FieldInfo fieldInfo = formatStruct.GetType().GetField(fieldName);

                // GetField with only a name does a public, case-sensitive lookup. The name must
                // therefore match a public field of the chosen layout exactly, or
                // NotSupportedException is thrown.
                if (fieldInfo == null)
                {
                    throw new NotSupportedException("Unable to find the member '" + fieldName + "' in the format block.");
                }

                // The value comes from the managed copy and is returned boxed. An enumeration
                // field comes back as its boxed enum value.
                returnValue = fieldInfo.GetValue(formatStruct);
            }
            finally
            {
                // Release the format block structure.  This is necessary because the 
                // contents include a pointer to the block of memory that actually contains it.
                DsUtils.FreeAMMediaType(media);
            }

            return returnValue;
        }

        /// <summary>
        /// Sets the value of the requested field.
        /// </summary>
        /// <param name="streamConfig">The IAMStreamConfig interface from the video capture filter.</param>
        /// <param name="fieldName">The name of the field to set.</param>
        /// <param name="newValue">An object representing the new value for the field.</param>
        /// <remarks>
        /// This function uses reflection to locate the requested field in the FormatStruct returned
        /// from IAMStreamConfig.GetFormat. It should work for any enumerated type of field, any
        /// integer type of field or any struct of simple types.  It has only been tested for changing
        /// members of the VideoInfoHeader, however.  It specifically will set "rcSource", "rcTarget",
        /// "AvgTimePerFrame", "dwBitRate", "dwBitErrorRate", "biWidth", and "biHeight".  You may want
        /// to filter the inputs you typically allow to be set.
        /// </remarks>
        protected object setStreamConfigSetting(IAMStreamConfig streamConfig, string fieldName, object newValue)
        {
            // Same lookup as getStreamConfigSetting, followed by a write-back: the field is set on
            // the managed copy, copied into the original format block, and the whole media type is
            // passed to SetFormat.
            if (streamConfig == null)
            {
                throw new NotSupportedException();
            }

            object returnValue = null;

            AMMediaType media = new AMMediaType();

            try
            {
                int hr = streamConfig.GetFormat(out media);
                if (hr != 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                object formatStruct;

                // The formatPtr member points to different structures dependingon the formatType,
                // so use the formatType to figure out which structure to map to.
                if (media.formatType == FormatType.WaveEx)
                {
                    formatStruct = new WaveFormatEx();
                }
                else if (media.formatType == FormatType.VideoInfo)
                {
                    formatStruct = new VideoInfoHeader();
                }
                else if (media.formatType == FormatType.VideoInfo2)
                {
                    formatStruct = new VideoInfoHeader2();
                }
                else
                {
                    throw new NotSupportedException("This device does not support a recognized format block.");
                }

                // Retrieve the nested structure
                Marshal.PtrToStructure(media.formatPtr, formatStruct);

                // Find the required field
                FieldInfo fieldInfo = formatStruct.GetType().GetField(fieldName);
                if (fieldInfo == null)
                {
                    throw new NotSupportedException("Unable to find the member '" + fieldName + "' in the format block.");
                }

                // Update the value of the field
                fieldInfo.SetValue(formatStruct, newValue);

                // PtrToStructure copies the data so we need to copy it back
                Marshal.StructureToPtr(formatStruct, media.formatPtr, false);

                // Save the changes
                hr = streamConfig.SetFormat(media);
                // returnValue is never assigned, so the method returns null on success. Failure is
                // reported only by an exception.
                if (hr != 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }
            }
            finally
            {
                // Release the format block structure.  This is necessary because the 
                // contents include a pointer to the block of memory that actually contains it.
                DsUtils.FreeAMMediaType(media);
            }

            return returnValue;
        }


        /// <summary>
        /// Sets up the capture and preview filters.
        /// </summary>
        /// <param name="device">The DsDevice to use for video capture.</param>
        private int InitializeCaptureFilters(DsDevice device)
        {
            // Builds the device graph in a fixed order: bind the moniker to a filter, test the
            // filter with Picolo.Initialize, create the graph, attach it to the graph builder, add
            // the filter, then look up the decoder, video processing, compression and stream
            // configuration interfaces. Each graph step runs only if the previous HRESULT was 0.
            ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters(DsDevice) - Starting for device: '{device?.Name ?? "null"}', Path: '{device?.DevicePath ?? "null"}'", LogLevel.Debug);
            // hr starts as E_FAIL, so a null device returns failure without building anything.
            int hr = unchecked((int)0x80004005);
            // Everything from the previous initialization is released first, including the graph,
            // so InitializeFilterGraph below creates a new one.
            FreeCaptureFilters();

            if (device != null)
            {
                object capture = null;
                Guid id = typeof(IBaseFilter).GUID;

                ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters(DsDevice) - Creating VideoCaptureGraphBuilder", LogLevel.Debug);
                videoCaptureGraphBuilder = new VideoCaptureGraphBuilder();
                try
                {
                    ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters(DsDevice) - Calling device.Mon.BindToObject", LogLevel.Debug);
                    // BindToObject creates the capture filter for the device. An exception here
                    // returns before any filter is added to a graph.
                    device.Mon.BindToObject(null, null, ref id, out capture);
                    ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters(DsDevice) - BindToObject succeeded", LogLevel.Debug);
                }
                catch (COMException ex)
                {
                    ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters(DsDevice) - COM Exception: ErrorCode=0x{ex.ErrorCode:X8}, Message: {ex.Message}", LogLevel.Debug);
                    // A COM failure is returned as its own HRESULT. Any other exception is mapped
                    // to -1.
                    hr = ex.ErrorCode;
                    return hr;
                }
                catch (Exception ex)
                {
                    ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters(DsDevice) - Exception: {ex.Message}\r\nStackTrace: {ex.StackTrace}", LogLevel.Debug);
                    return -1;
                }

                // The cast yields null when the bound object does not expose IBaseFilter.
                this.videoCaptureBaseFilter = capture as IBaseFilter;
                ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters(DsDevice) - videoCaptureBaseFilter created: {(this.videoCaptureBaseFilter != null ? "Success" : "Failed")}", LogLevel.Debug);
                ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters(DsDevice) - Checking if Picolo board", LogLevel.Debug);
                // Any non-negative result from Picolo.Initialize marks the source as Picolo. The
                // analog standard and crossbar logic in SetFormat and the public helpers then use
                // the Picolo class.
                this.picolo = Picolo.Initialize(this.videoCaptureBaseFilter, this.captureConfig) >= 0;
                ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters(DsDevice) - Picolo board: {this.picolo}", LogLevel.Debug);
                ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters(DsDevice) - Calling InitializeFilterGraph", LogLevel.Debug);

                if (InitializeFilterGraph())
                {
                    ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters(DsDevice) - InitializeFilterGraph succeeded, setting filter graph", LogLevel.Debug);
                    // Links the builder to this graph. The later FindInterface and RenderStream
                    // calls work inside it.
                    hr = this.videoCaptureGraphBuilder.SetFiltergraph(this.filterGraph);
                    ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters(DsDevice) - SetFiltergraph result: hr=0x{hr:X8}", LogLevel.Debug);

                    if (hr == 0)
                    {
                        ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters(DsDevice) - Adding filter '{device.Name}' to graph", LogLevel.Debug);
                        // The device's friendly name becomes the filter's name in the graph. Graph
                        // diagnostics and the property dialog caption both read this name back
                        // through QueryFilterInfo.
                        hr = this.filterGraph.AddFilter(this.videoCaptureBaseFilter, device.Name);
                        ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters(DsDevice) - AddFilter result: hr=0x{hr:X8}", LogLevel.Debug);

                        if (hr == 0)
                        {
                            // Both casts may yield null, and neither absence fails initialization.
                            this.amAnalogVideoDecoder = this.videoCaptureBaseFilter as IAMAnalogVideoDecoder;

                            this.amVideoProcAmp = this.videoCaptureBaseFilter as IAMVideoProcAmp;

                            id = typeof(IAMVideoCompression).GUID;

                            // The capture pin is searched with the interleaved media type first
                            // and then with plain video, because a source may expose only one of
                            // the two. The same two-step search follows for IAMStreamConfig.
                            hr = videoCaptureGraphBuilder.FindInterface(PinCategory.Capture, MediaType.Interleaved,
                                                        videoCaptureBaseFilter, id, out capture);
                            if (hr != 0)
                            {
                                hr = videoCaptureGraphBuilder.FindInterface(PinCategory.Capture,
                                                            MediaType.Video,
                                                            videoCaptureBaseFilter,
                                                            id, out capture);
                            }
                            // A negative result from the second search leaves amVideoCompression
                            // null. Initialization goes on either way.
                            if (hr >= 0)
                            {
                                this.amVideoCompression = capture as IAMVideoCompression;
                            }


                            id = typeof(IAMStreamConfig).GUID;
                            hr = videoCaptureGraphBuilder.FindInterface(PinCategory.Capture, MediaType.Interleaved,
                                                        videoCaptureBaseFilter, id, out capture);

                            if (hr != 0)
                            {
                                hr = videoCaptureGraphBuilder.FindInterface(PinCategory.Capture,
                                                        MediaType.Video,
                                                        videoCaptureBaseFilter,
                                                        id, out capture);
                            }
                            if (hr >= 0)
                            {
                                this.amStreamConfig = capture as IAMStreamConfig;
                            }

                            // Without a stream configuration interface, hr becomes
                            // VFW_E_NO_INTERFACE, so a device initializes only if its capture pin
                            // exposes IAMStreamConfig.
                            if (this.amStreamConfig != null)
                            {
                                // WORKAROUND: to handle some WebCam issues such as giving back corrupted 
                                // mediaType values the first time they're accessed.  (Logitech and 
                                // Creative WebCams need this treatment)

                                // Logitech WebCams need this access to mediaType here else they fail
                                // at StartPreview() with an -2147022661 value.

                                // Creative WebCams need this access to mediaType here else they fail
                                // to generate preview video, and report bizarre configuration values
                                // for width, length and avg time per frame.
                                AMMediaType mediaType;
                                if (this.amStreamConfig.GetFormat(out mediaType) == 0)
                                {
                                    DsUtils.FreeAMMediaType(mediaType);
                                }
                            }
                            else hr = unchecked((int)0x80040215); // VFW_E_NO_INTERFACE
                        }
                    }
                }

                // Reached with a non-negative hr only when the whole chain above succeeded.
                if (hr >= 0)
                {
                    ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters(DsDevice) - Filter initialization succeeded", LogLevel.Debug);
                    // when device is found hr == 0.
                    if (captureConfig != null)
                    {
                        // save a historical CaptureConfig with empty DevicePath.
                        if (captureConfig.DevicePath.Length == 0)
                        {
                            // Fills in the path when the device was matched through an empty path,
                            // so a later SaveConfiguration stores the exact device.
                            captureConfig.DevicePath = device.DevicePath;
                        }
                    }

                    ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters(DsDevice) - Initializing crossbar", LogLevel.Debug);
                    // The crossbar search runs only after a successful build, and its result
                    // replaces hr.
                    hr = InitializeCrossbar();
                    ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters(DsDevice) - InitializeCrossbar result: hr=0x{hr:X8}", LogLevel.Debug);
                    if (hr == unchecked((int)0x80040216))
                    {
                        // VFW_E_NOT_FOUND // this is okay!
                        ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters(DsDevice) - No crossbar found, continuing anyway", LogLevel.Debug);
                        // Not finding a crossbar is treated as success. Any other crossbar failure
                        // makes the whole initialization fail.
                        hr = 0;
                    }
                }
                else
                {
                    ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters(DsDevice) - FAILED with hr=0x{hr:X8}", LogLevel.Debug);
                }
            }
            else
            {
                ApplicationLogs.AddLog("VideoCapture", "InitializeCaptureFilters(DsDevice) - Device is null!", LogLevel.Debug);
            }
            ApplicationLogs.AddLog("VideoCapture", $"InitializeCaptureFilters(DsDevice) - Complete, returning hr=0x{hr:X8}", LogLevel.Debug);
            return hr;
        }

        /// <summary>
        /// Sets up the capture filters.
        /// </summary>
        /// <param name="fileName">File name to use for video source.</param>
        private int InitializeCaptureFilters(string fileName)
        {
            // File mode only prepares an empty graph attached to the builder. BuildCaptureGraph
            // later lets RenderFile build the playback chain. An empty name returns E_FAIL after
            // everything has been freed.
            int hr = unchecked((int)0x80004005);
            FreeCaptureFilters();

            if (fileName != "")
            {
                videoCaptureGraphBuilder = new VideoCaptureGraphBuilder();

                // Already false after FreeCaptureFilters. It is cleared again so that file mode
                // never routes through the Picolo class.
                picolo = false;

                if (InitializeFilterGraph())
                {
                    hr = this.videoCaptureGraphBuilder.SetFiltergraph(this.filterGraph);
                }
            }
            return hr;
        }

        /// <summary>
        /// Creates instance for the video mixing rendering if installed; otherwise create a default renderer instance.
        /// </summary>
        private int InitializeVMR()
        {
            // Adds a new Video Mixing Renderer to the current graph and switches it to windowless
            // mode with letterboxing. The result is the last HRESULT of these calls, or E_FAIL if
            // the renderer lacks IVMRWindowlessControl.
            int hr;
            IBaseFilter baseFilter = new VideoMixingRenderer() as IBaseFilter;
            hr = filterGraph.AddFilter(baseFilter, "Video Mixing Renderer");
            if (hr >= 0)
            {
                IVMRFilterConfig filterConfig = baseFilter as IVMRFilterConfig;
                // Windowless mode is chosen right after the filter is added, because the VMR
                // accepts a rendering mode only before any of its pins connect.
                filterConfig.SetRenderingMode(VMRMode.Windowless);
                this.vmrWindowlessControl = baseFilter as IVMRWindowlessControl;
                if (vmrWindowlessControl != null)
                {
                    // Letterbox mode keeps the source aspect ratio. SetVideoPosition computes a
                    // matching destination rectangle so the margins can be painted by the control.
                    hr = vmrWindowlessControl.SetAspectRatioMode(VMRAspectRatioMode.LetterBox);
                }
                else
                {
                    hr = unchecked((int)0x80004005);
                }
            }
            return hr;
        }

        /// <summary>
        /// Sets the size and position of the video window.
        /// </summary>
        private void SetVideoPosition()
        {
            // Fits the video into previewControl's client area without distortion and centres it.
            // The result is stored in videoRectangle for the paint handler and passed to the
            // renderer.
            int videoWidth = 0;
            int videoHeight = 0;
            int arWidth = 0;
            int arHeight = 0;

            // Get the native video size and aspect ratio.
            // If GetNativeVideoSize fails, assume a video size of 640 x 480.
            if (vmrWindowlessControl != null)
            {
                // Only arWidth and arHeight feed the fit below. The native width and height are
                // read, but they are not used in the computation.
                vmrWindowlessControl.GetNativeVideoSize(out videoWidth, out videoHeight, out arWidth, out arHeight);
            }
            else
            {
                // these are defaults it may be fine-tuned
                videoWidth = defaultWidth;
                videoHeight = defaultHeight;
                arWidth = videoWidth;
                arHeight = videoHeight;
            }

            // A zero aspect height would divide by zero in the ratio below, so the 640 by 480
            // defaults are used instead.
            if (arHeight == 0)
            {
                // assume normal video resolution
                videoWidth = defaultWidth;
                videoHeight = defaultHeight;
                arWidth = videoWidth;
                arHeight = videoHeight;
            }

            // Fetch the client rectangle.
            Rectangle previewRect = previewControl.ClientRectangle;

            // compute ratios
            double videoRatio = Convert.ToDouble(arWidth) / Convert.ToDouble(arHeight);
            // Example: a 640 by 480 video (ratio 1.333) in an 800 by 400 client (ratio 2.0) takes
            // the else branch. The scale is 400 / 480 = 0.833, the width is ceil(533.3) = 534, and
            // the x offset is (800 - 534) / 2 = 133.
            double previewRatio = Convert.ToDouble(previewRect.Width) / Convert.ToDouble(previewRect.Height);

            // Set to display the maximum amount of video possible in the preview window.
            double ratio;
            // Video wider than the window: fit the width and centre vertically. Example: 640 by
            // 480 in a 400 by 400 client gives scale 400 / 640 = 0.625, height 300 and y offset
            // (400 - 300) / 2 = 50.
            if (videoRatio > previewRatio)
            {
                ratio = Convert.ToDouble(previewRect.Width) / Convert.ToDouble(arWidth);
                previewRect.Height = Convert.ToInt32(Math.Ceiling(arHeight * ratio));
                // Center the video vertically in the Preview window.
                previewRect.Offset(0, (previewControl.ClientRectangle.Height - previewRect.Height) / 2);
            }
            else
            {
                ratio = Convert.ToDouble(previewRect.Height) / Convert.ToDouble(arHeight);
                previewRect.Width = Convert.ToInt32(Math.Ceiling(arWidth * ratio));
                // Center the video horizontally in the Preview window.
                previewRect.Offset((previewControl.ClientRectangle.Width - previewRect.Width) / 2, 0);
            }

            // Stored before the renderer call, so the paint handler uses the same rectangle even
            // when no renderer exists.
            videoRectangle = previewRect;

            if (vmrWindowlessControl != null)
            {
                // A null source rectangle makes the VMR show the whole video frame in the computed
                // destination.
                vmrWindowlessControl.SetVideoPosition(null, DsRect.FromRectangle(previewRect));
            }
        }

        /// <summary>
        /// Attempts to build a graph for the currently selected capture and preview devices
        /// </summary>
        private int BuildCaptureGraph()
        {
            ApplicationLogs.AddLog("VideoCapture", $"BuildCaptureGraph() - Starting, previewing={this.previewing}, fileName='{this.fileName}'", LogLevel.Debug);
            // A running graph cannot be rebuilt. Each Initialize overload calls StopPreview first
            // so this check passes.
            if (this.previewing == true)
            {
                ApplicationLogs.AddLog("VideoCapture", "BuildCaptureGraph() - Already previewing, returning E_Fail", LogLevel.Debug);
                return unchecked((int)0x80004005);
            }

            int hr = 0;

            // File branch: add the renderer, clip it to the preview window, let RenderFile build
            // the rest of the graph, then position the picture and restore the last volume saved
            // under this configuration key.
            if (this.fileName != "")
            {
                IFilterGraph2 filterGraph2 = this.filterGraph as IFilterGraph2;

                hr = InitializeVMR();

                if (hr < 0)
                    return hr;

                if (this.vmrWindowlessControl != null)
                {
                    hr = this.vmrWindowlessControl.SetVideoClippingWindow(this.previewControl.Handle);
                }

                // Pick the optimal renderer from the file & display.
                int hrRender = filterGraph2.RenderFile(this.fileName, null);

                // Handlers and volume depend on the renderer setup result in hr. The method
                // returns RenderFile's own result, so the two can differ.
                if (hr >= 0)
                {
                    SetVideoPosition();
                    AttachResizeHandler();
                    AttachPaintHandler();
                    SetVolume(CaptureConfig.GetLastVolume(configurationKey));
                }
                return hrRender;
            }

            // The device branch needs the source filter bound by
            // InitializeCaptureFilters(DsDevice).
            if (this.videoCaptureBaseFilter == null)
            {
                ApplicationLogs.AddLog("VideoCapture", "BuildCaptureGraph() - ERROR: videoCaptureBaseFilter is null", LogLevel.Debug);
                return unchecked((int)0x80004005);
            }

            // On a rebuild, the source filter's pins are disconnected so RenderStream can connect
            // them again.
            if (this.graphBuilt == true)
            {
                ApplicationLogs.AddLog("VideoCapture", "BuildCaptureGraph() - Tearing down existing graph", LogLevel.Debug);
                if (this.videoCaptureBaseFilter != null)
                {
                    FilterGraphTools.DisconnectPins(this.videoCaptureBaseFilter);
                }
            }

            this.graphBuilt = false;

            ApplicationLogs.AddLog("VideoCapture", "BuildCaptureGraph() - Initializing VMR (Video Mixing Renderer)", LogLevel.Debug);
            hr = InitializeVMR();
            ApplicationLogs.AddLog("VideoCapture", $"BuildCaptureGraph() - InitializeVMR result: hr=0x{hr:X8}", LogLevel.Debug);
            if (hr < 0)
            {
                return hr;
            }

            ApplicationLogs.AddLog("VideoCapture", "BuildCaptureGraph() - Setting format", LogLevel.Debug);
            // The analog standard, capture format and crossbar input are applied before
            // RenderStream connects the capture pin, since a pin's stream format is chosen before
            // connection. RenderStream's result then replaces SetFormat's HRESULT.
            hr = SetFormat();
            // A null interface casts to a null filter here.
            IBaseFilter baseFilterVMR = this.vmrWindowlessControl as IBaseFilter;
            IBaseFilter baseFilterGrabber = this.sampleGrabber as IBaseFilter;
            ApplicationLogs.AddLog("VideoCapture", "BuildCaptureGraph() - Calling RenderStream with MediaType.Interleaved", LogLevel.Debug);
            // RenderStream connects the capture pin through the intermediate filter to the
            // renderer, trying the interleaved media type first.
            hr = this.videoCaptureGraphBuilder.RenderStream(PinCategory.Capture, MediaType.Interleaved,
                                                this.videoCaptureBaseFilter, baseFilterGrabber, baseFilterVMR);
            ApplicationLogs.AddLog("VideoCapture", $"BuildCaptureGraph() - RenderStream (Interleaved) result: hr=0x{hr:X8}", LogLevel.Debug);

            // VFW_S_NOPREVIEWPIN is a positive success code. Without this check it would reach the
            // branch below and trigger a needless retry with the video media type.
            if (hr == 0x0004027E)
            {
                // VFW_S_NOPREVIEWPIN - since this is the capture pin, indicate capture pin as okay
                ApplicationLogs.AddLog("VideoCapture", "BuildCaptureGraph() - No preview pin, using capture pin", LogLevel.Debug);
                hr = 0;
            }
            else if (hr != 0)
            {
                // If Interleaved fails, try Video, as some cameras (DirectShow sample) does not support Interleaved
                ApplicationLogs.AddLog("VideoCapture", "BuildCaptureGraph() - Interleaved failed, trying MediaType.Video", LogLevel.Debug);
                // When the interleaved attempt failed, only this retry decides the outcome.
                hr = this.videoCaptureGraphBuilder.RenderStream(PinCategory.Capture, MediaType.Video,
                                                     this.videoCaptureBaseFilter, baseFilterGrabber, baseFilterVMR);
                ApplicationLogs.AddLog("VideoCapture", $"BuildCaptureGraph() - RenderStream (Video) result: hr=0x{hr:X8}", LogLevel.Debug);
            }

            if (hr >= 0)
            {
                ApplicationLogs.AddLog("VideoCapture", "BuildCaptureGraph() - RenderStream succeeded, setting up video window", LogLevel.Debug);
                // The renderer draws into the preview control's window. SetVideoPosition and the
                // handlers run only if clipping succeeds.
                if (vmrWindowlessControl != null)
                {
                    hr = vmrWindowlessControl.SetVideoClippingWindow(previewControl.Handle);
                    ApplicationLogs.AddLog("VideoCapture", $"BuildCaptureGraph() - SetVideoClippingWindow result: hr=0x{hr:X8}", LogLevel.Debug);
                }
                if (hr >= 0)
                {
                    SetVideoPosition();
                    AttachResizeHandler();
                    AttachPaintHandler();
                    ApplicationLogs.AddLog("VideoCapture", "BuildCaptureGraph() - Video position set and handlers attached", LogLevel.Debug);
                }
            }
            else
            {
                ApplicationLogs.AddLog("VideoCapture", $"BuildCaptureGraph() - ERROR: RenderStream failed with hr=0x{hr:X8}", LogLevel.Debug);
            }

            // Register the graph to the running object table so it can be viewed with graphedit.
            if (filterGraph != null)
            {
                // Registration happens whenever a graph exists, whatever RenderStream returned.
                rotEntry = new ROTEntry(filterGraph);
            }

            // graphBuilt follows the final HRESULT. This decides whether the next build
            // disconnects pins first.
            this.graphBuilt = hr >= 0;
            ApplicationLogs.AddLog("VideoCapture", $"BuildCaptureGraph() - Complete, graphBuilt={this.graphBuilt}, hr=0x{hr:X8}", LogLevel.Debug);
            return hr;
        }

        /// <summary>
        /// Used to initialize the capture's video processing amplifier values based on the capture configuration.
        /// </summary>
        private int InitializeVideoProcAmp()
        {
            // Applies every saved video processing value that is valid and inside the device's
            // range. Values outside the range are skipped without error. Returns 0 after all
            // properties are visited, or E_FAIL when the source has no IAMVideoProcAmp.
            if (this.amVideoProcAmp != null)
            {
                // Load constants for range values.
                int min;
                int max;
                int steppingDelta;
                int defaultValue;
                VideoProcAmpFlags capsFlags;
                VideoProcAmpConfigValue configValue;

                VideoProcAmpProperty[] enumValues = (VideoProcAmpProperty[])Enum.GetValues(typeof(VideoProcAmpProperty));

                if (enumValues != null)
                {
                    foreach (VideoProcAmpProperty property in enumValues)
                    {
                        // Settings are looked up by the enum member's name, so the configuration
                        // keeps one entry per VideoProcAmpProperty name.
                        configValue = this.captureConfig.VideoProcAmpConfig[Enum.GetName(typeof(VideoProcAmpProperty), property)];

                        if (configValue != null && configValue.IsValid)
                        {
                            amVideoProcAmp.GetRange(property, out min, out max, out steppingDelta,
                                out defaultValue, out capsFlags);

                            // Example: a saved value of 300 against a reported range of 0 to 255
                            // is skipped, and the device keeps its current value.
                            if (configValue.Value >= min && configValue.Value <= max)
                            {
                                // The saved flags go with the value, so the stored manual or
                                // automatic choice is applied as well.
                                amVideoProcAmp.Set(property, configValue.Value, configValue.Flags);
                            }
                        }
                    }
                    return 0;
                }
            }
            return unchecked((int)0x80004005);
        }

        /// <summary>
        /// Gets the device's default OutputCaps.
        /// </summary>
        /// <param name="outputCaps">An OutputCaps instance if the call succeeds; otherwise null.</param>
        /// <returns>S_OK if the call succeeds; otherwise E_FAIL if there were any errors.</returns>
        private int GetDefaultOutputCaps(out OutputCaps outputCaps)
        {
            // Reads the pin's current format and parses its block as a VideoInfoHeader. outputCaps
            // stays null on failure or when no stream configuration interface exists.
            int hr = unchecked((int)0x80004005); // E_FAIL;
            outputCaps = null;

            if (this.amStreamConfig != null)
            {
                AMMediaType mediaType = new AMMediaType();
                VideoInfoHeader videoInfo = new VideoInfoHeader();

                hr = this.amStreamConfig.GetFormat(out mediaType);
                if (hr >= 0)
                {
                    // Get the video format block.
                    Marshal.PtrToStructure(mediaType.formatPtr, videoInfo);

                    // Wraps both the media type and its parsed header. GetBestOutputCaps uses this
                    // as the baseline size.
                    outputCaps = new OutputCaps(mediaType, videoInfo);
                }
                else
                {
                    outputCaps = null;
                }
            }
            return hr;
        }

        /// <summary>
        /// Gets the device's default analog video standard.
        /// </summary>
        /// <param name="analogVideoStandard">A bitmask respresenting the default analog video standard.</param>
        /// <returns>S_OK if the call succeeds; otherwise E_FAIL if there were any errors.</returns>
        private int GetDefaultAnalogVideoStandard(out AnalogVideoStandard analogVideoStandard)
        {
            analogVideoStandard = AnalogVideoStandard.None;

            // Picolo sources answer through the Picolo class. Otherwise the decoder's current TV
            // format is returned, reset to None on failure.
            if (picolo)
            {
                return Picolo.GetAnalogVideoStandard(videoCaptureBaseFilter, out analogVideoStandard);
            }

            int hr = unchecked((int)0x80004005); // E_FAIL;

            if (this.amAnalogVideoDecoder != null)
            {
                // Without a decoder, hr stays E_FAIL and the standard stays None.
                hr = this.amAnalogVideoDecoder.get_TVFormat(out analogVideoStandard);
                if (hr < 0)
                {
                    analogVideoStandard = AnalogVideoStandard.None;
                }
            }
            return hr;
        }

        /// <summary>
        /// Gets the "best" OutputCaps supported by the device.
        /// </summary>
        /// <param name="analogVideoStandard">The currently selected analog video standard.</param>
        /// <param name="outputCaps">An OutputCaps instance if the call succeeds; otherwise null.</param>
        /// <returns>S_OK if the call succeeds; otherwise E_FAIL if there were any errors.</returns>
        private int GetBestOutputCaps(AnalogVideoStandard analogVideoStandard, out OutputCaps outputCaps)
        {
            // try get all stream capabilities (for some reason which the author has yet to explain) 
            // GetStreamCaps will error for cameras which use VFW2WDM.ax filters, e.g. Hauppage WinTV Go.
            // WDMStreamConfigTroubleshooter provides more info, especially "Used Interface VFW2WDM"
            List<OutputCaps> allOutputCaps = GetOutputCapsList();

            // keep track of the values for the default format provided by the device.
            OutputCaps defaultOutputCaps = null;
            // The device's current format is both the fallback result and the minimum size a
            // candidate must reach.
            int hr = GetDefaultOutputCaps(out defaultOutputCaps);

            outputCaps = defaultOutputCaps;

            // If the current format cannot be read, hr is returned with outputCaps null and no
            // candidate is tried.
            if (hr >= 0)
            {
                // assumption based on statistical usage, will only find higher quality video formats in the list using this method of searching.
                Guid[] bestToWorst = new Guid[]
                    {
                        MediaSubType.RGB24,
                        MediaSubType.RGB32,
                        MediaSubType.YUY2,
                    };

                // Subtypes are tried in the listed order. The extra pass at index equal to the
                // array length accepts any subtype. The first pass with a qualifying entry ends
                // the search.
                for (int type = 0; type <= bestToWorst.Length; type++)
                {
                    // iterate through all the capabilities for this media
                    bool found = false;
                    foreach (OutputCaps tmpOutputCaps in allOutputCaps)
                    {
                        if (type == bestToWorst.Length || bestToWorst[type].Equals(tmpOutputCaps.MediaSubType))
                        {
                            // A candidate must be at least as wide and at least as tall as the
                            // current format.
                            if (tmpOutputCaps.Width >= defaultOutputCaps.Width && tmpOutputCaps.Height >= defaultOutputCaps.Height)
                            {
                                // With an analog standard set, the height must also be a whole
                                // multiple of the default height. Example: with a 720 by 576
                                // default, 720 by 576 passes (576 % 576 = 0) and 1280 by 720 fails
                                // (720 % 576 = 144).
                                if (analogVideoStandard == AnalogVideoStandard.None || (tmpOutputCaps.Height % defaultOutputCaps.Height) == 0)
                                {
                                    // Later matches overwrite earlier ones. Example: with a 640 by
                                    // 480 default and RGB24 entries of 640 by 480 then 1280 by
                                    // 960, both pass and 1280 by 960 is chosen because it comes
                                    // later.
                                    outputCaps = tmpOutputCaps;
                                    found = true;
                                }
                            }
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                }
            }
            return hr;
        }

        /// <summary>
        /// Sets the capture device's format.
        /// </summary>
        private int SetFormat()
        {
            // Three phases, each gated on a non-negative hr: pick and apply the analog video
            // standard, pick and apply the capture subtype, size and frame rate, then pick and
            // apply the crossbar input. Values read from the device are written back into
            // captureConfig, so SaveConfiguration later stores them.
            int hr = 0;
            AnalogVideoStandard analogVideoStandard;
            AnalogVideoStandard tvFormat;
            AnalogVideoStandard availableTVFormats;

            // The decoder interface takes precedence. The Picolo route is used only when the
            // source filter has no analog decoder.
            if (this.amAnalogVideoDecoder != null)
            {
                // An unset standard is filled from the device's current one when that can be read.
                if (this.captureConfig.AnalogVideoStandard == AnalogVideoStandard.None)
                {
                    hr = GetDefaultAnalogVideoStandard(out analogVideoStandard);

                    if (hr >= 0)
                    {
                        this.captureConfig.AnalogVideoStandard = analogVideoStandard;
                    }
                }

                hr = this.amAnalogVideoDecoder.get_TVFormat(out tvFormat);

                // An AND of zero means the current TV format is not among the configured bits. The
                // configured standard is then applied only if it overlaps the available-formats
                // mask. Otherwise the device keeps its format.
                if (hr >= 0 && (tvFormat & this.captureConfig.AnalogVideoStandard) == 0)
                {
                    hr = this.amAnalogVideoDecoder.get_AvailableTVFormats(out availableTVFormats);

                    if (hr >= 0 && (this.captureConfig.AnalogVideoStandard & availableTVFormats) > 0)
                    {
                        hr = this.amAnalogVideoDecoder.put_TVFormat(this.captureConfig.AnalogVideoStandard);
                    }
                }
            }
            else if (picolo)
            {
                // Same decision as the decoder branch, with reads and writes going through the
                // Picolo class.
                if (this.captureConfig.AnalogVideoStandard == AnalogVideoStandard.None)
                {
                    hr = Picolo.GetAnalogVideoStandard(this.videoCaptureBaseFilter, out analogVideoStandard);

                    if (hr >= 0)
                    {
                        this.captureConfig.AnalogVideoStandard = analogVideoStandard;
                    }
                }
                hr = Picolo.GetAnalogVideoStandard(this.videoCaptureBaseFilter, out tvFormat);

                if (hr >= 0 && (tvFormat & this.captureConfig.AnalogVideoStandard) == 0)
                {
                    hr = Picolo.GetAnalogVideoStandards(out availableTVFormats);

                    if (hr >= 0 && (this.captureConfig.AnalogVideoStandard & availableTVFormats) > 0)
                    {
                        hr = Picolo.SetAnalogVideoStandard(this.videoCaptureBaseFilter, this.captureConfig.AnalogVideoStandard);
                    }
                }
            }

            // Without a stream configuration interface, or after an earlier failure, hr becomes
            // E_FAIL and the crossbar phase is skipped.
            if (hr >= 0 && this.amStreamConfig != null)
            {
                // Configure the capture resolution.
                OutputCaps outputCaps = new OutputCaps();
                // An empty saved format is replaced by whatever GetBestOutputCaps picks for the
                // configured analog standard.
                if (this.captureConfig.OutputCaps.IsEmpty)
                {
                    hr = GetBestOutputCaps(this.captureConfig.AnalogVideoStandard, out outputCaps);

                    if (hr >= 0)
                    {
                        this.captureConfig.OutputCaps = outputCaps;
                    }
                }
                if (hr >= 0)
                {
                    int count;
                    int size;
                    hr = this.amStreamConfig.GetNumberOfCapabilities(out count, out size);
                    if (hr >= 0)
                    {
                        // One buffer of the size GetNumberOfCapabilities reports is reused for
                        // every capability and freed in the finally block.
                        IntPtr ptr = Marshal.AllocCoTaskMem(size);
                        try
                        {
                            AMMediaType mediaType;
                            VideoInfoHeader videoInfoHeader = new VideoInfoHeader();
                            for (int i = 0; i < count; i++)
                            {
                                hr = this.amStreamConfig.GetStreamCaps(i, out mediaType, ptr);
                                // Only capabilities with the saved subtype are examined further.
                                // Each returned media type is freed in the inner finally.
                                if (hr >= 0 && mediaType.subType.Equals(this.captureConfig.OutputCaps.MediaSubType))
                                {
                                    try
                                    {
                                        // Get the video format block.
                                        Marshal.PtrToStructure(mediaType.formatPtr, videoInfoHeader);

                                        // Height is compared as an absolute value because a
                                        // negative bitmap height denotes top-down rows. The first
                                        // capability that matches subtype, width and height is
                                        // applied, and the loop ends there.
                                        if (videoInfoHeader.BmiHeader.Width == this.captureConfig.OutputCaps.Width &&
                                            Math.Abs(videoInfoHeader.BmiHeader.Height) == this.captureConfig.OutputCaps.Height)
                                        {
                                            if (this.captureConfig.OutputCaps.FrameRate > 0)
                                            {
                                                // The frame interval is in 100-nanosecond units.
                                                // Example: FrameRate 30 gives 10000000 / 30,
                                                // truncated to 333333.
                                                videoInfoHeader.AvgTimePerFrame = (long)(10000000 / this.captureConfig.OutputCaps.FrameRate);
                                            }
                                            else
                                            {
                                                videoInfoHeader.AvgTimePerFrame = (long)(666666); // 15 FPS
                                            }

                                            // Copy the structure to the pointer.
                                            Marshal.StructureToPtr(videoInfoHeader, mediaType.formatPtr, false);
                                            // The capability's media type, carrying the adjusted
                                            // interval, becomes the pin's format.
                                            hr = this.amStreamConfig.SetFormat(mediaType);

                                            // The format is read back after a successful set to
                                            // confirm it took. The parsed header is not used
                                            // afterwards.
                                            if (hr >= 0)
                                            {
                                                // Check to make sure it took.
                                                hr = this.amStreamConfig.GetFormat(out mediaType);
                                                if (hr >= 0)
                                                {
                                                    Marshal.PtrToStructure(mediaType.formatPtr, videoInfoHeader);
                                                }
                                            }
                                            break; // jump out of the for.
                                        }
                                    }
                                    finally
                                    {
                                        DsUtils.FreeAMMediaType(mediaType);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(ptr);
                        }
                    }
                }
            }
            else
            {
                hr = unchecked((int)0x80004005);
            }

            if (hr >= 0)
            {
                // Configure crossbar input
                int inputIndex;
                string inputName;
                // A crossbar gets the saved input, or its current input when none was saved, which
                // is stored first. A Picolo source only records its current input into an empty
                // setting and does not switch inputs here.
                if (this.crossbar != null)
                {
                    if (this.captureConfig.CrossbarInput.IsEmpty)
                    {
                        int inputCount;
                        hr = crossbar.GetInputCount(out inputCount);
                        if (hr >= 0)
                        {
                            hr = crossbar.GetInputIndex(out inputIndex);
                            if (hr >= 0)
                            {
                                hr = crossbar.GetInputName(inputIndex, out inputName);
                                if (hr >= 0)
                                {
                                    this.captureConfig.CrossbarInput = new CrossbarInput(inputIndex, inputName);
                                }
                            }
                        }
                    }
                    // Runs in both crossbar cases, so an input read from the device is also
                    // written straight back.
                    hr = crossbar.SetInputIndex(this.captureConfig.CrossbarInput.Index);
                }
                else if (picolo && this.captureConfig.CrossbarInput.IsEmpty)
                {
                    // Picolo sources report their current input index and name through the Picolo
                    // class.
                    hr = Picolo.GetCrossbarInputIndex(this.videoCaptureBaseFilter, out inputIndex);

                    if (hr >= 0)
                    {
                        hr = Picolo.GetCrossbarInputName(inputIndex, out inputName);

                        if (hr >= 0)
                        {
                            this.captureConfig.CrossbarInput = new CrossbarInput(inputIndex, inputName);
                        }
                    }
                }
            }

            return hr;
        }

        /// <summary>
        /// Captures a single frame for the capture device in the current graph via GetCurrentImage().
        /// </summary>
        /// <returns>
        /// Bitmap representing the current frame being captured, otherwise null if there is no image.
        /// </returns>
        /// <remarks>
        /// For more information about this function see DirectX 9 documentation,
        /// "Windowless Mode VMR with IVMRWindowlessControl::GetCurrentImage".
        /// </remarks>
        private Bitmap CaptureFrameVMR()
        {
            // GetCurrentImage can only be called when the VMR is in windowless mode.
            if (vmrWindowlessControl == null)
            {
                return null;
            }

            // Stays null for pixel depths other than 24, 32 or 48 bits. The DIB is freed in that
            // case as well.
            Bitmap newBitmap = null;

            BitmapInfoHeader vih = new BitmapInfoHeader();

            IntPtr dib;

            // GetCurrentImage allocates a packed DIB, a header followed by the pixels, in COM
            // memory. A failing HRESULT throws before the try, and the finally frees the block on
            // every later path.
            DsError.ThrowExceptionForHR(vmrWindowlessControl.GetCurrentImage(out dib));

            try
            {
                // Read the bitmap info header.
                Marshal.PtrToStructure(dib, vih);

                // Calculate the pointer to the buffer
                IntPtr pBits = new IntPtr(dib.ToInt64() + vih.Size);

                PixelFormat pf = PixelFormat.DontCare;
                // Pixels start right after the header, at dib plus vih.Size. The bit count selects
                // the matching GDI+ pixel format.
                switch (vih.BitCount)
                {
                    case 24:
                        pf = PixelFormat.Format24bppRgb;
                        break;
                    case 32:
                        pf = PixelFormat.Format32bppRgb;
                        break;
                    case 48:
                        pf = PixelFormat.Format48bppRgb;
                        break;
                }

                if (pf != PixelFormat.DontCare)
                {
                    // Create the bitmap
                    // The DIB is freed below, so its pixels are copied into a bitmap that owns its
                    // own memory.
                    newBitmap = new Bitmap(vih.Width, vih.Height, pf);
                    // Stride is width times bytes per pixel. Example: 640 pixels at 24 bits gives
                    // 640 * 3 = 1920 bytes per row.
                    using (Bitmap frame = new Bitmap(vih.Width, vih.Height, (vih.Width * (vih.BitCount >> 3)) /* stride */, pf, pBits))
                    using (Graphics graphics = Graphics.FromImage(newBitmap))
                    {
                        graphics.DrawImage(frame, new Rectangle(0, 0, vih.Width, vih.Height));
                    }

                    // Rotate180FlipX is the same as a plain vertical flip, so the frame is turned
                    // upside down when the configuration asks for it.
                    if (this.captureConfig.FlipImage)
                    {
                        newBitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
                    }
                    // A separate clone is kept for repainting, so disposing the returned bitmap
                    // does not affect the paint handler.
                    this.sampleBitmap = (Bitmap)newBitmap.Clone();
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(dib);
            }

            // For Picolo sources with deinterlacing on and CIF off, the caller gets a half-height
            // copy, while sampleBitmap keeps the full frame.
            if (picolo && !CaptureConfig.UseCif && CaptureConfig.Deinterlace)
            {
                return DeinterlaceBitmap(newBitmap);
            }
            else
            {
                return newBitmap;
            }
        }

        /// <summary>
        /// Keeps only the even rows of the source. Example: a 640 by 480 image becomes 640 by 240,
        /// with source row 2k copied to row k. For an odd height such as 481, source row 480 would
        /// map to row 240, which the bounds check skips. Pixels are copied one at a time with
        /// GetPixel and SetPixel.
        /// </summary>
        public static Bitmap DeinterlaceBitmap(Bitmap original)
        {
            var newImage = new Bitmap(original.Width, original.Height / 2); // height is halved

            for (var y = 0; y < original.Height; y += 2) // line rows decrease by 2.
            {
                for (var x = 0; x < original.Width; x++)
                {
                    if (y / 2 >= newImage.Height)
                    {
                        break;
                    }
                    else
                    {
                        // the other destination pixels are 'refitted' next to each other
                        newImage.SetPixel(x, y / 2, original.GetPixel(x, y));
                    }
                }
            }

            return newImage;
        }


        /// <summary>
        /// Sets the volume of instance sound.
        /// </summary>
        /// <param name="volume">between -10000 (min) and 0 (max).  -10000=silinence</param>
        public int SetVolume(int volume)
        {

            // Volume goes to the graph's IBasicAudio. When the graph has none, 0 is returned and
            // nothing is saved. Otherwise the value is stored under configurationKey before it is
            // applied, so it is remembered even if put_Volume fails.
            IBasicAudio ba = this.filterGraph as IBasicAudio;
            if (ba == null)
                return 0;

            CaptureConfig.SaveLastVolume(this.configurationKey, volume);

            return ba.put_Volume(volume);

        }

        /// <summary>
        /// Sets the volume of instance sound to -10000.
        /// </summary>
        public int MuteVideo()
        {
            // Muting uses the lowest value in the range, and SetVolume saves it as the last volume
            // for this key.
            return SetVolume(-10000);
        }


        /// <summary>
        /// Returns 0 when the graph has no audio interface. The HRESULT of get_Volume is not
        /// checked.
        /// </summary>
        public int GetVolume()
        {
            IBasicAudio ba = this.filterGraph as IBasicAudio;


            if (ba == null)
                return 0;

            int volume;
            ba.get_Volume(out volume);
            return volume;
        }

        /// <summary>
        /// Runs the graph directly, without setting the previewing flag that StartPreview sets.
        /// Returns 0 when the graph has no IMediaControl.
        /// </summary>
        public int PlayVideo()
        {

            IMediaControl mc = this.filterGraph as IMediaControl;


            if (mc == null)
                return 0;

            return mc.Run();

        }

        /// <summary>
        /// Pauses the graph and returns 0 when there is no IMediaControl. previewing is not
        /// changed.
        /// </summary>
        public int PauseVideo()
        {
            IMediaControl mc = this.filterGraph as IMediaControl;


            if (mc == null)
                return 0;

            return mc.Pause();

        }

        /// <summary>
        /// position is absolute, in the graph's time format, which for IMediaSeeking defaults to
        /// 100-nanosecond units. Example: 50000000 seeks to 5 seconds. The stop position is left
        /// unchanged.
        /// </summary>
        public int SeekVideo(long position)
        {

            IMediaSeeking m_mediaSeeking = this.filterGraph as IMediaSeeking;


            if (m_mediaSeeking == null)
                return 0;

            return m_mediaSeeking.SetPositions(
                                        DsLong.FromInt64(position),
                                        AMSeekingSeekingFlags.AbsolutePositioning,
                                        DsLong.FromInt64(0),
                                        AMSeekingSeekingFlags.NoPositioning);

        }

        /// <summary>
        /// Duration in the same time units as SeekVideo. Returns 0 when the graph has no
        /// IMediaSeeking.
        /// </summary>
        public long VideoLength()
        {
            IMediaSeeking m_mediaSeeking = this.filterGraph as IMediaSeeking;


            if (m_mediaSeeking == null)
                return 0;

            long duration = 0;
            m_mediaSeeking.GetDuration(out duration);
            return duration;
        }

        /// <summary>
        /// Current position in the same units as SeekVideo. Returns 0 when the graph has no
        /// IMediaSeeking.
        /// </summary>
        public long VideoPosition()
        {
            IMediaSeeking m_mediaSeeking = this.filterGraph as IMediaSeeking;


            if (m_mediaSeeking == null)
                return 0;

            long position = 0;
            m_mediaSeeking.GetCurrentPosition(out position);
            return position;
        }
        /// <summary>
        /// Trims before comparing, so a name made only of spaces is not treated as a video here.
        /// </summary>
        public bool IsVideo()
        {
            return this.fileName.Trim() != "";
        }

        #region Event Handlers

        /// <summary>
        /// Attaches a paint handler to the preview control.
        /// </summary>
        private void AttachPaintHandler()
        {
            // Subscribes only once. The flag stops repeated graph builds from adding duplicate
            // paint handlers.
            if (this.paintHandlerAttached == false && this.previewControl != null)
            {
                this.previewControl.Paint += new System.Windows.Forms.PaintEventHandler(this.PreviewControlPaint);
                this.paintHandlerAttached = true;
            }
        }

        /// <summary>
        /// Attaches a resize handler to the preview control.
        /// </summary>
        private void AttachResizeHandler()
        {
            // Move goes to the same handler as Resize. DisplaySettingsChanged is a static event,
            // so it keeps this instance referenced until the handler is detached.
            if (this.resizeHandlerAttached == false && this.previewControl != null)
            {
                this.previewControl.Resize += new System.EventHandler(this.PreviewControlResize);
                this.previewControl.Move += new System.EventHandler(this.PreviewControlResize);
                SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEventsDisplaySettingsChanged);
                this.resizeHandlerAttached = true;
            }
        }

        /// <summary>
        /// Detatch paint handler.
        /// </summary>
        private void DetatchPaintHandler()
        {
            // Nothing happens when previewControl is null, and the flag then stays set.
            if (this.paintHandlerAttached == true && this.previewControl != null)
            {
                this.previewControl.Paint -= new System.Windows.Forms.PaintEventHandler(this.PreviewControlPaint);
                this.paintHandlerAttached = false;
            }
        }

        /// <summary>
        /// Detatch resize handler.
        /// </summary>
        private void DetatchResizeHandler()
        {
            // Removes the three subscriptions added by AttachResizeHandler, including the static
            // display-settings one.
            if (this.resizeHandlerAttached == true && this.previewControl != null)
            {
                this.previewControl.Resize -= new System.EventHandler(this.PreviewControlResize);
                this.previewControl.Move -= new System.EventHandler(this.PreviewControlResize);
                SystemEvents.DisplaySettingsChanged -= new EventHandler(this.SystemEventsDisplaySettingsChanged);
                this.resizeHandlerAttached = false;
            }
        }

        /// <summary>
        /// Called when the preview control has been resized.
        /// </summary>
        private void PreviewControlResize(object sender, EventArgs e)
        {
            // Recomputes the letterbox rectangle, then invalidates so the margins around it are
            // repainted.
            SetVideoPosition();

            // Update the image.
            this.previewControl.Invalidate();
        }

        /// <summary>
        /// Called when the preview control needs repainting.
        /// </summary>
        private void PreviewControlPaint(object sender, PaintEventArgs e)
        {
            // If we have a IVMRWindowlessControl interface, let it repaint the image.
            if (vmrWindowlessControl != null && this.previewing)
            {
                // Obtain a device context to paint with.
                Region clientArea = new Region(this.previewControl.ClientRectangle);
                // The area outside videoRectangle is filled with the control's back color, and the
                // renderer then redraws the video area itself through the device context.
                Region videoArea = new Region(this.videoRectangle);
                clientArea.Exclude(videoArea);

                SolidBrush brush = new SolidBrush(previewControl.BackColor);
                e.Graphics.FillRegion(brush, clientArea);

                // The device context must be released before the Graphics object is used again, so
                // the release sits in the finally block.
                IntPtr hdc = e.Graphics.GetHdc();

                try
                {
                    vmrWindowlessControl.RepaintVideo(this.previewControl.Handle, hdc);
                }
                finally
                {
                    e.Graphics.ReleaseHdc();
                }
            }
            else if (this.sampleBitmap != null && !this.videoRectangle.IsEmpty)
            {
                // Else paint the last stored capture video bitmap.
                e.Graphics.DrawImage(sampleBitmap, this.videoRectangle);
            }
            else
            {
                // Or simply fill the background.
                SolidBrush brush = new SolidBrush(previewControl.BackColor);
                e.Graphics.FillRectangle(brush, previewControl.ClientRectangle);
            }
        }

        /// <summary>
        /// Called when display settings have changed.
        /// </summary>
        public void SystemEventsDisplaySettingsChanged(object sender, EventArgs e)
        {
            // Tells the renderer that the display mode changed. Nothing happens without a
            // renderer.
            if (vmrWindowlessControl != null)
            {
                vmrWindowlessControl.DisplayModeChanged();
            }
        }

        #endregion

        /// <summary>
        /// Displays the property page for the video capture device.
        /// Should only be used for testing and reference as it does not save and restore capture configuration.
        /// </summary>
        private static int DisplayVideoProcAmpPropertyPage(IBaseFilter dev, IntPtr hwndOwner)
        {
            // Shows a single property page: the first one whose GUID is in
            // VideoProcAmpProperyPageGUIDs. A filter without ISpecifyPropertyPages falls back to
            // the VfW compression configuration dialog if it has one. Otherwise 0 is returned and
            // nothing is shown.
            ISpecifyPropertyPages pPropPages = dev as ISpecifyPropertyPages;
            int hr = 0;
            if (pPropPages == null)
            {
                IAMVfwCompressDialogs compressDialog;

                compressDialog = dev as IAMVfwCompressDialogs;

                if (compressDialog != null)
                {
                    hr = compressDialog.ShowDialog(VfwCompressDialogs.Config, IntPtr.Zero);
                }
                return hr;
            }

            // Get the name of the filter from the FilterInfo struct.
            FilterInfo filterInfo;
            // The filter's name becomes the dialog caption. The graph reference that
            // QueryFilterInfo adds is released at the end.
            hr = dev.QueryFilterInfo(out filterInfo);

            if (hr == 0)
            {
                // Get the propery pages from the property bag.
                DsCAUUID caGUID;
                hr = pPropPages.GetPages(out caGUID);

                if (hr == 0)
                {
                    DsCAUUID deviceCaGUID;
                    deviceCaGUID.cElems = 0;
                    deviceCaGUID.pElems = IntPtr.Zero;

                    if (caGUID.cElems > 0)
                    {
                        int size = Marshal.SizeOf(typeof(Guid));
                        for (int i = 0; i < caGUID.cElems; i++)
                        {
                            // Page GUIDs are read one at a time by offset: element i sits at
                            // pElems plus 16 * i bytes.
                            Guid currentPage = (Guid)Marshal.PtrToStructure(new IntPtr(caGUID.pElems.ToInt64() + (size * i)), typeof(Guid));

                            if (VideoProcAmpProperyPageGUIDs.Contains(currentPage))
                            {
                                // A new one-element COM block holds the matching GUID, so the
                                // array from GetPages can be freed on its own. This block is freed
                                // after the dialog closes.
                                deviceCaGUID.cElems = 1;
                                deviceCaGUID.pElems = Marshal.AllocCoTaskMem(size);

                                Marshal.StructureToPtr(currentPage, deviceCaGUID.pElems, false);
                                break;
                            }
                            else
                            {
                                // Page IDs that do not match are written to the console.
                                Console.WriteLine(currentPage.ToString());
                            }
                        }
                    }

                    // When no listed page is found, no dialog appears and hr keeps GetPages'
                    // result.
                    if (deviceCaGUID.cElems > 0)
                    {
                        try
                        {
                            object compObj = dev;
                            hr = OleCreatePropertyFrame(hwndOwner, 0, 0, filterInfo.achName, 1, ref compObj, deviceCaGUID.cElems, deviceCaGUID.pElems, 0, 0, IntPtr.Zero);
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(deviceCaGUID.pElems);
                        }
                    }

                    // GetPages allocated pElems in COM memory, so it is freed here together with
                    // the page interface.
                    Marshal.FreeCoTaskMem(caGUID.pElems);
                    Marshal.ReleaseComObject(pPropPages);
                }

                // Release FilterGraph if it's not null
                if (filterInfo.pGraph != null)
                {
                    Marshal.ReleaseComObject(filterInfo.pGraph);
                }
            }
            return hr;
        }

        /// <summary>
        /// Same flow as the video processing variant, but passes every page the filter reports, so
        /// the dialog shows the full set of tabs.
        /// </summary>
        private static int DisplayPropertyPage(IBaseFilter dev, IntPtr hwndOwner)
        {
            ISpecifyPropertyPages pPropPages = dev as ISpecifyPropertyPages;
            int hr = 0;
            if (pPropPages == null)
            {
                IAMVfwCompressDialogs compressDialog;

                compressDialog = dev as IAMVfwCompressDialogs;

                if (compressDialog != null)
                {
                    hr = compressDialog.ShowDialog(VfwCompressDialogs.Config, IntPtr.Zero);
                }
                return hr;
            }

            // Get the name of the filter from the FilterInfo struct.
            FilterInfo filterInfo;
            hr = dev.QueryFilterInfo(out filterInfo);

            if (hr == 0)
            {
                // Get the propery pages from the property bag.
                DsCAUUID caGUID;
                hr = pPropPages.GetPages(out caGUID);

                if (hr == 0)
                {
                    // Create and display the OlePropertyFrame.
                    object oDevice = dev;
                    hr = OleCreatePropertyFrame(hwndOwner, 0, 0, filterInfo.achName, 1, ref oDevice, caGUID.cElems, caGUID.pElems, 0, 0, IntPtr.Zero);
                    Marshal.FreeCoTaskMem(caGUID.pElems);
                    Marshal.ReleaseComObject(pPropPages);

                    // Release FilterGraph if it's not null
                    if (filterInfo.pGraph != null)
                    {
                        Marshal.ReleaseComObject(filterInfo.pGraph);
                    }
                }
            }
            return hr;
        }

        /// <summary>
        /// Uses whatever previewControl was set earlier. The order is always: stop, select and bind
        /// the source, build the graph, apply the video processing values, and free everything on
        /// any negative result. InitializeVideoProcAmp's result does not affect the return value.
        /// </summary>
        public int Initialize()
        {
            ApplicationLogs.AddLog("VideoCapture", "Initialize() - Starting (no preview control)", LogLevel.Debug);
            StopPreview();
            int hr = InitializeCaptureFilters();
            ApplicationLogs.AddLog("VideoCapture", $"Initialize() - InitializeCaptureFilters result: hr=0x{hr:X8}", LogLevel.Debug);
            if (hr >= 0)
            {
                hr = BuildCaptureGraph();
                ApplicationLogs.AddLog("VideoCapture", $"Initialize() - BuildCaptureGraph result: hr=0x{hr:X8}", LogLevel.Debug);
                if (hr >= 0)
                {
                    InitializeVideoProcAmp();
                }
            }
            if (hr < 0)
            {
                ApplicationLogs.AddLog("VideoCapture", $"Initialize() - FAILED with hr=0x{hr:X8}, freeing capture filters", LogLevel.Debug);
                FreeCaptureFilters();
            }
            else
            {
                ApplicationLogs.AddLog("VideoCapture", "Initialize() - SUCCESS", LogLevel.Debug);
            }
            return hr;
        }

        /// <summary>
        /// Initializes the Video Capture.
        /// </summary>
        /// <param name="previewControl">Reference of Control to use for preview.</param>
        /// <seealso cref="Start"/>
        public int Initialize(System.Windows.Forms.Control previewControl)
        {
            ApplicationLogs.AddLog("VideoCapture", "Initialize(Control) - Starting with previewControl=" + (previewControl?.Name ?? "unnamed"), LogLevel.Debug);
            StopPreview();
            // Assigned before the graph is built, because BuildCaptureGraph clips the renderer to
            // this control's window handle.
            this.previewControl = previewControl;
            int hr = InitializeCaptureFilters();
            ApplicationLogs.AddLog("VideoCapture", $"Initialize(Control) - InitializeCaptureFilters result: hr=0x{hr:X8}", LogLevel.Debug);
            if (hr >= 0)
            {
                hr = BuildCaptureGraph();
                ApplicationLogs.AddLog("VideoCapture", $"Initialize(Control) - BuildCaptureGraph result: hr=0x{hr:X8}", LogLevel.Debug);
                if (hr >= 0)
                {
                    InitializeVideoProcAmp();
                }
            }
            if (hr < 0)
            {
                FreeCaptureFilters();
            }
            return hr;
        }

        /// <summary>
        /// Replaces captureConfig with a fresh CaptureConfig whose only value set here is the given
        /// path. SetFormat then fills empty settings from the device. The debug string collects
        /// each step's HRESULT in decimal.
        /// </summary>
        public int Initialize(string devicePath, out string debug)
        {
            ApplicationLogs.AddLog("VideoCapture", $"Initialize(devicePath) - Starting with devicePath='{devicePath}'", LogLevel.Debug);
            debug = "";

            StopPreview();
            captureConfig = new CaptureConfig();
            captureConfig.DevicePath = devicePath;

            int hr = InitializeCaptureFilters();
            debug += $"\r\nhr = {hr} after InitializeCaptureFilters()";
            ApplicationLogs.AddLog("VideoCapture", $"Initialize(devicePath) - InitializeCaptureFilters result: hr=0x{hr:X8}", LogLevel.Debug);
            if (hr >= 0)
            {
                hr = BuildCaptureGraph();

                debug += $"\r\nhr = {hr} after BuildCaptureGraph()";
                ApplicationLogs.AddLog("VideoCapture", $"Initialize(devicePath) - BuildCaptureGraph result: hr=0x{hr:X8}", LogLevel.Debug);

                if (hr >= 0)
                {
                    InitializeVideoProcAmp();
                }
                debug += $"\r\nhr = {hr} after InitializeVideProcAmp()";
            }
            if (hr < 0)
            {
                ApplicationLogs.AddLog("VideoCapture", $"Initialize(devicePath) - FAILED with hr=0x{hr:X8}, freeing capture filters", LogLevel.Debug);
                FreeCaptureFilters();
            }
            else
            {
                ApplicationLogs.AddLog("VideoCapture", "Initialize(devicePath) - SUCCESS", LogLevel.Debug);
            }
            return hr;
        }

        /// <summary>
        /// Convenience overload that discards the debug text.
        /// </summary>
        public void StartPreview()
        {
            string temp;
            StartPreview(out temp);
        }
        /// <summary>
        /// Begins video preview from the selected capture device.
        /// </summary>
        /// <seealso cref="Stop"/>
        public void StartPreview(out string debug)
        {
            ApplicationLogs.AddLog("VideoCapture", "StartPreview() - Starting", LogLevel.Debug);
            // Make sure we're stopped first.
            StopPreview();

            debug = "";

            // mediaControl is taken from the graph only on the first start after a build, because
            // FreeCaptureFilters clears it.
            if (this.mediaControl == null && this.filterGraph != null)
            {
                debug += "\r\nAssigning filterGraph to mediaControl";
                ApplicationLogs.AddLog("VideoCapture", "StartPreview() - Assigning filterGraph to mediaControl", LogLevel.Debug);
                this.mediaControl = this.filterGraph as IMediaControl;
            }

            if (this.mediaControl != null)
            {
                debug += "\r\nBefore mediaControl.Run()";
                LogFilterGraphState("Before Run");
                
                ApplicationLogs.AddLog("VideoCapture", "StartPreview() - Calling mediaControl.Run()", LogLevel.Debug);
                // Run may return a positive code while the graph is still changing state. Any
                // non-negative result counts as started.
                int hrRun = mediaControl.Run();
                debug += $"\r\nAfter mediaControl.Run() hr = {hrRun}";
                
                ApplicationLogs.AddLog("VideoCapture", $"StartPreview() - mediaControl.Run() result: hr=0x{hrRun:X8}", LogLevel.Debug);
                
                if (hrRun >= 0)
                {
                    this.previewing = true;
                    ApplicationLogs.AddLog("VideoCapture", "StartPreview() - Preview started successfully", LogLevel.Debug);
                }
                else
                {
                    // Log detailed information about the failure
                    LogDetailedError(hrRun, "mediaControl.Run()");
                    
                    // Log the filter graph state
                    LogFilterGraphState("After Failed Run");
                    
                    // Check for any pending media events
                    LogMediaEventErrors();
                    
                    // Check device-specific information
                    LogFilterStates();
                    
                    ApplicationLogs.AddLog("VideoCapture", $"StartPreview() - ERROR: mediaControl.Run() failed with hr=0x{hrRun:X8}, stopping", LogLevel.Debug);
                    // After the diagnostics, the graph is stopped again so it does not stay partly
                    // running. previewing stays false.
                    mediaControl.Stop();
                }
            }
            else
            {
                ApplicationLogs.AddLog("VideoCapture", "StartPreview() - ERROR: mediaControl is null, cannot start preview", LogLevel.Debug);
            }


        }

        /// <summary>
        /// Logs detailed error information about DirectShow/COM errors
        /// </summary>
        private void LogDetailedError(int hr, string operation)
        {
            try
            {
                // Writes the category and message for any HRESULT, then a diagnosis line for a
                // fixed set of codes. Any exception while formatting is logged, not thrown,
                // because this runs on failure paths.
                string errorMessage = GetErrorMessage(hr);
                string errorCategory = GetErrorCategory(hr);
                
                ApplicationLogs.AddLog("VideoCapture", $"DETAILED ERROR for {operation}:", LogLevel.Debug);
                ApplicationLogs.AddLog("VideoCapture", $"  HRESULT: 0x{hr:X8} ({hr})", LogLevel.Debug);
                ApplicationLogs.AddLog("VideoCapture", $"  Category: {errorCategory}", LogLevel.Debug);
                ApplicationLogs.AddLog("VideoCapture", $"  Message: {errorMessage}", LogLevel.Debug);
                
                // Specific guidance for common errors
                if (hr == unchecked((int)0x8007001F)) // ERROR_GEN_FAILURE
                {
                    ApplicationLogs.AddLog("VideoCapture", "  DIAGNOSIS: General device failure - driver may be malfunctioning or device disconnected", LogLevel.Debug);
                }
                else if (hr == unchecked((int)0x800705AA)) // ERROR_NO_SYSTEM_RESOURCES
                {
                    ApplicationLogs.AddLog("VideoCapture", "  DIAGNOSIS: Insufficient system resources - device may be in use by another application, or video memory exhausted, or too many filter graphs running", LogLevel.Debug);
                }
                else if (hr == unchecked((int)0x80070005)) // E_ACCESSDENIED
                {
                    ApplicationLogs.AddLog("VideoCapture", "  DIAGNOSIS: Access denied - device is likely being used by another application", LogLevel.Debug);
                }
                else if (hr == unchecked((int)0x80040217)) // VFW_E_CANNOT_CONNECT (0x80040217 = -2147220969)
                {
                    ApplicationLogs.AddLog("VideoCapture", "  DIAGNOSIS: Cannot connect filters - incompatible media types or missing codec", LogLevel.Debug);
                }
                else if (hr == unchecked((int)0x80040256)) // VFW_E_NO_CAPTURE_HARDWARE (0x80040256 = -2147220906)
                {
                    ApplicationLogs.AddLog("VideoCapture", "  DIAGNOSIS: No capture hardware found - device may be disconnected or driver not loaded", LogLevel.Debug);
                }
                else if (hr == unchecked((int)0x8004025B)) // 0x8004025B = -2147220901
                {
                    ApplicationLogs.AddLog("VideoCapture", "  DIAGNOSIS: Operation inhibited - device or content protection preventing access", LogLevel.Debug);
                }
                else if (hr == unchecked((int)0x80040266)) // 0x80040266 = -2147220890
                {
                    ApplicationLogs.AddLog("VideoCapture", "  DIAGNOSIS: Filter not in graph - graph construction may have failed", LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("VideoCapture", $"  Error getting detailed error info: {ex.Message}", LogLevel.Debug);
            }
        }

        /// <summary>
        /// Gets a human-readable error message for an HRESULT
        /// </summary>
        private string GetErrorMessage(int hr)
        {
            try
            {
                // For Win32 errors wrapped as HRESULTs
                if ((hr & 0xFFFF0000) == 0x80070000)
                {
                    // A Win32 code wrapped in an HRESULT carries the error number in the low 16
                    // bits. Example: 0x80070005 yields 5, and that Win32Exception's message is
                    // returned.
                    int win32Error = hr & 0xFFFF;
                    var exception = new System.ComponentModel.Win32Exception(win32Error);
                    return exception.Message;
                }

                // Try to get DirectShow error text
                return DsError.GetErrorText(hr) ?? $"Unknown error 0x{hr:X8}";
            }
            catch
            {
                return $"Unknown error 0x{hr:X8}";
            }
        }

        /// <summary>
        /// Gets the error category for an HRESULT
        /// </summary>
        private string GetErrorCategory(int hr)
        {
            // The int is widened before masking, so a negative HRESULT still keeps its upper bits.
            // The tests go from specific to general: 0x80004005 reaches the third test and is
            // reported as OLE/COM, and a positive code such as 0x0004027E matches no mask and is
            // reported as success.
            if ((hr & 0xFFFF0000) == 0x80070000) return "Win32 Error (wrapped in HRESULT)";
            if ((hr & 0xFFFF0000) == 0x80040000) return "DirectShow/VFW Error";
            if ((hr & 0xFFFF0000) == 0x80000000) return "OLE/COM Error";
            if (hr >= 0) return "Success";
            return "Unknown Error Category";
        }

        /// <summary>
        /// Logs the current state of the filter graph
        /// </summary>
        private void LogFilterGraphState(string context)
        {
            // Walks every filter in the graph and logs its name, state, class ID and pins. Each
            // fetched filter is released in the finally, and errors are logged rather than thrown.
            try
            {
                ApplicationLogs.AddLog("VideoCapture", $"FILTER GRAPH STATE ({context}):", LogLevel.Debug);
                
                if (this.filterGraph == null)
                {
                    ApplicationLogs.AddLog("VideoCapture", "  filterGraph is NULL", LogLevel.Debug);
                    return;
                }

                // Enumerate all filters in the graph
                IEnumFilters enumFilters;
                int hr = this.filterGraph.EnumFilters(out enumFilters);
                if (hr < 0 || enumFilters == null)
                {
                    ApplicationLogs.AddLog("VideoCapture", $"  Cannot enumerate filters, hr=0x{hr:X8}", LogLevel.Debug);
                    return;
                }

                IBaseFilter[] filters = new IBaseFilter[1];
                int count = 0;
                
                while (enumFilters.Next(1, filters, IntPtr.Zero) == 0 && filters[0] != null)
                {
                    count++;
                    try
                    {
                        FilterInfo filterInfo;
                        filters[0].QueryFilterInfo(out filterInfo);
                        
                        string filterName = filterInfo.achName ?? "Unknown";
                        var state = FilterState.Stopped;
                        
                        // A zero timeout asks for the state without waiting for a transition to
                        // finish.
                        hr = filters[0].GetState(0, out state);
                        string stateStr = hr >= 0 ? state.ToString() : $"Unknown (hr=0x{hr:X8})";
                        
                        // Get CLSID
                        Guid classId;
                        filters[0].GetClassID(out classId);
                        
                        ApplicationLogs.AddLog("VideoCapture", $"  Filter[{count}]: '{filterName}' - State: {stateStr}, CLSID: {classId}", LogLevel.Debug);
                        
                        // Get pin information for this filter
                        LogFilterPins(filters[0], filterName);
                        
                        // Release filter info
                        if (filterInfo.pGraph != null)
                        {
                            Marshal.ReleaseComObject(filterInfo.pGraph);
                        }
                    }
                    catch (Exception ex)
                    {
                        ApplicationLogs.AddLog("VideoCapture", $"  Filter[{count}]: Error getting info - {ex.Message}", LogLevel.Debug);
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(filters[0]);
                    }
                }
                
                Marshal.ReleaseComObject(enumFilters);
                ApplicationLogs.AddLog("VideoCapture", $"  Total filters in graph: {count}", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("VideoCapture", $"  Error logging filter graph state: {ex.Message}", LogLevel.Debug);
            }
        }

        /// <summary>
        /// Logs the state and connections of pins on a filter
        /// </summary>
        private void LogFilterPins(IBaseFilter filter, string filterName)
        {
            try
            {
                IEnumPins enumPins;
                if (filter.EnumPins(out enumPins) < 0 || enumPins == null)
                {
                    return;
                }

                IPin[] pins = new IPin[1];
                // For each pin, logs its direction and, if connected, the partner filter and pin
                // names. Every reference added by ConnectedTo, QueryPinInfo and QueryFilterInfo is
                // released before the next pin.
                while (enumPins.Next(1, pins, IntPtr.Zero) == 0 && pins[0] != null)
                {
                    try
                    {
                        PinInfo pinInfo;
                        pins[0].QueryPinInfo(out pinInfo);
                        
                        string pinName = pinInfo.name ?? "Unknown";
                        string direction = pinInfo.dir == PinDirection.Input ? "Input" : "Output";
                        
                        // Check if pin is connected
                        IPin connectedPin;
                        bool isConnected = (pins[0].ConnectedTo(out connectedPin) >= 0 && connectedPin != null);
                        string connectionStatus = "Not Connected";
                        
                        if (isConnected)
                        {
                            PinInfo connectedPinInfo;
                            connectedPin.QueryPinInfo(out connectedPinInfo);
                            if (connectedPinInfo.filter != null)
                            {
                                FilterInfo connectedFilterInfo;
                                connectedPinInfo.filter.QueryFilterInfo(out connectedFilterInfo);
                                connectionStatus = $"Connected to '{connectedFilterInfo.achName}':'{connectedPinInfo.name}'";
                                
                                if (connectedFilterInfo.pGraph != null)
                                    Marshal.ReleaseComObject(connectedFilterInfo.pGraph);
                                Marshal.ReleaseComObject(connectedPinInfo.filter);
                            }
                            Marshal.ReleaseComObject(connectedPin);
                        }
                        
                        ApplicationLogs.AddLog("VideoCapture", $"    Pin: '{pinName}' ({direction}) - {connectionStatus}", LogLevel.Debug);
                        
                        DsUtils.FreePinInfo(pinInfo);
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(pins[0]);
                    }
                }
                
                Marshal.ReleaseComObject(enumPins);
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("VideoCapture", $"    Error logging pins for '{filterName}': {ex.Message}", LogLevel.Debug);
            }
        }

        /// <summary>
        /// Logs any pending media events from the filter graph
        /// </summary>
        private void LogMediaEventErrors()
        {
            // Drains up to 20 queued graph events without waiting, since the timeout is 0. Each
            // event is logged, error events are expanded through LogDetailedError, and each
            // event's parameters are freed. Reading an event removes it from the queue.
            try
            {
                ApplicationLogs.AddLog("VideoCapture", "MEDIA EVENTS:", LogLevel.Debug);
                
                if (this.filterGraph == null)
                {
                    ApplicationLogs.AddLog("VideoCapture", "  filterGraph is NULL", LogLevel.Debug);
                    return;
                }

                IMediaEventEx mediaEvent = this.filterGraph as IMediaEventEx;
                if (mediaEvent == null)
                {
                    ApplicationLogs.AddLog("VideoCapture", "  Cannot get IMediaEventEx interface", LogLevel.Debug);
                    return;
                }

                // Get all pending events
                EventCode eventCode;
                IntPtr param1, param2;
                int eventCount = 0;
                
                while (eventCount < 20 && mediaEvent.GetEvent(out eventCode, out param1, out param2, 0) >= 0)
                {
                    eventCount++;
                    ApplicationLogs.AddLog("VideoCapture", $"  Event[{eventCount}]: {eventCode} (0x{(int)eventCode:X8}), Param1=0x{param1.ToInt64():X}, Param2=0x{param2.ToInt64():X}", LogLevel.Debug);
                    
                    // Check for error events
                    int eventCodeInt = (int)eventCode;
                    
                    // ErrorAbort = 3 (playback aborted due to error)
                    if (eventCode == EventCode.ErrorAbort)
                    {
                        ApplicationLogs.AddLog("VideoCapture", $"    -> ERROR_ABORT: Playback aborted due to error 0x{param1.ToInt32():X8}", LogLevel.Debug);
                        LogDetailedError(param1.ToInt32(), "ErrorAbort event");
                    }
                    // DeviceLost = 0x1F
                    else if (eventCode == EventCode.DeviceLost)
                    {
                        ApplicationLogs.AddLog("VideoCapture", "    -> DEVICE_LOST: Capture device was removed or became unavailable", LogLevel.Debug);
                    }
                    // StreamError still playing = 0x52
                    else if (eventCodeInt == 0x52)
                    {
                        ApplicationLogs.AddLog("VideoCapture", $"    -> STREAM_ERROR (still playing): Error 0x{param1.ToInt32():X8}", LogLevel.Debug);
                        LogDetailedError(param1.ToInt32(), "StreamError event");
                    }
                    // StreamError stopped = 0x51
                    else if (eventCodeInt == 0x51)
                    {
                        ApplicationLogs.AddLog("VideoCapture", $"    -> STREAM_ERROR (stopped): Error 0x{param1.ToInt32():X8}", LogLevel.Debug);
                        LogDetailedError(param1.ToInt32(), "StreamError event");
                    }
                    // Complete = 1
                    else if (eventCode == EventCode.Complete)
                    {
                        ApplicationLogs.AddLog("VideoCapture", "    -> COMPLETE: Playback completed", LogLevel.Debug);
                    }
                    // UserAbort = 2
                    else if (eventCode == EventCode.UserAbort)
                    {
                        ApplicationLogs.AddLog("VideoCapture", "    -> USER_ABORT: User aborted playback", LogLevel.Debug);
                    }
                    
                    // Free event parameters
                    mediaEvent.FreeEventParams(eventCode, param1, param2);
                }

                if (eventCount == 0)
                {
                    ApplicationLogs.AddLog("VideoCapture", "  No pending media events", LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("VideoCapture", $"  Error getting media events: {ex.Message}", LogLevel.Debug);
            }
        }

        /// <summary>
        /// Logs the state of individual filters, particularly the capture filter
        /// </summary>
        private void LogFilterStates()
        {
            try
            {
                ApplicationLogs.AddLog("VideoCapture", "INDIVIDUAL FILTER STATES:", LogLevel.Debug);
                
                // Check capture filter state
                if (this.videoCaptureBaseFilter != null)
                {
                    FilterState captureState;
                    // Waits up to 100 ms for the capture filter to report its state.
                    int hr = this.videoCaptureBaseFilter.GetState(100, out captureState);
                    ApplicationLogs.AddLog("VideoCapture", $"  Video Capture Filter: State={captureState}, hr=0x{hr:X8}", LogLevel.Debug);
                    
                    if (hr < 0)
                    {
                        ApplicationLogs.AddLog("VideoCapture", "    -> CAPTURE DEVICE MAY BE THE PROBLEM - failed to get state", LogLevel.Debug);
                        LogDetailedError(hr, "VideoCaptureFilter.GetState");
                    }
                }
                else
                {
                    ApplicationLogs.AddLog("VideoCapture", "  Video Capture Filter: NULL", LogLevel.Debug);
                }
                
                // Check capture config
                if (this.captureConfig != null)
                {
                    ApplicationLogs.AddLog("VideoCapture", "CAPTURE CONFIGURATION:", LogLevel.Debug);
                    ApplicationLogs.AddLog("VideoCapture", $"  DevicePath: '{this.captureConfig.DevicePath}'", LogLevel.Debug);
                    ApplicationLogs.AddLog("VideoCapture", $"  DeviceName: '{this.captureConfig.Name}'", LogLevel.Debug);
                    ApplicationLogs.AddLog("VideoCapture", $"  CrossbarDevicePath: '{this.captureConfig.CrossbarDevicePath}'", LogLevel.Debug);
                }
                
                // Check VMR state
                if (this.vmrWindowlessControl != null)
                {
                    IBaseFilter vmrBase = this.vmrWindowlessControl as IBaseFilter;
                    if (vmrBase != null)
                    {
                        FilterState vmrState;
                        int hr = vmrBase.GetState(100, out vmrState);
                        ApplicationLogs.AddLog("VideoCapture", $"  VMR (Video Mixing Renderer): State={vmrState}, hr=0x{hr:X8}", LogLevel.Debug);
                    }
                }
                else
                {
                    ApplicationLogs.AddLog("VideoCapture", "  VMR: NULL", LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("VideoCapture", $"  Error logging filter states: {ex.Message}", LogLevel.Debug);
            }
        }

        /// <summary>
        /// Stops video capture and preview.
        /// </summary>
        public void StopPreview()
        {
            // Can be called before initialization. It stops the graph only when StartPreview has
            // already obtained the media control, and it always clears the previewing flag.
            if (mediaControl != null)
                mediaControl.Stop();
            previewing = false;
        }

        /// <summary>
        /// Configures the video capture filters.
        /// </summary>
        /// <returns>True if successful, otherwise false.</returns>
        public bool SaveConfiguration()
        {
            // Writes captureConfig under configurationKey, including values that SetFormat and
            // initialization filled in from the device. Returns false when there is no
            // configuration.
            if (captureConfig != null)
            {
                return captureConfig.Save(configurationKey);
            }
            return false;
        }

        /// <summary>
        /// Captures a single frame from the video source.
        /// </summary>
        /// <returns>Bitmap of captured image if successful; otherwise null.</returns>
        public Bitmap CaptureFrame()
        {
            // Frames come only from the windowless renderer. Without it, null is returned.
            if (vmrWindowlessControl != null)
            {
                return CaptureFrameVMR();
            }
            return null;
        }

        /// <summary>
        /// Gets list of video capture devices present on the system.
        /// </summary>
        /// <returns>A <c>List&lt;DsDevice&gt;</c> containing all the capture devices.</returns>
        public List<DsDevice> GetDeviceList()
        {
            // Combines video input devices with kernel-streaming capture devices that are not
            // already listed and do not share a name with an audio input device. Any exception is
            // logged, and the devices gathered so far are returned.
            ApplicationLogs.AddLog("VideoCapture", "GetDeviceList() - Enumerating video capture devices", LogLevel.Debug);
            List<DsDevice> devices = new List<DsDevice>();

            try
            {
                // add each type of DirectShow video capture devices.
                DsDevice[] dsDevice = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                ApplicationLogs.AddLog("VideoCapture", $"GetDeviceList() - Found {(dsDevice != null ? dsDevice.Length : 0)} VideoInputDevice(s)", LogLevel.Debug);
                devices.AddRange(dsDevice);

                DsDevice[] ksDevice = DsDevice.GetDevicesOfCat(FilterCategory.AMKSCapture);
                ApplicationLogs.AddLog("VideoCapture", $"GetDeviceList() - Found {(ksDevice != null ? ksDevice.Length : 0)} AMKSCapture device(s)", LogLevel.Debug);

                // History: add each type of DirectShow audio capture devices.
                DsDevice[] daDevice = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice);
                ApplicationLogs.AddLog("VideoCapture", $"GetDeviceList() - Found {(daDevice != null ? daDevice.Length : 0)} AudioInputDevice(s)", LogLevel.Debug);

                //  Clean up duplicate video capture devices, 
                //  where Name == null or Name == someName, and first match of Name is added to devices list.

                bool isDuplicate;
                // Example: a kernel-streaming device with the same path as a video input is
                // skipped, one named like an audio input is skipped, and one with a null or empty
                // name is skipped. Anything else is appended in enumeration order.
                foreach (DsDevice candidate in ksDevice)
                {
                    isDuplicate = false;
                    if (candidate.Name != null && candidate.Name.Length > 0)
                    {
                        foreach (DsDevice device in devices)
                        {
                            if (candidate.DevicePath.Equals(device.DevicePath))
                            {
                                isDuplicate = true;
                                break;
                            }
                        }
                        if (!isDuplicate)
                        {
                            // check if candidate matches audio devices, where match means candidate is a duplicate
                            foreach (DsDevice audioDevice in daDevice)
                            {
                                if (audioDevice.Name != null && candidate.Name.Equals(audioDevice.Name))
                                {
                                    isDuplicate = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        isDuplicate = true; // candidate matches the case Name == null.
                    }

                    if (!isDuplicate)
                    {
                        devices.Add(candidate);
                    }
                }
                
                // Log all device names for debugging
                ApplicationLogs.AddLog("VideoCapture", $"GetDeviceList() - Total devices after filtering: {devices.Count}", LogLevel.Debug);
                for (int i = 0; i < devices.Count; i++)
                {
                    ApplicationLogs.AddLog("VideoCapture", $"GetDeviceList() - Final Device[{i}]: Name='{devices[i].Name}'", LogLevel.Debug);
                }
            }
            catch (Exception ex)
            {
                ApplicationLogs.AddLog("VideoCapture", $"GetDeviceList() - ERROR: {ex.Message}\r\nStackTrace: {ex.StackTrace}", LogLevel.Debug);
            }
            
            return devices;
        }

        /// <summary>
        /// Gets list of OutputCaps instances representing the available video output formats
        /// </summary>
        /// <returns>A List of type OutputCaps</returns>
        public List<OutputCaps> GetOutputCapsList()
        {
            // Lists every stream capability the pin reports, in device order, each parsed as a
            // VideoInfoHeader. Returns an empty list when there is no stream configuration
            // interface.
            List<OutputCaps> outputCapsList = new List<OutputCaps>();


            int count;
            int size;
            if (this.amStreamConfig != null && this.amStreamConfig.GetNumberOfCapabilities(out count, out size) >= 0)
            {
                IntPtr ptr = Marshal.AllocCoTaskMem(size);
                try
                {
                    AMMediaType mediaType;
                    VideoInfoHeader videoInfoHeader = new VideoInfoHeader();
                    for (int i = 0; i < count; i++)
                    {
                        // A capability whose GetStreamCaps call fails is left out of the list, and
                        // its index is simply skipped.
                        if (this.amStreamConfig.GetStreamCaps(i, out mediaType, ptr) >= 0)
                        {
                            try
                            {
                                // Get the video format block.
                                Marshal.PtrToStructure(mediaType.formatPtr, videoInfoHeader);

                                OutputCaps newItem = new OutputCaps(mediaType, videoInfoHeader);
                                outputCapsList.Add(newItem);
                            }
                            finally
                            {
                                DsUtils.FreeAMMediaType(mediaType);
                            }
                        }
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
            return outputCapsList;
        }

        /// <summary>
        /// Picolo sources report their own list. Otherwise every crossbar input from 0 to the count
        /// minus one whose name can be read is listed. Without a crossbar the list is empty.
        /// </summary>
        public List<CrossbarInput> GetCrossbarInputList()
        {
            if (picolo)
            {
                return Picolo.GetCrossbarInputList();
            }

            List<CrossbarInput> inputList = new List<CrossbarInput>();

            int inputCount;

            if (this.crossbar != null && crossbar.GetInputCount(out inputCount) >= 0)
            {
                for (int inputIndex = 0; inputIndex < inputCount; inputIndex++)
                {
                    string inputName;
                    if (crossbar.GetInputName(inputIndex, out inputName) >= 0)
                    {
                        CrossbarInput item = new CrossbarInput(inputIndex, inputName);
                        inputList.Add(item);
                    }
                }
            }
            return inputList;
        }

        /// <summary>
        /// Returns the decoder's bitmask of supported standards. With no decoder the result is
        /// E_FAIL with None, and a failed read also resets the mask to None.
        /// </summary>
        public int GetAnalogVideoStandards(out AnalogVideoStandard analogVideoStandards)
        {
            if (picolo)
            {
                return Picolo.GetAnalogVideoStandards(out analogVideoStandards);
            }

            int hr = unchecked((int)0x80004005);
            analogVideoStandards = AnalogVideoStandard.None;

            if (this.amAnalogVideoDecoder != null)
            {
                hr = this.amAnalogVideoDecoder.get_AvailableTVFormats(out analogVideoStandards);
                if (hr < 0)
                {
                    analogVideoStandards = AnalogVideoStandard.None;
                }
            }
            return hr;
        }

        /// <summary>
        /// Switches the input right away. captureConfig is not changed here.
        /// </summary>
        public int SetCrossbarInput(CrossbarInput crossbarInput)
        {
            if (picolo)
            {
                return Picolo.SetCrossbarInput(this.videoCaptureBaseFilter, crossbarInput);
            }
            int hr = unchecked((int)0x80004005); // E_FAIL;
            if (crossbar != null)
            {
                hr = crossbar.SetInputIndex(crossbarInput.Index);
            }
            return hr;
        }

        /// <summary>
        /// Displays the property page for the video capture device.
        /// Should only be used for testing and reference.
        /// </summary>
        public int DisplayPropertyPage(Form ownerForm)
        {
            // Returns E_FAIL before any source filter exists. A null form shows the dialog with no
            // owner window.
            if (videoCaptureBaseFilter != null)
            {
                if (ownerForm != null)
                {
                    return Capture.DisplayPropertyPage(videoCaptureBaseFilter, ownerForm.Handle);
                }
                return Capture.DisplayPropertyPage(videoCaptureBaseFilter, IntPtr.Zero);
            }
            return unchecked((int)0x80004005);
        }

        /// <summary>
        /// Gets the OutputCaps instances of the list that have distinct media subtypes.
        /// </summary>
        public static List<OutputCaps> GetUniqueColorSpaces(List<OutputCaps> outputCapsList)
        {
            // Keeps the first entry for each subtype, in input order. BinarySearch needs a sorted
            // list, so knownSubTypes is re-sorted after every insert.
            ArrayList knownSubTypes = new ArrayList();
            List<OutputCaps> uniqueList = new List<OutputCaps>();
            foreach (OutputCaps outputCaps in outputCapsList)
            {
                if (knownSubTypes.BinarySearch(outputCaps.MediaSubType) < 0)
                {
                    uniqueList.Add(outputCaps);
                    knownSubTypes.Add(outputCaps.MediaSubType);
                    knownSubTypes.Sort();
                }
            }
            return uniqueList;
        }

        /// <summary>
        /// Gets the OutputCaps instances of the given media subtype that have distinct output sizes.
        /// </summary>
        public static List<OutputCaps> GetUniqueOutputSizes(List<OutputCaps> outputCapsList, Guid mediaSubType)
        {
            // Keeps the first entry of each output size among the entries of the given subtype,
            // using the same sorted search. ArrayList.Sort therefore needs OutputSize values to be
            // comparable.
            ArrayList knownSizes = new ArrayList();
            List<OutputCaps> uniqueList = new List<OutputCaps>();
            foreach (OutputCaps outputCaps in outputCapsList)
            {
                if (outputCaps.MediaSubType.Equals(mediaSubType) && knownSizes.BinarySearch(outputCaps.OutputSize) < 0)
                {
                    uniqueList.Add(outputCaps);
                    knownSizes.Add(outputCaps.OutputSize);
                    knownSizes.Sort();
                }
            }
            return uniqueList;
        }

        /// <summary>
        /// Holds the same GUID as the first entry of the list below.
        /// </summary>
        public static readonly Guid VideoProcAmpProperyPageGUID = new Guid("{71f96464-78f3-11d0-a18c-00a0c9118956}");

        /// <summary>
        /// DisplayVideoProcAmpPropertyPage shows the first page whose GUID appears in this list.
        /// </summary>
        public static readonly List<Guid> VideoProcAmpProperyPageGUIDs = new List<Guid>()
        {
            new Guid("{71f96464-78f3-11d0-a18c-00a0c9118956}"),
            new Guid("{99EE4492-5BBE-4239-93E9-A0CEC3142149}"),
        };
        #endregion
    }
}
