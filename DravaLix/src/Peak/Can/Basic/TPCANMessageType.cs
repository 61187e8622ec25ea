/*
 * Bit flags describing a CAN message; values combine with bitwise OR.
 */
using System;

namespace Peak.Can.Basic
{
    /// <summary>
    /// Type of message format
    /// <summary>
    [Flags]
    public enum TPCANMessageType : byte
    {
        /// <summary>
        /// Zero, so HasFlag with this value is always true.
        /// </summary>
        PCAN_MESSAGE_STANDARD = 0x00,
        PCAN_MESSAGE_RTR = 0x01,
        PCAN_MESSAGE_EXTENDED = 0x02,
        PCAN_MESSAGE_FD = 0x04,
        PCAN_MESSAGE_BRS = 0x08,
        PCAN_MESSAGE_ESI = 0x10,
        PCAN_MESSAGE_ERRFRAME = 0x40,
        PCAN_MESSAGE_STATUS = 0x80
    }
}
