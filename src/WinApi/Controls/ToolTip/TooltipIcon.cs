namespace TelmeLix.WinApi.Controls.ToolTip
{
  /// <summary>
  /// Title icons of a balloon, as the TTI_* values TTM_SETTITLE takes in wParam.
  /// </summary>
  public enum TooltipIcon
  {
    None = 0,
    Info = 1,
    Warning = 2,
    Error = 3
  }
}
