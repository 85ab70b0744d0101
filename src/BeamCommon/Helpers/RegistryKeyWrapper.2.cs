using Microsoft.Win32;
using IRegistryKey = BeamCommon.Helpers.IRegistryKey;

namespace BeamCommon.Helpers
{
    public class RegistryKeyWrapper : IRegistryKey
    {
        private readonly RegistryKey _key;

        public RegistryKeyWrapper(RegistryKey key)
        {
            _key = key;
        }

        internal RegistryKeyWrapper()
        { }

        public object GetValue(string name)
        {
            return _key.GetValue(name);
        }

        public void SetValue(string name, string value)
        {
            _key.SetValue(name, value);
        }

        public void Close()
        {
            _key.Close();
        }

        public string[] GetSubKeyNames()
        {
            return _key.GetSubKeyNames();
        }

        public IRegistryKey OpenSubKey(string name)
        {
            return OpenSubKey(name, false);
        }

        public IRegistryKey OpenSubKey(string name, bool writable)
        {
            var key = OpenSubKeyObject(name, writable);
            if (key != null)
            {
                return new RegistryKeyWrapper(key as RegistryKey);
            }

            return null;
        }

        internal object OpenSubKeyObject(string name, bool writable)
        {
            return _key.OpenSubKey(name, writable);
        }
    }
}
