using System;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Timers;
using ZalleNo.AgentService;
using ZalleNo.Common;

namespace ZalleNo.AgentWindowsService
{
    /// <summary>
    /// Runs inside the child domain and is reached through a remoting proxy. Core types therefore
    /// load only there and leave with the domain on unload.
    /// </summary>
    public class AgentCoreLoader : MarshalByRefObject
    {
        // The update parameter is an event that is raised when the agent has been updated. It returns control back to the 
        // AgentWindowsService to update the ZalleNo.AgentCore.dll file.
        public bool LoadAndRun(EventHandler updated)
        {
            // Each call resolves the type again and creates a new AgentMain instance. No state is
            // kept between calls here.
            Type agentMain = this.GetAgentMain();
            MethodInfo run = agentMain.GetMethod("Run");
            // The handler's target is a MarshalByRefObject, so the core's call on it goes back
            // into the service's domain.
            return (bool)run.Invoke(Activator.CreateInstance(agentMain), new object[] { updated });
        }

        public bool LoadAndStop()
        {
            Type agentMain = this.GetAgentMain();
            return (bool)agentMain.GetMethod("Stop").Invoke(Activator.CreateInstance(agentMain), null);
        }

        public string LoadAndInstall(string targetDir, string username, string password)
        {
            Type agentMain = this.GetAgentMain();
            MethodInfo install = agentMain.GetMethod("Install");
            return (string)install.Invoke(Activator.CreateInstance(agentMain), new object[] { targetDir, username, password });
        }

        public bool LoadAndUninstall(string targetDir)
        {
            Type agentMain = this.GetAgentMain();
            MethodInfo uninstall = agentMain.GetMethod("Uninstall");
            return (bool)uninstall.Invoke(Activator.CreateInstance(agentMain), new object[] { targetDir });
        }

        public string LoadAndGetAgentLogDirectory()
        {
            Type agentMain = this.GetAgentMain();
            return (string)agentMain.GetMethod("GetAgentLogDirectory").Invoke(Activator.CreateInstance(agentMain), null);
        }

        /// <summary>
        /// A null lease gives the proxy an unlimited lifetime, so it does not expire during a long
        /// Run call.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            // To eliminate blocking calls to the remote object, return null.
            return null;
        }

        private Type GetAgentMain()
        {
            // Loading by simple name probes the child domain's base directory, which is the
            // executable's folder.
            Assembly coreAssembly = Assembly.Load("ZalleNo.AgentCore");
            return coreAssembly.GetType("ZalleNo.AgentService.AgentMain");
        }
    }

    class AgentCoreAppDomain : MarshalByRefObject
    {
        /// <summary>
        /// 60000 ms is one minute between checks of the update flag.
        /// </summary>
        private const double UpdateCheckInterval = 60000d; // Check if there is a new version every minute

        private System.Timers.Timer timer = new System.Timers.Timer(UpdateCheckInterval);

        /// <summary>
        /// Written by the core's thread in Updated and read by the timer thread in Update.
        /// </summary>
        private bool shouldUpdate = false;

        /// <summary>
        /// Set while CurrentAssemblyResolve loads by full name on this thread. That load raises
        /// AssemblyResolve again for the same name, and the nested call returns null instead of
        /// recursing until the stack overflows.
        /// </summary>
        [ThreadStatic]
        private static bool resolving;

        private AgentService.AgentWindowsService service;

        private AppDomain domain;

        public AgentCoreLoader AgentCore { get; private set; }

        public AgentCoreAppDomain(AgentService.AgentWindowsService service)
        {
            this.service = service;

            // Load runs before the timer starts, so Update never finds the domain unset.
            this.Load();

            this.timer.Elapsed += new ElapsedEventHandler(Update);
            this.timer.Start();
        }

        public void Load()
        {
            string targetDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Load runs again on every update, so the handler is taken off before it is added.
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentAssemblyResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentAssemblyResolve);

            // Create an application domain for the wrapper and the core so that we can unload and reload
            // them when the core is updated
            this.domain = AppDomain.CreateDomain("AgentCoreAppDomain",
                AppDomain.CurrentDomain.Evidence,
                targetDir,
                AppDomain.CurrentDomain.RelativeSearchPath,
                AppDomain.CurrentDomain.ShadowCopyFiles);

            this.RefreshLoader();
        }

        // prevent a lease based-sponsor from possibly garbage collecting the remotable objects across app domains.
        public override object InitializeLifetimeService()
        {
            return null;
        }

        // The update parameter is an event that is raised when the agent has been updated. It returns control back to the 
        // AgentWindowsService to update the ZalleNo.AgentCore.dll file.
        public bool LoadAndRun()
        {
            return this.AgentCore.LoadAndRun(new EventHandler(Updated));
        }

        /// <summary>
        /// After unload, AgentCore points into a dead domain until Load refreshes it.
        /// </summary>
        public void Unload()
        {
            AppDomain.Unload(this.domain);
        }

        private void RefreshLoader()
        {
            // The loader is created inside the new domain. Only a proxy comes back to this domain.
            this.AgentCore = (AgentCoreLoader)this.domain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, typeof(AgentCoreLoader).FullName);
        }

        private Assembly CurrentAssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (resolving)
            {
                return null;
            }

            Assembly assembly;
            // First try to load it using the full name. Even if it fails, it still logs the probe and still fails. So nothing lost.
            try
            {
                resolving = true;
                assembly = Assembly.Load(args.Name);
                if (assembly != null)
                {
                    return assembly;
                }
            }
            catch (Exception ex)
            {
                // Do not throw the exception, log it and eat it. The code below will handle resolving the exception.
                Log.WriteError("Exception resolving assembly: {0}", ex.ToString());
            }
            finally
            {
                resolving = false;
            }

            // Fallback: "ZalleNo.AgentCore, Version=..." becomes
            // targetDir\ZalleNo.AgentCore.dll.
            string[] assemblyName = args.Name.Split(',');
            string targetDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string assemblyPath = targetDir + "\\" + assemblyName[0].Trim() + ".dll";
            return Assembly.LoadFile(assemblyPath);
        }

        private void Updated(object sender, EventArgs e)
        {
            try
            {
                Log.WriteDebug("Got the update signal from the agent core, stopping the task receivers");

                // stop Reader/Heartbeats/MCS communication
                this.AgentCore.LoadAndStop();

                // Updated only sets a flag. The swap happens on the timer thread, because a domain
                // cannot be unloaded by a thread that is still running inside it.
                this.shouldUpdate = true;
            }
            catch (Exception ex)
            {
                Log.WriteError("Error while receiving the update signal from the agent core: {0}", ex.ToString());
                if (ExceptionHandler.IsFatal(ex))
                {
                    throw;
                }
            }
        }

        // Executed by the service when it gets a message from the agent core stating that it has been updated.
        private void Update(object source, ElapsedEventArgs e)
        {
            if (!this.shouldUpdate)
            {
                return;
            }

            // The flag is cleared before the work, so a failed update is not retried on every
            // tick.
            this.shouldUpdate = false;

            try
            {
                Log.WriteDebug("Starting the update process from the service");

                // Unload the current appdomain
                this.Unload();

                // Move the new dll to the right location
                string targetDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string currentCoreFile = Path.Combine(targetDir, "ZalleNo.AgentCore.dll");
                // The new version is expected beside the current one with an ".update" suffix.
                string newCoreFile = Path.Combine(targetDir, "ZalleNo.AgentCore.dll.update");

                // Replace leaves the current core in place when the update is gone or cannot be
                // moved, and that core is loaded and started again below.
                try
                {
                    File.Replace(newCoreFile, currentCoreFile, null);
                }
                catch (Exception ex)
                {
                    Log.WriteError("Error replacing the agent core: {0}", ex.ToString());
                    if (ExceptionHandler.IsFatal(ex))
                    {
                        throw;
                    }
                }

                // Reload the new core and dependencies
                this.Load();

                // Start the agent core inside the new appdomain
                this.service.StartService(null);
            }
            catch (Exception ex)
            {
                Log.WriteError("Error while updating agent: {0}", ex.ToString());
                if (ExceptionHandler.IsFatal(ex))
                {
                    throw;
                }
            }
        }
    }
}
