using System;
using System.Runtime.InteropServices;

namespace Peak.Can.Basic
{
    /// <summary>
    /// New message in CAN FD mode (not used)
    /// <summary>
    public struct TPCANMsgFD
    {
        /// <summary>
        /// ID of message
        /// <summary>
        public UInt32 ID;

        /// <summary>
        /// Message type of message
        /// <summary>
        [MarshalAs(UnmanagedType.U1)]
        public TPCANMessageType MSGTYPE;

        /// <summary>
        /// Data length of message
        /// <summary>
        public Byte DLC;

        /// <summary>
        /// Message content of message
        /// <summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public Byte[] DATA;
    }
}
