/*
 * Calls library code directly to check how settings are parsed, how the licence reads its trial
 * values in the registry, and how log files rotate. Parse wraps lines in a [Settings] section,
 * parses them with IniParser and applies them onto a start Settings, so a test can see how a file
 * value merges with a known one. WriteTrial and KeepLicence are internal and are also used by
 * SettingsDialogTests. KeepLicence saves the registry values that WriteTrial overwrites and
 * restores them even when the body throws.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using IniParser.Parser;
using Microsoft.Win32;
using TelmeLix.Common;
using TelmeLix.Models;
using Xunit;

namespace TelmeLix.Tests
{
	[Collection("Outlook")]
	public class SettingsRuleTests
	{
		readonly HostFixture fixture;
		public SettingsRuleTests(HostFixture fixture) => this.fixture = fixture;

		/// <summary>
		/// With no start given, values are applied onto a fresh Settings.
		/// </summary>
		static Settings Parse(string lines, Settings start = null) =>
			SettingsRepository.FromIniData(new IniDataParser().Parse("[Settings]\n" + lines), start ?? new Settings());

		[Fact]
		public void FromIniDataReadsEachKindOfValue()
		{
			var s = Parse("Time=7\nCount=many\nDebug=true\nError=1\nCloudSettings=0\nMenuType=Grouped\nCustomDurations=45:Planning%20session&20:Stand-up");
			Assert.Equal(7, s.Time);
			// "many" is no number, so Count keeps its default of 10.
			Assert.Equal(10, s.Count);
			Assert.True(s.Debug);
			// Booleans are read from both words and digits: "true" and 1 are true, 0 is false.
			Assert.True(s.Error);
			Assert.False(s.CloudSettings);
			Assert.Equal(Settings.MenuTypeEnum.Grouped, s.MenuType);
			Assert.Equal(new[] { "45 Planning session", "20 Stand-up" }, s.CustomDurations.Select(d => $"{d.Duration} {d.Name}"));
			// A digit picks a menu type by number. An out of range number or an unknown name falls
			// back to FlatList.
			Assert.Equal(Settings.MenuTypeEnum.Scrolled, Parse("MenuType=3").MenuType);
			Assert.Equal(Settings.MenuTypeEnum.FlatList, Parse("MenuType=9").MenuType);
			Assert.Equal(Settings.MenuTypeEnum.FlatList, Parse("MenuType=Tiled").MenuType);
			// The serial written back as <hidden> keeps the one already known.
			Assert.Equal("abc-1", Parse("Serial=<hidden>", new Settings { Serial = "abc-1" }).Serial);
			Assert.Equal("abc-2", Parse("Serial=abc-2", new Settings { Serial = "abc-1" }).Serial);
		}

		[Fact]
		public void FromIniDataReadsTheProxyFormsAndRejectsPortsOutOfRange()
		{
			// A missing or partial scheme becomes http. A port above 65535, such as 70000, gives
			// no proxy at all.
			Assert.Equal("http://proxy:8080/", Parse("ProxyServer=//proxy:8080").ProxyServer.ToString());
			Assert.Equal("http://proxy:8080/", Parse("ProxyServer=://proxy:8080").ProxyServer.ToString());
			Assert.Equal("http://proxy:3128/", Parse("ProxyServer=proxy:3128").ProxyServer.ToString());
			Assert.Equal("https://proxy.example:8443/p", Parse("ProxyServer=https://proxy.example:8443/p").ProxyServer.ToString());
			Assert.Null(Parse("ProxyServer=proxy:70000").ProxyServer);
		}

		/// <summary>Writes time1 and code as License.SetTrialExpiration does, with the given expiry.</summary>
		internal static void WriteTrial(DateTime expiry)
		{
			// The expiry as a 14 digit number, for example 20240131235959. It is written with the
			// invariant culture so the decimal point does not depend on the locale.
			var time = long.Parse(expiry.ToString("yyyyMMddHHmmss"));
			using (var key = Registry.CurrentUser.OpenSubKey(License.REGKEY, true))
			{
				key.SetValue("time1", (time / 7.3737M).ToString(CultureInfo.InvariantCulture));
				// The code hashes the same time with the machine's fingerprint, so a time1 changed
				// without its code no longer matches.
				key.SetValue("code", "t" + Hashing.Md5($"tTRIALd{time}im{License.Fingerprint()}"));
			}
		}

		/// <summary>Runs body, then puts the registry's time1 and code back as they were.</summary>
		internal static void KeepLicence(Action body)
		{
			var names = new[] { "time1", "code" };
			// A value that is absent is saved as null, so the restore step deletes it.
			object[] saved;
			using (var key = Registry.CurrentUser.OpenSubKey(License.REGKEY))
				saved = names.Select(n => key.GetValue(n)).ToArray();
			try { body(); }
			finally
			{
				// Values absent before are deleted, with no error if they are already gone. The
				// others are written back.
				using (var key = Registry.CurrentUser.OpenSubKey(License.REGKEY, true))
					for (var i = 0; i < names.Length; i++)
						if (saved[i] == null) key.DeleteValue(names[i], false); else key.SetValue(names[i], saved[i]);
			}
		}

		[Fact]
		public void LicenceReadsTheTrialsExpiryAndIgnoresCodesThatDoNotMatch()
		{
			KeepLicence(() =>
			{
				WriteTrial(DateTime.Now.AddDays(-60));
				// 60 days past expiry is expired, 10 days past is still in grace, and 3 days ahead
				// is a running trial.
				Assert.Equal(RegistrationEnum.Expired, License.CheckTrial());
				WriteTrial(DateTime.Now.AddDays(-10));
				Assert.Equal(RegistrationEnum.TrialGrace, License.CheckTrial());
				WriteTrial(DateTime.Now.AddDays(3));
				Assert.Equal(RegistrationEnum.Trial, License.CheckTrial());
				// An expiry moved on without its code is no trial.
				using (var key = Registry.CurrentUser.OpenSubKey(License.REGKEY, true))
					key.SetValue("time1", (long.Parse(DateTime.Now.AddDays(90).ToString("yyyyMMddHHmmss")) / 7.3737M).ToString(CultureInfo.InvariantCulture));
				// A later expiry whose code was not rewritten reads as no trial at all.
				Assert.Equal(RegistrationEnum.Unregistered, License.CheckTrial());
				// A cached licence, as SaveCached writes it, whose check code doesn't match.
				using (var key = Registry.CurrentUser.OpenSubKey(License.REGKEY, true))
					key.SetValue("code", Hashing.Md5("not the check code"));
				// A cached licence whose check code does not match is not returned.
				Assert.Null(License.GetCachedLicense("some-key"));
			});
			// Once restored, the fixture's own stored trial reads as Trial again.
			Assert.Equal(RegistrationEnum.Trial, License.CheckTrial());
		}

		[Fact]
		public void SetLogFileRotatesTheOldLogs()
		{
			var dir = Path.Combine(fixture.Dir, "logs");
			Directory.CreateDirectory(dir);
			// The current log, .1, .9 and .10, each holding its own name so that moves can be
			// traced.
			foreach (var n in new[] { "", ".1", ".9", ".10" })
				File.WriteAllText(Path.Combine(dir, $"app{n}.log"), "was" + n);
			var listener = (DefaultTraceListener)Trace.Listeners["Default"];
			// The Default listener is process-wide, so its file and options are restored for the
			// other tests.
			var (file, options) = (listener.LogFileName, listener.TraceOutputOptions);
			try
			{
				Log.SetLogFile(Path.Combine(dir, "app.log"));
				Assert.Equal(Path.Combine(dir, "app.log"), listener.LogFileName);
			}
			finally
			{
				listener.LogFileName = file;
				listener.TraceOutputOptions = options;
			}
			string Read(string n) => File.ReadAllText(Path.Combine(dir, $"app{n}.log"));
			// Each file moves up by one: app.log to .1, .1 to .2 and .9 to .10, replacing the old
			// .10. No app.log or app.9.log is left.
			Assert.Equal(new[] { "was", "was.1", "was.9" }, new[] { Read(".1"), Read(".2"), Read(".10") });
			Assert.False(File.Exists(Path.Combine(dir, "app.log")));
			Assert.False(File.Exists(Path.Combine(dir, "app.9.log")));
			Directory.Delete(dir, true);
		}
	}
}
