/*
 * Test fixture that gives each instance its own temporary root with a HOME, an install folder and
 * a feed folder, and runs the shell scripts under stubs with environment variables pointing at
 * them. The constructor always publishes version 1.0.0 to the feed and, unless told not to,
 * installs it. Tests then drive the program through Start, Hook and Registry, and Dispose stops
 * the feed server and deletes the whole folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ClickShare.Tests
{
    /// <summary>A ClickShare root of its own (own HOME, feed folder and feed port), published and installed by the stand-in scripts.</summary>
    public sealed class Installed : IDisposable
    {
        public static readonly string Repo = FindRepo();
        /// <summary>
        /// Base port per test process: for process ID 1234, 1234 % 500 = 234, times 2 gives 468, so
        /// the base is 19168 and the first instance gets 19169, as each instance takes the next
        /// number.
        /// </summary>
        private static int nextPort = 18700 + Process.GetCurrentProcess().Id % 500 * 2;

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "clickshare-" + Guid.NewGuid().ToString("N"));
        public string Home => Path.Combine(Dir, "home");
        public string Root => Path.Combine(Dir, "ClickShare");
        /// <summary>The built native app stand-in, unsigned: "release" or "nightly" (99.99.99).</summary>
        public static string NativeBuild(string kind) => Path.Combine(Repo, "build", "native", kind, "clickshare_native.exe");

        public string App(string version = "1.0.0") => Path.Combine(Root, "app-" + version);
        private readonly int port = Interlocked.Increment(ref nextPort);

        /// <summary>
        /// Passing false lets a test write registry values that the install reads before it calls
        /// Install itself.
        /// </summary>
        public Installed(bool install = true)
        {
            Directory.CreateDirectory(Home);
            Script("publish.sh", "1.0.0");
            if (install)
            {
                Install();
            }
        }

        public string Install() => Script("install.sh", $"\"{Root}\" 1.0.0");

        public string Publish(string args) => Script("publish.sh", args);

        /// <summary>Runs the installed program by the README's start command; gives back what it printed.</summary>
        public string Start(string args, string proxy = null) => Script("start.sh", args, proxy);

        /// <summary>Runs ClickShare.exe of app-1.0.0 directly with the stand-ins' environment; the output ends with its exit code.</summary>
        public string Hook(string args) => Run("bash", $"-c 'source \"{Repo}/stubs/env.sh\"; cd \"{App()}\" && mono ClickShare.exe {args}; echo exit=$?'");

        /// <summary>Runs C# statements against this root's registry (HKCU lives under its HOME).</summary>
        public string Registry(string statements) => Run("csharp", $"-e '{statements}'");

        public string NativeLog(string version = "1.0.0")
        {
            var file = Path.Combine(App(version), "clickshare_native.log");
            // Polls up to 50 times at 100 ms, about five seconds, for the log to appear, then
            // waits 300 ms more so later lines can be written; a log that never appears reads as
            // an empty string.
            for (var i = 0; i < 50 && !File.Exists(file); i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(300);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        private string Script(string name, string args, string proxy = null) => Run("bash", $"\"{Repo}/stubs/{name}\" {args}", proxy);

        public string Run(string file, string args, string proxy = null)
        {
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Each script finds this root's home, install folder, feed folder and feed port
            // through these variables.
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["CLICKSHARE_ROOT"] = Root;
            info.EnvironmentVariables["FEED_ROOT"] = Path.Combine(Dir, "feed");
            info.EnvironmentVariables["FEED_PORT"] = port.ToString();
            info.EnvironmentVariables["NATIVE_STAY_SECONDS"] = "1";
            if (proxy != null)
            {
                info.EnvironmentVariables["http_proxy"] = proxy;
            }
            using (var process = Process.Start(info))
            {
                // Stderr is read asynchronously while stdout is read to the end, so a full stderr
                // pipe cannot block the child while this thread waits on stdout.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        public void Dispose()
        {
            var pid = Path.Combine(Dir, "feed", "feed.pid");
            if (File.Exists(pid))
            {
                // Stops the feed server whose process ID the scripts left in feed.pid before the
                // folder is deleted.
                Run("kill", File.ReadAllText(pid).Trim());
            }
            Directory.Delete(Dir, true);
        }

        private static string FindRepo()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "ClickShare.slnx")))
            {
                // Trimming the slash makes GetDirectoryName step up a level instead of only
                // dropping the trailing separator; if no parent holds ClickShare.slnx, dir ends as
                // null and Path.Combine throws.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }
}
