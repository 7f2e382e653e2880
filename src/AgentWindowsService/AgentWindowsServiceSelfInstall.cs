using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using ZalleNo.AgentService;
using ZalleNo.Common;

namespace ZalleNo.AgentWindowsService
{
    /// <summary>
    /// Install and uninstall path used when the executable runs with its own command-line switches
    /// instead of through the installer framework. It mirrors ProjectInstaller but takes
    /// credentials from the constructor.
    /// </summary>
    internal class AgentWindowsServiceSelfInstall
    {
        private const string ServiceName = "ZalleNoAgent";

        private string targetDir;
        private string username;
        private string password;

        public AgentWindowsServiceSelfInstall(string targetDirIn, string usernameIn, string passwordIn)
        {
            targetDir = targetDirIn;
            username = usernameIn;
            password = passwordIn;
        }

        public void Install()
        {
            // The older agent is removed first so that it is not left registered next to this one.
            UninstallOldAgent();

            // Relative file lookups made later resolve against the executable's folder, not the
            // caller's working directory.
            Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            AgentCoreLoader core = new AgentCoreLoader();
            // As in ProjectInstaller, the core writes the account into targetDir, and any message
            // from it means failure.
            string installerMessage = core.LoadAndInstall(targetDir, username, password);
            if (!string.IsNullOrEmpty(installerMessage))
            {
                throw new InstallException(installerMessage);
            }

            // set failure recovery options in SCM
            ServiceConfig.SetRestartOnFailure(ServiceName);

            // This assumes a service is already registered under ServiceName. Otherwise
            // ServiceController throws when Status is read.
            using (ServiceController service = new ServiceController(ServiceName))
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                }
            }
        }

        public void Uninstall()
        {
            // The service is stopped first, as the installer framework does before Uninstall,
            // because a running service keeps its files in use.
            OnBeforeUninstall(null);

            AgentCoreLoader core = new AgentCoreLoader();
            // The core library does the removal itself. A false result becomes an InstallException
            // so the caller sees the failure.
            if (!core.LoadAndUninstall(targetDir))
            {
                string message = "The ZalleNo Agent uninstall failed.";
                throw new InstallException(message);
            }
        }

        protected void OnBeforeUninstall(IDictionary savedState)
        {
            StopService();
        }

        private void StopService()
        {
            // Failures to stop are swallowed so uninstall can go on. Only out-of-memory and stack
            // overflow are rethrown.
            try
            {
                using (ServiceController service = new ServiceController(ServiceName))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                if (ExceptionHandler.IsFatal(ex))
                {
                    throw;
                }
            }
        }

        private void UninstallOldAgent()
        {
            try
            {
                string oldAgentPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Path.Combine("ZalleNo", "ZalleNo.AgentService.exe"));
                if (File.Exists(oldAgentPath))
                {
                    // The quotes keep a path containing spaces together as one command for cmd.
                    ExecuteCommandSync("\"" + oldAgentPath + "\" /uninstall");
                }
            }
            catch (Exception)
            {
                // Just ignore, as we don't want failures in this.
            }
        }

        private void ExecuteCommandSync(object command)
        {
            try
            {
                ProcessStartInfo procStartInfo = new ProcessStartInfo("cmd", "/c " + command);
                procStartInfo.RedirectStandardOutput = true;
                procStartInfo.UseShellExecute = false;
                procStartInfo.CreateNoWindow = true;

                using (Process proc = new Process())
                {
                    proc.StartInfo = procStartInfo;
                    proc.Start();
                    // Reading to the end blocks until the child closes its output, and the wait
                    // until it has exited, which keeps the call synchronous.
                    proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                }
            }
            catch (Exception)
            {
                // Just ignore, as we don't want failures in this.
            }
        }
    }
}
