/*
 * Lets Squirrel handle the install, update, uninstall and first-run events at startup, creating or
 * removing the program shortcut. On first run it shows the installation-complete dialog and
 * schedules a relaunch if the user chose to launch.
 */
using System.Windows;
using System.Windows.Threading;
using Squirrel;

namespace LISST_TAU
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            try
            {
                // Set only inside the onFirstRun callback; the dialog is shown after the update
                // manager has been disposed.
                bool ShowTheWelcomeWizard = false;
                using(var mgr = new UpdateManager(LISST_TAU.Properties.Settings.Default.UpdateURL))
                {
                    SquirrelAwareApp.HandleEvents(
                        onInitialInstall: v => mgr.CreateShortcutForThisExe(),
                        onAppUpdate: v => mgr.CreateShortcutForThisExe(),
                        onAppUninstall: v => mgr.RemoveShortcutForThisExe(),
                        onFirstRun: () =>
                        {
                            ShowTheWelcomeWizard = true;
                        });
                }
                if (ShowTheWelcomeWizard)
                {
                    var completeWindow = new InstallationCompleteWindow();
                    completeWindow.ShowDialog();
                    if (completeWindow.RunApplication)
                    {
                        // Relaunches the program once this process exits; the dialog's
                        // RunApplication flag decides whether this happens.
                        UpdateManager.RestartAppWhenExited();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
