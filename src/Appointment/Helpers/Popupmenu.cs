/*
 * Swaps a native time popup in an appointment window for a custom ContextMenuStrip of start or end
 * times. LoadForm finds the time buttons among a window's child windows and records their handles
 * and the CurrentForm. ReloadEndTimeMenu and ReloadStartTimeMenu rebuild the items from Settings.
 * After StartListen, listener_SystemEvent remembers which recorded button got focus; when a popup
 * with the matched class name appears, it makes that popup transparent and shows the custom menu
 * beside the button. The sender fields, the handle sets and the manualShow flag are shared between
 * the menu handlers and the listener, so the "Original" item can let the native popup show through
 * once.
 */
using TelmeLix.Common;
using TelmeLix.Imports;
using TelmeLix.Models;
using TelmeLix.Views;
using TelmeLix.WinApi;
using TelmeLix.WinApi.Imports;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TelmeLix.Appointment.Helpers
{
    /// <summary>
    /// Owns two ContextMenuStrips and a SystemListener subscription; Dispose releases both menus
    /// and removes the subscription.
    /// </summary>
    class Popupmenu : IDisposable
    {
        private EventHandler onEndTimeMenuClick;
        private EventHandler onStartTimeMenuClick;
        private IWin32Window owner = null;
        public AppointmentForm CurrentForm { get; private set; }

        public string Name { get; set; }

        /// <summary>
        /// Besides telling the two menus apart, the value is cast to int in ReloadTimeMenu as a
        /// sign: a Start item adds the Settings padding to a step and an End item subtracts it.
        /// </summary>
        enum MenuType
        {
            Start = 1,
            End = -1
        }

        /// <summary>
        /// Set by OriginalMenuClick. While it is true, the next matching show event leaves the
        /// native popup visible, and the next hide event makes it transparent again and clears the
        /// flag.
        /// </summary>
        private bool manualShow = false;

        /// <summary>
        /// Last button a menu was anchored to. ShowMenu falls back to it when a popup appears with
        /// no pending sender, which happens when a popup already in a set reopens.
        /// </summary>
        private IntPtr openMenuCachedSender = IntPtr.Zero;

        /// <summary>
        /// Handles gather across every form passed to LoadForm and are never removed. The popup
        /// sets also decide whether a popup is made transparent.
        /// </summary>
        private HashSet<IntPtr> endtimeButtons = new HashSet<IntPtr>();
        private HashSet<IntPtr> endtimePopups = new HashSet<IntPtr>();
        private HashSet<IntPtr> starttimeButtons = new HashSet<IntPtr>();
        private HashSet<IntPtr> starttimePopups = new HashSet<IntPtr>();

        private ContextMenuStrip endtimeMenu = new ContextMenuStrip();
        private ContextMenuStrip starttimeMenu = new ContextMenuStrip();

        /// <summary>
        /// Button that just got focus and whose popup is expected next. Any focus event clears it,
        /// and it is reset after the popup is handled.
        /// </summary>
        private IntPtr endPopupSender = IntPtr.Zero;
        private IntPtr startPopupSender = IntPtr.Zero;



        /// <summary>
        /// Read from the add-in on each access, so changed settings take effect at the next reload
        /// or event.
        /// </summary>
        private static Models.Settings Settings { get { return Globals.ThisAddIn.Settings; } }
        private static RegistrationEnum Registration { get { return Globals.ThisAddIn.Registration; } }

        /// <summary>
        /// The two handlers are attached to every time item. The sender is that ToolStripMenuItem,
        /// and its Tag holds the item's minute offset as an int.
        /// </summary>
        public Popupmenu(EventHandler onEndTimeMenuClick, EventHandler onStartTimeMenuClick, IWin32Window owner)
        {
            this.owner = owner;
            this.onEndTimeMenuClick = onEndTimeMenuClick;
            this.onStartTimeMenuClick = onStartTimeMenuClick;
            endtimeMenu.Name = "endtimeMenu";
            endtimeMenu.ShowImageMargin = true;
            endtimeMenu.ShowCheckMargin = false;
            endtimeMenu.Renderer = new Windows10Renderer();
            starttimeMenu.Name = "starttimeMenu";
            starttimeMenu.ShowImageMargin = true;
            starttimeMenu.ShowCheckMargin = false;
            starttimeMenu.Renderer = new Windows10Renderer();
        }

        private void menu_HandleCreated(object sender, EventArgs e)
        {
            if (sender is ContextMenuStrip menu)
            {
                WindowApi.SetParent(menu.Handle, owner.Handle);
            }
        }

        /// <summary>
        /// Removing the handler before adding it means repeated calls leave exactly one
        /// subscription.
        /// </summary>
        public void StartListen()
        {
            Trace.TraceInformation(Name + "Start listening");
            SystemListener.Instance.SystemEvent -= listener_SystemEvent;
            SystemListener.Instance.SystemEvent += listener_SystemEvent;
        }

        public void StopListen()
        {
            SystemListener.Instance.SystemEvent -= listener_SystemEvent;
        }

        public bool LoadForm(IntPtr handle)
        {
            var children = Windows.GetChildWindows(handle);
            return LoadForm(handle, children);
        }

        public bool LoadForm(IntPtr handle, out List<WindowInfo> children)
        {
            children = Windows.GetChildWindows(handle);
            return LoadForm(handle, children);
        }

        /// <summary>
        /// On failure it returns false and leaves the sets and CurrentForm unchanged. On success
        /// CurrentForm is replaced, and DurationButton is null when FindControl finds no control
        /// with that id.
        /// </summary>
        public bool LoadForm(IntPtr handle, List<WindowInfo> children)
        {
            if (Utilities.Formpages.CheckForForm(children, out WindowInfo endtimeButton, out WindowInfo starttimeButton, out WindowInfo endtime, out WindowInfo starttime))
            {
                endtimeButtons.AddIfNotIn(endtimeButton.Handle);
                starttimeButtons.AddIfNotIn(starttimeButton.Handle);
                CurrentForm = new AppointmentForm()
                {
                    EndTimeButton = endtimeButton.Handle,
                    StartTimeButton = starttimeButton.Handle,
                    EndTime = endtime.Handle,
                    StartTime = starttime.Handle,
                    DurationButton = Windows.FindControl(children, 8347)?.Handle
                };
                return true;
            }
            return false;
        }

        public void ReloadEndTimeMenu(DateTime startTime, DateTime endTime)
        {
            ReloadTimeMenu(endtimeMenu, onEndTimeMenuClick, MenuType.End, startTime, endTime);
        }

        public void ReloadStartTimeMenu(DateTime startTime, DateTime endTime)
        {
            ReloadTimeMenu(starttimeMenu, onStartTimeMenuClick, MenuType.Start, startTime, endTime);
        }

        /// <summary>
        /// Rebuilds the menu in place. It builds the step offsets, turns each into a (minutes,
        /// duration, tooltip) tuple, sorts by minutes and adds one item per tuple. The item label
        /// and Tag use minutes, while grouping uses the larger of minutes and duration.
        /// </summary>
        private void ReloadTimeMenu(ContextMenuStrip menu, EventHandler onTimeMenuClick, MenuType menuType, DateTime startTime, DateTime endTime)
        {
            Trace.TraceInformation("Reloading Menu");
            // If RemoveFromBeginning is off, the start menu is not rebuilt and keeps whatever
            // items it already had.
            if (!Settings.RemoveFromBeginning && menuType == MenuType.Start) { return; }
            menu.EnableScrollWheel();
            menu.Items.Clear();
            if (!Settings.DisableOriginal)
            {
                menu.Items.Add(new ToolStripMenuItem("Original", null, OriginalMenuClick) { Tag = menuType });
                menu.Items.Add(new ToolStripSeparator());
            }
            if (Settings.MenuType == Settings.MenuTypeEnum.Scrolled)
            { menu.MaximumSize = new Size(1500, 500); }

            // The start menu gets half as many steps, rounded down: with Count 7 it gets 3 on each
            // side.
            var count = menuType == MenuType.End ? Settings.Count : (int)Math.Floor(((float)Settings.Count / 2));
            var itemCollection = menu.Items;
            DateTime menuGroupedLastEnd = DateTime.MinValue;
            var counts = Enumerable.Range(1, count);
            if (menuType == MenuType.Start)
            {
                // Range(-count, count + 1) yields -count through 0. For count 3 the start steps
                // become 1, 2, 3, -3, -2, -1, 0, covering both sides of the start time.
                counts = counts.Concat(Enumerable.Range(-count, count + 1));
            }
            if (menuType == MenuType.End && !Settings.HideZeroLength)
            {
                counts = counts.Concat(new[] { 0 });
            }
            int offset = 0;
            if (menuType == MenuType.Start)
            {
                // Aligns start steps to the half hour. With startTime 10:20 the offset is -20, so
                // step 0 lands on 10:00 and, with Interval 15, step 1 lands on 10:15.
                offset = -(startTime.Minute % 30);
            }
            var times = counts.Select(i => i * Settings.Interval + offset);
            var zeroPoint = menuType == MenuType.End ? 0 : Settings.Time;
            // A zero step maps to zeroPoint, which is 0 for the end menu and Settings.Time for the
            // start menu. Any other step gets Time, or Time2 once the step reaches Time2L, times
            // the sign. For example, an end step of 30 with Time 5 and Time2L 60 gives 25 minutes
            // with duration 30.
            var endTimes = times.Select(d => Tuple.Create(d == 0 ? zeroPoint : d + ((d >= Settings.Time2L ? Settings.Time2 : Settings.Time) * (int)menuType), d, ""));
            // Adds each unadjusted step as its own entry, so both the adjusted and the plain time
            // appear.
            if (Settings.IncludeFull)
            { endTimes = endTimes.Concat(times.Select(d => Tuple.Create(d, d, ""))); }

            ToolStripMenuItem specialsMenu = null;
            if (menuType == MenuType.End && Settings.CustomDurations != null)
            {
                // Custom durations use their Duration as both minutes and duration, and their Name
                // becomes the tooltip. That non-empty tooltip is what later routes them into
                // Specials.
                endTimes = endTimes.Concat(Settings.CustomDurations.Select(d => Tuple.Create(d.Duration, d.Duration, d.Name)));
                if (Settings.CustomDurationsMenu && Settings.CustomDurations.Count > 0)
                {
                    // Added before the sorted loop, so Specials sits above the time items and
                    // below "Original".
                    specialsMenu = new ToolStripMenuItem("Specials");
                    menu.Items.Add(specialsMenu);
                }
            }
            var orderedEndTimes = endTimes.OrderBy(i => i.Item1);
            foreach (var endTimeData in orderedEndTimes)
            {
                int minutes = endTimeData.Item1, duration = endTimeData.Item2;
                string tooltip = endTimeData.Item3;
                DateTime endTimeToSet = startTime.AddMinutes(Math.Max(duration, minutes));
                // In Grouped mode, an item past the current group's end opens a new submenu
                // covering MenuTypeGrouping hours from that time. Later items go into that submenu
                // until one passes its end.
                if (Settings.MenuType == Settings.MenuTypeEnum.Grouped && endTimeToSet > menuGroupedLastEnd)
                {
                    menuGroupedLastEnd = endTimeToSet.AddHours(Settings.MenuTypeGrouping);
                    var groupMenuItem = new ToolStripMenuItem(endTimeToSet.ToShortTimeString() + " - " + menuGroupedLastEnd.ToShortTimeString());
                    menu.Items.Add(groupMenuItem);
                    itemCollection = groupMenuItem.DropDownItems;
                }
                // From here on the time shown and stored is startTime plus minutes, replacing the
                // value used for grouping.
                endTimeToSet = startTime.AddMinutes(minutes);
                var menuitem = new ToolStripMenuItem(endTimeToSet.ToShortTimeString(), null, onTimeMenuClick)
                {
                    ShortcutKeyDisplayString = Settings.HideDuration ? "" : menuType == MenuType.End ? $"({minutes} minutes)" : STARTPADDING,
                    Tag = minutes,
                    ToolTipText = tooltip
                };
                if (specialsMenu != null && !string.IsNullOrWhiteSpace(tooltip))
                {
                    specialsMenu.DropDownItems.Add(menuitem);
                    // A named item goes into Specials. menuitem then points at the Specials entry,
                    // so scrolling targets the submenu rather than the hidden child.
                    menuitem = specialsMenu;
                }
                else
                {
                    itemCollection.Add(menuitem);
                }


                if (Settings.MenuType == Settings.MenuTypeEnum.Scrolled)
                {
                    // The start menu scrolls to the item equal to the current start, which is the
                    // item with 0 minutes. The end menu scrolls to the item matching the current
                    // endTime.
                    if (menuType == MenuType.Start && endTimeToSet == startTime)
                    {
                        menu.ScrolledIntoView(menuitem);
                    }
                    if (menuType == MenuType.End && endTimeToSet.Equals(endTime))
                    {
                        menu.ScrolledIntoView(menuitem);
                    }
                }
            }

            // Settings and Purchase need owner as the dialog parent, so both are left out when it
            // is null.
            if (!Settings.DisableIcon && owner != null)
            {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(new ToolStripMenuItem("Settings", null, SettingsMenuClick));
            }
            // HasFlag is true when every bit set in Registration is also set in ShowPurchase, and
            // that includes a Registration of zero.
            if (RegistrationEnum.ShowPurchase.HasFlag(Registration) && owner != null)
            {
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(new ToolStripMenuItem("Purchase TelmeLix", null, PurchaseMenuClick));
            }
        }

        private void PurchaseMenuClick(object sender, EventArgs e)
        {
            try
            {
                MessageBox.Show(owner, "Purchase");
            }
            catch (InvalidCastException)
            {
                // Mono can't take this owner, as in OptionsView.ShowDialog: shown without one.
                MessageBox.Show("Purchase");
            }
        }

        private void SettingsMenuClick(object sender, EventArgs e)
        {
            var settingsWindow = new OptionsView();
            settingsWindow.ShowDialog(owner);
        }

        /// <summary>
        /// The parent strip's Tag is the native popup handle stored by ShowMenu. Making that popup
        /// opaque, setting manualShow and clicking the button again reopens the native popup, and
        /// the listener then leaves it alone.
        /// </summary>
        private void OriginalMenuClick(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem menu)
            {
                if (menu.GetCurrentParent().Tag is IntPtr originalPopup)
                {
                    if (menu.Tag is MenuType menuData)
                    {
                        Windows.SetWindowTransparency(originalPopup, 255);
                        manualShow = true;
                        if (menuData == MenuType.Start)
                        {
                            Windows.ClickWindow(CurrentForm.StartTimeButton);
                        }
                        else
                        {
                            Windows.ClickWindow(CurrentForm.EndTimeButton);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles focus, show and hide events in a fixed order. End-time branches come first, and
        /// start-time branches run only when RemoveFromBeginning is on. A popup is claimed only if
        /// it shows right after one of the recorded buttons got focus, or if it was claimed before.
        /// </summary>
        private void listener_SystemEvent(object sender, SystemListener.SystemListenerEventArgs e)
        {
            try
            {
                if (!e.Handle.Equals(IntPtr.Zero))
                {
                    if (e.Event == SystemEvents.ObjectFocus)
                    {
                        // Every focus event drops a pending sender first, so focus moving anywhere
                        // else between a button and a popup cancels the match. When a button is
                        // the one focused, the branch below sets it again.
                        if (endPopupSender != IntPtr.Zero)
                        {
                            endPopupSender = IntPtr.Zero;
                        }
                        if (startPopupSender != IntPtr.Zero)
                        {
                            startPopupSender = IntPtr.Zero;
                        }
                    }
                    // The duration button also opens the end menu, even though it is not in
                    // endtimeButtons.
                    if (e.Event == SystemEvents.ObjectFocus && (endtimeButtons.Contains(e.Handle) || e.Handle == CurrentForm?.DurationButton))
                    {
                        Trace.TraceInformation("Begin open end time menu: {0}", e.Handle.ToInt64());
                        endPopupSender = e.Handle;
                    }
                    else if (e.Event == SystemEvents.ObjectShow && (endPopupSender != IntPtr.Zero || endtimePopups.Contains(e.Handle)))
                    {
                        string popupType = WindowApi.GetClassName(e.Handle);
                        switch (popupType)
                        {
                            case "Afx:800:0:6:0":
                                if (manualShow)
                                {
                                    endPopupSender = IntPtr.Zero;
                                    return;
                                }
                                Trace.TraceInformation("Found endtime popup: {0:X}, {1}", e.Handle.ToInt64(), popupType);
                                // The native popup is made fully transparent only when AddIfNotIn
                                // returns true, so it stays invisible behind the custom menu.
                                if (endtimePopups.AddIfNotIn(e.Handle))
                                {
                                    Windows.SetWindowTransparency(e.Handle, 0);
                                }
                                // The sender is zero when the popup was matched through
                                // endtimePopups alone, and ShowMenu then reuses the cached sender.
                                ShowMenu(endtimeMenu, e.Handle, endPopupSender);
                                endPopupSender = IntPtr.Zero;
                                break;
                        }
                    }
                    else if (e.Event == SystemEvents.ObjectHide && endtimePopups.Contains(e.Handle))
                    {
                        Trace.TraceInformation("Closing endtime popup: {0:X}", e.Handle.ToInt64());
                        if (manualShow)
                        {
                            // After a manual show the popup is made transparent again, so the next
                            // interception starts hidden.
                            Windows.SetWindowTransparency(e.Handle, 0);
                            manualShow = false;
                            return;
                        }
                        if (endtimeMenu.Visible)
                        {
                            // The menu is kept open when the cursor is over it, so a click into
                            // the custom menu that hides the native popup does not close it.
                            if (!endtimeMenu.Bounds.Contains(Cursor.Position))
                            {
                                CloseMenu(endtimeMenu);
                            }
                        }
                    }
                    else if (Settings.RemoveFromBeginning && e.Event == SystemEvents.ObjectFocus && starttimeButtons.Contains(e.Handle))
                    {
                        Trace.TraceInformation("Begin open start time menu: {0}", e.Handle.ToInt64());
                        // Same pattern as the end-time branches, using the start-time sets and
                        // menu.
                        startPopupSender = e.Handle;
                    }
                    else if (Settings.RemoveFromBeginning && e.Event == SystemEvents.ObjectShow && (startPopupSender != IntPtr.Zero || starttimePopups.Contains(e.Handle)))
                    {
                        string popupType = WindowApi.GetClassName(e.Handle);
                        switch (popupType)
                        {
                            case "Afx:800:0:6:0":
                                if (manualShow)
                                {
                                    startPopupSender = IntPtr.Zero;
                                    return;
                                }
                                Trace.TraceInformation("Found starttime popup: {0:X}, {1}", e.Handle.ToInt64(), popupType);
                                if (starttimePopups.AddIfNotIn(e.Handle))
                                {
                                    Windows.SetWindowTransparency(e.Handle, 0);
                                }
                                ShowMenu(starttimeMenu, e.Handle, startPopupSender);
                                startPopupSender = IntPtr.Zero;
                                break;
                        }
                    }
                    else if (Settings.RemoveFromBeginning && e.Event == SystemEvents.ObjectHide && starttimePopups.Contains(e.Handle))
                    {
                        Trace.TraceInformation("Closing starttime popup: {0:X}", e.Handle.ToInt64());
                        if (manualShow)
                        {
                            Windows.SetWindowTransparency(e.Handle, 0);
                            manualShow = false;
                            return;
                        }
                        if (starttimeMenu.Visible)
                        {
                            if (!starttimeMenu.Bounds.Contains(Cursor.Position))
                            {
                                CloseMenu(starttimeMenu);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so one failing event does not stop later events
                // from being handled.
                Trace.TraceError("ERROR: {0}", ex.ToString());
                Globals.ThisAddIn.LogEvent(ex, ElmahHandler.Severity.Error);
            }
        }

        public void HideMenus()
        {
            CloseMenu(starttimeMenu);
            CloseMenu(endtimeMenu);
        }

        /// <summary>
        /// The menu is anchored at the sender button's bottom-right corner plus 2 pixels and opens
        /// below and to the left. The original popup handle is stored in menu.Tag for
        /// OriginalMenuClick.
        /// </summary>
        private void ShowMenu(ContextMenuStrip menu, IntPtr original, IntPtr sender)
        {
            if (sender == IntPtr.Zero)
            {
                // When there is no sender, the cached sender is used. That can also be zero if no
                // menu has been shown yet.
                sender = openMenuCachedSender;
            }
            openMenuCachedSender = sender;
            menu.Tag = original;
            WindowApi.GetWindowRect(sender, out RECT rect);

            var screen = Screen.FromHandle(sender);
            Point p = new Point(rect.Right, rect.Bottom + 2);
            ToolStripDropDownDirection direction = ToolStripDropDownDirection.BelowLeft;
            // If the menu would pass the screen's bottom edge it opens above instead. For example,
            // a bottom at 1000 plus a 300-high menu on a 1080-high screen opens at the button's top.
            if (screen.Bounds.Bottom < rect.Bottom + menu.Height)
            {
                p.Y = rect.Top + 2;
                direction = ToolStripDropDownDirection.AboveLeft;
            }

            #region threading setup

            // System events may arrive off the menu's UI thread, so the show is marshalled there
            // with Invoke, which blocks until it is done.
            if (menu.InvokeRequired)
            {
                Trace.TraceInformation("Invoking local");
                menu.Invoke((MethodInvoker)delegate
                {
                    WindowApi.SetForegroundWindow(menu.Handle);
                    menu.Show(p, direction);
                });
            }
            else
            {
                Trace.TraceInformation("Not invoking local, same thread!");
                WindowApi.SetForegroundWindow(menu.Handle);
                menu.Show(p, direction);
            }

            #endregion
        }

        /// <summary>
        /// Uses the same thread marshalling as ShowMenu, so the listener and HideMenus can call it
        /// from any thread.
        /// </summary>
        public void CloseMenu(ContextMenuStrip menu)
        {
            if (menu.InvokeRequired)
            {
                Trace.TraceInformation("Invoking local close");
                menu.Invoke((MethodInvoker)delegate
                {
                    menu.Hide();
                });
            }
            else
            {
                Trace.TraceInformation("Not invoking local close, same thread!");
                menu.Hide();
            }
        }

        #region disposable
        /// <summary>
        /// Twelve spaces shown in the shortcut column of start items when HideDuration is off.
        /// </summary>
        private static string STARTPADDING = new string(' ', 12);

        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                // Dispose unsubscribes from the listener and disposes the menus; the finalizer only
                // unsubscribes.
                StopListen();
                if (disposing)
                {
                    starttimeMenu.Dispose();
                    endtimeMenu.Dispose();
                }

                this.disposedValue = true;
            }
        }

        ~Popupmenu()
        {
            // Passes false, so the managed menus are not touched during finalization.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because all cleanup has already run.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
