/*
 * Extends the Squirrel UpdateManager with the Windows-side steps of install, update and uninstall.
 * It writes and removes Run-at-startup entries, keeps its settings in the installer registry key
 * under HKCU and HKLM, clears firewall rule values and builds, retargets or deletes desktop and
 * Start-menu shortcuts. CheckIsAllusersApp decides once per process whether the install is
 * all-users, caches the answer in the static modeUserApp and stores it as UserAppMode. The startup
 * and shortcut methods use that answer to choose HKLM or HKCU and common or per-user folders.
 * PrepareNativeExecuteFile picks which app-* copy of the native executable to run, tracked through
 * the LastNativeAppPath and NativeAppPath values and empty ".dead" marker files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using Microsoft.Win32;
using Squirrel;
using Squirrel.Shell;
using NuGet;

namespace ClickShare.Helpers
{
    public static class UpdateManagerExtensions
    {
        public enum UserMode
        {
            Unknown,
            PerUser,
            AllUser
        }
        /// <summary>
        /// Process-wide cache: Unknown means not yet resolved. Once CheckIsAllusersApp sets it to
        /// PerUser or AllUser, the registry is not read again for the rest of the process.
        /// </summary>
        public static UserMode modeUserApp = UserMode.Unknown;
        /// <summary>
        /// The leading space lets it be appended directly to the quoted-free exe path, and it is
        /// also the substring that UpdateRunAtWindowsStartupRegistryKey searches for.
        /// </summary>
        const string kParameterMinimized = " --minimized";
        const string kRegKeyClickShareInstaller = @"SOFTWARE\Melvorix\ClickShare Installer";
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        const string kCurrentProgramFolder = "Melvorix";
        const string kClickShareLnk = "ClickShare.lnk";

        // Read "SOFTWARE\Microsoft\Windows\CurrentVersion\Run" of local login user, ReadWrite
        private static RegistryKey OpenRunAtWindowsStartupRegistryKey()
        {
            // The Open helpers return null when the subkey does not exist, as
            // RegistryKey.OpenSubKey does, so callers either check for null or rely on an
            // enclosing catch.
            return Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
        }

        // Read "Software\Microsoft\Windows\CurrentVersion\Run" of local machine, ReadWrite
        private static RegistryKey OpenRunAtWindowsStartupAlluserRegistryKey()
        {
            return Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        }

        // Read "SOFTWARE\Melvorix\ClickShare Installer\" of local login user
        private static RegistryKey OpenClickShareInstallerRegistryKey(bool bWriteable)
        {
            return Registry.CurrentUser.OpenSubKey(kRegKeyClickShareInstaller, bWriteable);
        }

        // Read "SOFTWARE\Melvorix\ClickShare Installer\" of local machine
        private static RegistryKey OpenClickShareInstallerAllusersRegistryKey(bool bWriteable)
        {
            return Registry.LocalMachine.OpenSubKey(kRegKeyClickShareInstaller, bWriteable);
        }

        // Create "SOFTWARE\Melvorix\ClickShare Installer\" of local login user
        private static RegistryKey CreateClickShareInstallerRegistryKey()
        {
            // CreateSubKey opens the key if it already exists and creates it otherwise, which is
            // why the write helpers use it as their fallback.
            return Registry.CurrentUser.CreateSubKey(kRegKeyClickShareInstaller, true);
        }


        // Read all regvalues of "SYSTEM\ControlSet001\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules", ReadWrite
        private static RegistryKey OpenServicesFirewallRegistryKey()
        {
            return Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules", true);
        }

        // Read "SOFTWARE\Melvorix\ClickShare Client" of local login user
        private static RegistryKey OpenClickShareClientRegistryKey()
        {
            return Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Melvorix\ClickShare Client", true);
        }


        // Private helpers to write ClickSharInstaller key with error recovery
        private static bool WriteClickShareInstallerRegistryValue(string regKey, string regValue)
        {
            // Tries the existing writable HKCU installer key first and creates it only when
            // opening gives null. The method returns false and logs only when both give null;
            // exceptions from SetValue are not caught here.
            bool bSuccess = false;
            using (RegistryKey clickShareInstaller = OpenClickShareInstallerRegistryKey(true))
            {
                if (clickShareInstaller != null)
                {
                    clickShareInstaller.SetValue(regKey, regValue);
                    bSuccess = true;
                }
            }
            if (!bSuccess)
            {
                using (RegistryKey clickShareInstaller = CreateClickShareInstallerRegistryKey())
                {
                    if (clickShareInstaller != null)
                    {
                        clickShareInstaller.SetValue(regKey, regValue);
                        bSuccess = true;
                    }
                }
            }
            if (!bSuccess)
                Log.Debug("Can not write RegKey: " + regKey);
            return bSuccess;
        }
        /// <summary>
        /// Same two-step write as the string overload, but an int is stored as a REG_DWORD, which
        /// is how CheckIsAllusersApp reads UserAppMode back.
        /// </summary>
        private static bool WriteClickShareInstallerRegistryValue(string regKey, int regValue)
        {
            bool bSuccess = false;
            using (RegistryKey clickShareInstaller = OpenClickShareInstallerRegistryKey(true))
            {
                if (clickShareInstaller != null)
                {
                    clickShareInstaller.SetValue(regKey, regValue);
                    bSuccess = true;
                }
            }
            if (!bSuccess)
            {
                using (RegistryKey clickShareInstaller = CreateClickShareInstallerRegistryKey())
                {
                    if (clickShareInstaller != null)
                    {
                        clickShareInstaller.SetValue(regKey, regValue);
                        bSuccess = true;
                    }
                }
            }
            if (!bSuccess)
                Log.Debug("Can not write RegKey: " + regKey);
            return bSuccess;

        }

        /// <summary>
        /// Returns true either when an HKLM Run value named after the application already exists,
        /// which is left as it is even if its path differs, or when a new one was written. Any
        /// exception, such as lacking write access to HKLM, is logged and gives false.
        /// CheckIsAllusersApp relies on that false to fall back to per-user mode.
        /// </summary>
        public static bool TryCreateAllusersRunAtWindowsStartupRegistryKey(this UpdateManager updateManager)
        {
            bool bSuccess = false;
            try
            {
                // For RootAppDirectory "C:\R" and ApplicationName "App", this gives
                // "C:\R\App.exe", and the stored command becomes "C:\R\App.exe --minimized".
                string sPath = Path.Combine(updateManager.RootAppDirectory, updateManager.ApplicationName + ".exe");
                using (var key = OpenRunAtWindowsStartupAlluserRegistryKey())
                {
                    foreach (var valueName in key.GetValueNames())
                    {
                        if (valueName == updateManager.ApplicationName)
                        {
                            bSuccess = true;
                            return bSuccess;
                        }
                    }
                    key.SetValue(updateManager.ApplicationName, sPath + kParameterMinimized);
                    bSuccess = true;
                }
            }
            catch (Exception ex)
            {
                Log.Debug("TryCreateAllusersRunAtWindowsStartupRegistryKey failed!!! " + ex.Message);
            }
            return bSuccess;
        }

        public static void CreateRunAtWindowsStartupRegistryKey(this UpdateManager updateManager)
        {
            string sPath = Path.Combine(updateManager.RootAppDirectory, updateManager.ApplicationName + ".exe");
            // Resolved before the try, so the choice of HKLM or HKCU comes from the cached or
            // stored mode. Errors while writing are only logged at Error level and are not
            // rethrown.
            bool bIsAllusersApp = CheckIsAllusersApp(updateManager);
            try
            {
                if (bIsAllusersApp)
                {
                    using (var key = OpenRunAtWindowsStartupAlluserRegistryKey())
                    {
                        key.SetValue(updateManager.ApplicationName, sPath + kParameterMinimized);
                    }
                }
                else
                {
                    using (var key = OpenRunAtWindowsStartupRegistryKey())
                    {
                        // Always overwrite
                        key.SetValue(updateManager.ApplicationName, sPath + kParameterMinimized);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("CreateRunAtWindowsStartupRegistryKey!!! " + ex.Message);
            }
        }

        /// <summary>
        /// Works only on the HKCU Run entry and returns what was appended. For an entry
        /// "C:\R\App.exe" the value becomes "C:\R\App.exe --minimized" and " --minimized" is
        /// returned. A missing, empty or already-minimized entry is left unchanged and "" is
        /// returned.
        /// </summary>
        public static string UpdateRunAtWindowsStartupRegistryKey(this UpdateManager updateManager)
        {
            string sPath = Path.Combine(updateManager.RootAppDirectory, updateManager.ApplicationName + ".exe");
            string argToAdd = "";

            using (var key = OpenRunAtWindowsStartupRegistryKey())
            {
                string actual = key.GetValue(updateManager.ApplicationName) as string;

                // Add the minimized argument only to an existing startup entry that lacks it
                if (! string.IsNullOrEmpty(actual) && !actual.Contains(kParameterMinimized))
                {
                    argToAdd += kParameterMinimized;
                }

                if (!string.IsNullOrEmpty(argToAdd))
                {
                    key.SetValue(updateManager.ApplicationName, actual + argToAdd);
                }
            }
            return argToAdd;
        }

        private static void RemoveRunAtWindowsStartupRegistryKey(this UpdateManager updateManager)
        {
            using (var key = OpenRunAtWindowsStartupRegistryKey())
            {
                try
                {
                    // DeleteValue throws ArgumentException when the value is absent, so an
                    // uninstall without a startup entry only logs and carries on. Only the HKCU
                    // entry is removed here.
                    key.DeleteValue(updateManager.ApplicationName);
                }
                catch (ArgumentException ex)
                {
                    Log.Error("RemoveRunAtWindowsStartupRegistryKey!!! " + ex.Message);
                }
            }
        }

        public static void DeleteMsiSetupFiles(this UpdateManager updateManager)
        {
            string setupPath = "";
            // SetupPath is read from the HKCU installer key, so this must run before
            // RemoveRegistryKeys deletes that key. File.Delete does nothing when the file is
            // already gone.
            using (var key = OpenClickShareInstallerRegistryKey(false))
            {
                if (key != null)
                {
                    setupPath = key.GetValue("SetupPath", "") as string;
                }
            }
            if (!string.IsNullOrEmpty(setupPath))
            {
                File.Delete(setupPath);
            }
        }

        /// <summary>
        /// The HKCU removals run first. The last two steps touch HKLM and only log when access is
        /// denied, so a non-elevated uninstall still clears the per-user data.
        /// </summary>
        public static void RemoveRegistryKeys(this UpdateManager updateManager)
        {
            updateManager.RemoveClickShareClientRegistryKey();
            updateManager.RemoveClickShareInstallerRegistryKey();
            updateManager.RemoveRunAtWindowsStartupRegistryKey();
            updateManager.RemoveFirewallRegistryValues();
            updateManager.RemoveClickShareInstallerAllusersRegistryValues();
        }

        private static void RemoveClickShareInstallerRegistryKey(this UpdateManager updateManager)
        {
            // With throwOnMissingSubKey set to false, a key that was never created is not an
            // error.
            Registry.CurrentUser.DeleteSubKeyTree(kRegKeyClickShareInstaller, false);
        }

        private static void RemoveClickShareClientRegistryKey(this UpdateManager updateManager)
        {
            using (var key = OpenClickShareClientRegistryKey())
            {
                if (key != null)
                {
                    // Removes the FirewallAlertCount subkey of the client key if it is there, and
                    // ignores a missing one.
                    key.DeleteSubKey("FirewallAlertCount", false);
                }
            }
        }

        private static void RemoveFirewallRegistryValues(this UpdateManager updateManager)
        {
            try
            {
                using (var key = OpenServicesFirewallRegistryKey())
                {
                    // Matching is a case-insensitive substring test. Any rule value whose text
                    // contains the root app directory, such as one naming an exe in an app-*
                    // subfolder, is deleted.
                    var appDir = updateManager.RootAppDirectory.ToLowerInvariant();
                    // GetValueNames returns an array up front, so deleting values inside the loop
                    // does not disturb the iteration. Non-string values become null through "as
                    // string" and are skipped by the "== true" test.
                    foreach (var valueName in key.GetValueNames())
                    {
                        if ((key.GetValue(valueName) as string)?.ToLowerInvariant().Contains(appDir) == true)
                        {
                            key.DeleteValue(valueName); 
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                Log.Debug(ex.Message ?? "");
            }
        }

        private static void RemoveClickShareInstallerAllusersRegistryValues(this UpdateManager updateManager)
        {
            try
            {
                // Deleting under HKLM usually needs elevation. UnauthorizedAccessException and
                // SecurityException are logged at Debug, and other exceptions propagate.
                Registry.LocalMachine.DeleteSubKeyTree(kRegKeyClickShareInstaller, false);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                Log.Debug(ex.Message ?? "");
            }
        }

        // Read these two values.
        //  LastNativeAppPath: The path of the previous run executable.
        //  NativeAppPath: If this value exist, it is the executable to run with priority. It is used just for debug purpose.
        public static void ReadRegistryNativeAppPath(ref string pathLastNativeApp, ref string pathInstallNativeApp)
        {
            // When the key is missing, both ref arguments keep the values the caller passed in. A
            // missing value reads as "" through the GetValue default.
            using (var key = OpenClickShareInstallerRegistryKey(false))
            {
                if (key != null)
                {
                    pathLastNativeApp = key.GetValue("LastNativeAppPath", "") as string; // Version automatic adaptation
                    pathInstallNativeApp = key.GetValue("NativeAppPath", "") as string;  // installed debug version
                    // A value containing characters from Path.GetInvalidPathChars is logged and
                    // reset to "". Callers then treat it as unset instead of failing later in
                    // Path.Combine or File calls.
                    char[] invalidPathChars = Path.GetInvalidPathChars();
                    if (pathLastNativeApp.IndexOfAny(invalidPathChars) != -1)
                    {
                        Log.Debug(pathLastNativeApp + " has illegal characters.");
                        pathLastNativeApp = "";
                    }
                    if (pathInstallNativeApp.IndexOfAny(invalidPathChars) != -1)
                    {
                        Log.Debug(pathInstallNativeApp + " has illegal characters.");
                        pathInstallNativeApp = "";
                    }
                }
            }
        }

        // Copy the extracted WebComponent folder beside the last native app to beside the new one, overwriting what is there.
        public static void UpdateWebComponent(string lastNativeAppPath, string nativeAppPath)
        {
            var sourceDir = Path.Combine(Path.GetDirectoryName(lastNativeAppPath), "WebComponent");
            var targetDir = Path.Combine(Path.GetDirectoryName(nativeAppPath), "WebComponent");
            // Directory.GetFiles throws when the source WebComponent folder is missing, and
            // nothing here catches it, so that reaches the caller.
            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                // Rebuilds each file's path relative to the source root. For source
                // "C:\R\app-1\WebComponent" and file "C:\R\app-1\WebComponent\js\a.js", the
                // Substring is "\js\a.js", so the target is "<targetDir>\js\a.js". CreateDirectory
                // is harmless when the folder exists.
                var target = targetDir + file.Substring(sourceDir.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            Log.Info("Web component copied from " + sourceDir + " to " + targetDir);
        }

        // Copy the CalendarIntegration value that the MSI leaves in HKLM to the client app's settings in HKCU.
        public static void CalendarIntegrationRegistryKeyUpdate()
        {
            using (var installer = OpenClickShareInstallerAllusersRegistryKey(false))
            {
                // The null-conditional covers a missing HKLM key, and a missing value returns
                // without touching HKCU, so an earlier HKCU setting is kept.
                var value = installer?.GetValue("CalendarIntegration");
                if (value == null)
                {
                    return;
                }
                using (var client = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Melvorix\ClickShare Client", true))
                {
                    // GetValueKind keeps the original registry type, so a DWORD stays a DWORD
                    // rather than being rewritten as a string.
                    client.SetValue("CalendarIntegration", value, installer.GetValueKind("CalendarIntegration"));
                }
            }
        }

        // Determines whether it is an all-users installation: the UserAppMode value in HKCU, otherwise ALLUSERS being "1" and TARGETDIR matching in HKLM.
        public static bool CheckIsAllusersApp(this UpdateManager updateManager)
        {
            // Step one: use the cache, then the HKCU UserAppMode value, stored as an int (Unknown
            // 0, PerUser 1, AllUser 2) by an earlier run of this method.
            if (modeUserApp == UserMode.Unknown)
            {
                using (var key = OpenClickShareInstallerRegistryKey(true))
                {
                    if (key != null)
                    {
                        modeUserApp = (UserMode)key.GetValue("UserAppMode", (int)UserMode.Unknown);
                    }
                }
            }
            // Step two runs only when nothing is stored yet. It defaults to PerUser and promotes
            // to AllUser only if the HKLM installer key says so.
            if (modeUserApp == UserMode.Unknown)
            {
                modeUserApp = UserMode.PerUser;
                using (var key = OpenClickShareInstallerAllusersRegistryKey(false))
                {
                    try
                    {
                        if (key != null)
                        {
                            string readAllusers = key.GetValue("ALLUSERS", "") as string;
                            string readTargetDir = key.GetValue("TARGETDIR", "") as string;
                            // TARGETDIR must be strictly shorter than RootAppDirectory and match
                            // its start, ignoring case. For TARGETDIR "C:\Program Files\R\" and
                            // root "C:\Program Files\R\App", the first 20 characters compare
                            // equal, and with ALLUSERS "1" the mode becomes AllUser. An
                            // equal-length TARGETDIR does not qualify.
                            if (readTargetDir.Length < updateManager.RootAppDirectory.Length)
                            {
                                string rootTargetDir = updateManager.RootAppDirectory.Substring(0, readTargetDir.Length);
                                if (readAllusers == "1" && String.Compare(readTargetDir, rootTargetDir, true) == 0)
                                {
                                    modeUserApp = UserMode.AllUser;
                                }
                            }
                            // All-users mode also requires that the HKLM Run entry exists or can
                            // be written. Otherwise the result drops back to PerUser, so later
                            // HKLM writes are not attempted.
                            if (modeUserApp == UserMode.AllUser && !updateManager.TryCreateAllusersRunAtWindowsStartupRegistryKey())
                            {
                                modeUserApp = UserMode.PerUser;
                            }
                            Log.Debug(string.Format("ALLUSERS={0}, TARGETDIR={1}, RootAppDirectory={2}, modeUserApp={3}.", readAllusers, readTargetDir, updateManager.RootAppDirectory, modeUserApp));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Read HKLM failed!!! $" + ex.Message);
                        modeUserApp = UserMode.PerUser;
                    }
                }
                // Stores the decision, PerUser included when HKLM had no key or failed to read, so
                // later processes stop at step one and skip the HKLM checks.
                WriteClickShareInstallerRegistryValue("UserAppMode", (int)modeUserApp);
            }
            return modeUserApp == UserMode.AllUser;
        }

        // If LastNativeAppPath and NativeAppPath are empty, search the executable in the other app-* folders of the root app directory.
        // If it exists there, copy the current executable over it.
        public static string PrepareNativeExecuteFile(this UpdateManager updateManager, string nativeExeName)
        {
            // The shortcut that Squirrel would build for the executable is used only for its
            // WorkingDirectory. That gives pathTempNativeApp, the copy of the native exe that
            // ships with the running release.
            var versions = updateManager.GetShortcutsForExecutable(nativeExeName, ShortcutLocation.Desktop, null);
            string pathTempNativeApp = Path.Combine(versions[ShortcutLocation.Desktop].WorkingDirectory, nativeExeName);

            string pathRunNativeApp = pathTempNativeApp;  // The path of previous run executable.
            string pathLastNativeApp = "";                // HKCU\SOFTWARE\Melvorix\ClickShare Installer, LastNativeAppPath
            string pathInstallNativeApp = "";             // HKCU\SOFTWARE\Melvorix\ClickShare Installer, NativeAppPath
            ReadRegistryNativeAppPath(ref pathLastNativeApp, ref pathInstallNativeApp);

            bool bUpdateNativeApp = false;  // If true, copy the current executable to run-path.
            bool bUpdateRegValues = false;  // If true, update value of LastNativeAppPath
            // Cases: both values empty means scan the app-* folders for an older live copy; only
            // LastNativeAppPath empty means first run, so record paths without copying;
            // LastNativeAppPath differing from the current exe means an update happened, so copy
            // and record; an equal path means nothing to do.
            if (string.IsNullOrEmpty(pathLastNativeApp) && string.IsNullOrEmpty(pathInstallNativeApp))
            {
                // Auto inoperation update process
                bUpdateRegValues = true;
                // Takes a folder other than the current one with no ".dead" marker and an existing
                // exe; when several match, the last one enumerated wins. For app-1.0 (live) and
                // app-1.1 (current), pathRunNativeApp becomes app-1.0's exe and the current exe is
                // copied over it.
                foreach (var appDir in Directory.EnumerateDirectories(updateManager.RootAppDirectory, "app-*"))
                {
                    string pathFindApp = Path.Combine(appDir, nativeExeName);
                    string pathDeadApp = Path.Combine(appDir, ".dead");
                    if (String.Compare(pathFindApp, pathTempNativeApp, true) != 0 && !File.Exists(pathDeadApp) && File.Exists(pathFindApp))
                    {
                        pathRunNativeApp = pathFindApp;
                    }
                }
                if (String.Compare(pathRunNativeApp, pathTempNativeApp, true) != 0)
                {
                    bUpdateNativeApp = true;
                }
            }
            else if (string.IsNullOrEmpty(pathLastNativeApp))
            {
                // First install
                bUpdateRegValues = true;
            }
            else if (String.Compare(pathLastNativeApp, pathTempNativeApp, true) != 0)
            {
                // After update
                bUpdateRegValues = true;
                bUpdateNativeApp = true;
            }
            Log.Info(String.Format("PrepareNativeExecuteFile: bUpdateNativeApp={0}, bUpdateRegValues={1}", bUpdateNativeApp, bUpdateRegValues));

            // If NativeAppPath is not empty, replace with the NativeAppPath.
            // It is used for debugging before formal release, where systems with installer and systems without it mix.
            if (!string.IsNullOrEmpty(pathInstallNativeApp))
            {
                pathRunNativeApp = pathInstallNativeApp;
            }

            // Copy the current executable to run-path.
            if (bUpdateNativeApp)
            {
                // A failed copy clears bUpdateRegValues, so the registry keeps pointing at the
                // previous state. When NativeAppPath is set, the copy goes to that path, because
                // it replaced pathRunNativeApp above.
                bUpdateRegValues = UpdateNativeApp(pathTempNativeApp, pathRunNativeApp);
            }

            if (File.Exists(pathRunNativeApp))
            {
                // NativeAppPath is written only when it was empty, so a manually set override is
                // never replaced. LastNativeAppPath always records the current release's exe,
                // which makes the next start with the same release fall into the no-change case.
                if (bUpdateRegValues)
                {
                    if (string.IsNullOrEmpty(pathInstallNativeApp))
                    {
                        WriteClickShareInstallerRegistryValue("NativeAppPath", pathRunNativeApp);
                    }
                    WriteClickShareInstallerRegistryValue("LastNativeAppPath", pathTempNativeApp);
                }
                if (bUpdateRegValues)
                {
                    // Runs after both values are written, because DeleteExpiredVersion reads them
                    // back from the registry and does nothing unless both are non-empty.
                    updateManager.DeleteExpiredVersion(nativeExeName);
                }
                return pathRunNativeApp;
            }

            // File not exists. Reset the values and return the current path.
            Log.Debug(pathRunNativeApp + " does not exist.");
            // Clearing both values makes the next start take the folder-scan branch again.
            // Returning the current release's exe keeps the app launchable.
            WriteClickShareInstallerRegistryValue("NativeAppPath", "");
            WriteClickShareInstallerRegistryValue("LastNativeAppPath", "");
            return pathTempNativeApp;
        }

        // Copy the current executable to run-path.
        private static bool UpdateNativeApp(string pathTempNativeApp, string pathRunNativeApp)
        {
            // 1. Copy to run path, overwrite existing.
            Log.Info("Copy " + pathTempNativeApp + " to " + pathRunNativeApp);
            try
            {
                // Removing the ".dead" marker makes the target folder count as live again for the
                // folder scan and for DeleteExpiredVersion.
                string dirRunApp = Path.GetDirectoryName(pathRunNativeApp);
                string deadFile = Path.Combine(dirRunApp, ".dead");
                if (File.Exists(deadFile))
                {
                    File.Delete(deadFile);
                }
                if (!Directory.Exists(dirRunApp))
                {
                    Directory.CreateDirectory(dirRunApp);
                }
                // Overwrites any existing file. IO, access and argument errors give false, while
                // other exception types propagate to the caller.
                File.Copy(pathTempNativeApp, pathRunNativeApp, true);
            }
            catch (IOException ex1)
            {
                Log.Error("Copy to run path failed: " + ex1.Message, ex1);
                return false;
            }
            catch (UnauthorizedAccessException ex2)
            {
                Log.Error("Copy to run path failed: " + ex2.Message, ex2);
                return false;
            }
            catch (ArgumentException ex3)
            {
                Log.Error("Copy to run path failed: " + ex3.Message, ex3);
                return false;
            }
            return true;
        }

        private static void DeleteExpiredVersion(this UpdateManager updateManager, string nativeExeName)
        {
            try
            {
                string pathLastNativeApp = "";
                string pathInstallNativeApp = "";
                using (var key = OpenClickShareInstallerRegistryKey(false))
                {
                    if (key != null)
                    {
                        pathLastNativeApp = key.GetValue("LastNativeAppPath", "") as string; // Version automatic adaptation
                        pathInstallNativeApp = key.GetValue("NativeAppPath", "") as string;  // installed debug version
                    }
                }
                // Both values must be set, which after PrepareNativeExecuteFile names the running
                // copy and the current release's copy. Without both, no folder is marked.
                if (!string.IsNullOrEmpty(pathLastNativeApp) && !string.IsNullOrEmpty(pathInstallNativeApp))
                {
                    var appDirList = new List<string>();
                    foreach (var appDir in Directory.EnumerateDirectories(updateManager.RootAppDirectory, "app-*"))
                    {
                        string pathNativeApp = Path.Combine(appDir, nativeExeName);
                        // Every app-* folder whose exe path matches neither value, ignoring case,
                        // gets an empty ".dead" file; nothing is deleted here. With values for
                        // app-1.0 and app-1.2, app-1.1 is marked. IO errors are only logged at
                        // Debug.
                        if (String.Compare(pathNativeApp, pathLastNativeApp, true) != 0 && String.Compare(pathNativeApp, pathInstallNativeApp, true) != 0)
                        {
                            appDirList.Add(appDir);
                        }
                    }
                    foreach (var dir in appDirList)
                    {
                        File.WriteAllText(Path.Combine(dir, ".dead"), "");
                    }
                }
            }
            catch (IOException ex)
            {
                Log.Debug("Delete expired version failed: " + ex.Message);
            }
        }

        private static void UpdateAppLink(this UpdateManager updateManager, string pathShortcut, string exeName)
        {
            var updateRootAppDirectory = updateManager.RootAppDirectory;
            // Squirrel's local RELEASES data gives the newest installed release and its
            // app-<version> folder. That folder becomes the working directory, while the link
            // target stays in the root folder.
            var currentRelease = Utility.FindCurrentVersion(Utility.LoadLocalReleases(updateRootAppDirectory));
            var appDirectory = Utility.AppDirForRelease(updateRootAppDirectory, currentRelease);
            var updateExe = Path.Combine(appDirectory, exeName);

            ShellLink shortcut = new ShellLink(pathShortcut);
            Log.Info("Processing shortcut '" + shortcut.ShortCutFile + "'");

            var pathOldTarget = Environment.ExpandEnvironmentVariables(shortcut.Target);
            Log.Info("Old shortcut target: '" + pathOldTarget + "'");

            // Keeps the exe file name but moves it to the root app directory. An old target
            // "C:\R\app-1.0\App.exe" becomes "C:\R\App.exe", and the icon is taken from the same
            // file.
            var pathNewTarget = Path.Combine(updateRootAppDirectory, Path.GetFileName(shortcut.Target));
            Log.Info("New shortcut target: '" + pathNewTarget + "'");

            shortcut.Target = pathNewTarget;
            shortcut.WorkingDirectory = Path.GetDirectoryName(updateExe);
            shortcut.IconPath = pathNewTarget;
            shortcut.IconIndex = 0;
            try
            {
                shortcut.Save();
                Log.Info("Finished shortcut successfully");
            }
            catch (Exception ex)
            {
                Log.Error("UpdateAppLink ERROR: " + ex.Message, ex);
            }

        }

        private static void CreateAppLink(this UpdateManager updateManager, string pathShortcut, string exeName)
        {
            var updateRootAppDirectory = updateManager.RootAppDirectory;
            var currentRelease = Utility.FindCurrentVersion(Utility.LoadLocalReleases(updateRootAppDirectory));
            var appDirectory = Utility.AppDirForRelease(updateRootAppDirectory, currentRelease);
            var updateExe = Path.Combine(appDirectory, exeName);
            try
            {
                // The description comes from the current release's package file in Squirrel's
                // packages folder, so a missing package throws and is logged like any other
                // failure here.
                var packageDirectory = Utility.PackageDirectoryForAppDir(updateRootAppDirectory);
                var package = new ZipPackage(Path.Combine(packageDirectory, currentRelease.Filename));
                var releaseExe = Path.Combine(updateRootAppDirectory, exeName);

                var sl = new ShellLink
                {
                    Target = releaseExe,
                    IconPath = releaseExe,
                    IconIndex = 0,
                    WorkingDirectory = Path.GetDirectoryName(updateExe),
                    Description = package.Description,
                    // appUserModelID is a property that identifies a shortcut to a specific application. 
                    // Windows requires this value to be in a certain format if it is set - two or more
                    // period-delimited parts, BundleIDPart1.BundleIDPart2[.BundleIDPart3‌​...]. 
                    // Each part must contain from 1 to 128 characters and can contain only letters,
                    // numbers, or underscores.
                    // More info: 
                    // https://github.com/Squirrel/Squirrel.Windows/blob/42968a9df716b719eaf73adcd373b6b72b90dbdf/src/Squirrel/UpdateManager.cs#L1191
                    // https://github.com/Squirrel/Squirrel.Windows/blob/42968a9df716b719eaf73adcd373b6b72b90dbdf/src/Squirrel/UpdateManager.cs#L1291
                    // https://msdn.microsoft.com/en-us/library/windows/desktop/cc144100(v=vs.85).aspx
                };
                // Spaces and ".exe" are stripped to fit the AppUserModelID format described above.
                // Package id "My App" with "My App.exe" gives "com.squirrel.MyApp.MyApp".
                var updateExeName = exeName.Replace(".exe", "").Replace(" ", "");
                var packageId = package.Id.Replace(" ", "");
                var bundleId = $"com.squirrel.{packageId}.{updateExeName}";
                // The CLSID is a name-based GUID hashed from the bundle id, so the same package
                // and exe always give the same toast activator CLSID across reinstalls.
                var toastActivatorClsid = Utility.CreateGuidFromHash(
                    System.Text.Encoding.UTF8.GetBytes(bundleId),
                    Utility.IsoOidNamespace).ToString();
                sl.SetAppUserModelId(bundleId);
                sl.SetToastActivatorCLSID(toastActivatorClsid);
                Log.Info($"Save Shortcut: (target {sl.Target}, workingDir {sl.WorkingDirectory}, toastActivatorCSLID {toastActivatorClsid})");
                sl.Save(pathShortcut);
            }
            catch (Exception ex)
            {
                Log.Error("CreateAppLink ERROR: " + ex.Message);
            }
        }

        // Creates or only updates the desktop shortcut
        private static void CreateDesktopShortcutsForExecutable(this UpdateManager updateManager, string exeName, bool updateOnly)
        {
            // The cached all-users decision selects the common desktop. If resolving that folder
            // throws, the per-user Desktop is used instead.
            var specialFolder = CheckIsAllusersApp(updateManager) ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory;
            string pathShortcut = "";
            try
            {
                pathShortcut = Path.Combine(Environment.GetFolderPath(specialFolder), kClickShareLnk);
            }
            catch (Exception ex)
            {
                Log.Error("Get Desktopfolder Failed!!! " + ex.Message);
                pathShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), kClickShareLnk);
            }

            try
            {
                // The update path only retargets an existing link. The create path deletes any old
                // link first, which File.Delete allows even when the file does not exist, then
                // writes a new one.
                if (updateOnly)
                {
                    updateManager.UpdateAppLink(pathShortcut, exeName);
                }
                else
                {
                    File.Delete(pathShortcut);
                    updateManager.CreateAppLink(pathShortcut, exeName);
                }
            }
            catch (IOException ex)
            {
                Log.Error("Can't write shortcut: " + pathShortcut + " ERROR: " + ex.Message);
            }
        }

        // Creates or only updates the start menu shortcut
        private static void CreateStartMenuShortcutsForExecutable(this UpdateManager updateManager, string exeName, bool updateOnly)
        {
            // Same folder choice as the desktop, but the link lives in a "Programs" subfolder
            // under the Start menu, and that subfolder is created when missing on the create path.
            var specialFolder = CheckIsAllusersApp(updateManager) ? Environment.SpecialFolder.CommonStartMenu : Environment.SpecialFolder.StartMenu;
            string dirCurrentProgram = "";
            string pathShortcut = "";
            try
            {
                dirCurrentProgram = Path.Combine(Environment.GetFolderPath(specialFolder), "Programs", kCurrentProgramFolder);
                pathShortcut = Path.Combine(dirCurrentProgram, kClickShareLnk);
            }
            catch (Exception ex)
            {
                Log.Error("Get Startmenu Failed!!! " + ex.Message);
                dirCurrentProgram = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", kCurrentProgramFolder);
                pathShortcut = Path.Combine(dirCurrentProgram, kClickShareLnk);
            }

            try
            {
                if (updateOnly)
                {
                    // The update falls back to the per-user Start menu when the all-users link is
                    // absent.
                    if (!File.Exists(pathShortcut))
                    {
                        // Since generated as per-user, also finds it in the per-user place
                        dirCurrentProgram = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", kCurrentProgramFolder);
                        pathShortcut = Path.Combine(dirCurrentProgram, kClickShareLnk);
                    }
                    updateManager.UpdateAppLink(pathShortcut, exeName);
                }
                else
                {
                    // Creates a shortcut if not exists
                    if (!Directory.Exists(dirCurrentProgram))
                    {
                        Directory.CreateDirectory(dirCurrentProgram);
                    }
                    File.Delete(pathShortcut);  // Throws no exception even if path of pathShortcut not exists or file not exists
                    updateManager.CreateAppLink(pathShortcut, exeName);
                }
            }
            catch (IOException ex)
            {
                Log.Error("Can't write shortcut: " + pathShortcut + " ERROR: " + ex.Message);
            }
        }

        private static void RemoveDesktopShortcutsForExecutable(this UpdateManager updateManager, string exeName)
        {
            // Uses the same all-users decision as creation, so it deletes the link from the folder
            // it was most likely written to. A missing link is skipped.
            var specialFolder = CheckIsAllusersApp(updateManager) ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory;
            string pathShortcut = Path.Combine(Environment.GetFolderPath(specialFolder), kClickShareLnk);
            try
            {
                if (File.Exists(pathShortcut))
                {
                    File.Delete(pathShortcut);
                }
            }
            catch (IOException ex)
            {
                Log.Error("Remove desktop shortcut ERROR: " + ex.Message);
            }
        }

        private static void RemoveStartMenuShortcutsForExecutable(this UpdateManager updateManager, string exeName)
        {
            bool bIsAllusersApp = CheckIsAllusersApp(updateManager);
            try
            {
                var specialFolder = bIsAllusersApp ? Environment.SpecialFolder.CommonStartMenu : Environment.SpecialFolder.StartMenu;
                var dirCurrentProgram = Path.Combine(Environment.GetFolderPath(specialFolder), "Programs", kCurrentProgramFolder);
                var pathShortcut = Path.Combine(dirCurrentProgram, kClickShareLnk);
                if (File.Exists(pathShortcut))
                {
                    File.Delete(pathShortcut);
                    // Directory.Delete is not recursive and throws IOException when the folder
                    // still holds anything. That is caught and logged, so the folder goes away
                    // only when the shortcut was its last entry.
                    Directory.Delete(dirCurrentProgram);
                }
            }
            catch (IOException ex)
            {
                Log.Error("Remove start menu shortcut ERROR: " + ex.Message);
            }
        }

        // Since the shortcuts are written one after another, an error state may occur if one is successful but the subsequent one fails.
        public static void CreateShortcutForClickShareClient(this UpdateManager updateManager, string exeName, bool updateOnly)
        {
            // Walks every ShortcutLocation value but acts only on Desktop and StartMenu. Each call
            // has its own catch, so a failure in one location still lets the other be attempted.
            foreach(ShortcutLocation shortcutLocation in Enum.GetValues(typeof(ShortcutLocation)))
            {
                if (shortcutLocation == ShortcutLocation.Desktop)
                {
                    try { updateManager.CreateDesktopShortcutsForExecutable(exeName, updateOnly); }
                    catch (Exception ex) { Log.Error("CreateDesktopShortcutsForExecutable failed!!! " + ex.Message); }
                }
                else if (shortcutLocation == ShortcutLocation.StartMenu)
                {
                    try { updateManager.CreateStartMenuShortcutsForExecutable(exeName, updateOnly); }
                    catch (Exception ex) { Log.Error("CreateStartMenuShortcutsForExecutable failed!!! " + ex.Message); }
                }
            }
        }

        public static void RemoveShortcutForClickShareClient(this UpdateManager updateManager)
        {
            // The exe name comes from the entry assembly's file. After the first call, both
            // removals share the cached all-users decision.
            string exeName = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            updateManager.RemoveDesktopShortcutsForExecutable(exeName);
            updateManager.RemoveStartMenuShortcutsForExecutable(exeName);
        }
    }
}
