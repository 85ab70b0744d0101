/*
 * Extension methods that read flags and an id from a RegistryKey; the two flag checks tolerate a
 * null key.
 */
using Microsoft.Win32;
using System;

namespace ClickShare
{
    /// <summary>
    /// This offers extension methods for the RegistyKey class
    /// </summary>
    internal static class RegistryKeyExtension
    {
        public static string GetAmplitudeDeviceID(this RegistryKey registryKey)
        {
            var amplitudeDeviceId = registryKey.GetValue("Amplitude-DeviceID") as string;
            if (amplitudeDeviceId == null)
            {
                // A missing or non-string value gets a new braced GUID ("B" format) written back,
                // so later calls return the same id. The key must be writable for this step.
                var uuidValue = Guid.NewGuid().ToString("B");
                registryKey.SetValue("Amplitude-DeviceID", uuidValue);
                return uuidValue;
            }

            return amplitudeDeviceId;
        }

        public static bool IsPrereleaseFlag(this RegistryKey registryKey)
        {
            // Any REG_DWORD value, even 0, reads back as a boxed int and gives true. A string
            // value or a null key gives false.
            if ((registryKey?.GetValue("Prerelease") as int?).HasValue)
            {
                // Name exists regardless off content (Issuea of msi placing HKCU stuff in HKLM)
                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool IsMsiInstalledSilent(this RegistryKey registryKey)
        {
            var value = registryKey?.GetValue("MSIInstallationMode") as string;
            // The comparison is exact and case-sensitive: "Silent" gives true, while "silent" or
            // any other text gives false.
            if (String.IsNullOrEmpty(value))
            {
                return false;
            }
            else if (value == "Silent")
            {
                return true;
            }

            return false;
        }
    }
}
