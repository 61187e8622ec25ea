/*
 * Drives a PCAN channel through the PCANBasic API. SetBaudRate stores a bit rate, and Connect
 * initializes, resets and checks the channel; only when GetStatus reports OK does it start a
 * background thread that polls for frames. That thread copies each received frame into msgBuffer
 * at the slot of its identifier, stamped with local time in ticks. It then passes the frame to
 * ParseMsg, which logs device start-up frames, and to the receive callback when one was set before
 * the thread began. Disconnect clears m_bRunning and joins the thread before releasing the
 * channel, and WriteCAN sends standard frames and logs failed writes.
 */
using System;
using System.Reflection;
using System.Threading;

namespace Hardware
{
    class HardwareInterfacePeakCAN : HardwareInterface
    {
        /// <summary>
        /// Channel handle passed to every PCANBasic call; it is fixed to the first USB channel and
        /// no member of this class changes it.
        /// </summary>
        byte m_PcanHandle = (byte)Peak.Can.Basic.PCANBasic.PCAN_USBBUS1;
        /// <summary>
        /// Starts at 500 kbit/s. SetBaudRate replaces it, but only Initialize in Connect reads it,
        /// so a new rate applies at the next Connect.
        /// </summary>
        Peak.Can.Basic.TPCANBaudrate m_Baudrate = Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_500K;
        /// <summary>
        /// Passed to Initialize together with the port and interrupt values 100 and 3.
        /// </summary>
        Peak.Can.Basic.TPCANType m_HwType = Peak.Can.Basic.TPCANType.PCAN_TYPE_ISA;

        /// <summary>
        /// Polling thread started by Connect. m_bRunning is its loop condition, and Connect and
        /// Disconnect clear it before joining the thread.
        /// </summary>
        Thread m_ReadLoopThread = null;
        bool m_bRunning = false;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger
            (MethodBase.GetCurrentMethod().DeclaringType);

       /// <summary>
       /// Only the first instance registers itself in instance and fills msgBuffer with 2048
       /// entries of 8-byte data arrays, one per 11-bit identifier 0 to 2047, which ReadLoop
       /// indexes by received ID. Later instances skip all of this. An exception while filling is
       /// swallowed, and instance is still set.
       /// </summary>
       public HardwareInterfacePeakCAN()
        {
            if (instance == null)
            {
                try
                {
                    connected = false;
                    for (int i = 0; i < 2048; i++)
                    {
                        msgBuffer[i] = new CanMessage();
                        msgBuffer[i].data = new byte[8];
                    }
                }
                catch (Exception)
                {
                }
                instance = this;
            }
        }

        /// <summary>
        /// Matching is case-insensitive against five fixed names, so "1MBaud" and "1mbaud" both
        /// select 1 Mbit/s. Any other string is logged as an error and the previous rate is kept.
        /// </summary>
        public override void SetBaudRate(string br)
        {
            string temp = br.ToLower();
            if (temp == "1mbaud")
            {
                m_Baudrate = Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_1M;
            }
            else
                if (temp == "500kbaud")
            {
                m_Baudrate = Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_500K;
            }
            else
                if (temp == "250kbaud")
            {
                m_Baudrate = Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_250K;
            }
            else
                if (temp == "125kbaud")
            {
                m_Baudrate = Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_125K;
            }
            else
                if (temp == "100kbaud")
            {
                m_Baudrate = Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_100K;
            }
            else
            {
                log.ErrorFormat(DravaLix.App.LoadString("HardwareInterfacePeakCAN_BaudError"),br);
            }
        }

        /// <summary>
        /// The argument is ignored; this interface takes its settings from its fields and
        /// SetBaudRate.
        /// </summary>
        public override void Init(string fn)
        {
        }

        /// <summary>
        /// Returns "ok" when GetStatus reports no error, otherwise a localized message holding the
        /// driver's error text; "na" is replaced on every path that returns. A driver exception is
        /// rethrown as a new Exception carrying only a "PeakCAN::GetState" prefix and the original
        /// message.
        /// </summary>
        public override string GetState()
        {
            string ret = "na";
            try
            {
                Peak.Can.Basic.TPCANStatus RetVal;
                System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
                RetVal = Peak.Can.Basic.PCANBasic.GetStatus((ushort)m_PcanHandle);
                if (RetVal != Peak.Can.Basic.TPCANStatus.PCAN_ERROR_OK)
                {
                    sb = new System.Text.StringBuilder(256);
                    Peak.Can.Basic.PCANBasic.GetErrorText(RetVal, 0, sb);
                    ret = DravaLix.App.LoadString("HardwareInterfacePeakCAN_UsbError", sb.ToString());
                }
                else
                    ret = "ok";
            }
            catch (Exception ex)
            {
                throw new Exception("PeakCAN::GetState - " + ex.Message);
            }
            return ret;
        }

        /////////////////////////////////////////////////////////////////////////
        // 
        // Function: reset
        // Resets the hardware
        // Parameter:
        // return: none
        /////////////////////////////////////////////////////////////////////////
        public override void reset()
        {
            Peak.Can.Basic.PCANBasic.Reset(m_PcanHandle);
        }

        /////////////////////////////////////////////////////////////////////////
        // 
        // Function: Connect
        // Connects to hardware specified in constructor.
        // Parameter:
        // return: none
        /////////////////////////////////////////////////////////////////////////
        public override void Connect()
        {
            // A thread left from an earlier Connect is stopped and joined first, so at most one
            // read loop polls the channel.
            if (m_ReadLoopThread != null)
            {
                m_bRunning = false;
                m_ReadLoopThread.Join();
                m_ReadLoopThread = null;
            }
            Peak.Can.Basic.TPCANStatus RetVal;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
            try
            {
                // Initialize's status is overwritten unchecked by Reset's. A Reset failure is only
                // logged, because the GetStatus check below alone decides whether connected ends
                // up true and the thread starts.
                RetVal = Peak.Can.Basic.PCANBasic.Initialize((ushort)m_PcanHandle, m_Baudrate, m_HwType, 100, 3);
                RetVal = Peak.Can.Basic.PCANBasic.Reset((ushort)m_PcanHandle);
                if (RetVal != Peak.Can.Basic.TPCANStatus.PCAN_ERROR_OK)
                {
                    connected = false;
                    // The text of RetVal is logged only when it is not the German or English "no
                    // error" wording.
                    Peak.Can.Basic.PCANBasic.GetErrorText(RetVal, 0, sb);
                    string s = sb.ToString();
                   if (!(s.Equals("Kein Fehler")   
                        || s.Equals("No Error")))  
                    {
                      log.Error(sb);
                    }
                }
                RetVal = Peak.Can.Basic.PCANBasic.GetStatus((ushort)m_PcanHandle);
                if (RetVal != Peak.Can.Basic.TPCANStatus.PCAN_ERROR_OK)
                {
                    connected = false;
                    sb = new System.Text.StringBuilder(256);
                    Peak.Can.Basic.PCANBasic.GetErrorText(RetVal, 0, sb);                 
                    log.ErrorFormat(DravaLix.App.LoadString("HardwareInterfacePeakCAN_ConnectionError"), sb);
                }
                else
                {
                    // Both flags are set before the thread starts, so its first pass already reads
                    // frames instead of skipping the connected check.
                    connected = true;
                    m_bRunning = true;

                    m_ReadLoopThread = new Thread(new ParameterizedThreadStart(ReadLoopEntryPoint));
                    // The instance is passed as the thread argument and cast back in
                    // ReadLoopEntryPoint.
                    m_ReadLoopThread.Start(this);
                    log.InfoFormat(DravaLix.App.LoadString("HardwareInterfacePeakCAN_Connected"));
                }
            }
            catch (Exception e1)
            {
                // An exception from any driver call leaves connected false and is logged with its
                // message.
                connected = false;
                log.ErrorFormat(DravaLix.App.LoadString("HardwareInterfacePeakCAN_ConnectionError2"), e1.Message);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // 
        // Function: Disconnect
        // Diconnect to hardware 
        // Parameter:
        // return: none
        /////////////////////////////////////////////////////////////////////////
        public override void Disconnect()
        {
            // Clearing the flag first lets ReadLoop leave its while loop. The join is skipped when
            // Disconnect runs on the read thread itself, since that thread would otherwise wait on
            // itself forever.
            m_bRunning = false;
            if (m_ReadLoopThread != null && System.Threading.Thread.CurrentThread != m_ReadLoopThread)
            {
                m_ReadLoopThread.Join();
                m_ReadLoopThread = null;
            }
            try
            {
                // Uninitialize runs even if Connect never succeeded, and connected is cleared
                // whether it returns or throws.
                Peak.Can.Basic.PCANBasic.Uninitialize((ushort)m_PcanHandle);
                connected = false;
                log.Info(DravaLix.App.LoadString("HardwareInterfacePeakCAN_Disconnected"));
            }
            catch (Exception e1)
            {
                connected = false;
                log.ErrorFormat(e1.Message);
            }
        }

        /// <summary>
        /// Drains queued frames by reading until a read yields length 0, with at most 10 reads per
        /// call; for example, 25 queued frames leave 15 queued. Frames read here are discarded and
        /// never reach msgBuffer or the callback.
        /// </summary>
        public override void Flush()
        {
            if (connected == false)
                return;

            Peak.Can.Basic.TPCANMsg CANMsg;
            Peak.Can.Basic.TPCANTimestamp CANTimeStamp;
            int errCnt=0;

            do
            {
                Peak.Can.Basic.PCANBasic.Read((ushort)m_PcanHandle, out CANMsg, out CANTimeStamp);
                errCnt++;
            } while ((CANMsg.LEN > 0) && errCnt < 10);
        }

        /////////////////////////////////////////////////////////////////////////
        //
        // Function: WriteCAN
        // Writes message to CAN network
        // Parameter: id     - CAN identifier , for standzard CAN only 12 bits are used (11 + RTR)
        //            data   - byte array that contains data
        //            nrOfBytes - number of bytes to send
        //            waitForAnswer - not used in this implementation
        // return: none
        /////////////////////////////////////////////////////////////////////////
        public override void WriteCAN(int id, byte[] data, int nrOfBytes, bool waitForAnswer)
        {
            // Messages are dropped without notice while disconnected.
            if (connected == false)
                return;

            Peak.Can.Basic.TPCANMsg CANMsg;

            CANMsg = new Peak.Can.Basic.TPCANMsg();
            CANMsg.ID = (uint)id;                                                                  //Message
            CANMsg.LEN = (byte)nrOfBytes;
            // DATA always has 8 bytes, and only the first nrOfBytes are copied while the rest stay
            // zero. nrOfBytes must not exceed 8 or the length of data.
            CANMsg.DATA = new byte[8];
            for (int i = 0; i < nrOfBytes; i++)
            {
                CANMsg.DATA[i] = data[i];
            }
            CANMsg.MSGTYPE = Peak.Can.Basic.TPCANMessageType.PCAN_MESSAGE_STANDARD;
            // Sends the CAN message
            //
            Peak.Can.Basic.TPCANStatus RetVal = Peak.Can.Basic.PCANBasic.Write(m_PcanHandle, ref CANMsg);
            // A failed write is logged but not reported to the caller; the text check suppresses
            // the log when the driver's text still reads as no error.
            if (RetVal != Peak.Can.Basic.TPCANStatus.PCAN_ERROR_OK)
            {
               
                System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
                Peak.Can.Basic.PCANBasic.GetErrorText(RetVal, 0, sb);

                string s = sb.ToString();
                if (!(s.Equals("Kein Fehler")
                     || s.Equals("No Error")))
                {
                    log.ErrorFormat(DravaLix.App.LoadString("HardwareInterfacePeakCAN_WriteError"), sb);
                }
             }
        }

        /// <summary>
        /// Runs on the thread from Connect until m_bRunning is cleared. Each pass while connected
        /// makes up to 10 Read calls, handles every successful frame in order (msgBuffer, ParseMsg,
        /// callback), then sleeps 1 ms.
        /// </summary>
        private void ReadLoop()
        {
            Peak.Can.Basic.TPCANMsg CANMsg;
            Peak.Can.Basic.TPCANTimestamp CANTimeStamp;
            int id=0;
            int nrOfBytes = 0;
            // One array is reused for every frame. The callback therefore always receives the same
            // array, and bytes beyond the current frame's length keep values from earlier frames.
            byte[] data = new byte[8];
            uint time;
            bool cb = false;

            // The callback is sampled once at thread start, so one assigned after Connect is not
            // called until the next Connect.
            if (myReceiveCallback != null)
                cb = true;

            while (m_bRunning!=false)
            {
                if (connected == true)
                {
                  try
                  {
                    for (int i = 0; i < 10; i++)
                        if (Peak.Can.Basic.PCANBasic.Read((ushort)m_PcanHandle, out CANMsg, out CANTimeStamp) == Peak.Can.Basic.TPCANStatus.PCAN_ERROR_OK)
                        {
                            id = (int)(CANMsg.ID);
                            nrOfBytes = CANMsg.LEN;
                            // The callback gets the driver's millisecond timestamp, while
                            // msgBuffer and ParseMsg get DateTime.Now ticks.
                            time = CANTimeStamp.millis;

                            for (int ii = 0; ii < nrOfBytes; ii++)
                                data[ii] = CANMsg.DATA[ii];

                            long now = DateTime.Now.Ticks;
                            // The slot for this ID is overwritten, so msgBuffer holds only the
                            // latest frame per identifier.
                            msgBuffer[id].time = now;
                            msgBuffer[id].length = CANMsg.LEN;
                            for (int ii = 0; ii < CANMsg.LEN; ii++)
                            {
                                msgBuffer[id].data[ii] = CANMsg.DATA[ii];
                            }

                            ParseMsg(id, nrOfBytes, now, data);

                            if (cb)
                              myReceiveCallback(id, nrOfBytes, data, time);
                        }
                        
                  }
                  catch(Exception e1)
                  {
                    // A failure within a batch is logged, the rest of that batch is skipped and
                    // the loop goes on with the next pass.
                    log.Error(DravaLix.App.LoadString("HardwareInterfacePeakCAN_ReadError") + e1.Message);
                  }
                  Thread.Sleep(1);
                }
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // 
        // Function: ReadLoopEntryPoint
        // the read loop that recives the messages on the CAN
        // Parameter: none
        // return: none
        /////////////////////////////////////////////////////////////////////////
        static void ReadLoopEntryPoint(object Context)
        {
            // Context must be the instance passed by Connect.
            HardwareInterfacePeakCAN obj = (HardwareInterfacePeakCAN)Context;
            obj.ReadLoop();
        }

        //  logs the reset flags of a device start-up message
        private void ParseMsg(int id, int nrOfBytes, long time, byte[] data)
        {
            // A start-up frame is exactly 8 bytes beginning 1, 2, 3, 4. Each set bit of byte 4
            // appends its name, so 0x05 gives " BOR IDLE" and 0 gives "none". The logged ID is the
            // received ID minus 2.
            if ((nrOfBytes == 8) && (data[0] == 1) && (data[1] == 2) && (data[2] == 3) && (data[3] == 4))
            {
                byte mcusr = data[4];
                string flags = "";
                if (mcusr == 0)
                    flags = "none";
                else
                {
                    if ((mcusr & 1) != 0)
                            flags += " BOR";
                    if ((mcusr & 2) != 0)
                            flags += " POR";
                    if ((mcusr & 4) != 0)
                            flags += " IDLE";
                    if ((mcusr & 8) != 0)
                            flags += " WDTO";
                    if ((mcusr & 0x10) != 0)
                            flags += " SWR";
                    if ((mcusr & 0x20) != 0)
                            flags += " EXTR";
                    if ((mcusr & 0x40) != 0)
                            flags += " IOPUWR";
                    if ((mcusr & 0x80) != 0)
                            flags += " TRAPR";
                }
                log.InfoFormat(DravaLix.App.LoadString("HardwareInterfacePeakCAN_StartUpMsg"), id - 2, flags);

            }
        }

        /// <summary>
        /// Formats the ID with at least three hex digits and each data byte as two hex digits plus
        /// a space. For example, ID 0x12 with bytes 0x01 and 0xAB gives "012", length "2" and "01
        /// AB ". The text is logged at Info level and returned.
        /// </summary>
        public string MsgToString(Peak.Can.Basic.TPCANMsg msg)
        {            
            string msgDate = "";
            for (int i = 0; i < msg.LEN; i++)
            {
                msgDate += msg.DATA[i].ToString("X2");
                msgDate += " ";
            }
            string s = DravaLix.App.LoadString("HardwareInterfacePeakCAN_Msg", msg.ID.ToString("X3"), msg.LEN.ToString(), msgDate);
            log.Info(s);
            return s;
        }
    }
}
