/*
 * Subclasses the native room finder bar window. It finds a text control (ID 270) and a list
 * control (ID 271) among its children and appends a notice line to the text. When a timer fires
 * after a size or move message, the text control is resized to twice its original height and the
 * list is moved down and shortened by the same amount. Key presses and mouse clicks in the list
 * are raised as TimeChanged. WM_NCDESTROY releases the list subclass and raises Closed. If either
 * control is missing, no handle is assigned and Enabled stays false.
 */
using System;
using System.Diagnostics;
using System.Linq;
using TelmeLix.WinApi;
using TelmeLix.WinApi.Imports;
using System.Windows.Forms;
using TelmeLix.Common;
using TelmeLix.Extensions;
using TelmeLix.Helpers;
using Timer = System.Windows.Forms.Timer;

namespace TelmeLix.VSTO
{
	class RoomFinderWindow : NativeWindow
	{
		/// <summary>
		/// AppointmentWindow builds a new wrapper whenever this is false.
		/// </summary>
		public bool Enabled => this.Handle != IntPtr.Zero;

		private readonly WindowInfo form;

		private readonly WindowInfo textBox;
		private readonly WindowInfo listBox;
		private readonly TimeListBox timeListBox;
		/// <summary>
		/// Height of the text control before any resize; the layout is based on it.
		/// </summary>
		private readonly int textHeight;
		private Timer resizeTimer;

		#region Events

		public event EventHandler Closed;
		public event EventHandler Resized;

		public event EventHandler TimeChanged;

		#endregion Events

		public RoomFinderWindow(IntPtr handle)
		{
			var children = Windows.GetChildWindows(handle);
			this.textBox = children.FirstOrDefault(c => c.ControlId == 270);
			this.listBox = children.FirstOrDefault(c => c.ControlId == 271);

			if (this.textBox != null && this.listBox != null)
			{
				// Stretches height because listbox stretches 
				// top of listbox is made visible in screen coordinates, so we take that and size the rest of the window up
				this.form = children.FirstOrDefault(c => c.ClassName == "#32770");
				this.timeListBox = new TimeListBox(this.listBox.Handle);
			    this.timeListBox.ChangingTime += this.TimeListBox_ChangingTime;

				var orgText = WindowApi.GetWindowText(this.textBox.Handle);
				WindowApi.GetWindowRect(this.textBox.Handle, out var textRect);
				this.textHeight = textRect.Height;
				WindowApi.SetWindowText(this.textBox.Handle, orgText + "\nNotice: The duration will be adjusted");

				// The window is subclassed only after both controls were found, so the message
				// handling never runs without them.
				this.AssignHandle(handle);

				resizeTimer = new Timer();
				resizeTimer.Tick += this.ResizeTimer_Tick;
				resizeTimer.Interval = 50;
				resizeTimer.Start();
			}
		}

		private void TimeListBox_ChangingTime(object sender, EventArgs e)
		{
			TimeChanged?.Invoke(sender, e);
		}

		private void ResizeTimer_Tick(object sender, EventArgs e)
		{
			// The timer stops itself, so each start gives one layout pass.
			resizeTimer.Stop();
			if (this.textBox != null && this.listBox != null)
			{
				WindowApi.GetWindowRect(textBox.Handle, out var textRect);
				WindowApi.GetWindowRect(listBox.Handle, out var listRect);

				// With textHeight 20, innerHeight is 40. The text control becomes list-width by 40
				// in place. A list at y 60 with height 200 moves to y 100 with height 160.
				int innerHeight = textHeight * 2;
				// A move keeps that layout, so it is not applied a second time.
				if (textRect.Height == innerHeight)
				{
					return;
				}
				WindowApi.SetWindowPos(textBox.Handle, IntPtr.Zero, 0, 
					0, listRect.Width, innerHeight,
					WindowApi.SetWindowPosEnum.SWP_NOMOVE | WindowApi.SetWindowPosEnum.SWP_NOZORDER);

				// GetWindowRect gives screen coordinates, but SetWindowPos on a child expects
				// client coordinates of its parent.
				var listLocation = listRect.Location;
				WindowApi.ScreenToClient(this.form.Handle, ref listLocation);

				WindowApi.SetWindowPos(listBox.Handle, IntPtr.Zero, 
					listLocation.X, listLocation.Y + innerHeight, listRect.Width, listRect.Height - innerHeight, 
					WindowApi.SetWindowPosEnum.SWP_NOACTIVATE | WindowApi.SetWindowPosEnum.SWP_NOZORDER);
			}
		}

		protected override void WndProc(ref Message m)
		{
			// Exceptions are logged rather than rethrown, so base.WndProc still runs for every
			// message.
			try
			{
				switch (m.Msg)
				{
				case WindowApi.WindowsMessages.WM_SIZE:
				case WindowApi.WindowsMessages.WM_MOVE:
					resizeTimer.Restart();
					this.Resized?.Invoke(this, new EventArgs());
					break;
				case WindowApi.WindowsMessages.WM_NCDESTROY:

					// The list's subclass is released while the bar is being destroyed.
					this.timeListBox.ReleaseHandle();

					this.Closed?.Invoke(this, new EventArgs());
					break;
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("ERROR: {0}", ex.ToString());
				Globals.ThisAddIn.LogEvent(ex, ElmahHandler.Severity.Error).ToBackground();
			}
			base.WndProc(ref m);
		}

		/// <summary>
		/// Raises ChangingTime before base handling, so subscribers are notified before the list
		/// has processed the key or click.
		/// </summary>
		internal class TimeListBox : NativeWindow
		{
			public TimeListBox(IntPtr handle)
			{
				this.AssignHandle(handle);
			}

			public event EventHandler ChangingTime;

			protected override void WndProc(ref Message m)
			{
				try
				{
					switch (m.Msg)
					{
					case WindowApi.WindowsMessages.WM_KEYDOWN:
					case WindowApi.WindowsMessages.WM_LBUTTONDOWN:
					case WindowApi.WindowsMessages.WM_RBUTTONDOWN:
						this.ChangingTime?.Invoke(this, new EventArgs());
						break;
					}
				}
				catch (Exception ex)
				{
					Trace.TraceError("ERROR: {0}", ex.ToString());
					Globals.ThisAddIn.LogEvent(ex, ElmahHandler.Severity.Error).ToBackground();
				}
				base.WndProc(ref m);
			}
		}
}
}
