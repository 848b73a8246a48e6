using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace TelmeLix.WinApi.Imports
{
	/// <summary>
	/// user32 window functions, declared as on Windows; text functions resolve to their W entry
	/// points through CharSet.Unicode.
	/// </summary>
	internal static class WindowApi
	{
		/// <summary>
		/// Returning false stops the enumeration.
		/// </summary>
		public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		[Flags]
		public enum LayeredWindowAttributeFlags : uint
		{
			LWA_ALPHA = 0x2
		}

		[Flags]
		public enum SetWindowPosEnum : uint
		{
			SWP_NOMOVE = 0x2,
			SWP_NOZORDER = 0x4,
			SWP_NOACTIVATE = 0x10
		}

		public static class WindowsMessages
		{
			public const int WM_MOVE = 0x0003;
			public const int WM_SIZE = 0x0005;
			public const int WM_SETTEXT = 0x000C;
			public const int WM_NCDESTROY = 0x0082;
			public const int WM_KEYDOWN = 0x0100;
			public const int WM_LBUTTONDOWN = 0x0201;
			public const int WM_LBUTTONUP = 0x0202;
			public const int WM_RBUTTONDOWN = 0x0204;
		}

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

		/// <summary>
		/// Class names are at most 256 characters long.
		/// </summary>
		public static string GetClassName(IntPtr hWnd)
		{
			var className = new StringBuilder(257);
			return GetClassName(hWnd, className, className.Capacity) > 0 ? className.ToString() : null;
		}

		[DllImport("user32.dll")]
		public static extern int GetDlgCtrlID(IntPtr hWnd);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool IsWindowVisible(IntPtr hWnd);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpszClass, string lpszWindow);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, string lParam);

		/// <summary>
		/// Sends a message whose lParam is a string, e.g. WM_SETTEXT; wParam is widened to the native
		/// WPARAM.
		/// </summary>
		public static IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, string lParam)
		{
			return SendMessage(hWnd, Msg, (IntPtr)wParam, lParam);
		}

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, LayeredWindowAttributeFlags dwFlags);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosEnum uFlags);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool ScreenToClient(IntPtr hWnd, ref Point lpPoint);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetWindowTextLength(IntPtr hWnd);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		public static string GetWindowText(IntPtr hWnd)
		{
			var text = new StringBuilder(GetWindowTextLength(hWnd) + 1);
			GetWindowText(hWnd, text, text.Capacity);
			return text.ToString();
		}

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetWindowText(IntPtr hWnd, string lpString);
	}
}
