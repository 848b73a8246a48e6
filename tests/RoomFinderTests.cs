using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TelmeLix.Appointment;
using Xunit;

namespace TelmeLix.Tests
{
	[Collection("Outlook")]
	public class RoomFinderTests
	{
		readonly HostFixture fixture;
		public RoomFinderTests(HostFixture fixture) => this.fixture = fixture;

		string Send(string line) => fixture.Host.Send(line);

		// Defaults without cloud settings: a new 09:00 meeting of 30 minutes is shortened to 25.
		AppointmentWindow Open(string settings = "")
		{
			fixture.Reload("CloudSettings=false\n" + settings);
			Assert.Contains("times 09:00 - 09:25 (25 minutes)", Send("new appointment 09:00 30"));
			return fixture.Call(() => fixture.AddIn.Windows.Last());
		}

		void Close()
		{
			Send("close");
			fixture.Reload("");
		}

		[Fact]
		public void ShowingTheRoomFinderRoundsTheDurationUntilItHidesOrTheItemIsSaved()
		{
			Open();
			var shown = Send("roomfinder show");
			Assert.Contains("Notice: The duration will be adjusted\", text 40 high, list at 60 below it, 260 high", shown);
			Assert.Contains("times 09:00 - 09:25 (30 minutes)", shown);
			Assert.Contains("text 40 high, list at 60 below it, 260 high", Send("roomfinder move"));
			Assert.Contains("times 09:00 - 09:25 (25 minutes)", Send("roomfinder hide"));
			// Shown again after a hide that kept its window: rounded again, and given back on the next hide.
			Assert.Contains("times 09:00 - 09:25 (30 minutes)", Send("roomfinder show"));
			Assert.Contains("times 09:00 - 09:25 (25 minutes)", Send("roomfinder hide"));
			Send("roomfinder close");
			Assert.Contains("times 09:00 - 09:25 (30 minutes)", Send("roomfinder show"));
			Assert.Contains("saved; OMLSet set, duration 25", Send("save"));
			Close();
		}

		[Fact]
		public void APickInTheRoomFinderIsShortenedAgainAndItsDestructionGivesTheRealDuration()
		{
			Open();
			Send("roomfinder show");
			Assert.Contains("times 10:00 - 10:55 (60 minutes)", Send("roomfinder pick 10:00 60"));
			Assert.Contains("times 10:00 - 10:55 (55 minutes)", Send("roomfinder close"));
			Close();
		}

		[Fact]
		public void TheDeferredDurationSurvivesItsOwnRoundingButNotOtherChanges()
		{
			var window = Open("IncludeFull=true");
			int? Deferred() => fixture.Call(() => HostFixture.Field<int?>(window, "deferredDuration"));
			string Pick(int minutes)
			{
				var menu = fixture.Menu("end");
				fixture.Call(() => { menu.Items.OfType<ToolStripMenuItem>().First(i => i.Tag as int? == minutes).PerformClick(); return 0; });
				return Send("wait 0");
			}
			Send("roomfinder show");
			Assert.Equal(25, Deferred());
			// Outlook repaints the end on each End change; the deferred end is written again.
			Assert.Contains("times 09:30 - 09:55 (30 minutes)", Send("set start 09:30"));
			Assert.Contains("times 09:30 - 10:20 (60 minutes)", Pick(50));
			Assert.Equal(50, Deferred());
			// On the grid a menu entry is set as it is, and the deferral is dropped.
			Assert.Contains("(30 minutes)", Pick(30));
			Assert.Null(Deferred());
			// Nothing sends SetDeferredDuration an exact multiple: it would go up a whole half hour.
			fixture.Call(() => typeof(AppointmentWindow).GetMethod("SetDeferredDuration", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { 30 }));
			Assert.Equal(60, fixture.Call(() => window.Appointment.Duration));
			Assert.Equal(30, Deferred());
			// A change from elsewhere drops the deferred value, so hiding keeps that change.
			Send("set duration 90");
			Assert.Null(Deferred());
			Assert.Contains("(90 minutes)", Send("roomfinder hide"));
			Close();
		}
	}
}
