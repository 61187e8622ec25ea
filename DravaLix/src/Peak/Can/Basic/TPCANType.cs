/*
 * Lists PEAK hardware types as explicit byte values that are not in declaration order, so match by
 * name.
 */
using System;

namespace Peak.Can.Basic
{
    /// <summary>
    /// Type of PEAK hardware
    /// </summary>
    public enum TPCANType : byte
    {
        PCAN_TYPE_ISA = 0x01,
        PCAN_TYPE_ISA_SJA = 0x09,
        PCAN_TYPE_ISA_PHYTEC = 0x04,
        PCAN_TYPE_DNG = 0x02,
        PCAN_TYPE_DNG_EPP = 0x03,
        PCAN_TYPE_DNG_SJA = 0x05,
        PCAN_TYPE_DNG_SJA_EPP = 0x06
    }
}
