using System;
using Microsoft.Win32;

namespace ClickShare
{
    static class RegistryKeyExtension
    {
        public static string GetAmplitudeDeviceID(this RegistryKey registryKey)
        {
            if (registryKey.GetValue("Amplitude-DeviceID") is string deviceID)
            {
                return deviceID;
            }

            var guidValue = Guid.NewGuid().ToString("B");
            registryKey.SetValue("Amplitude-DeviceID", guidValue);
            return guidValue;
        }

        public static bool IsPrereleaseFlag(this RegistryKey registryKey)
        {
            return (registryKey?.GetValue("Prerelease") as int?).HasValue;
        }
    }
}
