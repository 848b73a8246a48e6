using System.Drawing;
using System.Runtime.InteropServices;

namespace TelmeLix.WinApi.Imports
{
	/// <summary>
	/// The native RECT: edges, not a position and a size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct RECT
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;

		public int Width => Right - Left;

		public int Height => Bottom - Top;

		public Point Location => new Point(Left, Top);
	}
}
