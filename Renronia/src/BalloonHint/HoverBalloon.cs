/*
 * Wraps a native Win32 balloon tooltip attached to a WinForms control. Title, icon and maximum
 * width are only stored in fields, and SetToolTip is the one place that sends them to the native
 * window, so set them before calling it. Each SetToolTip call destroys any earlier tooltip window,
 * creates a new one owned by the parent, and makes it topmost. It then registers the parent's
 * client area as the tool through a marshaled TOOLINFO, and finally sends the width and title
 * messages. Dispose and the finalizer both destroy the window, and a flag makes repeated calls
 * no-ops.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Renronia.BalloonHint;

public class HoverBalloon : IDisposable
{
    private const string TOOLTIPS_CLASS = "tooltips_class32";
    /// <summary>
    /// The unchecked cast is needed because 0x80000000 is outside the int range, so the same bit
    /// pattern is stored as int.MinValue.
    /// </summary>
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int SWP_NOSIZE = 0x0001;
    private const int SWP_NOMOVE = 0x0002;
    private const int SWP_NOACTIVATE = 0x0010;
    private const int WM_USER = 0x0400;
    /// <summary>
    /// ALWAYSTIP shows the tip even when the owner window is inactive, and NOPREFIX keeps
    /// ampersands in the text literal instead of treating them as mnemonics.
    /// </summary>
    private const int TTS_ALWAYSTIP = 0x01;
    private const int TTS_NOPREFIX = 0x02;
    private const int TTS_BALLOON = 0x40;
    /// <summary>
    /// SUBCLASS lets the tooltip hook the tool window's mouse messages itself, so no relaying code
    /// is needed, and TRANSPARENT passes mouse messages through to the window beneath.
    /// </summary>
    private const int TTF_SUBCLASS = 0x0010;
    private const int TTF_TRANSPARENT = 0x0100;
    /// <summary>
    /// These message IDs are offsets from WM_USER, so this one is 0x0400 + 50 = 0x0432.
    /// </summary>
    private const int TTM_ADDTOOL = (WM_USER + 50);
    private const int TTM_SETMAXTIPWIDTH = WM_USER + 24;
    private const int TTM_SETTITLE = WM_USER + 32;

    /// <summary>
    /// The special handle value -1 tells SetWindowPos to place the window above all non-topmost
    /// windows.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

    /// <summary>
    /// Fields must keep the Win32 TOOLINFO order, because the struct is copied byte for byte into
    /// unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct TOOLINFO
    {
        public int cbSize;
        public int uFlags;
        public IntPtr hwnd;
        public IntPtr uId;
        /// <summary>
        /// Rectangle holds four ints in the same order as a RECT. A client rectangle starts at 0,0,
        /// so the right and bottom values that GetClientRect writes into Width and Height equal the
        /// real size.
        /// </summary>
        public Rectangle rect;
        public IntPtr hinst;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string lpszText;
        public uint lParam;
    }

    [DllImport("User32", SetLastError = true)]
    static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
       int X, int Y, int cx, int cy, int uFlags);

    [DllImport("USER32.DLL", SetLastError = true)]
    static extern int GetClientRect(IntPtr hWnd, ref Rectangle lpRect);

    [DllImport("USER32.DLL", SetLastError = true)]
    static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, IntPtr lParam);

    /// <summary>
    /// Its handle is the tooltip window, and it is replaced on every SetToolTip call.
    /// </summary>
    private BalloonTool m_tool;

    /// <summary>
    /// Maximum width for ToolTip.
    /// </summary>
    public int MaximumTextWidth
    {
        // The value is sent only inside SetToolTip, so changing it later has no effect until the
        // next call.
        get => m_maxWidth;
        set => m_maxWidth = value;
    }

    /// <summary>
    /// Title Text.
    /// </summary>
    public string Title
    {
        get => m_title;
        set => m_title = value;
    }

    /// <summary>
    /// Title Icon.
    /// </summary>
    public TooltipIcon TitleIcon
    {
        get => m_titleIcon;
        set => m_titleIcon = value;
    }

    /// <summary>
    /// Overwritten with the caller's text on every SetToolTip call.
    /// </summary>
    private string m_displayText = "RALVIDOR HoverBalloon Tooltip Control Display text";
    private string m_title = "RALVIDOR HoverBalloon";
    private int m_maxWidth = 250;
    /// <summary>
    /// Its value is cast to int and sent as the wParam of TTM_SETTITLE.
    /// </summary>
    private TooltipIcon m_titleIcon;

    /// <summary>
    /// Instantiates a HoverBalloon object.
    /// </summary>
    public HoverBalloon() => m_tool = new BalloonTool();

    #region IDisposable implementation

    /// <summary>
    /// Disposer.
    /// </summary>
    public void Dispose()
    {
        Dispose( true );
        GC.SuppressFinalize( this );
    }

    private   bool disposed = false;

    protected virtual void Dispose( bool disposing )
    {
        // Check to see if Dispose has already been called.
        if ( !this.disposed ) 
        {
            // The handle is destroyed whether the call comes from Dispose or from the finalizer.
            m_tool.DestroyHandle();
            // Note disposing has been done.
            disposed = true;
        }
    }

    /// <summary>
    /// Destructor.
    /// </summary>
    ~HoverBalloon()
    {
        Dispose( false );
    }
    #endregion

    /// <summary>
    /// Set Calendar ToolTip.
    /// </summary>
    public void SetToolTip(Control parent, string tipText)
    {
        // Reading Handle on a WinForms control creates the handle if it does not exist yet, and
        // the assert is active only in debug builds.
        Debug.Assert((parent.Handle != IntPtr.Zero), "parent hwnd is null", "SetToolTip");
        // save the main text to our member variable
        m_displayText = tipText;

        // build class create params structure
        CreateParams toolParams = new CreateParams
        {
            ClassName = TOOLTIPS_CLASS,
            Style = WS_POPUP | TTS_BALLOON | TTS_NOPREFIX | TTS_ALWAYSTIP,
            Parent = parent.Handle
        };

        // let us create the tooltip
        if (m_tool.Handle != IntPtr.Zero)
            m_tool.DestroyHandle();
        // Destroying any earlier handle first means each call leaves exactly one tooltip window.
        m_tool.CreateHandle( toolParams );

        // force as topmost object
        SetWindowPos( m_tool.Handle, HWND_TOPMOST, 0, 0, 0, 0,
                     SWP_NOACTIVATE | SWP_NOSIZE | SWP_NOMOVE);

        // wire to target object
        TOOLINFO info = new TOOLINFO();
        // cbSize must be the marshaled size so the control can tell which TOOLINFO layout it
        // received.
        info.cbSize = Marshal.SizeOf(info);
        info.uFlags = TTF_SUBCLASS | TTF_TRANSPARENT;
        // uId stays zero and TTF_IDISHWND is not set, so the tool is identified by the parent hwnd
        // together with the rectangle.
        info.hwnd = parent.Handle;
        info.lpszText = m_displayText;
        // The tool area is the client rectangle at this moment, so a later resize of the parent is
        // not reflected until SetToolTip runs again.
        GetClientRect(parent.Handle, ref info.rect);

        // SendMessage takes the structure as an IntPtr, so it is first copied into an unmanaged
        // block.
        IntPtr memHandle = Marshal.AllocHGlobal(Marshal.SizeOf(info));
        try
        {
            Marshal.StructureToPtr(info, memHandle, false);
            try
            {
                SendMessage(m_tool.Handle, TTM_ADDTOOL, 0, memHandle);
                // The structure is read back in case the control wrote fields during TTM_ADDTOOL.
                info = (TOOLINFO)Marshal.PtrToStructure(memHandle, typeof(TOOLINFO));
            }
            finally
            {
                // This frees the unmanaged copy of lpszText that StructureToPtr allocated, before
                // the enclosing block releases the buffer itself.
                Marshal.DestroyStructure(memHandle, info.GetType());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(memHandle);
        }

        // set the max width - needed to get the multiline to work
        SendMessage(m_tool.Handle, TTM_SETMAXTIPWIDTH, 0, new System.IntPtr(m_maxWidth));

        // set the title and icon
        if (m_title != null || m_title != string.Empty)
        {
            // SendMessage returns only after the message has been handled, so the unmanaged title
            // buffer can be freed right after the call.
            IntPtr memTitleHandle = Marshal.StringToHGlobalAuto(m_title);
            SendMessage(m_tool.Handle, TTM_SETTITLE, (int)m_titleIcon, memTitleHandle);
            Marshal.FreeHGlobal(memTitleHandle);
        }
    }
}
