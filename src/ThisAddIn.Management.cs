using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TelmeLix.Appointment;
using TelmeLix.Models;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace TelmeLix
{
    public sealed partial class ThisAddIn
    {
        internal Settings Settings { get; private set; }

        public RegistrationEnum Registration { get; private set; }

        internal List<AppointmentWindow> Windows { get; private set; }

        private Ribbon ribbon;

        private Guid elmahLogId;

        /// <summary>
        /// Never assigned here: error reports go out without an API key.
        /// </summary>
        private string elmahApiKey;

        /// <summary>
        /// Made on the thread that loads the add-in, Outlook's UI thread, with its handle created,
        /// so Invoke runs actions on that thread.
        /// </summary>
        internal Control Dispatcher { get; } = CreateDispatcher();

        private static Control CreateDispatcher()
        {
            var dispatcher = new Control();
            // Reading Handle creates the window, which ties the control to this thread.
            _ = dispatcher.Handle;
            return dispatcher;
        }

        /// <summary>
        /// Start-up awaits settings and licence before NewInspector is hooked, so inspectors opened
        /// meanwhile are taken up here.
        /// </summary>
        private void InitTimeManagement()
        {
            foreach (var inspector in Application.Inspectors.Cast<Outlook.Inspector>().ToList())
            {
                Inspectors_NewInspector(inspector);
            }
        }

        /// <summary>
        /// Runs on each new mail, so a trial or licence that expires while Outlook runs is noticed.
        /// CheckLicense was written for start-up and consults the trial only from Error, so the
        /// state goes back to Error first.
        /// </summary>
        private async void Review()
        {
            try
            {
                Registration = RegistrationEnum.Error;
                await CheckLicense();
            }
            catch (Exception ex)
            {
                await LogErrorWithLocal(ex);
            }
        }
    }
}
