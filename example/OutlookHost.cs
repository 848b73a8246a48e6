// The example host: it plays Outlook's part for the add-in under Mono. It loads TelmeLix as Outlook
// does (stand-in Application and Factory, the VSTO entry sequence, the ribbon), builds Outlook's
// native windows through the user32 stand-in, carries out one user action a line and prints what
// Outlook would show. The tests drive the add-in through this same class.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Microsoft.Win32;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;

namespace TelmeLix.Example
{
	public class OutlookHost : IServiceProvider, IMessageFilter
	{
		#region user32 stand-in
		internal delegate IntPtr WndProcDelegate(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct WNDCLASSW
		{
			public uint style;
			public WndProcDelegate lpfnWndProc;
			public int cbClsExtra, cbWndExtra;
			public IntPtr hInstance, hIcon, hCursor, hbrBackground;
			public string lpszMenuName, lpszClassName;
		}

		[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern ushort RegisterClassW(ref WNDCLASSW wc);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		internal static extern IntPtr CreateWindowExW(int exStyle, string className, string text, uint style, int x, int y, int w, int h, IntPtr parent, IntPtr id, IntPtr inst, IntPtr param);
		[DllImport("user32.dll")] internal static extern bool DestroyWindow(IntPtr hWnd);
		[DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr hWnd, int cmd);
		[DllImport("user32.dll")] internal static extern IntPtr SetFocus(IntPtr hWnd);
		[DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr hWnd);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr SendMessageW(IntPtr hWnd, int msg, IntPtr w, IntPtr l);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr DefWindowProcW(IntPtr hWnd, int msg, IntPtr w, IntPtr l);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern bool SetWindowTextW(IntPtr hWnd, string text);
		[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextW(IntPtr hWnd, StringBuilder text, int max);
		[DllImport("user32.dll")] static extern bool GetLayeredWindowAttributes(IntPtr hWnd, out uint key, out byte alpha, out uint flags);
		[DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);
		[DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int w, int h, uint flags);
		[DllImport("user32.dll")] static extern int StubDispatchPosted();

		internal struct Rect { public int Left, Top, Right, Bottom; }

		internal const uint WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CAPTION = 0x00C00000, WS_POPUP = 0x80000000;
		internal const int SW_HIDE = 0, SW_SHOW = 5, WM_CLOSE = 0x10, WM_NCDESTROY = 0x82, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202;
		#endregion

		// Outlook's windows all share one window procedure, which hands a message to the add-in's
		// NativeWindow on that handle first, as a subclass sees it on Windows.
		static readonly WndProcDelegate wndProc = WindowProcedure;
		static readonly MethodInfo nativeWndProc = typeof(NativeWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
		static readonly HashSet<string> registered = new HashSet<string>();
		static OutlookHost current;

		public Application Application { get; private set; }
		public ThisAddIn AddIn { get; private set; }
		public IRibbonExtensibility Ribbon { get; private set; }
		public string RibbonXml { get; private set; }
		public string RoomFinderName { get; } = "Room Finder";
		public List<InspectorHost> Inspectors { get; } = new List<InspectorHost>();
		public InspectorHost Current => Inspectors.LastOrDefault(i => i.Open);
		/// <summary>Called with each form the add-in opens (the tests close their dialogs here).</summary>
		public Action<Form> DialogOpened { get; set; }
		public TextWriter Out { get; set; }
		public string ReportLog { get; set; }

		readonly ConcurrentQueue<Tuple<string, Action<string>>> actions = new ConcurrentQueue<Tuple<string, Action<string>>>();
		// Two timers: while an action holds a modal dialog open, its timer's tick is still running and
		// Mono does not raise it again, so posted messages and new dialogs are looked after by the other.
		readonly System.Windows.Forms.Timer pump = new System.Windows.Forms.Timer { Interval = 20 };
		readonly System.Windows.Forms.Timer actionTimer = new System.Windows.Forms.Timer { Interval = 20 };
		readonly HashSet<Form> knownForms = new HashSet<Form>();
		long reportsSeen;
		bool busy;
		int inspectorCount;

		public OutlookHost(TextWriter output)
		{
			Out = output;
			current = this;
			foreach (var name in new[] { "rctrl_renwnd32", "AfxWndW", "RichEdit20WPT", "Button", "SchedulerGrid", "Afx:800:0:6:0", "MsoCommandBarDock", "MsoCommandBar", "#32770", "Static", "ListBox" })
			{
				if (registered.Add(name))
				{
					var wc = new WNDCLASSW { lpfnWndProc = wndProc, lpszClassName = name };
					RegisterClassW(ref wc);
				}
			}
			pump.Tick += Pump_Tick;
			actionTimer.Tick += Action_Tick;
			Application = new Application();
		}

		/// <summary>Writes the configuration file where an installer would put it.</summary>
		public static void SetConfigurationFile(string file)
		{
			using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LorreLia\Oml"))
			{
				key.SetValue("configurationFile", Path.GetFullPath(file));
			}
		}

		/// <summary>Loads the add-in as Outlook does and waits until its start-up has hooked Outlook's events.</summary>
		public void Load()
		{
			if (SynchronizationContext.Current == null)
				SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			System.Windows.Forms.Application.AddMessageFilter(this);
			System.Windows.Forms.Application.ThreadException += (s, e) => Print($"error: {e.Exception}");
			// Reports of earlier runs are not printed.
			reportsSeen = File.Exists(ReportLog) ? new FileInfo(ReportLog).Length : 0;
			Application.Quitting += () => System.Windows.Forms.Application.ExitThread();
			AddIn = new ThisAddIn(new Factory(), this);
			var entry = (IEntryPoint)AddIn;
			entry.Initialize();
			entry.InitializeDataBindings();
			entry.FinishInitialization();
			Ribbon = entry.RequestRibbonExtensibility();
			RibbonXml = Ribbon?.GetCustomUI("Microsoft.Outlook.Appointment");
			WaitFor(() => Application.Inspectors.HasListeners, 30000);
			// An item opened before the load: Outlook activates its window once the add-ins are loaded.
			Current?.Inspector.Activate();
			Print($"TelmeLix started: Registration {Registration}");
			pump.Start();
			actionTimer.Start();
		}

		// Error and Unregistered share 0, which Mono's flags ToString adds to every name.
		string Registration => Enum.GetName(typeof(TelmeLix.Models.RegistrationEnum), AddIn.Registration);

		public object GetService(Type serviceType) => serviceType == typeof(Application) ? Application : null;

		#region the action queue
		/// <summary>Queues one action from any thread; the UI thread carries it out in turn.</summary>
		public void Enqueue(string line, Action<string> done = null) => actions.Enqueue(Tuple.Create(line, done));

		/// <summary>Carries out one action on the UI thread and returns what Outlook printed.</summary>
		public string Send(string line)
		{
			string result = null;
			using (var finished = new ManualResetEventSlim())
			{
				Enqueue(line, output => { result = output; finished.Set(); });
				finished.Wait();
			}
			return result;
		}

		/// <summary>Runs code on the UI thread between actions and returns its result.</summary>
		public T Call<T>(Func<T> function)
		{
			T result = default(T);
			Exception error = null;
			using (var finished = new ManualResetEventSlim())
			{
				Enqueue(null, _ => { try { result = function(); } catch (Exception ex) { error = ex; } finally { finished.Set(); } });
				finished.Wait();
			}
			if (error != null)
				throw new TargetInvocationException(error);
			return result;
		}

		private void Pump_Tick(object sender, EventArgs e)
		{
			StubDispatchPosted();
			foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
			{
				if (knownForms.Add(form))
				{
					Print($"dialog open: {form.Text}");
					form.FormClosed += (s, a) => knownForms.Remove(form);
					DialogOpened?.Invoke(form);
				}
			}
			PrintReports();
		}

		private void Action_Tick(object sender, EventArgs e)
		{
			if (busy || !actions.TryDequeue(out var action))
				return;
			busy = true;
			var output = Out;
			var captured = new StringWriter();
			Out = action.Item2 == null ? output : new TeeWriter(output, captured);
			try
			{
				if (action.Item1 != null)
				{
					Do(action.Item1);
					Settle(250);
					Current?.PrintTimes();
				}
			}
			catch (Exception ex)
			{
				Print($"error: {ex.Message}");
			}
			finally
			{
				Out = output;
				busy = false;
				action.Item2?.Invoke(captured.ToString());
			}
		}

		/// <summary>Pumps messages, posted messages and the add-in's timers until the condition holds.</summary>
		public bool WaitFor(Func<bool> condition, int timeoutMs)
		{
			var end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				System.Windows.Forms.Application.DoEvents();
				StubDispatchPosted();
				Thread.Sleep(10);
			}
			return true;
		}

		public void Settle(int ms) => WaitFor(() => false, ms);
		#endregion

		/// <summary>Carries out one user action.</summary>
		public void Do(string line)
		{
			var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length == 0 || words[0].StartsWith("#"))
				return;
			string Arg(int i) => words.Length > i ? words[i] : "";
			var inspector = Current;
			switch (words[0])
			{
				case "new":
					// new appointment|meeting HH:MM MINUTES [allday] [noword]
					var item = new AppointmentItem(DateTime.Today.Add(TimeSpan.Parse(Arg(2))), int.Parse(Arg(3)))
					{
						AllDayEvent = words.Contains("allday"),
						MeetingStatus = Arg(1) == "meeting" ? OlMeetingStatus.olMeeting : OlMeetingStatus.olNonMeeting
					};
					OpenInspector(item, !words.Contains("noword"));
					break;
				case "saved":
					// saved HH:MM MINUTES: an item saved earlier, opened again
					var saved = new AppointmentItem(DateTime.Today.Add(TimeSpan.Parse(Arg(1))), int.Parse(Arg(2)));
					saved.CreationTime = DateTime.Now.AddDays(-1);
					saved.UserProperties.Add("OMLSet", OlUserPropertyType.olText, Type.Missing, Type.Missing);
					OpenInspector(saved, true);
					break;
				case "reopen":
					OpenInspector(Inspectors.Last().Item, true);
					break;
				case "click":
					// click end|start [dialog]: the drop-down button of the inspector or of the open dialog
					var form = words.Contains("dialog") ? inspector.Dialog : inspector.Page;
					inspector.ToggleList(Arg(1) == "start" ? form.StartButton : form.EndButton);
					break;
				case "list":
					// list HH:MM: picks an end time in Outlook's own list
					inspector.PickFromList(TimeSpan.Parse(Arg(1)));
					break;
				case "escape":
					inspector.HideLists();
					break;
				case "drag":
					// drag MINUTES: the end dragged in the scheduler grid
					SendMessageW(inspector.Page.Grid, WM_LBUTTONUP, IntPtr.Zero, IntPtr.Zero);
					inspector.Item.Duration = int.Parse(Arg(1));
					break;
				case "page":
					inspector.ShowPage(Arg(1));
					break;
				case "roomfinder":
					inspector.RoomFinder(Arg(1), words.Skip(2).ToArray());
					break;
				case "dialog":
					inspector.DialogAction(Arg(1), Arg(2));
					break;
				case "meeting":
					inspector.Item.MeetingStatus = OlMeetingStatus.olMeeting;
					break;
				case "set":
					// set start|duration|location|required|optional|resources VALUE
					var value = string.Join(" ", words.Skip(2));
					switch (Arg(1))
					{
						case "start": inspector.Item.Start = DateTime.Today.Add(TimeSpan.Parse(value)); break;
						case "duration": inspector.Item.Duration = int.Parse(value); break;
						case "location": inspector.Item.Location = value; break;
						case "required": inspector.Item.RequiredAttendees = value; break;
						case "optional": inspector.Item.OptionalAttendees = value; break;
						case "resources": inspector.Item.Resources = value; break;
						case "body": inspector.Item.Body = value; break;
					}
					break;
				case "show":
					Print($"body: {inspector.Item.Body}");
					if (inspector.Item.RTFBody is byte[] rtf)
						Print($"rtf body: {Encoding.UTF8.GetString(rtf)}");
					break;
				case "save":
					inspector.Item.Save();
					Print($"saved; OMLSet {(inspector.Item.ItemProperties["OMLSet"] != null ? "set" : "not set")}, duration {inspector.Item.Duration}");
					break;
				case "close":
					inspector.Close();
					break;
				case "ribbon":
					ClickRibbonButton(Arg(1) == "" ? "Settings" : Arg(1));
					break;
				case "options":
					ShowOptionsDialog();
					break;
				case "newmail":
					Application.RaiseNewMail();
					WaitFor(() => false, 500);
					Print($"Registration {Registration}");
					break;
				case "wait":
					Settle(int.Parse(Arg(1)));
					break;
				case "quit":
					((IEntryPoint)AddIn).OnShutdown();
					Application.Quit();
					break;
				default:
					Print($"unknown action: {line}");
					break;
			}
		}

		private void OpenInspector(AppointmentItem item, bool wordEditor)
		{
			var host = new InspectorHost(this, item, $"Untitled - Appointment {++inspectorCount}", wordEditor);
			Inspectors.Add(host);
			Application.Inspectors.Open(host.Inspector);
			// While Outlook is still starting (no add-in loaded yet), Load activates the window.
			if (AddIn != null)
				host.Inspector.Activate();
		}

		/// <summary>Calls the onAction callback that the ribbon XML names for the button, as Office does.</summary>
		private void ClickRibbonButton(string label)
		{
			var button = XDocument.Parse(RibbonXml).Descendants().First(e => e.Name.LocalName == "button" && (string)e.Attribute("label") == label);
			var callback = (string)button.Attribute("onAction");
			Ribbon.GetType().GetMethod(callback).Invoke(Ribbon, new object[] { new RibbonControl((string)button.Attribute("id"), Current?.Inspector) });
		}

		/// <summary>Outlook's Options dialog, with the pages the add-in adds; OK applies each page.</summary>
		private void ShowOptionsDialog()
		{
			var pages = new PropertyPages();
			Application.RaiseOptionsPagesAdd(pages);
			using (var dialog = new Form { Text = "Outlook Options", Width = 520, Height = 360 })
			{
				var tabs = new TabControl { Dock = DockStyle.Fill };
				foreach (var page in pages.Cast<object>().OfType<Control>())
				{
					var tab = new TabPage("TelmeLix");
					page.Dock = DockStyle.Fill;
					tab.Controls.Add(page);
					tabs.TabPages.Add(tab);
				}
				var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
				var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
				var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
				buttons.Controls.AddRange(new Control[] { cancel, ok });
				dialog.AcceptButton = ok;
				dialog.CancelButton = cancel;
				dialog.Controls.Add(tabs);
				dialog.Controls.Add(buttons);
				if (dialog.ShowDialog() == DialogResult.OK)
					foreach (PropertyPage page in pages)
						page.Apply();
			}
		}

		/// <summary>Prints the error reports that the web services stand-in recorded since the last look.</summary>
		private void PrintReports()
		{
			if (ReportLog == null || !File.Exists(ReportLog) || new FileInfo(ReportLog).Length == reportsSeen)
				return;
			using (var stream = new FileStream(ReportLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				stream.Seek(reportsSeen, SeekOrigin.Begin);
				var text = new StreamReader(stream).ReadToEnd();
				reportsSeen = stream.Length;
				foreach (var record in text.Split('\n').Where(l => l.StartsWith("title:")))
					Print($"error report posted: {record.Trim()}");
			}
		}

		/// <summary>A click in one of the add-in's own windows takes the focus from Outlook's list, which closes.</summary>
		public bool PreFilterMessage(ref Message m)
		{
			if (m.Msg == WM_LBUTTONDOWN && Control.FromHandle(m.HWnd) != null)
				Current?.HideLists();
			return false;
		}

		internal void Print(string text) => Out?.WriteLine("Outlook: " + text);

		private static IntPtr WindowProcedure(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
		{
			try
			{
				var window = NativeWindow.FromHandle(hWnd);
				if (window != null)
				{
					var args = new object[] { Message.Create(hWnd, msg, wParam, lParam) };
					nativeWndProc.Invoke(window, args);
					// Windows releases a subclass's handle once its window is destroyed; Mono's NativeWindow does not.
					if (msg == WM_NCDESTROY && window.Handle == hWnd)
						window.ReleaseHandle();
				}
				if (msg == WM_LBUTTONUP)
					current?.Inspectors.FirstOrDefault(i => i.Open && i.IsDropDownButton(hWnd))?.ToggleList(hWnd);
			}
			catch (TargetInvocationException ex)
			{
				current?.Print($"error in window procedure: {ex.InnerException}");
			}
			return DefWindowProcW(hWnd, msg, wParam, lParam);
		}

		internal static string GetText(IntPtr hWnd)
		{
			var text = new StringBuilder(256);
			GetWindowTextW(hWnd, text, text.Capacity);
			return text.ToString();
		}

		/// <summary>A window is see-through only while it is layered with an alpha below 255.</summary>
		internal static int Alpha(IntPtr hWnd) => GetLayeredWindowAttributes(hWnd, out _, out var alpha, out var flags) && (flags & 2) != 0 ? alpha : 255;

		internal static Rect Bounds(IntPtr hWnd)
		{
			GetWindowRect(hWnd, out var rect);
			return rect;
		}

		internal static void Move(IntPtr hWnd, int x, int y, int w, int h) => SetWindowPos(hWnd, IntPtr.Zero, x, y, w, h, 0x14);

		static IntPtr Window(string cls, string text, uint style, int x, int y, int w, int h, IntPtr parent, int id = 0) =>
			CreateWindowExW(0, cls, text, style, x, y, w, h, parent, (IntPtr)id, IntPtr.Zero, IntPtr.Zero);

		/// <summary>The appointment form's time boxes and drop-down buttons, on a form page or in a dialog.</summary>
		public class TimeForm
		{
			public IntPtr Container, StartTime, StartButton, EndTime, EndButton, Duration, Grid;
			public string Name;

			public TimeForm(IntPtr parent, string name, uint style, bool withGrid)
			{
				Name = name;
				Container = Window("AfxWndW", name, WS_CHILD | style, 0, 40, 780, 500, parent);
				StartTime = Window("RichEdit20WPT", "", WS_CHILD | WS_VISIBLE, 100, 20, 80, 22, Container, 4354);
				StartButton = Window("Button", "", WS_CHILD | WS_VISIBLE, 180, 20, 20, 22, Container, 4355);
				EndTime = Window("RichEdit20WPT", "", WS_CHILD | WS_VISIBLE, 100, 50, 80, 22, Container, 4356);
				EndButton = Window("Button", "", WS_CHILD | WS_VISIBLE, 180, 50, 20, 22, Container, 4357);
				Duration = Window("Button", "Duration", WS_CHILD | WS_VISIBLE, 220, 50, 80, 22, Container, 8347);
				if (withGrid)
					Grid = Window("SchedulerGrid", "", WS_CHILD | WS_VISIBLE, 0, 100, 780, 380, Container, 4720);
			}

			public void Show(AppointmentItem item)
			{
				SetWindowTextW(StartTime, item.Start.ToShortTimeString());
				SetWindowTextW(EndTime, item.End.ToShortTimeString());
			}

			public string Times => $"{GetText(StartTime)} - {GetText(EndTime)}";
		}

		/// <summary>One inspector: its native window, form pages, Outlook's time lists, the Room Finder and dialogs.</summary>
		public class InspectorHost
		{
			readonly OutlookHost host;
			readonly Dictionary<IntPtr, IntPtr> lists = new Dictionary<IntPtr, IntPtr>();
			readonly Dictionary<string, TimeForm> pages = new Dictionary<string, TimeForm>();
			readonly IntPtr dock;
			IntPtr finderBar, finderText, finderList;
			public AppointmentItem Item { get; }
			public Inspector Inspector { get; }
			public CommandBar RoomFinderBar { get; }
			public IntPtr Window { get; }
			public TimeForm Page { get; private set; }
			public TimeForm Dialog { get; private set; }
			public IntPtr DialogWindow { get; private set; }
			public bool Open { get; private set; } = true;

			public InspectorHost(OutlookHost host, AppointmentItem item, string caption, bool wordEditor)
			{
				this.host = host;
				Item = item;
				Window = OutlookHost.Window("rctrl_renwnd32", caption, WS_VISIBLE | WS_CAPTION, 100, 100, 800, 600, IntPtr.Zero);
				Page = pages["Appointment"] = new TimeForm(Window, "Appointment", WS_VISIBLE, true);
				dock = OutlookHost.Window("MsoCommandBarDock", "", WS_CHILD | WS_VISIBLE, 600, 40, 200, 500, Window);
				var bars = new CommandBars(new Dictionary<string, string>
				{
					{ "RoomFinder", host.RoomFinderName },
					{ "RoomFinder.Screentip", "Room Finder" },
					{ "RoomFinder.Supertip", "Find a free time and an available room." }
				});
				RoomFinderBar = bars.Add(host.RoomFinderName, false);
				Item.PropertyChange += Item_PropertyChange;
				Page.Show(Item);
				Inspector = new Inspector(item, caption, bars, wordEditor ? new Microsoft.Office.Interop.Word.Document(item) : null);
			}

			private void Item_PropertyChange(string name)
			{
				host.Print($"PropertyChange {name} = {Describe(name)}");
				if (name == "Start" || name == "End")
					foreach (var form in pages.Values.Concat(new[] { Dialog }).Where(f => f != null))
						form.Show(Item);
			}

			private string Describe(string name)
			{
				var value = typeof(AppointmentItem).GetProperty(name)?.GetValue(Item);
				return value is DateTime time ? time.ToShortTimeString() : value?.ToString();
			}

			public void PrintTimes()
			{
				if (!Open)
					return;
				host.Print($"times {Page.Times} ({Item.Duration} minutes)");
				if (Dialog != null)
					host.Print($"dialog times {Dialog.Times}");
			}

			public bool IsDropDownButton(IntPtr hWnd) => pages.Values.Concat(new[] { Dialog }).Any(f => f != null && (f.StartButton == hWnd || f.EndButton == hWnd));

			/// <summary>A click on a drop-down button: it takes the focus and Outlook's time list shows below it, or closes.</summary>
			public void ToggleList(IntPtr button)
			{
				if (!lists.TryGetValue(button, out var list))
				{
					var owner = Dialog != null && (button == Dialog.StartButton || button == Dialog.EndButton) ? DialogWindow : Window;
					list = lists[button] = OutlookHost.Window("Afx:800:0:6:0", "", WS_POPUP, 0, 0, 120, 300, owner);
				}
				if (IsWindowVisible(list))
				{
					ShowWindow(list, SW_HIDE);
					return;
				}
				SetFocus(button);
				var rect = Bounds(button);
				Move(list, rect.Left - 100, rect.Bottom, 120, 300);
				ShowWindow(list, SW_SHOW);
				host.Print($"time list shown, alpha {Alpha(list)}{(Alpha(list) == 0 ? " (transparent)" : "")}");
			}

			public void HideLists()
			{
				foreach (var list in lists.Values.Where(IsWindowVisible).ToList())
				{
					ShowWindow(list, SW_HIDE);
					host.Print($"time list closed, alpha {Alpha(list)}");
				}
			}

			/// <summary>A pick in Outlook's own end time list sets the end, then the list closes.</summary>
			public void PickFromList(TimeSpan end)
			{
				if (!lists.Values.Any(IsWindowVisible))
				{
					host.Print("no time list is open");
					return;
				}
				Item.End = Item.Start.Date.Add(end);
				HideLists();
			}

			public void ShowPage(string name)
			{
				if (!pages.TryGetValue(name, out var page))
					page = pages[name] = new TimeForm(Window, name, 0, true);
				ShowWindow(Page.Container, SW_HIDE);
				Page = page;
				page.Show(Item);
				ShowWindow(page.Container, SW_SHOW);
				Inspector.SetCurrentFormPage(name);
			}

			public void RoomFinder(string action, string[] args)
			{
				switch (action)
				{
					case "show":
						if (finderBar == IntPtr.Zero)
						{
							finderBar = OutlookHost.Window("MsoCommandBar", host.RoomFinderName, WS_CHILD, 0, 0, 200, 500, dock);
							var dialog = OutlookHost.Window("#32770", "", WS_CHILD | WS_VISIBLE, 0, 20, 200, 480, finderBar);
							finderText = OutlookHost.Window("Static", "Choose an available time:", WS_CHILD | WS_VISIBLE, 0, 0, 200, 20, dialog, 270);
							finderList = OutlookHost.Window("ListBox", "", WS_CHILD | WS_VISIBLE, 0, 20, 200, 300, dialog, 271);
						}
						ShowWindow(finderBar, SW_SHOW);
						RoomFinderBar.Visible = true;
						break;
					case "hide":
						ShowWindow(finderBar, SW_HIDE);
						RoomFinderBar.Visible = false;
						break;
					case "move":
						Move(finderBar, 0, 10, 200, 480);
						break;
					case "pick":
						// roomfinder pick HH:MM [MINUTES]: a click on a time in the Room Finder's list
						SendMessageW(finderList, WM_LBUTTONDOWN, IntPtr.Zero, IntPtr.Zero);
						Item.Start = Item.Start.Date.Add(TimeSpan.Parse(args[0]));
						if (args.Length > 1)
							Item.Duration = int.Parse(args[1]);
						break;
					case "close":
						DestroyWindow(finderBar);
						finderBar = IntPtr.Zero;
						RoomFinderBar.Visible = false;
						return;
				}
				host.Settle(150);
				if (finderBar != IntPtr.Zero)
				{
					var text = Bounds(finderText);
					var list = Bounds(finderList);
					host.Print($"room finder {(IsWindowVisible(finderBar) ? "shown" : "hidden")}: \"{GetText(finderText).Replace("\n", "\\n")}\", text {text.Bottom - text.Top} high, list at {list.Top - text.Top} below it, {list.Bottom - list.Top} high");
				}
			}

			/// <summary>A dialog over the inspector: "recurrence" holds the time form, "other" does not.</summary>
			public void DialogAction(string action, string arg)
			{
				switch (action)
				{
					case "recurrence":
					case "other":
						DialogWindow = OutlookHost.Window("#32770", action == "recurrence" ? "Appointment Recurrence" : "Reminder Sound", WS_POPUP | WS_CAPTION, 200, 200, 400, 300, Window);
						if (action == "recurrence")
						{
							Dialog = new TimeForm(DialogWindow, "Recurrence", WS_VISIBLE, false);
							Dialog.Show(Item);
						}
						ShowWindow(DialogWindow, SW_SHOW);
						break;
					case "duration":
						Item.Duration = int.Parse(arg);
						break;
					case "close":
						DestroyWindow(DialogWindow);
						DialogWindow = IntPtr.Zero;
						Dialog = null;
						break;
				}
			}

			/// <summary>Closing: WM_CLOSE to the inspector's window, then the inspector's Close event.</summary>
			public void Close()
			{
				Item.LastCloseMode = null;
				SendMessageW(Window, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
				Inspector.Close(OlInspectorClose.olPromptForSave);
				DestroyWindow(Window);
				Item.PropertyChange -= Item_PropertyChange;
				Open = false;
				host.Print(Item.LastCloseMode == OlInspectorClose.olDiscard ? "closed: the add-in discarded the item" : "closed: the item is left to Outlook (prompt to save)");
			}
		}

		/// <summary>Writes to the console and to the caller's capture at once.</summary>
		class TeeWriter : TextWriter
		{
			readonly TextWriter first, second;
			public TeeWriter(TextWriter first, TextWriter second) { this.first = first; this.second = second; }
			public override Encoding Encoding => Encoding.UTF8;
			public override void Write(char value) { first?.Write(value); second.Write(value); }
			public override void WriteLine(string value) { first?.WriteLine(value); second.WriteLine(value); }
		}
	}
}
