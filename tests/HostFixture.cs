using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelmeLix.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelmeLix.Tests
{
	/// <summary>
	/// One add-in per process (Globals takes one): the example host loads it on its own UI thread, with
	/// a settings file the tests write and the web services stand-in on a free port of this machine.
	/// </summary>
	public sealed class HostFixture : IDisposable
	{
		public static readonly string Bin = Path.GetDirectoryName(typeof(HostFixture).Assembly.Location);
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "telmelix-tests-" + Guid.NewGuid().ToString("N"));
		public static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelmeLix");
		public string ConfigFile => Path.Combine(Dir, "telmelix.ini");
		public string DataDir => Path.Combine(Dir, "data");
		public string ReportLog => Path.Combine(Dir, "reports.log");
		public int Port { get; private set; }
		public OutlookHost Host { get; private set; }
		public ThisAddIn AddIn => Host.AddIn;
		public StringWriter Output { get; } = new StringWriter();
		Process services;
		Thread ui;

		public HostFixture()
		{
			Directory.CreateDirectory(Path.Combine(DataDir, "settings"));
			Directory.CreateDirectory(Path.Combine(DataDir, "agendas"));
			if (Directory.Exists(Cache))
				Directory.Delete(Cache, true);
			StartServices();
			WriteConfig("");
			OutlookHost.SetConfigurationFile(ConfigFile);
			using (var ready = new ManualResetEventSlim())
			{
				ui = new Thread(() =>
				{
					Host = new OutlookHost(TextWriter.Synchronized(Output));
					Host.Load();
					ready.Set();
					Application.Run();
				}) { IsBackground = true };
				ui.SetApartmentState(ApartmentState.STA);
				ui.Start();
				ready.Wait();
			}
		}

		/// <summary>Starts the web services stand-in on a free port, serving DataDir.</summary>
		public void StartServices()
		{
			var mono = Process.GetCurrentProcess().MainModule.FileName;
			services = Process.Start(new ProcessStartInfo(mono, $"\"{Path.Combine(Bin, "WebServices.exe")}\" --port 0 --data \"{DataDir}\" --log \"{ReportLog}\" --pfx \"{Path.Combine(Bin, "certs", "server.pfx")}\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			});
			services.ErrorDataReceived += (s, e) => { };
			services.BeginErrorReadLine();
			var line = services.StandardOutput.ReadLine();
			Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
		}

		public void StopServices()
		{
			services.Kill();
			services.WaitForExit();
		}

		/// <summary>The settings file: the proxy setting that points at the stand-in, then the given lines.</summary>
		public void WriteConfig(string settings, int? port = null) =>
			File.WriteAllText(ConfigFile, $"[Settings]\nProxyServer=127.0.0.1:{port ?? Port}\n{settings}\n");

		/// <summary>Writes the settings file and reloads it as start-up does.</summary>
		public void Reload(string settings)
		{
			WriteConfig(settings);
			Await(() => AddIn.LoadSettings());
		}

		/// <summary>Runs an async add-in call on the UI thread and pumps messages until it ends.</summary>
		public void Await(Func<Task> start) => Host.Call(() =>
		{
			var task = start();
			Host.WaitFor(() => task.IsCompleted, 30000);
			task.GetAwaiter().GetResult();
			return true;
		});

		public T Call<T>(Func<T> function) => Host.Call(function);

		/// <summary>A private field of the add-in's own objects (the menus live there).</summary>
		public static T Field<T>(object owner, string name)
		{
			for (var type = owner.GetType(); type != null; type = type.BaseType)
			{
				var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				if (field != null)
					return (T)field.GetValue(owner);
			}
			throw new MissingFieldException(owner.GetType().Name, name);
		}

		/// <summary>The add-in's end or start time menu of the window it made for the current inspector.</summary>
		public ContextMenuStrip Menu(string which) => Call(() => Field<ContextMenuStrip>(Field<object>(AddIn.Windows.Last(), "popupmenu"), which + "timeMenu"));

		/// <summary>The texts of a menu's entries, groups and specials followed by their own entries.</summary>
		public static string[] Entries(ToolStrip menu) => menu.Items.Cast<ToolStripItem>()
			.SelectMany(i => new[] { i.Text }.Concat(i is ToolStripMenuItem m ? m.DropDownItems.Cast<ToolStripItem>().Select(d => "  " + d.Text) : new string[0]))
			.Where(t => t != "").ToArray();

		public void Dispose()
		{
			Host.Send("quit");
			ui.Join(1000);
			StopServices();
		}
	}

	[CollectionDefinition("Outlook")]
	public class OutlookCollection : ICollectionFixture<HostFixture>
	{
	}
}
