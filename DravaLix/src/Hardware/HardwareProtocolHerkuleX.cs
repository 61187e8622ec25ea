/*
 * Drives serial servos through fixed binary packets on a serial port. Init reads the port, baud
 * rate and per-joint ID, limits and gear values from the XML robot file, and Connect opens the
 * port. EnableMotor, ResetError and SetJoints each build a packet, put the joint ID into byte 3,
 * fill bytes 5 and 6 with GenCheckSum and write it. GetPosition is the only request/reply
 * exchange; it sets flagStopTransmittsion so that SetJoints skips sending while it waits. Joint
 * state lives in the inherited joints array, and GetError folds the joints' error codes into
 * status text that also decides flagAllMotorsEnabled.
 */
namespace Hardware
{
    using DataTypes;
    using log4net;
    using System;
    using System.IO.Ports;
    using System.Reflection;
    using System.Xml;

    public class HardwareProtocolHerkuleX : HardwareProtocol
    {
        private string RobotName;
        private string RobotType;

        public override string ProtocolName
        {
            get
            {
                return "HerkuleX";
            }
        }

        /// <summary>
        /// Set to 0.0 by the constructor; GetFrequency returns it only while the shared
        /// HardwareInterface reports a connection.
        /// </summary>
        private double frequency;
        /// <summary>
        /// Set true by EnableMotor and by GetError when no error bit is set. It is cleared by Init,
        /// Connect, Disconnect and at the start of every GetError. While false, SetJoints sends
        /// each joint's stored Position instead of the commanded value, and SetIO returns early.
        /// </summary>
        private bool flagAllMotorsEnabled;
        /// <summary>
        /// The last status text, kept so GetError logs only when the status changes.
        /// </summary>
        private string lastStatus;

        private SerialPort port;

        /// <summary>
        /// True after a successful Open in Connect; cleared by Disconnect or a failed Open. It
        /// gates SetJoints, GetError and ChangeCANID.
        /// </summary>
        private bool connected;
        private byte[] data = new byte[8];
        private int id;

        /// <summary>
        /// Reset by Init; SetJoints checks it before sending any packet.
        /// </summary>
        private bool flagStopTransmittsion;
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public HardwareProtocolHerkuleX()
        {
            frequency = 0.0;
        }

        // serial port from the BusConfiguration of the robot file
        private string comPort = "COM38";
        /// <summary>
        /// Both defaults apply until Init reads a BusConfiguration element. Connect uses whatever
        /// values are set when it runs.
        /// </summary>
        private int baudRate = 57600;

        /// <summary>
        /// Starts with one joint slot so that joints exists even if the file has no Joints element.
        /// If reading fails partway, the joints parsed so far stay in place and the error is only
        /// logged.
        /// </summary>
        public override void Init(string name, string type, string filename)
        {
            RobotName = name;
            RobotType = type;
            nrOfJoints = 1;
            flagAllMotorsEnabled = false;
            flagStopTransmittsion = false;

            string protocol = "HerkuleX";

            string com;
            int baud;
            joints = new JointData[nrOfJoints];


            try
            {
                using (XmlTextReader reader = new XmlTextReader(filename))
                {
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // protocol is a local constant here, so the second test always passes
                            // and any BusConfiguration element sets the port. A missing BaudRate
                            // makes int.Parse throw, ending the read of the file.
                            if ((reader.Name == "BusConfiguration") && (protocol == "HerkuleX"))
                            {
                                // Connect opens this port at this baud rate.
                                com = reader.GetAttribute("ComPort");
                                baud = int.Parse(reader.GetAttribute("BaudRate"));
                                comPort = com;
                                baudRate = baud;
                            }
                            if (reader.Name == "Joints")
                            {
                                nrOfJoints = int.Parse(reader.GetAttribute("NrOfJoints"));
                                // Replaces the one-slot default with an array exactly NrOfJoints
                                // long, so index nrOfJoints is out of range.
                                joints = new JointData[nrOfJoints];
                            }
                            // Runs on every element and matches names Joint0 up to JointN-1.
                            // Limits and gear values are parsed with the invariant culture, so the
                            // file must use a point as the decimal separator.
                            for (int cnt = 0; cnt < nrOfJoints; cnt++)
                            {
                                string n = "Joint" + cnt.ToString();
                                if (reader.Name == n)
                                {
                                    string s = reader.GetAttribute("ID");
                                    joints[cnt].messageID = (byte)(int.Parse(s));
                                    joints[cnt].Min = double.Parse(reader.GetAttribute("Min"), System.Globalization.CultureInfo.InvariantCulture);
                                    joints[cnt].Max = double.Parse(reader.GetAttribute("Max"), System.Globalization.CultureInfo.InvariantCulture);
                                    joints[cnt].GearScale = double.Parse(reader.GetAttribute("GearScale"), System.Globalization.CultureInfo.InvariantCulture);
                                    joints[cnt].GearZero = double.Parse(reader.GetAttribute("GearZero"), System.Globalization.CultureInfo.InvariantCulture);
                                    // Each joint starts disabled with error code 4, the bit
                                    // GetError reports as motor not enabled, until EnableMotor
                                    // sets it to 0.
                                    joints[cnt].SetPointPosition = 0.0;
                                    joints[cnt].motorEnabled = 0;
                                    joints[cnt].errorCode = 4;
                                }
                            }
                        }
                    }
                    reader.Close();
                }
                log.InfoFormat("Robot ini file for HerkuleX read");
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not read robot ini file - using standard values ({0})", ex.Message);
            }

        }

        /// <summary>
        /// Opens the port with 8 data bits, no parity, one stop bit and no handshake. The 2 s read
        /// timeout bounds the wait in GetPosition. On failure the port is closed and the error only
        /// logged, so callers learn of it through GetConnectionStatus. Clearing
        /// flagAllMotorsEnabled means motors must be enabled again after every Connect.
        /// </summary>
        public override void Connect()
        {
            flagAllMotorsEnabled = false;
            string com = comPort;
            int baud = baudRate;

            try
            {
                port = new SerialPort();
                port.PortName = com;
                port.BaudRate = baud;
                port.Parity = System.IO.Ports.Parity.None;
                port.DataBits = 8;
                port.StopBits = System.IO.Ports.StopBits.One;
                port.Handshake = System.IO.Ports.Handshake.None;
                port.ReadTimeout = 2000;
                port.WriteTimeout = 1000;
                port.Open();
                log.InfoFormat("Connected to port {0}@{1}", com, baud);

                connected = true;
            }
            catch (Exception ex)
            {
                connected = false;

                if (port != null)
                    port.Close();

                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Closes the port and clears the flags; joint state, including motorEnabled and errorCode,
        /// is left as it is.
        /// </summary>
        public override void Disconnect(bool bJoin)
        {
            flagAllMotorsEnabled = false;
            connected = false;
            if (port != null)
                port.Close();
        }

        /// <summary>
        /// Each single-string getter runs the full GetError, so it also updates
        /// flagAllMotorsEnabled and may log a status change.
        /// </summary>
        public override string GetErrorShort()
        {
            string ec = "";
            string ecs = "";
            GetError(ref ec, ref ecs);
            return ecs;
        }

        public override string GetError()
        {
            string ec = "";
            string ecs = "";
            GetError(ref ec, ref ecs);
            return ec;
        }

        /// <summary>
        /// ORs every joint's error code and maps each of bits 1 to 512 to a long and a short label.
        /// Example: codes 4 and 16 on two joints give datacode 20, long text "Status:  - motor not
        /// enabled - position lag" and short text " MNE LAG". A code with only higher bits set
        /// reads as no error.
        /// </summary>
        public override void GetError(ref string ec, ref string ecs)
        {
            string s = "";
            string ss = "";
            int datacode = 0;
            // Cleared first, so that any error bit or a lost connection leaves motors reported as
            // not all enabled; only the no-error branch sets it back.
            flagAllMotorsEnabled = false;
            if (connected)
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    datacode = datacode | joints[i].errorCode;
                }
                s = "";
                if ((datacode & 1) != 0)
                {
                    s += " - brown out or watch dog";
                    ss += " BOWD";
                }
                if ((datacode & 2) != 0)
                {
                    s += " - velLag";
                    ss += " VLAG";
                }
                if ((datacode & 4) != 0)
                {
                    s += " - motor not enabled";
                    ss += " MNE";
                }
                if ((datacode & 8) != 0)
                {
                    s += " - comm watch dog";
                    ss += " COM";
                }
                if ((datacode & 16) != 0)
                {
                    s += " - position lag";
                    ss += " LAG";
                }
                if ((datacode & 32) != 0)
                {
                    s += " - encoder error";
                    ss += " ENC";
                }
                if ((datacode & 64) != 0)
                {
                    s += " - over current";
                    ss += " OC";
                }
                if ((datacode & 128) != 0)
                {
                    s += " - CAN error";
                    ss += " CAN";
                }
                if ((datacode & 256) != 0)
                {
                    s += " - bus dead";
                    ss += " BUS";
                }
                if ((datacode & 512) != 0)
                {
                    s += " - module dead";
                    ss += " DEAD";
                }

                if (s.Equals(""))
                {
                    s = "no error";
                    ss = "No Error";
                    flagAllMotorsEnabled = true;
                }
            }
            else
            {
                s = "not connected";
                ss = "Not Connected";
            }
            s = "Status: " + s;
            // Logs only when the text changes, so repeated polling does not flood the log.
            if (!s.Equals(lastStatus))
            {
                log.InfoFormat(s);
            }
            lastStatus = s;
            ec = s;
            ecs = ss;
        }

        /// <summary>
        /// First reads every joint's raw position and converts it with (raw - GearZero) /
        /// GearScale; SetJoints holds that Position while motors are not all enabled. Example: raw
        /// 612, zero 512, scale 2 gives 50. Then sends two packets per joint and marks the joint
        /// disabled with code 4. If a joint does not answer, the TimeoutException leaves before any
        /// packet is sent.
        /// </summary>
        public override void ResetError()
        {
            int pos = 0;
            for (int i = 0; i < nrOfJoints; i++)
            {
                pos = GetPosition(i);
                joints[i].Position = (pos - joints[i].GearZero) / joints[i].GearScale;
            }
            for (int i = 0; i < nrOfJoints; i++)
            {
                byte[] cmd = { 0xFF, 0xFF, 0x0B, 0xFD, 0x03, 0xC6, 0x38, 0x30, 0x02, 0x00, 0x00 }; //Bits: 0x30, 0x02: Fehler löschen und Assurt und Error gesetzt
                cmd[3] = joints[i].messageID;
                GenCheckSum(ref cmd);
                port.Write(cmd, 0, 11);
                log.InfoFormat("Clear");

                // The 11-byte buffer is reused for a 10-byte packet. Byte 3 is overwritten with
                // the joint ID, and byte 10 keeps its old value but is never sent.
                cmd[0] = 0xFF;
                cmd[1] = 0xFF;
                cmd[2] = 0x0A;
                cmd[3] = 0xFD;
                cmd[4] = 0x03;
                cmd[5] = 0xC0;
                cmd[6] = 0x3E;
                cmd[7] = 0x35;
                cmd[8] = 0x01;
                cmd[9] = 0x01;
                cmd[3] = joints[i].messageID;
                GenCheckSum(ref cmd);
                port.Write(cmd, 0, 10);
                joints[i].motorEnabled = 0;
                joints[i].errorCode = 4;

            }
        }

        /// <summary>
        /// When enabling, sends one packet per joint with a 2 ms pause between them, and marks each
        /// joint enabled with error code 0, so the next GetError can report no error.
        /// </summary>
        public override void EnableMotor(bool enable)
        {
            if (enable)
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    byte[] cmd = { 0xFF, 0xFF, 0x0A, 0x80, 0x03, 0xA0, 0x5E, 0x34, 0x01, 0x60 }; //Bits: 0x60 Torque aktivieren und kein Freilauf
                    cmd[3] = joints[i].messageID;
                    GenCheckSum(ref cmd);
                    port.Write(cmd, 0, 10);

                    joints[i].motorEnabled = 1;
                    joints[i].errorCode = 0;
                    flagAllMotorsEnabled = true;
                    waitMS(2);
                }
                log.Info("Torque On");
            }
            else
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    id = joints[i].messageID;
                    waitMS(2);
                }
                log.Info("Disabling motors");
            }
        }

        //power management
        public override bool GetMotorEnabled()
        {
            // True only when at least one joint exists and every joint has motorEnabled equal to
            // 1; zero joints gives false.
            bool ret = true;
            if (nrOfJoints == 0)
            {
                ret = false;
            }
            for (int i = 0; i < nrOfJoints; i++)
            {
                if (joints[i].motorEnabled != 1)
                {
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Blocks streaming in SetJoints while it owns the port for a request/reply pair. Reads a
        /// 13-byte reply and combines bytes 9 (low) and 10 (high) into a 16-bit value. Example:
        /// 0x64, 0x02 gives 612. A missing reply throws TimeoutException after the 2 s ReadTimeout;
        /// streaming is released either way.
        /// </summary>
        private int GetPosition(int nr)
        {
            flagStopTransmittsion = true;
            try
            {
                byte[] cmd = { 0xFF, 0xFF, 0x09, 0xFD, 0x04, 0xC6, 0x38, 0x3C, 0x02 };
                cmd[3] = joints[nr].messageID;
                GenCheckSum(ref cmd);
                port.Write(cmd, 0, 9);
                // The 50 ms pause before reading and the 10 ms after it make each call take at
                // least 60 ms, plus up to the 2 s timeout if no reply comes.
                waitMS(50);

                byte[] data = new byte[13];
                port.Read(data, 0, 13);
                // Drops any bytes past the 13 read, so the next exchange starts from an empty
                // input buffer.
                port.DiscardInBuffer();
                int pos = data[9] + 256 * data[10];
                int idd = data[3];
                waitMS(10);
                return pos;
            }
            finally
            {
                flagStopTransmittsion = false;
            }
        }

        /// <summary>
        /// Sends one position packet per joint, and nothing at all when disconnected or while
        /// GetPosition owns the port. The loop returns at the first disabled joint, so later joints
        /// get no packet in that call. Exceptions from writing are logged and end the call.
        /// </summary>
        public override void SetJoints(RobotState rs)
        {
            if (!GetConnectionStatus())
            {
                return;
            }
            if (flagStopTransmittsion)
            {
                return;
            }

            double[] values = new double[nrOfJoints];
            for (int i = 0; i < nrOfJoints; i++)
            {
                // rs.axis needs at least nrOfJoints entries. This copy runs before the try, so a
                // short array throws out of SetJoints instead of being logged.
                values[i] = rs.axis[i];
            }

            try
            {
                double jointValue = 0.0;
                for (int i = 0; i < nrOfJoints; i++)
                {
                    jointValue = values[i];
                    if (joints[i].motorEnabled == 0)
                    {
                        return;
                    }

                    if (!flagAllMotorsEnabled)
                    {
                        // While motors are not all enabled, each joint is sent its last stored
                        // Position, which ResetError reads, instead of the commanded value.
                        jointValue = joints[i].Position;
                    }

                    joints[i].SetPointPosition = jointValue;

                    byte id = joints[i].messageID;
                    // Joint value to raw servo units: GearZero + value * GearScale, truncated
                    // toward zero. Example: zero 512, scale 2, value 50 gives 612, sent as low
                    // byte 0x64 and high byte 0x02.
                    int pos = (int)(joints[i].GearZero + jointValue * joints[i].GearScale);

                    byte[] cmd = { 0xFF, 0xFF, 0x0C, 0xFD, 0x05, 0x32, 0xCC, 0x00, 0x02, 0x04, 0xFD, 0x3C };
                    byte mode = 0x30;           // Position control mode
                    byte time = 0x04;           // 30hz
                    byte lpos = (byte)pos;      // low value (16-bit)
                    byte hpos = (byte)(pos / 256);  // high value (16-bit)
                    cmd[3] = id;
                    cmd[7] = lpos;
                    cmd[8] = hpos;
                    cmd[9] = time;
                    cmd[10] = id;
                    cmd[11] = mode;

                    // The checksum covers bytes 7 onward, including the ID and mode just written,
                    // so it must run after them.
                    GenCheckSum(ref cmd);
                    port.Write(cmd, 0, 12);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Fills the two checksum bytes in place. Byte 5 is the XOR of bytes 2, 3 and 4 and of
        /// every byte from index 7 up to the length held in byte 2, with bit 0 cleared. Byte 6 is
        /// its bitwise complement, also with bit 0 cleared. Example: for the 9-byte GetPosition
        /// packet, the loop covers bytes 7 and 8. Byte 2 must equal the array length, or the loop
        /// reads past the array or skips bytes.
        /// </summary>
        private void GenCheckSum(ref byte[] data)
        {
            byte checksum = 0;
            checksum = (byte)(data[2] ^ data[3]);
            checksum = (byte)(checksum ^ data[4]);
            int length = data[2];
            length = length - 7;

            for (int i = 0; i < length; i++)
            {
                checksum = (byte)(checksum ^ data[7 + i]);
            }

            checksum = (byte)(checksum & 0xFE);
            byte chksum1 = checksum;

            data[5] = chksum1;

            checksum = (byte)(~chksum1);
            checksum = (byte)(checksum & 0xFE);

            byte chksum2 = checksum;

            data[6] = chksum2;
        }

        //velocity
        public override void SetVelocity(double[] jointVelocities)
        {
        }

        //new home position
        public override void SetToZeroPos(int joint)
        {
            log.InfoFormat("Setting joint {0} to zero pos", joint);

        }

        public override void GetMomentum(ref double[] momentumValues)
        {
        }

        public override void GetVelocity(ref double[] velocityValues)
        {
            try
            {
                // Errors such as a caller array shorter than nrOfJoints are logged, not thrown.
                // Entries before the failing index stay filled. GetCurrent and GetJoints below
                // behave the same way.
                for (int i = 0; i < nrOfJoints; i++)
                {
                    velocityValues[i] = joints[i].Velocity;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        public override void GetCurrent(ref double[] currentValues)
        {
            try
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    currentValues[i] = joints[i].Current;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        //current position of each joint
        public override void GetJoints(ref double[] jointValues)
        {
            try
            {
                for (int i = 0; i < this.nrOfJoints; i++)
                {
                    jointValues[i] = this.joints[i].Position;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        //gets frequency of the robot the transmission is happening at
        public override double GetFrequency()
        {
            // Depends on the shared HardwareInterface, not on this class's connected flag, so it
            // returns 0.0 whenever that interface is absent or disconnected.
            if (HardwareInterface.Instance != null)
            {
                if (HardwareInterface.instance.connected)
                {
                    return frequency;
                }
            }
            return 0.0;
        }

        //connection
        public override bool GetConnectionStatus()
        {
            return connected;
        }

        //Digital IO
        public override void SetIO(int joint, int which, bool state)
        {
            if (!GetConnectionStatus())
                return;
            if (flagAllMotorsEnabled == false)
                return;
        }


        //configurations
        public override void SetAllData(string file)
        {
            //not implemented
        }

        public override void SetConfiguration(int joint, int which, int value)
        {
            //not implemented
        }

        public override bool GetConfigurationPosCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp)
        {
            //not implemented
            return false;
        }

        public override bool GetConfigurationVelCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp)
        {
            //not implemented
            return false;
        }

        //configurations
        public override bool GetConfiguration(int joint, ref int maxCom, ref int maxLag, ref int maxLagVel,
            ref int maxCurrent)
        {
            return false;
        }

        public override bool GetWorkingHours(int joint, ref int hours, ref int minutes, ref int seconds, ref int version1, ref int version2)
        {
            return false;
        }

        /// <summary>
        /// Only changes the ID stored for later packets, and only while connected and for a joint
        /// index below the array length; nothing is sent to the servo.
        /// </summary>
        public override void ChangeCANID(int joint, byte id)
        {
            if (connected)
            {
                if (joints.Length > joint)
                {
                    joints[joint].messageID = id;
                }
            }
        }

        public override void GetDigitalIO(int module, ref int DInBase)
        {
            return;
            //not implemented
        }

    }
}
