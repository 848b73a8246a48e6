using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MarkupConverter;
using Microsoft.Win32;
using TelmeLix.Common;
using TelmeLix.Models;
using Xunit;

namespace TelmeLix.Tests
{
	/// <summary>Cloud settings, agendas, the licence server and error reports, against the web services stand-in.</summary>
	[Collection("Outlook")]
	public class CloudTests
	{
		readonly HostFixture fixture;
		public CloudTests(HostFixture fixture) => this.fixture = fixture;

		/// <summary>The stand-in's file for a product key (named by the SHA-256 of the lower-cased key).</summary>
		string Cloud(string folder, string key, string ext) => Path.Combine(fixture.DataDir, folder, Hashing.Sha256(key) + "." + ext);
		static string Cached(string key, string ext) => Path.Combine(HostFixture.Cache, Hashing.Sha256(key) + "." + ext);

		/// <summary>Starts as a new install with this key in the INI (none in the registry); a null key: no key at all.</summary>
		void Start(string key, string settings = "")
		{
			// The registry serial is removed first so that the Serial line written to the INI is
			// the key the reload uses; passing false makes `DeleteValue` ignore a missing value.
			using (var reg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LorreLia\Oml", true))
				reg.DeleteValue("serial", false);
			fixture.Reload(key == null ? settings : $"Serial={key}\n{settings}");
		}

		string Send(string line) => fixture.Host.Send(line);
		/// <summary>
		/// Runs on the UI thread and waits up to 5000 ms for the body to become non-empty, because
		/// the agenda can arrive after the item opens.
		/// </summary>
		string Body() => fixture.Call(() => { fixture.Host.WaitFor(() => fixture.Host.Current.Item.Body != "", 5000); return fixture.Host.Current.Item.Body; });
		/// <summary>
		/// `RTFBody` is read as an object, cast to bytes and decoded as UTF-8 so it can be compared
		/// with the converter's string output.
		/// </summary>
		string RtfBody() => fixture.Call(() => { object rtf = fixture.Host.Current.Item.RTFBody; return Encoding.UTF8.GetString((byte[])rtf); });

		[Fact]
		public void CloudSettingsAreLaidOverTheFileAndCachedForA404()
		{
			File.WriteAllText(Cloud("settings", "cloud-key", "ini"), "[Settings]\nTime=4\n");
			Start("cloud-key", "Time=7\nCount=3");
			// Time comes from the cloud (4 over the file's 7), while Count 3 stays from the file
			// because the cloud INI has no Count.
			Assert.Equal(new[] { 4, 3 }, new[] { fixture.AddIn.Settings.Time, fixture.AddIn.Settings.Count });
			// Spaces are removed so the check holds however the cached INI pads the equals sign.
			Assert.Contains("Time=4", File.ReadAllText(Cached("cloud-key", "ini")).Replace(" ", ""));
			File.Delete(Cloud("settings", "cloud-key", "ini"));
			Start("cloud-key", "Time=7");
			Assert.Equal(4, fixture.AddIn.Settings.Time);
			Start(null);
		}

		[Fact]
		public void ServiceDownStartsFromTheCachedSettingsAndAgenda()
		{
			File.WriteAllText(Cloud("settings", "down-key", "ini"), "[Settings]\nTime=4\n");
			File.WriteAllText(Cloud("agendas", "down-key", "txt"), "Cached agenda");
			Start("down-key");
			Send("new meeting 09:00 30");
			Assert.Equal("Cached agenda", Body());
			Send("close");
			// Ageing the cached agenda by five hours makes it stale, so the next start asks the
			// cloud, which is stopped, and must then fall back to the stale copy.
			File.SetLastWriteTime(Cached("down-key", "txt"), DateTime.Now.AddHours(-5));
			fixture.StopServices();
			try
			{
				// The failure is reported to the error-report service, which is down too.
				Start("down-key");
				Assert.Equal(4, fixture.AddIn.Settings.Time);
				Send("new meeting 09:00 30");
				Assert.Equal("Cached agenda", Body());
				Send("close");
			}
			finally
			{
				fixture.StartServices();
				Start(null);
			}
		}

		[Fact]
		public void NoProductKeyDoesNotAskTheCloud()
		{
			// What an ask without a key would find.
			File.WriteAllText(Cloud("settings", "", "ini"), "[Settings]\nTime=9\n");
			// CloudSettings is on but there is no key, and Time stays at the file's 7, so the file
			// written for the empty key was never fetched.
			Start(null, "Time=7\nCloudSettings=true");
			Assert.Equal(7, fixture.AddIn.Settings.Time);
			File.Delete(Cloud("settings", "", "ini"));
			Start(null);
		}

		[Fact]
		public void LicenceServerRefusesSoTheTrialRunsAndPurchaseStays()
		{
			Start("licence-key");
			// A new mail re-checks the licence (through the licence server) from Error.
			Send("newmail");
			fixture.Call(() => fixture.Host.WaitFor(() => fixture.AddIn.Registration != RegistrationEnum.Error, 5000));
			Assert.Equal(RegistrationEnum.Trial, fixture.AddIn.Registration);
			Send("new appointment 09:00 30");
			var menu = fixture.Menu("end");
			Form opened = null;
			fixture.Host.DialogOpened = f => { opened = f; f.Close(); };
			fixture.Call(() => { menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Purchase TelmeLix").PerformClick(); return 0; });
			fixture.Host.DialogOpened = null;
			// The dialog opened from the menu entry is closed by the hook at once; its
			// `msgbox_text` field shows which dialog it was.
			Assert.Equal("Purchase", HostFixture.Field<string>(opened, "msgbox_text"));
			Send("close");
			Start(null);
		}

		[Fact]
		public void TxtAgendaFillsAnEmptyMeetingBodyOnly()
		{
			File.WriteAllText(Cloud("agendas", "txt-key", "txt"), "Agenda\n1. Welcome");
			Start("txt-key");
			Send("new meeting 09:00 30");
			Assert.Equal("Agenda\n1. Welcome", Body());
			Send("close");
			Send("new appointment 09:00 30");
			Send("meeting");
			Assert.Equal("Agenda\n1. Welcome", Body());
			Send("close");
			Send("new appointment 09:00 30");
			Send("set body Hello");
			Send("meeting");
			// Gives the add-in time to act on the meeting change before the check that the
			// existing body "Hello" was kept.
			Send("wait 500");
			Assert.Equal("Hello", Body());
			Send("close");
			Start(null);
		}

		[Fact]
		public void HtmlAgendaGoesThroughWordOrIsConvertedToTheRtfBody()
		{
			var html = "<h1>Plan</h1><p>First item</p>";
			File.WriteAllText(Cloud("agendas", "html-key", "html"), html);
			Start("html-key");
			// With "noword" the add-in writes the converted RTF itself, so `RTFBody` equals the
			// converter's output for the same HTML.
			Send("new meeting 09:00 30 noword");
			Assert.StartsWith("Plan", Body());
			Assert.Equal(HtmlToRtfConverter.ConvertHtmlToRtf(html), RtfBody());
			Send("close");
			// The Word editor's InsertFile reads the cached file; the add-in leaves the RTF body alone.
			Send("new meeting 09:00 30");
			Assert.StartsWith("Plan", Body());
			// Through Word the stub's `InsertFile` converts the file to text and puts it in front
			// of `Body`, so `RTFBody` is not the converter's output.
			Assert.NotEqual(HtmlToRtfConverter.ConvertHtmlToRtf(html), RtfBody());
			Send("close");
			Start(null);
		}

		[Fact]
		public void AFailureTheAddInLogsIsPostedAsAnErrorReport()
		{
			// The section header lacks its closing bracket, so parsing fails and the failure is
			// expected as a ParsingException report.
			File.WriteAllText(Cloud("settings", "bad-key", "ini"), "[Settings\nTime=3\n");
			var seen = File.Exists(fixture.ReportLog) ? new FileInfo(fixture.ReportLog).Length : 0;
			Start("bad-key");
			// Only the part of the log written after the previous length is read, so records from
			// earlier tests do not count.
			var report = File.ReadAllText(fixture.ReportLog).Substring((int)seen);
			foreach (var field in new[] { "POST /v3/messages/", "application: TelmeLix - Windows Addin", "severity: Warning", "type: ParsingException", "title: Unknown file format", "detail: IniParser" })
				Assert.Contains(field, report);
			Start(null);
		}

		[Fact]
		public void GetAgendaTakesAFreshCacheThenTheCloudThenAStaleCacheThenNothing()
		{
			var settings = new Settings { Serial = "order-key" };
			var cloud = Cloud("agendas", "order-key", "txt");
			var cache = Cached("order-key", "txt");
			// From a machine with no cache yet: the folder is made when the first agenda is saved.
			if (Directory.Exists(HostFixture.Cache))
				Directory.Delete(HostFixture.Cache, true);
			// Returns the agenda as text, or null when `GetAgenda` found no source.
			string Get() { AgendaStore agenda = null; fixture.Await(async () => agenda = await Agenda.GetAgenda(settings)); return agenda?.ToText(); }
			File.WriteAllText(cloud, "first");
			Assert.Equal("first", Get());
			File.WriteAllText(cloud, "second");
			// The first read cached "first" and that cache is still fresh, so the changed cloud
			// file is not fetched.
			Assert.Equal("first", Get());
			File.SetLastWriteTime(cache, DateTime.Now.AddHours(-5));
			// With the cache five hours old the cloud is asked again and gives "second", which
			// refreshes the cache.
			Assert.Equal("second", Get());
			File.Delete(cloud);
			File.SetLastWriteTime(cache, DateTime.Now.AddHours(-5));
			// The cloud file is gone and the cache is stale, yet the stale "second" is still used;
			// deleting it below leaves nothing.
			Assert.Equal("second", Get());
			File.Delete(cache);
			Assert.Null(Get());
		}

		[Fact]
		public void CloudAgendaSearchGoesOnAfter404AndStopsAtAnyOtherStatus()
		{
			var settings = new Settings { Serial = "search-key" };
			File.WriteAllText(Cloud("agendas", "search-key", "txt"), "past two 404s");
			AgendaStore Load() { AgendaStore agenda = null; fixture.Await(async () => agenda = await Agenda.LoadAgendaFromCloudAsync(settings)); return agenda; }
			// The txt file is found even though the content notes two 404s before it.
			Assert.Equal("past two 404s", Load().ToText());
			// A proxy that answers 503, as one does when it cannot reach the service (Mono gives that status as the response's).
			var proxy = new TcpListener(IPAddress.Loopback, 0);
			proxy.Start();
			var asked = 0;
			new Thread(() =>
			{
				try
				{
					while (true)
						using (var client = proxy.AcceptTcpClient())
						{
							var stream = client.GetStream();
							stream.Read(new byte[4096], 0, 4096);
							Interlocked.Increment(ref asked);
							var answer = Encoding.ASCII.GetBytes("HTTP/1.1 503 Service Unavailable\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
							stream.Write(answer, 0, answer.Length);
						}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
			try
			{
				Http.SetProxy(new Uri($"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}"));
				Assert.Null(Load());
				// Exactly one request reached the proxy, so the search stopped at the first 503
				// instead of trying further agenda types.
				Assert.Equal(1, asked);
			}
			finally
			{
				proxy.Stop();
				// Stops the listener and reloads the add-in after `Http.SetProxy` was pointed at
				// the local proxy.
				fixture.Reload("");
			}
		}

		[Fact]
		public void LoadSettingsFromCloudWithCacheKeepsTheFileSettingsUnderTheCloud()
		{
			File.WriteAllText(Cloud("settings", "over-key", "ini"), "[Settings]\nTime=4\nCustomDurations=20:Stand-up\n");
			var file = new Settings { Time = 7, Interval = 15, MenuType = Settings.MenuTypeEnum.Grouped };
			Settings Load(Settings from) { Settings loaded = null; fixture.Await(async () => loaded = await SettingsRepository.LoadSettingsFromCloudWithCache("over-key", from)); return loaded; }
			var settings = Load(file);
			// The cloud values are laid over the passed object itself rather than over a new one.
			Assert.Same(file, settings);
			// Time 4 comes from the cloud, while Interval 15 and MenuType Grouped stay from the
			// file because the cloud INI does not set them.
			Assert.Equal(new[] { 4, 15 }, new[] { settings.Time, settings.Interval });
			Assert.Equal(Settings.MenuTypeEnum.Grouped, settings.MenuType);
			Assert.Equal("Stand-up", Assert.Single(settings.CustomDurations).Name);
			File.Delete(Cloud("settings", "over-key", "ini"));
			// Offline the cache stands in for the download: the file's values stay under it.
			file = new Settings { Time = 7, Interval = 15, RemoveFromBeginning = true };
			settings = Load(file);
			Assert.Same(file, settings);
			Assert.Equal(new[] { 4, 15 }, new[] { settings.Time, settings.Interval });
			Assert.True(settings.RemoveFromBeginning);
			File.Delete(Cached("over-key", "ini"));
			// With no cloud file and no cache there is nothing to lay over, and the result is
			// null.
			Assert.Null(Load(new Settings()));
		}

		[Fact]
		public void ToRtfConvertsHtmlAndPassesTxtAndRtfThrough()
		{
			// HTML is converted to RTF through `HtmlToRtfConverter`; the RTF string is compared as
			// UTF-8.
			Assert.Equal(HtmlToRtfConverter.ConvertHtmlToRtf("<p>Caf\u00e9</p>"), Encoding.UTF8.GetString(new AgendaStore(Encoding.UTF8.GetBytes("<p>Caf\u00e9</p>"), AgendaType.Html).ToRtf()));
			var bytes = Encoding.UTF8.GetBytes(@"{\rtf1 Plan}");
			// Rtf and Txt agendas return the very same byte array, unconverted.
			Assert.Same(bytes, new AgendaStore(bytes, AgendaType.Rtf).ToRtf());
			Assert.Same(bytes, new AgendaStore(bytes, AgendaType.Txt).ToRtf());
		}
	}
}
