namespace DravaLix.PkgModbus
{
    /// <summary>
    /// The global ModbusManager can be used to handle a ModbusServer as a singleton.
    /// The manager automatically creates a new Driver when it is requested and not already existing.
    /// </summary>
    public static class ModbusManager
    {
        /// <summary>
        /// Created on first use by Server and discarded by Reset.
        /// </summary>
        private static ModbusServer server = null;
       
        /// <summary>
        /// Returns the existing mobus driver.
        /// </summary>
        public static ModbusServer Server
        {
            get
            {
                // This is not synchronized; two threads reading it for the first time at the same
                // moment could each create a server.
                if (server == null)
                {
                    server = new ModbusServer();
                }
                return server;
            }
        }


        /// <summary>
        /// Cleans up the ModbusServer and ModbusManager.
        /// </summary>
        public static void Reset()
        {
            // After Reset, the next access to Server creates a new server.
            if (server != null)
            {
                server.Dispose();
                server = null;
            }
        }
    }
}
