using System;
using System.IO;
using System.Runtime.InteropServices;

using Office = Microsoft.Office.Core;

namespace TelmeLix
{
    /// <summary>
    /// Adds the TelmeLix group with its Settings button to the appointment window's ribbon.
    /// </summary>
    [ComVisible(true)]
    public class Ribbon : Office.IRibbonExtensibility
    {
        public event EventHandler SettingsClicked;

        /// <summary>
        /// Only appointment inspectors get the group; Outlook shows no custom UI for the other
        /// ribbons, which get null.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            if (ribbonID != "Microsoft.Outlook.Appointment")
            {
                return null;
            }
            using (var stream = typeof(Ribbon).Assembly.GetManifestResourceStream("TelmeLix.Ribbon.xml"))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The Settings button's onAction callback, named in Ribbon.xml.
        /// </summary>
        public void OnSettingsClick(Office.IRibbonControl control)
        {
            SettingsClicked?.Invoke(this, EventArgs.Empty);
        }
    }
}
