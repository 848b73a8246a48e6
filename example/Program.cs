// The example's entry point: loads TelmeLix into the host that plays Outlook and reads one user
// action a line from standard input (README lists them).
using System;
using System.Threading;
using System.Windows.Forms;

namespace TelmeLix.Example
{
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			var config = Array.IndexOf(args, "--config");
			if (config >= 0)
				OutlookHost.SetConfigurationFile(args[config + 1]);
			var reports = Array.IndexOf(args, "--reports");
			var open = Array.IndexOf(args, "--open");

			var host = new OutlookHost(Console.Out) { ReportLog = reports >= 0 ? args[reports + 1] : null };
			// --open "ACTION": an item already open when Outlook loads the add-in.
			if (open >= 0)
				host.Do(args[open + 1]);
			host.Load();
			host.Application.Quitting += () => Environment.Exit(0);
			new Thread(() =>
			{
				string line;
				while ((line = Console.ReadLine()) != null)
					host.Enqueue(line);
				host.Enqueue("quit");
			}) { IsBackground = true }.Start();
			Application.Run();
			return 0;
		}
	}
}
