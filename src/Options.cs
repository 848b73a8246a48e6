using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelmeLix
{
    /// <summary>
    /// TelmeLix's page in Outlook's Options dialog: a button that opens the settings window.
    /// </summary>
    [ComVisible(true)]
    public class Options : UserControl, Outlook.PropertyPage
    {
        public Options()
        {
            Text = "TelmeLix";
            var settingsButton = new Button { Name = "settingsButton", Text = "TelmeLix settings...", AutoSize = true, Location = new System.Drawing.Point(12, 12) };
            settingsButton.Click += SettingsButton_Click;
            Controls.Add(settingsButton);
        }

        private void SettingsButton_Click(object sender, EventArgs e)
        {
            using (var optionsView = new OptionsView())
            {
                optionsView.ShowDialog();
            }
        }

        /// <summary>
        /// Never dirty: the settings window saves its own changes.
        /// </summary>
        public bool Dirty => false;

        /// <summary>
        /// TelmeLix ships no help file, so the page offers none.
        /// </summary>
        public void GetPageInfo(ref string HelpFile, ref int HelpContext)
        {
            HelpFile = string.Empty;
            HelpContext = 0;
        }

        public void Apply()
        {
            Trace.TraceInformation("Options page: nothing to apply, the settings window saved its own changes");
        }
    }
}
