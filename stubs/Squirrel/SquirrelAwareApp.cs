// Stand-in for Squirrel.Windows' SquirrelAwareApp: runs the installer hook named by the first argument.
using System;
using NuGet;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        public static void HandleEvents(Action<SemanticVersion> onInitialInstall = null, Action<SemanticVersion> onAppUpdate = null,
            Action<SemanticVersion> onAppObsoleted = null, Action<SemanticVersion> onAppUninstall = null, Action onFirstRun = null)
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length < 2)
            {
                return;
            }
            if (args[1] == "--squirrel-firstrun")
            {
                onFirstRun?.Invoke();
                return;
            }
            Action<SemanticVersion> handler;
            switch (args[1])
            {
                case "--squirrel-install": handler = onInitialInstall; break;
                case "--squirrel-updated": handler = onAppUpdate; break;
                case "--squirrel-obsolete": handler = onAppObsoleted; break;
                case "--squirrel-uninstall": handler = onAppUninstall; break;
                default: return;
            }
            // A handler that throws is not caught here; Squirrel.Windows logs the error and exits
            // with -1.
            handler?.Invoke(SemanticVersion.Parse(args[2]));
            Environment.Exit(0);
        }
    }
}
