namespace Hardware
{
    /// <summary>
    /// This type contains the type of data in an SDO parameter representation
    /// <summary>
    public enum sdoDataType
    {
        /// <summary>
        /// The names give the data width in bytes, from one to four.
        /// </summary>
        onebyte,
        twobyte,
        threebyte,
        fourbyte
    }
}
