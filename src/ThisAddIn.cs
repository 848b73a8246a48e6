using System;
using System.Diagnostics;
using System.Threading.Tasks;

using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;
using System.Collections.Generic;
using TelmeLix.Appointment;
using TelmeLix.Common;
using TelmeLix.Helpers;
using TelmeLix.Models;
using static TelmeLix.Common.Log;

namespace TelmeLix
{
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn
    {
        private async void ThisAddIn_Startup(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Trace.TraceInformation("Loading settings");
                await LoadSettings();

                System.Diagnostics.Trace.TraceInformation("Loading license");
                await CheckLicense();

                System.Diagnostics.Trace.TraceInformation("Loading add-in management");
                await InitAddInManagement();

                System.Diagnostics.Trace.TraceInformation("Init time management");
                InitTimeManagement();

                System.Diagnostics.Trace.TraceInformation("Complete management");
            }
            catch (Exception ex)
            {
                await LogErrorWithLocal(ex);
            }
        }

        private void Application_Startup()
        {
            try
            {
                LoadAddin().ToBackground();
            }
            catch (Exception ex)
            {
                LogErrorWithLocal(ex).ToBackground();
            }
        }

        private async Task LoadAddin()
        {
            try
            {
                System.Diagnostics.Trace.TraceInformation("Loading settings");
                await LoadSettings();

                System.Diagnostics.Trace.TraceInformation("Loading license");
                await CheckLicense();

                System.Diagnostics.Trace.TraceInformation("Loading add-in management");
                await InitAddInManagement();

                System.Diagnostics.Trace.TraceInformation("Init time management");
                InitTimeManagement();

                System.Diagnostics.Trace.TraceInformation("Complete management");
            }
            catch (Exception ex)
            {
                await LogErrorWithLocal(ex);
            }
        }

        private Task LogErrorWithLocal(Exception ex)
        {
            Trace.TraceError(ex.Message);
            Trace.WriteLine(ex.StackTrace);
            Trace.WriteLine(ex.ToString());
            return LogEvent(ex, ElmahHandler.Severity.Error);
        }

        public async Task LogEvent(Exception exception, ElmahHandler.Severity severity)
        {
            try
            {
                await ElmahHandler.Log(elmahLogId, elmahApiKey, exception, severity);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
                Trace.WriteLine(ex.StackTrace);
                Trace.WriteLine(ex.ToString());
            }
        }

        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            if (ribbon == null)
            {
                ribbon = new Ribbon();
                ribbon.SettingsClicked += Ribbon_SettingsClicked;
            }
            return ribbon;
        }

        private void Ribbon_SettingsClicked(object sender, EventArgs e)
        {
            var settingsWindow = new OptionsView();
            settingsWindow.ShowDialog();
        }

        public async Task LoadSettings()
        {
            DebugSwitch.Level = TraceLevel.Error;
            string regStr;
            string configFile = SettingsRepository.GetConfigurationFile();
            var config = SettingsRepository.LoadSettingsFromFile(configFile, out regStr);
            if (config != null)
            {
                if (config.Debug)
                    DebugSwitch.Level = TraceLevel.Verbose;
                ErrorSwitch.Enabled = config.Error;
                Log.TraceInformation("Loading settings");

                if (config.LogFile.HasValue())
                    Log.SetLogFile(config.LogFile);
            }

            var serial = License.GetRegistrySerial();

            if (serial.IsNullOrWhiteSpace() && regStr.HasValue())
            {
                Log.TraceInformation("Found product key in config file, writing to registry");
                License.SetRegistrySerial(regStr);
                serial = regStr;
            }
            else if (serial == regStr)
            {
                Log.TraceInformation("Config and registry keys are equal");
            }
            else
            {
                Log.TraceInformation("Config and registry keys are not equal using registry for license");
            }
            config = config ?? new Settings();
            config.Serial = serial;

            Http.SetProxy(config?.ProxyServer);

            if (config.CloudSettings && serial.HasValue())
            {
                Log.TraceInformation("Getting online configuration");
                var opts = await SettingsRepository.LoadSettingsFromCloudWithCache(serial, config);
                if (opts != null)
                {
                    Log.TraceInformation("Loaded online configuration");
                    Settings = opts;
                    return;
                }
                Log.TraceInformation("Did not find online configuration");
                config.CloudSettings = false;
            }
            Settings = config;
            Settings.Serial = serial;
        }

        public async Task CheckLicense()
        {
            Trace.TraceInformation("Checking cached license");
            var cachedExpiration = License.GetCachedLicense(Settings.Serial);
            if (cachedExpiration != null)
            {
                Trace.TraceInformation("Checking cached license expiration");
                Registration = License.CheckExpiration(cachedExpiration.Value);
                if (Registration == RegistrationEnum.Registered)
                    return;
            }

            Trace.TraceInformation("Checking online license");
            var online = await License.GetOnlineLicense(Settings.Serial);
            if (online != null)
            {
                Trace.TraceInformation("Checking online license expiration");
                Registration = License.CheckExpiration(online.Expiration);
                if (Registration == RegistrationEnum.Registered)
                {
                    Trace.TraceInformation("Saving online license to cache");
                    License.SaveCached(Settings.Serial, online.Expiration, online.CheckCode);
                    return;
                }
            }

            Trace.TraceInformation("Checking trial license");
            if (Registration == RegistrationEnum.Error)
                Registration = License.CheckTrial();

            if (Registration == RegistrationEnum.Error)
            {
                Trace.TraceInformation("Setting trial license");
                Registration = RegistrationEnum.Trial;
                License.SetTrialExpiration();
            }
        }

        public void Invoke(Action action)
        {
            if (action == null)
                return;
            Trace.TraceInformation("Checking invoke required");
                Trace.TraceInformation("Invoking");
                Dispatcher.Invoke(action);
        }
        
        // Held so the collection's wrapper, and with it the NewInspector handler, is not collected.
        private Outlook.Inspectors inspectors;

        private async Task InitAddInManagement()
        {
             Application.OptionsPagesAdd += new Outlook.ApplicationEvents_11_OptionsPagesAddEventHandler(Application_OptionsPagesAdd);
             Application.NewMail += new Outlook.ApplicationEvents_11_NewMailEventHandler(Review);
             Windows = new List<AppointmentWindow>();
             inspectors = Application.Inspectors;
             inspectors.NewInspector += Inspectors_NewInspector;
        }

        private void Application_OptionsPagesAdd(Outlook.PropertyPages Pages)
        {
            Pages.Add(new Options(), "");
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
        }

        void Inspectors_NewInspector(Outlook.Inspector Inspector)
        {
            var item = Inspector.CurrentItem;
            var appointment = item as Outlook.AppointmentItem;
            if (appointment != null)
            {
                var wnd = new AppointmentWindow(appointment, Inspector);
                wnd.Close += Window_Close;
                Windows.Add(wnd);
            }
        }

        private void Window_Close(object sender, EventArgs e)
        {
            Windows.Remove((AppointmentWindow)sender);
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        [DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public ThisAddIn(Microsoft.Office.Tools.Outlook.Factory factory, IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            elmahLogId = Guid.Parse("00000000-0000-0000-0000-000000000000");
            Windows = new List<AppointmentWindow>();
            missing = Type.Missing;
            Globals.Factory = factory;
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void Initialize()
        {
            base.Initialize();
            this.Application = this.GetHostItem<Outlook.Application>(typeof(Outlook.Application), "Application");
            Globals.ThisAddIn = this;
            System.Windows.Forms.Application.EnableVisualStyles();
            this.InitializeCachedData();
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            this.InternalStartup();
            this.OnStartup();
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void InitializeDataBindings()
        {
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeCachedData()
        {
            if (this.DataHost == null)
                return;
            if (this.DataHost.IsCacheInitialized)
                this.DataHost.FillCachedData(this);
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeData()
        {
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void BindToData()
        {
        }

        [DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StartCaching(string MemberName)
        {
            this.DataHost.StartCaching(this, MemberName);
        }

        [DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StopCaching(string MemberName)
        {
            this.DataHost.StopCaching(this, MemberName);
        }

        [DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool IsCached(string MemberName)
        {
            return this.DataHost.IsCached(this, MemberName);
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void BeginInitialization()
        {
            this.BeginInit();
            this.CustomTaskPanes.BeginInit();
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void EndInitialization()
        {
            this.CustomTaskPanes.EndInit();
            this.EndInit();
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeControls()
        {
            this.CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeComponents()
        {
        }

        [DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool NeedsFill(string MemberName)
        {
            return this.DataHost.NeedsFill(this, MemberName);
        }

        [DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            this.CustomTaskPanes.Dispose();
            base.OnShutdown();
        }

        #endregion
    }
}
