/*
 * Records a child window's handle, class name and dialog control ID. Visible queries the live
 * window on every read.
 */
using System;
using TelmeLix.WinApi.Imports;

namespace TelmeLix.WinApi
{
	/// <summary>
	/// Information about a window
	/// </summary>
	class WindowInfo
	{
		public string ClassName { get; set; }
		public IntPtr Handle { get; set; }
		public int ControlId { get; set; }
		public bool Visible => WindowApi.IsWindowVisible(Handle);
	}
}
