/*
 * Full key paths that begin with the hive name, the form expected by Registry.GetValue and
 * Registry.SetValue and therefore by RegistryWrapper.
 */
namespace BeamCommon.Helpers
{
    public static class RegistryKeys
    {
        public static readonly string OfficeIdentity = "HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Office\\16.0\\Common\\Identity";

        public static readonly string[] LyncRegistryKeys =
        {
            "HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Office\\15.0\\Lync",
            "HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Office\\16.0\\Lync"
        };
    }
}
