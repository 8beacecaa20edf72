/*
 * Gives a byte array together with a settable position into it, so several readers can share one
 * cursor.
 */
namespace DradeVik.Melrilin
{
    using System;

    public interface IBsBuffer
    {
        byte[] Buffer { get; }

        int Pos { get; set; }
    }
}
