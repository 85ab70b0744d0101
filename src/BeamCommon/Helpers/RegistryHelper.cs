/*
 * Reads and writes registry values through an injected IRegistry, falling back to a default on
 * reads and confirming writes by reading them back. Hive-prefixed paths go to GetValue and the
 * three-argument SetValue. The four-argument SetValue takes a path relative to the current-user
 * hive and adds the prefix itself.
 */
using Ninject;

namespace BeamCommon.Helpers
{
    public class RegistryHelper : IRegistryHelper
    {
        private readonly IRegistry _registry;

        [Inject]
        public RegistryHelper(IRegistry registry)
        {
            _registry = registry;
        }

        public T GetValue<T>(string keyName, string valueName, T defaultValue)
        {
            // A missing key comes back as null, while a missing value under an existing key yields
            // defaultValue. The cast unboxes exactly, so a DWORD stored as int throws when read as
            // GetValue<long>.
            object value = _registry.GetValue(keyName, valueName, defaultValue);
            if (value == null)
            {
                return defaultValue;
            }

            return (T)value;
        }

        public bool SetValue<T>(string keyName, string valueName, T value)
        {
            _registry.SetValue(keyName, valueName, value);
            return GetValue<object>(keyName, valueName, null) != null;
        }

        public bool SetValue<T>(string keyName, string valueName, T value, bool create)
        {
            // With create false, an absent current-user key returns false and nothing is written.
            // With create true, the write goes ahead, and Registry.SetValue creates a missing key.
            if (!create && !Exists(keyName))
            {
                return false;
            }

            return SetValue<object>("HKEY_CURRENT_USER\\" + keyName, valueName, value);
        }

        public IRegistryKey OpenSubKeyForCurrentUser(string keyName)
        {
            return OpenSubKeyForCurrentUser(keyName, false);
        }

        public IRegistryKey OpenSubKeyForCurrentUser(string keyName, bool writable)
        {
            return _registry.CurrentUser.OpenSubKey(keyName, writable);
        }

        private bool Exists(string keyName)
        {
            IRegistryKey key = _registry.CurrentUser.OpenSubKey(keyName);
            try
            {
                return key != null;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }
    }
}
