/*
 * Installer picked up by installer tooling through RunInstaller. Install removes an older per-user
 * agent, registers the service through the base class, then has the agent core set itself up with
 * targetdir and the credentials from the install context. Commit sets the restart-on-failure
 * options and starts the service. OnBeforeUninstall stops the service before Uninstall removes the
 * registration and asks the core to clean up.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ServiceProcess;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System;
using System.IO;
using System.Reflection;
using ZalleNo.Common;
using ZalleNo.AgentService;

namespace ZalleNo.AgentWindowsService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// Must match the service name that AgentWindowsService and ServiceConfig use, because
        /// ServiceController looks the service up by this name.
        /// </summary>
        private const string ServiceName = "ZalleNoAgent";

        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            // Runs before base.Install so that the older agent is removed before the new service
            // is registered.
            UninstallOldAgent();

            base.Install(stateSaver);

            // These keys are the install-time parameters; a key that was not supplied yields null.
            string targetDir = Context.Parameters["targetdir"];
            string username = Context.Parameters["ZalleNoUsername"];
            string password = Context.Parameters["ZalleNoPassword"];

            Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // The loader is created directly with new, so the core's Install runs inside the
            // installer's own app domain.
            AgentCoreLoader core = new AgentCoreLoader();
            string installerMessage = core.LoadAndInstall(targetDir, username, password);
            // Any non-empty message counts as failure. Throwing here makes the installer framework
            // roll the installation back.
            if (!string.IsNullOrEmpty(installerMessage))
            {
                throw new InstallException(installerMessage);
            }
        }

        public override void Commit(IDictionary savedState)
        {
            // Commit runs after every installer has finished, so the service is already registered
            // when ServiceController looks for it.
            base.Commit(savedState);

            // set failure recovery options in SCM
            ServiceConfig.SetRestartOnFailure(ServiceName);

            using (ServiceController service = new ServiceController(ServiceName))
            {
                // Start is skipped when the service is already running, because starting a running
                // service throws.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                }
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            // The base class removes the service registration before the core cleans up its files
            // in targetdir.
            base.Uninstall(savedState);

            string targetDir = Context.Parameters["targetdir"];
            AgentCoreLoader core = new AgentCoreLoader();
            if (!core.LoadAndUninstall(targetDir))
            {
                string message = "The ZalleNo Agent uninstall failed.";
                throw new InstallException(message);
            }
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            // OnBeforeUninstall runs before Uninstall, so the service is stopped while its files
            // can still be released.
            StopService();
        }

        /// <summary>
        /// Stop only requests the stop and does not wait for it. Errors such as a missing service
        /// are swallowed unless fatal.
        /// </summary>
        private void StopService()
        {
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
                    // Quoting the path keeps spaces in the application-data folder from splitting
                    // the command.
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
                    // Reading all output before waiting keeps the child process from blocking on a
                    // full output pipe.
                    proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                }
            }
            catch (Exception)
            {
                // Just ignore, as we don't want failures in this.
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.Description = "ZalleNo Agent Service";
            this.serviceInstaller1.DisplayName = "ZalleNo Agent";
            this.serviceInstaller1.ServiceName = ServiceName;
            this.serviceInstaller1.ServicesDependedOn = new string[] { "winmgmt", "tcpip" };
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }
    }
}
