namespace Peak.Can.Basic
{
    /// <summary>
    /// Mode of CAN protocol
    /// <summary>
    public enum TPCANMode : byte
    {
        /// <summary>
        /// The values skip 0x01, so casting an arbitrary byte can give an unnamed member.
        /// </summary>
        PCAN_MODE_STANDARD = 0x00,
        PCAN_MODE_EXTENDED = 0x02
    }
}
