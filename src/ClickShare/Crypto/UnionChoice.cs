/*
 * Union kinds numbered from one: File 1, Catalog 2, Blob 3, Signer 4, Cert 5.
 */
namespace ClickShare.Crypto
{
    internal enum UnionChoice
    {
        File = 1,
        Catalog,
        Blob,
        Signer,
        Cert
    }
}
