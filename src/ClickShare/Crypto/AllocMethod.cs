/*
 * Selects which Marshal free call UnmanagedPointer uses: FreeHGlobal or FreeCoTaskMem.
 */
namespace ClickShare.Crypto
{
    internal enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    };
}
