/*
 * Follows one Outlook inspector window and raises events for its life cycle and for child windows
 * that open inside it. The constructor subscribes to the inspector's Activate and Close events,
 * subclasses the matching native window, and registers a UI Automation handler for windows opened
 * anywhere beneath it. WndProc reports WM_CLOSE as Closing. Inspector_Close removes the automation
 * handler, releases the handle and raises Close. When a child window opens, subscribers can set
 * TrackClose to get a matching CloseChildWindow event that carries their StateObject.
 */
using TelmeLix.Common;
using TelmeLix.Extensions;
using TelmeLix.Helpers;
using TelmeLix.WinApi.Imports;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.Windows.Automation;
using System.Windows.Forms;
using _Outlook = Microsoft.Office.Interop.Outlook;

namespace TelmeLix.VSTO
{
    [PermissionSetAttribute(SecurityAction.Demand, Name = "FullTrust")]
    public class InspectorWindow : NativeWindow
    {
        public event EventHandler Closing;
        public event EventHandler Close;
        public event EventHandler FirstActivating;
        public event EventHandler FirstActivate;
        public event EventHandler<OpenSubWindowArgs> OpenChildWindow;
        public event EventHandler<CloseSubWindowArgs> CloseChildWindow;

        /// <summary>
        /// Starts true and is cleared on the first Activate, so FirstActivating and then
        /// FirstActivate are raised once per window.
        /// </summary>
        bool firstActivate;

        public Inspector Inspector { get; }
        public InspectorEvents_10_Event InspectorEvents { get; }

        AutomationElement AutomationElement { get; set; }

        public InspectorWindow(Inspector inspector)
        {
            Inspector = inspector;
            // The same COM object is viewed through the events interface, so Activate and Close
            // bind to the events and not to the methods with the same names.
            InspectorEvents = inspector;
            firstActivate = true;
            InspectorEvents.Activate += Inspector_Activate;
            InspectorEvents.Close += Inspector_Close;
            // FindWindow returns the first top-level window with this class and the inspector's
            // caption, and assigning it lets WndProc see that window's messages.
            AssignHandle(WindowApi.FindWindow("rctrl_renwnd32", inspector.Caption));
            AutomationElement = AutomationElement.FromHandle(Handle);
            Automation.AddAutomationEventHandler(WindowPattern.WindowOpenedEvent, AutomationElement, TreeScope.Subtree, Automation_WindowOpened);
        }

        void Inspector_Activate()
        {
            if (firstActivate)
            {
                // The flag is cleared before the handlers run, so an activation raised from inside
                // a handler does not fire the events again.
                firstActivate = false;
                FirstActivating?.Invoke(this, new EventArgs());
                FirstActivate?.Invoke(this, new EventArgs());
            }
        }

        void Inspector_Close()
        {
            // Only this window's handler is removed, so other inspectors keep theirs.
            Automation.RemoveAutomationEventHandler(WindowPattern.WindowOpenedEvent, AutomationElement, Automation_WindowOpened);
            AutomationElement = null;
            // Releasing the handle ends subclassing, so WndProc receives no more messages for this
            // window.
            ReleaseHandle();
            Close?.Invoke(this, null);
        }

        [PermissionSetAttribute(SecurityAction.Demand, Name = "FullTrust")]
        protected override void WndProc(ref Message m)
        {
            try
            {
                switch ((Win32WindowMessages)m.Msg)
                {
                    case Win32WindowMessages.WM_CLOSE:
                        // Raised before base.WndProc handles the close message.
                        Closing?.Invoke(this, new EventArgs());
                        break;
                    case Win32WindowMessages.WM_ACTIVATE:
                        break;
                    case Win32WindowMessages.WM_SIZE:
                        break;
                    case Win32WindowMessages.WM_SHOWWINDOW:
                        break;
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("ERROR: {0}", e.ToString());
                Globals.ThisAddIn.LogEvent(e, ElmahHandler.Severity.Error).ToBackground();

                // Can't throw exception out of an appdomain loop, so just swallow it...
            }

            // Each message still gets default processing, including when a handler above threw.
            base.WndProc(ref m);
        }

        ~InspectorWindow()
        {
        }

        private void Automation_WindowOpened(object sender, AutomationEventArgs e)
        {
            AutomationElement source = sender as AutomationElement;

            // Name and handle are read when the window opens and captured by the closed-event
            // lambda below.
            string name = source.Current.Name;
            IntPtr handle = new IntPtr(source.Current.NativeWindowHandle);
            OpenSubWindowArgs openArgs = new OpenSubWindowArgs(name, handle);
            OpenChildWindow?.Invoke(this, openArgs);

            if (openArgs.TrackClose)
            {
                // StateObject is read when the child closes, so a value that an OpenChildWindow
                // handler sets is passed on to CloseChildWindow.
                Automation.AddAutomationEventHandler(WindowPattern.WindowClosedEvent, source, TreeScope.Element, (object closedSender, AutomationEventArgs closedArgs) =>
               {
                   CloseChildWindow?.Invoke(this, new CloseSubWindowArgs(name, handle, openArgs.StateObject));
               });
            }
        }
    }
}
