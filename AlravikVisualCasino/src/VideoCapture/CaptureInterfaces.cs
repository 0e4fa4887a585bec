using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;

namespace VideoCapture
{
    /// <summary>
    /// A capture that is given its devices, output format and crossbar routing before it starts.
    /// </summary>
    interface ICapture
    {
        DsDevice CaptureDevice { get; set; }
        DsDevice CrossbarDevice { get; set; }
        OutputCaps OutputCaps { get; set; }
        Routing Routing { get; set; }
    }

    interface ICaptureSnapShot
    {
        Bitmap GetSnapShot();
    }

    public enum EsfVideoStandard { Esf_Standard_Ntsc, Esf_Standard_Pal }

    public enum EsfResolition { Esf_Resolution_Cif, Esf_Resolution_Frame }

    /// <summary>
    /// Properties of the Picolo (ESF) capture filter. Every method returns an HRESULT.
    /// </summary>
    public interface IESFProperties
    {
        int SetOutputFormat(Guid subType);
        int SetResolution(EsfResolition resolution, int width, int height);
        int GetVideoStandard(out EsfVideoStandard videoStandard, out bool videoActive);
        int SetVideoStandard(EsfVideoStandard videoStandard, bool videoActive);
        int GetConnector(out int index);
        int SetConnector(int index);
    }

    /// <summary>
    /// Registers a filter graph in the running object table so graph tools can view it; Dispose
    /// revokes the registration.
    /// </summary>
    class ROTEntry : IDisposable
    {
        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable rot);
        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CreateItemMoniker(string delimiter, string item, out IMoniker moniker);

        private int cookie;

        public ROTEntry(IGraphBuilder graph)
        {
            GetRunningObjectTable(0, out IRunningObjectTable rot);
            IntPtr unknown = Marshal.GetIUnknownForObject(graph);
            CreateItemMoniker("!", $"FilterGraph {unknown.ToInt64():x8} pid {Process.GetCurrentProcess().Id:x8}", out IMoniker moniker);
            Marshal.Release(unknown);
            cookie = rot.Register(1, graph, moniker); // ROTFLAGS_REGISTRATIONKEEPSALIVE
        }

        public void Dispose()
        {
            GetRunningObjectTable(0, out IRunningObjectTable rot);
            rot.Revoke(cookie);
        }
    }
}
