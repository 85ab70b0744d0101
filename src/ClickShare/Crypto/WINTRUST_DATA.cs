/*
 * Builds the WINTRUST_DATA block that WinVerifyTrust reads, set up to check one file's embedded
 * signature, and owns an unmanaged copy of the file info until Dispose frees it.
 */
using System;
using System.Runtime.InteropServices;

namespace ClickShare.Crypto
{
    /// <summary>
    /// Sequential layout keeps the fields in the native structure's order, which WinVerifyTrust
    /// reads by offset, so fields must not be reordered or added.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct WINTRUST_DATA : IDisposable
    {
        public uint cbStruct;

        public IntPtr pPolicyCallbackData;

        public IntPtr pSIPClientData;

        public UiChoice dwUIChoice;

        public RevocationCheckFlags fdwRevocationChecks;

        public UnionChoice dwUnionChoice;

        public IntPtr pFile;

        public StateAction dwStateAction;

        public IntPtr hWVTStateData;

        public IntPtr pwszURLReference;

        public TrustProviderFlags dwProvFlags;

        public UIContext dwUIContext;

        /// <summary>
        /// WINTRUST_DATA structure that asks to verify one file, with no UI and no revocation check
        /// </summary>
        /// <param name="fileInfo">The file to verify.</param>
        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            // The API reads this size to tell which version of the structure it was given.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pPolicyCallbackData = IntPtr.Zero;
            pSIPClientData = IntPtr.Zero;
            dwUIChoice = UiChoice.NoUI;
            fdwRevocationChecks = RevocationCheckFlags.None;
            dwUnionChoice = UnionChoice.File;
            // pFile is an unmanaged copy of fileInfo that this struct owns; copies of the struct
            // share the pointer, so only one of them is to be disposed.
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFile, false);
            dwStateAction = StateAction.Ignore;
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = TrustProviderFlags.Safer;
            dwUIContext = UIContext.Execute;
        }

        public void Dispose()
        {
            if (pFile != IntPtr.Zero)
            {
                // DestroyStructure frees memory the marshaler allocated for the file info's fields
                // before the block itself is freed.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
                pFile = IntPtr.Zero;
            }
        }
    }
}
