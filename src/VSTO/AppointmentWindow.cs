/*
 * Wraps an open Outlook appointment inspector. It tracks whether the user has edited the
 * appointment, so that an untouched item can be discarded on close, and it watches the room finder
 * command bar. Both the inspector's command bar updates and the finder window's Closed event call
 * CheckRoomfinderVisibleChanged. That method compares the bar's current visibility with the last
 * recorded value and attaches a RoomFinderWindow to the bar's native window when the bar is shown.
 * Time changes made in the finder's list reach subscribers as TimeChangedViaUi.
 */
using System;
using System.Linq;
using TelmeLix.Common;
using TelmeLix.WinApi.Imports;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Exception=System.Exception;

namespace TelmeLix.VSTO
{
	public class RoomFinderChangedArgs: EventArgs
	{
		public bool Visible { get; set; }
	}


	/// <summary>
	/// Hooks into an open appointment window
	/// </summary>
    public class AppointmentWindow : InspectorWindow
	{
		#region Fields
		private CommandBar roomfinderBar;
		private CommandBars bars;
		private bool keepClean;
		private bool firstRequired;
		private RoomFinderWindow finderWindow;
		private bool currentFinderVisibility;
		/// <summary>
		/// Read once when the type is initialized. It is matched against both the CommandBar Name
		/// and the native bar window's title.
		/// </summary>
		private static readonly string roomfinderLocalName = LanguageManager.GetRoomFinderLocalName();
		#endregion Fields

		#region Properties
		public AppointmentItem Appointment { get; }

		/// <summary>
		/// False while the bar has not been found yet.
		/// </summary>
		public bool RoomFinderVisible => roomfinderBar?.Visible ?? false;

		public bool Dirty { get; private set; }

		#endregion Properties 

		public AppointmentWindow(AppointmentItem appointment, Inspector inspector) : base(inspector)
		{
			Appointment = appointment;
			bars = inspector.CommandBars;
			bars.OnUpdate += CommandBars_OnUpdate;
			Appointment.PropertyChange += Appointment_PropertyChange;
			Closing += AppointmentWindow_OnCloseRequested;
			// The first RequiredAttendees notification is not counted as an edit.
			firstRequired = true;
		}

		public event EventHandler<RoomFinderChangedArgs> RoomFinderChanged;

		#region Events
		public event EventHandler TimeChangedViaUi;

		private void CommandBars_OnUpdate()
		{
			CheckRoomfinderVisibleChanged();
		}

		/// <summary>
		/// A change marks the item Dirty unless keepClean is set, a blank value is written to
		/// OptionalAttendees, Location or Resources, or it is the first RequiredAttendees change.
		/// For example, Location set to "" leaves Dirty unchanged, while Location set to "Room 1"
		/// sets it.
		/// </summary>
		private void Appointment_PropertyChange(string Name)
		{
			if (!keepClean && (Name != nameof(Appointment.OptionalAttendees) || !String.IsNullOrWhiteSpace(Appointment.OptionalAttendees)) && 
				(Name != nameof(Appointment.Location) || !String.IsNullOrWhiteSpace(Appointment.Location)) && 
				(Name != nameof(Appointment.Resources) || !String.IsNullOrWhiteSpace(Appointment.Resources)) &&
				(Name != nameof(Appointment.RequiredAttendees) || !firstRequired))
				Dirty = true;

			// Cleared after the Dirty check, so only the very first RequiredAttendees change is
			// skipped.
			if (Name == nameof(Appointment.RequiredAttendees))
				firstRequired = false;
		}

		private void AppointmentWindow_OnCloseRequested(object sender, EventArgs e)
		{
			// An appointment with no counted edits is closed with olDiscard, so it is not saved.
			if (!Dirty)
				Appointment.Close(OlInspectorClose.olDiscard);
			roomfinderBar = null;

		}

		public void CheckRoomfinderVisibleChanged()
		{
			if(roomfinderBar == null)
			{
				// The lookup is retried on every call until a bar with the localized name exists.
				roomfinderBar = bars.Cast<CommandBar>().FirstOrDefault(c => c.Name == roomfinderLocalName);
			}
			var visible = RoomFinderVisible;

		    // Nothing to do if the bar is missing, it stays hidden, or it stays shown and is already
		    // hooked.
		    if (roomfinderBar == null || (!this.currentFinderVisibility && !visible) || (visible && this.currentFinderVisibility && this.finderWindow != null && this.finderWindow.Enabled))
				return;

		    if (visible)
		    {

		        if (this.finderWindow == null || !this.finderWindow.Enabled)
		        {
		            IntPtr finderPtr = IntPtr.Zero;
		            IntPtr dockPtr = IntPtr.Zero;
		            // Walks the MsoCommandBarDock children of the inspector one by one, passing
		            // the previous dock to continue the search. It looks in each dock for an
		            // MsoCommandBar titled with the localized name, and stops when the bar is
		            // found or no dock is left.
		            do
		            {
		                dockPtr = WindowApi.FindWindowEx(this.Handle, dockPtr, "MsoCommandBarDock", null);
		                if (dockPtr != IntPtr.Zero)
		                {
		                    finderPtr = WindowApi.FindWindowEx(dockPtr, IntPtr.Zero, "MsoCommandBar", roomfinderLocalName);
		                }
		            } while (finderPtr == IntPtr.Zero && dockPtr != IntPtr.Zero);

		            // When no window is found, finderWindow stays null or disabled, so the next
		            // update does not return early and retries the search.
		            if (finderPtr != IntPtr.Zero)
		            {
		                this.finderWindow = new RoomFinderWindow(finderPtr);
		                this.finderWindow.TimeChanged += this.FinderWindow_TimeChanged;
		                this.finderWindow.Closed += this.FinderWindow_Closed;
		            }
		        }
		    }
		    // Recording a hidden state too means later updates with the bar still hidden return
		    // early.
		    this.currentFinderVisibility = visible;
		    this.RoomFinderChanged?.Invoke(this, new RoomFinderChangedArgs {Visible = visible});
		}

		private void FinderWindow_TimeChanged(object sender, EventArgs e)
		{
			this.TimeChangedViaUi?.Invoke(sender, e);
		}

		private void FinderWindow_Closed(object sender, EventArgs e)
		{
			CheckRoomfinderVisibleChanged();
		}

		#endregion Events
	}
}
