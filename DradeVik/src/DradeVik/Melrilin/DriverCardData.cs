/*
 * Flag values for the card-status and slot bits of an activity change, each enum carrying its own
 * mask.
 */
namespace DradeVik.Melrilin
{
    public enum ActivitiyCardStatus : byte
    {
        Inserted = 0x00,
        Removed = 0x04,
        Mask = 0x04
    }
    public enum ActivitiySlot : byte
    {
        Driver = 0x00,
        CoDriver = 0x10,
        Mask = 0x10
    }
}
