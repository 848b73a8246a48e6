// Stands in for UI Automation's client API (System.Windows.Automation, UIAutomationClient), which Mono
// lacks: window opened/closed events, built on the WinEvents of the user32 stand-in.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Windows.Automation;

public enum TreeScope { Element = 1, Children = 2, Descendants = 4, Parent = 8, Ancestors = 16, Subtree = 7 }

public class AutomationEvent
{
    internal AutomationEvent(string name) => ProgrammaticName = name;
    public string ProgrammaticName { get; }
}

public class AutomationEventArgs : EventArgs
{
    public AutomationEventArgs(AutomationEvent eventId) => EventId = eventId;
    public AutomationEvent EventId { get; }
}

public delegate void AutomationEventHandler(object sender, AutomationEventArgs e);

public static class WindowPattern
{
    public static readonly AutomationEvent WindowOpenedEvent = new AutomationEvent("WindowPatternIdentifiers.WindowOpenedEvent");
    public static readonly AutomationEvent WindowClosedEvent = new AutomationEvent("WindowPatternIdentifiers.WindowClosedEvent");
}

public sealed class AutomationElement
{
    internal readonly IntPtr Handle;
    internal AutomationElement(IntPtr handle) => Handle = handle;
    public static AutomationElement FromHandle(IntPtr hwnd) => User32.IsWindow(hwnd) ? new AutomationElement(hwnd) : throw new ArgumentException("Not a window", nameof(hwnd));
    public AutomationElementInformation Current => new AutomationElementInformation(Handle);

    public struct AutomationElementInformation
    {
        readonly IntPtr handle;
        internal AutomationElementInformation(IntPtr handle) => this.handle = handle;
        public int NativeWindowHandle => handle.ToInt32();
        public string Name
        {
            get
            {
                var text = new StringBuilder(User32.GetWindowTextLengthW(handle) + 1);
                User32.GetWindowTextW(handle, text, text.Capacity);
                return text.ToString();
            }
        }
    }
}

// WindowOpened: a captioned window is shown that the element's window owns (Children) or that one
// below it owns (Descendants). WindowClosed: a window in scope is destroyed. One WinEvent hook serves
// every handler; handlers run on the thread that raised the WinEvent.
public static class Automation
{
    const uint EVENT_OBJECT_DESTROY = 0x8001, EVENT_OBJECT_SHOW = 0x8002, GW_OWNER = 4;
    const int GWL_STYLE = -16, WS_CAPTION = 0x00C00000;

    sealed class Listener { public AutomationEvent Event; public AutomationElement Element; public TreeScope Scope; public AutomationEventHandler Handler; }

    static readonly List<Listener> listeners = new List<Listener>();
    static readonly User32.WinEventProc proc = OnWinEvent; // referenced while the hook lives
    static IntPtr hook;

    public static void AddAutomationEventHandler(AutomationEvent eventId, AutomationElement element, TreeScope scope, AutomationEventHandler eventHandler)
    {
        // Any event other than window opened or closed throws NotSupportedException here, while UI
        // Automation also accepts its other events, such as InvokePattern.InvokedEvent.
        if (eventId != WindowPattern.WindowOpenedEvent && eventId != WindowPattern.WindowClosedEvent) throw new NotSupportedException("Only window opened and closed events are raised here");
        if (element == null || eventHandler == null) throw new ArgumentNullException(element == null ? nameof(element) : nameof(eventHandler));
        if (hook == IntPtr.Zero && (hook = User32.SetWinEventHook(EVENT_OBJECT_DESTROY, EVENT_OBJECT_SHOW, IntPtr.Zero, proc, 0, 0, 0)) == IntPtr.Zero)
            throw new InvalidOperationException("SetWinEventHook failed");
        listeners.Add(new Listener { Event = eventId, Element = element, Scope = scope, Handler = eventHandler });
    }

    public static void RemoveAutomationEventHandler(AutomationEvent eventId, AutomationElement element, AutomationEventHandler eventHandler) =>
        listeners.RemoveAll(l => l.Event == eventId && l.Element.Handle == element.Handle && l.Handler == eventHandler);

    static void OnWinEvent(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint idEventThread, uint dwmsEventTime)
    {
        bool opened = eventType == EVENT_OBJECT_SHOW;
        if (opened && (User32.GetWindowLongW(hwnd, GWL_STYLE) & WS_CAPTION) != WS_CAPTION) return;
        var kind = opened ? WindowPattern.WindowOpenedEvent : WindowPattern.WindowClosedEvent;
        foreach (var l in listeners.ToArray())
        {
            if (l.Event != kind || !listeners.Contains(l) || !InScope(hwnd, l.Element.Handle, l.Scope)) continue;
            try { l.Handler(opened ? new AutomationElement(hwnd) : l.Element, new AutomationEventArgs(kind)); }
            catch (Exception e) { Forms.Application.OnThreadException(e); } // as WinForms does for window procedures
        }
        if (!opened) listeners.RemoveAll(l => l.Element.Handle == hwnd); // a destroyed element raises nothing more
    }

    // The window itself is the Element, a window it owns a child; further up, through owners or
    // parents, a descendant.
    static bool InScope(IntPtr window, IntPtr root, TreeScope scope)
    {
        if (window == root) return (scope & TreeScope.Element) != 0;
        int depth = 1;
        for (var up = User32.GetWindow(window, GW_OWNER); up != IntPtr.Zero; depth++, up = User32.GetWindow(up, GW_OWNER) is var o && o != IntPtr.Zero ? o : User32.GetParent(up))
            if (up == root) return (scope & (depth == 1 ? TreeScope.Children : TreeScope.Descendants)) != 0;
        return false;
    }
}

static class User32
{
    const string Dll = "user32.dll";
    internal delegate void WinEventProc(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint idEventThread, uint dwmsEventTime);
    [DllImport(Dll, ExactSpelling = true)] internal static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventProc lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);
    [DllImport(Dll, ExactSpelling = true)] internal static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    [DllImport(Dll, ExactSpelling = true)] internal static extern IntPtr GetParent(IntPtr hWnd);
    [DllImport(Dll, ExactSpelling = true)] internal static extern bool IsWindow(IntPtr hWnd);
    [DllImport(Dll, ExactSpelling = true)] internal static extern int GetWindowLongW(IntPtr hWnd, int nIndex);
    [DllImport(Dll, ExactSpelling = true, CharSet = CharSet.Unicode)] internal static extern int GetWindowTextW(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    [DllImport(Dll, ExactSpelling = true, CharSet = CharSet.Unicode)] internal static extern int GetWindowTextLengthW(IntPtr hWnd);
}
