using DravaLix;
using DataTypes;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Xml;

namespace Hardware
{
    public class HardwareProtocolCAN : HardwareProtocol
    {
        // hardware interface is one class for connecting to differnet busses
        private HardwareInterface hwInterface;

        public static readonly ILog log = LogManager.GetLogger
    (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private string RobotName; // robot system name
        private string RobotType; // robot type

        private double frequency;

        // error info handling
        private string lastStatus;
        private int timeStamp;
        private StreamWriter dump;
        private string[] dumpOut = new string[30];
        private string[] dumpIn = new string[30];
        private bool flagAllMotorsEnabled;
        private int length;

        public override String ProtocolName => "CAN";

        // on bus transfer
        private int id;
        private long time;

        // counter cycle time
        private long cycleTime = 50; // in mix seconds - ms
        private long cycleTimeInTics = 500000; // cycle time in tics of 100 ns

        // buffers for in and output data
        private byte[] data = new byte[8];

        // value of digital io pins - actual values are not measured 
        // but the set value kept in this variable
        private int[] dOutSoll = new int[16];

        // we need a translation from can id to robot joint 
        private int[] idToArrayMapping = new int[256];

        private double[,] biasBuffer = new double[50, 6];
        private double[] bias = new double[6];

        private bool flagStopTransmittsion;
        private bool flagWroteErrorOnce;

        private bool flagDOutInPosCmd;

        /// <summary>
        /// Constructor of a special protocol handling driver.
        /// </summary>
        public HardwareProtocolCAN()
            :
            base()
        {
            frequency = 0;

            for (int i = 0; i < 50; i++)
            {
                for (int j = 0; j < 6; j++)
                {
                    biasBuffer[i, j] = 0;
                }
            }

            for (int i = 0; i < 12; i++)
            {
                // Each joint set point is a moving average over the last 10 inputs, which smooths
                // steps in the commanded path. Twelve filters means SetJoints supports at most 12
                // joints.
                inputFilter[i] = new FilterAverage(10);
            }

            // initialize not assigned can id mapping
            for (int i = 0; i < 256; i++)
            {
                // Zero means "no module mapped" for this CAN ID. SetDIOModules marks cleared
                // entries with -1 instead.
                idToArrayMapping[i] = 0;
            }

            // The embedded control counts as disconnected until Connect runs.
            Blackboard.Instance.flagEmbeddedControlIsConnected = false;
        }

        /// <summary>
        /// init the device from xml file
        /// </summary>
        /// <param name="name">the information for the control device</param>
        /// <param name="type">the information for the control device</param>
        /// <param name="filename">Initialisations file.</param>
        public override void Init(string name, string type, string filename)
        {
            RobotName = name;
            RobotType = type;
            nrOfJoints = 0;
            flagAllMotorsEnabled = false;
            flagStopTransmittsion = false;

            string busconfig = "PCANUSB";
            string portName = "COM10";
            int bautRate = 430800;

            try
            {
                // XmlResolver is set to null so the reader does not fetch external entities or
                // DTDs that the settings file might reference.
                using (XmlTextReader reader = new XmlTextReader(filename))
                {
                    reader.XmlResolver = null;
                    reader.MoveToContent();

                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "BusConfiguration")
                            {
                                busconfig = reader.GetAttribute("Type");
                                if (busconfig == "PCANUSB")
                                {
                                    cycleTime = int.Parse(reader.GetAttribute("CycleTimeMS"));
                                    // Ticks are 100 ns, so 10000 ticks make 1 ms. This value is
                                    // only an interim one for PCANUSB, because the bus setup below
                                    // replaces it.
                                    cycleTimeInTics = 50 * cycleTime * 10000;
                                }
                                else if (busconfig == "RS232")
                                {
                                    portName = reader.GetAttribute("ComPort");
                                    bautRate = int.Parse(reader.GetAttribute("BaudRate"));
                                    cycleTime = int.Parse(reader.GetAttribute("CycleTimeMS"));
                                    // RS232 allows 200 cycles before a reply counts as stale. With
                                    // CycleTimeMS = 10 that is 200 * 10 * 10000 = 20,000,000
                                    // ticks, or 2 s.
                                    cycleTimeInTics = 200 * cycleTime * 10000;
                                }
                                // ContinuousDOut is optional. If it is missing or cannot be
                                // parsed, the exception is swallowed and flagDOutInPosCmd keeps
                                // its previous value.
                                try
                                {
                                    flagDOutInPosCmd = bool.Parse(reader.GetAttribute("ContinuousDOut"));
                                }
                                catch (Exception)
                                {
                                }
                            }

                            if (reader.Name == "Joints")
                            {
                                // the next information blocks are for input in
                                // hardware - we may want to knwo the active and passive
                                // power 
                                // this can also be set in the tools.xml block
                                nrOfJoints = int.Parse(reader.GetAttribute("NrOfJoints"));
                                nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfDIOModules;
                                // Joints, gripper and I/O modules share one array: nrOfJoints
                                // joint slots, then one slot, then up to five module slots. That
                                // is 6 more than nrOfJoints. The I/O module code below indexes
                                // past nrOfJoints and relies on this size.
                                joints = new JointData[nrOfJoints + 1 + 5]; // joints + io + max iomodules
                                gearRatio = new float[nrOfJoints];
                                gearZero = new int[nrOfJoints];
                            }

                            // A JointN element is parsed only if a Joints element came earlier in
                            // the file. Before that, nrOfJoints is 0 and the joints array does not
                            // exist, so earlier JointN elements are ignored.
                            for (int i = 0; i < nrOfJoints; i++)
                            {
                                string name2 = "Joint" + i.ToString();
                                if (reader.Name == name2)
                                {
                                    string busIdString = reader.GetAttribute("ID");
                                    // The configured ID is stored as a byte. Replies are read from
                                    // ID + 1, so two joints should not use neighbouring IDs.
                                    joints[i].messageID = (byte)int.Parse(busIdString);

                                    joints[i].Min = double.Parse(reader.GetAttribute("Min"), CultureInfo.InvariantCulture);
                                    joints[i].Max = double.Parse(reader.GetAttribute("Max"), CultureInfo.InvariantCulture);

                                    joints[i].GearScale = double.Parse(reader.GetAttribute("GearScale"), CultureInfo.InvariantCulture);
                                    joints[i].GearZero = double.Parse(reader.GetAttribute("GearZero"), CultureInfo.InvariantCulture);
                                    gearRatio[i] = (float)joints[i].GearScale;
                                    // gearZero keeps only the integer part of GearZero.
                                    // joints[i].GearZero keeps the full double, and that is the
                                    // value the position conversion uses.
                                    gearZero[i] = (int)joints[i].GearZero;

                                    joints[i].SetPointPosition = 0.0;
                                    joints[i].motorEnabled = 0;

                                    joints[i].GearPlay = double.Parse(reader.GetAttribute("GearPlay"), CultureInfo.InvariantCulture);
                                    joints[i].GearPlayInc = double.Parse(reader.GetAttribute("GearPlayInc"), CultureInfo.InvariantCulture);
                                    joints[i].GearPlayCurrent = 0;
                                    joints[i].GearPlayDirection = true;
                                    joints[i].zeroContact = false;

                                    joints[i].CurrentScale = double.Parse(reader.GetAttribute("CurrentScale"), CultureInfo.InvariantCulture);
                                    joints[i].CurrentZero = double.Parse(reader.GetAttribute("CurrentZero"), CultureInfo.InvariantCulture);
                                }
                            }
                        }
                    }

                    reader.Close();
                }

                if (busconfig == "PCANUSB")
                {
                    hwInterface = new HardwareInterfacePeakCAN();

                    // For PCANUSB, a status message older than 5 cycles is stale. With CycleTimeMS
                    // = 50 that is 5 * 50 * 10000 = 2,500,000 ticks, or 250 ms. This is the
                    // threshold SetJoints compares message age against.
                    cycleTimeInTics = 5 * cycleTime * 10000;
                }
                else if (busconfig == "RS232")
                {
                    hwInterface = new HardwareInterfaceCPRRS232();
                    ((HardwareInterfaceCPRRS232)hwInterface).Init(portName, bautRate);
                }
                log.InfoFormat(App.LoadString("HardwareProtocolCAN_IniRead"));
            }
            catch (Exception e)
            {
                // Any parse error, such as a missing attribute or a bad number, lands here. Init
                // then returns with whatever fields were set up to that point, and it may not have
                // created an interface.
                log.ErrorFormat(App.LoadString("HardwareProtocolCAN_IniReadError"), e.Message);
            }
        }

        /// <summary>
        /// Set up gripper and tool stuff
        /// </summary>
        public override void InitTool()
        {
        }

        /// <summary>
        /// init additional digital IO modules
        /// </summary>
        /// <param name="id">id of the module</param>
        public override void InitDIOModules(int id)
        {
            // At most 3 extension modules can be added here. SetDIOModules accepts up to 5 slots.
            if (nrOfDIOModules == 3) // maximal number of extension modules
            {
                log.ErrorFormat(App.LoadString("HardwareProtocolCAN_TooManyModules"));
                return;
            }
            nrOfDIOModules++;
            nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfDIOModules;

            // The new module goes into the first slot after the joints, gripper joints and any
            // modules already added. nrOfAllModules has already been raised, so that slot is
            // nrOfAllModules - 1.
            joints[nrOfAllModules - 1].typeOfJoint = JointTypes.digitalInOut;
            joints[nrOfAllModules - 1].messageID = (byte)id;
            idToArrayMapping[id] = nrOfAllModules - 1;

            log.InfoFormat(App.LoadString("HardwareProtocolCAN_ModuleAdded"), nrOfDIOModules, id);
        }

        /// <summary>
        /// get the ids of io modules
        /// </summary>
        /// <param name="ids">id list of ids set</param>
        public override void GetDIOModules(out byte[] ids)
        {
            ids = new byte[nrOfDIOModules];

            for (int i = 0; i < nrOfDIOModules; i++)
            {
                // The module slots are the last nrOfDIOModules entries before nrOfAllModules.
                ids[i] = joints[nrOfAllModules - nrOfDIOModules + i].messageID;
            }
        }

        /// <summary>
        /// get the ids of io modules
        /// </summary>
        /// <param name="ids">id list of ids set</param>
        public override void SetDIOModules(byte[] ids)
        {
            if (ids.Length > 3)
            {
                log.Error(App.LoadString("HardwareProtocolCAN_TooManyModules"));
            }

            // Module slots start right after the joints and gripper joints. The count is removed
            // here and then rebuilt from the new list.
            int arrayPos = nrOfAllModules - nrOfDIOModules;
            nrOfAllModules -= nrOfDIOModules;

            // clear old id mapping
            for (int i = 0; i < nrOfDIOModules; i++)
            {
                // The previous modules' CAN IDs are unmapped before the new IDs are written. This
                // keeps stale IDs from pointing into reused slots.
                idToArrayMapping[joints[arrayPos + i].messageID] = -1;
            }

            nrOfDIOModules = 0;
            // An ID of 0 ends the list. The zero is still written into that slot and the mapping,
            // but it is not counted as a module. At most 5 entries are taken.
            for (int i = 0; i < ids.Length && i < 5; i++)
            {
                joints[arrayPos + i].typeOfJoint = JointTypes.digitalInOut;
                joints[arrayPos + i].messageID = ids[i];
                idToArrayMapping[ids[i]] = arrayPos + i;
                if (ids[i] == 0)
                {
                    break;
                }
                nrOfDIOModules++;
            }
            nrOfAllModules += nrOfDIOModules;
        }

        /// <summary>
        /// Check for hardware operational mode of the eeC
        /// </summary>
        public override void Connect()
        {
            flagAllMotorsEnabled = false;

            // flagAllMotorsEnabled stays false until a status read sees no error. This holds back
            // position commands and digital outputs right after connecting.
            HardwareInterface.Instance.Connect();
        }

        /// <summary>
        /// Disconnects from embedded controller
        /// </summary>
        public override void Disconnect(bool bJoin)
        {
            flagAllMotorsEnabled = false;

            if (HardwareInterface.Instance != null)
            {
                HardwareInterface.Instance.Disconnect();
            }

            if (dump != null)
            {
                dump.Flush();
                dump.Close();
            }
        }

        /// <summary>
        /// Get a short error message
        /// </summary>
        public override string GetErrorShort()
        {
            string errorcode = "";
            string str2 = "";
            GetError(ref errorcode, ref str2);
            return str2;
        }

        /// <summary>
        /// Gets the current status of the joints.
        /// Here we look for digital IO status flags and
        /// joint lag errors
        /// </summary>
        /// <returns>Status as string.</returns>
        public override string GetError()
        {
            string errorcode = "";
            string str2 = "";
            GetError(ref errorcode, ref str2);
            return errorcode;
        }

        /// <summary>
        /// Gets the current status of the joints.
        /// Here we look for status flags and for joint errors
        /// </summary>
        /// <returns>Status as long string and short string.</returns>
        public override void GetError(ref string ec, ref string ecs)
        {
            string longStatus = "";
            string shortStatus = "";
            int status = 0;

            // flagAllMotorsEnabled is cleared on every call and set again only when every module
            // reports no error. SetJoints, SetVelocity and SetIO all use it as a gate; SetJoints
            // sets it the same way after each read of the modules.
            flagAllMotorsEnabled = false;

            if (HardwareInterface.Instance != null && HardwareInterface.instance.connected)
            {
                for (int i = 0; i < nrOfAllModules; i++)
                {
                    // The error bits of all modules are ORed together. The result shows which
                    // kinds of fault exist anywhere, but not which module has them.
                    status |= joints[i].errorCode;
                }
                longStatus = "";
                shortStatus = "";
                DecodeErrorCode(status, ref longStatus, ref shortStatus);
                if (longStatus.Equals("no error"))
                {
                    longStatus = "no error";
                    shortStatus = "No Error";
                    flagAllMotorsEnabled = true;
                }
            }
            else
            {
                longStatus = "not connected";
                shortStatus = "Not Connected";
            }

            longStatus = App.LoadString("HardwareProtocolCAN_Status") + longStatus;

            // The status is logged only when it changes, so polling does not flood the log.
            if (!longStatus.Equals(lastStatus))
            {
                log.InfoFormat(longStatus);
            }

            lastStatus = longStatus;

            ec = longStatus;
            ecs = shortStatus;
        }

        /// <summary>
        /// return joint error status as string array
        /// </summary>
        /// <param name="jointErrors">return value</param>
        public override void GetError(ref string[] jointErrors)
        {
            // The caller's array must hold at least nrOfAllModules entries.
            for (int i = 0; i < nrOfAllModules; i++)
            {
                jointErrors[i] = joints[i].status;
            }
        }

        /// <summary>
        /// Decode the can error code into a verbose string format for
        /// the log file and a short description for the status label
        /// </summary>
        /// <param name="code">error code from can module</param>
        /// <param name="longStatus">long description </param>
        /// <param name="shortStatus">short description</param>
        private void DecodeErrorCode(int code, ref string longStatus, ref string shortStatus)
        {
            string status = "";
            string status2 = "";

            // Each bit of the module error byte maps to one fault, and several faults can be set
            // at once. Bits 256 and 512 never come from a module. SetJoints sets them when replies
            // are missing.
            if ((code & 1) != 0) // brown out watch dog
            {
                status += " - brown out or watch dog";
                status2 += " BOWD";
            }
            if ((code & 2) != 0) // velocity lag - big difference in requested velocity and measured one
            {
                status += " - velLag";
                status2 += " VLAG";
            }
            if ((code & 4) != 0) // motor not enabled
            {
                status += " - motor not enabled";
                status2 += " MNE";
            }
            if ((code & 8) != 0) // bus sync missing
            {
                status += " - comm watch dog";
                status2 += " COM";
            }
            if ((code & 16) != 0) // lag between set value and position
            {
                status += " - position lag";
                status2 += " LAG";
            }
            if ((code & 32) != 0) // enccoder error
            {
                status += " - encoder error";
                status2 += " ENC";
            }
            if ((code & 64) != 0) // over current
            {
                status += " - over current";
                status2 += " OC";
            }
            if ((code & 128) != 0) // CAN error
            {
                status += " - CAN error";
                status2 += " CAN";
            }
            if ((code & 256) != 0) // bus dead
            {
                status += " - bus dead";
                status2 += " BUS";
            }
            if ((code & 512) != 0) // module dead
            {
                status += " - module dead";
                status2 += " DEAD";
            }

            // A zero code is reported as no error. Motion is re-enabled only where the error bits
            // of all modules are checked together (GetError and SetJoints).
            if (status.Equals(""))
            {
                status = "no error";
                status2 = "No Error";
            }

            longStatus = status;
            shortStatus = status2;
        }

        /// <summary>
        /// Reset the joint errors but keep position to prepare movement after error.
        /// </summary>
        public override void ResetError()
        {
            // we reset the servo drivers and digital outputs
            data[0] = 1; // manage module
            data[1] = 6; // reset errors
            length = 2;

            log.Info(App.LoadString("HardwareProtocolCAN_ResetErrors"));

            for (int i = 0; i < nrOfAllModules; i++)
            {
                // The held digital outputs are cleared along with the errors, so outputs do not
                // come back on when the next position command is sent.
                dOutSoll[i] = 0;

                id = joints[i].messageID;
                HardwareInterface.Instance.WriteCAN(id, data, length, false);
                // There is a short gap between modules so the bus interface is not flooded with
                // back-to-back management frames.
                waitMS(5);
            }
        }

        /// <summary>
        /// Enable the motors (and disable them too!)
        /// </summary>
        public override void EnableMotor(bool enable)
        {
            data[0] = 1; // manage module
            if (enable)
            {
                data[1] = 9; // enable motor
                log.Info(App.LoadString("HardwareProtocolCAN_EnableMotors"));
            }
            else
            {
                data[1] = 10; // disable motor
                log.Info(App.LoadString("HardwareProtocolCAN_DisableMotors"));
            }
            length = 2;

            for (int i = 0; i < nrOfAllModules; i++)
            {
                // Enabling or disabling the motors also drops all held digital outputs.
                dOutSoll[i] = 0;

                id = joints[i].messageID;
                HardwareInterface.Instance.WriteCAN(id, data, length, false);
                waitMS(2);
            }
        }

        /// <summary>
        /// Gibt an ob die Motoren enabled sind.
        /// </summary>
        /// <returns>true wenn Motoren enabled. sonst false.</returns>
        public override bool GetMotorEnabled()
        {
            bool motorEnabled = true;

            // With no joints configured, the loop below does nothing. Without this check the
            // method would report the motors as enabled.
            if (nrOfJoints == 0) // no robot
            {
                motorEnabled = false;
            }

            // Only joints and gripper joints count. I/O modules have no motor.
            for (int i = 0; i < nrOfJoints + nrOfGripperJoints; i++)
            {
                if (joints[i].motorEnabled != 1)
                {
                    motorEnabled = false;
                }
            }

            return motorEnabled;
        }

        private FilterAverage[] inputFilter = new FilterAverage[12];

        /// <summary>
        /// Sets the internal robot position. In
        /// this case we can go to block mode al the time
        /// and send set point for all axis
        /// </summary>
        /// <param name="rs">Value for all joints.</param>
        public override void SetJoints(RobotState rs)
        {
            if (!GetConnectionStatus())
            {
                return;
            }

            // This is set while GetWorkingHours or GetCalibData wait for a reply. Skipping the
            // cycle stops new status frames from replacing that reply as the last message.
            if (flagStopTransmittsion) // if we get data, we do not send another command
            {
                return; 
            }

            // The array is sized for every module, but only the joint entries are filled from the
            // robot state.
            double[] setValues = new double[nrOfAllModules];

            for (int i = 0; i < nrOfJoints; i++)
            {
                setValues[i] = inputFilter[i].GetNewAverage(rs.axis[i]);
            }

            try
            {
                double continousUsedValue = 0.0;
                string s = "";
                for (int i = 0; i < nrOfJoints; i++)
                {
                    continousUsedValue = setValues[i];

                    // Controlle over joint limits of the robot
                    if (continousUsedValue < joints[i].Min)
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCAN_JointMin"),
                            i, continousUsedValue, joints[i].Min);
                        continousUsedValue = joints[i].Min;
                    }
                    if (continousUsedValue > joints[i].Max)
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCAN_JointMax"),
                            i, continousUsedValue, joints[i].Max);
                        continousUsedValue = joints[i].Max;
                    }

                    // If any module is in error, each joint is told to hold its measured position.
                    // Once errors are reset, the joint then does not jump to a target that has
                    // moved on meanwhile.
                    if (!flagAllMotorsEnabled)
                    {
                        continousUsedValue = joints[i].Position;
                    }

                    // Backlash compensation runs only when the configured gear play is larger than
                    // 0.5 in magnitude.
                    if (flagAllMotorsEnabled && Math.Abs(joints[i].GearPlay) > 0.5) // movement mit backlash
                    {
                        // The direction of travel flips only after the target moves 0.1 past the
                        // last extremum. Small jitter around a turning point therefore does not
                        // toggle the compensation.
                        double hysterese = 0.1;

                        // The extremum and the direction are both kept per joint.
                        bool dir = joints[i].GearPlayDirection;

                        if (dir == false && continousUsedValue > joints[i].gearPlayExtremum + hysterese)
                        {
                            joints[i].GearPlayDirection = true;
                        }
                        else if (dir == true && continousUsedValue < joints[i].gearPlayExtremum - hysterese)
                        {
                            joints[i].GearPlayDirection = false;
                        }

                        if (joints[i].GearPlayDirection) // just increasing value
                        {
                            if (continousUsedValue > joints[i].gearPlayExtremum)
                            {
                                joints[i].gearPlayExtremum = continousUsedValue;
                            }
                            // The offset ramps toward +GearPlay by GearPlayInc each cycle instead
                            // of jumping. With GearPlay 2 and GearPlayInc 0.5, it takes 4 cycles
                            // to reach the full offset.
                            joints[i].GearPlayCurrent += joints[i].GearPlayInc;
                            if (joints[i].GearPlayCurrent > joints[i].GearPlay)
                            {
                                joints[i].GearPlayCurrent = joints[i].GearPlay;
                            }
                        }
                        else // just decreasing value
                        {
                            if (continousUsedValue < joints[i].gearPlayExtremum)
                            {
                                joints[i].gearPlayExtremum = continousUsedValue;
                            }
                            // When moving in the decreasing direction, the offset ramps down to
                            // -GearPlay in the same way.
                            joints[i].GearPlayCurrent -= joints[i].GearPlayInc;
                            if (joints[i].GearPlayCurrent < -joints[i].GearPlay)  // just decreasing value
                            {
                                joints[i].GearPlayCurrent = -joints[i].GearPlay;
                            }
                        }
                    }

                    // The set point is recorded before the backlash offset is added, so the offset
                    // appears only in the value sent on the bus.
                    joints[i].SetPointPosition = continousUsedValue;
                    joints[i].Mode = JointMode.Position;
                    continousUsedValue += joints[i].GearPlayCurrent;

                    id = joints[i].messageID;

                    data[0] = 4; // set position and velocity
                    // The velocity byte is centred on 128 and the set point is divided by 4 to fit
                    // in one byte.
                    data[1] = (byte)(joints[i].SetPointVelocity / 4 + 128);
                    // Degrees are converted to encoder counts and sent high byte first. For
                    // example, 10 deg with GearScale 65 and GearZero 32000 gives 32650, which is
                    // sent as bytes 127 and 138.
                    continousUsedValue = continousUsedValue * joints[i].GearScale + joints[i].GearZero;
                    data[2] = (byte)(continousUsedValue / 256);
                    data[3] = (byte)(continousUsedValue % 256);
                    data[4] = (byte)timeStamp;
                    // One running stamp, 0 to 99, is shared by every frame in the cycle, so
                    // consecutive frames carry consecutive stamps.
                    timeStamp = (timeStamp+1)%100;
                    // The held digital outputs travel with every position frame. This is how SetIO
                    // changes take effect when ContinuousDOut is set.
                    data[5] = (byte)(dOutSoll[i]);

                    length = 6;
                    HardwareInterface.Instance.WriteCAN(id, data, length, true);
                    // cycleGap is in ms and is converted to µs. It spaces the frames so slow
                    // modules are not overrun.
                    if (cycleGap > 0f)
                    {
                        waitUS((long)(1000f * cycleGap));
                    }
                }

                // I/O modules get no motion target, only the stamp and their held outputs.
                for (int i = nrOfJoints+nrOfGripperJoints; i < nrOfAllModules; i++)
                {
                    id = joints[i].messageID;

                    data[0] = 4; // set position and velocity
                    data[1] = 0;
                    data[2] = 0;
                    data[3] = 0;
                    data[4] = (byte)timeStamp;
                    timeStamp = (timeStamp + 1) % 100;
                    data[5] = (byte)dOutSoll[i];

                    length = 6;
                    HardwareInterface.Instance.WriteCAN(id, data, length, true);
                    if (cycleGap > 0f)
                    {
                        waitUS((long)(1000f * cycleGap));
                    }
                }

                s = "";
                // Replies are read from each module's CAN ID + 1 after all commands have gone out.
                // The values are the newest buffered ones, not necessarily answers to this cycle.
                for (int i = 0; i < nrOfAllModules; i++)
                {
                    int pos = 0;
                    int cur = 0;
                    int vel = 0;
                    byte dIn = 0;
                    Int64 time = 0;
                    int length = 0;
                    byte[] data = new byte[8];

                    HardwareInterface.Instance.GetLastMessage(joints[i].messageID + 1, ref data, ref length, ref time);

                    // check whether this message is older than 5 * cycle time
                    if (DateTime.Now.Ticks - time < cycleTimeInTics) // check for time to last message cycletimeintisc = 5* cycle
                    {
                        // error code
                        joints[i].errorCode = data[0];
                        // The decoded text goes into the module's own status string. The long text
                        // is discarded here.
                        DecodeErrorCode(joints[i].errorCode, ref s, ref joints[i].status);
                        if (joints[i].errorCode == 0)
                        {
                            joints[i].motorEnabled = 1;
                        }
                        else
                        {
                            joints[i].motorEnabled = 0;
                        }

                        // position
                        vel = data[1];
                        // Velocity comes back centred on 127. Commands are sent centred on 128.
                        vel = vel - 127;
                        pos = data[2] * 256 + data[3];
                        cur = data[4];
                        dIn = data[7];

                        // assumed that d_lag is disableded
                        joints[i].divValue = data[6];
                        if (joints[i].divValue > 128)
                        {
                            joints[i].divValue -= 256;
                        }

                        // This is the inverse of the send conversion: (32650 - 32000) / 65 = 10
                        // deg.
                        joints[i].Position = (pos - joints[i].GearZero) / joints[i].GearScale;
                        joints[i].Current = joints[i].CurrentScale * cur + joints[i].CurrentZero;
                        joints[i].Velocity = vel;
                        joints[i].DIn = dIn;

                        // Bit 7 of the input byte means the module asks for calibration.
                        if (dIn > 127)
                        {
                            joints[i].flagCalibRequest = true;
                        }
                        else
                        {
                            joints[i].flagCalibRequest = false;
                        }

                        // Bit 3 is the joint's zero or reference contact.
                        if ((dIn & 8) != 0) // axis zero contact
                        {
                            joints[i].zeroContact = true;
                        }
                        else
                        {
                            joints[i].zeroContact = false;
                        }

                        flagWroteErrorOnce = false;
                    }
                    else
                    {
                        // The interface state tells two cases apart. If the whole bus has failed,
                        // the code is 256. If the bus is fine and only this module is silent, the
                        // code is 512.
                        string state = HardwareInterface.Instance.GetState();
                        if (state != "ok")
                        {
                            joints[i].errorCode = 256; // bus dead
                            joints[i].motorEnabled = 0;
                            // The bus state is logged once per outage. Any good reply clears the
                            // flag again.
                            if (!flagWroteErrorOnce)
                            {
                                log.Debug(state);
                            }
                            flagWroteErrorOnce = true;
                        }
                        else
                        {
                            joints[i].errorCode = 512; // module dead
                            joints[i].motorEnabled = 0;
                        }
                    }
                }

                // Motion and outputs are allowed again only when no module reports an error.
                flagAllMotorsEnabled = true;
                for (int i = 0; i < nrOfAllModules; i++)
                {
                    if (joints[i].errorCode != 0)
                    {
                        flagAllMotorsEnabled = false;
                    }
                }

                // Only joint data is published. I/O module data stays in the joints array.
                for (int i = 0; i < nrOfJoints; i++)
                {
                    Blackboard.Instance.hwStatus.jointPosition[i] = joints[i].Position;
                    Blackboard.Instance.hwStatus.currents[i] = joints[i].Current;
                    Blackboard.Instance.hwStatus.divValues[i] = joints[i].divValue;
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        /// <summary>
        /// return information about zero contact from the last status message
        /// (no communication)
        /// </summary>
        /// <param name="j">joint nr</param>
        /// <returns>true if in contact</returns>
        public override bool GetZeroContact(int j)
        {
            // The index is checked before use, so out-of-range joints read as no contact.
            if (j < 0 || j >= nrOfJoints)
            {
                return false;
            }

            return joints[j].zeroContact;
        }

        /// <summary>
        /// Sets the velocity of all joints and
        /// reads back the status of the joints
        /// </summary>
        /// <param name="jointVelocities">Value for all joints.</param>
        public override void SetVelocity(double[] jointVelocities)
        {
            if (!GetConnectionStatus())
            {
                return;
            }

            if (flagStopTransmittsion) // if we get data, we do not send another command
            {
                return;
            }

            try
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    double continousUsedValue = jointVelocities[i];

                    // Controlle over joint limits of the robot
                    if (continousUsedValue > 125)
                    {
                        continousUsedValue = 125;
                    }
                    if (continousUsedValue < -125)
                    {
                        continousUsedValue = -125;
                    }

                    // A negative gear scale means the joint counts in reverse, so the speed
                    // direction is flipped to match.
                    if (joints[i].GearScale < 0)
                    {
                        continousUsedValue *= -1;
                    }

                    if (!flagAllMotorsEnabled)
                    {
                        continousUsedValue = 0;
                    }

                    joints[i].SetPointVelocity = continousUsedValue;
                    joints[i].Mode = JointMode.Velocity;

                    id = joints[i].messageID;

                    data[0] = 5; // set velocity
                    double totest = joints[i].SetPointVelocity;
                    double sign = Math.Sign(totest);
                    // The velocity is truncated toward zero before encoding. For example, -3.7
                    // becomes -3, which is sent as 125.
                    totest = Math.Floor(Math.Abs(totest));
                    totest *= sign;
                    data[1] = (byte)(totest + 128);
                    data[2] = (byte)timeStamp;
                    timeStamp = (timeStamp + 1) % 100;

                    length = 3;

                    HardwareInterface.Instance.WriteCAN(id, data, length, true);
                    if (cycleGap > 0f)
                    {
                        waitUS((long)(1000f * cycleGap));
                    }
                }

                // This log line reads joints 0 to 3, so it assumes at least four joints.
                log.DebugFormat(App.LoadString("HardwareProtocolCAN_Vel"),
                        joints[0].SetPointVelocity, joints[1].SetPointVelocity, joints[2].SetPointVelocity, joints[3].SetPointVelocity);

                string s;
                s = "";
                for (int i = 0; i < nrOfJoints; i++)
                {
                    int pos = 0;
                    int cur = 0;
                    int vel = 0;
                    byte dIn = 0;
                    Int64 time = 0;
                    int length = 0;
                    byte[] data = new byte[8];

                    // No age check is made here. The last buffered reply is decoded even if it is
                    // old.
                    HardwareInterface.Instance.GetLastMessage(joints[i].messageID + 1, ref data, ref length, ref time);

                    // error code
                    joints[i].errorCode = data[0];
                    DecodeErrorCode(joints[i].errorCode, ref s, ref joints[i].status);
                    if (joints[i].errorCode == 0)
                    {
                        joints[i].motorEnabled = 1;
                    }
                    else
                    {
                        joints[i].motorEnabled = 0;
                    }

                    // position
                    vel = data[1];
                    vel = vel - 127;
                    pos = data[2] * 256 + data[3];
                    // The current byte is scaled by 4 here and by 4.08 below. This scaling differs
                    // from the CurrentScale and CurrentZero used in SetJoints.
                    cur = data[4] * 4;
                    dIn = data[7];
                    // A byte of 255 means no supply voltage reading.
                    if (data[6] == 255)
                    {
                        supplyVoltage = 0.0;
                    }
                    else
                    {
                        supplyVoltage = svOffset + svFactor * data[6];
                    }

                    joints[i].Position = (pos - joints[i].GearZero) / joints[i].GearScale;
                    joints[i].Current = 4.08 * cur;
                    joints[i].Velocity = vel;
                    joints[i].DIn = dIn;

                    flagWroteErrorOnce = false;
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        /// <summary>
        /// Sets the current position of the joint as position 0 for this joint.
        /// </summary>
        /// <param name="joint">The joint number.</param>
        public override void SetToZeroPos(int joint)
        {
            if (!HardwareInterface.Instance.connected)
            {
                log.Info(App.LoadString("HardwareProtocolCAN_SetZeroNotConnected"));
                return;
            }

            if (joint >= nrOfJoints)
            {
                return;
            }

            id = joints[joint].messageID;

            data[0] = 1; // manage module
            // data[2] and data[3] are the offset argument of the set offset command.
            data[1] = 8; // set offset
            data[2] = (byte)(125);
            data[3] = 0;

            length = 4;
            // The frame is sent twice, 1 ms apart, so the module still gets it if one copy is
            // lost.
            HardwareInterface.Instance.WriteCAN(id, data, length, false);
            waitMS(1);
            HardwareInterface.Instance.WriteCAN(id, data, length, false);
            inputFilter[joint].ResetFilterToValue(0);

            log.InfoFormat(App.LoadString("HardwareProtocolCAN_SetZero"), joint);
        }

        /// <summary>
        /// Forces controller to evaluate calibration status of given joint 
        /// </summary>
        /// <param name="joint">The joint number.</param>
        public override void SetCalibrationFlag(int joint)
        {
            if (HardwareInterface.Instance == null || !HardwareInterface.Instance.connected)
            {
                log.Info(App.LoadString("HardwareProtocolCAN_RequestCalibNotConnected"));
                return;
            }

            if (joint >= nrOfJoints)
            {
                return;
            }

            id = joints[joint].messageID;

            data[0] = 1; // manage module
            data[1] = 11; // calibration command
            // data[2] is the argument of the calibration command.
            data[2] = (byte)(17);

            length = 3;
            HardwareInterface.Instance.WriteCAN(id, data, length, false);

            log.InfoFormat(App.LoadString("HardwareProtocolCAN_RequestCalib"), joint);
        }

        /// <summary>
        /// returns the current, not tare value of the servo motor torque.
        /// Units are amps.
        /// </summary>
        public override void GetMomentum(ref double[] momentumValues)
        {
            try
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    // If MomentumScale is near zero, the entry is left unchanged to avoid dividing
                    // by it.
                    if (joints[i].MomentumScale > 0.000001)
                    {
                        momentumValues[i] = joints[i].Momentum / joints[i].MomentumScale - joints[i].MomentumZero;
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        public override void GetVelocity(ref double[] velocityValues)
        {
            try
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    velocityValues[i] = joints[i].Velocity;
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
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
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        /// <summary>
        /// returns the current internal degree of this joint.
        /// </summary>
        public override void GetJoints(ref double[] jointValues)
        {
            try
            {
                for (int i = 0; i < nrOfJoints; i++)
                {
                    jointValues[i] = joints[i].Position;
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        /// <summary>
        /// Gets the frequency.
        /// </summary>
        /// <returns>System frequency.</returns>
        public override double GetFrequency()
        {
            if (HardwareInterface.Instance != null && HardwareInterface.Instance.connected)
            {
                return frequency;
            }

            return 0;
        }

        /// <summary>
        /// Connected with embedded controller?
        /// </summary>
        /// <returns>Is connected.</returns>
        public override bool GetConnectionStatus()
        {
            return HardwareInterface.instance != null && HardwareInterface.Instance.connected;
        }

        /// <summary>
        /// Sets the given pin to the given status. For canbus
        /// access, we write this to the given module.
        /// the canbus id is extracted from the joint number in the system
        /// </summary>
        /// <param name="joint">joint number in system of the module</param>
        /// <param name="which">which digital io port of 0-3</param>
        /// <param name="state">state</param>
        public override void SetIO(int joint, int which, bool state)
        {
            if (!GetConnectionStatus())
            {
                return;
            }

            if(!flagAllMotorsEnabled)
            {
                return;
            }

            // In continuous mode, only the held output bits are updated. Bits 1, 2, 4 and 8 match
            // outputs 0 to 3, and they are sent in the next SetJoints frame. Values of which
            // outside 0 to 3 are ignored.
            if (flagDOutInPosCmd)
            {
                switch (which)
                {
                    case 0:
                        if (state)
                        {
                            dOutSoll[joint] |= 1;
                        }
                        else
                        {
                            dOutSoll[joint] &= ~1;
                        }
                        break;
                    case 1:
                        if (state)
                        {
                            dOutSoll[joint] |= 2;
                        }
                        else
                        {
                            dOutSoll[joint] &= ~2;
                        }
                        break;
                    case 2:
                        if (state)
                        {
                            dOutSoll[joint] |= 4;
                        }
                        else
                        {
                            dOutSoll[joint] &= ~4;
                        }
                        break;
                    case 3:
                        if (state)
                        {
                            dOutSoll[joint] |= 8;
                        }
                        else
                        {
                            dOutSoll[joint] &= ~8;
                        }
                        break;
                }
                return;
            }

            // Otherwise a direct management frame is sent, using command codes 32 to 35 for
            // outputs 0 to 3.
            id = joints[joint].messageID;

            data[0] = 1; // manage module
            if (which == 0)
            {
                data[1] = 32; // set dout 0
            }
            else if (which == 1)
            {
                data[1] = 33; // set dout 1
            }
            else if (which == 2)
            {
                data[1] = 34; // set dout 2
            }
            else if (which == 3)
            {
                data[1] = 35; // set dout 3
            }
            else
            {
                log.Error(App.LoadString("HardwareProtocolCAN_WrongID"));
                return;
            }

            if (state)
            {
                data[2] = (byte)1;
            }
            else
            {
                data[2] = (byte)0;
            }

            length = 3;

            // The output frame is sent three times, 1 ms apart, so one lost frame does not leave
            // the output in the wrong state.
            HardwareInterface.Instance.WriteCAN(id, data, length, false);
            waitMS(1);
            HardwareInterface.Instance.WriteCAN(id, data, length, false);
            waitMS(1);
            HardwareInterface.Instance.WriteCAN(id, data, length, false);
        }

        /// <summary>
        /// Sets output which of DIN rail module moduleNr, whose slot follows the joints and gripper
        /// joints, as SetIO does for a joint module.
        /// </summary>
        public override void SetRailIO(int moduleNr, int which, bool state)
        {
            SetIO(nrOfJoints + nrOfGripperJoints + moduleNr, which, state);
        }

        /// <summary>
        /// This reads tuning values from a text file and writes them to every joint. Each line has
        /// the form "joint name value", separated by spaces, and lines starting with ';' are
        /// comments. Values are parsed with the invariant culture.
        /// </summary>
        public override void SetAllData(string file)
        {
            StreamReader sr;
            String line = "";
            // There is one row per joint (at least 4) and 12 parameters. Column order: PosP, PosI,
            // PosD, PosAWU, VelP, VelI, VelD, VelAWU, MaxLag, MaxLagVel, MissedCom, Current.
            // Parameters not in the file stay 0.
            double[,] data = new double[Math.Max(4, nrOfJoints), 12];
            var splits = new string[3];
            int jn = 0;
            double val = 0.0;

            try
            {
                sr = File.OpenText(file);
                line = sr.ReadLine();
                while (line != null)
                {
                    // An empty line throws here. That, any bad number, or a joint index outside
                    // the table ends in the catch, and nothing is sent.
                    if (line[0] == ';') // comment
                    {
                        line = sr.ReadLine();
                        continue;
                    }
                    splits = line.Split(' ');
                    jn = int.Parse(splits[0]);
                    val = double.Parse(splits[2], CultureInfo.InvariantCulture);
                    if (splits[1] == "PosP")
                    {
                        data[jn, 0] = val;
                    };
                    if (splits[1] == "PosI")
                    {
                        data[jn, 1] = val;
                    };
                    if (splits[1] == "PosD")
                    {
                        data[jn, 2] = val;
                    };
                    if (splits[1] == "PosAWU")
                    {
                        data[jn, 3] = val;
                    };
                    if (splits[1] == "VelP")
                    {
                        data[jn, 4] = val;
                    };
                    if (splits[1] == "VelI")
                    {
                        data[jn, 5] = val;
                    };
                    if (splits[1] == "VelD")
                    {
                        data[jn, 6] = val;
                    };
                    if (splits[1] == "VelAWU")
                    {
                        data[jn, 7] = val;
                    };
                    if (splits[1] == "MaxLag")
                    {
                        data[jn, 8] = val;
                    };
                    if (splits[1] == "MaxLagVel")
                    {
                        data[jn, 9] = val;
                    };
                    if (splits[1] == "MissedCom")
                    {
                        data[jn, 10] = val;
                    };
                    if (splits[1] == "Current")
                    {
                        data[jn, 11] = val;
                    };
                    line = sr.ReadLine();
                }
                log.Debug(App.LoadString("HardwareProtocolCAN_FileRead"));
            }
            catch (Exception)
            {
                return;
            }

            if (!GetConnectionStatus())
            {
                log.Info(App.LoadString("HardwareProtocolCAN_SetParameterNotConnected"));
                return;
            }

            // Limits are sent before gains. There is a 100 ms pause after every write, so one full
            // joint takes about 1.2 s.
            for (int j = 0; j < nrOfJoints; j++)
            {
                // The int overloads truncate the limit values. The gains use the double overload,
                // which checks their ranges.
                SetConfiguration(j, 1, (int)data[j, 10]); // MaxMissedCom
                waitMS(100);
                SetConfiguration(j, 2, (int)data[j, 8]); // Lag
                waitMS(100);
                SetConfiguration(j, 4, (int)data[j, 9]); // Lag Vel
                waitMS(100);
                SetConfiguration(j, 3, (int)data[j, 11]); // Current
                waitMS(100);
                SetConfiguration(j, 40, data[j, 0]); // PosP
                waitMS(100);
                SetConfiguration(j, 41, data[j, 1]); // PosI
                waitMS(100);
                SetConfiguration(j, 42, data[j, 2]); // PosD
                waitMS(100);
                SetConfiguration(j, 43, data[j, 3]); // AWU
                waitMS(100);
                SetConfiguration(j, 44, data[j, 4]); // VelP
                waitMS(100);
                SetConfiguration(j, 45, data[j, 5]); // VelI
                waitMS(100);
                SetConfiguration(j, 46, data[j, 6]); // VelD
                waitMS(100);
                SetConfiguration(j, 47, data[j, 7]); // AWU
                waitMS(100);
            }
            log.Debug(App.LoadString("HardwareProtocolCAN_SetParameter"));
        }

        /// <summary>
        /// set a int configuration for joint 'joint'.
        /// int can be acces as 'which' and value as 'value'.
        /// </summary>
        /// <param name="joint">joint nr</param>
        /// <param name="which">joint parameter: 1 -> max com fault, 2-> max position lag, 3 -> max Current, 4 -> max velocity lag</param>
        /// <param name="value">value - min max values are checked on embedded controller</param>
        public override void SetConfiguration(int joint, int which, int value)
        {
            if (!GetConnectionStatus())
            {
                return;
            }

            string s = "";


            id = joints[joint].messageID;

            data[0] = 2; // config
            switch (which)
            {
                case 1:
                    data[1] = 48; // set max missed com
                    // Limits are clamped to the range the two-byte field can carry and the module
                    // accepts. Values are sent high byte first.
                    value = Math.Max(0, Math.Min(5000, value));
                    data[2] = (byte)(value / 256);
                    data[3] = (byte)(value % 256);
                    s = "Max Missed Com set to ";
                    break;
                case 2:
                    data[1] = 49; // set max lag
                    value = Math.Max(0, Math.Min(30000, value));
                    data[2] = (byte)(value / 256);
                    data[3] = (byte)(value % 256);
                    s = "Max Lag set to ";
                    break;
                case 3:
                    data[1] = 50; // set max current
                    if (value < 0)
                    {
                        value = 0;
                    }
                    if (value > 1023)
                    {
                        value = 1023;
                    }
                    // Current is sent in steps of 4, so 1023 becomes 255. GetConfiguration
                    // multiplies by 4 again, so a read back gives 1020.
                    data[2] = (byte)(value / 4);
                    data[3] = 0;
                    s = "Max Current set to ";
                    break;
                case 4:
                    data[1] = 51; // set max lag velocity
                    if (value < 0)
                    {
                        value = 0;
                    }
                    if (value > 1023)
                    {
                        value = 1023;
                    }
                    data[2] = (byte)(value / 256);
                    data[3] = (byte)(value % 256);
                    s = "Max Lag Vel set to ";
                    break;
            }

            length = 4;
            HardwareInterface.Instance.WriteCAN(id, data, length, false);
            // The logged value is the clamped one, not the value requested.
            s += value.ToString();
            log.InfoFormat(s);
        }

        /// <summary>
        /// set a float configuration for joint 'joint'.
        /// float can be acces as 'which' and value as 'value'.
        /// </summary>
        /// <param name="joint">joint nr</param>
        /// <param name="which">40-47 -> PID with AWU for position and velocity, 97 -> Current Offset</param>
        /// <param name="value">value - min max values are checked on embedded controller</param>
        public override void SetConfiguration(int joint, int which, double value)
        {
            if (!GetConnectionStatus())
            {
                return;
            }

            string s = "";

            id = joints[joint].messageID;
            data[0] = 2; // config
            int ivalue = 0;

            switch (which)
            {
                case (40): // position controller
                    data[1] = 64;
                    // Gains out of range are rejected, not clamped, and nothing is sent. P and D
                    // are sent as value × 1000, so 50 gives 50000, which fits in 16 bits.
                    if (value < 0 || value > 50)
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCAN_InvalidParameter"));
                        return;
                    }
                    // For example, 1.25 becomes 1250, sent as bytes 4 and 226. Digits past 0.001
                    // are truncated, and the log shows the truncated value.
                    ivalue = (int)(value * 1000);
                    data[2] = (byte)(ivalue / 256);
                    data[3] = (byte)(ivalue % 256);
                    s = App.LoadString("HardwareProtocolCAN_ParameterSet") + (ivalue / 1000.0);
                    break;
                case (41):
                    data[1] = 65;
                    if (value < 0 || value > 5)
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCAN_InvalidParameter2"));
                        return;
                    }
                    ivalue = (int)(value * 10000);
                    data[2] = (byte)(ivalue / 256);
                    data[3] = (byte)(ivalue % 256);
                    s = App.LoadString("HardwareProtocolCAN_ParameterSet2") + (ivalue / 10000.0);
                    break;
                case (42):
                    data[1] = 66;
                    if (value < 0 || value > 50)
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCAN_InvalidParameter3"));
                        return;
                    }
                    ivalue = (int)(value * 1000);
                    data[2] = (byte)(ivalue / 256);
                    data[3] = (byte)(ivalue % 256);
                    s = App.LoadString("HardwareProtocolCAN_ParameterSet3") + (ivalue / 1000.0);
                    break;
                case (43):
                    data[1] = 67;
                    if (value < 0 || value > 255)
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCAN_InvalidParameter4"));
                        return;
                    }
                    // Anti-windup is a whole number 0 to 255 sent in one byte. The fraction is
                    // dropped.
                    ivalue = (int)(value);
                    data[2] = (byte)ivalue;
                    s = App.LoadString("HardwareProtocolCAN_ParameterSet4") + ivalue;
                    break;
                    
                case (44): // velocity controller
                    data[1] = 68;
                    if (value < 0 || value > 50)
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCAN_InvalidParameter5"));
                        return;
                    }
                    ivalue = (int)(value * 1000);
                    data[2] = (byte)(ivalue / 256);
                    data[3] = (byte)(ivalue % 256);
                    s = App.LoadString("HardwareProtocolCAN_ParameterSet5") + (ivalue / 1000.0);
                    break;
                case (45):
                    data[1] = 69;
                    if (value < 0 || value > 5)
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCAN_InvalidParameter6"));
                        return;
                    }
                    ivalue = (int)(value * 10000);
                    data[2] = (byte)(ivalue / 256);
                    data[3] = (byte)(ivalue % 256);
                    s = App.LoadString("HardwareProtocolCAN_ParameterSet6") + (ivalue / 10000.0);
                    break;
                case (46):
                    data[1] = 70;
                    if (value < 0 || value > 50)
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCAN_InvalidParameter7"));
                        return;
                    }
                    ivalue = (int)(value * 1000);
                    data[2] = (byte)(ivalue / 256);
                    data[3] = (byte)(ivalue % 256);
                    s = App.LoadString("HardwareProtocolCAN_ParameterSet7") + (ivalue / 1000.0);
                    break;
                case (47):
                    data[1] = 71;
                    if (value < 0 || value > 255)
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCAN_InvalidParameter8"));
                        return;
                    }
                    ivalue = (int)(value);
                    data[2] = (byte)ivalue;
                    s = App.LoadString("HardwareProtocolCAN_ParameterSet8") + ivalue;
                    break;

                case 97:
                    data[1] = 97; // set current offset
                    // The current offset is a signed value of up to ±32000, sent as two bytes.
                    if (value < -32000 || value > 32000)
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCAN_InvalidParameter9"));
                        return;
                    }
                    ivalue = (int)(value);
                    data[2] = (byte)((ivalue >> 8) & 0xFF);
                    data[3] = (byte)(ivalue & 0xFF);
                    s = App.LoadString("HardwareProtocolCAN_ParameterSet9") + ivalue;
                    break;
            }

            length = 4;
            HardwareInterface.Instance.WriteCAN(id, data, length, false);
            log.InfoFormat(s);
        }

        /// <summary>
        /// get the P, I, D values for the given joint for position control.
        /// </summary>
        /// <param name="joint">joint nr</param>
        /// <param name="P">P value</param>
        /// <param name="I">I value</param>
        /// <param name="D">D value</param>
        /// <param name="AntiWindUp">A value</param>
        /// <returns>true for success</returns>
        public override bool GetConfigurationPosCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp)
        {
            if (!GetConnectionStatus())
            {
                return false;
            }

            // The receive buffer is flushed first, so the last message read afterwards is the
            // reply to this request and not an older status frame.
            HardwareInterface.Instance.Flush();
            id = joints[joint].messageID;

            data[0] = 3; // eval
            data[1] = 81; // position config
            length = 3;

            HardwareInterface.Instance.WriteCAN(id, data, length, true);
            waitMS(20);
            // The module answers on ID + 1. The reply is valid only if its first byte echoes the
            // requested code.
            HardwareInterface.Instance.GetLastMessage(++id, ref data, ref length, ref time);

            if (id == joints[joint].messageID + 1 && data[0] == 81)
            {
                P = 0.001 * (float)(data[1] * 256 + data[2]);
                I = 0.0001 * (float)(data[3] * 256 + data[4]);
                D = 0.001 * (float)(data[5] * 256 + data[6]);
                AntiWindUp = (float)(data[7]);

                log.DebugFormat(App.LoadString("HardwareProtocolCAN_GetConfig"), P, I, D, AntiWindUp);
                return true;
            }

            log.ErrorFormat(App.LoadString("HardwareProtocolCAN_GetConfigError"));
            return false;
        }

        /// <summary>
        /// get the P, I, D values for the given joint for velocity control.
        /// </summary>
        /// <param name="joint">joint nr</param>
        /// <param name="P">P value</param>
        /// <param name="I">I value</param>
        /// <param name="D">D value</param>
        /// <param name="AntiWindUp">A value</param>
        /// <returns>true for success</returns>
        public override bool GetConfigurationVelCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp)
        {
            if (!GetConnectionStatus())
            {
                return false;
            }

            HardwareInterface.Instance.Flush();
            id = joints[joint].messageID;

            data[0] = 3; // eval
            data[1] = 82; // velocity config
            length = 3;

            HardwareInterface.Instance.WriteCAN(id, data, length, true);
            waitMS(20);
            HardwareInterface.Instance.GetLastMessage(++id, ref data, ref length, ref time);
            if (id == joints[joint].messageID + 1 && data[0] == 82)
            {
                P = 0.001 * (float)(data[1] * 256 + data[2]);
                I = 0.0001 * (float)(data[3] * 256 + data[4]);
                D = 0.001 * (float)(data[5] * 256 + data[6]);
                AntiWindUp = (float)(data[7]);

                log.DebugFormat(App.LoadString("HardwareProtocolCAN_GetConfig2"), P, I, D, AntiWindUp);
                return true;
            }

            log.ErrorFormat(App.LoadString("HardwareProtocolCAN_GetConfigError2"));
            return false;
        }

        /// <summary>
        /// get the max talues for the given joint.
        /// </summary>
        /// <param name="joint">joint nr</param>
        /// <param name="maxCom">MaxCom Value</param>
        /// <param name="maxLag">MaxLag Value</param>
        /// <param name="maxLagVel">MaxLagVel Value</param>
        /// <param name="maxCurrent">MaxCurrent Value</param>
        /// <returns>true for success</returns>
        public override bool GetConfiguration(int joint, ref int maxCom, ref int maxLag, ref int maxLagVel, ref int maxCurrent)
        {
            if (!GetConnectionStatus())
            {
                return false;
            }

            HardwareInterface.Instance.Flush();
            id = joints[joint].messageID;

            data[0] = 3; // eval
            data[1] = 80; // max config
            length = 2;

            HardwareInterface.Instance.WriteCAN(id, data, length, true);
            waitMS(20);
            HardwareInterface.Instance.GetLastMessage(++id, ref data, ref length, ref time);

            if (id == joints[joint].messageID + 1 && data[0] == 80)
            {
                maxCom = data[1] * 256 + data[2];
                maxLag = data[3] * 256 + data[4];
                // Max current is carried in steps of 4, matching the divide by 4 when it is set.
                maxCurrent = data[5] * 4;
                maxLagVel = data[6] * 256 + data[7];

                log.DebugFormat(App.LoadString("HardwareProtocolCAN_GetConfig3"),
                    maxCom, maxLag, maxLagVel, maxCurrent);
                return true;
            }

            log.ErrorFormat(App.LoadString("HardwareProtocolCAN_GetConfigError3"));
            return false;
        }

        /// <summary>
        /// get the nr of hours the motor has been operated.
        /// </summary>
        /// <param name="joint">joint nr</param>
        /// <param name="hours">nr of hours</param>
        /// <param name="minutes">nr of minutes</param>
        /// <param name="seconds">nr of secons</param>
        /// <param name="version1">version high</param>
        /// <param name="version2">version low</param>
        /// <returns>true for success</returns>
        public override bool GetWorkingHours(int joint, ref int hours, ref int minutes, ref int seconds, ref int version1, ref int version2)
        {
            if (!GetConnectionStatus())
            {
                return false;
            }

            if (joint > nrOfJoints - 1)
            {
                return false;
            }

            // Cyclic commands are paused so the reply is not replaced by status frames. The flag
            // is cleared on both the success and the failure path.
            flagStopTransmittsion = true;

            // This wait lets a cycle already under way finish before the flush.
            waitMS(10);

            HardwareInterface.Instance.Flush();
            id = joints[joint].messageID;

            data[0] = 3; // eval
            data[1] = 84; // working hours
            length = 2;

            HardwareInterface.Instance.WriteCAN(id, data, length, true);
            waitMS(10);
            HardwareInterface.Instance.GetLastMessage(++id, ref data, ref length, ref time);

            if (id == joints[joint].messageID + 1 && data[0] == 84)
            {
                hours = data[1] * 256 + data[2];
                minutes = data[3];
                seconds = data[4];
                version1 = data[5];
                version2 = data[6];

                log.DebugFormat(App.LoadString("HardwareProtocolCAN_GetWorkingHours"), hours, minutes, seconds);
                log.DebugFormat(App.LoadString("HardwareProtocolCAN_Firmware"), version1, version2);
                flagStopTransmittsion = false;

                return true;
            }

            log.ErrorFormat(App.LoadString("HardwareProtocolCAN_GetWorkingHoursError"));
            flagStopTransmittsion = false;
            return false;
        }

        /// <summary>
        /// get the calibration information of this  joint.
        /// </summary>
        /// <param name="joint">joint nr</param>
        /// <param name="flag">reference switch connect flag=1 else 0</param>
        /// <param name="offset">offset of value 0 between reference marks</param>
        /// <returns>true for success</returns>
        public override bool GetCalibData(int joint, ref int flag, ref int offset)
        {
            if (!GetConnectionStatus())
            {
                return false;
            }

            if (joint > nrOfJoints - 1)
            {
                return false;
            }

            // This pauses cyclic traffic the same way as in GetWorkingHours.
            flagStopTransmittsion = true;
            waitMS(10);

            HardwareInterface.Instance.Flush();
            id = joints[joint].messageID;

            data[0] = 3; // eval
            data[1] = 88; // calibration data
            length = 2;

            HardwareInterface.Instance.WriteCAN(id, data, length, false);
            waitMS(20);
            HardwareInterface.Instance.GetLastMessage(++id, ref data, ref length, ref time);

            if (id == joints[joint].messageID + 1 && data[0] == 88)
            {
                // The offset arrives high byte first in bytes 2 and 3. Byte 1 carries the
                // reference switch flag.
                offset = data[2] * 256 + data[3];
                flag = data[1];

                log.DebugFormat(App.LoadString("HardwareProtocolCAN_GetCalibData"), flag, offset);
                flagStopTransmittsion = false;

                return true;
            }

            log.ErrorFormat(App.LoadString("HardwareProtocolCAN_GetCalibDataError"));
            flagStopTransmittsion = false;
            return false;
        }

        public override void ChangeCANID(int joint, byte id)
        {
            // Only the stored ID changes. The replies for this joint are then read from the new ID
            // + 1.
            if (HardwareInterface.Instance.connected)
            {
                joints[joint].messageID = id;
            }
        }

        public override void GetDigitalIO(int module, ref int DInBase)
        {
            // The module index is not range-checked. Only the case with no joints configured is
            // guarded.
            if (nrOfJoints > 0)
            {
                DInBase = joints[module].DIn;
            }
        }

        /// <summary>
        /// returns digital inputs of supplementary modules (not included in robot data sets)
        /// </summary>
        /// <param name="status">error status of module</param>
        /// <param name="dIn">array of digital inputs</param>
        /// <returns>-1 if module is not existing</returns>
        public override int GetRailDIOStatus(int moduleNr, ref string status, ref bool[] dIn)
        {
            if (moduleNr > nrOfDIOModules)
            {
                return -1;
            }
            // Rail modules follow the joints and gripper joints in the joints array.
            int pos = nrOfJoints + nrOfGripperJoints + moduleNr;
            status = joints[pos].status;

            // Bits 0 to 6 of the module input byte map to dIn[0] to dIn[6]. The caller's array
            // needs at least 7 entries.
            if ((joints[pos].DIn & 0x01) > 0) {
                dIn[0] = true;  // touch signal 1 (above) of top upper sensor field
            }
            else
            {
                dIn[0] = false;
            }

            if ((joints[pos].DIn & 0x02) > 0) {
                dIn[1] = true;  // touch signal 2 (beneath) of top upper sensor field
            }
            else
            {
                dIn[1] = false;
            }

            if ((joints[pos].DIn & 0x04) > 0) {
                dIn[2] = true;  // touch signal 1 (above) of top lower sensor field
            }
            else
            {
                dIn[2] = false;
            }

            if ((joints[pos].DIn & 0x08) > 0) {
                dIn[3] = true;  // touch signal 2 (beneath) of top lower sensor field
            }
            else
            {
                dIn[3] = false;
            }

            if ((joints[pos].DIn & 0x10) > 0) {
                dIn[4] = true;  // D-Sub9 pin 4
            } 
            else {
                dIn[4] = false;
            }

            if ((joints[pos].DIn & 0x20) > 0) {
                dIn[5] = true;  // D-Sub9 pin 9
            }
            else
            {
                dIn[5] = false;
            }

            if ((joints[pos].DIn & 0x40) > 0)
            {
                dIn[6] = true;  // dead man switch 
            }
            else {
                dIn[6] = false;
            }
            return 0;
        }

        public override bool GetCalibFlag(int nr)
        {
            // Out-of-range joints read as no calibration request.
            if (nr < 0 || nr >= nrOfJoints)
            {
                return false;
            }
            return joints[nr].flagCalibRequest;
        }
    }

}
