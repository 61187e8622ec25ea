using System;

namespace Hardware
{
    /// <summary>
    /// Type of CANopen message to be forwarded to the visualisation
    /// <summary>
    public enum CANopenMessageType
    {
        /// <summary>
        /// Declaration order gives SYNC the value zero through SDOREC four.
        /// </summary>
        SYNC,
        ALIVE,
        ERROR,
        PDOREC,
        SDOREC
    }
}
