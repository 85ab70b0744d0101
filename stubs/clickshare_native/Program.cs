// Stand-in for the native ClickShare client app (and, copied as "ClickShare Web Component.exe", for the web component):
// appends its command line to a log file beside itself, then stays up a few seconds.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace ClickShareNative
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var location = Assembly.GetEntryAssembly().Location;
            File.AppendAllText(Path.ChangeExtension(location, ".log"), string.Join(" ", args) + Environment.NewLine);
            var seconds = Environment.GetEnvironmentVariable("NATIVE_STAY_SECONDS");
            Thread.Sleep(TimeSpan.FromSeconds(string.IsNullOrEmpty(seconds) ? 5 : double.Parse(seconds)));
        }
    }
}
