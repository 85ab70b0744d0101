/*
 * UI choices numbered from one: All 1, NoUI 2, NoBad 3, NoGood 4.
 */
namespace ClickShare.Crypto
{
    internal enum UiChoice
    {
        All = 1,
        NoUI,
        NoBad,
        NoGood
    }
}
