/*
 * Carries CAN frames over a serial port as fixed 12-byte frames. Connect closes any earlier port,
 * opens a new one and starts a background read thread. Disconnect stops that thread by clearing
 * m_bIsRunning and joining it before it closes the port. WriteCAN encodes one frame and writes it
 * while holding a lock on the port. ReadLoop collects bytes, skips ahead to the start byte,
 * decodes each complete frame into msgBuffer under a lock on msgBuffer and then hands it to the
 * receive callback. Values from Init and SetBaudRate only take effect on the next Connect.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace Hardware
{
    /// <summary>
    /// CAN frames over a serial line (BusConfiguration Type="RS232" of the CAN protocol). Every
    /// frame travels as 12 bytes in both directions:
    ///   0xAA, identifier high byte, identifier low byte, number of data bytes (0..8), 8 data bytes
    ///   (unused ones 0).
    /// Received frames are kept per identifier in msgBuffer, like the PCAN link does, and handed to
    /// the receive callback.
    /// </summary>
    class HardwareInterfaceCPRRS232 : HardwareInterface
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger
                    (MethodBase.GetCurrentMethod().DeclaringType);

        public const byte FrameStart = 0xAA;
        public const int FrameLength = 12;

        private SerialPort port;
        private string portName = "COM1";
        private int baudRate = 115200;

        private Thread m_ReadLoopThread = null;
        private volatile bool m_bIsRunning = false;

        public HardwareInterfaceCPRRS232()
        {
            connected = false;
            // Each slot gets its own 8-byte array, because ReadLoop copies received data into
            // msgBuffer[id].data instead of replacing it.
            for (int i = 0; i < msgBuffer.Length; i++)
            {
                msgBuffer[i] = new CanMessage();
                msgBuffer[i].data = new byte[8];
            }
            // Only the first link registers itself as the shared instance.
            if (instance == null)
                instance = this;
        }

        /// <summary>
        /// Stores the port name and baud rate; they are used on the next Connect.
        /// </summary>
        public void Init(string portName, int baudRate)
        {
            this.portName = portName;
            this.baudRate = baudRate;
        }

        public override void SetBaudRate(string br)
        {
            int b;
            // Text that is not a number leaves the rate unchanged; for example, "abc" keeps
            // 115200.
            if (int.TryParse(br, out b))
                baudRate = b;
        }

        public override string GetState()
        {
            if (port == null || !connected)
                return DravaLix.App.LoadString("HardwareInterfaceSerial_SerialError");
            return "ok";
        }

        public override void reset()
        {
            Flush();
        }

        public override void Connect()
        {
            // Closing first means a repeated Connect leaves no old read thread or open port
            // behind.
            Disconnect();
            log.InfoFormat(DravaLix.App.LoadString("HardwareInterfaceSerial_Connecting"), portName, baudRate);
            try
            {
                port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                port.Handshake = Handshake.None;
                // The short read timeout surfaces as a TimeoutException, which ReadLoop ignores
                // before it polls again.
                port.ReadTimeout = 20;
                port.WriteTimeout = 50;
                port.Open();
                connected = true;
                // The flag has to be set before the thread starts, or ReadLoop's while condition
                // would end the loop at once.
                m_bIsRunning = true;
                m_ReadLoopThread = new Thread(ReadLoop) { Name = "CPRRS232_Read", IsBackground = true };
                m_ReadLoopThread.Start();
                log.Info(DravaLix.App.LoadString("HardwareInterfaceSerial_Connected"));
            }
            catch (Exception e1)
            {
                // After a failed open the port is closed and set to null, so GetState reports the
                // serial error.
                connected = false;
                if (port != null)
                    port.Close();
                port = null;
                log.Error(e1.Message);
            }
        }

        public override void Disconnect()
        {
            m_bIsRunning = false;
            // Disconnect can run on the read thread itself; joining there would wait forever, so
            // that case is skipped.
            if (m_ReadLoopThread != null && Thread.CurrentThread != m_ReadLoopThread)
            {
                m_ReadLoopThread.Join();
                m_ReadLoopThread = null;
            }
            if (port != null)
            {
                try
                {
                    port.Close();
                    log.Info(DravaLix.App.LoadString("HardwareInterfaceSerial_Disconnected"));
                }
                catch (Exception e1)
                {
                    log.Error(e1.Message);
                }
                port = null;
            }
            connected = false;
        }

        public override void Flush()
        {
            if (!connected || port == null)
                return;
            try
            {
                port.DiscardInBuffer();
            }
            catch (Exception e1)
            {
                log.Error(e1.Message);
            }
        }

        public override void WriteCAN(int id, byte[] data, int nrOfBytes, bool waitForAnswer)
        {
            if (!connected || port == null)
                return;

            byte[] frame = new byte[FrameLength];
            frame[0] = FrameStart;
            // Only 11 identifier bits are sent. For id 0x123, frame[1] is 0x01 and frame[2] is
            // 0x23; for id 0x923, the same two bytes are sent.
            frame[1] = (byte)((id >> 8) & 0x07);
            frame[2] = (byte)(id & 0xFF);
            // The byte count is clamped to 0..8, so 12 becomes 8 and -1 becomes 0. Copying also
            // stops at data.Length, and the remaining bytes stay 0.
            frame[3] = (byte)Math.Max(0, Math.Min(8, nrOfBytes));
            for (int i = 0; i < frame[3] && i < data.Length; i++)
                frame[4 + i] = data[i];
            try
            {
                // The lock keeps frames written from different threads from interleaving on the
                // line.
                lock (port)
                {
                    port.Write(frame, 0, FrameLength);
                }
            }
            catch (Exception e1)
            {
                log.Error(e1.Message);
            }
        }

        private void ReadLoop()
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[256];
            while (m_bIsRunning && connected)
            {
                try
                {
                    // Reading only the bytes already waiting, at most 256, keeps Read from
                    // blocking the loop.
                    int n = port.BytesToRead > 0 ? port.Read(chunk, 0, Math.Min(chunk.Length, port.BytesToRead)) : 0;
                    for (int i = 0; i < n; i++)
                        buffer.Add(chunk[i]);

                    // Resynchronise on the start byte, then take every complete frame.
                    while (buffer.Count > 0 && buffer[0] != FrameStart)
                        buffer.RemoveAt(0);
                    while (buffer.Count >= FrameLength)
                    {
                        // This reverses the encoding in WriteCAN, so id falls in 0..0x7FF and
                        // indexes msgBuffer directly.
                        int id = ((buffer[1] & 0x07) << 8) | buffer[2];
                        // A count byte above 8 is clamped to 8, while all 8 data bytes are always
                        // copied.
                        int len = Math.Min(8, (int)buffer[3]);
                        byte[] data = new byte[8];
                        for (int i = 0; i < 8; i++)
                            data[i] = buffer[4 + i];
                        // Bytes that do not start with the start byte are dropped again, so a
                        // following frame is found even after garbage.
                        buffer.RemoveRange(0, FrameLength);
                        while (buffer.Count > 0 && buffer[0] != FrameStart)
                            buffer.RemoveAt(0);

                        // One timestamp serves both msgBuffer and the callback, so the two agree.
                        long now = DateTime.Now.Ticks;
                        lock (msgBuffer)
                        {
                            msgBuffer[id].time = now;
                            msgBuffer[id].length = len;
                            Array.Copy(data, msgBuffer[id].data, 8);
                        }
                        // The callback runs outside the msgBuffer lock, so readers of msgBuffer
                        // are not held up by it.
                        CallReceiveCallback(id, len, data, now);
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception e1)
                {
                    log.Error(e1.Message);
                }
                // The short sleep keeps the loop from spinning on the CPU while no bytes arrive.
                Thread.Sleep(1);
            }
        }
    }
}
