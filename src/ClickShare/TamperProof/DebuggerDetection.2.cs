using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;

namespace ClickShare.TamperProof
{
    static class DebuggerDetection
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Anti Debugging

        /// <summary>
        /// Use API IsDebuggerPresent determines whether the calling process is being debugged by a user-mode debugger.
        /// </summary>
        /// <returns>TRUE or FALSE</returns>
        [DllImport("kernel32.dll")]
        static extern bool IsDebuggerPresent();

        /// <summary>
        /// Use API CheckRemoteDebuggerPresent determines whether the specified process is being debugged.
        /// </summary>
        /// <param name="hProcess">A handle to the process.</param>
        /// <param name="isDebuggerPresent">A pointer to a variable that received TRUE or FALSE</param>
        /// <returns>TRUE or FALSE</returns>
        [DllImport("Kernel32.dll", SetLastError = true, ExactSpelling = true)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, ref bool isDebuggerPresent);

        /// <summary>
        /// Method method use to detect native debugger attaching immediately
        /// </summary>
        /// <remarks>Entry detection method</remarks>
        public static void DetectNativeDebugger()
        {
            //First way to determining if a debugger is attached
            if (IsDebuggerPresent())
            {
                Log.Error("Secrity alert! Remote debugger detected, Exit program.");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Method method use to detect managed code debugger attaching immediately
        /// </summary>
        /// <remarks>Entry detection method</remarks>
        public static void DetectManagedDebugger()
        {
            //Second way to determining if a debugger is attached
            if (Debugger.IsAttached)
            {
                Log.Error("Secrity alert! Managed debugger detected, Exit program.");
                Environment.Exit(1);
            }
        }

        public static void DetectRemoteDebgger()
        {
            //Third way to determining if a debugger is attached
            Boolean isDebuggerPresent = false;
            CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref isDebuggerPresent);
            if (isDebuggerPresent)
            {
                Log.Error("Secrity alert! Native debugger detected, Exit program.");
                Environment.Exit(1);
            }
        }

        public static void DetectDebuggers()
        {
            DetectNativeDebugger();
            DetectManagedDebugger();
            DetectRemoteDebgger();
        }

        #endregion
    }
}
