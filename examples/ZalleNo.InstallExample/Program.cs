using System.Collections;
using System.Configuration.Install;
using ZalleNo.AgentWindowsService;

namespace ZalleNo.InstallExample
{
    /// <summary>
    /// Does installutil's part where installutil cannot run ProjectInstaller, as under Mono, which
    /// sets no Context: the installutil-style switches /targetdir=, /ZalleNoUsername= and
    /// /ZalleNoPassword= become the installer's context, and /u uninstalls instead of installing.
    /// The switches are split here because Mono's InstallContext keeps the slash in each name and
    /// lower-cases the values, which would change the password.
    /// </summary>
    internal static class Program
    {
        public static void Main(string[] args)
        {
            ProjectInstaller installer = new ProjectInstaller();
            installer.Context = new InstallContext();
            foreach (string arg in args)
            {
                string[] parameter = arg.TrimStart('/', '-').Split(new char[] { '=' }, 2);
                installer.Context.Parameters[parameter[0]] = parameter.Length == 2 ? parameter[1] : "true";
            }
            if (installer.Context.IsParameterTrue("u"))
            {
                installer.Uninstall(null);
            }
            else
            {
                installer.Install(new Hashtable());
            }
        }
    }
}
