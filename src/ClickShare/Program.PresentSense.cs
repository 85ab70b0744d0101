/*
 * Ends every running process named PresentSense, logging a warning with each process ID before
 * killing it.
 */
using System.Diagnostics;

namespace ClickShare
{
    internal partial class Program
    {
        private static void KillExistingPresentSense()
        {
            foreach (var process in Process.GetProcessesByName("PresentSense"))
            {
                Log.Warn($"Kill PresentSense process ID: {process.Id}");
                process.Kill();
            }
        }
    }
}
