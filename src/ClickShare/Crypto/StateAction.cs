/*
 * Five state actions numbered from zero in declared order, Ignore through AutoCacheFlush.
 */
namespace ClickShare.Crypto
{
    internal enum StateAction
    {
        Ignore = 0,
        Verify,
        Close,
        AutoCache,
        AutoCacheFlush
    }
}
