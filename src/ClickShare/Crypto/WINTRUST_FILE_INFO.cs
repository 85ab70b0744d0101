/*
 * Mirrors the Windows WINTRUST_FILE_INFO structure, which names a file for trust verification,
 * field for field in sequential order with Unicode strings. The constructor fills the size field.
 * For a non-empty subject GUID, it copies the GUID into newly allocated HGlobal memory that
 * Dispose releases. The file handle is left zero, so the file is identified by its path.
 */
using System;
using System.Runtime.InteropServices;

namespace ClickShare.Crypto
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        public uint cbStruct;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;

        public IntPtr hFile;

        public IntPtr pgKnownSubject;

        /// <summary>
        /// WINTRUST_FILE_INFO structure
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="subject">The subject.</param>
        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            // Holds the marshaled size, in bytes, of this layout.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;

            // Guid.Empty means no known subject: nothing is allocated and the pointer stays zero.
            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }

            hFile = IntPtr.Zero;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // Releases only memory allocated by the constructor; a zero pointer, from an empty
            // GUID, needs no cleanup.
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(pgKnownSubject);
            }
        }
    }
}
