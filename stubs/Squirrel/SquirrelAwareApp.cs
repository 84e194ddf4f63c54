// Stand-in for Squirrel.Windows' SquirrelAwareApp (the package squirrel.windows is not served here):
// calls the action that matches the --squirrel-* argument that Squirrel's installer starts the program with.
using System;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null,
            Action<Version> onAppUninstall = null, Action onFirstRun = null)
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length < 2)
                return;
            if (args[1] == "--squirrel-firstrun")
            {
                if (onFirstRun != null)
                    onFirstRun();
                return;
            }

            Action<Version> handler;
            switch (args[1])
            {
                case "--squirrel-install":
                    handler = onInitialInstall;
                    break;
                case "--squirrel-updated":
                    handler = onAppUpdate;
                    break;
                case "--squirrel-uninstall":
                    handler = onAppUninstall;
                    break;
                default:
                    return;
            }
            if (handler != null && args.Length > 2)
                handler(new Version(args[2]));
            // These runs are the installer's: the program itself does not start.
            Environment.Exit(0);
        }
    }
}
