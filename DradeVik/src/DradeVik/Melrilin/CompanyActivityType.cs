/*
 * Byte codes 1 to 4 for company activities. 0 has no named member, so a default value prints as
 * "0".
 */
namespace DradeVik.Melrilin
{
    public enum CompanyActivityType : byte
    {
        DardDownloading = 1,
        VuDownloading = 2,
        VuLockIn = 3,
        VuLockOut = 4
    }
}
