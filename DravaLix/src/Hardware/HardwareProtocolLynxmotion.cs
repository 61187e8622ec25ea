/*
 * Drives a servo controller with text commands sent over a HardwareInterface. Init reads the cycle
 * time, COM port and per-joint ID and gear values from the XML robot file; for an RS232 bus it
 * creates a serial interface whose receive callback is CallbackDataReceived. SetJoints turns each
 * axis value into a pulse value and sends the arm joints, the gripper and two extra channels as
 * one line ending in a move time and a carriage return. Digital outputs are held as a requested
 * and a last-sent bit mask. Digital inputs are polled with a text query; the callback packs each
 * six-character reply into joints[0].DIn.
 */
namespace Hardware
{
    using DataTypes;
    using log4net;
    using System;
    using System.Globalization;
    using System.IO.Ports;
    using System.Reflection;
    using System.Xml;

    public class HardwareProtocolLynxmotion : HardwareProtocol
    {
        /// <summary>
        /// Created by Init only for an RS232 bus. SetIO and QueryDigitalInputs write through it,
        /// while Connect, SetJoints and the status checks use HardwareInterface.Instance.
        /// </summary>
        private HardwareInterface hwInterface;

        private string RobotName;
        private string RobotType;

        public override string ProtocolName
        {
            get
            {
                return "Lynx Motion";
            }
        }

        private double frequency;
        private string lastStatus;
        private long cycleTime = 50; // default, can be altered with INI file
        private long cycleTimeInTics = 500000; // default 50ms, can be altered with INI file
        private DateTime lastQuery = DateTime.Now;
        /// <summary>
        /// QueryDigitalInputs sends at most one query per interval of this many milliseconds,
        /// measured from lastQuery.
        /// </summary>
        private const long queryInterval = 100;
        private bool flagStopTransmittsion;

        /// <summary>
        /// dOutSoll holds the output bits SetIO builds, and dOutIst the bits last sent for module
        /// 0. Init starts them at 0 and 1, so the first SetIO call sends unless the new mask for
        /// module 0 equals 1.
        /// </summary>
        private int[] dOutSoll = new int[16];
        private int[] dOutIst = new int[16];

        /// <summary>
        /// Counts the first 50 SetJoints calls, which send a move time of 500 instead of 100.
        /// </summary>
        private int startCnt;
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public HardwareProtocolLynxmotion()
        {
            frequency = 0.0;
        }

        /// <summary>
        /// nrOfJoints starts at zero so the Joint loop matches nothing until a Joints element sets
        /// the count.
        /// </summary>
        public override void Init(string name, string type, string filename)
        {
            RobotName = name;
            RobotType = type;
            nrOfJoints = 0;

            flagStopTransmittsion = false;

            string protocol = "RS232";

            string com = "COM6";

            for (int i=0;i<dOutSoll.Length;i++)
            {
                dOutSoll[i] = 0;
                dOutIst[i] = 1;
            }

            try
            {
                using (XmlTextReader reader = new XmlTextReader(filename))
                {
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "BusConfiguration")
                            {
                                // CycleTimeMS and ComPort are read only for Type RS232. Any other
                                // Type also stops the serial interface from being created after
                                // the file is read.
                                protocol = reader.GetAttribute("Type");

                                // RS232 version
                                if (protocol == "RS232")
                                {
                                    cycleTime = int.Parse(reader.GetAttribute("CycleTimeMS"));
                                    // Example: CycleTimeMS 50 gives 50 * 10000 * 50 = 25,000,000.
                                    cycleTimeInTics = cycleTime * 10000L * 50;
                                    com = reader.GetAttribute("ComPort");
                                }
                            }
                            if (reader.Name == "Joints")
                            {
                                nrOfJoints = int.Parse(reader.GetAttribute("NrOfJoints"));
                                // The gripper and DIO counts keep whatever values they hold at
                                // this point; InitTool updates the total again when it adds a
                                // gripper.
                                nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfDIOModules;
                                // The six spare slots past the arm joints are where InitTool
                                // places the gripper, at index nrOfJoints for one gripper.
                                joints = new JointData[nrOfJoints + 1 + 5];
                            }
                            for (int cnt = 0; cnt < nrOfJoints; cnt++)
                            {
                                string n = "Joint" + cnt.ToString();
                                if (reader.Name == n)
                                {
                                    joints[cnt].typeOfJoint = JointTypes.servoDrive;
                                    string s = reader.GetAttribute("ID");
                                    joints[cnt].messageID = (byte)(int.Parse(s));
                                    joints[cnt].GearScale = double.Parse(reader.GetAttribute("GearScale"), CultureInfo.InvariantCulture);
                                    joints[cnt].GearZero = double.Parse(reader.GetAttribute("GearZero"), CultureInfo.InvariantCulture);
                                    joints[cnt].SetPointPosition = 0.0;
                                    joints[cnt].motorEnabled = 0;
                                }
                            }
                        }
                    }
                    reader.Close();
                }

                if (protocol == "RS232")
                {
                    hwInterface = new HardwareInterfaceSerial();
                    // The baud rate is fixed at 9600, whatever the file says.
                    hwInterface.myReceiveCallback = new HardwareInterface.ReceiveCallbackHandler(this.CallbackDataReceived);
                    ((HardwareInterfaceSerial)hwInterface).Init(com, 9600);
                }

                log.InfoFormat("Robot ini file for Lynxmotion protocol read");
            }
            catch (Exception ex)
            {
                // A failed read, such as a missing attribute, falls back to one joint with ID 1,
                // range -1000 to 1000, GearScale 3 and GearZero 512. Because the interface is
                // created only after the file is read, no serial interface exists on this path.
                log.ErrorFormat("Could not read robot ini file for Lynxmotion protocol - using standard values ({0})", ex.Message);

                //standard
                cycleTime = (int)queryInterval;
                // Fallback of one joint, with the same spare slots as a read file.
                nrOfJoints = 1;
                joints = new JointData[nrOfJoints + 1 + 5];
                gearRatio = new float[nrOfJoints];
                gearZero = new int[nrOfJoints];

                joints[0].messageID = 1;
                joints[0].Min = -1000.0;
                joints[0].Max = 1000.0;
                joints[0].GearScale = 3;
                joints[0].GearZero = 512;
                gearRatio[0] = 3;
                gearZero[0] = 512;
                joints[0].SetPointPosition = 0.0;
                joints[0].motorEnabled = 0;

            }

        }

        /// <summary>
        /// When the tool is on the bus, adds it as the joint right after the arm joints, copying
        /// its scaling, limits, ID and states from ToolLink. Example: 6 arm joints and 1 gripper
        /// put it at index 6. Any other tool protocol leaves nrOfGripperJoints unchanged.
        /// </summary>
        public override void InitTool()
        {
            if (ToolLink == null)
            {
                return;
            }

            if (ToolLink.Protocol == "bus")
            {
                nrOfGripperJoints = 1;
                nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfDIOModules;
                int jn = nrOfJoints + nrOfGripperJoints - 1;
                joints[jn].typeOfJoint = JointTypes.servoDrive;
                joints[jn].GearScale = ToolLink.gearScale;
                joints[jn].GearZero = ToolLink.gearZero;
                joints[jn].CurrentScale = ToolLink.currentScale;
                joints[jn].CurrentZero = ToolLink.currentZero;
                joints[jn].messageID = (byte)ToolLink.id;
                joints[jn].Min = ToolLink.motionMin;
                joints[jn].Max = ToolLink.motionMax;
                joints[jn].Position = ToolLink.CurrentState;
                joints[jn].SetPointPosition = ToolLink.DesiredState;
                joints[jn].bus = ToolLink.bus;
                joints[jn].torque = ToolLink.torque;
                joints[jn].complianceSlope = ToolLink.complianceSlope;
                log.InfoFormat("Added Gripper joint to the CANopen bus on ID {0}", ToolLink.id);
            }
        }

        public override void Connect()
        {
            // Throws if HardwareInterface.Instance is null; Disconnect checks for that case.
            HardwareInterface.Instance.Connect();
        }

        public override void Disconnect(bool bJoin)
        {
            if (HardwareInterface.Instance != null)
                HardwareInterface.Instance.Disconnect();
        }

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

        //returns state of errors
        public override void GetError(ref string ec, ref string ecs)
        {
            string s = "";
            string ss = "";
            s = "Status: no error";
            ss = "No Error";

            if (!s.Equals(lastStatus))
            {
                log.InfoFormat(s);
            }
            lastStatus = s;
            ec = s;
            ecs = ss;
        }

        //returns specific errors
        public override void GetError(ref string[] jointErrors)
        {
            // Reads nrOfAllModules entries, so both joints and the caller's array must be at least
            // that long.
            for (int j = 0; j < this.nrOfAllModules; j++)
            {
                jointErrors[j] = joints[j].status;
            }
        }

        public override void ResetError()
        {
            log.Info("Reset errors");
        }

        /// <summary>
        /// Only marks arm and gripper joints as enabled; no command goes to the controller.
        /// </summary>
        public override void EnableMotor(bool enable)
        {
            if (enable)
            {
                for (int i = 0; i < nrOfJoints + nrOfGripperJoints; i++)
                {
                    joints[i].motorEnabled = 1;
                }
            }
        }

        //returns whether the motor is enabled
        public override bool GetMotorEnabled()
        {
            return true;
        }


        /// <summary>
        /// Builds one command line for all servos and sends it through HardwareInterface.Instance.
        /// Each joint's Position is taken straight from the commanded axis, so GetJoints reports
        /// the last command rather than a reading from the controller.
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

            try
            {
                int pos = 0;
                int cyctm = 100;
                string cmd = "";

                // startCnt is never reset, so only the first 50 calls after construction send 500
                // instead of 100.
                if (startCnt < 50)
                {
                    startCnt++;
                    cyctm = 500;
                }

                for (int i = 0; i < nrOfJoints; i++)
                {
                    joints[i].Position = rs.axis[i];
                    // Servo pulse value = 1500 + (angle + GearZero) * GearScale. Example: angle
                    // 10, zero 0, scale 3 gives 1530, sent to a joint of ID 0 as "#0P1530".
                    pos = (int)(1500 + (rs.axis[i] + joints[i].GearZero) * joints[i].GearScale);
                    cmd = cmd + "#" + joints[i].messageID.ToString() + "P" + pos.ToString();
                }

                // gripper             
                if (nrOfGripperJoints > 0)
                {
                    // The gripper uses the gear values InitTool stored at index nrOfJoints,
                    // together with ToolLink's own ID and hwPosition. A missing ToolLink throws
                    // here and is logged, and the line is not sent.
                    pos = (int)(1500 + (ToolLink.hwPosition + joints[nrOfJoints].GearZero) * joints[nrOfJoints].GearScale);
                    cmd = cmd + "#" + ToolLink.id.ToString() + "P" + pos.ToString();
                }

                // DIO
                int bits = 2;
                // Two extra channels, numbered 5 and 6, get pulse values computed from axis 0 and
                // 1 with those joints' gear values.
                for (int i = 0; i < bits; i++)
                {
                    pos = (int)(1500 + (rs.axis[i] + joints[i].GearZero) * joints[i].GearScale);
                    cmd = cmd + "#" +  (5 + i).ToString() + "P" + pos.ToString();
                }


                // The move time is appended as T plus the number. Example: "...#6P1530T100".
                cmd = cmd + "T" + cyctm.ToString();
                byte[] data1 = new byte[1024];
                int ln = cmd.Length;
                for (int i = 0; i < ln; i++)
                {
                    // Each char is cast straight to a byte. The 1024-byte buffer leaves room for
                    // 1023 characters plus the carriage return (13), and ln + 1 bytes are written.
                    data1[i] = (byte)cmd[i];
                }
                data1[ln] = 13;
                HardwareInterface.Instance.WriteCAN(0, data1, ln + 1);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }
        }

        public override void SetToZeroPos(int joint)
        {
            log.InfoFormat("Cannot set Servo modules to zero!");
        }

        //Info
        public override void GetJoints(ref double[] jointValues)
        {
             // Arm joints first, then the gripper; the caller's array must hold nrOfJoints +
             // nrOfGripperJoints entries.
             for (int i = 0; i < nrOfJoints + nrOfGripperJoints; i++)
            {
                jointValues[i] = joints[i].Position;
            }
        }


        public override void GetGripperPos(ref double[] gripperValues)
        {
            try
            {
                if (nrOfGripperJoints > 0)
                {
                    // With one gripper this is index nrOfJoints, the slot InitTool filled.
                    gripperValues[0] = joints[nrOfJoints + nrOfGripperJoints - 1].Position;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("GetGripperPos: {0}", ex.Message);
            }
        }

        //gets frequency of transmissions
        public override double GetFrequency()
        {
            if (HardwareInterface.Instance != null)
            {
                if (HardwareInterface.Instance.connected)
                {
                    return frequency;
                }
            }
            return 0.0;
        }

        //connection
        public override bool GetConnectionStatus()
        {
            if (HardwareInterface.instance == null)
            {
                return false;
            }
            return HardwareInterface.Instance.connected;
        }

        //Digital IO
        public override void SetIO(int joint, int which, bool state)
        {
            if (!GetConnectionStatus())
                return;
            if (state)
            {
                // Sets or clears bit `which` in the requested mask of module `joint`; a module
                // index of 16 or more throws.
                dOutSoll[joint] = dOutSoll[joint] | (1 << which);
            }
            else
            {
                dOutSoll[joint] = dOutSoll[joint] & (~(1 << which));
            }

            // Only module 0 is compared and sent. Its low four bits go out as "#2:" and its high
            // four bits as "#3:". Example: mask 0x35 gives "#2:5\r#3:3\r". dOutIst is updated
            // before the write, so a failed write is not retried by the next call.
            bool send3 = (dOutIst[0] - dOutSoll[0]) != 0;
            dOutIst[0] = dOutSoll[0];
            byte value1 = (byte)(dOutSoll[0] & 0x0F);
            byte value2 = (byte)((dOutSoll[0] & 0xF0) >> 4);
            if (send3)
            {
                string ds = "#2:" + value1.ToString() + "\r" + "#3:" + value2.ToString() + "\r";
                byte[] data1 = System.Text.Encoding.ASCII.GetBytes(ds);
                hwInterface.WriteCAN(0, data1, data1.Length);
            }
        }

        /// <summary>
        /// Sends a query if the interval has passed, then returns the value already stored in
        /// joints[0].DIn, which the callback updates when a reply arrives.
        /// </summary>
        public override void GetDigitalIO(int module, ref int DInBase)
        {
            QueryDigitalInputs();
            DInBase = joints[0].DIn;
        }

        //Get digital inputs
        private void QueryDigitalInputs()
        {
            DateTime now = DateTime.Now;
            if (now.Subtract(lastQuery).TotalMilliseconds > queryInterval)
            {
                string ds = "A B C D E F\r";
                byte[] data1 = System.Text.Encoding.ASCII.GetBytes(ds);
                hwInterface.WriteCAN(0, data1, data1.Length);
                lastQuery = now;
            }
        }

        /// <summary>
        /// Accepts only 6-byte replies made entirely of '0' and '1' characters and packs them into
        /// DIn with the first character as bit 0. Example: "101100" gives 1 + 4 + 8 = 13. Any other
        /// length, or any other character, leaves DIn unchanged.
        /// </summary>
        public void CallbackDataReceived(int id, int length, byte[] data, long time)
        {
            if (length == 6)
            {
                for (int i = 0; i < length; i++)
                {
                    if (data[i] != '0' && data[i] != '1')
                    {
                        return;
                    }
                }

                joints[0].DIn = 0;
                for (int i = 0; i < 6; i++)
                {
                    int val1 = data[i] == '1' ? 1 : 0;
                    joints[0].DIn |= (byte)(val1 << i);
                }
            }
        }

    }
}
