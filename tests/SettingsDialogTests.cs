/*
 * Opens the settings dialog through the "ribbon" and "options" commands and works its controls
 * from a DialogOpened handler. Run installs that handler, sends the command and rethrows, after
 * Send returns, whatever the handler threw, so an assertion made inside a dialog fails the test.
 * Tests that change the configuration file named in the registry restore it in finally blocks with
 * OutlookHost.SetConfigurationFile and Reload(""), because the fixture is shared. EndMenu opens a
 * 09:00 item of 30 minutes and reads its end menu, which shows what the loaded settings did.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using TelmeLix.Example;
using TelmeLix.Models;
using Xunit;

namespace TelmeLix.Tests
{
	[Collection("Outlook")]
	public class SettingsDialogTests
	{
		readonly HostFixture fixture;
		public SettingsDialogTests(HostFixture fixture) => this.fixture = fixture;

		/// <summary>Carries out the action with a handler for each form it opens (the handler closes it).</summary>
		string Run(string action, Action<Form> onDialog)
		{
			// Holds the handler's exception, since it is thrown on the UI thread inside a dialog's
			// loop.
			Exception error = null;
			fixture.Host.DialogOpened = f =>
			{
				// A dialog left open fails the test instead of holding it forever.
				Task.Delay(30000).ContinueWith(_ => f.BeginInvoke(new Action(() => { if (f.Visible) f.Close(); })));
				// Closing the form on failure lets the modal loop, and so Send, return.
				try { onDialog(f); }
				catch (Exception ex) { error = ex; f.Close(); }
			};
			try { return fixture.Host.Send(action); }
			finally
			{
				// Cleared so that dialogs opened by later commands don't reach this test's
				// handler.
				fixture.Host.DialogOpened = null;
				if (error != null) throw error;
			}
		}

		/// <summary>
		/// Also searches nested controls. Single() throws unless exactly one control has the name.
		/// </summary>
		static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

		static string ConfigurationFile()
		{
			// The current user's value, or null when it has been removed.
			using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LorreLia\Oml"))
				return (string)key.GetValue("configurationFile");
		}

		/// <summary>Types the configuration file into the dialog and presses OK, which closes it once settings and licence are reloaded.</summary>
		string SaveConfigurationFile(string file) => Run("ribbon", f =>
		{
			Find<TextBox>(f, "configurationFileTextBox").Text = file;
			Find<Button>(f, "okButton").PerformClick();
		});

		string[] EndMenu()
		{
			fixture.Host.Send("new appointment 09:00 30");
			var entries = HostFixture.Entries(fixture.Menu("end"));
			fixture.Host.Send("close");
			return entries;
		}

		/// <summary>
		/// Minutes after midnight in the culture's short time format, the form the menu texts use:
		/// 540 is 09:00.
		/// </summary>
		static string At(int minutes) => DateTime.Today.AddMinutes(minutes).ToShortTimeString();

		[Fact]
		public void RibbonSettingsButtonOpensTheSettingsDialog()
		{
			Form seen = null;
			var output = Run("ribbon", f => { seen = f; f.Close(); });
			Assert.IsType<OptionsView>(seen);
			Assert.Contains("dialog open: TelmeLix Settings", output);
		}

		[Fact]
		public void OptionsPageButtonOpensTheSettingsDialog()
		{
			Control page = null;
			Form settings = null;
			Run("options", f =>
			{
				if (f is OptionsView) { settings = f; f.Close(); return; }
				var button = f.Controls.Find("settingsButton", true).FirstOrDefault() as Button;
				page = button?.Parent;
				// Clicked from the Options dialog's own loop, as a user's click is.
				f.BeginInvoke(new Action(() => { button?.PerformClick(); ((Button)f.AcceptButton).PerformClick(); }));
			});
			Assert.IsType<Options>(page);
			Assert.IsType<OptionsView>(settings);
		}

		[Fact]
		public void OkWithAnotherConfigurationFileReloadsTheSettings()
		{
			var other = Path.Combine(fixture.Dir, "other.ini");
			File.WriteAllText(other, $"[Settings]\nProxyServer=127.0.0.1:{fixture.Port}\nCount=2\nTime=7\n");
			try
			{
				SaveConfigurationFile(other);
				Assert.Equal(other, ConfigurationFile());
				// Count=2 and Time=7 give 09:23 and 09:50 after 09:00. A menu with an owner adds
				// Settings and Purchase.
				Assert.Equal(new[] { "Original", At(540), At(563), At(590), "Settings", "Purchase TelmeLix" }, EndMenu());
			}
			finally
			{
				OutlookHost.SetConfigurationFile(fixture.ConfigFile);
				fixture.Reload("");
			}
		}

		[Fact]
		public void OkWithAnEmptyConfigurationFieldRemovesItAndTheDefaultsApply()
		{
			fixture.Reload("Time=9\nCount=4");
			try
			{
				SaveConfigurationFile("");
				Assert.Null(ConfigurationFile());
				// The field's removal drops the reloaded 9 and 4, and the defaults 5 and 10 apply.
				Assert.Equal(5, fixture.AddIn.Settings.Time);
				Assert.Equal(10, fixture.AddIn.Settings.Count);
				// A machine-wide file is shown and cleared too, with no value of the user's to remove.
				using (var machine = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LorreLia\Oml"))
					machine.SetValue("configurationFile", fixture.ConfigFile);
				// A failure shows a message box over the dialog: its text is kept and both are closed.
				Form settings = null;
				string failed = null;
				// The first call is the settings dialog. A second one can only be a message box,
				// whose text is kept before both are closed. OK is clicked through BeginInvoke so
				// that a box it opens comes as a second dialog.
				Run("ribbon", f =>
				{
					if (settings != null) { failed = HostFixture.Field<string>(f, "msgbox_text"); f.Close(); settings.BeginInvoke(new Action(settings.Close)); return; }
					settings = f;
					Find<TextBox>(f, "configurationFileTextBox").Text = "";
					f.BeginInvoke(new Action(Find<Button>(f, "okButton").PerformClick));
				});
				// No message box was shown, and the machine-wide file did not come back as the
				// user's value.
				Assert.Null(failed);
				Assert.Null(ConfigurationFile());
			}
			finally
			{
				// false: no exception when the value is already gone.
				using (var machine = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LorreLia\Oml"))
					machine.DeleteValue("configurationFile", false);
				OutlookHost.SetConfigurationFile(fixture.ConfigFile);
				fixture.Reload("");
			}
		}

		[Fact]
		public void CancelChangesNothing()
		{
			// Same below checks that the Settings object was never replaced, so nothing was
			// reloaded.
			var (settings, serial) = (fixture.AddIn.Settings, Common.License.GetRegistrySerial());
			try
			{
				Run("ribbon", f =>
				{
					Find<TextBox>(f, "configurationFileTextBox").Text = "";
					Find<TextBox>(f, "productKeyTextBox").Text = "typed-key";
					Find<Button>(f, "cancelButton").PerformClick();
				});
				// Cancel leaves the registry value and the serial as they were, even after both
				// fields were edited.
				Assert.Equal(fixture.ConfigFile, ConfigurationFile());
				Assert.Same(settings, fixture.AddIn.Settings);
				Assert.Equal(serial, Common.License.GetRegistrySerial());
			}
			finally
			{
				OutlookHost.SetConfigurationFile(fixture.ConfigFile);
			}
		}

		[Fact]
		public void CheckForUpdatesSaysNotClickOnceAndIsHiddenWhenDisabled()
		{
			string status = null;
			bool? visible = null;
			// The click and the label read happen while the dialog is still open.
			Run("ribbon", f => { Find<Button>(f, "checkForUpdatesButton").PerformClick(); status = Find<Label>(f, "updateStatusLabel").Text; f.Close(); });
			Assert.Contains("not deployed by ClickOnce", status);
			fixture.Reload("DisableUpdate=1");
			Run("ribbon", f => { visible = Find<Button>(f, "checkForUpdatesButton").Visible; f.Close(); });
			// Reloaded before the assertion, so a failure still leaves the defaults behind.
			fixture.Reload("");
			Assert.False(visible);
		}

		[Fact]
		public void NewMailFindsTheTrialExpiredOrStillRunning()
		{
			// KeepLicence puts the trial back afterwards, and the next "newmail" reads it as Trial
			// again.
			SettingsRuleTests.KeepLicence(() =>
			{
				SettingsRuleTests.WriteTrial(DateTime.Now.AddDays(-60));
				// "newmail" makes the add-in check the licence again, and the expiry written above
				// is found.
				fixture.Host.Send("newmail");
				Assert.Equal(RegistrationEnum.Expired, fixture.AddIn.Registration);
				Assert.Contains("Purchase TelmeLix", EndMenu());
			});
			fixture.Host.Send("newmail");
			Assert.Equal(RegistrationEnum.Trial, fixture.AddIn.Registration);
		}
	}
}
