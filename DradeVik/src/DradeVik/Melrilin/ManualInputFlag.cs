/*
 * Byte flag: 1 when entries were made manually, 0 when there were none.
 */
namespace DradeVik.Melrilin
{
    public enum ManualInputFlag : byte
    {
        ManualEntries = 1,
        NoEntry = 0
    }
}
