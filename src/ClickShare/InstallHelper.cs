/*
 * Runs the installer lifecycle hooks that Squirrel dispatches from the command line, keeping
 * shortcuts, startup and uninstaller registry entries and the scheduled update task in step with
 * install, update and uninstall. It must run early in Main, because the first-run hook sets
 * IsFirstRun, which Main reads afterwards to decide whether to start minimized. Errors inside the
 * hooks reach the outer catch, which rethrows all but the not-installed case.
 */
using ClickShare.Helpers;
using Microsoft.Win32;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TaskScheduler;
using Squirrel;
using NuGet;
using ClickShare.Services;

namespace ClickShare
{
    public class InstallHelper
    {

        /// <summary>
        /// Handling events starts here. This has to be called at the beginning of the application
        /// </summary>
        /// <param name="updateUrl"></param>
        public static void HandleEvents(string updateUrl, ILog log, IRegistryService registryService)
        {
            try
            {
                // One manager is shared by every hook and disposed once HandleEvents returns.
                using (var mgr = new UpdateManager(updateUrl))
                {
                    SquirrelAwareApp.HandleEvents(
                        onInitialInstall: (version) =>
                        {
                            log.Debug("onInitialInstall.");

                            // The Start Menu shortcut is created only when no .lnk named after the
                            // entry assembly exists in the fixed subfolder of the common Programs
                            // folder, so an existing shortcut is left untouched.
                            if (!File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), @"Programs\Melvorix", Assembly.GetEntryAssembly().GetName().Name + ".lnk")))
                            {
                                log.Debug("Creating start menu shortcut.");
                                mgr.CreateShortcutForClickShareClient(Path.GetFileName(Assembly.GetEntryAssembly().Location), false);
                            }

                            log.Debug("Creating registry key to run on windows startup.");
                            mgr.CreateRunAtWindowsStartupRegistryKey();

                            log.Debug("Creating uninstaller registry key...");
                            // Wait blocks until the uninstaller entry is written. A failure
                            // surfaces as an AggregateException, whose message does not match the
                            // tolerated one, so the outer catch rethrows it.
                            mgr.CreateUninstallerRegistryEntry().Wait();

                            log.Debug("Delete the msi setup files...");
                            mgr.DeleteMsiSetupFiles();

                            log.Debug("Register the checking update task...");
                            // A COM object is created from the fixed class id and cast to
                            // TaskScheduler.TaskScheduler. Register connects it itself and points
                            // the task at the entry executable's file name inside
                            // RootAppDirectory.
                            Type taskSchedulerType = Type.GetTypeFromCLSID(new Guid("0F87369F-A4E5-4CFC-BD3E-73E6154572DD"));
                            var taskScheduler = (TaskScheduler.TaskScheduler)Activator.CreateInstance(taskSchedulerType);
                            new CheckForUpdateTask().Register(taskScheduler, Path.Combine(mgr.RootAppDirectory, Path.GetFileName(Assembly.GetEntryAssembly().Location)));
                        },
                        onAppUpdate: (version) =>
                        {
                            log.Debug("onAppUpdate.");

                            string desktopDir = "";
                            try
                            {
                                // All-users installs use the common desktop and others use the
                                // user's desktop. The shortcut removed below is the .lnk named
                                // after the entry assembly in that folder.
                                desktopDir = mgr.CheckIsAllusersApp() ? Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                            }
                            catch (Exception e)
                            {
                                log.Error("onAppUpdate: GetFolderPath failed!!! " + e.Message);
                                //fallback to previous implementation, it might not work if pinning via shell is disabled
                                desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                            }
                            var shortcut = Path.Combine(desktopDir, Assembly.GetEntryAssembly().GetName().Name + ".lnk");
                            if (File.Exists(shortcut))
                            {
                                try
                                {
                                    // A failed delete is only logged, so the remaining update
                                    // steps still run.
                                    File.Delete(shortcut);
                                }
                                catch (Exception e)
                                {
                                    log.Warn("Can not remove the desktop shortcut: " + e.Message);
                                }
                            }
                            
                            log.Debug("Updating StartMenu shortcut");
                            // Some appliations, including ClickShareClientPresentation may start at silent mode, so set false to silentModel.
                            mgr.CreateShortcutForClickShareClient(Path.GetFileName(Assembly.GetEntryAssembly().Location), !Environment.CommandLine.Contains("squirrel-install"));

                            log.Debug("Updating registry key to run on windows startup.");
                            log.Debug("Updated: " + mgr.UpdateRunAtWindowsStartupRegistryKey());

                            log.Debug("Updating uninstaller registry key...");
                            mgr.CreateUninstallerRegistryEntry().Wait();

                            log.Debug("Register the checking update task...");
                            Type taskSchedulerType = Type.GetTypeFromCLSID(new Guid("0F87369F-A4E5-4CFC-BD3E-73E6154572DD"));
                            var taskScheduler = (TaskScheduler.TaskScheduler)Activator.CreateInstance(taskSchedulerType);
                            // Registering again on every update replaces the existing task through
                            // create-or-update, keeping the executable path and setting a fresh
                            // start time.
                            new CheckForUpdateTask().Register(taskScheduler, Path.Combine(mgr.RootAppDirectory, Path.GetFileName(Assembly.GetEntryAssembly().Location)));
                        },
                        onAppUninstall: (version) =>
                        {
                            log.Info("onAppUninstall.");

                            // Close Web Components processes
                            if (Process.GetProcessesByName("ClickShare Web Component").Length > 0)
                            {
                                log.Info("Web Components are still running...");

                                // taskkill /f /im forcibly ends every process with that image
                                // name. WaitForExit holds the hook until taskkill finishes, before
                                // shortcuts and registry keys are removed.
                                using var proc = new Process();
                                proc.StartInfo.CreateNoWindow = true;
                                proc.StartInfo.FileName = "taskkill";
                                proc.StartInfo.Arguments = "/f /im \"ClickShare Web Component.exe\"";
                                proc.Start();
                                proc.WaitForExit();

                                log.Info("Kill Web Components...");
                            }

                            log.Info("Removing shortcuts.");
                            mgr.RemoveShortcutForClickShareClient();

                            log.Info("Removing registry keys.");
                            mgr.RemoveRegistryKeys();

                            // Only ArgumentException is tolerated here, so uninstall goes on to
                            // remove the scheduled task. Any other exception reaches the outer
                            // catch and is rethrown.
                            try
                            {
                                log.Info("Removing uninstaller registry key.");
                                mgr.RemoveUninstallerRegistryEntry();
                            }
                            catch (ArgumentException ae)
                            {
                                log.Error("onAppUninstall: Remove uninstaller registry entry Failed!, " + ae.Message);
                            }

                            log.Info("Unregister the checking update task...");
                            Type taskSchedulerType = Type.GetTypeFromCLSID(new Guid("0F87369F-A4E5-4CFC-BD3E-73E6154572DD"));
                            var taskScheduler = (TaskScheduler.TaskScheduler)Activator.CreateInstance(taskSchedulerType);
                            new CheckForUpdateTask().Unregister(taskScheduler);
                        },
                        onFirstRun: () =>
                            {
                                log.Debug("onFirstRun.");
                                // Static flag read by Main after HandleEvents returns; it stays
                                // false on every run that is not Squirrel's first run.
                                IsFirstRun = true;
                                registryService.SetSquirrelUninstallIcon();
                            }
                    );
                }
            }
            // This exception catch was meant to be transitional. Once we've confirmed the code is not executed since the Squirrel conversion we should remove this catch all.
            catch (Exception e)
            {
                log.Error(e.Message, e);
                // Only the exact message for a process without Update.exe is swallowed, so such a
                // copy keeps running. Everything else is rethrown to Main, which calls this method
                // outside any try.
                if (e.Message != "Update.exe not found, not a Squirrel-installed app?")
                {
                    throw;
                }
            }
        }

        public static bool IsFirstRun { get; set; }
    }
}
