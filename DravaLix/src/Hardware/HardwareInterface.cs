using System;

namespace Hardware
{
    /// <summary>
    /// Base of the bus links (PCAN-USB, serial, CAN over RS232, raw HID, the bridge). The first
    /// PeakCAN, serial or RS232 link created becomes the shared instance that the CAN style
    /// protocols address through HardwareInterface.Instance. Each received frame is handed to the
    /// receive callback; the links that carry CAN frames also keep the latest frame of every
    /// identifier in msgBuffer, read back with GetLastMessage.
    /// </summary>
    public abstract class HardwareInterface
    {
        /// <summary>
        /// Frames handed on by a link: identifier (0 for links without identifiers), number of
        /// bytes, the bytes and the receive time.
        /// </summary>
        public delegate void ReceiveCallbackHandler(int id, int length, byte[] data, long time);

        /// <summary>
        /// The callback of the receiving protocol. Older protocols assign it directly; newer ones
        /// subscribe through the ReceiveCallback event, which adds to this same field.
        /// </summary>
        public ReceiveCallbackHandler myReceiveCallback;

        /// <summary>
        /// Event form of myReceiveCallback.
        /// </summary>
        public event ReceiveCallbackHandler ReceiveCallback
        {
            add { myReceiveCallback += value; }
            remove { myReceiveCallback -= value; }
        }

        /// <summary>
        /// The shared link, set by the first PeakCAN, serial or RS232 link created.
        /// </summary>
        public static HardwareInterface instance = null;

        public static HardwareInterface Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// True while the link to the device is open.
        /// </summary>
        public bool connected = false;

        /// <summary>
        /// Latest frame per 11-bit identifier (0..2047). The links fill the slots they receive.
        /// </summary>
        public CanMessage[] msgBuffer = new CanMessage[2048];

        public virtual void SetBaudRate(string br)
        {
        }

        public virtual void Init(string fn)
        {
        }

        /// <summary>
        /// "ok" or a text describing the link state.
        /// </summary>
        public virtual string GetState()
        {
            return connected ? "ok" : "not connected";
        }

        public virtual void reset()
        {
        }

        public virtual void Connect()
        {
        }

        public virtual void Disconnect()
        {
        }

        /// <summary>
        /// Drops frames still waiting in the receive queue.
        /// </summary>
        public virtual void Flush()
        {
        }

        public virtual void WriteCAN(int id, byte[] data, int nrOfBytes, bool waitForAnswer)
        {
        }

        public void WriteCAN(int id, byte[] data, int nrOfBytes)
        {
            WriteCAN(id, data, nrOfBytes, false);
        }

        /// <summary>
        /// Copies the latest frame received on identifier id. length is 0 and data stays zero when
        /// nothing was received on that identifier yet.
        /// </summary>
        public void GetLastMessage(int id, ref byte[] data, ref int length, ref long ticks)
        {
            if (data == null || data.Length < 8)
                data = new byte[8];

            if (id < 0 || id >= msgBuffer.Length)
            {
                length = 0;
                return;
            }

            lock (msgBuffer)
            {
                CanMessage m = msgBuffer[id];
                length = m.length;
                ticks = m.time;
                for (int i = 0; i < data.Length; i++)
                    data[i] = (m.data != null && i < m.data.Length) ? m.data[i] : (byte)0;
            }
        }

        /// <summary>
        /// Hands a received frame to the callback.
        /// </summary>
        protected void CallReceiveCallback(int id, int length, byte[] data, long time)
        {
            myReceiveCallback?.Invoke(id, length, data, time);
        }
    }
}
