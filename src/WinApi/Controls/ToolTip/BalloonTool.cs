using System.Windows.Forms;

namespace TelmeLix.WinApi.Controls.ToolTip
{
  /// <summary>
  /// The native tooltip window of a HoverBalloon; HoverBalloon creates and destroys its handle.
  /// </summary>
  internal class BalloonTool : NativeWindow
  {
  }
}
