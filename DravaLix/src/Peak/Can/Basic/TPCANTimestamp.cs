using System;

namespace Peak.Can.Basic
{
    /// <summary>
    /// Timestamp not used in this program
    /// <summary>
    public struct TPCANTimestamp
    {
        /// <summary>
        /// millis is 32-bit, while millis_overflow and micros are 16-bit, all unsigned.
        /// </summary>
        public UInt32 millis;

        public UInt16 millis_overflow;

        public UInt16 micros;
    }
}
