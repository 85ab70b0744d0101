/*
 * Points the Windows uninstall entry's DisplayIcon at the running assembly's path, with one method
 * for each of two installer layouts. The ClickOnce method scans the subkeys under the current
 * user's Uninstall key for one whose DisplayName equals the assembly file name without extension,
 * and writes to that entry. The Squirrel method writes straight to a subkey named after that file
 * name through the injected helper. Both run inside a wrapper that logs security, access and I/O
 * exceptions instead of throwing them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using log4net;
using BeamCommon.Helpers;

namespace ClickShare.Services
{
    public class RegistryService : IRegistryService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IRegistryHelper _registryHelper;

        public RegistryService(IRegistryHelper registryHelper)
        {
            _registryHelper = registryHelper;
        }

        public void SetClickOnceUninstallIcon()
        {
            DoNotFailOnPossibleRegistryKeyExceptions(() =>
            {
                var location = Assembly.GetExecutingAssembly().Location;
                // Entries are matched on this name, so C:\App\Foo.exe matches a DisplayName of
                // exactly "Foo".
                var installShieldCompatibleName = Path.GetFileNameWithoutExtension(location);

                if (!File.Exists(location))
                {
                    Log.Error("The uninstall icon has not been found and could not be set.");
                    return;
                }

                var softwareKey = _registryHelper.OpenSubKeyForCurrentUser(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");

                if (softwareKey == null)
                {
                    Log.Error("The uninstall icon registry key could not be opened.");
                    return;
                }

                foreach (var subKeyName in softwareKey.GetSubKeyNames())
                {
                    // The subkey is opened writable so DisplayIcon can be set on a match; a null
                    // key is skipped.
                    var subKey = softwareKey.OpenSubKey(subKeyName, true);
                    var value = subKey?.GetValue("DisplayName");
                    if (value == null || value.ToString() != installShieldCompatibleName)
                    {
                        // Each non-matching subkey is closed before moving on, so no handle stays
                        // open.
                        subKey?.Close();
                        continue;
                    }

                    subKey.SetValue("DisplayIcon", location);
                    subKey.Close();
                    // Only the first matching entry is updated.
                    break;
                }

                softwareKey.Close();
            });
        }

        public void SetSquirrelUninstallIcon()
        {
            DoNotFailOnPossibleRegistryKeyExceptions(() =>
            {
                var location = Assembly.GetExecutingAssembly().Location;
                var sanitaryAppName = Path.GetFileNameWithoutExtension(location);

                if (File.Exists(location) == false)
                {
                    Log.Error("The uninstall icon was not found and could not be set.");
                }

                else if (_registryHelper.SetValue($@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{sanitaryAppName}", "DisplayIcon", location, false) == false)
                {
                    // A false result from the helper is logged here, while exceptions it throws go
                    // to the wrapper.
                    Log.Error("Could not set the uninstall icon registry key.");
                }
            });
        }

        /// <summary>
        /// Any exception type other than the three caught here still propagates to the caller.
        /// </summary>
        public static void DoNotFailOnPossibleRegistryKeyExceptions(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (SecurityException e)
            {
                Log.Error(e.Message, e);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.Error(e.Message, e);
            }
            catch (IOException e)
            {
                Log.Error(e.Message, e);
            }
        }
    }
}
