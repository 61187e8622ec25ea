using System.Linq;

namespace Hardware
{
    /// <summary>
    /// This datatype represents a hardware message on the CAN bus.
    /// <summary>
    internal struct msg
    {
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
        /// time stamp of reception [µs]
        /// <summary>
        public long time;

        /// <summary>
        /// test parameter (e.g. from amplifier if holding current is applied)
        /// <summary>
        public byte test;
    }
}
