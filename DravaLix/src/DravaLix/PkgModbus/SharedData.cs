namespace DravaLix.PkgModbus
{
    /// <summary>
    /// Stores the data of all coils and all registers of this server instance
    /// </summary>
    internal class SharedData
    {
        /// <summary>
        /// Coils readable by the client and coils written by it are kept in separate arrays of
        /// equal size.
        /// </summary>
        public readonly bool[] CoilsRead =   new bool[428];
        public readonly bool[] CoilsWrite =  new bool[428];
        
        /// <summary>
        /// Holding and input registers each cover addresses 0 to 749.
        /// </summary>
        public readonly ushort[] HoldingRegisters = new ushort[750];

        public readonly ushort[] InputRegisters = new ushort[750];

        public SharedData()
        {
            // Register 180 starts at 500 instead of zero.
            HoldingRegisters[180] = 500;
        }

        #region check for a Rising or Falling Edge
        /// <summary>
        /// True when the address lies inside the written block and the coil goes from false in
        /// CoilsWrite to true in the new values; CoilsWrite must still hold the old state when this
        /// is called.
        /// </summary>
        public bool CoilRisingEdge(int address, bool[] overlayRegisters, int offset)
        {
            return (
                address >= offset &&
                address < (overlayRegisters.Length + offset) &&
                !CoilsWrite[address] && overlayRegisters[address - offset]
            );
        }

        /// <summary>
        /// Checks if a Coil has a passed a falling edge
        /// </summary>
        /// <param name="address">the address of the coil to check</param>
        /// <param name="overlayRegisters">new coil values</param>
        /// <param name="offset">the address of the first of the new coil values</param>
        /// <returns>whether the new value is a falling edge</returns>
        public bool CoilFallingEdge(int address, bool[] overlayRegisters, int offset)
        {
            // Mirror of the rising edge: the stored coil is true and the new value at address
            // minus offset is false.
            return (
                address >= offset &&
                address < (overlayRegisters.Length + offset) &&
                CoilsWrite[address] && !overlayRegisters[address - offset]
        );
        }
        #endregion
    }
}
