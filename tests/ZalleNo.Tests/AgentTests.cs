/*
 * Each test gets a fresh temp tree with output, work and eventlog folders, and copies the built
 * service, its config and the core into output. Processes are launched through mono, mono-service
 * or kill, always with work as the current directory and Mono's event log pointed at the eventlog
 * folder. Results are read back from the event-log files, from ZalleNo.log under work/ZalleNo, and
 * from the files left in output. StopService needs the lock file that StartService returned, so
 * the two are always paired. Fixed waits and WaitFor polling absorb the agent's one-second and
 * one-minute timers, and Dispose removes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace ZalleNo.Tests
{
    /// <summary>
    /// Runs the built agent as its users do, from a copy of the output folder, with its own working
    /// folder and a file event log, so that each command's results can be read back.
    /// </summary>
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// The "N" Guid format gives 32 hex digits with no dashes, so repeated or parallel runs
        /// never share a folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "ZalleNo.Tests." + Guid.NewGuid().ToString("N"));
        private readonly string output;
        private readonly string work;
        private readonly string eventLog;

        public AgentTests()
        {
            // Stands in for the install folder: the copied binaries live here, and tests put the
            // default ZalleNoSettings.config beside the executable.
            this.output = Directory.CreateDirectory(Path.Combine(this.root, "output")).FullName;
            // AgentMain falls back to the relative "ZalleNo" when LogPath is empty, and that path
            // resolves against this working folder, which is why LogFolder sits under it.
            this.work = Directory.CreateDirectory(Path.Combine(this.root, "work")).FullName;
            this.eventLog = Directory.CreateDirectory(Path.Combine(this.root, "eventlog")).FullName;
            // The files come from the test's own base directory, so the test build must carry
            // them; File.Copy throws if one is missing, and the test fails in its constructor.
            foreach (string name in new string[] { "ZalleNo.AgentService.exe", "ZalleNo.AgentService.exe.config", "ZalleNo.AgentCore.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(this.output, name));
            }
        }

        private string Exe
        {
            get { return Path.Combine(this.output, "ZalleNo.AgentService.exe"); }
        }

        private string LogFolder
        {
            get { return Path.Combine(this.work, "ZalleNo"); }
        }

        /// <summary>
        /// Recursive delete also removes the logs folder that the console test writes under root.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(this.root, true);
        }

        [Fact]
        public void ConsoleRunKeepsTheCoreRunningAndCopiesTheSettingsUnderLogPath()
        {
            string logPath = Path.Combine(this.root, "logs");
            string config = this.Exe + ".config";
            // The plain Replace only works if the shipped config has exactly key="LogPath"
            // value=""; otherwise the config is left unchanged and the later assertions fail.
            File.WriteAllText(config, File.ReadAllText(config).Replace("key=\"LogPath\" value=\"\"", "key=\"LogPath\" value=\"" + logPath + "\""));
            // A default settings file next to the executable gives the agent something to copy
            // into logPath.
            File.WriteAllText(Path.Combine(this.output, "ZalleNoSettings.config"), "<appSettings />");
            using (Process agent = this.Start("mono", "\"" + this.Exe + "\" /test"))
            {
                try
                {
                    Assert.True(WaitFor(() => this.EventLogText().Contains("Starting ZalleNo Agent, log in " + logPath)));
                    Assert.True(File.Exists(Path.Combine(logPath, "ZalleNoSettings.config")));
                    // A core that is missing, fails or returns would end the process or log it.
                    Assert.False(agent.WaitForExit(3000));
                    // With LogPath set, ZalleNo.log would land in logPath, so its absence after
                    // three seconds agrees with a core still blocked in Run.
                    Assert.False(File.Exists(Path.Combine(logPath, "ZalleNo.log")));
                }
                finally
                {
                    // Kill sits in finally so that a failed assertion never leaves the agent
                    // running while Dispose deletes its files.
                    agent.Kill();
                }
            }
        }

        [Fact]
        public void ServiceStopStopsTheCore()
        {
            string lockFile = this.StartService();
            // ZalleNo.log gets its line only once the core's Run has returned.
            Assert.False(File.Exists(Path.Combine(this.LogFolder, "ZalleNo.log")));
            this.StopService(lockFile);

            Assert.Contains("Stopping ZalleNo Agent", this.EventLogText());
            // This line is logged when the core's Run returns, here through the service stop.
            Assert.Contains("The ZalleNo Agent service started successfully.", this.ReadLog());
        }

        [Fact]
        public void UpdateSwapsTheCoreAndRunsItAgain()
        {
            string lockFile = this.StartService();
            string update = Path.Combine(this.output, "ZalleNo.AgentCore.dll.update");
            // A copy of the current core is enough: AgentMain.Run checks for this file every
            // second and signals the update only once.
            File.Copy(Path.Combine(this.output, "ZalleNo.AgentCore.dll"), update);

            // The service's timer checks once a minute.
            Assert.True(WaitFor(() => !File.Exists(update), 75));
            // After the swap the .update file is gone, but the core file must still be there.
            Assert.True(File.Exists(Path.Combine(this.output, "ZalleNo.AgentCore.dll")));
            // Gives the new core time to enter Run before the stop, so its own line gets written.
            Thread.Sleep(2000);
            this.StopService(lockFile);

            // One line for the core stopped by the update, one for the new core stopped with the
            // service.
            string[] started = this.ReadLog().Split('\n').Where(line => line.Contains("The ZalleNo Agent service started successfully.")).ToArray();
            Assert.Equal(2, started.Length);
        }

        [Fact]
        public void UpdateThatIsGoneLeavesTheCurrentCoreRunning()
        {
            string lockFile = this.StartService();
            string update = Path.Combine(this.output, "ZalleNo.AgentCore.dll.update");
            File.Copy(Path.Combine(this.output, "ZalleNo.AgentCore.dll"), update);
            // The core stops on the update signal; the update is then taken away before the
            // service's timer comes to swap it in.
            Assert.True(WaitFor(() => File.Exists(Path.Combine(this.LogFolder, "ZalleNo.log"))));
            // With the .update file removed, the swap has nothing to move in.
            File.Delete(update);

            // ReadLog is safe here because the wait above showed that ZalleNo.log exists; up to 75
            // s covers one pass of the minute timer.
            Assert.True(WaitFor(() => this.ReadLog().Contains("Error"), 75));
            Assert.True(File.Exists(Path.Combine(this.output, "ZalleNo.AgentCore.dll")));
            Thread.Sleep(2000);
            this.StopService(lockFile);

            string[] started = this.ReadLog().Split('\n').Where(line => line.Contains("The ZalleNo Agent service started successfully.")).ToArray();
            // Two lines: one for the core that stopped on the signal, and one for the unchanged
            // core that was started again and stopped with the service.
            Assert.Equal(2, started.Length);
        }

        [Fact]
        public void CleanupDeletesOnlyTheWorkingSettings()
        {
            string defaultSettings = Path.Combine(this.output, "ZalleNoSettings.config");
            string currentSettings = Path.Combine(this.LogFolder, "ZalleNoSettings.config");
            File.WriteAllText(defaultSettings, "<appSettings />");
            Directory.CreateDirectory(this.LogFolder);
            File.WriteAllText(currentSettings, "<appSettings />");

            // Exit code 0 means the cleanup command succeeded even though it removed a file.
            Assert.Equal(0, this.Run("mono", "\"" + this.Exe + "\" /cleanup"));
            Assert.False(File.Exists(currentSettings));
            Assert.True(File.Exists(defaultSettings));
        }

        /// <summary>
        /// Install has the core write the account beside the executable before it reaches the
        /// Windows service manager, which is not here, so only that part is checked.
        /// </summary>
        [Fact]
        public void SelfInstallWritesTheAccountAndUninstallRemovesIt()
        {
            string settings = Path.Combine(this.output, "ZalleNoSettings.config");
            // The exit code is not checked, unlike uninstall's below, because install goes on to
            // the service manager after writing the file.
            this.Run("mono", "\"" + this.Exe + "\" /install");
            Assert.Contains("ZalleNoUsername", File.ReadAllText(settings));

            Assert.Equal(0, this.Run("mono", "\"" + this.Exe + "\" /uninstall"));
            // The whole file is deleted, not just the two account keys.
            Assert.False(File.Exists(settings));
        }

        [Fact]
        public void SettingsAreCopiedWhenMissingOrOlderAndOnlyFromAnExistingDefault()
        {
            // Type.GetType returns null when the assembly or type cannot be found, which would
            // fail this test with a NullReferenceException.
            MethodInfo shouldUpdate = Type.GetType("ZalleNo.AgentService.Agent, ZalleNo.AgentService")
                .GetMethod("ShouldUpdateSettings", BindingFlags.NonPublic | BindingFlags.Static);
            string defaultSettings = Path.Combine(this.output, "ZalleNoSettings.config");
            string currentSettings = Path.Combine(this.work, "ZalleNoSettings.config");
            // Each call re-reads both files' state, so the steps below can change the files
            // between calls.
            Func<bool> copies = () => (bool)shouldUpdate.Invoke(null, new object[] { defaultSettings, currentSettings });

            // Neither file exists, so the result is false.
            Assert.False(copies());
            File.WriteAllText(currentSettings, "<appSettings />");
            // Only the current file exists; with no default there is nothing to copy.
            Assert.False(copies());

            File.WriteAllText(defaultSettings, "<appSettings />");
            File.Delete(currentSettings);
            // Only the default exists, so the missing current file gets copied.
            Assert.True(copies());

            File.WriteAllText(currentSettings, "<appSettings />");
            SetTimes(currentSettings, DateTime.Now.AddDays(-1));
            // The current file is a day old while the default is fresh, so the older copy is
            // replaced.
            Assert.True(copies());

            SetTimes(defaultSettings, DateTime.Now.AddDays(-2));
            // The default is now two days old against the current file's one day, so nothing is
            // copied.
            Assert.False(copies());
        }

        /// <summary>
        /// Where files have no creation time of their own, Mono takes the earlier of the change
        /// and write times, so both are set.
        /// </summary>
        private static void SetTimes(string path, DateTime time)
        {
            File.SetCreationTime(path, time);
            File.SetLastWriteTime(path, time);
        }

        private string StartService()
        {
            string lockFile = Path.Combine(this.root, "service.lock");
            // mono-service must exit with 0 within 30 s while the daemon keeps running; the
            // daemon's process id is left in the lock file.
            Assert.Equal(0, this.Run("mono-service", "-l:\"" + lockFile + "\" \"" + this.Exe + "\""));
            Assert.True(WaitFor(() => this.EventLogText().Contains("Starting ZalleNo Agent")));
            // One more second of slack after the start line before a test touches the service's
            // files or stops it.
            Thread.Sleep(1000);
            return lockFile;
        }

        private void StopService(string lockFile)
        {
            // Plain kill sends the default termination signal to the process id read from the lock
            // file.
            Assert.Equal(0, this.Run("kill", File.ReadAllText(lockFile).Trim()));
            // mono-service deletes its lock file as the process ends.
            Assert.True(WaitFor(() => !File.Exists(lockFile)));
        }

        private string ReadLog()
        {
            // File.ReadAllText throws if the log does not exist yet, so callers only read it once
            // it should be there.
            return File.ReadAllText(Path.Combine(this.LogFolder, "ZalleNo.log"));
        }

        private string EventLogText()
        {
            // Joins every .log file in any subfolder; when there are none the result is an empty
            // string, and Contains checks stay false.
            return string.Join("\n", Directory.GetFiles(this.eventLog, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        private int Run(string fileName, string arguments)
        {
            using (Process process = this.Start(fileName, arguments))
            {
                // The 30 s cap turns a hung process into a failed assertion; ExitCode is read only
                // after the process has exited.
                Assert.True(process.WaitForExit(30000));
                return process.ExitCode;
            }
        }

        private Process Start(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            // UseShellExecute must be false for EnvironmentVariables and WorkingDirectory to apply
            // to the child process.
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = this.work;
            // "local:" followed by a folder makes Mono's event log write plain files there instead
            // of using a system log.
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + this.eventLog;
            return Process.Start(startInfo);
        }

        /// <summary>
        /// The condition is checked before the deadline, so a condition that is already true
        /// returns at once; otherwise it is polled every 200 ms, about 100 checks for the default
        /// 20 s. Exceptions thrown by the condition propagate.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }
    }
}
