/*
 * Declares three registry abstractions with no behaviour of their own. IRegistry reads a value by
 * key and value name, falling back to a default, writes one, and exposes a current-user root.
 * IRegistryKey is one open key that yields values, subkey names and further subkeys and must be
 * closed. IRegistryHelper adds typed generic reads, writes that report success as a bool with an
 * optional create flag, and opening of current-user subkeys.
 */
namespace BeamCommon.Helpers
{
    public interface IRegistry
    {
        object GetValue(string keyName, string valueName, object defaultValue);

        void SetValue(string keyName, string valueName, object value);

        IRegistryKey CurrentUser { get; }
    }

    public interface IRegistryKey
    {
        object GetValue(string name);

        void SetValue(string name, string value);

        void Close();

        string[] GetSubKeyNames();

        IRegistryKey OpenSubKey(string name, bool writable);

        IRegistryKey OpenSubKey(string name);
    }

    public interface IRegistryHelper
    {
        T GetValue<T>(string keyName, string valueName, T defaultValue);

        bool SetValue<T>(string keyName, string valueName, T value);

        bool SetValue<T>(string keyName, string valueName, T value, bool create);

        IRegistryKey OpenSubKeyForCurrentUser(string keyName);

        IRegistryKey OpenSubKeyForCurrentUser(string keyName, bool writable);
    }

}
