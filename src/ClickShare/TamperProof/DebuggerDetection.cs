using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;

namespace ClickShare.TamperProof
{
    internal static class DebuggerDetection
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [DllImport("kernel32.dll")]
        static extern bool IsDebuggerPresent();


        [DllImport("Kernel32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, [MarshalAs(UnmanagedType.Bool)] ref bool isDebuggerPresent);

        /// <summary>
        /// Check for native debuggers
        /// </summary>
        public static void DetectNativeDebugger()
        {
            // Check for debuggers attached
            if (IsDebuggerPresent())
            {
                Log.Error("Secrity alert! Remote debugger detected, Exit program.");
                Environment.Exit(1); // Exit immediately with fail code
            }
        }

        /// <summary>
        /// Check for managed debugger
        /// </summary>
        public static void DetectManagedDebugger()
        {
            // Check managed debugger attached
            if (Debugger.IsAttached)
            {
                Log.Error("Secrity alert! Managed debugger detected, Exit program.");
                Environment.Exit(1); // Exit immediately with fail code
            }
        }

        public static void DetectRemoteDebugger()
        {
            bool isDebuggerPresent = false;
            CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref isDebuggerPresent);
            if (isDebuggerPresent)
            {
                Log.Error("Secrity alert! Native debugger detected, Exit program.");
                Environment.Exit(1); // Exit immediately with fail code
            }
        }

        /// <summary>
        /// Kill process if debugging / tampering is detected
        /// </summary>
        public static void DetectDebuggers()
        {
            DetectNativeDebugger();
            DetectManagedDebugger();
            DetectRemoteDebugger();
        }
    }
}
