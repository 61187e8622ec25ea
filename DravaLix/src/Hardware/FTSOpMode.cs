namespace Hardware
{
    /// <summary>
    /// This enumeration comprises the operation modes for the FTS.
    /// <summary>
    public enum FTSOpMode
    {
        /// <summary>
        /// Trans, Rot and All take the values 0, 1 and 2 in order.
        /// </summary>
        Trans, Rot, All
    }
}
