/*
 * Two UI context values: Execute is zero and Install is one.
 */
namespace ClickShare.Crypto
{
    internal enum UIContext
    {
        Execute = 0,
        Install = 1
    }
}
