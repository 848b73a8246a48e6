/*
 * Checks for and installs updates of a ClickOnce-deployed add-in; when the add-in is not network
 * deployed, it only traces. GainTrust runs first in both entry points: it fills CachePath and
 * CurrentDeployment and registers a persisted full-trust entry for the updated application
 * identity. CheckForUpdate records the installed and available versions. Update asks the user,
 * runs the VSTO runtime installer silently against the deployment's update location, and quits the
 * host application when the installer exits with 0.
 */
using Microsoft.Win32;
using System;
using System.Deployment.Application;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using System.Windows.Forms;

namespace TelmeLix.Common
{
    public static class Updating
    {
        public static string CachePath { get; private set; }

        public static ApplicationDeployment CurrentDeployment { get; private set; }

        public static Version InstalledVersion { get; private set; }
        public static Version AvailableVersion { get; private set; }

        /// <summary>
        /// Set on the first GainTrust call, so trust is registered once per process.
        /// </summary>
        static bool trusted;
        /// <summary>
        /// CachePath becomes the assembly's code base with the file name cut off, leaving the
        /// containing directory's URI.
        /// </summary>
        private static void GainTrust()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                System.Diagnostics.Trace.TraceInformation("Gaining trust");
                if (trusted)
                {
                    return;
                }
                trusted = true;

                System.Diagnostics.Trace.TraceInformation("Was not trusted before");
                var assembly = Assembly.GetExecutingAssembly();
                CachePath = assembly.CodeBase.Substring(0, assembly.CodeBase.Length - Path.GetFileName(assembly.CodeBase).Length);

                CurrentDeployment = ApplicationDeployment.CurrentDeployment;

                // Marks the updated identity as trusted to run with unrestricted permissions, and
                // persists the entry so it stays in the user's trust store after the process ends.
                var appId = new ApplicationIdentity(CurrentDeployment.UpdatedApplicationFullName);
                var trustPermissions = new PermissionSet(PermissionState.Unrestricted);

                var appTrust = new ApplicationTrust(appId);
                appTrust.DefaultGrantSet = new PolicyStatement(trustPermissions);
                appTrust.IsApplicationTrustedToRun = true;
                appTrust.Persist = true;

                ApplicationSecurityManager.UserApplicationTrusts.Add(appTrust);
            }
        }

        /// <summary>
        /// When an update exists, AvailableVersion comes from the detailed check; otherwise both
        /// versions equal the current one, so callers can compare the two to decide whether to
        /// offer Update.
        /// </summary>
        public static void CheckForUpdate()
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                GainTrust();

                if (CurrentDeployment.CheckForUpdate())
                {
                    System.Diagnostics.Trace.TraceInformation("Has update");
                    var info = CurrentDeployment.CheckForDetailedUpdate();
                    InstalledVersion = CurrentDeployment.CurrentVersion;
                    AvailableVersion = info.AvailableVersion;
                }
                else
                {
                    System.Diagnostics.Trace.TraceInformation("No update");
                    AvailableVersion = CurrentDeployment.CurrentVersion;
                    InstalledVersion = CurrentDeployment.CurrentVersion;
                }
            }
            else
            {
                System.Diagnostics.Trace.TraceInformation("Not clickonce");
            }
        }

        /// <summary>
        /// Finds the VSTO runtime installer path, first in the registry view matching the process
        /// bitness and then in the other view; returns null when neither has it.
        /// </summary>
        private static string VstoInstaller()
        {
            using (var vstoKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitProcess ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (var setupKey = vstoKey.OpenSubKey(@"Microsoft\vsto runtime setup\v4\Install", false))
                {
                    if (setupKey != null && setupKey.TryGetValue("InstallerPath", out var instPath))
                    {
                        return instPath;
                    }
                }
            }
            using (var vstoKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitProcess ? RegistryView.Registry32 : RegistryView.Registry64))
            {
                using (var setupKey = vstoKey.OpenSubKey(@"Microsoft\vsto runtime setup\v4\Install", false))
                {
                    if (setupKey != null && setupKey.TryGetValue("InstallerPath", out var instPath))
                    {
                        return instPath;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Needs CurrentDeployment, so it runs GainTrust and, if that is still unset,
        /// CheckForUpdate. The installer runs with /S /I and the update location, and the call
        /// waits for it, blocking the caller until it ends.
        /// </summary>
        public static void Update(IWin32Window owner)
        {
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                System.Diagnostics.Trace.TraceInformation("Updating");
                GainTrust();

                if (CurrentDeployment == null)
                {
                    CheckForUpdate();
                }

                System.Diagnostics.Trace.TraceInformation("Ask for update permission");
                var setupPath = new Uri(CurrentDeployment.UpdateLocation.ToString());
                var mbResult = MessageBox.Show(owner,
                       "Are you sure you want to continue?\nUpdating will require a Restart of Outlook,\nMake sure you have saved all your work",
                       "Update Requested",
                       MessageBoxButtons.OKCancel);

                if (DialogResult.OK == mbResult)
                {
                    using var p = new System.Diagnostics.Process();
                    p.StartInfo.Arguments = " /S /I " + setupPath.AbsoluteUri;
                    p.StartInfo.FileName = VstoInstaller();
                    p.Start();
                    p.WaitForExit();
                    // Exit code 0 counts as success, and the host application is quit so the
                    // update takes effect on restart.
                    if (p.ExitCode == 0)
                    {
                        MessageBox.Show(owner, "Update was succesfull, restarting..");
                        Globals.ThisAddIn.Application.Quit();
                    }
                    else
                    {
                        MessageBox.Show(owner, "Update failed: Exit Code (" + p.ExitCode + ")");
                    }
                }

            }
        }
    }
}
