using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TelmeLix.Appointment;
using TelmeLix.Appointment.Helpers;
using Xunit;

namespace TelmeLix.Tests
{
	[Collection("Outlook")]
	public class AppointmentTests
	{
		readonly HostFixture fixture;
		public AppointmentTests(HostFixture fixture) => this.fixture = fixture;

		internal const string Defaults = "CloudSettings=false\n";

		/// <summary>Carries out the actions in turn and returns what Outlook printed.</summary>
		internal string Do(params string[] lines) => string.Concat(lines.Select(fixture.Host.Send));

		internal AppointmentWindow Window => fixture.Call(() => fixture.AddIn.Windows.Last());

		internal Popupmenu Popup => HostFixture.Field<Popupmenu>(Window, "popupmenu");

		internal int Duration => fixture.Host.Current.Item.Duration;

		internal bool Shown(string which)
		{
			var menu = fixture.Menu(which);
			return fixture.Call(() => menu.Visible);
		}

		/// <summary>Clicks an entry of the add-in's menu (or of its groups) on the UI thread, as a mouse pick does.</summary>
		internal string Pick(string which, string text)
		{
			var menu = fixture.Menu(which);
			var mark = fixture.Output.ToString().Length;
			fixture.Call(() =>
			{
				menu.Items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(i.DropDownItems.OfType<ToolStripMenuItem>())).First(i => i.Text == text).PerformClick();
				fixture.Host.Settle(300);
				return true;
			});
			return fixture.Output.ToString().Substring(mark);
		}

		[Fact]
		public void NewAppointmentIsShortened()
		{
			fixture.Reload(Defaults);
			Assert.Contains("times 09:00 - 09:25 (25 minutes)", Do("new appointment 09:00 30", "close"));
			Assert.Contains("times 09:00 - 10:20 (80 minutes)", Do("new appointment 09:00 90", "close"));
			foreach (var kept in new[] { "saved 09:00 30", "new appointment 09:00 30 allday", "new appointment 09:15 30" })
				Assert.DoesNotContain("PropertyChange", Do(kept, "close"));
			fixture.Reload(Defaults + "RemoveFromBeginning=true");
			Assert.Contains("times 09:05 - 09:30 (25 minutes)", Do("new appointment 09:00 30", "close"));
			Assert.Contains("times 09:10 - 10:30 (80 minutes)", Do("new appointment 09:00 90", "close"));
			fixture.Reload("");
		}

		[Fact]
		public void ClickingTheEndButtonShowsTheMenuInPlaceOfOutlooksList()
		{
			fixture.Reload(Defaults + "CustomDurations=45:Planning%20session&20:Stand-up");
			Do("new appointment 09:00 30");
			Assert.Contains("time list shown, alpha 0 (transparent)", Do("click end"));
			var menu = fixture.Menu("end");
			Assert.True(Shown("end"));
			Assert.Equal(new[] { "Original", "Specials", "  09:20", "  09:45", "09:00", "09:25", "09:50", "10:20" }, HostFixture.Entries(menu).Take(8));
			Assert.Equal(new[] { "13:50", "Settings", "Purchase TelmeLix" }, HostFixture.Entries(menu).Skip(14));
			Assert.Contains("PropertyChange Duration = 80", Pick("end", "10:20"));
			Pick("end", "09:45");
			Assert.Equal(45, Duration);
			Do("escape", "close");

			// Grouped: groups of MenuTypeGrouping hours; Scrolled: the height is capped.
			fixture.Reload(Defaults + "MenuType=Grouped\nMenuTypeGrouping=2\nCount=6");
			Do("new appointment 09:00 30");
			Assert.Equal(new[] { "Original", "09:00 - 11:00", "  09:00", "  09:25", "  09:50", "  10:20", "  10:50", "11:30 - 13:30", "  11:20", "  11:50", "Settings", "Purchase TelmeLix" },
				HostFixture.Entries(fixture.Menu("end")));
			Do("click end");
			Pick("end", "11:20");
			Assert.Equal(140, Duration);
			Do("escape", "close");
			fixture.Reload(Defaults + "MenuType=Scrolled");
			Do("new appointment 09:00 30");
			Assert.Equal(new System.Drawing.Size(1500, 500), fixture.Menu("end").MaximumSize);
			Do("close");

			// With RemoveFromBeginning the start button has its menu; a pick moves the start.
			fixture.Reload(Defaults + "RemoveFromBeginning=true");
			Do("new appointment 09:00 30");
			Assert.Contains("time list shown, alpha 0 (transparent)", Do("click start"));
			Assert.True(Shown("start"));
			Assert.Contains("PropertyChange Start = 08:35", Pick("start", "08:35"));
			Assert.Equal(25, Duration);
			Do("escape", "close");
			fixture.Reload("");
		}

		[Fact]
		public void OriginalGivesOutlooksListBackOnce()
		{
			fixture.Reload(Defaults);
			Do("new appointment 09:00 30", "click end");
			// Made transparent a second time, as a change of level does, the list stays layered.
			var list = HostFixture.Field<HashSet<IntPtr>>(Popup, "endtimePopups").Single();
			fixture.Call(() => { WinApi.Windows.SetWindowTransparency(list, 0); return 0; });
			// The mouse going down in the menu takes the focus from Outlook's list, which closes.
			Assert.Contains("time list closed, alpha 0", Do("escape"));
			var said = Pick("end", "Original");
			Assert.Contains("time list shown, alpha 255", said);
			Assert.False(Shown("end"));
			said = Do("list 10:00");
			Assert.Contains("PropertyChange End = 10:00", said);
			Assert.Contains("time list closed, alpha 0", said);
			Assert.Contains("alpha 0 (transparent)", Do("click end"));
			Assert.True(Shown("end"));
			Do("escape", "click end", "escape");
			Pick("end", "Original");
			Assert.Contains("time list closed, alpha 0", Do("escape"));
			Assert.Contains("alpha 0 (transparent)", Do("click end", "escape", "close"));
			fixture.Reload("");
		}

		[Fact]
		public void SettingsInTheMenuOpensTheSettingsDialog()
		{
			Form opened = null;
			fixture.Host.DialogOpened = f => { opened = f; f.Close(); };
			Do("new appointment 09:00 30", "click end");
			Pick("end", "Settings");
			fixture.Host.DialogOpened = null;
			Assert.IsType<OptionsView>(opened);
			Do("escape", "close");
		}

		[Fact]
		public void DragIsShortenedAgainAndAPageChangeLoadsTheNewPage()
		{
			fixture.Reload(Defaults);
			Do("new appointment 09:00 30");
			Assert.Contains("times 09:00 - 09:55 (55 minutes)", Do("drag 60"));
			Do("page Scheduling");
			var page = fixture.Host.Current.Page;
			Assert.Equal(page.EndButton, Popup.CurrentForm.EndTimeButton);
			Assert.Contains("times 09:00 - 10:20 (80 minutes)", Do("drag 90"));
			Assert.Contains("alpha 0 (transparent)", Do("click end"));
			Assert.True(Shown("end"));
			Pick("end", "09:50");
			Assert.Equal(50, Duration);
			Do("escape", "close");
			fixture.Reload("");
		}

		[Fact]
		public void SavingMarksTheItemAndClosingDiscardsAnUnchangedOne()
		{
			fixture.Reload(Defaults);
			Do("new appointment 09:00 30", "set duration 60");
			Assert.Contains("saved; OMLSet set, duration 60", Do("save"));
			Do("close");
			// Reopened: not shortened again; a counted change leaves it to Outlook, none discards it.
			Assert.DoesNotContain("PropertyChange", Do("reopen"));
			Assert.Contains("left to Outlook", Do("set location Room 1", "close"));
			Assert.Contains("the add-in discarded the item", Do("reopen", "close"));
			fixture.Reload("");
		}

		[Fact]
		public void AdjustDurationRules()
		{
			fixture.Reload(Defaults + "Interval=15");
			Assert.Contains("(40 minutes)", Do("new appointment 09:00 60"));
			// Lengthened by a drag at the same start: one Interval step past the previous length, then shortened.
			Assert.Contains("(110 minutes)", Do("set duration 100", "drag 120"));
			// A UI change that leaves the duration as it was does not shorten it again; a forced one does.
			Do("set duration 90");
			Adjust(true);
			Assert.Equal(90, Duration);
			Adjust(false);
			Assert.Equal(65, Duration);
			Do("close");
			// Interval 30: a UI change from a multiple of 30 is not shortened.
			fixture.Reload(Defaults);
			Assert.Contains("(90 minutes)", Do("new appointment 09:00 30", "set duration 60", "drag 90", "close"));
			fixture.Reload("");
		}

		void Adjust(bool byUi) => fixture.Call(() => typeof(AppointmentWindow).GetMethod("AdjustDuration", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(fixture.AddIn.Windows.Last(), new object[] { true, byUi }));
	}
}
