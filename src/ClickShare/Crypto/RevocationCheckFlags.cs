/*
 * Two revocation-check choices: None is zero and WholeChain, implicitly, is one.
 */
namespace ClickShare.Crypto
{
    internal enum RevocationCheckFlags
    {
        None = 0,
        WholeChain
    };
}
