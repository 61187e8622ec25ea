using DataTypes;
using log4net;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace Hardware
{
    /// <summary>
    /// Base of the robot protocols. A protocol is created with Parse from the robot file's
    /// BusConfiguration Protocol name, gets its kinematic in rk, is set up with Init and then
    /// connected. It keeps the joint data of every module in joints: arm joints first, then the
    /// gripper joints, external joints, platform joints and digital I/O modules.
    /// Protocols that talk to the CAN modules of the own firmware use the CAN helpers below
    /// (commands go to the module's CAN id, its answers come back on id + 1).
    /// </summary>
    public abstract class HardwareProtocol
    {
        private static readonly ILog logBase = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region factory

        /// <summary>
        /// Creates the protocol named in the robot file's BusConfiguration Protocol attribute. The
        /// names are the protocols' ProtocolName ("CAN" is also called "CPRCAN", the default) or,
        /// for protocols without one, the class name with or without the "HardwareProtocol"
        /// prefix. Case is ignored. An unknown name throws.
        /// </summary>
        public static HardwareProtocol Parse(string name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            if (n.StartsWith("hardware."))
                n = n.Substring("hardware.".Length);
            if (n.StartsWith("hardwareprotocol") && n.Length > "hardwareprotocol".Length)
                n = n.Substring("hardwareprotocol".Length);

            switch (n)
            {
                case "":
                case "cprcan":
                case "can":
                    return new HardwareProtocolCAN();
                case "canopenschunk":
                    return new HardwareProtocolCANopenSchunk();
                case "herkulex":
                    return new HardwareProtocolHerkuleX();
                case "lynx motion":
                case "lynxmotion":
                    return new HardwareProtocolLynxmotion();
                case "smart":
                    return new HardwareProtocolSmart();
                case "irsv":
                case "rsv":
                    return new HardwareProtocolRSV();
                case "robotisv2":
                    return new HardwareProtocolRobotisV2();
                case "haddington dynamics":
                case "haddingtondynamics":
                    return new HardwareProtocolHaddingtonDynamics();
                case "pokeyseth":
                    return new HardwareProtocolPoKeysEth();
                case "ethmotioncontrol":
                    return new HardwareProtocolEthMotionControl();
                case "step/dir":
                case "stepdir":
                    return new PkgHardware.HardwareProtocolStepDir();
                case "odrive":
                    return new PkgHardware.HardwareProtocolODrive();
                case "trinamic":
                    return new PkgHardware.HardwareProtocolTrinamic();
                case "cri":
                case "criclient":
                    return new HardwareProtocolCRIClient();
                default:
                    throw new ArgumentException("Unknown hardware protocol: " + name);
            }
        }

        #endregion

        #region fields used by the protocols and from outside

        /// <summary>
        /// Name shown for the protocol; the class name unless the protocol gives its own.
        /// </summary>
        public virtual string ProtocolName
        {
            get { return GetType().Name; }
        }

        /// <summary>
        /// The kinematic of the robot this protocol drives.
        /// </summary>
        public Kinematic.RobotKinematic rk;

        public int nrOfJoints = 0;
        public int nrOfGripperJoints = 0;
        public int nrOfExternalJoints = 0;
        public int nrOfPlatformJoints = 0;
        public int nrOfDIOModules = 0;
        public int nrOfAllModules = 0;

        /// <summary>
        /// Joint data of all modules: arm, gripper, external and platform joints, then the I/O
        /// modules.
        /// </summary>
        public JointData[] joints = new JointData[0];

        public float[] gearRatio = new float[0];
        public int[] gearZero = new int[0];

        /// <summary>
        /// Pause in ms between the frames of one cycle (0: none).
        /// </summary>
        public float cycleGap = 0f;

        /// <summary>
        /// Supply voltage in V, computed from the raw module byte as svOffset + svFactor * raw.
        /// </summary>
        public double supplyVoltage = 0.0;
        public double svOffset = 0.0;
        public double svFactor = 0.25;

        /// <summary>
        /// Set points of the DIN rail digital outputs, one byte per module.
        /// </summary>
        public int[] dOutSollRail = new int[16];

        protected string RobotName = "";
        protected string RobotType = "";

        /// <summary>
        /// The bus link of protocols that own one.
        /// </summary>
        protected HardwareInterface hwInterface;

        /// <summary>
        /// The tool (gripper) attached to the robot.
        /// </summary>
        public Kinematic.ToolOffset ToolLink;

        /// <summary>
        /// Older name of ToolLink.
        /// </summary>
        protected Kinematic.ToolOffset toolLink
        {
            get { return ToolLink; }
            set { ToolLink = value; }
        }

        /// <summary>
        /// Force torque sensor on the bus, if any.
        /// </summary>
        protected FTSensor_SchunkFTL115 ftSensor = null;

        /// <summary>
        /// True when the whole robot counts as referenced (absolute drives).
        /// </summary>
        public bool flagReferenced = false;

        /// <summary>
        /// True when the robot is driven by a remote controller.
        /// </summary>
        public bool flagIsRemote = false;

        public bool IsRemote
        {
            get { return flagIsRemote; }
        }

        /// <summary>
        /// True when the robot must be referenced before it may move.
        /// </summary>
        public virtual bool ReferencingIsMandatory
        {
            get { return false; }
        }

        /// <summary>
        /// Referenced flag of each joint (at least nine entries).
        /// </summary>
        public virtual bool[] flagJointReferenced
        {
            get
            {
                int n = joints == null ? 0 : joints.Length;
                bool[] res = new bool[Math.Max(Kinematic.RobotKinematic.MAX_AXIS, n)];
                for (int i = 0; i < res.Length; i++)
                    res[i] = flagReferenced || (i < n && joints[i].flagReferenced);
                return res;
            }
        }

        /// <summary>
        /// True when every arm, gripper and external joint is referenced.
        /// </summary>
        public virtual bool IsFullyReferenced
        {
            get
            {
                if (flagReferenced)
                    return true;
                if (joints == null)
                    return false;
                int n = Math.Min(joints.Length, nrOfJoints + nrOfGripperJoints + nrOfExternalJoints);
                for (int i = 0; i < n; i++)
                {
                    if (joints[i].typeOfJoint == JointTypes.servoDrive && !joints[i].flagReferenced)
                        return false;
                }
                return true;
            }
        }

        #endregion

        #region set up

        public virtual void Init(string name, string type, string filename)
        {
            RobotName = name;
            RobotType = type;
        }

        public virtual void InitTool()
        {
        }

        public virtual void InitDIOModules(int id)
        {
        }

        public virtual void GetDIOModules(out byte[] ids)
        {
            ids = new byte[0];
        }

        public virtual void SetDIOModules(byte[] ids)
        {
        }

        public virtual void InitFTSensor(string type, double distTZ, double offsetRZ, string fn, int operationTime, double scaleTrans, double scaleRot)
        {
        }

        public virtual void InitPlatform(int cnt, int[] ids, bool flagVelMode, double[] gearScales, double tempScale, double tempZero)
        {
        }

        #endregion

        #region connection

        public virtual void Connect()
        {
        }

        public virtual void Disconnect(bool bJoin)
        {
        }

        public void Disconnect()
        {
            Disconnect(true);
        }

        public virtual bool GetConnectionStatus()
        {
            return false;
        }

        public virtual double GetFrequency()
        {
            return 0.0;
        }

        /// <summary>
        /// Restarts the modules: the link is closed and opened again, which makes the modules
        /// start over with their configuration.
        /// </summary>
        public virtual void RestartModules()
        {
            logBase.InfoFormat("Restarting modules of {0}", ProtocolName);
            Disconnect(true);
            WaitMS(500);
            Connect();
        }

        #endregion

        #region errors and motors

        /// <summary>
        /// Short error text: the short form of GetError(ref, ref).
        /// </summary>
        public virtual string GetErrorShort()
        {
            string ec = "";
            string ecs = "";
            GetError(ref ec, ref ecs);
            return ecs;
        }

        /// <summary>
        /// Long error text: the long form of GetError(ref, ref).
        /// </summary>
        public virtual string GetError()
        {
            string ec = "";
            string ecs = "";
            GetError(ref ec, ref ecs);
            return ec;
        }

        public virtual void GetError(ref string ec, ref string ecs)
        {
            if (GetConnectionStatus())
            {
                ec = "Status: no error";
                ecs = "No Error";
            }
            else
            {
                ec = "Status: not connected";
                ecs = "Not Connected";
            }
        }

        public virtual void GetError(ref string[] jointErrors)
        {
            string status = GetErrorShort();
            for (int i = 0; jointErrors != null && i < jointErrors.Length && i < nrOfAllModules; i++)
                jointErrors[i] = status;
        }

        public virtual void GetError(ref int[] jointErrorCodes)
        {
            for (int i = 0; jointErrorCodes != null && joints != null && i < jointErrorCodes.Length && i < joints.Length; i++)
                jointErrorCodes[i] = joints[i].errorCode;
        }

        public virtual void ResetError()
        {
        }

        public virtual void EnableMotor(bool enable)
        {
        }

        public virtual bool GetMotorEnabled()
        {
            return false;
        }

        #endregion

        #region joints

        public virtual void SetJoints(RobotState rs)
        {
        }

        public virtual void SetVelocity(double[] jointVelocities)
        {
        }

        public virtual void SetToZeroPos(int joint)
        {
        }

        public virtual void SetCalibrationFlag(int joint)
        {
        }

        public virtual void GetJoints(ref double[] jointValues)
        {
            for (int i = 0; joints != null && jointValues != null && i < joints.Length && i < jointValues.Length; i++)
                jointValues[i] = joints[i].Position;
        }

        public virtual void GetGripperPos(ref double[] gripperValues)
        {
        }

        public virtual void GetJointsPlatform(ref double[] platformValues)
        {
        }

        public virtual void GetMomentum(ref double[] momentumValues)
        {
        }

        public virtual void GetVelocity(ref double[] velocityValues)
        {
        }

        public virtual void GetCurrent(ref double[] currentValues)
        {
        }

        public virtual void GetTemperature(ref double[] jointTemp)
        {
        }

        public virtual bool GetZeroContact(int joint)
        {
            return false;
        }

        public virtual bool GetCalibFlag(int joint)
        {
            return false;
        }

        public virtual bool GetCalibData(int joint, ref int flag, ref int offset)
        {
            return false;
        }

        public virtual void ReferenceGripper()
        {
        }

        #endregion

        #region I/O

        public virtual void SetIO(int joint, int which, bool state)
        {
        }

        public virtual void GetDigitalIO(int module, ref int DInBase)
        {
        }

        public virtual void SetRailIO(int moduleNr, int which, bool state)
        {
        }

        /// <summary>
        /// Status text and inputs of a DIN rail I/O module; returns the module's error code.
        /// </summary>
        public virtual int GetRailDIOStatus(int moduleNr, ref string status, ref bool[] dIn)
        {
            status = "not available";
            return -1;
        }

        public virtual void GetDigitalInputsRail(ref bool[] din)
        {
        }

        #endregion

        #region configuration

        /// <summary>
        /// Writes the tuning values of a parameter file to the modules.
        /// </summary>
        public virtual void SetAllData(string file)
        {
        }

        /// <summary>
        /// Reads the amplifier parameters of all joints and, with flagWriteFile, writes them to
        /// filename (relative to the data directory; an empty name makes a time-stamped file in
        /// Backup). Returns true when every joint answered.
        /// </summary>
        public virtual bool ReadAllData(string filename, bool flagWriteFile)
        {
            if (!GetConnectionStatus())
            {
                logBase.Error("ReadAllData: not connected");
                return false;
            }
            try
            {
                AmpParameter.ParameterVer1Basic reader = new AmpParameter.ParameterVer1Basic(this);
                bool incomplete;
                AmpParameterSet[] sets = reader.ReadFromJoints(0, nrOfJoints, out incomplete);
                if (flagWriteFile)
                {
                    string fn = filename ?? "";
                    reader.WriteToFile(ref fn, sets, incomplete);
                }
                logBase.InfoFormat(DravaLix.App.LoadString("HardwareProtocol_ParametersRead"), sets.Length);
                return !incomplete;
            }
            catch (Exception ex)
            {
                logBase.Error(ex.Message);
                return false;
            }
        }

        public virtual void SetConfiguration(int joint, int which, int value)
        {
        }

        public virtual void SetConfiguration(int joint, int which, double value)
        {
        }

        public virtual bool GetConfiguration(int joint, ref int maxCom, ref int maxLag, ref int maxLagVel, ref int maxCurrent)
        {
            return false;
        }

        public virtual bool GetConfigurationPosCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp)
        {
            return false;
        }

        public virtual bool GetConfigurationVelCtrl(int joint, ref double P, ref double I, ref double D, ref double AntiWindUp)
        {
            return false;
        }

        public virtual bool GetWorkingHours(int joint, ref int hours, ref int minutes, ref int seconds, ref int version1, ref int version2)
        {
            return false;
        }

        public virtual void ChangeCANID(int joint, byte id)
        {
        }

        #endregion

        #region waiting

        public void WaitMS(int ms)
        {
            if (ms > 0)
                Thread.Sleep(ms);
        }

        public void waitMS(int ms)
        {
            WaitMS(ms);
        }

        /// <summary>
        /// Busy wait of us microseconds, for pauses shorter than the scheduler's time slice.
        /// </summary>
        public void waitUS(long us)
        {
            Stopwatch sw = Stopwatch.StartNew();
            long ticks = us * Stopwatch.Frequency / 1000000;
            while (sw.ElapsedTicks < ticks)
            {
            }
        }

        #endregion

        #region CAN helpers of the parameter classes

        /// <summary>
        /// Firmware version of a module; fw_patch is -1 when the module reports none.
        /// </summary>
        public struct FirmwareVersionInfo
        {
            public int fw_major;
            public int fw_minor;
            public int fw_patch;
        }

        /// <summary>
        /// What a module reports about itself.
        /// </summary>
        public struct ModuleIdentifier
        {
            public FirmwareVersionInfo FirmwareVersion;
        }

        public void SendCANMessage(int id, byte[] data, int len)
        {
            HardwareInterface hw = HardwareInterface.Instance;
            if (hw != null)
                hw.WriteCAN(id, data, len, false);
        }

        /// <summary>
        /// The latest frame received on id (8 bytes; length 0 when none arrived).
        /// </summary>
        public void GetLastCANMessage(int id, out byte[] data, out int length, out long time)
        {
            data = new byte[8];
            length = 0;
            time = 0;
            HardwareInterface hw = HardwareInterface.Instance;
            if (hw != null)
                hw.GetLastMessage(id, ref data, ref length, ref time);
        }

        public void FlushCANDevice()
        {
            HardwareInterface hw = HardwareInterface.Instance;
            if (hw != null)
                hw.Flush();
        }

        /// <summary>
        /// Command byte of the management frame that unlocks the EEPROM of a module for the next
        /// configuration write (management command 1, sub command 0x55 'U').
        /// </summary>
        public const byte UnlockEEPROMCommand = 0x55;

        /// <summary>
        /// Allows the module on canId to store the next configuration frame in its EEPROM.
        /// </summary>
        public void UnlockEEPROM_CANid(int canId)
        {
            byte[] data = new byte[] { 1, UnlockEEPROMCommand, 0xAA, 0x55 };
            SendCANMessage(canId, data, 4);
            WaitMS(5);
        }

        /// <summary>
        /// Asks the module on canId for its working hours and firmware version (evaluation command
        /// 3, 84) and returns false when no answer comes on canId + 1.
        /// </summary>
        public bool GetModule(int canId, out ModuleIdentifier id)
        {
            id = new ModuleIdentifier();
            id.FirmwareVersion.fw_patch = -1;

            HardwareInterface hw = HardwareInterface.Instance;
            if (hw == null || !hw.connected)
                return false;

            FlushCANDevice();
            // The previous answer is cleared, so a stale frame does not count as a reply.
            if (canId + 1 < hw.msgBuffer.Length && hw.msgBuffer[canId + 1].data != null)
            {
                hw.msgBuffer[canId + 1].length = 0;
                Array.Clear(hw.msgBuffer[canId + 1].data, 0, hw.msgBuffer[canId + 1].data.Length);
            }
            SendCANMessage(canId, new byte[] { 3, 84 }, 2);

            byte[] data;
            int length;
            long time;
            for (int tries = 0; tries < 10; tries++)
            {
                WaitMS(10);
                GetLastCANMessage(canId + 1, out data, out length, out time);
                if (length > 0 && data[0] == 84)
                {
                    id.FirmwareVersion.fw_major = data[5];
                    id.FirmwareVersion.fw_minor = data[6];
                    id.FirmwareVersion.fw_patch = length > 7 ? data[7] : -1;
                    return true;
                }
            }
            return false;
        }

        // Firmware object library: objects are addressed by index and sub index and read and
        // written with expedited SDO frames (CiA 301) on the module's CAN id, answered on id + 1.
        private const byte SdoUploadRequest = 0x40;
        private const byte SdoUploadReply = 0x43;
        private const byte SdoDownloadRequest = 0x23;
        private const byte SdoDownloadReply = 0x60;
        private const byte SdoAbort = 0x80;

        private int JointCanId(int joint)
        {
            if (joints == null || joint < 0 || joint >= joints.Length)
                throw new ArgumentOutOfRangeException("joint");
            return joints[joint].messageID;
        }

        private bool SdoExchange(int canId, byte[] request, byte expectedReply, uint index, uint subIndex, out byte[] answer)
        {
            answer = null;
            HardwareInterface hw = HardwareInterface.Instance;
            if (hw == null || !hw.connected)
                return false;
            if (canId + 1 < hw.msgBuffer.Length && hw.msgBuffer[canId + 1].data != null)
            {
                hw.msgBuffer[canId + 1].length = 0;
                Array.Clear(hw.msgBuffer[canId + 1].data, 0, hw.msgBuffer[canId + 1].data.Length);
            }
            SendCANMessage(canId, request, 8);
            for (int tries = 0; tries < 20; tries++)
            {
                WaitMS(5);
                byte[] data;
                int length;
                long time;
                GetLastCANMessage(canId + 1, out data, out length, out time);
                if (length >= 4 && data[1] == (byte)(index & 0xFF) && data[2] == (byte)(index >> 8) && data[3] == (byte)subIndex)
                {
                    if (data[0] == SdoAbort)
                        return false;
                    if (data[0] == expectedReply)
                    {
                        answer = data;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads object index.subIndex of the joint's module. Throws when the module does not
        /// answer.
        /// </summary>
        public long ReadFWObjectLibParameter(int joint, uint index, uint subIndex)
        {
            int canId = JointCanId(joint);
            byte[] request = new byte[] { SdoUploadRequest, (byte)(index & 0xFF), (byte)(index >> 8), (byte)subIndex, 0, 0, 0, 0 };
            byte[] answer;
            if (!SdoExchange(canId, request, SdoUploadReply, index, subIndex, out answer))
                throw new Exception(string.Format("No answer from CAN id {0} for object {1}.{2}", canId, index, subIndex));
            return BitConverter.ToInt32(answer, 4);
        }

        /// <summary>
        /// Writes object index.subIndex of the joint's module.
        /// </summary>
        public void WriteFWObjectLibParameter(int joint, uint index, uint subIndex, long value)
        {
            int canId = JointCanId(joint);
            byte[] v = BitConverter.GetBytes((int)value);
            byte[] request = new byte[] { SdoDownloadRequest, (byte)(index & 0xFF), (byte)(index >> 8), (byte)subIndex, v[0], v[1], v[2], v[3] };
            byte[] answer;
            if (!SdoExchange(canId, request, SdoDownloadReply, index, subIndex, out answer))
                logBase.ErrorFormat("No acknowledge from CAN id {0} for object {1}.{2}", canId, index, subIndex);
        }

        /// <summary>
        /// Makes the joint's module take the written objects over into its working memory and
        /// store them (object 0x1010.1, signature "save").
        /// </summary>
        public void RequestFWObjectLibMemoryUpdate(int joint)
        {
            WriteFWObjectLibParameter(joint, 0x1010, 1, 0x65766173);
        }

        #endregion
    }
}
