/*
 * Checks a Squirrel update source and applies pending releases for a WPF application.
 * CheckForUpdates keeps its UpdateManager in a field and sets UpdateAvailible, and UpdateApp runs
 * the check first if no manager exists yet; exit disposes the manager, and errors are swallowed.
 */
using Squirrel;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace SqAppUpdaterLibrary
{
    public class SquirrelUpdater
    {
        UpdateManager updateManager { get; set; }
        string UpdateURL { get; set; }
        public bool UpdateAvailible;

        public SquirrelUpdater(string updatePath)
        {
            UpdateURL = updatePath;
            Application.Current.Exit += new ExitEventHandler(OnApplicationExit);
        }


        public async Task<UpdateInfo> CheckForUpdates()
        {
            try
            {
                using (updateManager = new UpdateManager(UpdateURL))
                {
                    UpdateInfo updateCheck =
                        await updateManager.CheckForUpdate();

                    // The flag is only ever set to true, so a later check that finds nothing
                    // leaves an earlier true in place.
                    if (updateCheck.ReleasesToApply.Any())
                        UpdateAvailible = true;
                    else
                        return null;
                }
            }
            catch
            { }
            // Both paths return null, so callers learn the result only through UpdateAvailible.
            return null;
        }

        public async Task UpdateApp()
        {
            try
            {
                if (updateManager == null)
                    await CheckForUpdates();
                if (UpdateAvailible == true)
                    await updateManager.UpdateApp();
            }
            catch
            { }
        }

        void OnApplicationExit(object sender, EventArgs e)
        {
            // Any exception is ignored, including the case where no check ever ran and the field
            // is null.
            try { updateManager.Dispose(); } catch { }
        }
    }
}
