using System;
using System.Runtime.InteropServices;

namespace Peak.Can.Basic
{
    /// <summary>
    /// A PCAN-Basic message
    /// <summary>
    public struct TPCANMsg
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
        public Byte LEN;

        /// <summary>
        /// Message content of message
        /// <summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Byte[] DATA;
    }
}
