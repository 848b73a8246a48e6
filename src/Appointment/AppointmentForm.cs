/*
 * Holds the window handles of an appointment form's start and end time controls and their buttons,
 * optional handles for a duration control and its button, and whether the form is a popup.
 */
using System;

namespace TelmeLix.Appointment
{
    // ReSharper disable once UnusedAutoPropertyAccessor.Local
    internal class AppointmentForm
    {
        public IntPtr EndTime { get; set; }

        public IntPtr EndTimeButton { get; set; }

        public IntPtr? Duration { get; set; }

        public IntPtr? DurationButton { get; set; }

        public IntPtr StartTime { get; set; }

        public IntPtr StartTimeButton { get; set; }

        public bool IsPopup { get; set; }
    }
}
