/*
 * Checks the entries that Popupmenu builds for the end and start time menus under different
 * settings, and FindControl choosing the visible one of several child windows with the same
 * control id. Menu loads AppointmentTests.Defaults plus the test's lines and builds an ownerless
 * Popupmenu on the UI thread. It then reloads one menu for a 30 minute item and flattens it with
 * HostFixture.Entries, so each assertion reads like the menu a user sees. Each test ends with
 * Reload("") to hand the defaults back to the shared fixture.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TelmeLix.Appointment.Helpers;
using TelmeLix.Appointment.Utilities;
using TelmeLix.WinApi;
using Xunit;

namespace TelmeLix.Tests
{
	[Collection("Outlook")]
	public class MenuRuleTests
	{
		readonly HostFixture fixture;
		public MenuRuleTests(HostFixture fixture) => this.fixture = fixture;

		/// <summary>
		/// Called with 0 to hide and 5 to show the inspector window.
		/// </summary>
		[DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);

		/// <summary>The entries ReloadTimeMenu makes for a 30 minute item at the start (no owner: no Settings or Purchase).</summary>
		string[] Menu(string which, string settings, string start = "09:00")
		{
			fixture.Reload(AppointmentTests.Defaults + settings);
			return fixture.Call(() =>
			{
				var menu = new Popupmenu(null, null, null);
				var at = DateTime.Today.Add(TimeSpan.Parse(start));
				if (which == "end")
					menu.ReloadEndTimeMenu(at, at.AddMinutes(30));
				else
					menu.ReloadStartTimeMenu(at, at.AddMinutes(30));
				// Entries puts a submenu's items after it, indented by two spaces, and drops
				// entries with empty text.
				return HostFixture.Entries(HostFixture.Field<ContextMenuStrip>(menu, which + "timeMenu"));
			});
		}

		[Fact]
		public void EndMenuEntries()
		{
			// Time off below Time2L, Time2 from Time2L on; the zero-length entry.
			Assert.Equal(new[] { "Original", "09:00", "09:25", "09:50", "10:20" }, Menu("end", "Count=3"));
			// HideZeroLength removes the 09:00 entry, and IncludeFull adds 09:30 and 10:00.
			Assert.Equal(new[] { "Original", "09:25", "09:30", "09:50", "10:00" }, Menu("end", "Count=2\nHideZeroLength=true\nIncludeFull=true"));
			// DisableOriginal removes the leading "Original" entry.
			Assert.Equal(new[] { "09:00", "09:25" }, Menu("end", "Count=1\nDisableOriginal=true"));
			const string custom = "Count=2\nHideZeroLength=true\nCustomDurations=45:Planning%20session&20:Stand-up\n";
			// Without the custom durations menu, 20 and 45 are merged in time order with the
			// counted entries.
			Assert.Equal(new[] { "Original", "09:20", "09:25", "09:45", "09:50" }, Menu("end", custom + "CustomDurationsMenu=false"));
			// With it, they move under a "Specials" entry ahead of the counted ones.
			Assert.Equal(new[] { "Original", "Specials", "  09:20", "  09:45", "09:25", "09:50" }, Menu("end", custom + "CustomDurationsMenu=true"));
			fixture.Reload("");
		}

		[Fact]
		public void StartMenuEntries()
		{
			// Half the Count before and after the start, Time added (Time2 from Time2L on).
			Assert.Equal(new[] { "Original", "08:05", "08:35", "09:05", "09:35", "10:10" }, Menu("start", "Count=4\nRemoveFromBeginning=true"));
			// Counted from the half hour before the start.
			Assert.Equal(new[] { "Original", "09:35", "09:50", "10:05", "10:20", "10:35" }, Menu("start", "Count=5\nInterval=15\nRemoveFromBeginning=true", "10:20"));
			// Without RemoveFromBeginning the start menu gets no entries at all.
			Assert.Empty(Menu("start", "Count=4"));
			fixture.Reload("");
		}

		[Fact]
		public void FindControlTakesTheVisibleOneOfSeveral()
		{
			fixture.Host.Send("new appointment 09:15 30");
			fixture.Host.Send("page Scheduling");
			var inspector = fixture.Host.Current;
			var children = fixture.Call(() => Windows.GetChildWindows(inspector.Window));
			// The Scheduling page holds two end time buttons with the same id, so id alone cannot
			// choose between them.
			Assert.Equal(2, children.Count(c => c.ControlId == Formpages.EndTimeButton));
			Assert.Equal(inspector.Page.EndButton, Windows.FindControl(children, Formpages.EndTimeButton).Handle);
			// The array form finds the same handle as the single id.
			Assert.Equal(inspector.Page.EndButton, Windows.FindControl(children, new[] { Formpages.EndTimeButton, 1 }).Handle);
			fixture.Call(() => ShowWindow(inspector.Window, 0));
			// With the whole inspector hidden, no candidate is visible and both forms give null.
			Assert.Null(Windows.FindControl(children, Formpages.EndTimeButton));
			Assert.Null(Windows.FindControl(children, new[] { Formpages.EndTimeButton, 1 }));
			// Shown again before closing, so the window is left as it was for later tests.
			fixture.Call(() => ShowWindow(inspector.Window, 5));
			fixture.Host.Send("close");
		}
	}
}
