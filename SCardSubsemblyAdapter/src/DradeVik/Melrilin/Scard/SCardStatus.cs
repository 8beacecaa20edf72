/*
 * Defines status codes with explicit integer values, grouped in bands starting at 100, 200 and
 * 300.
 */
using System;

namespace DradeVik.Melrilin.Scard
{
    public enum ScStatus
    {
        Error      = 100,
        Wait       = 110,
        Detect     = 120,
        Invalid    = 130,
        Valid      = 140,
        Active     = 150,
        Locked     = 160,
        Progress   = 200,
        DeviceList = 300,
        /// <summary>
        /// DeviceSearch sits one above DeviceList instead of following the usual step of ten.
        /// </summary>
        DeviceSearch=301,
        TaskList   = 310,
        CardInfo   = 320,

    }
}
