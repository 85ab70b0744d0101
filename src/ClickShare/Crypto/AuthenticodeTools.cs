/*
 * Checks a file's Authenticode signature with WinVerifyTrust from wintrust.dll. The generic verify
 * action GUID and a WINTRUST_DATA that points at the file's WINTRUST_FILE_INFO are copied into
 * unmanaged memory and passed by pointer, and IsTrusted turns the returned status into a yes or
 * no.
 */
using System;
using System.Runtime.InteropServices;

namespace ClickShare.Crypto
{
    internal static class AuthenticodeTools
    {
        private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWVTData);

        private static uint WinVerifyTrust(string fileName)
        {
            using (var fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            using (var guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
            using (var dataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
            {
                var data = new WINTRUST_DATA(fileInfo);
                try
                {
                    // fDeleteOld is false because both blocks were just allocated and hold no
                    // earlier structure to free.
                    Marshal.StructureToPtr(WintrustActionGenericVerifyV2, guidPtr, false);
                    Marshal.StructureToPtr(data, dataPtr, false);
                    return WinVerifyTrust(IntPtr.Zero, guidPtr, dataPtr);
                }
                finally
                {
                    // Frees the file info block that the WINTRUST_DATA constructor allocated; the
                    // copy in dataPtr points at the same block and is not used after the call
                    // returns.
                    data.Dispose();
                }
            }
        }

        /// <summary>
        /// True only when the Authenticode signature of the file is trusted (WinVerifyTrust returns 0)
        /// </summary>
        public static bool IsTrusted(string fileName)
        {
            return WinVerifyTrust(fileName) == 0;
        }
    }
}
