/*
 * Runs a DirectShow capture graph that shows a device's video inside a Windows Forms control and
 * grabs still frames from it. Start builds the graph from the two device names, applies the output
 * caps and crossbar routing set beforehand, places the video window and runs the graph. Stop halts
 * the graph and releases the filters that Start stored in fields. GetSnapShot and AdjustParent
 * work on the video filter kept from the last Start.
 */
using System;
using DirectShowLib;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GalnoBex;
using Logging = GalnoBex.Logging;
using Microsoft.Extensions.Logging;

namespace VideoCapture
{
    class AverMediaCapture : ICapture, ICaptureSnapShot
    {
        private DsDevice captureDevice;
        private DsDevice crossbarDevice;
        private OutputCaps outputCaps;
        private Routing routing;

        /// <summary>
        /// Filled by CaptureHelper.BuildGraph during Start, then released and set to null by Stop.
        /// </summary>
        private IBaseFilter captureFilter;
        private IBaseFilter crossbarFilter;
        private IBaseFilter videoFilter;

        private Boolean isRunning = false;
        /// <summary>
        /// The filter graph from Start, held under its control interface; it is the only graph
        /// reference kept after Start returns, and Stop treats null as nothing running.
        /// </summary>
        private IMediaControl mediaControl;

        public Control parentControl;

        public DsDevice CaptureDevice
        {
            get { return captureDevice; }
            set { captureDevice = value; }
        }

        public DsDevice CrossbarDevice
        {
            get { return crossbarDevice; }
            set { crossbarDevice = value; }
        }

        public OutputCaps OutputCaps
        {
            get { return outputCaps; }
            set { outputCaps = value; }
        }

        public Routing Routing
        {
            get { return routing; }
            set { routing = value; }
        }

        public IBaseFilter CaptureFilter
        {
            get { return captureFilter; }
            set { captureFilter = value; }
        }

        public IBaseFilter CrossbarFilter
        {
            get { return crossbarFilter; }
            set { crossbarFilter = value; }
        }

        public IBaseFilter VideoFilter
        {
            get { return videoFilter; }
            set { videoFilter = value; }
        }

        public Boolean IsRunning
        {
            get { return isRunning; }
            set { isRunning = value; }
        }

        /// <summary>
        /// Both device properties must be set first, since Start reads their Name without a null
        /// check.
        /// </summary>
        public void Start(Control parentControl)
        {
            string Application = "VideoCapture";
            Logging.ApplicationLogs.AddLog(Application, $"AverMediaCapture.Start() - Starting, CaptureDevice='{captureDevice?.Name ?? "null"}', CrossbarDevice='{crossbarDevice?.Name ?? "null"}'", LogLevel.Debug);
            this.parentControl = parentControl;
            IGraphBuilder graphBuilder = new FilterGraph() as IGraphBuilder;

            Logging.ApplicationLogs.AddLog("VideoCapture", "AverMediaCapture.Start() - Building graph", LogLevel.Debug);
            CaptureHelper.BuildGraph(graphBuilder, captureDevice.Name, crossbarDevice.Name,
                out captureFilter, out crossbarFilter, out videoFilter);
            ICaptureGraphBuilder2 captureGraphBuilder = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;

            captureGraphBuilder.SetFiltergraph(graphBuilder);
            Logging.ApplicationLogs.AddLog("VideoCapture", "AverMediaCapture.Start() - Setting stream config and crossbar", LogLevel.Debug);
            CaptureHelper.GetStreamConfig(captureGraphBuilder, captureFilter);
            CaptureHelper.SetStreamConfig(captureGraphBuilder, captureFilter, outputCaps);
            CaptureHelper.SetCrossbar(crossbarFilter as IAMCrossbar, routing);

            try
            {
                // Places the video window in the parent before Run, so it is already positioned
                // when the graph starts playing.
                AdjustParent();

                mediaControl = graphBuilder as IMediaControl;

                Logging.ApplicationLogs.AddLog("VideoCapture", "AverMediaCapture.Start() - Calling mediaControl.Run()", LogLevel.Debug);
                // Run returns an HRESULT, and only negative values count as failure, so S_False
                // (1), which a graph can return while still moving to running, is accepted as
                // started.
                int result = mediaControl.Run();
                Logging.ApplicationLogs.AddLog("VideoCapture", $"AverMediaCapture.Start() - mediaControl.Run() result: hr=0x{result:X8}", LogLevel.Debug);

                if (result < 0)
                {
                    Logging.ApplicationLogs.AddLog("VideoCapture", $"AverMediaCapture.Start() - ERROR: mediaControl.Run() failed with hr=0x{result:X8}, stopping", LogLevel.Debug);
                    // On failure mediaControl is cleared, so a later Stop returns at its null
                    // check.
                    mediaControl.Stop();
                    isRunning = false;
                    mediaControl = null;
                    throw new Exception("Error starting mediaControl.Run(): " + result);
                }

                isRunning = true;
                Logging.ApplicationLogs.AddLog("VideoCapture", "AverMediaCapture.Start() - Started successfully", LogLevel.Debug);
            }
            finally
            {
                // Only the capture graph builder is released here; the graph itself stays alive
                // through mediaControl, so clearing the local variable does not free it.
                Marshal.ReleaseComObject(captureGraphBuilder);
                graphBuilder = null;
            }
        }

        public void Stop()
        {
            Logging.ApplicationLogs.AddLog("VideoCapture", "AverMediaCapture.Stop() - Stopping", LogLevel.Debug);
            // Returns at once when Start has not completed or Stop has already run.
            if (mediaControl == null)
            {
                Logging.ApplicationLogs.AddLog("VideoCapture", "AverMediaCapture.Stop() - mediaControl is already null", LogLevel.Debug);
                return;
            }
            // The graph is stopped before any filter is released, and each field is set to null
            // after its release.
            mediaControl.Stop();
            Marshal.ReleaseComObject(mediaControl);
            mediaControl = null;
            if (captureFilter != null) Marshal.ReleaseComObject(captureFilter);
            captureFilter = null;
            if (crossbarFilter != null) Marshal.ReleaseComObject(crossbarFilter);
            crossbarFilter = null;
            if (videoFilter != null) Marshal.ReleaseComObject(videoFilter);
            videoFilter = null;
            isRunning = false;
            Logging.ApplicationLogs.AddLog("VideoCapture", "AverMediaCapture.Stop() - Stopped", LogLevel.Debug);
        }

        public Bitmap GetSnapShot()
        {
            // After Stop, videoFilter is null, so the helper receives null for both arguments.
            return CaptureHelper.CaptureFrameBasicVideo(videoFilter as IBasicVideo, mediaControl);
        }

        public void AdjustParent()
        {
            // The video filter also serves as IBasicVideo for snapshots; if it lacks the window
            // interface the cast yields null and nothing is changed.
            IVideoWindow videoWindow = videoFilter as IVideoWindow;

            if (videoWindow == null) return;

            try
            {
                // With no parent, the video window's owner is cleared.
                if(parentControl == null)
                {
                    videoWindow.put_Owner(System.IntPtr.Zero);
                    return;
                }

                videoWindow.put_Owner(parentControl.Handle);
                videoWindow.put_WindowStyle(
                    (WindowStyle)(WindowStyle.Child | WindowStyle.ClipChildren));

                int width, height;
                videoWindow.get_Height(out height);
                videoWindow.get_Width(out width);

                int targetWidth, targetHeight;
                // The target size is centred by halving the leftover space, e.g. a parent of
                // 800x600 with a target of 800x450 gives Top (600-450)/2 = 75 and Left 0, and odd
                // leftovers round down.
                CaptureHelper.MaximizeControl(parentControl.Width, parentControl.Height, width, height,
                    out targetWidth, out targetHeight);
                videoWindow.put_Top((parentControl.Height - targetHeight)/2);
                videoWindow.put_Left((parentControl.Width - targetWidth)/2);
                videoWindow.put_Height(targetHeight);
                videoWindow.put_Width(targetWidth);
            }
            finally
            {
                // Drops only this method's reference; the filter is still held by videoFilter.
                videoWindow = null;
            }
        }
    }
}
