// Stand-in for Squirrel.Windows' Squirrel.Shell.ShellLink: Windows shortcuts need the shell's COM objects,
// so a shortcut is kept as a small text file of its fields, one "Name=value" a line.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Squirrel.Shell
{
    public class ShellLink
    {
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>();

        public ShellLink()
        {
        }

        public ShellLink(string linkFile)
        {
            ShortCutFile = linkFile;
            foreach (var line in File.ReadAllLines(linkFile).Where(l => l.Contains("=")))
            {
                fields[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
            }
        }

        public string ShortCutFile { get; private set; }

        private string Get(string name) => fields.TryGetValue(name, out var value) ? value : "";

        public string Target { get => Get(nameof(Target)); set => fields[nameof(Target)] = value; }
        public string Arguments { get => Get(nameof(Arguments)); set => fields[nameof(Arguments)] = value; }
        public string WorkingDirectory { get => Get(nameof(WorkingDirectory)); set => fields[nameof(WorkingDirectory)] = value; }
        public string IconPath { get => Get(nameof(IconPath)); set => fields[nameof(IconPath)] = value; }
        public int IconIndex { get => int.TryParse(Get(nameof(IconIndex)), out var i) ? i : 0; set => fields[nameof(IconIndex)] = value.ToString(); }
        public string Description { get => Get(nameof(Description)); set => fields[nameof(Description)] = value; }

        /// <summary>
        /// In this stub the ID is only kept as a text field, whereas Squirrel's ShellLink writes it
        /// into the shortcut's property store as its AppUserModel ID.
        /// </summary>
        public void SetAppUserModelId(string appId) => fields["AppUserModelId"] = appId;

        public void SetToastActivatorCLSID(string clsid) => fields["ToastActivatorCLSID"] = clsid;

        public void Save() => Save(ShortCutFile);

        public void Save(string linkFile)
        {
            ShortCutFile = linkFile;
            File.WriteAllLines(linkFile, fields.Select(f => f.Key + "=" + f.Value));
        }
    }
}
