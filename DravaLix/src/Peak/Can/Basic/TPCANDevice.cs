/*
 * Lists PEAK CAN hardware kinds as byte-sized values, with PCAN_NONE at zero meaning no device.
 */
using System;

namespace Peak.Can.Basic
{
    /// <summary>
    /// Type of PEAK hardware
    /// <summary>
    public enum TPCANDevice : byte
    {
        PCAN_NONE = 0x00,
        PCAN_PEAKCAN = 0x01,
        PCAN_ISA = 0x02,
        PCAN_DNG = 0x03,
        PCAN_PCI = 0x04,
        PCAN_USB = 0x05,
        PCAN_PCC = 0x06,
        PCAN_VIRTUAL = 0x07,
        PCAN_LAN = 0x08
    }
}
