/*
 * Owns one unmanaged memory block and frees it with the Marshal function matching how it was
 * allocated. The block is freed on Dispose or, if Dispose is never called, from the finalizer. The
 * implicit conversion lets the wrapper be passed wherever an IntPtr is expected.
 */
using System;
using System.Runtime.InteropServices;

namespace ClickShare.Crypto
{
    internal sealed class UnmanagedPointer : IDisposable
    {
        private IntPtr m_ptr;
        private AllocMethod m_meth;

        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            m_meth = method;
            m_ptr = ptr;
        }

        ~UnmanagedPointer()
        {
            Dispose(false);
        }

        private void Dispose(bool disposing)
        {
            if (m_ptr != IntPtr.Zero)
            {
                // A method value outside the two cases frees nothing but still clears the pointer.
                if (m_meth == AllocMethod.HGlobal)
                {
                    Marshal.FreeHGlobal(m_ptr);
                }
                else if (m_meth == AllocMethod.CoTaskMem)
                {
                    Marshal.FreeCoTaskMem(m_ptr);
                }

                // Zeroing the field makes a second Dispose free nothing.
                m_ptr = IntPtr.Zero;
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// After disposal this yields IntPtr.Zero, not the freed address.
        /// </summary>
        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            return ptr.m_ptr;
        }
    }
}
