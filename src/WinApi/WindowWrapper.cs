/*
 * Presents a raw window handle as IWin32Window, so it can be passed where Windows Forms expects an
 * owner window.
 */
using System;
using System.Windows.Forms;

namespace TelmeLix.WinApi
{
	public class WindowWrapper : IWin32Window
	{
		public IntPtr Handle { get; }

		public WindowWrapper(IntPtr handle)
		{
			this.Handle = handle;
		}
	}
}
