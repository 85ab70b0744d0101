using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using log4net;
using ClickShare.Helpers;
using ClickShare.Services;
using Squirrel;
using TaskScheduler;

namespace ClickShare
{
    public class InstallHelper
    {
        public static void HandleEvents(string updateUrl, ILog log, IRegistryService registryService)
        {
            try
            {
                using (var mgr = new UpdateManager(updateUrl))
                {
                    SquirrelAwareApp.HandleEvents(
                      onInitialInstall: async version =>
                      {
                          log.Debug("onInitialInstall.");
                          if (!File.Exists(Path.Combine(
                              Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                              "Programs", "Melvorix", $"{Assembly.GetEntryAssembly().GetName().Name}.lnk")))
                          {
                              log.Debug("Creating start menu shortcut.");
                              mgr.CreateShortcutForClickShareClient(
                                  Path.GetFileName(Assembly.GetEntryAssembly().Location),
                                  ShortcutLocation.StartMenu);
                          }

                          if (!File.Exists(Path.Combine(
                              Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                              $"{Assembly.GetEntryAssembly().GetName().Name}.lnk")))
                          {
                              log.Debug("Creating desktop shortcut.");
                              mgr.CreateShortcutForClickShareClient(
                                  Path.GetFileName(Assembly.GetEntryAssembly().Location),
                                  ShortcutLocation.Desktop);
                          }

                          log.Debug("Creating registry key to run on windows startup.");
                          mgr.CreateRunAtWindowsStartupRegistryKey();

                          log.Debug("Creating uninstaller registry key...");
                          await mgr.CreateUninstallerRegistryEntry();

                          log.Debug("Delete the msi setup files...");
                          mgr.DeleteMsiSetupFiles();

                          log.Debug("Register the checking update task...");
                          var name = Guid.Parse("0F87369F-A4E5-4CFC-BD3E-73E6154572DD");
                          var type = Marshal.GetTypeFromCLSID(name);
                          var taskScheduler = (TaskScheduler.TaskScheduler)Activator.CreateInstance(type);
                          new CheckForUpdateTask().Register(taskScheduler,
                              Path.Combine(mgr.RootAppDirectory, Path.GetFileName(Assembly.GetEntryAssembly().Location)));
                      },

                      onAppUpdate: async version =>
                      {
                          log.Debug("onAppUpdate.");

                          var folderPath = "";
                          try
                          {
                              folderPath = mgr.CheckIsAllusersApp()
                                  ? Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                                  : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                          }
                          catch (Exception ex)
                          {
                              log.Error("onAppUpdate: GetFolderPath failed!!! " + ex.Message);
                              folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                          }

                          var location = File.Exists(Path.Combine(folderPath,
                                             $"{Assembly.GetEntryAssembly().GetName().Name}.lnk"))
                              ? ShortcutLocation.StartMenu | ShortcutLocation.Desktop
                              : ShortcutLocation.StartMenu;

                          log.Debug("Updating shortcut: " + location.ToString());
                          mgr.CreateShortcutForClickShareClient(Path.GetFileName(Assembly.GetEntryAssembly().Location), location, Environment.CommandLine.Contains("squirrel-install") == false);

                          log.Debug("Updating registry key to run on windows startup.");
                          var updated = mgr.UpdateRunAtWindowsStartupRegistryKey();
                          log.Debug("Updated: " + updated);

                          log.Debug("Updating uninstaller registry key...");
                          await mgr.CreateUninstallerRegistryEntry();

                          log.Debug("Register the checking update task...");
                          var name = Guid.Parse("0F87369F-A4E5-4CFC-BD3E-73E6154572DD");
                          var type = Marshal.GetTypeFromCLSID(name);
                          var taskScheduler = (TaskScheduler.TaskScheduler)Activator.CreateInstance(type);
                          new CheckForUpdateTask().Register(taskScheduler, Path.Combine(mgr.RootAppDirectory, Path.GetFileName(Assembly.GetEntryAssembly().Location)));
                      },

                      onAppUninstall: version =>
                      {
                          log.Debug("onAppUninstall.");
                          log.Debug("Removing shortcuts.");
                          mgr.RemoveShortcutForClickShareClient();

                          log.Debug("Removing registry keys.");
                          mgr.RemoveRegistryKeys();

                          try
                          {
                              log.Debug("Removing uninstaller registry key.");
                              mgr.RemoveUninstallerRegistryEntry();
                          }
                          catch (ArgumentException ex)
                          {
                              log.Error("onAppUninstall: Remove uninstaller registry entry Failed!, " + ex.Message);
                          }

                          log.Debug("Unregister the checking update task...");
                          var name = Guid.Parse("0F87369F-A4E5-4CFC-BD3E-73E6154572DD");
                          var type = Marshal.GetTypeFromCLSID(name);
                          var taskScheduler = (TaskScheduler.TaskScheduler)Activator.CreateInstance(type);
                          new CheckForUpdateTask().Unregister(taskScheduler);
                      },

                      onFirstRun: () =>
                      {
                          log.Debug("onFirstRun.");
                          registryService.SetSquirrelUninstallIcon();
                      });
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                if (ex.Message != "Update.exe not found, not a Squirrel-installed app?")
                {
                    throw;
                }
            }
        }
    }
}
