using System;
using System.Diagnostics;
using System.Windows.Forms;
using TelmeLix.Common;
using TelmeLix.Helpers;
using TelmeLix.WinApi.Imports;

namespace TelmeLix.Appointment.Helpers
{
    /// <summary>
    /// Watches the scheduler grid, where dragging the item's edges changes its times.
    /// </summary>
    internal class AppointmentScheduler : NativeWindow
    {
        /// <summary>
        /// Raised when the mouse button is released over the grid, which ends a drag.
        /// </summary>
        public event EventHandler DragComplete;

        public AppointmentScheduler(IntPtr handle)
        {
            AssignHandle(handle);
        }

        protected override void WndProc(ref Message m)
        {
            try
            {
                if (m.Msg == WindowApi.WindowsMessages.WM_LBUTTONUP)
                {
                    DragComplete?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("ERROR: {0}", ex.ToString());
                Globals.ThisAddIn.LogEvent(ex, ElmahHandler.Severity.Error).ToBackground();
            }
            base.WndProc(ref m);
        }
    }
}
