/*
 * Wraps a RawHID device behind the HardwareInterface contract. Connect creates the RawHID object
 * for the configured vendor, product and usage IDs on first use, subscribes to its DataReceived
 * event, and records whether the device opened. Disconnect disposes the object and drops the
 * reference, so the next Connect builds a fresh one. Outgoing WriteCAN calls send only the data
 * bytes, and each received message is handed to CallReceiveCallback.
 */
using log4net;
using System;
using System.Reflection;

namespace Hardware
{
    internal class HardwareInterfaceRawHID : HardwareInterface
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly int vendorID;
        private readonly int productID;
        private readonly int usagePage;
        private readonly int usage;
        private RawHID rawHID;

        public HardwareInterfaceRawHID(int vendorID, int productID, int usagePage, int usage)
        {
            this.vendorID = vendorID;
            this.productID = productID;
            this.usagePage = usagePage;
            this.usage = usage;

            connected = false;
        }

        public override string GetState()
        {
            // GetState asks the RawHID object itself rather than the connected field, so it
            // reports a device that dropped after Connect as disconnected.
            if (rawHID == null || !rawHID.IsConnected)            
                return "disconnected";                            

            return "connected";
        }

        public override void reset()
        {
            Disconnect();
        }

        public override void Connect()
        {
            log.InfoFormat("Connecting RawHID, vendorID: 0x{0:X}, productID: 0x{1:X}, usage page: 0x{2:X}, usage: 0x{3:X}", vendorID, productID, usagePage, usage);

            try
            {
                // The handler is attached only when the object is created, so a repeated Connect
                // on an existing object does not subscribe OnDataReceived a second time.
                if (rawHID == null)
                {
                    rawHID = new RawHID(vendorID, productID, usagePage, usage);
                    rawHID.DataReceived += OnDataReceived;
                }

                rawHID.Connect();
                connected = rawHID.IsConnected;
            }
            catch (Exception ex)
            {
                // Without the native RawHID library there is no device to open.
                rawHID = null;
                connected = false;
                log.Error(ex.Message);
            }

            if (connected)
                log.Info("RawHID connected");
            else
                log.Info("Could not connect RawHID");
        }

        public override void Disconnect()
        {
            if (rawHID != null)
            {
                log.Info("Disconnecting RawHID");

                connected = false;
                rawHID.Disconnect();
                rawHID.Dispose();
                rawHID = null;
            }
        }

        public override void WriteCAN(int id, byte[] data, int nrOfBytes, bool waitForAnswer)
        {
            // id, nrOfBytes and waitForAnswer are not used: the whole data array is sent, and the
            // call does nothing while no RawHID object exists.
            rawHID?.Send(data);
        }

        private void OnDataReceived(byte[] message)
        {
            // A RawHID message carries no ID, so 0 is passed as the ID and the full array length
            // as the byte count.
            CallReceiveCallback(0, message.Length, message, 0);
        }
    }
}
