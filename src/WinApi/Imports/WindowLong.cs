using System;
using System.Runtime.InteropServices;

namespace TelmeLix.WinApi.Imports
{
	internal enum WindowLongFlags
	{
		GWL_EXSTYLE = -20
	}

	[Flags]
	internal enum WindowStyles : uint
	{
		WS_EX_LAYERED = 0x80000
	}

	/// <summary>
	/// Get/SetWindowLongPtrW exist only in 64-bit user32; a 32-bit process uses Get/SetWindowLongW.
	/// </summary>
	internal static class WindowLong
	{
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

		public static WindowStyles GetWindowStyles(IntPtr hWnd, WindowLongFlags nIndex)
		{
			long styles = Environment.Is64BitProcess ? GetWindowLongPtr(hWnd, (int)nIndex).ToInt64() : GetWindowLong(hWnd, (int)nIndex);
			return (WindowStyles)unchecked((uint)styles);
		}

		/// <summary>
		/// Returns the previous value, as the native functions do.
		/// </summary>
		public static IntPtr SetWindowLongPtr(IntPtr hWnd, WindowLongFlags nIndex, WindowStyles dwNewLong)
		{
			if (Environment.Is64BitProcess)
			{
				return SetWindowLongPtr(hWnd, (int)nIndex, new IntPtr((long)dwNewLong));
			}
			return new IntPtr(SetWindowLong(hWnd, (int)nIndex, unchecked((int)dwNewLong)));
		}
	}
}
