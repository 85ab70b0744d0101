using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Reflection;
using System.Net.NetworkInformation;
using log4net;
using Microsoft.Win32;
using Squirrel;
using ClickShare.Crypto;
using ClickShare.Helpers;
using Ninject;
using System.Diagnostics;

namespace ClickShare
{
    internal class Program
    {
        private static readonly string nativeExeName = "clickshare_native.exe";
        private static readonly string nativeProcessName = Path.GetFileNameWithoutExtension(nativeExeName);
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static FileVersionInfo nativeVersionInfo;

        private static void Main()
        {
            Logger.Configure();
            Logger.AddFileAppenders(Logger.LoggingLevel.Debug);
            TamperProof.DebuggerDetection.DetectDebuggers();
            Log.Info("-----------------------");
            Log.Info("- Application started -");
            Log.Info("-----------------------");
            Log.Debug("Assembly name: " + Path.GetFileName(Assembly.GetEntryAssembly().Location) + ", fullname " + Assembly.GetEntryAssembly().FullName);

            var currentDirectory = Directory.GetCurrentDirectory();
            Log.Info("Current directory: " + currentDirectory);
            StandardKernel kernel = new StandardKernel(new NinjectBindings());

            string updateUrl = null;
            try
            {
                nativeVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(currentDirectory, nativeExeName));
                if (nativeVersionInfo.FileMajorPart == 99 && nativeVersionInfo.FileMinorPart == 99 && nativeVersionInfo.FileBuildPart == 99)
                {
                    updateUrl = UpdateService.GetUpdateUrlFromEnvironmentVariable();
                    updateUrl = updateUrl == null || updateUrl == "https://assets.cloud.vendor.example/clickshare/beta" ? "https://assets.vendorcloud.example/clickshare/alpha" : updateUrl;
                }
                else
                {
                    updateUrl = "https://assets.cloud.vendor.example/clickshare/release";
                    using (var registryKey = Registry.CurrentUser.OpenSubKey(@"Software\Melvorix\ClickShare Installer"))
                    {
                        if (registryKey.IsPrereleaseFlag())
                        {
                            updateUrl = "https://assets.vendorcloud.example/clickshare/prerelease";
                        }
                    }
                }
            }
            catch (FileNotFoundException ex)
            {
                Log.Error("Can not find the file: " + ex.Message);
            }

            Log.Info("Update URL: " + updateUrl);

            InstallHelper.HandleEvents(updateUrl, Log, kernel.Get<Services.IRegistryService>());

            try
            {
                using (var mgr = new UpdateManager(updateUrl))
                {
                    try
                    {
                        var executeFilename = mgr.PrepareNativeExecuteFile(nativeExeName);
                        var args = Environment.GetCommandLineArgs();
                        if (args.Any(arg => arg.Equals(CheckForUpdateTask.ExecArguments)))
                        {
                            Log.Debug("Intent to check for update");
                            var clicksharePos = Process.GetProcessesByName(nativeProcessName);
                            if (clicksharePos.Length == 0)
                            {
                                Log.Debug("App isn't running. Close.");
                                return;
                            }
                        }
                        else
                        {
                            KillExistingPresentSense();

                            if (args.Length < 1)
                            {
                                RunNativeApp(executeFilename);
                            }
                            else
                            {
                                var arg = string.Join(" ", args, 1, args.Length - 1);
                                RunNativeAppWithParameters(executeFilename, arg);
                            }
                        }
                    }
                    catch (FileNotFoundException e)
                    {
                        Log.Error("Can not find: " + e.Message);
                    }
                    catch (DirectoryNotFoundException e)
                    {
                        Log.Error("Can not find: " + e.Message);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.Message, e);
                    }

                    CheckAndApplyUpdates(mgr);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }

            Log.Debug("Application closing.");
        }

        private static string GetFullPathToNativeExecutable(string nativeExeName, UpdateManager mgr)
        {
            var nativeShortCut = mgr.GetShortcutsForExecutable(nativeExeName, ShortcutLocation.Desktop);
            var workingDirectory = nativeShortCut[ShortcutLocation.Desktop].WorkingDirectory;
            return Path.Combine(workingDirectory, nativeExeName);
        }

        private static void CheckAndApplyUpdates(UpdateManager mgr)
        {
            TamperProof.DebuggerDetection.DetectDebuggers();
            Log.Info("Starting update procedure");
            Log.Debug($"Application name: {mgr.ApplicationName}");
            Log.Debug($"Root app directory: {mgr.RootAppDirectory}");
            Log.Debug($"The app is {(mgr.IsInstalledApp ? "installed" : "not installed")}");
            Log.Info($"Current installed version: {mgr.CurrentlyInstalledVersion()}");
            if (!mgr.IsInstalledApp)
            {
                Log.Info("Aborting update procedure because this app isn't installed.");
                return;
            }

            try
            {
                Log.Info("Checking for updates...");
                var updateInfo = mgr.CheckForUpdate().Result;

                if (updateInfo.CurrentlyInstalledVersion?.Version == null || updateInfo.CurrentlyInstalledVersion?.Version < updateInfo.FutureReleaseEntry.Version)
                {
                    Log.Info($"{updateInfo.ReleasesToApply.Count} updates to apply:");
                    Log.Info("-----------------------");
                    updateInfo.ReleasesToApply.ForEach(release => Log.Info($"-> {release.Version}"));
                    Log.Info("-----------------------");

                    Log.Info("Downloading updates...");
                    mgr.DownloadReleases(updateInfo.ReleasesToApply).Wait();

                    Log.Info("Applying updates...");
                    //Verify only exe and dll, not for js, sys ,dat
                    Parallel.ForEach(Directory.EnumerateFiles(mgr.ApplyReleases(updateInfo).Result).Where(
                        fileName => fileName.EndsWith(".exe") || fileName.EndsWith(".dll")),
                        fileName =>
                    {
                        if (!AuthenticodeTools.IsTrusted(fileName))
                        {
                            Log.Info($"Remove invalid file: {fileName}");
                            File.Delete(fileName);
                        }
                        else
                        {
                            Log.Info($"Signature verified successfully: {fileName}");
                        }
                    });

                    Log.Info("Notify the client app need to restart");
                    DoNativeAppCommand(mgr, "--needrestart \"ApplyReleasesWaiting\" --minimized");
                }
            }
            catch (AggregateException e)
            {

                Log.Warn("Download failed!");
                e.Handle((ex) =>
                {
                    if (ex is WebException)
                    {
                        Log.Warn($"Web exception message: {ex.Message}");
                        if (ex.InnerException != null)
                            Log.Warn(ex.InnerException.Message);
                        return true;
                    }
                    return false;
                });
            }

            Log.Info("Update check completed.");
        }

        private static void RunNativeApp(string nativeExecutableFullPath)
        {
            if (!string.IsNullOrEmpty(nativeExecutableFullPath))
            {
                Log.Debug("The native ClickShare app will now be started. (Path: " + nativeExecutableFullPath + ")");
                Log.Info("Verify the signature of " + nativeExecutableFullPath + ")");
                if (AuthenticodeTools.IsTrusted(nativeExecutableFullPath))
                {
                    Process.Start(nativeExecutableFullPath);
                }
                else
                {
                    Log.Error("The native ClickShare app is invalid. (Path: " + nativeExecutableFullPath + ")");
                }
            }
            else
            {
                Log.Debug("The native ClickShare app was not found. (Path: " + nativeExecutableFullPath + ")");
            }
        }

        private static void RunNativeAppWithParameters(string nativeExecutableFullPath, string parameters)
        {
            if (!string.IsNullOrEmpty(nativeExecutableFullPath))
            {
                Log.Debug("The native ClickShare app will now be started with parameters. (Path: " + nativeExecutableFullPath + " " + parameters + ")");
                Log.Info("Verify the signature of " + nativeExecutableFullPath + ")");
                if (AuthenticodeTools.IsTrusted(nativeExecutableFullPath))
                {
                    Process.Start(nativeExecutableFullPath, parameters);
                }
                else
                {
                    Log.Error("The native ClickShare app is invalid. (Path: " + nativeExecutableFullPath + ")");
                }
            }
            else
            {
                Log.Debug("The native ClickShare app was not found. (Path: " + nativeExecutableFullPath + ")");
            }
        }

        private static void DoNativeAppCommand(UpdateManager mgr, string parameters)
        {
            var nativeExecutableFullPath = GetFullPathToNativeExecutable(nativeExeName, mgr);
            if (!string.IsNullOrEmpty(nativeExecutableFullPath))
            {
                Log.Debug("Ask the native ClickShare do command: " + parameters + ")");
                Log.Info("Verify the signature of " + nativeExecutableFullPath + ")");
                if (AuthenticodeTools.IsTrusted(nativeExecutableFullPath))
                {
                    Process.Start(nativeExecutableFullPath, parameters);
                }
                else
                {
                    Log.Error("The native ClickShare app is invalid. (Path: " + nativeExecutableFullPath + ")");
                }
            }
        }

        private static void KillExistingPresentSense()
        {
            foreach (var process in Process.GetProcessesByName("PresentSense"))
            {
                Log.Warn($"Kill PresentSense process ID: {process.Id}");
                process.Kill();
            }
        }
    }
}
