using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ZalleNo.Common;

namespace ZalleNo.AgentService
{
    /// <summary>
    /// The agent core. The service creates a new instance by reflection for every call, inside the
    /// domain that it unloads on update, so the running core is kept in static fields of that
    /// domain.
    /// </summary>
    public class AgentMain
    {
        private const string SettingsFilename = "ZalleNoSettings.config";
        private const string UpdateFilename = "ZalleNo.AgentCore.dll.update";

        /// <summary>
        /// How often Run looks for a new core beside the current one.
        /// </summary>
        private const int UpdateCheckInterval = 1000;

        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Set while Run is running; Stop signals it.
        /// </summary>
        private static ManualResetEvent stopEvent;

        public string GetAgentLogDirectory()
        {
            // The same key as Log.LogFilePath, so that ZalleNo.log lands in the log directory.
            string logPath = ConfigurationManager.AppSettings["LogPath"];
            return string.IsNullOrEmpty(logPath) ? "ZalleNo" : logPath;
        }

        /// <summary>
        /// Blocks until Stop. The update handler lives in the service's domain, so it is called
        /// with a null sender. Returns false when a core already runs in this domain.
        /// </summary>
        public bool Run(EventHandler updated)
        {
            ManualResetEvent stop = new ManualResetEvent(false);
            lock (SyncRoot)
            {
                if (stopEvent != null)
                {
                    return false;
                }
                stopEvent = stop;
            }

            try
            {
                string updateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdateFilename);
                bool updateSignalled = false;
                while (!stop.WaitOne(UpdateCheckInterval))
                {
                    // The service stops the core and swaps the files, so the signal is given once.
                    if (!updateSignalled && File.Exists(updateFile))
                    {
                        updateSignalled = true;
                        updated(null, EventArgs.Empty);
                    }
                }
                return true;
            }
            finally
            {
                lock (SyncRoot)
                {
                    stopEvent = null;
                }
                stop.Close();
            }
        }

        public bool Stop()
        {
            lock (SyncRoot)
            {
                if (stopEvent == null)
                {
                    return false;
                }
                stopEvent.Set();
                return true;
            }
        }

        /// <summary>
        /// Writes the account into targetDir's settings file, keeping any other settings there.
        /// The installer rolls back on any message returned.
        /// </summary>
        public string Install(string targetDir, string username, string password)
        {
            try
            {
                if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir))
                {
                    return string.Format("The target directory '{0}' does not exist.", targetDir);
                }

                string settingsFile = Path.Combine(targetDir, SettingsFilename);
                XElement appSettings = File.Exists(settingsFile) ? XElement.Load(settingsFile) : new XElement("appSettings");
                SetAppSetting(appSettings, "ZalleNoUsername", username);
                SetAppSetting(appSettings, "ZalleNoPassword", password);
                appSettings.Save(settingsFile);
                return string.Empty;
            }
            catch (Exception ex)
            {
                if (ExceptionHandler.IsFatal(ex))
                {
                    throw;
                }
                Log.WriteError("Error installing the agent core: {0}", ex.ToString());
                return string.Format("The ZalleNo Agent install failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Removes what Install wrote. A settings file that is already gone counts as done.
        /// </summary>
        public bool Uninstall(string targetDir)
        {
            try
            {
                if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir))
                {
                    return false;
                }

                File.Delete(Path.Combine(targetDir, SettingsFilename));
                return true;
            }
            catch (Exception ex)
            {
                if (ExceptionHandler.IsFatal(ex))
                {
                    throw;
                }
                Log.WriteError("Error uninstalling the agent core: {0}", ex.ToString());
                return false;
            }
        }

        private static void SetAppSetting(XElement appSettings, string key, string value)
        {
            appSettings.Elements("add").Where(add => (string)add.Attribute("key") == key).Remove();
            appSettings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value ?? string.Empty)));
        }
    }
}
