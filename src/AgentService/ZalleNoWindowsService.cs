/*
 * Runs the agent as a Windows service. Main first handles the install and uninstall switches;
 * otherwise it builds the service and the app-domain wrapper that loads the agent core. It then
 * moves the working directory to the agent's log directory and refreshes the settings file there.
 * Finally it runs either under the service control manager or, with "/test", as a plain process.
 * OnStart hands work to a new thread that reaches the core through the static Agent.AgentDomain,
 * so Main must set that field before any start callback can fire. Failures are written to the
 * Windows event log and rethrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using ZalleNo.AgentWindowsService;
using ZalleNo.Common;

namespace ZalleNo.AgentService
{
    internal static class Agent
    {
        /// <summary>
        /// Set once by Main and read by AgentWindowsService through AgentDomain; it is null until
        /// Main reaches that assignment.
        /// </summary>
        private static AgentCoreAppDomain agentDomain;

        public static AgentCoreAppDomain AgentDomain
        {
            get { return agentDomain; }
        }

        private static AgentWindowsService service;

        public static AgentWindowsService Service
        {
            get { return service; }
        }

        public static void Main(string[] args)
        {
            try
            {
                string targetDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Username and password are empty here; the installer is only used when an install
                // or uninstall switch is present, and either switch returns before the service is
                // built.
                AgentWindowsServiceSelfInstall installer = new AgentWindowsServiceSelfInstall(targetDir, string.Empty, string.Empty);

                // window services specific command line options
                if (CommandLineArguments.IsUnInstall(args))
                {
                    installer.Uninstall();
                    return;
                }
                else if (CommandLineArguments.IsInstall(args))
                {
                    installer.Install();
                    return;
                }

                // The service is created first because AgentCoreAppDomain keeps it, so that it can
                // call StartService again after an update.
                service = new AgentWindowsService();
                // The AgentCoreAppDomain constructor loads the core domain, which GetLogDirectory
                // needs on the next line.
                agentDomain = new AgentCoreAppDomain(service);

                string agentLogDirectory = GetLogDirectory();
                // GetLogDirectory may read the current directory for the bare "ZalleNo" case, so
                // it has to run before this assignment. Relative paths used afterwards resolve
                // inside the log directory.
                Environment.CurrentDirectory = agentLogDirectory;

                EventLogWrite(string.Format("Starting ZalleNo Agent, log in {0}", agentLogDirectory),
                    EventLogEntryType.Information);

                // Copy the settings properly
                string defaultSettingsFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ZalleNoSettings.config");
                string currentSettingsFilePath = Path.Combine(agentLogDirectory, "ZalleNoSettings.config");
                // Cleanup deletes only the copied settings file and exits without starting the
                // service.
                if (CommandLineArguments.IsCleanup(args))
                {
                    System.IO.File.Delete(currentSettingsFilePath);
                    return;
                }

                // The copy overwrites any existing file, so local edits to the copied settings are
                // lost whenever the default is newer.
                if (ShouldUpdateSettings(defaultSettingsFilePath, currentSettingsFilePath))
                {
                    System.IO.File.Copy(defaultSettingsFilePath, currentSettingsFilePath, true);
                }

                // "/test" is honoured only as the sole argument, compared case-insensitively.
                if (args.Length == 1 && args[0].Equals("/test", StringComparison.OrdinalIgnoreCase))
                {
                    service.StartService(args);
                    // The agent work runs on the thread started by OnStart, so the main thread is
                    // parked here to keep the process alive.
                    Thread.Sleep(Timeout.Infinite); // sleep forever
                }
                else
                {
                    // Initiate the process
                    ServiceBase[] ServicesToRun = new ServiceBase[] { service };
                    // ServiceBase.Run blocks until the service control manager stops the service.
                    ServiceBase.Run(ServicesToRun);
                }
            }
            catch (Exception ex)
            {
                EventLogWrite(string.Format("Unhandled exception in ZalleNo Agent Service: {0}", ex.ToString()),
                    EventLogEntryType.Error);
                // Rethrowing after logging lets the process still fail visibly.
                throw;
            }
        }

        /// <summary>
        /// Returns true when the default file exists and the current copy is either missing or was
        /// created earlier. For example, a copy created Monday and a default created Tuesday gives
        /// true. With no default file, the result is false and nothing is copied. Creation times
        /// are compared, not write times.
        /// </summary>
        private static bool ShouldUpdateSettings(string defaultSettingsFilename, string currentSettingsFilename)
        {
            if (File.Exists(currentSettingsFilename) && File.Exists(defaultSettingsFilename))
            {
                return File.GetCreationTime(currentSettingsFilename) < File.GetCreationTime(defaultSettingsFilename);
            }
            else if (!File.Exists(currentSettingsFilename) && File.Exists(defaultSettingsFilename))
            {
                return true;
            }

            return false;
        }

        private static void EventLogWrite(string message, EventLogEntryType logType)
        {
            string eventLogSource = "ZalleNoAgent";
            // The event source is registered under the Application log only the first time it is
            // found missing.
            if (!EventLog.SourceExists(eventLogSource))
            {
                EventLog.CreateEventSource(eventLogSource, "Application");
            }

            EventLog.WriteEntry(eventLogSource, message, logType);
        }

        private static string GetLogDirectory()
        {
            // The path comes from the core loaded in the separate domain. CreateDirectory does
            // nothing if the folder already exists.
            string logDirectory = agentDomain.AgentCore.LoadAndGetAgentLogDirectory();
            
            Directory.CreateDirectory(logDirectory);
            // A bare "ZalleNo" relative name is rebased onto the current directory.
            if (string.Equals(logDirectory, "ZalleNo"))
            {
                logDirectory = Path.Combine(Environment.CurrentDirectory, "ZalleNo");
                // For a current directory of C:\svc, the returned path is C:\svc\ZalleNo, while
                // C:\svc\ZalleNo\ZalleNo is the folder that gets created.
                Directory.CreateDirectory(Path.Combine(logDirectory, "ZalleNo"));
            }

            return logDirectory;
        }

    }
    /// <summary>
    /// The service registered as "ZalleNoAgent". Start returns at once and the core runs on a
    /// worker thread.
    /// </summary>
    public class AgentWindowsService : ServiceBase
    {
        private IContainer components;

        /// <summary>
        /// Replaced on every OnStart, including the restart that StartService(null) triggers after
        /// an update.
        /// </summary>
        private Thread startThread;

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
            this.ServiceName = "ZalleNoAgent";
        }

        public AgentWindowsService()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// OnStart is protected, so the "/test" path and the update path call this public wrapper
        /// instead.
        /// </summary>
        public void StartService(string[] args)
        {
            OnStart(args);
        }

        protected override void OnStart(string[] args)
        {
            // LoadAndRun is synchronous, so it runs on its own thread to let OnStart return
            // promptly to the service control manager.
            startThread = new Thread(RunService);
            startThread.Start();
        }

        protected override void OnStop()
        {
            try
            {
                this.EventLog.WriteEntry("Stopping ZalleNo Agent",
                    System.Diagnostics.EventLogEntryType.Information);

                // Stops the core through the loader object that lives in the core's app domain.
                Agent.AgentDomain.AgentCore.LoadAndStop();
            }
            catch (Exception serviceException)
            {
                string message = string.Format("Error stopping: {0}", serviceException.ToString());
                EventLog.WriteEntry(message, EventLogEntryType.Error);
                throw;
            }
        }

        private void RunService()
        {
            try
            {
                // start the service, this call is synchronous
                bool successful = Agent.AgentDomain.LoadAndRun();
                // A false result is only logged through Log; the service stays in the running
                // state.
                if (successful)
                {
                    Log.WriteInformation("The ZalleNo Agent service started successfully.");
                }
                else
                {
                    Log.WriteError("The ZalleNo Agent service failed to start.");
                }
            }
            catch (Exception serviceException)
            {
                string message = string.Format("Error starting: {0}", serviceException.ToString());
                EventLog.WriteEntry(message, EventLogEntryType.Error);
                // The rethrow happens on the worker thread, where an unhandled exception ends the
                // process.
                throw;
            }
        }

    }
}
