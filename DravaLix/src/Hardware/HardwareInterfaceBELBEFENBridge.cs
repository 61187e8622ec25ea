namespace Hardware
{
    /// <summary>
    /// The USB bridge of the Smart protocol (BusConfiguration Type="BELBEFENBridge"): a raw HID
    /// device exchanging 64-byte reports on the usage page 0xFFAB, usage 0x0200. The Smart protocol
    /// addresses it through HardwareInterface.Instance, so the first bridge registers itself as the
    /// shared instance.
    /// </summary>
    internal class HardwareInterfaceBELBEFENBridge : HardwareInterfaceRawHID
    {
        public const int BridgeVendorID = 0x16C0;
        public const int BridgeProductID = 0x0486;
        public const int BridgeUsagePage = 0xFFAB;
        public const int BridgeUsage = 0x0200;
        public const int ReportLength = 64;

        public HardwareInterfaceBELBEFENBridge()
            : base(BridgeVendorID, BridgeProductID, BridgeUsagePage, BridgeUsage)
        {
            if (instance == null)
                instance = this;
        }

        /// <summary>
        /// Sends one 64-byte report; shorter data is padded with zeros.
        /// </summary>
        public override void WriteCAN(int id, byte[] data, int nrOfBytes, bool waitForAnswer)
        {
            byte[] report = new byte[ReportLength];
            for (int i = 0; i < nrOfBytes && i < data.Length && i < ReportLength; i++)
                report[i] = data[i];
            base.WriteCAN(id, report, ReportLength, waitForAnswer);
        }
    }
}
