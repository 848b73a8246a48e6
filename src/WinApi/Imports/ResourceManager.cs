using System;
using System.Runtime.InteropServices;

namespace TelmeLix.WinApi.Imports
{
	/// <summary>
	/// Reads strings from the string table of another module, such as Outlook's language resources.
	/// </summary>
	internal static class ResourceManager
	{
		private const uint LOAD_LIBRARY_AS_DATAFILE = 0x2;

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr LoadLibraryEx(string lpLibFileName, IntPtr hFile, uint dwFlags);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool FreeLibrary(IntPtr hLibModule);

		/// <summary>
		/// With cchBufferMax 0, LoadString gives a read-only pointer to the string in the module,
		/// which is not null-terminated, and returns its length.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int LoadString(IntPtr hInstance, uint uID, out IntPtr lpBuffer, int cchBufferMax);

		/// <summary>
		/// Null when the file can't be loaded or holds no string with that id.
		/// </summary>
		public static string GetResourceString(string file, int id)
		{
			IntPtr module = LoadLibraryEx(file, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
			if (module == IntPtr.Zero)
			{
				return null;
			}
			try
			{
				int length = LoadString(module, (uint)id, out IntPtr text, 0);
				return length > 0 ? Marshal.PtrToStringUni(text, length) : null;
			}
			finally
			{
				FreeLibrary(module);
			}
		}
	}
}
