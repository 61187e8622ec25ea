/*
 * Drives stepper joints through a text command protocol over a serial port or a raw HID link. Init
 * reads the XML configuration into the shared joints array and creates the interface, with
 * CallbackDataReceived as its receive handler; InitTool can then add a gripper slot, and Connect
 * opens the link and asks for the firmware version. Commands leave through SendMessage, while
 * device replies arrive in the callback and update errorCode, joint positions, I/O bits and
 * temperature, which the query methods read back. errorCode feeds both the error texts and the
 * motor-enabled test, so SetJoints and SetIO stop sending while a reported code has bit 4 set.
 */
using DataTypes;
using Hardware;
using log4net;
using System;
using System.Reflection;
using System.Text;
using System.Xml;

namespace PkgHardware
{
	class HardwareProtocolStepDir : HardwareProtocol
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public override string ProtocolName { get { return "Step/Dir"; } }

		// for not spamming status changes:
		private string lastStatus = "";

        private double frequency = 0;
        /// <summary>
        /// Bit flags last reported by the device in an "E" reply: 1 overtemperature, 2 estop or low
        /// current, 4 motor disabled, 8 watchdog, 16 position lag, 32 encoder, 64 over current; it
        /// starts at 0, which reads as enabled with no error.
        /// </summary>
        private int errorCode = 0;
        /// <summary>
        /// Input bits from the last "I" reply; only the low ten bits are passed on by GetDigitalIO.
        /// </summary>
        private ulong dinValue = 0;
        /// <summary>
        /// Output bits as last sent by SetIO or reported by the device in an "O" reply; SetIO
        /// compares it with doutValueTarget to decide whether to send.
        /// </summary>
        private ulong doutValueActual = 0;
        private ulong doutValueTarget = 0;
        private int cycleTime = 0;
        private float temperature = 0;

        /// <summary>
        /// Copy of the last state actually sent, used to resend only changed axes; null forces
        /// every axis to be sent on the next SetJoints call.
        /// </summary>
        private RobotState lastJoints = null;

		/// <summary>
		/// creates an object of the class
		/// </summary>
		public HardwareProtocolStepDir() { }

		/// <summary>
		/// initializes the interface to the hardware from a configuration file
		/// </summary>
		public override void Init(string name, string type, string filename)
        {
            try
            {
                this.RobotName = name;
                this.RobotType = type;

                // Starts at zero so that JointN elements found before the Joints element match
                // nothing in the loop below.
                nrOfJoints = 0;

                // These defaults apply when the file has no BusConfiguration element; reportID and
                // reportLength are fixed and only used for raw HID.
                string busType = "RS232";
                string comPort = "COM0";
                int vendorID = -1;
                int productID = -1;
                int reportID = 0xffab;
                int reportLength = 512;

                using (XmlTextReader r = new XmlTextReader(filename))
                {
                    r.MoveToContent();
                    while (r.Read())
                    {
                        // parse xml element inside element RobotConfiguration
                        if (r.NodeType == XmlNodeType.Element)
                        {
                            if (r.Name == "BusConfiguration")
                            {
                                busType = r.GetAttribute("Type");
                                // "RS232" must match exactly, while "rawhid" is compared
                                // case-insensitively.
                                if (busType == "RS232")
                                {
                                    comPort = r.GetAttribute("ComPort");
                                }
                                else if (busType.ToLower() == "rawhid")
                                {
                                    string vid = r.GetAttribute("VendorID");
                                    string pid = r.GetAttribute("ProductID");
                                    // IDs with a "0x" prefix are parsed as hex, others as decimal;
                                    // for example "0x16C0" gives 5824. A missing attribute leaves
                                    // the value at -1.
                                    if (vid != null)
                                    {
                                        if (vid.StartsWith("0x"))
                                            vendorID = int.Parse(vid.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                        else
                                            vendorID = int.Parse(vid);
                                    }
                                    if (pid != null)
                                    {
                                        if (pid.StartsWith("0x"))
                                            productID = int.Parse(pid.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                        else
                                            productID = int.Parse(pid);
                                    }
                                }
                            }

                            if (r.Name == "Joints")
                            {
                                this.nrOfJoints = int.Parse(r.GetAttribute("NrOfJoints"));
                                // One slot per configured joint plus six spare slots, for example
                                // NrOfJoints 3 gives 9 entries; InitTool puts a gripper into the
                                // first spare slot, index nrOfJoints.
                                joints = new JointData[nrOfJoints + 1 + 5];
                                for (int i = 0; i < joints.Length; i++)
                                {
                                    joints[i].jointID = i;
                                }
                            }
                            // Each element is tested against Joint0 to Joint{nrOfJoints-1}, so
                            // joint elements only count when they follow the Joints element.
                            for (int i = 0; i < nrOfJoints; i++)
                            {

                                string jointTag = "Joint" + i.ToString();
                                if (r.Name == jointTag)
                                {
                                    joints[i].typeOfJoint = JointTypes.servoDrive;
                                    string ID = r.GetAttribute("ID");
                                    // The ID is the drive number written after '#' in commands and
                                    // matched against '#' replies in CallbackDataReceived.
                                    joints[i].messageID = (byte)int.Parse(ID);
                                    // InvariantCulture makes "3.5" parse the same on every system
                                    // locale.
                                    joints[i].GearScale = double.Parse(r.GetAttribute("GearScale"), System.Globalization.CultureInfo.InvariantCulture);
                                    joints[i].GearZero = double.Parse(r.GetAttribute("GearZero"), System.Globalization.CultureInfo.InvariantCulture);
                                    joints[i].SetPointPosition = 0;
                                    joints[i].motorEnabled = 0;

                                }
                            }
                        }
                    }
                    r.Close();
                }

                if (busType == "RS232")
                {
                    hwInterface = new HardwareInterfaceSerial();
                    // The handler is attached before the port is opened with Init at 9600 baud.
                    hwInterface.ReceiveCallback += new HardwareInterface.ReceiveCallbackHandler(CallbackDataReceived);
                    ((HardwareInterfaceSerial)hwInterface).Init(comPort, 9600);
                }
                else if (busType.ToLower() == "rawhid")
                {
                    hwInterface = new HardwareInterfaceRawHID(vendorID, productID, reportID, reportLength);
                    hwInterface.ReceiveCallback += new HardwareInterface.ReceiveCallbackHandler(CallbackDataReceived);
                }
                else
                {
                    // With an unknown bus type no new interface is created; the info line below is
                    // still logged.
                    log.ErrorFormat("Invalid protocol for {0} protocol: {1}", ProtocolName, busType);
                }
                log.InfoFormat("Robot ini file for {0} protocol read", ProtocolName);
            }
            catch (Exception ex)
            {
                // Any parse or I/O failure above lands here, including a missing numeric
                // attribute. No interface is created in this path, so Connect and SendMessage have
                // nothing to act on unless one already existed.
                log.ErrorFormat("Could not read robot ini file for {0} protocol - using standard values ({1})", ProtocolName, ex.Message);

                // Fallback sets a single joint; the array keeps the same spare slots as a loaded
                // configuration so a later InitTool can place a bus gripper.
                this.nrOfJoints = 1;
                joints = new JointData[nrOfJoints + 1 + 5];
                gearRatio = new float[nrOfJoints];
                gearZero = new int[nrOfJoints];
                joints[0].messageID = 1;
                joints[0].Min = -1000.0;
                joints[0].Max = +1000.0;
                joints[0].GearScale = 3.0;
                joints[0].GearZero = 512.0;
                gearRatio[0] = 3.0f;
                gearZero[0] = 512;
                joints[0].SetPointPosition = 0;
                joints[0].motorEnabled = 0;
            }
        }
        /// <summary>
        /// Only a tool whose Protocol is "bus" becomes a joint; any other tool leaves
        /// nrOfGripperJoints unchanged.
        /// </summary>
        public override void InitTool()
        {
            if (ToolLink != null)
            {
                if(ToolLink.Protocol == "bus")
                {
                    this.nrOfGripperJoints = 1;
                    // With one gripper joint this is nrOfJoints itself, for example index 3 on a
                    // three-joint robot. It is the same slot GetGripperPos reads.
                    int p = nrOfJoints + nrOfGripperJoints - 1;
                    joints[p].typeOfJoint = JointTypes.servoDrive;
                    joints[p].GearScale = ToolLink.gearScale;
                    joints[p].GearZero = ToolLink.gearZero;
                    joints[p].CurrentScale = ToolLink.currentScale;
                    joints[p].CurrentZero = ToolLink.currentZero;
                    joints[p].messageID = (byte)ToolLink.id;
                    joints[p].Min = ToolLink.motionMin;
                    joints[p].Max = ToolLink.motionMax;
                    joints[p].Position = ToolLink.CurrentState;
                    joints[p].SetPointPosition = ToolLink.DesiredState;
                    joints[p].bus = ToolLink.bus;
                    joints[p].torque = ToolLink.torque;
                    joints[p].complianceSlope = ToolLink.complianceSlope;
                    log.InfoFormat("Added Gripper joint to the CANopen bus on ID {0}", ToolLink.id);
                }
            }
        }

		/// <summary>
		/// connects interface to hardware
		/// </summary>
		public override void Connect ()
        {
            hwInterface?.Connect();
            // "V" asks for the firmware version, which comes back as a "V" reply and is logged by
            // CallbackDataReceived.
            SendMessage("V");
        }

        public override void Disconnect(bool bJoin)
        {
            hwInterface?.Disconnect();
            // Clearing the cache makes the first SetJoints after a reconnect send every axis.
            lastJoints = null;
        }


		public override void GetError(ref string ec, ref string ecs) // error string (long + short version)
		{
			string status;
			string status_s;

            if (hwInterface?.connected != true)
            {
                status = "not connected";
                status_s = "Not Connected";
            }
            else
            {
                // The checks run in priority order, so only the first matching condition is
                // reported. For example, errorCode 6 reports estop even though bit 4 also marks
                // the motor disabled, and errorCode 4 alone reports "motor not enabled".
                if ((errorCode & 1) != 0)
                {
                    status = "overtemperature";
                    status_s = "Overtemperature";
                }
                else if ((errorCode & 2) != 0)
                {
                    status = "estop / low current";
                    status_s = "EStop / Low Current";
                }
                else if (!GetMotorEnabled())
                {
                    status = "motor not enabled";
                    status_s = "Motor Not Enabled";
                }
                else if ((errorCode & 8) != 0)
                {
                    status = "communication watch dog";
                    status_s = "Communication Watch Dog";
                }
                else if ((errorCode & 16) != 0)
                {
                    status = "position lag";
                    status_s = "Position Lag";
                }
                else if ((errorCode & 32) != 0)
                {
                    status = "encoder error";
                    status_s = "Encoder Error";
                }
                else if ((errorCode & 64) != 0)
                {
                    status = "over current";
                    status_s = "Over Current";
                }
                else
                {
                    status = "no error";
                    status_s = "No Error";
                }
            }
            // The status is logged only when it differs from the previous call, so repeated
            // polling does not flood the log.
            if (!status.Equals(lastStatus))
            {
                log.InfoFormat(status);
            }

            lastStatus = status;

            ec = "Status: " + status;
            ecs = status_s;
        }
		public override void GetError(ref string[] jointErrors) // error strings for joints
		{
			// Every module gets the same text, because the device reports one shared error state
			// rather than one per joint.
			string status = GetErrorShort();

			for (int i = 0; i < nrOfAllModules; i++)
				jointErrors[i] = status;
		}
		public override void GetError(ref int[] jointErrorCodes) // error codes for joints
		{
			// Each entry receives the raw combined bit mask, not a per-joint code.
			for (int i = 0; i < nrOfAllModules; i++)
				jointErrorCodes[i] = errorCode;
		}
		public override void ResetError()
        {
            SendMessage("Res");
            // Pauses so the device can handle the reset before anything else is sent.
            WaitMS(200);
            // Forces all positions to be resent after the reset.
            this.lastJoints = null;
            // Treats the last sent or reported outputs as current, so the next SetIO compares
            // against them.
            doutValueTarget = doutValueActual;
        }
		public override void EnableMotor(bool enable)
        {
            // GetMotorEnabled only changes once the device answers with a new "E" code; this call
            // does not update errorCode itself.
            this.SendMessage(enable ? "E1" : "E0");
            // Forces a full position resend once the motors are running again.
            this.lastJoints = null;
        }
		public override bool GetMotorEnabled()
        {
           return (errorCode & 4) == 0;
        }

        public override void SetToZeroPos(int joint) 
        { 
            // Sends "#<id>O0" for the drive number configured for that joint, for example "#2O0".
            SendMessage("#" + joints[joint].messageID.ToString() + "O0");
        }



		/// <summary>
		/// set the joints (and attached tool)
		/// </summary>
		/// <param name="rs"> robot state containing joint values </param>
        public override void SetJoints(RobotState rs)
        {
            // Returns before building a message if the link is down or the motors are disabled.
            if (!GetConnectionStatus() || !GetMotorEnabled())
            {
                return;
            }
            try
            {
                int pos;
                string msg = "";
                // Only the first nrOfJoints axes are sent; the gripper slot and spare slots are
                // never commanded from here.
                for (int j = 0; j < nrOfJoints; j++)
                {
                    if (GetMotorEnabled())
                    {
                        // An axis is sent only if it differs from the last sent state, or if there
                        // is no cached state yet.
                        if (this.lastJoints == null || this.lastJoints.axis[j] != rs.axis[j])
                        {
                            joints[j].Position = rs.axis[j];
                            // Maps joint units to drive steps, truncated toward zero. For example,
                            // axis 10 with GearZero 512 and GearScale 3 gives (10 + 512) * 3 =
                            // 1566, which is sent as "#1P1566 " for messageID 1.
                            pos = (int)((rs.axis[j] + joints[j].GearZero) * joints[j].GearScale);
                            msg += "#" + joints[j].messageID.ToString() + "P" + pos.ToString() + " ";
                        }
                    }
                }
                // Nothing is sent, and the cache is not replaced, when no axis changed.
                if (msg.Length > 0)
                {
                    // Copies the whole state so that later changes to rs cannot alter the
                    // comparison basis.
                    this.lastJoints = new RobotState(rs);
                    SendMessage(msg);
                
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }
        /// <summary>
        /// Writes a command with a trailing space and carriage return appended. It silently drops
        /// the command when the link is down or the text is empty.
        /// </summary>
        private void SendMessage(string msg)
        {
            if (GetConnectionStatus() && msg.Length > 0)
            {
                int length = msg.Length;
                byte[] data = new byte[length + 2];
                for (int i = 0; i < length; i++)
                {
                    // Each character is cast to one byte, so only its low eight bits are kept.
                    data[i] = (byte)msg[i];
                }
                data[length] = 32;
                data[length + 1] = 13;
                // The text goes out as a single frame with id 0 through the shared interface.
                hwInterface.WriteCAN(0, data, length + 2, false);
            }
        }
        public override void GetJoints(ref double[] jointValues)
        {
            // Copies as many entries as both arrays hold, including the gripper and spare slots.
            for (int i = 0; i < joints.Length && i < jointValues.Length; i++)
            {
                jointValues[i] = joints[i].Position;
            }
        }
        public override void GetGripperPos(ref double[] gripperValues)
        {
            try
            {
                // Reads the slot filled by InitTool; an exception here, such as an empty
                // gripperValues array, is logged instead of being thrown.
                if (nrOfGripperJoints > 0)
                    gripperValues[0] = joints[this.nrOfJoints + this.nrOfGripperJoints - 1].Position;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("GetGripperPos: {0}", ex.Message);
            }
        }

        /// <summary>
        /// determines control update frequency
        /// </summary>
        public override double GetFrequency()
		{
			// Returns frequency only while connected; this class never assigns it, so the result
			// is zero either way.
			if (hwInterface != null && hwInterface.connected)
				return frequency;
			return 0;
		}
        public override void GetTemperature(ref double[] jointTemp)
        {
            // Every entry receives the single temperature from the last "T" reply.
            for (int i = 0; i < jointTemp.Length; i++)
                jointTemp[i] = temperature;
        }
		public override bool GetConnectionStatus()
        {
            return hwInterface?.connected == true;
        }
		public override void SetIO(int joint, int which, bool state)
        {
            // The which index must stay below 10, because each joint owns a block of ten output
            // numbers.
            if (!GetConnectionStatus() || !GetMotorEnabled() || which >= 10)
            {
                return;
            }

            // For example, joint 2 with which 5 gives output number 25; anything above 31 is
            // ignored so the value fits the eight hex digits sent below.
            int ioNumber = joint * 10 + which;
            if (ioNumber > 31)
                return;

            if (state)
            {
                doutValueTarget |= (1UL << ioNumber);
            }
            else
            {
                doutValueTarget &= ~(1UL << ioNumber);
            }
            // Sends only when the target differs from the known outputs. For example, setting bit
            // 25 from zero sends "O02000000".
            if (doutValueTarget != doutValueActual)
            {
                string msg = "O" + doutValueTarget.ToString("X8");
                SendMessage(msg);
                // The outputs are assumed to be set once sent; a later "O" reply from the device
                // overwrites this value.
                doutValueActual = doutValueTarget;
            }
        }
		public override void GetDigitalIO(int module, ref int DInBase)
		{
            // Reports only the low ten input bits, for example 0x3FF when all ten are set; the
            // module argument is not used.
            DInBase = (int)(dinValue & 0x3FF);
		}

		public void CallbackDataReceived(int id, int length, byte[] data, long time)
		{
            // Decodes the frame with the system default encoding and splits it into
            // space-separated tokens. Each token starts with a letter that selects which field it
            // updates.
            string s = System.Text.Encoding.Default.GetString(data);
            // Newlines become separators, so several replies in one frame are each handled as
            // separate tokens.
            s = s.Replace('\n', ' ');
            string[] strings = s.Split(' ');
            foreach (string msg in strings)
            {
                if (msg.Length == 0)
                    continue;
                // "E<decimal>" replaces the whole error bit mask, for example "E4" marks the motor
                // as disabled.
                if (msg[0] == 'E' && msg.Length >= 2)
                {
                    errorCode = int.Parse(msg.Substring(1));
                }
                else if (msg[0] == '#' && msg.Length >= 4)
                {
                    int p = msg.IndexOf('P');
                    // Requires at least one digit between '#' and 'P'. For example, "#1P1566"
                    // gives ID 1 and step value 1566.
                    if (p >= 2)
                    {
                        int ID = int.Parse(msg.Substring(1, p - 1));
                        int pos = int.Parse(msg.Substring(p + 1));
                        // Only the first joint with a matching messageID is updated; unconfigured
                        // slots keep messageID 0, so an ID 0 reply updates the first of them.
                        for (int i = 0; i < joints.Length; i++)
                        {
                            if (joints[i].messageID == ID)
                            {
                                // Inverts the mapping used in SetJoints, with floating-point
                                // division. For example, 1566 / 3 - 512 = 10.
                                joints[i].Position = (pos / joints[i].GearScale - joints[i].GearZero);
                                break;
                            }
                        }
                    }
                }
                else if (msg[0] == 'I' && msg.Length >= 4)
                {
                    // "I<hex>" and "O<hex>" carry the input and output bits as hex, for example
                    // "I000003FF".
                    uint dIn = uint.Parse(msg.Substring(1), System.Globalization.NumberStyles.HexNumber);
                    dinValue = dIn;
                }
                else if (msg[0] == 'O' && msg.Length >= 4)
                {
                    uint dOut = uint.Parse(msg.Substring(1), System.Globalization.NumberStyles.HexNumber);
                    doutValueActual = dOut;
                }
                else if (msg[0] == 'C' && msg.Length >= 2)
                {
                    // The cycle time from a "C" reply is only stored here.
                    cycleTime = int.Parse(msg.Substring(1));
                }
                else if (msg[0] == 'T' && msg.Length >= 2)
                {
                    // The temperature is parsed with InvariantCulture, so a decimal point reads
                    // the same under any system locale.
                    temperature = float.Parse(msg.Substring(1), System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (msg[0] == 'S' && msg.Length >= 8)
                {
                    // Logs the character after 'S' as the drive and the text after the last '#' as
                    // its status.
                    log.DebugFormat("Drive {0} status: {1}", msg[1], msg.Substring(msg.LastIndexOf('#') + 1));
                }
                else if (msg[0] == 'V' && msg.Length >= 2)
                {
                    log.Info("Robot firmware version: " + msg.Substring(1));
                }
            }
		}
	}
}
