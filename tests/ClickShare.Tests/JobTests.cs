/*
 * End-to-end tests that install, start, update and uninstall ClickShare in a throwaway root from
 * Installed. They check the effects through the registry, files under HOME and the native app's
 * log. Registry values are read and written by running C# snippets through Installed.Registry, and
 * print gives the output the assertions search. Tests that touch HKEY_LOCAL_MACHINE remove what
 * they wrote in a finally block, since only HKCU is kept under each root's HOME.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ClickShare.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Prints every value under the per-user installer key as lines of the form name: "value",
        /// the form that the UserAppMode and LastNativeAppPath assertions match.
        /// </summary>
        private const string Values = "var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@\"SOFTWARE\\Melvorix\\ClickShare Installer\"); foreach (var n in k.GetValueNames()) print(n + \": \\\"\" + k.GetValue(n) + \"\\\"\");";
        /// <summary>
        /// Prints the per-user Run entry for ClickShare, falling back to none when the value is
        /// missing.
        /// </summary>
        private const string RunValue = "print(Microsoft.Win32.Registry.GetValue(@\"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\", \"ClickShare\", \"none\"));";
        /// <summary>
        /// Cleanup for tests that write the machine-wide installer key; false suppresses the error
        /// when the key is already gone.
        /// </summary>
        private const string DeleteMachineInstaller = "Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@\"SOFTWARE\\Melvorix\\ClickShare Installer\", false);";
        /// <summary>
        /// Builds a snippet that prints one value of ClickShare's per-user uninstall entry, or none
        /// when it is missing.
        /// </summary>
        private static string UninstallValue(string name) => $"print(Microsoft.Win32.Registry.GetValue(@\"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ClickShare\", \"{name}\", \"none\"));";
        private static readonly string UninstallIcon = UninstallValue("DisplayIcon");

        /// <summary>
        /// Launches the web component of app-1.0.0 under mono with NATIVE_STAY_SECONDS at 60
        /// instead of the fixture's 1; the tests then expect it to exit within five seconds once
        /// the program under test acts.
        /// </summary>
        private static Process StartWebComponent(Installed installed)
        {
            return Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(installed.App(), "WebComponent", "ClickShare Web Component.exe")}\"") { UseShellExecute = false, EnvironmentVariables = { ["NATIVE_STAY_SECONDS"] = "60" } });
        }

        /// <summary>
        /// Installs through the hooks, runs the updated hook twice and uninstalls, checking the Run
        /// entry, uninstall icon, desktop shortcut, update task and firewall rules at each stage.
        /// </summary>
        [Fact]
        public void Hooks_Install_Updated_Uninstall()
        {
            using (var installed = new Installed(false))
            {
                // SetupPath names an empty setup.msi, and the install is expected to delete that
                // file.
                var setup = Path.Combine(installed.Dir, "setup.msi");
                File.WriteAllText(setup, "");
                installed.Registry($"Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\\SOFTWARE\\Melvorix\\ClickShare Installer\", \"SetupPath\", @\"{setup}\");");
                installed.Install();
                Assert.False(File.Exists(setup));
                // Install writes the per-user Run entry with --minimized, the uninstall icon at
                // app-1.0.0's ClickShare.exe and a desktop shortcut whose text holds its working
                // directory.
                Assert.Contains(installed.Root + "/ClickShare.exe --minimized", installed.Registry(RunValue));
                Assert.Contains(Path.Combine(installed.App(), "ClickShare.exe"), installed.Registry(UninstallIcon));
                var shortcut = Path.Combine(installed.Home, "Desktop", "ClickShare.lnk");
                Assert.Contains("WorkingDirectory=" + installed.App(), File.ReadAllText(shortcut));
                // The update task is written as a text file under HOME/.tasks, named by
                // CheckForUpdateTask.TaskName, with one Name=value line per field; PT8H is an ISO
                // 8601 duration of eight hours.
                var task = Path.Combine(installed.Home, ".tasks", CheckForUpdateTask.TaskName);
                var registered = File.ReadAllText(task);
                Assert.Contains($"Path={installed.Root}/ClickShare.exe\nArguments=--checkAndUpdateOnly\n", registered);
                Assert.Contains("Interval=PT8H\n", registered);

                // Leaves the Run entry without --minimized, so the updated hook must put the flag
                // back; the newline right after it in the later assertion shows the flag is added
                // once, although the hook runs twice.
                installed.Registry($"Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\", \"ClickShare\", \"{installed.Root}/ClickShare.exe\");");
                Assert.Contains("exit=0", installed.Hook("--squirrel-updated 1.0.0"));
                Assert.Contains("exit=0", installed.Hook("--squirrel-updated 1.0.0"));
                Assert.Contains(installed.Root + "/ClickShare.exe --minimized\n", installed.Registry(RunValue));
                Assert.True(File.Exists(task));

                // Two firewall rules named after this root: one for this release's native exe and
                // one for another program; the uninstall hook should delete only the first.
                const string Rules = @"HKEY_LOCAL_MACHINE\SYSTEM\ControlSet001\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";
                installed.Registry($"Microsoft.Win32.Registry.SetValue(@\"{Rules}\", \"{installed.Dir}-app\", @\"Action=Allow|App={installed.App()}/clickshare_native.exe|\"); Microsoft.Win32.Registry.SetValue(@\"{Rules}\", \"{installed.Dir}-other\", \"Action=Allow|App=/opt/other.exe|\");");
                var webComponent = StartWebComponent(installed);
                // Gives the web component time to start before the uninstall hook runs.
                Thread.Sleep(1500);
                Assert.Contains("exit=0", installed.Hook("--squirrel-uninstall 1.0.0"));
                // Missing values print as gone; Substring(19) drops the HKEY_LOCAL_MACHINE prefix
                // and its backslash so OpenSubKey gets a path under LocalMachine, and the other
                // rule is then deleted so it does not outlive the test.
                var rules = installed.Registry($"print(Microsoft.Win32.Registry.GetValue(@\"{Rules}\", \"{installed.Dir}-app\", \"gone\") + \" \" + Microsoft.Win32.Registry.GetValue(@\"{Rules}\", \"{installed.Dir}-other\", \"gone\")); Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@\"{Rules.Substring(19)}\", true).DeleteValue(\"{installed.Dir}-other\", false);");
                Assert.Contains("gone Action=Allow|App=/opt/other.exe|", rules);
                // The uninstall hook ends the running web component, so it exits well within five
                // seconds.
                Assert.True(webComponent.WaitForExit(5000));
                Assert.Contains("none", installed.Registry(RunValue));
                Assert.Contains("none", installed.Registry(UninstallIcon));
                Assert.False(File.Exists(shortcut));
                Assert.False(File.Exists(task));
            }
        }

        /// <summary>
        /// With ALLUSERS set to 1 under the machine installer key, install writes the Run entry to
        /// HKEY_LOCAL_MACHINE instead of the user's Run key and records UserAppMode 2 under the
        /// per-user installer key.
        /// </summary>
        [Fact]
        public void Install_ForAllUsers_WritesTheMachineRunKey()
        {
            using (var installed = new Installed(false))
            {
                const string Installer = @"HKEY_LOCAL_MACHINE\SOFTWARE\Melvorix\ClickShare Installer";
                const string MachineRun = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Run";
                try
                {
                    installed.Registry($"Microsoft.Win32.Registry.SetValue(@\"{Installer}\", \"ALLUSERS\", \"1\"); Microsoft.Win32.Registry.SetValue(@\"{Installer}\", \"TARGETDIR\", @\"{installed.Dir}\");");
                    installed.Install();
                    Assert.Contains(installed.Root + "/ClickShare.exe --minimized", installed.Registry($"print(Microsoft.Win32.Registry.GetValue(@\"{MachineRun}\", \"ClickShare\", \"none\"));"));
                    Assert.Contains("none", installed.Registry(RunValue));
                    Assert.Contains("UserAppMode: \"2\"", installed.Registry(Values));
                }
                finally
                {
                    installed.Registry(DeleteMachineInstaller + $"Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@\"{MachineRun.Substring(19)}\", true).DeleteValue(\"ClickShare\", false);");
                }
            }
        }

        /// <summary>
        /// A silent MSI install, flagged by MSIInstallationMode under the machine installer key,
        /// makes the first-run hook start the native app with --minimized added after its own
        /// argument.
        /// </summary>
        [Fact]
        public void FirstRun_AfterASilentMsiInstall_StartsTheNativeAppMinimized()
        {
            using (var installed = new Installed())
            {
                try
                {
                    installed.Registry("Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\Software\\Melvorix\\ClickShare Installer\", \"MSIInstallationMode\", \"Silent\");");
                    installed.Hook("--squirrel-firstrun");
                    Assert.Contains("--squirrel-firstrun --minimized", installed.NativeLog());
                }
                finally
                {
                    installed.Registry(DeleteMachineInstaller);
                }
            }
        }

        /// <summary>
        /// Start runs the program as the README's start command does; the native app's log shows
        /// the arguments it received, and the program writes its own log under app-1.0.0/Logs/Text.
        /// </summary>
        [Fact]
        public void Start_PassesTheCommandLineToTheSignedNativeApp_AndRefusesAnUnsignedOne()
        {
            using (var installed = new Installed())
            {
                var output = installed.Start("--foo bar");
                Assert.Contains("- Application started -", output);
                Assert.Contains("--foo bar", installed.NativeLog());
                Assert.True(File.Exists(Path.Combine(installed.Dir, "ClickShare", "app-1.0.0", "Logs", "Text", "ClickShare.exe.log")));

                // Overwrites the installed native app with the unsigned release build, which the
                // program must refuse to launch.
                File.Copy(Installed.NativeBuild("release"), Path.Combine(installed.App(), "clickshare_native.exe"), true);
                Assert.Contains("The native ClickShare app is invalid", installed.Start("--unsigned"));
                // The log from the first start already exists, so NativeLog returns after its 300
                // ms wait, and the check sees whether a second launch appended --unsigned.
                Assert.DoesNotContain("--unsigned", installed.NativeLog());
            }
        }

        /// <summary>
        /// Running under strace, which traces the process as a debugger does, the program prints
        /// its debugger message, exits with 1 and never starts the native app.
        /// </summary>
        [Fact]
        public void Start_UnderADebugger_ExitsWithOne()
        {
            using (var installed = new Installed())
            {
                var output = installed.Run("bash", $"-c 'source \"{Installed.Repo}/stubs/env.sh\"; cd \"{installed.App()}\" && strace -o /dev/null mono ClickShare.exe --traced; echo exit=$?'");
                Assert.Contains("debugger detected, Exit program.", output);
                Assert.Contains("exit=1", output);
                Assert.DoesNotContain("--traced", installed.NativeLog());
            }
        }

        /// <summary>
        /// A scheduled update check with no native app running ends a web component left running
        /// and closes without starting the native app.
        /// </summary>
        [Fact]
        public void ScheduledCheck_WithoutTheNativeApp_EndsTheZombieWebComponentAndCloses()
        {
            using (var installed = new Installed())
            {
                // No native app has run yet, so this polls the full five seconds and gives an
                // empty string; an unchanged log at the end means the check did not launch it.
                var before = installed.NativeLog();
                var webComponent = StartWebComponent(installed);
                Thread.Sleep(1500);
                var output = installed.Start(CheckForUpdateTask.ExecArguments);
                Assert.True(webComponent.WaitForExit(5000));
                Assert.Contains("App isn't running. Close.", output);
                Assert.Equal(before, installed.NativeLog());
            }
        }

        /// <summary>
        /// The NativeAppPath folder other holds nothing yet; the web component must be extracted
        /// into it, with the .ExtractOK marker as proof.
        /// </summary>
        [Fact]
        public void WebComponent_IsCarriedOverFromTheLastNativeAppFolder()
        {
            using (var installed = new Installed())
            {
                var other = Path.Combine(installed.Dir, "other");
                installed.Registry($"Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\\SOFTWARE\\Melvorix\\ClickShare Installer\", \"NativeAppPath\", @\"{other}/clickshare_native.exe\");");
                installed.Start("--carried");
                Assert.True(File.Exists(Path.Combine(other, "WebComponent", ".ExtractOK")));
                // the NativeAppPath file is missing: the values are reset and the installed native app runs
                Assert.Contains("--carried", installed.NativeLog());
                Assert.Contains("LastNativeAppPath: \"\"", installed.Registry(Values));
                Assert.True(File.Exists(Path.Combine(other, "WebComponent", "ClickShare Web Component.exe")));
            }
        }

        /// <summary>
        /// The update URL printed at start follows the settings: the release feed by default, the
        /// prerelease feed once the per-user Prerelease value is 1, and the alpha feed once the
        /// native app is the nightly build, here with Prerelease still set.
        /// </summary>
        [Fact]
        public void FeedChoice_Release_Prerelease_Nightly()
        {
            using (var installed = new Installed())
            {
                Assert.Contains("Update URL: https://feed.example/clickshare/release", installed.Start(""));
                // Registry.SetValue with an int writes a DWORD value.
                installed.Registry("Microsoft.Win32.Registry.SetValue(@\"HKEY_CURRENT_USER\\Software\\Melvorix\\ClickShare Installer\", \"Prerelease\", 1);");
                Assert.Contains("Update URL: https://feed-next.example/clickshare/prerelease", installed.Start(""));
                File.Copy(Installed.NativeBuild("nightly"), Path.Combine(installed.App(), "clickshare_native.exe"), true);
                Assert.Contains("Update URL: https://feed-next.example/clickshare/alpha", installed.Start(""));
            }
        }

        /// <summary>
        /// A CalendarIntegration value in the machine installer key is copied at start into the
        /// per-user ClickShare Client key.
        /// </summary>
        [Fact]
        public void CalendarIntegration_ReachesTheClientSettings()
        {
            using (var installed = new Installed())
            {
                try
                {
                    installed.Registry("Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Melvorix\\ClickShare Installer\", \"CalendarIntegration\", \"Outlook\");");
                    installed.Start("");
                    Assert.Contains("Outlook", installed.Registry("print(Microsoft.Win32.Registry.GetValue(@\"HKEY_CURRENT_USER\\SOFTWARE\\Melvorix\\ClickShare Client\", \"CalendarIntegration\", \"missing\"));"));
                }
                finally
                {
                    installed.Registry(DeleteMachineInstaller);
                }
            }
        }

        /// <summary>
        /// Publishes 1.0.1 with an extra file, Unsigned.dll, a copy of the unsigned native build,
        /// then starts the program, which updates to it.
        /// </summary>
        [Fact]
        public void Update_AppliesTheNewRelease_DropsUnsignedFiles_AndTellsTheNativeApp()
        {
            using (var installed = new Installed())
            {
                var unsigned = Path.Combine(installed.Dir, "Unsigned.dll");
                File.Copy(Installed.NativeBuild("release"), unsigned);
                installed.Publish($"1.0.1 --unsigned \"{unsigned}\"");
                installed.Start("");
                Assert.True(File.Exists(Path.Combine(installed.App("1.0.1"), "ClickShare.exe")));
                // The unsigned file must not reach the new app folder, while the release's own
                // files and the extracted web component must.
                Assert.False(File.Exists(Path.Combine(installed.App("1.0.1"), "Unsigned.dll")));
                Assert.True(File.Exists(Path.Combine(installed.App("1.0.1"), "WebComponent", ".ExtractOK")));
                // The native app of 1.0.1 is started with --needrestart ApplyReleasesWaiting
                // --minimized, and the uninstall entry's DisplayVersion moves to 1.0.1.
                Assert.Contains("--needrestart ApplyReleasesWaiting --minimized", installed.NativeLog("1.0.1"));
                Assert.Contains("1.0.1", installed.Registry(UninstallValue("DisplayVersion")));

                // next start, from app-1.0.1: the native app of the new release goes to the NativeAppPath folder, other folders expire
                Directory.CreateDirectory(installed.App("0.9.0"));
                // Output is given as the assertion message below, so a failure shows what the
                // program printed.
                var output = installed.Start("--second");
                Assert.Contains("--second", installed.NativeLog());
                Assert.True(File.Exists(Path.Combine(installed.App("0.9.0"), ".dead")), output);
                Assert.False(File.Exists(Path.Combine(installed.App("1.0.1"), ".dead")));
            }
        }

        [Fact]
        public void Update_FromAnUnreachableFeed_IsLoggedAndTheProgramEndsNormally()
        {
            using (var installed = new Installed())
            {
                var output = installed.Start("", "http://127.0.0.1:1");
                Assert.Contains("Download failed!", output);
                Assert.Contains("Application closing.", output);
            }
        }
    }
}
