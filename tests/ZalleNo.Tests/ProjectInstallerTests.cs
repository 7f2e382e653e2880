/*
 * Drives ProjectInstaller directly with a hand-built context of targetdir and account values, then
 * reads the settings file back as XML. One test covers the install and uninstall round trip on an
 * existing file. The other covers the failure messages when the directory does not exist.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using ZalleNo.AgentWindowsService;

namespace ZalleNo.Tests
{
    /// <summary>
    /// Gives ProjectInstaller the context that installutil would, and calls it as installutil does.
    /// </summary>
    public class ProjectInstallerTests
    {
        private static ProjectInstaller CreateInstaller(string targetDir)
        {
            ProjectInstaller installer = new ProjectInstaller();
            installer.Context = new InstallContext();
            installer.Context.Parameters["targetdir"] = targetDir;
            installer.Context.Parameters["ZalleNoUsername"] = "Agent.User";
            // The password holds <, >, & and a quote, so it must be escaped when written and come
            // back unchanged.
            installer.Context.Parameters["ZalleNoPassword"] = "Pa<ss>&\"word";
            return installer;
        }

        [Fact]
        public void InstallWritesTheAccountAndUninstallRemovesIt()
        {
            string targetDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ZalleNo.Tests." + Guid.NewGuid().ToString("N"))).FullName;
            string settings = Path.Combine(targetDir, "ZalleNoSettings.config");
            // The existing file holds a stale username and an unrelated key, to show that the
            // install replaces one and keeps the other.
            File.WriteAllText(settings, "<appSettings><add key=\"ZalleNoUsername\" value=\"old\" /><add key=\"Other\" value=\"kept\" /></appSettings>");
            try
            {
                CreateInstaller(targetDir).Install(new Hashtable());
                // A lookup keeps duplicate keys, so comparing against one-element arrays also
                // catches a duplicated add element.
                ILookup<string, string> values = XElement.Load(settings).Elements("add")
                    .ToLookup(add => (string)add.Attribute("key"), add => (string)add.Attribute("value"));
                Assert.Equal(new[] { "Agent.User" }, values["ZalleNoUsername"]);
                Assert.Equal(new[] { "Pa<ss>&\"word" }, values["ZalleNoPassword"]);
                Assert.Equal(new[] { "kept" }, values["Other"]);

                // A null saved state is passed, as for an uninstall with nothing saved; the file
                // goes but the directory stays.
                CreateInstaller(targetDir).Uninstall(null);
                Assert.False(File.Exists(settings));
                Assert.True(Directory.Exists(targetDir));
            }
            finally
            {
                Directory.Delete(targetDir, true);
            }
        }

        [Fact]
        public void MissingTargetDirFailsInstallAndUninstall()
        {
            // The directory is never created, so both calls hit the does-not-exist branch.
            string targetDir = Path.Combine(Path.GetTempPath(), "ZalleNo.Tests." + Guid.NewGuid().ToString("N"));

            InstallException installFailure = Assert.Throws<InstallException>(() => CreateInstaller(targetDir).Install(new Hashtable()));
            Assert.Contains(targetDir, installFailure.Message);
            InstallException uninstallFailure = Assert.Throws<InstallException>(() => CreateInstaller(targetDir).Uninstall(null));
            // The uninstall message is matched exactly, while the install message only has to name
            // the path.
            Assert.Equal("The ZalleNo Agent uninstall failed.", uninstallFailure.Message);
            Assert.False(Directory.Exists(targetDir));
        }
    }
}
