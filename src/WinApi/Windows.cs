/*
 * Helper functions over Win32 window calls. They list a parent's descendant windows as WindowInfo
 * records, pick a control from such a list by dialog ID, set layered-window opacity and post a
 * synthetic left click. GetChildWindows hands its result list to the static enumeration callback
 * through a GCHandle passed as the callback parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TelmeLix.WinApi.Imports;

namespace TelmeLix.WinApi
{
	/// <summary>
	/// <see cref="WindowApi"/> helper methods
	/// </summary>
	internal static class Windows
	{
		/// <summary>
		/// Level runs from 0, fully transparent, to 255, opaque, since LWA_ALPHA applies it as the
		/// window's alpha.
		/// </summary>
		internal static void SetWindowTransparency(IntPtr handle, Byte level)
		{
			// we have to overwrite the style first
			var wsStyle = WindowLong.GetWindowStyles(handle, WindowLongFlags.GWL_EXSTYLE);
			// which in this case sets WS_EX_LAYERED
			var style = wsStyle | WindowStyles.WS_EX_LAYERED;
			WindowLong.SetWindowLongPtr(handle, WindowLongFlags.GWL_EXSTYLE, style);

			// we only use the setting for transparency currently
			WindowApi.SetLayeredWindowAttributes(handle, 0, level, WindowApi.LayeredWindowAttributeFlags.LWA_ALPHA);
		}

		/// <summary>
		/// One match is returned directly. With several matches, the first visible one is returned,
		/// or null if none is visible. No match also gives null.
		/// </summary>
		internal static WindowInfo FindControl(IEnumerable<WindowInfo> children, Int32 controlId)
		{
			var candidates = children.Where(i=> i.ControlId == controlId).ToList();
			if (candidates.Count == 1)
				return candidates.First();

			if (candidates.Count > 1)
				return candidates.Where(c => c.Visible).FirstOrDefault();

			return null;
		}

		/// <summary>
		/// Works like the single-ID overload, but a child matches if its ID is any of controlIds.
		/// </summary>
		internal static WindowInfo FindControl(IEnumerable<WindowInfo> children, IEnumerable<Int32> controlIds)
		{
			var candidates = children.Where(i => controlIds.Contains(i.ControlId)).ToList();
			if (candidates.Count == 1)
				return candidates.First();

			if (candidates.Count > 1)
				return candidates.Where(c => c.Visible).FirstOrDefault();

			return null;
		}

		/// <summary>
		/// Wraps FindControl and reports whether a control was chosen.
		/// </summary>
		internal static bool TryFindControl(this IEnumerable<WindowInfo> children, IEnumerable<Int32> controlIds, out  WindowInfo windowInfo)
		{
			windowInfo = FindControl(children, controlIds);
			return !(windowInfo == null);
		}

		internal static bool TryFindControl(this IEnumerable<WindowInfo> children, Int32 controlId, out WindowInfo windowInfo)
		{
			windowInfo = FindControl(children, controlId);
			return !(windowInfo == null);
		}

		internal static List<WindowInfo> GetChildWindows(IntPtr parent)
		{
			var result = new List<WindowInfo>();

			// Pins the list and turns it into an IntPtr the callback can use. It is freed in
			// finally even if enumeration throws.
			var handle = GCHandle.Alloc(result);

			try
			{
				WindowApi.EnumWindowsProc childProc = new WindowApi.EnumWindowsProc(EnumWindow);
				// EnumChildWindows runs the callback synchronously for every descendant window,
				// not only direct children.
				WindowApi.EnumChildWindows(parent, childProc, GCHandle.ToIntPtr(handle));
			}
			finally
			{
				if (handle.IsAllocated)
					handle.Free();
			}

			return result;
		}


		/// <summary>
		/// Returns true so enumeration continues. It throws if the pointer does not refer to a
		/// list.
		/// </summary>
		private static Boolean EnumWindow(IntPtr handle, IntPtr pointer)
		{
			var gch = GCHandle.FromIntPtr(pointer);

			if (!(gch.Target is List<WindowInfo> list))
				throw new InvalidCastException("GCHandle Target could not be cast as List<IntPtr>");

			var info = new WindowInfo
			{
				Handle = handle,
				ClassName = WindowApi.GetClassName(handle),
				ControlId = WindowApi.GetDlgCtrlID(handle)
			};
			list.Add(info);
			return true;
		}

		internal static void ClickWindow(IntPtr handle)
		{
			// Clicks at the control's client origin.
			ClickWindow(handle, 0, 0);
		}

		/// <summary>
		/// Both messages are posted, so this returns before the target handles the click. The
		/// position goes in lParam, left in the low word and top in the high word.
		/// </summary>
		internal static void ClickWindow(IntPtr handle, Int32 top, Int32 left)
		{
			// With top 3 and left 10, lParam is 0x0003000A. Left is masked to 16 bits so a
			// negative value does not overwrite the high word.
			var position = (IntPtr)((top << 16) | (left & 0xFFFF));
			WindowApi.PostMessage(handle, WindowApi.WindowsMessages.WM_LBUTTONDOWN, IntPtr.Zero, position);
			WindowApi.PostMessage(handle, WindowApi.WindowsMessages.WM_LBUTTONUP, IntPtr.Zero, position);
		}
	}
}
