using System;
using System.Linq;

namespace Hardware
{
    /// <summary>
    /// This datatype represents a CANmessage
    /// <summary>
    internal struct CANBridgeMsg
    {

        /// <summary>
        /// Flag wether this is new data that has not been sent to clients
        /// </summary>
        public bool flagNewData;

        /// <summary>
        /// ID of message
        /// <summary>
        public int id;

        /// <summary>
        /// length of message
        /// <summary>
        public int length;

        /// <summary>
        /// data of message
        /// <summary>
        public byte[] data;

        /// <summary>
        /// Current system time that is compatible with std::chrono::steady_clock and is provided to the clients as reference
        /// </summary>
        public long systemTime;

        /// <summary>
        /// Timer value from tiny CAN that is used to determine system time for message
        /// </summary>
        public long time;

        /// <summary>
        /// System time of message reception done from within this Windows program
        /// </summary>
        public DateTime winTime;
    }//end struct
}
