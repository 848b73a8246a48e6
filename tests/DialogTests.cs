/*
 * Drives the shared host with text commands and checks the times and durations in its replies. The
 * first test opens a recurrence dialog and checks that it gets its own end time menu, that a pick
 * lands in the dialog and not in the inspector, and that the popup is dropped when the dialog
 * closes. The second checks that a duration changed in a dialog is shortened on close. The third
 * checks which property changes mark the item dirty. The setting tests load CloudSettings=false
 * first and end with Reload("") so later tests see the defaults again.
 */
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using TelmeLix.Appointment.Helpers;
using Xunit;

namespace TelmeLix.Tests
{
	/// <summary>
	/// Shares the one HostFixture with the other classes in this collection, so these tests never
	/// run alongside them.
	/// </summary>
	[Collection("Outlook")]
	public class DialogTests
	{
		readonly HostFixture fixture;
		public DialogTests(HostFixture fixture) => this.fixture = fixture;

		string Send(string line) => fixture.Host.Send(line);

		[Fact]
		public void ADialogWithTheTimeFormGetsItsOwnMenusThatWriteIntoIt()
		{
			// Without cloud settings the defaults apply, so a 30 minute item at 09:00 shows as
			// 09:00 - 09:25.
			fixture.Reload("CloudSettings=false");
			Send("new appointment 09:00 30");
			// Another inspector closed first takes none of this one's handlers with it.
			Send("new appointment 10:00 30");
			Send("close");
			Send("dialog recurrence");
			// "popups" is private, so it is read by reflection on the UI thread; Last() is the
			// window of the inspector still open.
			var popups = fixture.Call(() => HostFixture.Field<IDictionary>(fixture.AddIn.Windows.Last(), "popups"));
			// Single() also asserts that the dialog made exactly one popup.
			var menu = fixture.Call(() => HostFixture.Field<ContextMenuStrip>(popups.Values.Cast<AppointmentPopup>().Single().popupmenu, "endtimeMenu"));
			Assert.Contains("time list shown, alpha 0", Send("click end dialog"));
			Assert.True(fixture.Call(() => menu.Visible));
			// Tag holds the entry's minutes, so 50 from the 09:00 start gives the 09:50 asserted
			// below. Call needs a result, hence the 0.
			fixture.Call(() => { menu.Items.OfType<ToolStripMenuItem>().First(i => i.Tag as int? == 50).PerformClick(); return 0; });
			// "wait 0" lets the work the click posted run and returns the output it wrote.
			var picked = Send("wait 0");
			Assert.Contains("dialog times 09:00 - 09:50", picked);
			// The inspector itself keeps 09:00 - 09:25: the pick wrote only into the dialog.
			Assert.Contains("times 09:00 - 09:25 (25 minutes)", picked);
			Send("dialog close");
			Assert.Equal(0, fixture.Call(() => popups.Count));
			Send("close");
			fixture.Reload("");
		}

		[Fact]
		public void ADialogThatChangesTheDurationHasItShortenedWhenItCloses()
		{
			fixture.Reload("CloudSettings=false");
			Send("new appointment 09:00 30");
			Send("dialog other");
			Send("dialog duration 60");
			// The dialog's 60 minutes come back as 55, the same five minutes taken off as 30 to
			// 25.
			Assert.Contains("times 09:00 - 09:55 (55 minutes)", Send("dialog close"));
			Send("set duration 90");
			Send("dialog other");
			// A duration set outside the dialog, untouched by it, stays 90 on close.
			Assert.Contains("(90 minutes)", Send("dialog close"));
			Send("close");
			fixture.Reload("");
		}

		[Fact]
		public void BlankingAndTheFirstRequiredAttendeesChangeDoNotMakeTheItemDirty()
		{
			bool Dirty() => fixture.Call(() => fixture.AddIn.Windows.Last().Dirty);
			// "saved" opens an item that is already saved, so it starts clean.
			Send("saved 09:00 30");
			Assert.False(Dirty());
			foreach (var line in new[] { "set optional b", "set location Room 1", "set resources Beamer" })
				Send(line);
			Assert.True(Dirty());
			Send("close");
			Send("reopen");
			foreach (var line in new[] { "set optional", "set location", "set resources", "set required a" })
				Send(line);
			// Blanking three fields and the first required attendees change left it clean, so
			// close discards it.
			Assert.Contains("closed: the add-in discarded the item", Send("close"));
			Send("reopen");
			Send("set required c");
			Assert.False(Dirty());
			Send("set required d");
			// Only the second change of required attendees marks it dirty.
			Assert.True(Dirty());
			Send("close");
			Send("reopen");
			Send("set location Room 2");
			Assert.True(Dirty());
			Send("close");
		}
	}
}
