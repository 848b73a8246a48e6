namespace TelmeLix.VSTO
{
	/// <summary>
	/// Window messages an inspector window receives, by their Windows values.
	/// </summary>
	public enum Win32WindowMessages
	{
		WM_SIZE = 0x0005,
		WM_ACTIVATE = 0x0006,
		WM_CLOSE = 0x0010,
		WM_SHOWWINDOW = 0x0018
	}
}
