/*
 * Launches the native executable and keeps it updated through Squirrel. Main works in a fixed
 * order: logging and debugger checks, cleanup of a stray web component, choosing the update feed
 * from the native file version or a registry flag, running the install hooks (which set
 * IsFirstRun), launching the native app with the forwarded arguments, checking and applying
 * updates, and finally extracting and syncing the web component. Most stages have their own try,
 * so a failure is logged and later stages still run. The exception is the early return on a
 * scheduled run when the native app is not running.
 */
using ClickShare.Crypto;
using ClickShare.Helpers;
using ClickShare.Services;
using ClickShare.TamperProof;
using log4net;
using Microsoft.Win32;
using Ninject;
using Squirrel;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace ClickShare
{
    /// <summary>
    /// Entry point for the Melvorix ClickShare update client
    /// </summary>
    partial class Program
    {
        /// <summary>
        /// GetProcessesByName takes names without an extension, so the process name is derived by
        /// stripping it: "clickshare_native.exe" becomes "clickshare_native".
        /// </summary>
        private static readonly string nativeExeName = "clickshare_native.exe";
        private static readonly string nativeProcessName = Path.GetFileNameWithoutExtension(nativeExeName);
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                
        static void Main()
        {
            Logger.Configure(log4net.Core.Level.Debug);
            Logger.AddFileAppenders(null);

            // Exits the process with code 1 if a native, managed or remote debugger is found. The
            // check runs again before updates are applied.
            DebuggerDetection.DetectDebuggers();

            Log.Info("-----------------------");
            Log.Info("- Application started -");
            Log.Info("-----------------------");
            Log.Debug("Assembly name: " + Path.GetFileName(Assembly.GetEntryAssembly().Location) + ", fullname " + Assembly.GetEntryAssembly().FullName);

            // Later paths to the native executable and the web component archive are built from
            // this directory, so Main relies on being started in the app folder.
            var dir = Directory.GetCurrentDirectory();
            Log.Info("Current directory: " + dir);

            // Kill web component if it's a zombie
            try {
                // A web component process running without a native process beside it is treated as
                // left over and killed; errors are only logged.
                if (!Utility.IsRunningProcess(nativeProcessName))
                {
                    Utility.KillProcessByName("ClickShare Web Component");
                    Log.Info("Web component zombie is killed");
                }
            }
            catch (Exception e) {
                Log.Error(e.Message, e);
            }

            try
            {
                // Runs here and again at the end, so a component extracted on an earlier run
                // reaches a newly installed native folder before launch.
                UpdateWebComponentOfNativeAppDir();
            }
            catch (Exception e) {
                Log.Error(e.Message, e);
            }

            var kernel = new StandardKernel(new NinjectBindings());
            
            // Stays null if the native executable is missing, since only FileNotFoundException is
            // caught below.
            string updateFeedUrl = null;
            try
            {
                // Major, minor and build all equal to 99 select the nightly path, as with
                // 99.99.99.x. Any other version, such as 99.99.98, takes the release path. The
                // private part is not checked.
                var nativeVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(dir, nativeExeName));
                // detect nightly build or not
                if (nativeVersionInfo.FileMajorPart == 99 && nativeVersionInfo.FileMinorPart == 99 && nativeVersionInfo.FileBuildPart == 99)
                {
                    // nightly or unknown build

                    // check env. var. first
                    updateFeedUrl = UpdateService.GetUpdateUrlFromEnvironmentVariable();

                    // null string check
                    if (updateFeedUrl == null || updateFeedUrl == "https://feed.example/clickshare/beta")
                    {
                        // start nightly build daily process
                        updateFeedUrl = "https://feed-next.example/clickshare/alpha";
                    }
                }
                else
                {
                    // The release feed is the default, and the current-user installer key can
                    // switch it to prerelease. OpenSubKey yields null when the key is missing;
                    // IsPrereleaseFlag treats null as false, and using disposes null without
                    // error.
                    updateFeedUrl = "https://feed.example/clickshare/release";
                    using (var hk = Registry.CurrentUser.OpenSubKey(@"Software\Melvorix\ClickShare Installer"))
                    {
                        if (hk.IsPrereleaseFlag())
                        {
                            // prerelease daily process
                            updateFeedUrl = "https://feed-next.example/clickshare/prerelease";
                        }
                    }
                }
            }
            catch (FileNotFoundException fne)
            {
                Log.Error($"Can not find the file: { fne.Message}");
            }

            Log.Info("Update URL: " + updateFeedUrl);

            try
            {
                using (var mgr = new UpdateManager(updateFeedUrl))
                {
                    // CheckForUpdate().Result blocks and wraps failures in AggregateException.
                    // When it throws, the calendar registry update below is skipped and the error
                    // is only logged.
                    Log.Info(String.Format("Install::{0} future::{1} updates to apply:", mgr.CurrentlyInstalledVersion(), mgr.CheckForUpdate().Result.FutureReleaseEntry.Version));
                    UpdateManagerExtensions.CalendarIntegrationRegistryKeyUpdate();
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }
            
            // Run install handler
            InstallHelper.HandleEvents(updateFeedUrl, Log, kernel.Get<IRegistryService>());

            // Check not be affected for prepare update native app.
            try
            {
                // Get the update manager and prepare native app's environment
                using (var mgr = new UpdateManager(updateFeedUrl))
                {
                    // The inner try keeps a launch failure from skipping CheckAndApplyUpdates
                    // below.
                    try
                    {
                        string outPath = mgr.PrepareNativeExecuteFile(nativeExeName);

                        var args = Environment.GetCommandLineArgs();
                        // An exact match of the scheduled-task argument marks a run started by
                        // Task Scheduler. Returning ends Main at once and skips the update check
                        // and web component steps, so scheduled runs update only while the native
                        // app is running.
                        if (args.Any(arg => arg.Equals(CheckForUpdateTask.ExecArguments)))
                        {
                            // The update check is run by the Windows Task Scheduler.
                            Log.Debug("Intent to check for update");
                            if (Process.GetProcessesByName(nativeProcessName).Length == 0)
                            {
                                Log.Debug("App isn't running. Close.");
                                return;
                            }
                        }
                        else
                        {
                            KillExistingPresentSense();

                            using (var hk = Registry.LocalMachine.OpenSubKey(@"Software\Melvorix\ClickShare Installer"))
                            {
                                // True only when the machine-wide installer key records a silent
                                // MSI install and this launch is Squirrel's first run. A missing
                                // key makes IsMsiInstalledSilent return false.
                                if (hk.IsMsiInstalledSilent() && InstallHelper.IsFirstRun)
                                {
                                    Log.Info("Minimize UI because of MSI installation");
                                    args = args.Concat(new[] {"--minimized"}).ToArray();
                                }
                            }
                            if (args.Length < 1)
                            {
                                RunNativeApp(outPath);
                            }
                            else
                            {
                                // No need to check first arg because it is exe path.
                                var parameters = string.Join(" ", args.Skip(1).Select(arg => arg.Contains(" ") ? $"\"{arg}\"" : arg));
                                // Arguments after the executable path are joined with spaces, and
                                // any argument containing a space is quoted. For example, exe,
                                // --minimized, my file gives: --minimized "my file".
                                RunNativeAppWithParameters(outPath, parameters);
                            }
                        }
                        
                    }
                    catch (FileNotFoundException e)
                    {
                        Log.Error($"Can not find: {e.Message}");
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message, e);
                    }

                    // Runs after any launch attempt, whatever its result; exceptions that escape
                    // it are logged by the outer catch.
                    CheckAndApplyUpdates(mgr);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }

            try
            {
                // Check the web component extract status
                Log.Info("Check web component...");
                string sevenZipFilepath = dir + @"\WebComponent.7z";
                string extractFolderPath = dir + @"\WebComponent";
                // Extracts the archive in the current directory, then syncs again so the component
                // also reaches the native app's folder.
                Utility.ExtractWebComponent(Log, sevenZipFilepath, extractFolderPath);

                UpdateWebComponentOfNativeAppDir();
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }

            Log.Debug("Application closing.");

        }


        private static string GetFullPathToNativeExecutable(string nativeExeName, UpdateManager mgr)
        {
            // The directory comes from the WorkingDirectory of the Desktop entry that Squirrel
            // returns for the executable. Indexing throws if that entry is absent.
            return Path.Combine(mgr.GetShortcutsForExecutable(nativeExeName, ShortcutLocation.Desktop, null)[ShortcutLocation.Desktop].WorkingDirectory, nativeExeName);
        }

        private static void CheckAndApplyUpdates(UpdateManager mgr)
        {
            // Exits with code 1 if a debugger is attached at this point.
            DebuggerDetection.DetectDebuggers();

            Log.Info("Starting update procedure");
            Log.Debug($"Application name: {mgr.ApplicationName}");
            Log.Debug($"Root app directory: {mgr.RootAppDirectory}");
            Log.Debug($"The app is {(mgr.IsInstalledApp ? "installed" : "not installed")}");
            Log.Info($"Current installed version: {mgr.CurrentlyInstalledVersion()}");

            // A copy that is not installed has no Squirrel layout to update, so the procedure
            // stops here.
            if (!mgr.IsInstalledApp)
            {
                Log.Info("Aborting update procedure because this app isn't installed.");
                return;
            }

            try
            {
                Log.Info("Checking for updates...");
                var updateInfo = mgr.CheckForUpdate().Result;

                // Updates apply when no installed version is recorded or the installed one is
                // lower than the future release; equal versions do nothing.
                if (updateInfo.CurrentlyInstalledVersion?.Version == null || updateInfo.CurrentlyInstalledVersion?.Version < updateInfo.FutureReleaseEntry.Version)
                {
                    Log.Info($"{updateInfo.ReleasesToApply.Count} updates to apply:");
                    Log.Info("-----------------------");
                    updateInfo.ReleasesToApply.ForEach(release => Log.Info(string.Format("-> {0}", release.Version)));
                    Log.Info("-----------------------");

                    Log.Info("Downloading updates...");
                    mgr.DownloadReleases(updateInfo.ReleasesToApply).Wait();

                    Log.Info("Applying updates...");
                    // ApplyReleases returns the new version folder. Each .exe and .dll at its top
                    // level is checked in parallel, and any file without a trusted Authenticode
                    // signature is deleted before the native app is told to restart.
                    Parallel.ForEach(Directory.EnumerateFiles(mgr.ApplyReleases(updateInfo).Result).Where(fileName => fileName.EndsWith(".exe") || fileName.EndsWith(".dll")), fileName =>
                    {
                        if (AuthenticodeTools.IsTrusted(fileName))
                        {
                            Log.Info("Signature verified successfully: " + fileName);
                        }
                        else
                        {
                            Log.Info("Remove invalid file: " + fileName);
                            File.Delete(fileName);
                        }
                    });

                    // Check the web component extract status
                    string releaseFolder = $@"{mgr.RootAppDirectory}\app-{updateInfo.FutureReleaseEntry.Version}";
                    // The new folder follows Squirrel's app-<version> naming under the root, so
                    // the web component is extracted next to the new binaries.
                    string sevenZipFilepath = releaseFolder + @"\WebComponent.7z";
                    string extractFolderPath = releaseFolder + @"\WebComponent";
                    Utility.ExtractWebComponent(Log, sevenZipFilepath, extractFolderPath);

                    Log.Info("Notify the client app need to restart");

                    // Starts the trusted native executable with these flags to announce,
                    // minimized, that a restart is pending.
                    DoNativeAppCommand(mgr, "--needrestart \"ApplyReleasesWaiting\" --minimized");
                }
            }
            catch (AggregateException ae)
            {
                Log.Warn("Download failed!");
                // WebException failures are logged and marked handled. Any other exception is
                // rethrown inside a new AggregateException, which skips the completion log and
                // reaches Main's outer catch.
                ae.Handle(ex =>
                {
                    if (ex is System.Net.WebException)
                    {
                        Log.Warn("Web exception message: " + ex.Message);
                        if (ex.InnerException != null)
                        {
                            Log.Warn(ex.InnerException.Message);
                        }
                        return true;
                    }
                    return false;
                });
            }
            Log.Info("Update check completed.");
        }

        /// <summary>
        /// Starts the executable only when its Authenticode signature is trusted; an empty path
        /// only logs.
        /// </summary>
        private static void RunNativeApp(string nativeExecutableFullPath)
        {
            if (!String.IsNullOrEmpty(nativeExecutableFullPath))
            {
                Log.Debug($"The native ClickShare app will now be started. (Path: {nativeExecutableFullPath})");
                Log.Info($"Verify the signature of {nativeExecutableFullPath})");
                if (AuthenticodeTools.IsTrusted(nativeExecutableFullPath))
                {
                    Process.Start(nativeExecutableFullPath);
                }
                else
                {
                    Log.Error($"The native ClickShare app is invalid. (Path: {nativeExecutableFullPath})");
                }
            }
            else
            {
                Log.Debug($"The native ClickShare app was not found. (Path: {nativeExecutableFullPath})");
            }
        }

        /// <summary>
        /// Same checks as RunNativeApp; the parameters string goes to Process.Start unchanged as
        /// the argument line.
        /// </summary>
        private static void RunNativeAppWithParameters (string nativeExecutableFullPath, string parameters)
        {
            if (!String.IsNullOrEmpty(nativeExecutableFullPath))
            {
                Log.Debug($"The native ClickShare app will now be started with parameters. (Path: {nativeExecutableFullPath} {parameters})");
                Log.Info($"Verify the signature of {nativeExecutableFullPath})");
                if (AuthenticodeTools.IsTrusted(nativeExecutableFullPath))
                {
                    Process.Start(nativeExecutableFullPath, parameters);
                }
                else
                {
                    Log.Error($"The native ClickShare app is invalid. (Path: {nativeExecutableFullPath})");
                }
            }
            else
            {
                Log.Debug($"The native ClickShare app was not found. (Path: {nativeExecutableFullPath})");
            }
        }

        /// <summary>
        /// Resolves the path through Squirrel's shortcut data rather than the prepared outPath. An
        /// empty path is skipped silently, and an untrusted file is logged and not started.
        /// </summary>
        private static void DoNativeAppCommand(UpdateManager mgr, string parameters)
        {
            string path = GetFullPathToNativeExecutable(nativeExeName, mgr);

            if (!String.IsNullOrEmpty(path))
            {
                Log.Debug($"Ask the native ClickShare do command: {parameters})");
                Log.Info($"Verify the signature of {path})");
                if (AuthenticodeTools.IsTrusted(path))
                {
                    Process.Start(path, parameters);
                }
                else
                {
                    Log.Error($"The native ClickShare app is invalid. (Path: {path})");
                }
            }
        }

        private static void UpdateWebComponentOfNativeAppDir()
        {
            string nativeAppPathAtRegistry = "";
            string lastNativeAppPathAtRegistry = "";
            string nativeAppDir = "";

            // Check the the native app path is updated (App is reinstalled or first install)
            UpdateManagerExtensions.ReadRegistryNativeAppPath(ref lastNativeAppPathAtRegistry, ref nativeAppPathAtRegistry);

            // Both registry paths must be present; if either is missing, the sync ends with a log
            // line.
            if (string.IsNullOrEmpty(nativeAppPathAtRegistry))
            {
                Log.Info("REG NativeAppPath is empty!");
                return;
            }

            if (string.IsNullOrEmpty(lastNativeAppPathAtRegistry))
            {
                Log.Info("REG LastNativeAppPath is empty!");
                return;
            }

            Log.Info("REG NativeAppPath: " + nativeAppPathAtRegistry);
            Log.Info("REG LastNativeAppPath: " + lastNativeAppPathAtRegistry);

            nativeAppDir = Path.GetDirectoryName(nativeAppPathAtRegistry);

            var lastWebComponentDir = Path.GetDirectoryName(lastNativeAppPathAtRegistry) + @"\WebComponent";

            // Copies only when the previous folder has the extraction marker and the current one
            // lacks it. For example, with previous C:\A\native.exe and current C:\B\native.exe, it
            // copies when C:\A\WebComponent\.ExtractOK exists and C:\B\WebComponent\.ExtractOK
            // does not. A marker already present in the new folder makes the call do nothing.
            if (File.Exists(lastWebComponentDir + @"\.ExtractOK") &&
                !File.Exists(nativeAppDir + @"\WebComponent\.ExtractOK"))
            {
                // Install web component to the new native app dir
                Log.Info("Update web component...");
                UpdateManagerExtensions.UpdateWebComponent(lastNativeAppPathAtRegistry, nativeAppPathAtRegistry);
            }
        }
    }
}
