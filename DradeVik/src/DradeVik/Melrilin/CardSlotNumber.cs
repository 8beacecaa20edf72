/*
 * Byte index of the card slot: 0 for the driver and 1 for the co-driver.
 */
namespace DradeVik.Melrilin
{
    public enum CardSlotNumber : byte
    {
        DriverSlot = 0,
        CoDriverSlot = 1
    }
}
