// Stand-in for the native ClickShare client app (and, copied as "ClickShare Web Component.exe", for the web component):
// appends its command line to a log file beside itself, then stays up a few seconds.
// Mono names a process after its runtime binary, so the stand-in runs itself again under a copy of the runtime
// that bears its own name; that is what Process.GetProcessesByName("clickshare_native") then finds.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace ClickShareNative
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var location = Assembly.GetEntryAssembly().Location;
            var name = Path.GetFileNameWithoutExtension(location);
            var runtime = Process.GetCurrentProcess().MainModule.FileName;
            if (Path.GetFileName(runtime) != name)
            {
                var host = Path.Combine(Path.GetTempPath(), "clickshare-native-host", name);
                if (!File.Exists(host))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(host));
                    var copy = host + "." + Process.GetCurrentProcess().Id;
                    File.Copy(runtime, copy, true);
                    File.Move(copy, host);
                }
                var quoted = string.Join(" ", new[] { location }.Concat(args).Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
                Process.Start(new ProcessStartInfo(host, quoted) { UseShellExecute = false }).WaitForExit();
                return;
            }
            File.AppendAllText(Path.ChangeExtension(location, ".log"), string.Join(" ", args) + Environment.NewLine);
            var seconds = Environment.GetEnvironmentVariable("NATIVE_STAY_SECONDS");
            Thread.Sleep(TimeSpan.FromSeconds(string.IsNullOrEmpty(seconds) ? 5 : double.Parse(seconds)));
        }
    }
}
