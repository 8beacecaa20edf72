/*
 * Byte codes giving the reason a calibration record was made. 0 is Reserved, and values above 6
 * have no name.
 */
namespace DradeVik.Melrilin
{
    public enum CalibrationPurpose : byte
    {
        Reserved = 0,
        Activation = 1,
        FirstInstallation = 2,
        Installation = 3,
        PeriodicCalibration = 4,
        RegistrationByCompanyCard = 5,
        ImsDeactivation = 6
    }
}
