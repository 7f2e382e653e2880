/*
 * Recognises command-line switches by comparing each whole argument against fixed strings. Every
 * public check hands its switch to one shared linear search, so several switches can be present at
 * once and none rules out another.
 */
namespace ZalleNo.Common
{
    internal static class CommandLineArguments
    {
        private const string ArgUninstall = "/uninstall";
        private const string ArgInstall = "/install";
        private const string ArgTest = "/test";
        private const string ArgSignUp = "/signup";
        private const string ArgCleanup = "/cleanup";

        public static bool IsSignUp(string[] args)
        {
            return HasString(args, ArgSignUp);
        }

        public static bool IsInstall(string[] args)
        {
            return HasString(args, ArgInstall);
        }

        public static bool IsCleanup(string[] args)
        {
            return HasString(args, ArgCleanup);
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "/Install" or "install" returns false. An empty
        /// array returns false, and a null array throws when the loop starts.
        /// </summary>
        private static bool HasString(string[] args, string searchString)
        {
            foreach (var arg in args)
            {
                if (string.Equals(arg, searchString))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsUnInstall(string[] args)
        {
            return HasString(args, ArgUninstall);
        }

        public static bool IsTest(string[] args)
        {
            return HasString(args, ArgTest);
        }
    }
}
