/*
 * Activity codes held in the low two bits, 0 to 3. Mask shares the value 3 with Drive and is meant
 * for AND-ing to pick out those bits.
 */
namespace DradeVik.Melrilin
{
    public enum ActivitiyType : byte
    {
        Pause = 0,
        Standby = 1,
        Work = 2,
        Drive = 3,
        Mask = 3
    }
}
