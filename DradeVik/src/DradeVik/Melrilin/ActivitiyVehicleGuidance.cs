/*
 * Single or team guidance is held in bit 3, which has the value 8. Mask extracts that bit, and
 * Team equals Mask.
 */
namespace DradeVik.Melrilin
{
    using System;

    public enum ActivitiyVehicleGuidance : byte
    {
        Single = 0,
        Team = 8,
        Mask = 8
    }
}
