/*
 * Byte codes from 0 to 7 that identify card kinds, vehicle units and motion sensors.
 */
namespace DradeVik.Melrilin
{
    public enum EquipmentType : byte
    {
        CompanyCard = 4,
        ControlCard = 3,
        DriverCard = 1,
        Empty = 0,
        ManufacturingCard = 5,
        MotionSensor = 7,
        /// <summary>
        /// Shares the value 0 with Empty, so a zero byte matches both names and may print as
        /// either.
        /// </summary>
        NationCA = 0,
        VehicleUnit = 6,
        WorkshopCard = 2
    }
}
