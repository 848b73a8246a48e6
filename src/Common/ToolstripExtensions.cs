/*
 * Adds per-strip behaviours to WinForms tool strips: scrolling to an item when shown, mouse-wheel
 * scrolling, and larger redrawn scroll arrow buttons. Each strip's state lives in a Data object in
 * a shared concurrent dictionary. InitData creates that object on demand, and it is removed, with
 * its images disposed, when the strip is disposed. The behaviours hook VisibleChanged or
 * ForeColorChanged and do their work when those events fire. Scrolling goes through the strip's
 * non-public ScrollInternal method via a reflected delegate, so it does nothing where that method
 * is absent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using TelmeLix.WinApi;

namespace TelmeLix.Common
{
    public static class ToolstripExtensions
    {
        /// <summary>
        /// Shared by all extension methods and handlers; entries are added by InitData and removed
        /// in ToolStrip_Disposed.
        /// </summary>
        private static ConcurrentDictionary<ToolStrip, Data> htData = new ConcurrentDictionary<ToolStrip, Data>();

        /// <summary>
        /// Creates the entry once per strip; repeated calls keep the existing Data and add no
        /// second Disposed handler.
        /// </summary>
        public static void InitData(this ToolStrip toolStrip)
        {
            if (!htData.ContainsKey(toolStrip))
            {
                var data = new Data
                {
                    toolStrip = toolStrip
                };
                htData[toolStrip] = data;
                // Every strip with data drops it when disposed, whichever extension added it.
                toolStrip.Disposed += ToolStrip_Disposed;
            }
        }

        /// <summary>
        /// Finds the strip's scroll arrow labels among its native child windows: the first Label
        /// found becomes UpButton and the last becomes DownButton. Returns early when both are
        /// already known or the strip has no children; with a single label only UpButton is set.
        /// </summary>
        private static void GetControls(Data d)
        {
            if (d.UpButton != null && d.DownButton != null)
            {
                return;
            }
            List<WindowInfo> items = Windows.GetChildWindows(d.toolStrip.Handle);
            if (items.Count == 0)
            {
                return;
            }
            foreach (WindowInfo wnd in items)
            {
                var label = Control.FromHandle(wnd.Handle) as Label;
                if (label != null)
                {
                    if (d.UpButton == null)
                    {
                        d.UpButton = label;
                    }
                    else
                    {
                        d.DownButton = label;
                    }
                }
            }
        }

        // Mono's ToolStrip has no ScrollInternal: the delegate is made only where the method exists.
        private static readonly Action<ToolStrip, int> ScrollInternal = typeof(ToolStrip).GetMethod("ScrollInternal", BindingFlags.NonPublic | BindingFlags.Instance) is MethodInfo scrollInternal ? (Action<ToolStrip, int>)Delegate.CreateDelegate(
         typeof(Action<ToolStrip, int>),
         scrollInternal) : null;

        /// <summary>
        /// Records the item and scrolls by its top offset whenever the strip becomes visible.
        /// </summary>
        public static void ScrolledIntoView(this ToolStrip toolStrip, ToolStripItem item)
        {
            toolStrip.InitData();
            htData[toolStrip].ScrolledToItem = item;

            toolStrip.VisibleChanged += ScrolledIntoView_VisibleChanged;
        }

        private static void ScrolledIntoView_VisibleChanged(object sender, EventArgs e)
        {
            var toolStrip = sender as ToolStrip;

            if (toolStrip != null && toolStrip.Visible)
            {
                var d = htData[toolStrip];
                ScrollInternal?.Invoke(toolStrip, d.ScrolledToItem.Bounds.Top);
            }
        }

        /// <summary>
        /// Per-strip state shared by all extensions. currentImages holds the arrow images drawn by
        /// UpdateImages, which are disposed with the strip. needsUpdate starts true so the first
        /// showing draws them. disposeLastImage stays false until the first draw, so the labels'
        /// own images are not disposed.
        /// </summary>
        public class Data
        {
            public bool disposeLastImage;
            public ToolStrip toolStrip;
            public bool needsUpdate = true;
            public List<Image> currentImages = new List<Image>();
            public Label UpButton { get; set; }
            public Label DownButton { get; set; }
            public ScrollWheelHandler ScrollWheelHandler { get; set; }
            public ToolStripItem ScrolledToItem { get; set; }
        }
        /// <summary>
        /// Application-wide message filter that turns wheel messages into scrolling of the
        /// drop-down under the mouse, or of the owning strip when the pointer is over no drop-down.
        /// It is installed only while the strip is visible.
        /// </summary>
        public class ScrollWheelHandler : IMessageFilter
        {
            private IntPtr activeHwnd;
            private ToolStrip overToolstrip;
            public Data data;

            public bool PreFilterMessage(ref Message m)
            {
                const int WM_MOUSEWHEEL = 522;
                const int WM_MOUSEMOVE = 512;

                // Each mouse move over a new window records that window and whether it is a
                // drop-down, so later wheel messages know which strip to scroll.
                if (m.Msg == WM_MOUSEMOVE && this.activeHwnd != m.HWnd)
                {
                    this.activeHwnd = m.HWnd;
                    this.overToolstrip = Control.FromHandle(m.HWnd) as ToolStripDropDown;
                }
                else if (m.Msg == WM_MOUSEWHEEL)
                {
                    // The wheel delta is the signed high word of WParam, e.g. +120 for one notch
                    // away from the user.
                    int delta = unchecked((short)((uint)m.WParam.ToInt64() >> 16));
                    if (this.overToolstrip != null)
                    {
                        this.HandleDelta(this.overToolstrip, delta);
                    }
                    else
                    {
                        this.HandleDelta(this.data.toolStrip, delta);
                    }
                    // Returning true consumes the wheel message, so no other control sees it while
                    // the filter is installed.
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Converts a wheel delta into pixels and clamps it so that neither end of the list
            /// moves more than 9 pixels past the strip's edge.
            /// </summary>
            private void HandleDelta(ToolStrip ts, int delta)
            {
                if (ts.Items.Count == 0)
                {
                    return;
                }
                var first = ts.Items[0];
                var last = ts.Items[ts.Items.Count - 1];
                // All items already fit with space above the first one, so there is nothing to
                // scroll.
                if (last.Bounds.Bottom < ts.Height)
                {
                    if (first.Bounds.Top > 0)
                    {
                        return;
                    }
                }
                // Reverses the sign and divides by 4: one notch of +120 becomes -30, scrolling up,
                // and -120 becomes +30.
                delta /= -4;
                if (delta < 0)
                {
                    // Example: with first.Bounds.Top at 0 and delta -30, 0 + 30 exceeds 9, so
                    // delta becomes -9.
                    if (first.Bounds.Top - delta > 9)
                    {
                        delta = first.Bounds.Top - 9;
                    }
                }
                else if (delta > 0)
                {
                    // Example: a last item ending at 310 in a strip 300 high allows at most 19
                    // pixels, so a delta of 30 becomes 19.
                    if (delta > last.Bounds.Bottom - ts.Height + 9)
                    {
                        delta = last.Bounds.Bottom - ts.Height + 9;
                    }
                }

                if (delta != 0)
                {
                    ScrollInternal?.Invoke(ts, delta);
                }
            }
        }

        /// <summary>
        /// Creates the filter now but registers it only in ScrollWheel_VisibleChanged, so the wheel
        /// is captured only while the strip is shown.
        /// </summary>
        public static void EnableScrollWheel(this ToolStrip toolStrip)
        {
            toolStrip.InitData();
            var d = htData[toolStrip];
            d.ScrollWheelHandler = new ScrollWheelHandler
            {
                data = d
            };
            toolStrip.VisibleChanged += ScrollWheel_VisibleChanged;
        }

        /// <summary>
        /// Adds the filter when the strip is shown and removes it when hidden, tying wheel capture
        /// to the strip's visibility.
        /// </summary>
        private static void ScrollWheel_VisibleChanged(object sender, EventArgs e)
        {
            var toolStrip = sender as ToolStrip;
            if (toolStrip != null)
            {
                var d = htData[toolStrip];
                if (toolStrip.Visible && d.ScrollWheelHandler != null)
                {
                    Application.AddMessageFilter(d.ScrollWheelHandler);
                }
                else
                {
                    if (d.ScrollWheelHandler != null)
                    {
                        Application.RemoveMessageFilter(d.ScrollWheelHandler);
                    }
                }

            }
        }

        /// <summary>
        /// Gives callers the strip's Data, creating it if needed.
        /// </summary>
        public static Data Extra(this ToolStrip toolStrip)
        {
            toolStrip.InitData();
            return htData[toolStrip];
        }

        /// <summary>
        /// Redraws the arrow buttons when the strip is shown and whenever its fore color changes.
        /// </summary>
        public static void BigButtons(this ToolStrip toolStrip)
        {
            toolStrip.InitData();

            toolStrip.VisibleChanged += ButtonChanged_VisibleChanged;
            toolStrip.ForeColorChanged += ButtonChanged_ForeColorChanged;
        }

        /// <summary>
        /// Disposes the drawn arrow images and removes the entry, so a disposed strip leaves
        /// nothing in the shared dictionary.
        /// </summary>
        private static void ToolStrip_Disposed(object sender, EventArgs e)
        {
            var toolStrip = sender as ToolStrip;
            if (toolStrip != null)
            {
                var d = htData[toolStrip];
                if (d != null && d.currentImages != null)
                {
                    foreach (var i in d.currentImages)
                    {
                        i?.Dispose();
                    }
                    d.currentImages = null;
                }
                htData.TryRemove(toolStrip, out _);
            }
        }

        /// <summary>
        /// A new fore color forces a redraw even when the images are current.
        /// </summary>
        private static void ButtonChanged_ForeColorChanged(object sender, EventArgs e)
        {
            var toolStrip = sender as ToolStrip;
            if (toolStrip != null)
            {
                var d = htData[toolStrip];
                d.needsUpdate = true;
                UpdateImages(d);
            }
        }

        private static void ButtonChanged_VisibleChanged(object sender, EventArgs e)
        {
            var toolStrip = sender as ToolStrip;
            if (toolStrip != null)
            {
                UpdateImages(htData[toolStrip]);
            }
        }

        /// <summary>
        /// Skips work unless needsUpdate is set and locates the arrow labels if needed. It then
        /// draws both images on the strip's UI thread through BeginInvoke, which needs the strip's
        /// handle to exist.
        /// </summary>
        private static void UpdateImages(Data d)
        {
            if (!d.needsUpdate)
            {
                return;
            }
            if (d.UpButton == null || d.DownButton == null)
            {
                GetControls(d);
            }
            d.toolStrip.BeginInvoke(new Action(() =>
            {
                var newImages = new List<Image>();
                newImages.Add(DrawBigButton(d.UpButton, d, true));
                newImages.Add(DrawBigButton(d.DownButton, d, false));
                // Cleared only after both images are drawn, so an exception while drawing leaves
                // the next trigger to try again.
                d.needsUpdate = false;
                d.disposeLastImage = true;
                d.currentImages = newImages;
            }));
        }

        /// <summary>
        /// Draws the up or down glyph in the strip's fore color on a bitmap sized to the glyph,
        /// installs it as the label's image and returns it; a missing label gives null. The label's
        /// previous image is disposed only when disposeLastImage is set.
        /// </summary>
        private static Image DrawBigButton(Label button, Data d, bool isUp)
        {
            if (button == null)
            {
                return null;
            }
            var glyph = isUp ? "t" : "u";
            using (var font = new Font("Marlett", 20))
            {
                var size = TextRenderer.MeasureText(glyph, font);
                var lastImage = button.Image;
                button.Image = new Bitmap(size.Width, size.Height);
                if (d.disposeLastImage)
                {
                    lastImage.Dispose();
                }

                using (Graphics gr = Graphics.FromImage(button.Image))
                using (var brush = new SolidBrush(d.toolStrip.ForeColor))
                {
                    gr.DrawString(glyph, font, brush, 0.0f, 0.0f);
                }
                button.AutoSize = true;
                return button.Image;
            }
        }
    }
}
