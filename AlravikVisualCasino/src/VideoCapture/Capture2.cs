/*
 * Finds the video formats a capture device offers, describes each as an OutputCaps that can be
 * saved to and loaded from the registry, and encodes images as JPEG streams. Crossbar follows the
 * chain of crossbar filters upstream of a capture filter's input pin. It records each routable
 * path from a physical video input as a Routing array, and SetInputIndex later switches every
 * crossbar in the chosen path. Picolo drives a capture board through IESFProperties: video
 * standard, then output format, then resolution, then connector. VideoCaptureGraphBuilder passes
 * calls through to a capture graph builder and renders files through a separate filter graph.
 */
using System;
using System.Collections.Generic;
using System.Text; 
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DirectShowLib;

namespace VideoCapture
{
    /// <summary>
    /// Describes one capture format: subtype, colour space name, frame size and frame rate. It is
    /// built either from a DirectShow media type or from registry values.
    /// </summary>
    public class OutputCaps
    {
        public Guid MediaSubType { get { return this.mediaSubType; } set { this.mediaSubType = value; } }
        public string ColorSpace { get { return this.colorSpace; } set { this.colorSpace = value; } }
        public int Width { get { return this.width; } set { this.width = value; } }
        public int Height { get { return this.height; } set { this.height = value; } }
        public string OutputSize
        {
            // Builds the "WxH" text on first read when none was set and either dimension is
            // non-zero, then keeps it. Width 640 and height -480 give "640x480"; a zero-by-zero
            // format keeps the empty string.
            get
            {
                if (this.outputSize.Length == 0)
                {
                    if (this.width != 0 || this.height != 0)
                    {
                        this.outputSize = this.width.ToString() + "x" + Math.Abs(this.height).ToString();
                    }
                }
                return this.outputSize;
            }
            set { this.outputSize = value; }
        }
        public double FrameRate { get { return this.frameRate; } set { this.frameRate = value; } }
        public string FullName { get { return this.ToString(); } }
        /// <summary>
        /// Width and height both zero mark a format with no size, such as a new instance or one
        /// loaded without Width and Height values.
        /// </summary>
        public bool IsEmpty { get { return ((this.width == 0) && (this.height == 0)); } }
        private Guid mediaSubType = Guid.Empty;
        private string colorSpace = string.Empty;
        private int width = 0;
        private int height = 0;
        private string outputSize = string.Empty;
        private double frameRate = 0;
        public OutputCaps()
        {
        }
        /// <summary>
        /// Copies the subtype and bitmap size from the format block and turns the frame duration
        /// into frames per second.
        /// </summary>
        public OutputCaps(AMMediaType amMediaType, VideoInfoHeader videoInfoHeader)
            : this()
        {
            this.mediaSubType = amMediaType.subType;
            this.colorSpace = CaptureHelper.MediaSubTypeToString(this.mediaSubType);
            this.width = videoInfoHeader.BmiHeader.Width;
            this.height = videoInfoHeader.BmiHeader.Height;
            // The height goes through Math.Abs because a bitmap header can carry a negative height
            // for a top-down image. The text shows the size without the sign, while the height
            // field keeps the sign.
            this.outputSize = this.width.ToString() + "x" + Math.Abs(this.height).ToString();
            if (videoInfoHeader.AvgTimePerFrame != 0)
            {
                // AvgTimePerFrame is in 100-nanosecond units, so 10,000,000 divided by it gives
                // frames per second. For example, 333333 gives 30.00003, which the rounding below
                // turns into 30.
                this.frameRate = (10000000.0 / videoInfoHeader.AvgTimePerFrame);
            }
            else
            {
                // A zero duration would divide by zero, so 15 fps is used instead.
                this.frameRate = 15;
            }
            // Rounding to two decimals keeps values such as 29.97 readable, and lets Equals match
            // rates that differ only in far digits.
            this.frameRate = Math.Round(this.frameRate, 2);
        }
        /// <summary>
        /// Asks the stream config how many capabilities it has and how large each capability block
        /// is. It reads each media type in turn and keeps only those whose format block is a
        /// VideoInfoHeader. If the count query fails, the result is an empty list.
        /// </summary>
        public static List<OutputCaps> GetOutputCapList(IAMStreamConfig config)
        {
            int count;
            int bufferSize;
            int hr;
            hr = config.GetNumberOfCapabilities(out count, out bufferSize);
            List<OutputCaps> list = new List<OutputCaps>(count);
            if (hr >= 0)
            {
                // GetStreamCaps writes a capability structure into a caller-supplied block of
                // bufferSize bytes. One block is reused for every index and freed in the finally
                // block.
                IntPtr buffer = Marshal.AllocCoTaskMem(bufferSize);
                try
                {
                    AMMediaType amMediaTypePointer;
                    // One header object is filled again for each entry. This works because the
                    // OutputCaps constructor copies the values it needs out of it.
                    VideoInfoHeader videoInfoheader = new VideoInfoHeader();
                    for (int i = 0; i < count; i++)
                    {
                        hr = config.GetStreamCaps(i, out amMediaTypePointer, buffer);
                        if ((hr >= 0) && (amMediaTypePointer.formatType.Equals(FormatType.VideoInfo)))
                        {
                            try
                            {
                                // formatPtr points at the unmanaged format block. It is copied
                                // into the managed header before the media type is freed below.
                                Marshal.PtrToStructure(amMediaTypePointer.formatPtr, videoInfoheader);
                                OutputCaps newOutputCaps = new OutputCaps(amMediaTypePointer, videoInfoheader);
                                list.Add(newOutputCaps);
                            }
                            finally
                            {
                                // Each media type returned by GetStreamCaps owns unmanaged memory.
                                // It is freed here after use, even if the copy or the constructor
                                // throws.
                                DsUtils.FreeAMMediaType(amMediaTypePointer);
                            }
                        }
                    }
                }
                finally
                {
                    Marshal.FreeCoTaskMem(buffer);
                }
            }
            return list;
        }
        /// <summary>
        /// Builds a throwaway graph with the named capture and crossbar devices, finds the capture
        /// filter's stream config, and lists its formats.
        /// </summary>
        public static List<OutputCaps> GetOutputCapList(DsDevice captureDevice, DsDevice crossbarDevice)
        {
            try
            {
                IGraphBuilder graphBuilder = (IGraphBuilder)new FilterGraph();
                IBaseFilter firstCrossbarDeviceFilter;
                IBaseFilter captureDeviceFilter;
                IBaseFilter emptyFilter;
                // CaptureHelper.BuildGraph looks the filters up by device name and returns the
                // capture filter whose stream config is read next.
                CaptureHelper.BuildGraph(graphBuilder, captureDevice.Name, crossbarDevice.Name, out captureDeviceFilter, out emptyFilter, out firstCrossbarDeviceFilter);
                ICaptureGraphBuilder2 captureGraphBuilder = (new CaptureGraphBuilder2() as ICaptureGraphBuilder2);
                // The capture graph builder must be attached to the graph before GetStreamConfig
                // can search the capture filter's pins.
                captureGraphBuilder.SetFiltergraph(graphBuilder);
                IAMStreamConfig config = CaptureHelper.GetStreamConfig(captureGraphBuilder, captureDeviceFilter);
                return GetOutputCapList(config);
            }
            catch
            {
                // Any failure ends here, including a null device whose Name is read above, so
                // callers get an empty list instead of an exception.
                return new List<OutputCaps>();
            }
        }
        /// <summary>
        /// The copy goes through the public setters, so the size text comes across as already built
        /// and is not rebuilt from the dimensions.
        /// </summary>
        public OutputCaps Clone()
        {
            OutputCaps outputCaps = new OutputCaps();
            outputCaps.MediaSubType = this.mediaSubType;
            outputCaps.ColorSpace = this.colorSpace;
            outputCaps.Width = this.width;
            outputCaps.Height = this.height;
            outputCaps.OutputSize = this.outputSize;
            outputCaps.FrameRate = this.frameRate;
            return outputCaps;
        }
        public override string ToString()
        {
            string outputCapsStr;
            outputCapsStr = CaptureHelper.MediaSubTypeToString(this.mediaSubType) + " (" + this.outputSize + ") " + this.frameRate.ToString() + "fps";
            return outputCapsStr;
        }
        /// <summary>
        /// Two formats are equal when subtype, width, height and rounded frame rate match. The
        /// colour space name and size text are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            OutputCaps p = (obj as OutputCaps);
            if ((System.Object)p == null)
            {
                return base.Equals(obj);
            }
            return (true && mediaSubType.Equals(p.MediaSubType) && width.Equals(p.Width) && height.Equals(p.Height) && frameRate.Equals(p.FrameRate));
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Stores every value as a string. Width and Height are written only for a format with a
        /// size. OutputSize is not stored, because the getter rebuilds it from the dimensions after
        /// Load. It returns false when no key is given.
        /// </summary>
        public bool Save(RegistryKey registryKey)
        {
            if (registryKey != null)
            {
                registryKey.SetValue("MediaSubType", this.mediaSubType.ToString(), RegistryValueKind.String);
                registryKey.SetValue("ColorSpace", this.colorSpace, RegistryValueKind.String);
                registryKey.SetValue("FrameRate", this.frameRate.ToString(), RegistryValueKind.String);
                if (!this.IsEmpty)
                {
                    registryKey.SetValue("Width", this.width.ToString(), RegistryValueKind.String);
                    registryKey.SetValue("Height", this.height.ToString(), RegistryValueKind.String);
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reads back the values written by Save. Each value falls back to a default when missing
        /// or unparsable: empty GUID, empty colour space, 15 fps, and zero size.
        /// </summary>
        public bool Load(RegistryKey registryKey)
        {
            if (registryKey != null)
            {
                try
                {
                    // The fallback passed to GetValue is a Guid, not a string. A missing value
                    // therefore fails the string cast and ends in the catch, just like a malformed
                    // GUID.
                    this.mediaSubType = new Guid((string)registryKey.GetValue("MediaSubType", Guid.Empty));
                }
                catch
                {
                    this.mediaSubType = Guid.Empty;
                }
                this.colorSpace = (string)registryKey.GetValue("ColorSpace", string.Empty);
                // Save writes the rate with ToString and this reads it with TryParse, both under
                // the current culture. The rate therefore round-trips only while the culture's
                // decimal separator stays the same.
                if (!double.TryParse((string)registryKey.GetValue("FrameRate", (15.0).ToString()), out this.frameRate))
                {
                    this.frameRate = 15;
                }
                if (!int.TryParse((string)registryKey.GetValue("Width", "0"), out this.width))
                {
                    this.width = 0;
                }
                if (!int.TryParse((string)registryKey.GetValue("Height", "0"), out this.height))
                {
                    this.height = 0;
                }
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Encodes a GDI+ image as JPEG into a new in-memory stream. The caller owns the returned
    /// stream.
    /// </summary>
    class Capture_ImageToStreamJpg
    {
        // Creates a new Stream Object with a Jpg from the source image  
        public static MemoryStream ImageToStreamJpg(Image image,int quality)
        {
            // Clamps the quality into 0..100. For example, 120 becomes 100 and -5 becomes 0.
            quality = Math.Max(Math.Min(quality, 100), 0);
            MemoryStream newStream = new MemoryStream();
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();

            // Searches the installed GDI+ encoders for the one whose format ID is JPEG, because
            // Image.Save needs the codec object to accept encoder parameters.
            foreach (ImageCodecInfo encoder in encoders)
            {
                if (encoder.FormatID.Equals(ImageFormat.Jpeg.Guid) == true)
                {
                    using (System.Drawing.Imaging.EncoderParameters encoderParams = new System.Drawing.Imaging.EncoderParameters(1))
                    {
                        using (System.Drawing.Imaging.EncoderParameter encoderParam = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality))
                        {
                            encoderParams.Param[0] = encoderParam;
                            // After Save the stream position is at the end of the data. A reader
                            // has to seek back to zero first.
                            image.Save(newStream, encoder, encoderParams);
                            return(newStream);
                        }
                    }
                }
            }
            // Returned only when no JPEG encoder is installed.
            return (null);
        }
        /// <summary>
        /// Uses a quality of 90.
        /// </summary>
        public static MemoryStream ImageToStreamJpg(Image image)
        {
            return(Capture_ImageToStreamJpg.ImageToStreamJpg(image, 90));
        }
    }
    /// <summary>
    /// One link in a chain of crossbar settings. It records which crossbar to use, the video and
    /// related audio pin pairs to route, the connector types at both ends, and its depth from the
    /// capture filter.
    /// </summary>
    public class Routing : IDisposable
    {
        /// <summary>
        /// LeftRouting points one crossbar further upstream, away from the capture filter, and
        /// RightRouting points back toward it. Depth 0 is the crossbar wired directly to the
        /// starting pin.
        /// </summary>
        public Routing LeftRouting;
        public Routing RightRouting;
        public int VideoInputIndex;
        public int VideoOutputIndex;
        public int AudioInputIndex;
        public int AudioOutputIndex;
        public IAMCrossbar AMCrossbar;
        public PhysicalConnectorType  InputPhysicalConnectorType;
        public PhysicalConnectorType  OutputPhysicalConnectorType;
        public int Depth;
        public bool IsConnected;

        /// <summary>
        /// Shallow copy: neighbours and the crossbar interface are shared references.
        /// Crossbar.SaveRouting relinks the neighbours of its copies afterwards.
        /// </summary>
        public Routing Clone()
        {
            Routing clone = new Routing();
            clone.LeftRouting = this.LeftRouting;
            clone.RightRouting = this.RightRouting;
            clone.VideoInputIndex = this.VideoInputIndex;
            clone.VideoOutputIndex = this.VideoOutputIndex;
            clone.AudioInputIndex = AudioInputIndex;
            clone.AudioOutputIndex = this.AudioOutputIndex;
            clone.AMCrossbar = this.AMCrossbar;
            clone.InputPhysicalConnectorType = this.InputPhysicalConnectorType;
            clone.OutputPhysicalConnectorType = this.OutputPhysicalConnectorType;
            clone.Depth = this.Depth;
            clone.IsConnected = this.IsConnected;
            return (clone);
        }
        ~Routing()
        {
            this.Dispose(false);
        }
        /// <summary>
        /// Disposing only drops the reference to the crossbar interface; no COM release is made
        /// here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                AMCrossbar = null;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public override string ToString()
        {
            return (CaptureHelper.StringFromPinType(InputPhysicalConnectorType));
        }
    }
    /// <summary>
    /// Walks the crossbars upstream of one capture input pin and lists every path from a physical
    /// video input to that pin. Each path is a Routing array whose index 0 is the farthest
    /// crossbar. The list index is the input number used by GetInputType, GetInputName and
    /// SetInputIndex.
    /// </summary>
    class Crossbar : IDisposable
    {
        private IPin startingPin;
        private Routing routingRoot;
        private List<Routing[]> routingList;
        private int currentRoutingIndex;

        /// <summary>
        /// hr returns the result of walking the graph from the given pin. A negative value means no
        /// crossbar chain was found there, and the input list stays empty.
        /// </summary>
        public Crossbar(IPin startingInputPin, out int hr)
        {
            startingPin = startingInputPin;
            currentRoutingIndex = 0;
            routingRoot = new Routing();
            routingList = new List<Routing[]>();
            if (routingList != null)
            {
                hr = BuildRoutingList(startingInputPin, routingRoot, 0);
            }
            else
            {
                hr = unchecked((int) 0x8007000e);
            }
        }
        ~Crossbar()
        {
            this.Dispose(false);
        }
        /// <summary>
        /// Disposes every saved Routing and drops the list. Afterwards the input queries return
        /// E_POINTER.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.DestroyRoutingList();
                startingPin = null;
                routingRoot = null;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Follows the pin's connection upstream. If the filter there is a crossbar, it tries every
        /// routable video input of that crossbar and recurses through each input pin with depth
        /// plus one. It returns 1 at depth above 0 when the chain ends, and 0 after handling a
        /// crossbar. At depth 0, a missing connection or a non-crossbar filter gives E_FAIL.
        /// </summary>
        private int BuildRoutingList(IPin startingInputPin, Routing routing, int depth)
        {
            int hr;
            int numberOfInputPins;
            int numberOfOutputPins;
            int routingOutputIndex;
            int routingInputIndex;
            int routingRelatedOutputIndex;
            int routingRelatedInputIndex;
            PhysicalConnectorType physicalConnectorType;
            PhysicalConnectorType routingPhysicalConnectorType;
            IPin inputPin = null;
            IPin tempPin = null;
            IAMCrossbar amCrossbar = null;

            if ((startingInputPin == null) || (routing == null))
            {
                return unchecked((int)0x80004003); // E_POINTER
            }

            // ConnectedTo returns the upstream output pin that feeds this input. A non-zero result
            // means the pin is unconnected.
            hr = startingInputPin.ConnectedTo(out tempPin);
            if (hr != 0)
            {
                DsError.GetErrorText(hr);
                // Past the first level, an unconnected pin just means the previous crossbar's
                // input is a physical connector. Returning 1 tells the caller to save the path
                // that ends there.
                if (depth != 0)
                {
                    return 1;
                }
                return unchecked((int) 0x80004005); // E_FAIL
            }

            PinInfo tempPinInfo = new PinInfo();
            hr = tempPin.QueryPinInfo(out tempPinInfo);
            if (hr == 0)
            {
                // Only filters exposing IAMCrossbar continue the walk. Any other upstream filter
                // marks the end of the chain.
                amCrossbar = tempPinInfo.filter as IAMCrossbar;
                if (amCrossbar != null)
                {
                    hr = amCrossbar.get_PinCounts(out numberOfOutputPins, out numberOfInputPins);
                    DsError.ThrowExceptionForHR(hr);

                    // The crossbar numbers its pins separately from the enumerated pins, so the
                    // connected output pin is turned into the crossbar's own output index before
                    // routing queries.
                    hr = this.GetCrossbarIndexFromIPin(amCrossbar, out routingOutputIndex, false, tempPin);
                    DsError.ThrowExceptionForHR(hr);

                    // Reads the output's related pin index, which is the audio partner used later
                    // by SetInputIndex, and the output's connector type.
                    hr = amCrossbar.get_CrossbarPinInfo(false, routingOutputIndex, out routingRelatedOutputIndex, out routingPhysicalConnectorType);
                    DsError.ThrowExceptionForHR(hr);

                    // A single node stands for the next level upstream and is reused for every
                    // input tried below. Each level below overwrites it, which is why SaveRouting
                    // copies a path at the moment a complete one is found.
                    Routing newRoutingTemp = new Routing();

                    for (routingInputIndex = 0; routingInputIndex < numberOfInputPins; routingInputIndex++)
                    {
                        hr = amCrossbar.get_CrossbarPinInfo(true, routingInputIndex, out routingRelatedInputIndex, out physicalConnectorType);
                        DsError.ThrowExceptionForHR(hr);

                        // Only video connector types, which number below Audio_Tuner, are
                        // considered. CanRoute returning 0 means the crossbar can connect this
                        // input to the output found above.
                        if (((physicalConnectorType < PhysicalConnectorType.Audio_Tuner)) && (amCrossbar.CanRoute(routingOutputIndex, routingInputIndex) == 0))
                        {
                            hr = this.GetCrossbarIPinAtIndex(amCrossbar, routingInputIndex, true, out inputPin);
                            DsError.ThrowExceptionForHR(hr);

                            // Links the upstream node to this level and fills this level's routing
                            // before recursing, so a path saved deeper down already holds every
                            // level's pin indices.
                            newRoutingTemp.RightRouting = routing;
                            routing.LeftRouting = newRoutingTemp;
                            routing.AMCrossbar = amCrossbar;
                            routing.VideoInputIndex = routingInputIndex;
                            routing.VideoOutputIndex = routingOutputIndex;
                            routing.AudioInputIndex = routingRelatedInputIndex;
                            routing.AudioOutputIndex = routingRelatedOutputIndex;
                            routing.InputPhysicalConnectorType = physicalConnectorType;
                            routing.OutputPhysicalConnectorType = routingPhysicalConnectorType;
                            routing.Depth = depth;
                            // recurse down the new branch to the next filter
                            hr = this.BuildRoutingList(inputPin, newRoutingTemp, depth + 1);
                            // A result of 1 means the input just tried is not fed by another
                            // crossbar. This level is therefore the end of the path. It is saved
                            // with no upstream link, and its Depth gives the path length.
                            if (hr == 1)
                            {
                                // Last branch - save the routing
                                routing.LeftRouting = null;
                                this.SaveRouting(routing);
                            }
                        }
                    }
                    amCrossbar = null;
                }
                else
                {
                    // A non-crossbar filter ends the walk here, so the references taken on the pin
                    // and its filter are released before returning.
                    Marshal.ReleaseComObject(tempPinInfo.filter);
                    Marshal.ReleaseComObject(tempPin);
                    if (depth != 0)
                    {
                        return 1;
                    }
                    return unchecked((int) 0x80004005); // E_FAIL
                }
            }
            Marshal.ReleaseComObject(tempPin);
            return 0;
        }
        /// <summary>
        /// Copies a finished path into a new array, starting at the farthest node and walking
        /// RightRouting back to depth 0, and appends it to the list. For a path with Depth 1, index
        /// 0 holds the far crossbar and index 1 the one wired to the capture pin.
        /// </summary>
        private int SaveRouting(Routing routingNew)
        {
            int index;
            Routing[] tempRoute;
            // The node passed in is the farthest one, so its depth plus one is the number of
            // crossbars in the path.
            int numberOfRoutingEntries = routingNew.Depth + 1;
            Routing curRouting = routingNew;

            if (routingNew == null || routingList == null)
            {
                return unchecked((int) 0x80004003); // E_POINTER
            }

            tempRoute = new Routing[numberOfRoutingEntries];
            if (tempRoute != null)
            {
                int i = 0;
                index = 0;

                // The array is added before it is filled. It is the same object either way, so the
                // list sees the finished contents.
                routingList.Add(tempRoute);

                while (i < numberOfRoutingEntries)
                {
                    // Copies are taken because the chain's nodes are shared and rewritten as the
                    // walk goes on. Relinking the copies to their array neighbours keeps the saved
                    // path independent of the live chain.
                    tempRoute[index] = curRouting.Clone();
                    curRouting = curRouting.RightRouting;
                    if (index > 0)
                    {
                        tempRoute[index].LeftRouting = tempRoute[index - 1];
                    }
                    if (index < tempRoute.Length -1)
                    {
                        tempRoute[index].RightRouting = tempRoute[index + 1];
                    }
                    i++;
                    index++;
                }
                return 0;
            }
            else
            {
                return unchecked((int) 0x80004005); // E_FAIL
            }
        }
        /// <summary>
        /// Disposes each saved Routing copy and clears the list references. It returns E_POINTER if
        /// the list is already gone.
        /// </summary>
        private int DestroyRoutingList()
        {
            if (routingList != null)
            {
                for (int i = 0; i < routingList.Count; i++)
                {
                    Routing[] tempRoute = routingList[i];
                    if (tempRoute != null)
                    {
                        foreach (Routing r in tempRoute)
                        {
                            if (r != null)
                            {
                                r.Dispose();
                            }
                        }
                        routingList[i] = null;
                    }
                }
                routingList = null;
                return 0;
            }
            else
            {
                return unchecked((int) 0x80004003); // E_POINTER
            }
        }
        /// <summary>
        /// Finds the IPin for a crossbar pin number by enumerating the filter's pins. It treats
        /// inputs as listed first and outputs after them. For example, with 3 inputs, output 1 is
        /// the pin at enumeration position 4. The returned pin keeps its reference for the caller.
        /// </summary>
        private int GetCrossbarIPinAtIndex(IAMCrossbar amCrossbar, int pinIndex, bool isInputPin, out IPin pin)
        {
            int index;
            int outputPinCount, inputPinCount;
            IPin[] currentPinNumber = new IPin[1];
            IBaseFilter baseFilter = null;
            IEnumPins enumPins = null;

            pin = null;

            if (amCrossbar == null)
            {
                return unchecked((int) 0x80004003); // E_POINTER
            }

            if (amCrossbar.get_PinCounts(out outputPinCount, out inputPinCount) != 0)
            {
                return unchecked((int) 0x80004005); // E_FAIL
            }
            // Inputs map straight to their position. Outputs are shifted past all input pins.
            index = (isInputPin ? pinIndex : pinIndex + inputPinCount);

            baseFilter = amCrossbar as IBaseFilter;
            if (baseFilter != null)
            {
                if (baseFilter.EnumPins(out enumPins) >= 0)
                {
                    int i = 0;
                    while (enumPins.Next(1, currentPinNumber, IntPtr.Zero) == 0)
                    {
                        if (i == index)
                        {
                            // The matching pin is kept without release. Every other enumerated pin
                            // is released as the loop passes it.
                            pin = currentPinNumber[0];
                            break;
                        }
                        else
                        {
                            Marshal.ReleaseComObject(currentPinNumber[0]);
                        }
                        i++;
                    }
                    Marshal.ReleaseComObject(enumPins);
                }
            }

            if (pin == null)
            {
                return unchecked((int) 0x80004005); // E_FAIL
            }
            return 0;
        }

        /// <summary>
        /// Inverse of GetCrossbarIPinAtIndex. It finds the enumeration position of a given pin,
        /// then subtracts the input count for an output pin. With 3 inputs, a pin at position 4
        /// gives output index 1. It returns E_FAIL when no enumerated pin is the same object.
        /// </summary>
        private int GetCrossbarIndexFromIPin(IAMCrossbar amCrossbar, out int pinIndex, bool isInputPin, IPin pin)
        {
            int outputPinCount, inputPinCount;
            bool isMatchingPinFound = false;
            IBaseFilter baseFilter;
            IEnumPins enumPins;
            IPin[] currentPin = new IPin[1];

            int hr = 0;
            pinIndex = 0;

            if (amCrossbar == null)
            {
                return unchecked((int) 0x80004003); // E_POINTER
            }

            if (amCrossbar.get_PinCounts(out outputPinCount, out inputPinCount) != 0)
            {
                return unchecked((int) 0x80004005); // E_FAIL
            }

            baseFilter = amCrossbar as IBaseFilter;
            if (baseFilter != null)
            {
                hr = baseFilter.EnumPins(out enumPins);
                if (hr >= 0)
                {
                    int i = 0;
                    while (enumPins.Next(1, currentPin, IntPtr.Zero) == 0)
                    {
                        Marshal.ReleaseComObject(currentPin[0]);
                        if (pin == currentPin[0])
                        {
                            // For an output pin the result is its position among outputs only,
                            // which is what get_CrossbarPinInfo and Route expect.
                            pinIndex = (isInputPin ? i : i - inputPinCount);
                            isMatchingPinFound = true;
                            break;
                        }
                        i++;
                    }
                    Marshal.ReleaseComObject(enumPins);
                }
                else
                {
                    DsError.GetErrorText(hr);
                }
            }

            if (!isMatchingPinFound)
            {
                return unchecked((int) 0x80004005); // E_FAIL
            }
            return 0;
        }
        /// <summary>
        /// The count is the number of saved paths, one per selectable physical video input.
        /// </summary>
        public int GetInputCount(out int count)
        {
            if (this.routingList != null)
            {
                count = this.routingList.Count;
                return 0;
            }
            else
            {
                count = 0;
                return unchecked((int) 0x80004003); // E_POINTER
            }
        }
        public int GetInputType(int index, ref PhysicalConnectorType physicalConnectorType)
        {
            if (routingList != null)
            {
                if (index < routingList.Count)
                {
                    Routing[] routes = routingList[index];
                    if ((routes != null) && (routes.Length > 0))
                    {
                        // The path's first element is the farthest crossbar, so its input
                        // connector type is the physical input the path selects.
                        physicalConnectorType = routes[0].InputPhysicalConnectorType;
                        return 0;
                    }
                }
                return unchecked((int) 0x80004005); // E_FAIL
            }
            else
            {
                return unchecked((int) 0x80004003); // E_POINTER
            }
        }
        public int GetInputName(int index, out string name)
        {
            name = string.Empty;

            if (routingList != null)
            {
                if (index < routingList.Count)
                {
                    Routing[] routes = routingList[index];
                    if ((routes != null) && (routes.Length > 0))
                    {
                        name = CaptureHelper.StringFromPinType(routes[0].InputPhysicalConnectorType);
                        return 0;
                    }
                }
                return unchecked((int) 0x80004005); // E_FAIL
            }
            else
            {
                return unchecked((int) 0x80004003); // E_POINTER
            }
        }
        /// <summary>
        /// Routes every crossbar in the chosen path, from the farthest crossbar to the one wired to
        /// the capture pin. Only the upper bound of index is checked, so callers pass a
        /// non-negative value. It returns the result of the last video Route call; audio routing
        /// results are not returned.
        /// </summary>
        public int SetInputIndex(int index)
        {
            int i, max;
            int hr = unchecked((int) 0x80004003); // E_POINTER

            if (routingList != null)
            {
                if (index < routingList.Count)
                {
                    Routing[] routes = routingList[index];
                    if ((routes != null) && (routes.Length > 0))
                    {
                        // Every saved element at index 0 has Depth equal to the path length minus
                        // one, so this gives the number of crossbars to set.
                        max = routes[0].Depth + 1;
                        for (i = 0; i < max; i++)
                        {
                            Routing curRouting = routes[i];
                            hr = curRouting.AMCrossbar.Route(curRouting.VideoOutputIndex, curRouting.VideoInputIndex);

                            // A related index of -1 means the crossbar has no audio partner for
                            // that pin, so only video is routed.
                            if ((curRouting.AudioOutputIndex != -1) && (curRouting.AudioInputIndex != -1))
                            {
                                curRouting.AMCrossbar.Route(curRouting.AudioOutputIndex, curRouting.AudioInputIndex);
                            }
                        }
                        // Recorded even if a Route call failed. GetInputIndex reports this value,
                        // which stays 0 until a path has been set.
                        currentRoutingIndex = index;
                    }
                }
                else
                {
                    return unchecked((int) 0x80004005); // E_FAIL
                }
            }
            return hr;
        }
        public int GetInputIndex(out int index)
        {
            index = currentRoutingIndex;
            return 0;
        }
    }
    /// <summary>
    /// Configures a capture filter through its IESFProperties interface. It maps DirectShow analog
    /// standards to the two standards that interface uses and exposes a fixed set of three
    /// connectors numbered by the constants below.
    /// </summary>
    class Picolo
	{
        // Esf_Connector types
        public static readonly string Esf_Connector_Name_None = "None";
        public static readonly string Esf_Connector_Name_VID1 = "VID1";
        public static readonly string Esf_Connector_Name_VID3 = "VID3";
        public static readonly string Esf_Connector_Name_YC = "YC";
        public const int Esf_Connector_None = -1;
        public const int Esf_Connector_VID1 = 0;
        public const int Esf_Connector_VID3 = 1;
        public const int Esf_Connector_YC = 2;

        private const int defaultNtscWidth = 640;
        private const int defaultNtscHeight = 480;
        private const int defaultPalWidth = 768;
        private const int defaultPalHeight = 576;

        public Picolo()
		{

		}

        /// <summary>
        /// Applies the configuration in a fixed order: video standard, output format, resolution,
        /// then connector. Each step runs only if the previous one succeeded, and the first failing
        /// result is returned. captureConfig must not be null. A filter without IESFProperties
        /// gives E_FAIL.
        /// </summary>
        public static int Initialize(IBaseFilter baseFilter, CaptureConfig captureConfig)
        {
            IESFProperties esfProperties;
            EsfVideoStandard esfVideoStandard;
            int hr = unchecked((int) 0x80004005); // E_FAIL

            if (baseFilter != null)
            {
                esfProperties = (baseFilter as IESFProperties);
                if (esfProperties != null)
                {
                    hr = SetAnalogVideoStandard(esfProperties, captureConfig.AnalogVideoStandard, out esfVideoStandard);
                    if (hr >= 0)
                    {
                        // A missing format, or one with an empty subtype, falls back to RGB24.
                        if ((captureConfig.OutputCaps != null) && (!captureConfig.OutputCaps.MediaSubType.Equals(Guid.Empty)))
                        {
                            hr = esfProperties.SetOutputFormat(captureConfig.OutputCaps.MediaSubType);
                        }
                        else
                        {
                            hr = esfProperties.SetOutputFormat(MediaSubType.RGB24);
                        }

                        if (hr >= 0)
                        {
                            EsfResolition esfResolution;
                            // The CIF or full-frame mode comes from a static setting shared by
                            // every configuration, not from captureConfig.
                            if (CaptureConfig.UseCif)
                            {
                                esfResolution = EsfResolition.Esf_Resolution_Cif;
                            }
                            else
                            {
                                esfResolution = EsfResolition.Esf_Resolution_Frame;
                            }
                            // The resolved standard picks the nominal frame size: 768x576 for PAL
                            // and 640x480 otherwise. SetResolution receives these together with
                            // the chosen mode.
                            if (esfVideoStandard == EsfVideoStandard.Esf_Standard_Pal)
                            {
                                hr = esfProperties.SetResolution(esfResolution, defaultPalWidth, defaultPalHeight);
                            }
                            else
                            {
                                hr = esfProperties.SetResolution(esfResolution, defaultNtscWidth, defaultNtscHeight);
                            }

                            if (hr >= 0)
                            {
                                hr = SetCrossbarInput(esfProperties, captureConfig.CrossbarInput);
                            }
                        }
                    }
                }
            }
            return hr;
        }

        /// <summary>
        /// Convenience overload that looks for IESFProperties on the filter. It returns E_FAIL when
        /// the filter is null or lacks the interface.
        /// </summary>
        public static int SetAnalogVideoStandard(IBaseFilter baseFilter, AnalogVideoStandard analogVideoStandard)
        {
            int hr = unchecked((int) 0x80004005); // E_FAIL
            EsfVideoStandard esfVideoStandard;
            IESFProperties esfProperties;

            if (baseFilter != null)
            {
                esfProperties = baseFilter as IESFProperties;
                if (esfProperties != null)
                {
                    hr = SetAnalogVideoStandard(esfProperties,analogVideoStandard,out esfVideoStandard);
                }
            }
            return hr;
        }


        /// <summary>
        /// Maps the requested standard onto PAL or NTSC and changes the device only when it differs
        /// from the current one. In that case hr is the result of GetVideoStandard. The out value
        /// is NTSC whenever the current standard cannot be read.
        /// </summary>
        public static int SetAnalogVideoStandard(IESFProperties esfProperties, AnalogVideoStandard analogVideoStandard, out EsfVideoStandard esfVideoStandard)
        {
            int hr = unchecked((int) 0x80004005); // E_FAIL
            bool videoActive = false;

            esfVideoStandard = EsfVideoStandard.Esf_Standard_Ntsc;

            if (esfProperties != null)
            {
                EsfVideoStandard currentVideoStandard;
                hr = esfProperties.GetVideoStandard(out currentVideoStandard, out videoActive);
                if (hr >= 0)
                {
                    EsfVideoStandard fieldVideoStandard;
                    // None keeps whatever standard the device already uses.
                    if (analogVideoStandard == AnalogVideoStandard.None)
                    {
                        fieldVideoStandard = currentVideoStandard;
                    }
                    else if ((int) (analogVideoStandard & (AnalogVideoStandard) 0x100FF0) > 0)
                    {
                        // Reached when the requested value shares any bit with the mask 0x100FF0.
                        // Any other value selects NTSC.
                        fieldVideoStandard = EsfVideoStandard.Esf_Standard_Pal;
                    }
                    else
                    {
                        fieldVideoStandard = EsfVideoStandard.Esf_Standard_Ntsc;
                    }

                    esfVideoStandard = fieldVideoStandard;
                    // Skipping the set call when nothing changes leaves a running device
                    // undisturbed.
                    if (currentVideoStandard != fieldVideoStandard)
                    {
                        hr = esfProperties.SetVideoStandard(fieldVideoStandard, false);
                    }
                }
            }
            return hr;
        }

        public static int GetAnalogVideoStandard(IBaseFilter baseFilter, out AnalogVideoStandard analogVideoStandard)
        {
            int hr = unchecked((int) 0x80004005); // E_FAIL
            IESFProperties esfProperties;
            analogVideoStandard = AnalogVideoStandard.NTSC_M;

            if (baseFilter != null)
            {
                esfProperties = baseFilter as IESFProperties;
                if (esfProperties != null)
                {
                    hr = GetAnalogVideoStandard(esfProperties, out analogVideoStandard);
                }
            }
            return hr;
        }
        /// <summary>
        /// Reports PAL_B for a PAL device and NTSC_M otherwise. NTSC_M is also the value on
        /// failure, when hr is a failure code.
        /// </summary>
        public static int GetAnalogVideoStandard(IESFProperties esfProperties, out AnalogVideoStandard analogVideoStandard)
        {
            int hr = unchecked((int) 0x80004005); // E_FAIL
            bool videoActive = false;
            EsfVideoStandard esfVideoStandard;
            analogVideoStandard = AnalogVideoStandard.NTSC_M;

            if (esfProperties != null)
            {
                hr = esfProperties.GetVideoStandard(out esfVideoStandard, out videoActive);
                if (hr >= 0)
                {
                    if (esfVideoStandard == EsfVideoStandard.Esf_Standard_Pal)
                    {
                        analogVideoStandard = AnalogVideoStandard.PAL_B;
                    }
                    else
                    {
                        analogVideoStandard = AnalogVideoStandard.NTSC_M;
                    }
                }
            }
            return hr;
        }

        /// <summary>
        /// Returns a fixed set without asking any device.
        /// </summary>
        public static int GetAnalogVideoStandards(out AnalogVideoStandard analogVideoStandards)
        {
            analogVideoStandards = AnalogVideoStandard.NTSC_M | AnalogVideoStandard.PAL_B;
            return 0;
        }
        public static int SetCrossbarInput(IBaseFilter baseFilter, CrossbarInput crossbarInput)
        {
            int hr = unchecked((int) 0x80004005); // E_FAIL
            IESFProperties esfProperties;

            if (baseFilter != null)
            {
                esfProperties = baseFilter as IESFProperties;
                if (esfProperties != null)
                {
                    hr = SetCrossbarInput(esfProperties, crossbarInput);
                }
            }
            return hr;
        }

        public static int GetCrossbarInputIndex(IBaseFilter baseFilter, out int index)
        {
            int hr = unchecked((int) 0x80004005); // E_FAIL
            IESFProperties esfProperties;

            index = 0;

            if (baseFilter != null)
            {
                esfProperties = baseFilter as IESFProperties;
                if (esfProperties != null)
                {
                    hr = GetCrossbarInputIndex(esfProperties, out index);
                }
            }
            return hr;
        }

        public static int GetCrossbarInputIndex(IESFProperties esfProperties, out int index)
        {
            int hr = unchecked((int) 0x80004005); // E_FAIL

            index = 0;

            if (esfProperties != null)
            {
                hr = esfProperties.GetConnector(out index);
            }
            return hr;
        }

        /// <summary>
        /// Maps a connector constant to its name. Unknown indexes give "None" and still return
        /// success.
        /// </summary>
        public static int GetCrossbarInputName(int index, out string name)
        {
            int hr;

            hr = 0;

            switch (index)
            {
                case Esf_Connector_VID1:
                    {
                        name = Esf_Connector_Name_VID1;
                        break;
                    }
                case Esf_Connector_VID3:
                    {
                        name = Esf_Connector_Name_VID3;
                        break;
                    }
                case Esf_Connector_YC:
                    {
                        name = Esf_Connector_Name_YC;
                        break;
                    }
                default:
                    {
                        name = Esf_Connector_Name_None;
                        break;
                    }
            }
            return hr;
        }

        /// <summary>
        /// Selects a connector on the device. It returns E_FAIL without touching the device when
        /// either argument is null.
        /// </summary>
        public static int SetCrossbarInput(IESFProperties esfProperties, CrossbarInput crossbarInput)
        {
            int hr = unchecked((int) 0x80004005); // E_FAIL
            int cameraIndex;

            if ((esfProperties != null) && (crossbarInput != null))
            {
                cameraIndex = Esf_Connector_VID1;
                if (crossbarInput != null)
                {
                    // An index of -1 or outside VID1..YC falls back to VID1. For example, index 5
                    // selects connector 0.
                    if ((crossbarInput.Index != Esf_Connector_None) && (crossbarInput.Index >= Esf_Connector_VID1) && (crossbarInput.Index <= Esf_Connector_YC))
                    {
                        cameraIndex = crossbarInput.Index;
                    }
                }
                hr = esfProperties.SetConnector(cameraIndex);
            }
            return hr;
        }

        /// <summary>
        /// The list order matches the connector constants, so each entry's Index can be passed
        /// straight to SetCrossbarInput.
        /// </summary>
        public static List<CrossbarInput> GetCrossbarInputList()
        {
            List<CrossbarInput> crossbarInputList;

            crossbarInputList = new List<CrossbarInput>();
            crossbarInputList.Add(new CrossbarInput(Esf_Connector_VID1, Esf_Connector_Name_VID1));
            crossbarInputList.Add(new CrossbarInput(Esf_Connector_VID3, Esf_Connector_Name_VID3));
            crossbarInputList.Add(new CrossbarInput(Esf_Connector_YC, Esf_Connector_Name_YC));
            return crossbarInputList;
        }
    }
    /// <summary>
    /// Passes capture calls through to an ICaptureGraphBuilder2 and plays the file named by
    /// FileName through a separate filter graph. Dispose drops only the capture builder, so the
    /// pass-through methods must not be called after it.
    /// </summary>
    class VideoCaptureGraphBuilder : IDisposable
    {
        private ICaptureGraphBuilder2 captureGraphBuilder;
        /// <summary>
        /// Used only by Render. It is a separate graph from whatever graph is attached through
        /// SetFiltergraph.
        /// </summary>
        private IFilterGraph2 fileGraphBuilder;
        private string fileName = "";
        public const uint VideoPID = 0xe0;

        public string FileName { get { return(this.fileName); } set { this.fileName = value; } }
        
        public VideoCaptureGraphBuilder()
        {
            captureGraphBuilder = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;
            fileGraphBuilder = new FilterGraph() as IFilterGraph2;
        }
        ~VideoCaptureGraphBuilder()
        {
            this.Dispose(false);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                captureGraphBuilder = null;
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Returns the graph previously attached with SetFiltergraph.
        /// </summary>
        public int GetFiltergraph(out IGraphBuilder filterGraph)
        {
            return this.captureGraphBuilder.GetFiltergraph(out filterGraph);
        }
        public int SetFiltergraph(IGraphBuilder filterGraph)
        {
            return this.captureGraphBuilder.SetFiltergraph(filterGraph);
        }
        public int FindInterface(DsGuid pinCategoryGuid, DsGuid mediaTypeGuid, IBaseFilter baseFilter, System.Guid interfaceGuid, out object interfaceResult)
        {
            return captureGraphBuilder.FindInterface(pinCategoryGuid, mediaTypeGuid, baseFilter, interfaceGuid, out interfaceResult);
        }
        public int FindPin(object source, PinDirection pinDirection, DsGuid pinCategoryGuid, DsGuid mediaTypeGuid, bool unconnected, int zeroBasedIndex, out IPin pin)
        {
            return captureGraphBuilder.FindPin(source, pinDirection, pinCategoryGuid, mediaTypeGuid, unconnected, zeroBasedIndex, out pin);
        }
        /// <summary>
        /// Renders FileName in the separate file graph. The name must be set first.
        /// </summary>
        public int Render()
        {
            return this.fileGraphBuilder.RenderFile(fileName, null);
        }
        public int RenderStream(DsGuid pinCategoryGuid, DsGuid mediaTypeGuid, object source, IBaseFilter intermediate, IBaseFilter sink)
        {
            // Stream-type media is refused with E_INVALIDARG. Every other media type goes to the
            // capture graph builder.
            if (mediaTypeGuid.Equals(MediaType.Stream) == false)
            {
                return this.captureGraphBuilder.RenderStream(pinCategoryGuid, mediaTypeGuid, source, intermediate, sink);
            }

            return unchecked((int) 0x80070057); // E_INVALIDARG
        }
    }
}
