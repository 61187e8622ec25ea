/*
 * Exposes a serial port through the same HardwareInterface operations used for CAN. Init stores a
 * port name and baud rate. Connect parses the number out of the name, opens the port with 8 data
 * bits, no parity and one stop bit, and on success starts a polling thread. That thread gathers
 * the waiting bytes, up to 256 per pass, and hands them to the receive callback with ID 0 and
 * local time in ticks. WriteCAN writes raw bytes and ignores the ID, and Disconnect stops and
 * joins the thread before closing the port.
 */
using System;
using System.Threading;
using System.Reflection;
using System.IO.Ports;
using System.Diagnostics;

namespace Hardware
{
 
    class HardwareInterfaceSerial:HardwareInterface
    {
        SerialPort port;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger
                    (MethodBase.GetCurrentMethod().DeclaringType);
        public int messageCnt;
        Thread m_ReadLoopThread = null;
        bool m_bIsRunning = false;

        /// <summary>
        /// Defaults that Connect uses when Init was not called.
        /// </summary>
        private string comPort = "COM16";
        private int baudRate = 9600;

        Stopwatch sw = new Stopwatch();
        DateTime startTime = DateTime.Now;
        long startUpTime = DateTime.Now.Ticks;

        /// <summary>
        /// Only the first instance registers itself in instance; unlike the CAN interface, it
        /// prepares no message buffer.
        /// </summary>
        public HardwareInterfaceSerial()
        {
            if (instance == null)
            {
                try
                {
                    connected = false;
                 

                }
                catch (Exception e1)
                {
                    log.Error(e1);
                }

                instance = this;
            }
        }

        /// <summary>
        /// Takes effect at the next Connect, which expects a name of "COM" followed by a number.
        /// </summary>
        public void Init(string comPort, int baudRate)
        {
            this.baudRate = baudRate;
            this.comPort = comPort;
        }
        /////////////////////////////////////////////////////////////////////////
        // 
        // Function: OpenPort
        // opens the portthat is connecred to machine
        // Parameter:
        //            nr      - port nr 
        //            br      - baudrate
        // return: true if port is initialized correctly
        /////////////////////////////////////////////////////////////////////////
        private bool OpenPort(int nr, int br)
        {
            // Numbers outside 0 to 100 are rejected after the log line, without touching port or
            // connected.
            log.InfoFormat(DravaLix.App.LoadString("HardwareInterfaceSerial_Connecting"), nr, br);
            if (nr < 0 || nr> 100)
                return false;

            string port_name = "COM" + nr.ToString();

            try
            {
                port = new SerialPort();
                port.PortName = port_name;
                port.BaudRate = br;
                port.Parity = Parity.None;
                port.DataBits = 8;
                port.StopBits = StopBits.One;
                port.Handshake = Handshake.None;
                // Reads in ReadLoop request only bytes that BytesToRead already reports as
                // waiting.
                port.ReadTimeout = 5;
                port.WriteTimeout = 2;
                port.Open();
                connected = true;
                log.Info(DravaLix.App.LoadString("HardwareInterfaceSerial_Connected"));
            
            }
            catch (System.Exception e1)
            {
                // On failure the partly set-up port is closed, connected is cleared and false is
                // returned, so Connect starts no thread.
                connected = false;
                if (port != null)
                  port.Close();
                log.Error(e1.Message);
                return false;
            }
            return true;
        }

        #region public
        /// <summary>
        /// Checks only whether a port object has been created; whether it is open is not queried.
        /// </summary>
        public override string GetState()
        {
            string ret = "";
            if(port == null)
                ret = DravaLix.App.LoadString("HardwareInterfaceSerial_SerialError");
            else
                ret = "ok";
            return ret;
        }

        /////////////////////////////////////////////////////////////////////////
        // 
        // Function: reset
        // resets teh hardware of device
        // Parameter:
        // return: none
        /////////////////////////////////////////////////////////////////////////
        public override void reset()
        {
        }

        /////////////////////////////////////////////////////////////////////////
        //
        // Function: Connect
        // Connects to hardware
        // Parameter:
        // return: none
        /////////////////////////////////////////////////////////////////////////
        public override void Connect()
        {
            // A running thread is stopped first, then Disconnect closes any open port, so calling
            // Connect again reopens the port with the current settings.
            if (m_ReadLoopThread!=null)
            {
                m_bIsRunning = false;
                m_ReadLoopThread.Join();
                m_ReadLoopThread = null;
            }
            Disconnect();
            // 6 is the fallback port. "com3" gives 3, "COMx" logs a warning and opens COM6, and a
            // name without the prefix opens COM6 without a warning.
            int comPortNr = 6;

            if (comPort.ToUpper().StartsWith("COM") == true)
            {
                try
                {
                    comPortNr = int.Parse(comPort.Substring(3));
                }
                catch (Exception)
                {
                    log.Warn(DravaLix.App.LoadString("HardwareInterfaceSerial_ParseError"));
                }
            }
            if (OpenPort(comPortNr, baudRate))
            {
                m_bIsRunning = true;
                m_ReadLoopThread = new Thread(new ParameterizedThreadStart(ReadLoop));
                // The instance is the thread argument that the static ReadLoop casts back.
                m_ReadLoopThread.Start(this);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // 
        // Function: Disconnect
        // Closes the interface 
        // Parameter:
        // return: none
        /////////////////////////////////////////////////////////////////////////
        public override void Disconnect()
        {
            m_bIsRunning = false;
            // The join is skipped on the read thread itself, which would otherwise wait on itself.
            if (m_ReadLoopThread != null && System.Threading.Thread.CurrentThread != m_ReadLoopThread)
            {
                m_ReadLoopThread.Join();
                m_ReadLoopThread = null;
            }
            // Returns early when not connected, so a port that failed to open is not closed a
            // second time.
            if (connected == false)
                return;

            try
            {
                // Close, clearing connected and the 100 ms busy wait all run under a lock on this
                // instance.
                lock (this)
                {
                    port.Close();
                    connected = false;
                    wait(100);
                    log.Info(DravaLix.App.LoadString("HardwareInterfaceSerial_Disconnected"));
                }
            }
            catch (Exception e1)
            {
                connected = false;
                log.ErrorFormat(e1.Message);
            }
        }

        /// <summary>
        /// Runs until m_bIsRunning or connected is cleared. Each pass fills a fresh 256-byte
        /// buffer, sleeping 5 ms between reads so bytes arriving in that pause join the same chunk.
        /// For example, 300 waiting bytes arrive as a call with 256 and a later one with 44.
        /// </summary>
        static void ReadLoop(object Context)
        {
            HardwareInterfaceSerial obj = (HardwareInterfaceSerial)Context;
            bool cb = false;

            // The callback is sampled once when the thread starts.
            if (obj.myReceiveCallback != null)
              cb = true;

            while (obj.m_bIsRunning!=false && obj.connected !=false)
            {
                int nrOfBytes = 0;
                int nr = 0;
                byte[] data = new byte[256];
                
                // Exceptions from the port, such as after it is closed, are swallowed and end the
                // pass; the loop condition then decides whether to continue.
                try
                {
                    while(obj.port.BytesToRead >0 && nrOfBytes < 256)
                    {
                        nr = Math.Min(obj.port.BytesToRead, 256 - nrOfBytes);
                        int ret = obj.port.Read(data, nrOfBytes, nr);
                        nrOfBytes += ret;
                        Thread.Sleep(5);
                    }

                   long now = DateTime.Now.Ticks;
                   // Passes with no bytes do not call back. The ID is always 0 and the time is
                   // DateTime.Now ticks.
                   if (cb && nrOfBytes>0) 
                     obj.myReceiveCallback(0, nrOfBytes, data, now);
                }
                catch (Exception)
                {
                }
                Thread.Sleep(5);
            }
        }  

        /////////////////////////////////////////////////////////////////////////
        // 
        // Function: WriteCAN
        // Writes bytes of message to port
        //
        // Parameter: id - not used in this function
        //            data   - byte array that contains data
        //            nrOfBytes - number of bytes to send
        //            waitForAnswer - not used in this implementation
        // return: none
        /////////////////////////////////////////////////////////////////////////
        public override void WriteCAN(int id, byte[] data, int nrOfBytes, bool waitForAnswer)
        {
            if (connected == false)
                return;
            // Writes the first nrOfBytes of data as raw bytes; id and waitForAnswer are ignored,
            // and write exceptions reach the caller.
            port.Write(data, 0, nrOfBytes);
        }

        /////////////////////////////////////////////////////////////////////////
        //
        // Function: Wait
        // Wait ms as spec in ms
        //
        // Parameter: ms - time to wait in ms
        // return: none
        /////////////////////////////////////////////////////////////////////////

        public void wait(int ms)
        {
            // Busy-waits on a Stopwatch, keeping the calling thread spinning for the whole period.
            // With 0 or a negative value it returns after a single check.
            TimeSpan ts;
            Stopwatch myStopwatch = new Stopwatch();
            myStopwatch.Reset();
            myStopwatch.Start();
            do
            {
                ts = myStopwatch.Elapsed;
            } while (ts.TotalMilliseconds < ms);
            myStopwatch.Stop();
        }

        #endregion

    }
}
