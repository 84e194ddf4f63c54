// Stand-in for Squirrel.Windows' UpdateManager (the package squirrel.windows is not served here).
// It reads the RELEASES file of a folder or an http(s) URL, lists the releases newer than the
// running program, and fetches the newest one into a packages folder beside the program.
// Installing a release and making shortcuts are the work of Squirrel's installer, not done here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Squirrel
{
    public class UpdateManager : IDisposable
    {
        readonly string source;

        public UpdateManager(string urlOrPath)
        {
            source = IsUrl(urlOrPath) ? urlOrPath.TrimEnd('/') : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, urlOrPath);
        }

        static bool IsUrl(string path)
        {
            return path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        static string ThisExe
        {
            get { return Assembly.GetEntryAssembly().Location; }
        }

        public async Task<UpdateInfo> CheckForUpdate()
        {
            string releases;
            if (IsUrl(source))
            {
                using (var web = new WebClient())
                    releases = await web.DownloadStringTaskAsync(source + "/RELEASES");
            }
            else
                releases = File.ReadAllText(Path.Combine(source, "RELEASES"));

            var current = Assembly.GetEntryAssembly().GetName().Version;
            return new UpdateInfo
            {
                ReleasesToApply = releases.Split('\n').Select(ReleaseEntry.Parse)
                    .Where(r => r != null && r.Version > current).OrderBy(r => r.Version).ToList()
            };
        }

        /// <summary>Fetches the newest release into the packages folder beside the program; it does not install it.</summary>
        public async Task<ReleaseEntry> UpdateApp()
        {
            var newest = (await CheckForUpdate()).ReleasesToApply.LastOrDefault();
            if (newest == null)
                return null;

            var packages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "packages");
            Directory.CreateDirectory(packages);
            var target = Path.Combine(packages, newest.Filename);
            if (IsUrl(source))
            {
                using (var web = new WebClient())
                    await web.DownloadFileTaskAsync(source + "/" + newest.Filename, target);
            }
            else
                File.Copy(Path.Combine(source, newest.Filename), target, true);
            return newest;
        }

        // Shortcuts belong to Squirrel's installer, which this stand-in does not have: these do nothing.
        public void CreateShortcutForThisExe() { }

        public void RemoveShortcutForThisExe() { }

        public static void RestartApp()
        {
            Process.Start(ThisExe);
            Environment.Exit(0);
        }

        public static void RestartAppWhenExited()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Process.Start(ThisExe);
        }

        public void Dispose() { }
    }

    public class UpdateInfo
    {
        public List<ReleaseEntry> ReleasesToApply { get; set; }
    }

    public class ReleaseEntry
    {
        static readonly Regex FullPackage = new Regex(@"-(\d+(\.\d+){1,3})-full\.nupkg$", RegexOptions.IgnoreCase);

        public string Filename { get; private set; }
        public Version Version { get; private set; }

        /// <summary>A line of RELEASES: SHA1, file name, size; null for any other line.</summary>
        public static ReleaseEntry Parse(string line)
        {
            var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 3)
                return null;
            var match = FullPackage.Match(fields[1]);
            return match.Success ? new ReleaseEntry { Filename = fields[1], Version = new Version(match.Groups[1].Value) } : null;
        }
    }
}
