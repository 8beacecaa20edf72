/*
 * Byte codes for regions, with None as 0. The members are listed out of numeric order, and there
 * is no code 0x0E gap: the codes run 1 to 0x11 without holes.
 */
namespace DradeVik.Melrilin
{
    public enum RegionNumeric : byte
    {
        Andalucia = 1,
        Aragon = 2,
        Asturias = 3,
        Baleares = 11,
        Cantabria = 4,
        Canarias = 12,
        Cataluna = 5,
        Castilla_La_Mancha = 7,
        Castilla_Leon = 6,
        Extremadura = 9,
        Galicia = 10,
        La_Rioja = 13,
        Madrid = 14,
        Murcia = 15,
        /// <summary>
        /// 0x10 is 16 and Pais_Vasco's 0x11 is 17, so the codes continue after Murcia's 15.
        /// </summary>
        Navarra = 0x10,
        None = 0,
        Pais_Vasco = 0x11,
        Valencia = 8
    }
}
