using System;
using System.Collections.Generic;
using TelmeLix.WinApi;

namespace TelmeLix.Appointment.Utilities
{
    /// <summary>
    /// Recognises Outlook's appointment time form by the dialog control ids of its time boxes and
    /// their drop-down buttons.
    /// </summary>
    internal static class Formpages
    {
        public const int StartTime = 4354;
        public const int StartTimeButton = 4355;
        public const int EndTime = 4356;
        public const int EndTimeButton = 4357;

        /// <summary>
        /// True only when all four controls are among the children.
        /// </summary>
        public static bool CheckForForm(IEnumerable<WindowInfo> children, out WindowInfo endtimeButton, out WindowInfo starttimeButton, out WindowInfo endtime, out WindowInfo starttime)
        {
            endtimeButton = Windows.FindControl(children, EndTimeButton);
            starttimeButton = Windows.FindControl(children, StartTimeButton);
            endtime = Windows.FindControl(children, EndTime);
            starttime = Windows.FindControl(children, StartTime);
            return endtimeButton != null && starttimeButton != null && endtime != null && starttime != null;
        }

        /// <summary>
        /// Lists the dialog's child windows and tells whether they hold the time form.
        /// </summary>
        public static bool CheckForForm(this IntPtr handle, out List<WindowInfo> controls)
        {
            controls = Windows.GetChildWindows(handle);
            return CheckForForm(controls, out _, out _, out _, out _);
        }
    }
}
