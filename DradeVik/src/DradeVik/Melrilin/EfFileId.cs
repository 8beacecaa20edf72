/*
 * Two-byte identifiers of the tachograph card's elementary files. These are the values a select
 * file command carries, and the ushort backing keeps each one within that command's two data
 * bytes.
 */
namespace DradeVik.Melrilin
{
    public enum EfFileId : ushort
    {
        EfIccIdentification = 0x0002,
        EfIcIdentification = 0x0005,
        EfApplicationIdentification = 0x0501,
        EfCardEventData = 0x0502,
        EfCardFaultData = 0x0503,
        EfCardDriverActivity = 0x0504,
        EfCardVehiclesUsed = 0x0505,
        EfCardPlaceData1 = 0x0506,
        EfCurrentUsage = 0x0507,
        EfCardControlActivityData = 0x0508,
        EfCardDownload = 0x050E,
        EfCardIdentification = 0x0520,
        EfDrivingLicenceInfo = 0x0521,
        EfCardSpecificConditions = 0x0522,
        EfCardCertificate = 0xC100,
        EfCaCertificate = 0xC108
    }
}
