// Stand-in for Squirrel.Windows' UpdateManager, ReleaseEntry, UpdateInfo and ShortcutLocation:
// reads a RELEASES feed (folder or http(s) through the system proxy), downloads, checks and unpacks packages,
// then runs the new release's exe with --squirrel-updated VERSION and waits for it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using NuGet;
using Squirrel.Shell;

namespace Squirrel
{
    /// <summary>
    /// Only two locations; Squirrel.Windows' enum also has Startup, AppRoot and Taskbar, among
    /// others.
    /// </summary>
    [Flags]
    public enum ShortcutLocation
    {
        StartMenu = 1,
        Desktop = 2
    }

    public class ReleaseEntry
    {
        public string SHA1 { get; set; }
        public string Filename { get; set; }
        public long Filesize { get; set; }
        public SemanticVersion Version { get; set; }

        // A RELEASES line: "<SHA1> <file name> <size>", the file name being "<id>-<version>-full.nupkg"
        public static ReleaseEntry ParseLine(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var match = Regex.Match(parts[1], @"^.+?-(\d+(\.\d+)+(-[^-]+)?)-full\.nupkg$");
            return new ReleaseEntry { SHA1 = parts[0], Filename = parts[1], Filesize = long.Parse(parts[2]), Version = SemanticVersion.Parse(match.Groups[1].Value) };
        }

        public static List<ReleaseEntry> ParseReleaseFile(string text)
        {
            return text.Split('\n').Where(l => l.Trim().Length > 0).Select(ParseLine).ToList();
        }

        public override string ToString()
        {
            return $"{SHA1} {Filename} {Filesize}";
        }
    }

    public class UpdateInfo
    {
        public ReleaseEntry CurrentlyInstalledVersion { get; set; }
        public ReleaseEntry FutureReleaseEntry { get; set; }
        public List<ReleaseEntry> ReleasesToApply { get; set; } = new List<ReleaseEntry>();
    }

    public class UpdateManager : IDisposable
    {
        private readonly string urlOrPath;
        private readonly string exeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

        public UpdateManager(string urlOrPath)
        {
            this.urlOrPath = urlOrPath;
        }

        public string RootAppDirectory => Path.GetDirectoryName(exeDir);

        public string ApplicationName => Path.GetFileName(RootAppDirectory);

        public bool IsInstalledApp => Path.GetFileName(exeDir).StartsWith("app-") && File.Exists(Path.Combine(RootAppDirectory, "Update.exe"));

        private string UninstallKey => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + ApplicationName;

        public SemanticVersion CurrentlyInstalledVersion()
        {
            return IsInstalledApp ? SemanticVersion.Parse(Path.GetFileName(exeDir).Substring(4)) : null;
        }

        private byte[] ReadFromFeed(string fileName)
        {
            var address = urlOrPath.TrimEnd('/', '\\') + "/" + fileName;
            if (!address.StartsWith("http:") && !address.StartsWith("https:"))
            {
                return File.ReadAllBytes(address);
            }
            using (var client = new WebClient())
            {
                return client.DownloadData(address);
            }
        }

        public Task<UpdateInfo> CheckForUpdate()
        {
            return Task.Run(() =>
            {
                var remote = ReleaseEntry.ParseReleaseFile(System.Text.Encoding.UTF8.GetString(ReadFromFeed("RELEASES")));
                var info = new UpdateInfo
                {
                    CurrentlyInstalledVersion = Utility.FindCurrentVersion(Utility.LoadLocalReleases(RootAppDirectory)),
                    FutureReleaseEntry = Utility.FindCurrentVersion(remote)
                };
                if (info.CurrentlyInstalledVersion == null || info.CurrentlyInstalledVersion.Version < info.FutureReleaseEntry.Version)
                {
                    info.ReleasesToApply.Add(info.FutureReleaseEntry);
                }
                return info;
            });
        }

        public Task DownloadReleases(IEnumerable<ReleaseEntry> releases)
        {
            return Task.Run(() =>
            {
                foreach (var release in releases)
                {
                    var data = ReadFromFeed(release.Filename);
                    string sha1;
                    using (var hash = SHA1.Create())
                    {
                        sha1 = BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "");
                    }
                    if (data.Length != release.Filesize || !string.Equals(sha1, release.SHA1, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Checksum or size of the downloaded package is wrong: " + release.Filename);
                    }
                    File.WriteAllBytes(Path.Combine(Utility.PackageDirectoryForAppDir(RootAppDirectory), release.Filename), data);
                }
            });
        }

        public Task<string> ApplyReleases(UpdateInfo updateInfo)
        {
            return Task.Run(() =>
            {
                var release = Utility.FindCurrentVersion(updateInfo.ReleasesToApply);
                var packageDir = Utility.PackageDirectoryForAppDir(RootAppDirectory);
                var appDir = Utility.AppDirForRelease(RootAppDirectory, release);
                var prefix = "lib/net45/";
                Directory.CreateDirectory(appDir);
                foreach (var file in new ZipPackage(Path.Combine(packageDir, release.Filename)).GetFiles().Where(f => f.Path.Replace('\\', '/').StartsWith(prefix)))
                {
                    var target = Path.Combine(appDir, file.Path.Replace('\\', '/').Substring(prefix.Length));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (var input = file.GetStream())
                    using (var output = File.Create(target))
                    {
                        input.CopyTo(output);
                    }
                }
                var releasesFile = Path.Combine(packageDir, "RELEASES");
                var entries = Utility.LoadLocalReleases(RootAppDirectory).Where(e => e.Filename != release.Filename).Concat(new[] { release });
                File.WriteAllLines(releasesFile, entries.Select(e => e.ToString()));
                // Only the entry assembly's exe in the new folder gets the hook, and the wait has
                // no time limit; Squirrel.Windows runs the hook on each Squirrel-aware exe there
                // and stops waiting after a timeout.
                var hook = new ProcessStartInfo(Path.Combine(appDir, Path.GetFileName(Assembly.GetEntryAssembly().Location)), "--squirrel-updated " + release.Version) { UseShellExecute = false, WorkingDirectory = appDir };
                using (var process = Process.Start(hook))
                {
                    process.WaitForExit();
                }
                return appDir;
            });
        }

        public Dictionary<ShortcutLocation, ShellLink> GetShortcutsForExecutable(string exeName, ShortcutLocation locations, string programArguments)
        {
            if (!IsInstalledApp)
            {
                throw new InvalidOperationException("Update.exe not found, not a Squirrel-installed app?");
            }
            var appDir = Utility.AppDirForRelease(RootAppDirectory, Utility.FindCurrentVersion(Utility.LoadLocalReleases(RootAppDirectory)));
            // Only Target, WorkingDirectory and Arguments are filled; Squirrel.Windows also sets
            // the icon and description from the package.
            return ((ShortcutLocation[])Enum.GetValues(typeof(ShortcutLocation))).Where(l => locations.HasFlag(l)).ToDictionary(l => l, l => new ShellLink
            {
                Target = Path.Combine(RootAppDirectory, exeName),
                WorkingDirectory = appDir,
                Arguments = programArguments
            });
        }

        // Asynchronous, as its callers await it: the entry is written on another thread a moment later.
        public Task CreateUninstallerRegistryEntry()
        {
            return Task.Run(async () =>
            {
                await Task.Delay(100);
                // Four values are written; Squirrel.Windows also writes DisplayIcon, Publisher,
                // QuietUninstallString and others from the package.
                using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", ApplicationName);
                    key.SetValue("DisplayVersion", CurrentlyInstalledVersion()?.ToString() ?? "");
                    key.SetValue("InstallLocation", RootAppDirectory);
                    key.SetValue("UninstallString", "\"" + Path.Combine(RootAppDirectory, "Update.exe") + "\" --uninstall");
                }
            });
        }

        public void RemoveUninstallerRegistryEntry()
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }

        public void Dispose()
        {
        }
    }
}
