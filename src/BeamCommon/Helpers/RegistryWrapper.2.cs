using Microsoft.Win32;

namespace BeamCommon.Helpers
{
    public class RegistryWrapper : IRegistry
    {
        public object GetValue(string keyName, string valueName, object defaultValue)
        {
            return Registry.GetValue(keyName, valueName, defaultValue);
        }

        public void SetValue(string keyName, string valueName, object value)
        {
            Registry.SetValue(keyName, valueName, value);
        }

        public IRegistryKey CurrentUser => new RegistryKeyWrapper(Registry.CurrentUser);
    }
}
