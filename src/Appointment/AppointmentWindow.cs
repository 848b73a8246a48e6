/*
 * Drives an Outlook appointment inspector window. It hooks the form's time controls through a
 * popup menu, trims the duration of new appointments by configured minutes, and fills an empty
 * meeting body with an agenda. Handlers for property changes, UI time changes, scheduler drags,
 * child window opens and closes, and inspector activation all share the fields previousDuration,
 * deferredDuration and dragComplete. While the room finder is shown, a duration that fails the
 * 30-minute check is kept in deferredDuration and the item holds a rounded-up length. The real
 * value is written back on save, which also tags the item with OMLSet so the unforced trim and
 * agenda fill are skipped later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using TelmeLix.Appointment.Helpers;
using TelmeLix.Appointment.Utilities;
using TelmeLix.Common;
using TelmeLix.Extensions;
using TelmeLix.Models;
using TelmeLix.VSTO;
using TelmeLix.Views;
using TelmeLix.WinApi;
using TelmeLix.WinApi.Imports;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Word;
using Exception = System.Exception;
using Inspector = Microsoft.Office.Interop.Outlook.Inspector;

namespace TelmeLix.Appointment
{
    public partial class AppointmentWindow : VSTO.AppointmentWindow
    {
        private static Settings Settings => Globals.ThisAddIn.Settings;
        private static RegistrationEnum Registration => Globals.ThisAddIn.Registration;
        /// <summary>
        /// Set to false only in Inspector_Close.
        /// </summary>
        public bool Available { get; private set; }

        private readonly string roomFinderTitle;
        private readonly Popupmenu popupmenu;
        /// <summary>
        /// Real duration in minutes while the item holds a length rounded up to the next 30-minute
        /// mark for the room finder; null when nothing is pending.
        /// </summary>
        private int? deferredDuration;
        /// <summary>
        /// Start recorded at the last Duration change; AdjustDuration compares it to tell a resize
        /// that kept the same start.
        /// </summary>
        private DateTime previousDurationStarttime;
        /// <summary>
        /// Last known duration, preferring the deferred value; AdjustDuration derives remain and
        /// previousSteps from it.
        /// </summary>
        private int previousDuration;
        private DateTime initialStart;
        private ToolTip toolTip1 = new ToolTip();
        /// <summary>
        /// Items created more than two seconds before this moment count as existing ones and are
        /// not trimmed or given an agenda unless forced.
        /// </summary>
        private DateTime inspectorLoaded;
        /// <summary>
        /// Set by a drag or UI time change and cleared by the timer after 100 ms, so only a
        /// Duration change arriving inside that window is treated as user-driven.
        /// </summary>
        private bool dragComplete;
        private readonly System.Windows.Forms.Timer uiTimeChangedTimer;
        /// <summary>
        /// Popup helpers keyed by child window handle, so a handle never gets a second popup;
        /// entries are removed in Popup_Closed.
        /// </summary>
        private Dictionary<IntPtr, AppointmentPopup> popups = new Dictionary<IntPtr, AppointmentPopup>();
        private AppointmentScheduler scheduler;

        public AppointmentWindow(AppointmentItem appointment, Inspector inspector) : base(appointment, inspector)
        {
            inspectorLoaded = DateTime.Now;

            uiTimeChangedTimer = new System.Windows.Forms.Timer { Interval = 100 };
            uiTimeChangedTimer.Tick += UiTimeChangedTimer_Tick;

            roomFinderTitle = Inspector.CommandBars.GetLabelMso("RoomFinder");
            string roomFinderDescription = Inspector.CommandBars.GetScreentipMso("RoomFinder");
            string roomFinderSupertip = Inspector.CommandBars.GetSupertipMso("RoomFinder");
            // The popup menu must exist before the menu reloads and the PageChange call below,
            // which use it.
            popupmenu = new Popupmenu(EndTimeMenuClick, StartTimeMenuClick, this) { Name = "AppointmentForm" };
            InitSystemEvents();
            popupmenu.ReloadEndTimeMenu(Appointment.Start, Appointment.End);
            popupmenu.ReloadStartTimeMenu(Appointment.Start, Appointment.End);
            PageChange("welcome", Handle);
            initialStart = Appointment.Start;
            // previousDuration is captured before AdjustDuration, which reads it to compute the
            // remainder to the next Interval step.
            previousDuration = Appointment.Duration;
            AdjustDuration();

            OpenChildWindow += AppointmentWindow_OpenChildWindow;
            CloseChildWindow += AppointmentWindow_CloseChildWindow;
            FirstActivating += AppointmentWindow_FirstActivating;
            RoomFinderChanged += AppointmentWindow_RoomFinderChanged;
            TimeChangedViaUi += AppointmentWindow_TimeChangedViaUi;
        }

        private void AppointmentWindow_RoomFinderChanged(object sender, RoomFinderChangedArgs e)
        {
            // Showing the room finder with a duration that fails the 30-minute check defers it, so
            // 50 minutes is remembered while the item gets 60; hiding the room finder applies the
            // remembered value.
            if (e.Visible && !Appointment.Duration.IsMod(30))
            {
                SetDeferredDuration(Appointment.Duration);
            }
            else if (!e.Visible && deferredDuration.HasValue)
            {
                SetDuration(deferredDuration.Value);
            }
        }

        private void AppointmentWindow_CloseChildWindow(object sender, CloseSubWindowArgs e)
        {
            // StateObject is the duration that OpenChildWindow stored for a child window that was
            // not a recognized form.
            var initialDuration = (int)e.StateObject;
            Trace.TraceInformation($"Closed window again {e.Name} with new duration {Appointment.Duration}");
            // A duration changed while the dialog was open gets a forced trim.
            if (initialDuration != Appointment.Duration)
            {
                AdjustDuration(true);
            }
        }

        private void AppointmentWindow_OpenChildWindow(object sender, OpenSubWindowArgs e)
        {
            // A recognized form gets one AppointmentPopup per handle; any other child window has
            // the current duration stored and its close tracked, so CloseChildWindow can tell
            // whether the dialog changed the duration.
            if (e.Handle.CheckForForm(out List<WindowInfo> controls))
            {
                string formName = e.Name;
                if (!popups.ContainsKey(e.Handle))
                {
                    var popup = new AppointmentPopup(e.Handle, Appointment, controls, formName);
                    popups.Add(e.Handle, popup);
                    popup.Closed += Popup_Closed;
                }
                Trace.TraceInformation($"Found form: {formName}");
            }
            else
            {
                e.StateObject = Appointment.Duration;
                e.TrackClose = true;
            }
        }

        private async void SetAgenda(bool force = false)
        {
            try
            {
                // Only meetings with an empty body qualify, and unless forced only new items: no
                // OMLSet tag and created no earlier than two seconds before the inspector loaded.
                if (Appointment.MeetingStatus == OlMeetingStatus.olMeeting
                    && string.IsNullOrWhiteSpace(Appointment.Body)
                    && (force
                        || Appointment.ItemProperties["OMLSet"] == null &&
                        Appointment.CreationTime >= inspectorLoaded.AddSeconds(-2)))
                {
                    var agenda = await Agenda.GetAgenda(Settings);
                    if (agenda != null)
                    {
                        Trace.TraceInformation("Loaded agenda information");
                        // A non-text agenda is inserted as a file at the first paragraph when Word
                        // is the editor, otherwise as RTF; failures are traced and logged and do
                        // not stop the method.
                        if (agenda.Type != AgendaType.Txt)
                        {
                            Trace.TraceInformation($" - is {agenda.Type}");
                            try
                            {
                                if (Inspector.IsWordMail())
                                {
                                    Trace.TraceInformation(" - is wordeditor");
                                    Document doc = Inspector.WordEditor;
                                    Range range = doc.Paragraphs.First.Range;
                                    range.InsertFile(agenda.Filename, Type.Missing, Type.Missing, false, false);
                                }
                                else
                                {
                                    Appointment.RTFBody = agenda.ToRtf();
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.TraceError(ex.ToString());
                                await Globals.ThisAddIn.LogEvent(ex, ElmahHandler.Severity.Error);
                            }
                        }
                        else
                        {
                            Appointment.Body = agenda.ToText();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }

        /// <summary>
        /// Trims the duration by Settings.Time, or by Settings.Time2 when it exceeds Time2L, first
        /// rounding to Interval steps when Interval is not 30. force skips the new-item check; byUi
        /// marks a user resize and enables the extra early exits and the step override.
        /// </summary>
        private void AdjustDuration(bool force = false, bool byUi = false)
        {
            if (!force && (Appointment.ItemProperties["OMLSet"] != null ||
                           Appointment.CreationTime < inspectorLoaded.AddSeconds(-2)))
            {
                return;
            }
            if (Appointment.AllDayEvent)
            {
                return;
            }
            // Items whose duration or start minute fails the 30-minute check are left alone.
            if (!Appointment.Duration.IsMod(30) || !Appointment.Start.Minute.IsMod(30))
            {
                return;
            }
            // A UI change that left the duration unchanged needs no trim.
            if (byUi && previousDuration == Appointment.Duration)
            {
                return;
            }

            // remain counts the minutes from previousDuration up to the next Interval multiple,
            // and is 0 when it already sits on one. With Interval 15, a previous 50 gives 15 - 5 =
            // 10, and a previous 45 gives 15, which is reset to 0.
            int remain = Settings.Interval - previousDuration % Settings.Interval;
            if (remain == Settings.Interval)
            {
                remain = 0;
            }

            // With Interval 30, a user resize that starts from a previous length on an Interval
            // multiple is kept as it is.
            if (byUi && Settings.Interval == 30 && remain == 0)
            {
                return;
            }

            var duration = Appointment.Duration;

            if (Settings.Interval != 30)
            {
                // Rebuilds the duration in Interval steps. With Interval 15 and duration 60, steps
                // is floor(30/15)+1 = 3, so duration becomes 45 before the shortening.
                int previousSteps = (previousDuration + remain) / Settings.Interval;
                int currentSteps = Appointment.Duration / Settings.Interval;
                int steps = Appointment.Duration <= 30 ? 1 : (int)Math.Floor((double)(Appointment.Duration - 30) / Settings.Interval) + 1;

                // When the user lengthened an item at the same start, steps moves one past the
                // previous length so the new length is not snapped back below it.
                if (byUi && previousDurationStarttime == Appointment.Start && previousSteps >= steps && previousSteps < currentSteps)
                {
                    steps = previousSteps + 1;
                }
                // Example: Interval 15, previous 75, dragged to 90 at the same start.
                // previousSteps is 5, currentSteps is 6 and steps is 5, so steps becomes 6 and the
                // duration is 90 before trimming.
                duration = steps * Settings.Interval;
            }

            if (Settings.RemoveFromBeginning)
            {
                // The start moves by the same minutes that are cut from the duration below.
                Appointment.Start = Appointment.Start.AddMinutes(Appointment.Duration <= Settings.Time2L ? Settings.Time : Settings.Time2);
            }
            // The threshold reads the current Duration; with Interval 30 and Time 5, a 60-minute
            // item at or below Time2L becomes 55.
            if (Appointment.Duration <= Settings.Time2L)
            {
                SetDuration(duration - Settings.Time);
            }
            else
            {
                SetDuration(duration - Settings.Time2);
            }
        }

        /// <summary>
        /// Menu item Tags carry minutes as a boxed int, and the start moves by that many minutes.
        /// </summary>
        private void StartTimeMenuClick(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem item)
            {
                Appointment.Start = Appointment.Start.AddMinutes((int)item.Tag);
            }
        }

        /// <summary>
        /// Goes through SetDuration so the room finder rule still applies.
        /// </summary>
        private void EndTimeMenuClick(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem item)
            {
                SetDuration((int)item.Tag);
            }
        }

        /// <summary>
        /// While the room finder is shown, a length that fails the 30-minute check is deferred;
        /// otherwise it is applied and any pending deferred value is dropped.
        /// </summary>
        private void SetDuration(int duration)
        {
            if (RoomFinderVisible && !duration.IsMod(30))
            {
                SetDeferredDuration(duration);
            }
            else
            {
                Appointment.Duration = duration;
                deferredDuration = null;
            }
        }

        /// <summary>
        /// Stores the real duration and gives the item the next 30-minute mark above it, so 50
        /// becomes 60 and 25 becomes 30, then shows the real end time in the form.
        /// </summary>
        private void SetDeferredDuration(int duration)
        {
            deferredDuration = duration;
            Appointment.Duration = duration + (30 - duration % 30);
            PaintDeferredDuration(duration);
            previousDuration = duration;
        }

        /// <summary>
        /// Writes the start plus the deferred minutes into the end time control with WM_SETTEXT, so
        /// the field shows the intended end while the item holds the rounded one.
        /// </summary>
        private void PaintDeferredDuration(int duration)
        {
            IntPtr endTime = popupmenu.CurrentForm.EndTime;
            WindowApi.SendMessage(endTime, WindowApi.WindowsMessages.WM_SETTEXT, 0, Appointment.Start.AddMinutes(duration).ToShortTimeString());
        }

        /// <summary>
        /// Stops the popup's menu from listening and forgets its handle, so a later window with
        /// that handle gets a fresh popup.
        /// </summary>
        private void Popup_Closed(object sender, EventArgs e)
        {
            if (sender is AppointmentPopup popup)
            {
                Trace.TraceInformation($"Popup closed: {popup.popupmenu.Name}");
                popup.popupmenu.StopListen();
                popups.Remove(popup.Handle);
            }
        }

        private void Inspector_PageChange(ref string ActivePageName)
        {
            PageChange(ActivePageName, Handle);
        }

        /// <summary>
        /// The OMLSet tag makes later openings skip the unforced trim and agenda fill; a pending
        /// deferred duration is written back before the save.
        /// </summary>
        private void Appointment_Write(ref bool Cancel)
        {
            Appointment.UserProperties.Add("OMLSet", OlUserPropertyType.olText, Type.Missing, Type.Missing);
            if (deferredDuration != null)
            {
                Appointment.Duration = deferredDuration.Value;
            }
        }

        /// <summary>
        /// A scheduler drag and a UI time change both open the 100 ms window in which the next
        /// Duration change counts as user-driven.
        /// </summary>
        private void Scheduler_DragComplete(object sender, EventArgs e)
        {
            dragComplete = true;
            uiTimeChangedTimer.Restart();
        }

        private void AppointmentWindow_TimeChangedViaUi(object sender, System.EventArgs e)
        {
            dragComplete = true;
            uiTimeChangedTimer.Restart();
        }

        private void UiTimeChangedTimer_Tick(object sender, EventArgs e)
        {
            uiTimeChangedTimer.Stop();
            dragComplete = false;
        }

        private void Appointment_PropertyChange(string Name)
        {
            Trace.TraceInformation($"Changing {Name}");
            // A new start rebuilds both menus, which are built from the current start and end.
            if (Name == "Start")
            {
                popupmenu.ReloadEndTimeMenu(Appointment.Start, Appointment.End);
                popupmenu.ReloadStartTimeMenu(Appointment.Start, Appointment.End);
            }
            if (Name == "Duration")
            {
                // A Duration change right after a drag or UI edit gets a forced UI-mode trim and
                // consumes the flag. Any other change that no longer equals the rounded deferred
                // value drops the deferred value; when deferredDuration is already null the
                // comparison is unequal and it simply stays null.
                if (dragComplete)
                {
                    AdjustDuration(true, true);
                    dragComplete = false;
                }
                else if (Appointment.Duration != deferredDuration + (30 - deferredDuration % 30))
                {
                    deferredDuration = null;
                }
                // Refreshed after any adjustment, so the next UI change compares against this
                // length and start.
                if (previousDuration != (deferredDuration ?? Appointment.Duration))
                {
                    previousDuration = deferredDuration ?? Appointment.Duration;
                }
                previousDurationStarttime = Appointment.Start;
            }
            // Any end-related change repaints the deferred end time in the field.
            if (Name.Contains("End") && deferredDuration != null)
            {
                PaintDeferredDuration(deferredDuration.Value);
            }
            // Turning an appointment into a meeting forces the agenda fill, which still requires
            // an empty body.
            if (Name == "MeetingStatus" && Appointment.MeetingStatus == OlMeetingStatus.olMeeting)
            {
                SetAgenda(true);
            }
        }

        private void Inspector_Deactivate()
        {
            popupmenu.StopListen();
        }

        private void AppointmentWindow_FirstActivating(object sender, EventArgs e)
        {
            SetAgenda();
        }

        private void Inspector_Activate()
        {
            popupmenu.StartListen();
        }

        /// <summary>
        /// Stops listening, releases the scheduler hook and marks the window unavailable.
        /// </summary>
        private void Inspector_Close()
        {
            Inspector_Deactivate();
            if (scheduler != null)
            {
                scheduler.ReleaseHandle();
                scheduler = null;
            }
            Available = false;
        }

        /// <summary>
        /// Loads the form's controls through the popup menu and returns false when that fails. The
        /// scheduler hook is replaced only when control 4720 has a different handle, and the old
        /// one is released first, so repeated page changes do not stack DragComplete handlers.
        /// </summary>
        private bool PageChange(string ActivePageName, IntPtr handle)
        {
            if (popupmenu.LoadForm(handle, out List<WindowInfo> controls))
            {
                if (controls.TryFindControl(4720, out WindowInfo calControl))
                {
                    if (scheduler?.Handle != calControl.Handle)
                    {
                        scheduler?.ReleaseHandle();
                        scheduler = new AppointmentScheduler(calControl.Handle);
                        scheduler.DragComplete += Scheduler_DragComplete;
                    }
                }
                return true;
            }
            return false;
        }
    }
}
