/*
 * Tests three rules: Authenticode trust checks on a native build, two flag readers on registry
 * keys, and registry writes that may or may not create the key. Each test works on its own
 * temporary file or a uniquely named key under the current user. A finally block removes that file
 * or key even when an assert fails.
 */
using System;
using System.IO;
using BeamCommon.Helpers;
using ClickShare.Crypto;
using Microsoft.Win32;
using Xunit;

namespace ClickShare.Tests
{
    public class RuleTests
    {
        [Fact]
        public void AuthenticodeTools_TrustsOnlyASignedUnchangedFile()
        {
            var build = Path.Combine(Installed.Repo, "build");
            var unsigned = Installed.NativeBuild("release");
            var signed = Path.GetTempFileName();
            try
            {
                // GetTempFileName creates an empty file, so deleting it leaves only a unique path
                // for the signed output.
                File.Delete(signed);
                System.Diagnostics.Process.Start("osslsigncode", $"sign -certs \"{build}/certs/sign.crt\" -key \"{build}/certs/sign.key\" -in \"{unsigned}\" -out \"{signed}\"").WaitForExit();
                Assert.True(AuthenticodeTools.IsTrusted(signed));
                Assert.False(AuthenticodeTools.IsTrusted(unsigned));
                var bytes = File.ReadAllBytes(signed);
                // Flipping one bit of the signed copy must fail the check, so the signature has to
                // cover the file contents.
                bytes[0x400] ^= 1;
                File.WriteAllBytes(signed, bytes);
                Assert.False(AuthenticodeTools.IsTrusted(signed));
            }
            finally
            {
                File.Delete(signed);
            }
        }

        [Fact]
        public void RegistryKeyExtension_PrereleaseNeedsANumber_SilentNeedsTheWordSilent()
        {
            // A fresh GUID-named key keeps runs isolated, and the key starts with no values.
            var name = @"Software\ClickShareTests\" + Guid.NewGuid().ToString("N");
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(name))
                {
                    Assert.False(key.IsPrereleaseFlag());
                    key.SetValue("Prerelease", "1");
                    // A string "1" is rejected while the integer 0 passes, so a numeric value is
                    // what counts, not its truth.
                    Assert.False(key.IsPrereleaseFlag());
                    key.SetValue("Prerelease", 0);
                    Assert.True(key.IsPrereleaseFlag());
                    // Called as an extension on a null key, it must return false rather than
                    // throw.
                    Assert.False(((RegistryKey)null).IsPrereleaseFlag());

                    Assert.False(key.IsMsiInstalledSilent());
                    key.SetValue("MSIInstallationMode", "Full");
                    Assert.False(key.IsMsiInstalledSilent());
                    key.SetValue("MSIInstallationMode", "Silent");
                    Assert.True(key.IsMsiInstalledSilent());
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(name, false);
            }
        }

        [Fact]
        public void RegistryHelper_SetValueWithoutCreate_LeavesAMissingKeyAlone()
        {
            var name = @"Software\ClickShareTests\" + Guid.NewGuid().ToString("N");
            var helper = new RegistryHelper(new RegistryWrapper());
            try
            {
                Assert.False(helper.SetValue(name, "DisplayIcon", "icon", false));
                // A failed write must not leave an empty key behind.
                Assert.Null(Registry.CurrentUser.OpenSubKey(name));
                Assert.True(helper.SetValue(name, "DisplayIcon", "icon", true));
                Assert.True(helper.SetValue(name, "Other", "value", false));
                // SetValue takes a path relative to the current user, while GetValue needs the
                // full hive-prefixed path.
                Assert.Equal("value", helper.GetValue<string>(@"HKEY_CURRENT_USER\" + name, "Other", null));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(name, false);
            }
        }
    }
}
