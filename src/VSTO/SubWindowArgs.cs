/*
 * Event arguments for opening and closing a named native sub window identified by its handle.
 * Handlers may set TrackClose and StateObject on the open arguments, while the close arguments
 * receive a state object through the constructor.
 */
using System;

namespace TelmeLix.VSTO
{
	public class OpenSubWindowArgs : EventArgs
	{
		public string Name { get; }

		public IntPtr Handle { get; }

		public bool TrackClose { get; set; }

		public object StateObject { get; set; }

		public OpenSubWindowArgs(string name, IntPtr handle)
		{
			this.Name = name;
			this.Handle = handle;
		}
	}

	public class CloseSubWindowArgs : EventArgs
	{
		public string Name { get; }
		public IntPtr Handle { get; }
		public object StateObject { get; }

		public CloseSubWindowArgs(string name, IntPtr handle, object state)
		{
			this.Name = name;
			this.Handle = handle;
			StateObject = state;
		}
	}
}
