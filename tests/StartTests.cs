/*
 * Checks start-up. The registry names the fixture's settings file, settings from it are loaded and
 * a trial is running. A separate example process, with an item opened before its add-in loads,
 * still gets the add-in's end menu. Both tests end by writing back the empty settings the shared
 * fixture expects.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using TelmeLix.Models;
using Xunit;

namespace TelmeLix.Tests
{
	[Collection("Outlook")]
	public class StartTests
	{
		readonly HostFixture fixture;
		public StartTests(HostFixture fixture) => this.fixture = fixture;

		[Fact]
		public void StartReadsTheFileTheRegistryNamesAndStartsTheTrial()
		{
			Assert.Equal(RegistrationEnum.Trial, fixture.AddIn.Registration);
			using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LorreLia\Oml"))
				Assert.Equal(fixture.ConfigFile, (string)key.GetValue("configurationFile"));
			fixture.Reload("Time=7\nCount=4\nMenuType=Grouped\nDebug=1");
			Assert.Equal(7, fixture.AddIn.Settings.Time);
			Assert.Equal(Settings.MenuTypeEnum.Grouped, fixture.AddIn.Settings.MenuType);
			// A second start reads the stored trial back.
			fixture.Await(() => fixture.AddIn.CheckLicense());
			Assert.Equal(RegistrationEnum.Trial, fixture.AddIn.Registration);
			fixture.Reload("");
		}

		[Fact]
		public void AnInspectorOpenBeforeTheLoadGetsTheAddInsEndMenu()
		{
			// The example as a user starts it, with an item open before the add-in loads (an own
			// registry: a new user).
			fixture.WriteConfig("CloudSettings=false");
			// Runs the example under the same runtime executable as this test process, as the
			// fixture does for the services. --open opens the item before the add-in loads.
			var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, $"\"{Path.Combine(HostFixture.Bin, "Example.exe")}\" --config \"{fixture.ConfigFile}\" --open \"new appointment 09:00 30\"")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			// Points the child at a fresh folder under the fixture's directory.
			start.EnvironmentVariables["HOME"] = Path.Combine(fixture.Dir, "new-user");
			using (var example = Process.Start(start))
			{
				example.StandardInput.WriteLine("click end");
				// Closing input ends the command stream so the example can exit. The 60 second
				// wait keeps a hung child from stalling the run.
				example.StandardInput.Close();
				Assert.True(example.WaitForExit(60000));
				// Alpha 0 shows that the add-in's list took over this inspector.
				Assert.Contains("time list shown, alpha 0 (transparent)", example.StandardOutput.ReadToEnd());
			}
			// The child read this file, and the fixture's add-in still reads it, so its lines go
			// back to empty.
			fixture.WriteConfig("");
		}
	}
}
