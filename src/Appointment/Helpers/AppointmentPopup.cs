using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using TelmeLix.Common;
using TelmeLix.Helpers;
using TelmeLix.WinApi;
using TelmeLix.WinApi.Imports;
using Exception = System.Exception;

namespace TelmeLix.Appointment.Helpers
{
    /// <summary>
    /// A dialog over the inspector that holds the time form, such as the recurrence dialog. Its
    /// times apply only when the dialog is confirmed, so the menus write into its own time boxes
    /// instead of the appointment.
    /// </summary>
    internal class AppointmentPopup : NativeWindow
    {
        public Popupmenu popupmenu;

        private readonly AppointmentItem appointment;

        /// <summary>
        /// Raised when the dialog window is destroyed, while Handle still names it.
        /// </summary>
        public event EventHandler Closed;

        public AppointmentPopup(IntPtr handle, AppointmentItem appointment, List<WindowInfo> controls, string formName)
        {
            this.appointment = appointment;
            AssignHandle(handle);
            popupmenu = new Popupmenu(EndTimeMenuClick, StartTimeMenuClick, new WindowWrapper(handle)) { Name = formName };
            popupmenu.LoadForm(handle, controls);
            popupmenu.CurrentForm.IsPopup = true;
            popupmenu.ReloadEndTimeMenu(appointment.Start, appointment.End);
            popupmenu.ReloadStartTimeMenu(appointment.Start, appointment.End);
            popupmenu.StartListen();
        }

        /// <summary>
        /// The item's Tag holds minutes from the start, as in the inspector's own menus.
        /// </summary>
        private void EndTimeMenuClick(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem item)
            {
                WriteTime(popupmenu.CurrentForm.EndTime, appointment.Start.AddMinutes((int)item.Tag));
            }
        }

        private void StartTimeMenuClick(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem item)
            {
                WriteTime(popupmenu.CurrentForm.StartTime, appointment.Start.AddMinutes((int)item.Tag));
            }
        }

        private static void WriteTime(IntPtr timeBox, DateTime time)
        {
            WindowApi.SendMessage(timeBox, WindowApi.WindowsMessages.WM_SETTEXT, 0, time.ToShortTimeString());
        }

        /// <summary>
        /// The handle is released after the last message the window gets, as Windows forms do.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != WindowApi.WindowsMessages.WM_NCDESTROY)
            {
                return;
            }
            try
            {
                Closed?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Trace.TraceError("ERROR: {0}", ex.ToString());
                Globals.ThisAddIn.LogEvent(ex, ElmahHandler.Severity.Error).ToBackground();
            }
            ReleaseHandle();
        }
    }
}
