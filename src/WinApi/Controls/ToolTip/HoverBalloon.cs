using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;

namespace TelmeLix.WinApi.Controls.ToolTip
{
  public class HoverBalloon : IDisposable {
    public int MaximumTextWidth { get; set; } = 250;
    public string Title { get; set; } = "HoverBalloon";


    #region dll stuff
    //Setup stuff to destroy and create the tooltip window
    private static readonly IntPtr HWND_TOPMOST = new System.IntPtr(-1);

    //Private struct TOOLINFO required by tooltip windows in windows
    //http://msdn2.microsoft.com/en-us/library/ms645670.aspx
    private struct TOOLINFO
    {
      public int cbSize;
      public int uFlags;
      public IntPtr hwnd;
      public IntPtr uId;
      public Rectangle rect;
      public IntPtr hinst;
      [MarshalAs(UnmanagedType.LPTStr)]
      public string lpszText;
      public uint lParam;
    }

    //CLASS NAMES
    private const string TOOLTIPS_CLASS = "tooltips_class32";
    /// <summary>
    /// unchecked because 0x80000000 is above int.MaxValue and becomes a negative int.
    /// </summary>
    private const int WS_POPUP = unchecked((int)0x80000000);

    //For positioning tooltip 
    //http://msdn2.microsoft.com/en-us/library/ms633545.aspx
    [DllImport("User32", SetLastError = true)]
    static extern bool SetWindowPos(
      IntPtr hWnd,
      IntPtr hWndInsertAfter,
      int X,
      int Y,
      int cx,
      int cy,
      int uFlags);
    private const int SWP_NOSIZE = 0x0001;
    private const int SWP_NOMOVE = 0x0002;
    private const int SWP_NOACTIVATE = 0x0010;

    //Window Style for balloon
    private const int TTS_ALWAYSTIP = 0x01;
    private const int TTS_NOPREFIX = 0x02;
    private const int TTS_BALLOON = 0x40;

    //Grab bounding rectangle for AddTool
    //http://msdn2.microsoft.com/en-us/library/ms633519.aspx
    [DllImport("User32", SetLastError = true)]
    static extern int GetClientRect(
      IntPtr hWnd,
      ref Rectangle lpRect );

    //Subclass (we want a mouse message event) and transparency
    //http://msdn2.microsoft.com/en-us/library/ms633582.aspx
    private const int TTF_SUBCLASS = 0x0010;
    private const int TTF_TRANSPARENT = 0x0100;

    //Blank control-specific messages
    private const int WM_USER = 0x0400;

    //Send a message (to add tool and set max width)
    //http://msdn2.microsoft.com/en-us/library/ms644950.aspx
    [DllImport("User32", SetLastError = true)]
    static extern int SendMessage(
      IntPtr hWnd,
      int Msg,
      int wParam,
      IntPtr lParam);

    //Add a tool window to the created control
    //http://msdn2.microsoft.com/en-us/library/ms632668.aspx
    private const int TTM_ADDTOOL = (WM_USER + 50);

    //Limits the window size to look at balloon! Modify this for new balloons
    //http://msdn2.microsoft.com/en-us/library/ms632677.aspx
    private const int TTM_SETMAXTIPWIDTH = (WM_USER + 24);

    //Title message
    //http://msdn2.microsoft.com/en-us/library/ms633537.aspx
    private const int TTM_SETTITLE = WM_USER + 33;

    #endregion
    #region Private vars

    private BalloonTool m_tool;
    private bool disposed = false;
    #endregion
    #region creator / destructors
    public HoverBalloon() { m_tool = new BalloonTool(); }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!this.disposed)
      {
        m_tool.DestroyHandle();
      }
      this.disposed = true;
    }

    ~HoverBalloon()
    {
      Dispose(false);
    }
    #endregion
    public void SetToolTip(NativeWindow parent, string tipText)
    {
      SetToolTip(parent.Handle, tipText);
    }

    //Hard part! Create tooltip and associate with control
    private string m_displayText = "Control Display text";
    public void SetToolTip(IntPtr handle, string tipText)
    {
      m_displayText = tipText;
      #region Create ToolTipWindow

      CreateParams createParams = new CreateParams();
      createParams.ClassName = TOOLTIPS_CLASS;
      // TTS_NOPREFIX keeps ampersands in the text as shown.
      createParams.Style = TTS_ALWAYSTIP | WS_POPUP | TTS_NOPREFIX | TTS_BALLOON;
      // The target window owns the tip, which keeps it above that window.
      createParams.Parent = handle; //for alwaystop
      m_tool.CreateHandle(createParams);
      //Make sure the tooltip appears on top
      SetWindowPos(m_tool.Handle, HWND_TOPMOST, 0, 0, 0, 0,
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

      #endregion
      #region Create and add tool window

      TOOLINFO info = new TOOLINFO();
      // With TTF_SUBCLASS the tip watches the window's mouse messages itself, so none have to be
      // relayed; TTF_TRANSPARENT passes mouse messages through the tip.
      info.uFlags = TTF_SUBCLASS | TTF_TRANSPARENT; 
      info.hwnd = handle;
      info.lpszText = m_displayText;
      // cbSize is set only after the other fields and comes from the marshaled layout, not the
      // managed one, so the control reads a size matching the bytes it gets.
      info.cbSize = Marshal.SizeOf(info);
      // Rectangle is X, Y, Width, Height while the native rectangle is left, top, right, bottom;
      // this only lines up because a client rectangle always starts at 0,0.
      GetClientRect(handle, ref info.rect);

      //Assign the tool info to unmanaged memory
      IntPtr lpToolInfo =
        Marshal.AllocHGlobal(Marshal.SizeOf(info));
      // false because the block is freshly allocated and holds no earlier structure to release.
      Marshal.StructureToPtr(info, lpToolInfo, false);

      //Send messages for the tooltip to be added to the window tooltip list
      SendMessage(m_tool.Handle, TTM_ADDTOOL, 0, lpToolInfo);
      info = (TOOLINFO)Marshal.PtrToStructure(lpToolInfo, typeof(TOOLINFO));
      // SendMessage returns only once the message is handled, so the block, and the text copy
      // marshaling made in it, are no longer needed here.
      Marshal.DestroyStructure(lpToolInfo, typeof(TOOLINFO));
      Marshal.FreeHGlobal(lpToolInfo);

      #endregion
      #region Sort out attributes
      // Text wraps once it reaches this many pixels, e.g. 250 by default.
      SendMessage(m_tool.Handle, TTM_SETMAXTIPWIDTH, 0, (IntPtr)MaximumTextWidth);
      if (!string.IsNullOrEmpty(Title))
      {
        IntPtr lpToolTitle = Marshal.StringToHGlobalAuto(Title);
        // The icon goes in wParam; the title is sent only when non-empty, and its copy is freed
        // right after.
        SendMessage(m_tool.Handle, TTM_SETTITLE, (int)TitleIcon, lpToolTitle);
        Marshal.FreeHGlobal(lpToolTitle);
      }
      #endregion
    }
    public TooltipIcon TitleIcon { get; set; }
  }
}
