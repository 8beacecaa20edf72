/*
 * Flag byte for control actions. The bits 0x10 to 0x80 can be combined, and None (0) means no bit
 * is set.
 */
namespace DradeVik.Melrilin
{
    using System;

    [Flags]
    public enum ControlType : byte
    {
        None = 0,
        Card_downloading = 0x80,
        Display = 0x10,
        Printig = 0x20,
        VU_downloading = 0x40
    }
}
