using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using log4net;
using DataTypes;
using Programs;

namespace Kinematic
{
    /// <summary>
    /// One robot: its kinematic, its hardware protocol, its program memory and interpolators, and
    /// the cyclic main loop that moves it.
    ///
    /// Each cycle the main loop takes, in the current motion mode, the jog values from the
    /// Blackboard (joint, base, tool, platform) or the next position of a running interpolator
    /// (Ipo: robot program, Ipo3: single moves from Modbus; Ipo2, the logic program, runs beside
    /// them and only sets outputs), runs the kinematics, sends the set point to the hardware (or,
    /// not connected, takes it as the simulated position), reads back joints, inputs and errors,
    /// stores the pose on the Blackboard (slot 2 * robot number) and raises the change events that
    /// KinematicsManager forwards with the robot number.
    ///
    /// The robot file (Data\Robots\&lt;type&gt;\&lt;type&gt;.xml) names the kinematic
    /// (&lt;Kinematic Type&gt;) and the protocol (&lt;BusConfiguration Protocol&gt;, default CPRCAN);
    /// it may also hold &lt;Velocities JogCart JogOri JogJoint&gt;, &lt;MainLoop CycleTime&gt; (ms),
    /// &lt;ExternalAxis Number Name Type Kinematic ID GearScale Min Max VelMax Acc AccInc MotionMode&gt;,
    /// &lt;PowerSensor Type="Phidget" Name ...&gt;, &lt;Platform Type="Differential" Path Map&gt; (Map: a file in Data\Maps, e.g. Demo.map),
    /// &lt;Mission Name&gt;, &lt;ZeroTorqueMode Allowed&gt; and &lt;ReferencingProgram File RunAfterRefAll&gt;.
    /// </summary>
    public class RobotMaster
    {
        private static readonly ILog m_Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region events (forwarded by KinematicsManager with the robot number)

        public event RobotChangedHandler OverrideChanged;
        public event RobotChangedHandler MotionTypeChanged;
        public event RobotChangedHandler ConnectionChanged;
        public event RobotChangedHandler MotionEnabledChanged;
        public event RobotChangedHandler ErrorMessageChanged;
        public event RobotChangedHandler ReplayModeChanged;
        public event RobotChangedHandler ActiveProgramChanged;
        public event RobotChangedHandler ProgramListChanged;
        public event RobotChangedHandler RunStateChanged;
        public event RobotChangedHandler CommandListChanged;
        public event RobotChangedHandler CurrentCommandNrChanged;
        public event RobotChangedHandler TemperaturesChanged;
        public event RobotChangedHandler MotorCurrentsChanged;
        public event RobotChangedHandler JointErrorsChanged;
        public event RobotChangedHandler SupplyVoltageChanged;
        public event RobotChangedHandler HardwareInterfaceChanged;
        public event RobotChangedHandler ToolLinkChanged;
        public event RobotChangedHandler ToolProtocolChanged;
        public event RobotChangedHandler CurrentGripperStateChanged;
        public event RobotChangedHandler DesiredGripperStateChanged;
        public event RobotChangedHandler OutputChannelStatesChanged;
        public event RobotChangedHandler InputChannelStatesChanged;
        public event RobotChangedHandler OutputChannelNamesChanged;
        public event RobotChangedHandler InputChannelNamesChanged;
        public event RobotChangedHandler ReferencingMandatoryChanged;
        public event RobotChangedHandler ReferencingStateChanged;
        public event RobotChangedHandler ReferencingInProgressChanged;
        public event RobotChangedHandler NumberOfCommandsChanged;
        public event RobotChangedHandler IsRunStateAwareChanged;
        public event RobotChangedHandler ActiveProgramNameChanged;
        public event RobotChangedHandler SensorChanged;
        public event RobotVariableUpdateHandler VariableAdded;
        public event RobotVariableUpdateHandler VariableChanged;
        public event RobotVariableUpdateHandler VariableRemoved;
        public event RobotParameterFileWrittenHandler ParameterFileWritten;
        public event RobotParameterFileErrorHandler ParameterFileError;

        #endregion

        #region constants

        /// <summary>
        /// number of digital input and output channels of a robot (the RobotState arrays)
        /// </summary>
        public static int InputPortCount => 64;
        public static int OutputPortCount => 64;

        /// <summary>
        /// digital channels per joint module: channel ch is bit ch % 4 of module ch / 4
        /// </summary>
        private const int ChannelsPerModule = 4;

        /// <summary>
        /// DIN rail I/O module k of the protocol has the channels 20 + 10k + b, b = 0..6
        /// </summary>
        private const int RailFirstChannel = 20;
        private const int RailChannelStep = 10;
        private const int RailChannelsPerModule = 7;

        #endregion

        #region robot parts

        /// <summary>
        /// the robot's kinematic, driven by the main loop
        /// </summary>
        public RobotKinematic kinematic;

        /// <summary>
        /// a second instance of the same kinematic for computations that must not disturb the
        /// live one (position conversions in program memory, condition checks)
        /// </summary>
        public RobotKinematic kinematicSimulation;

        /// <summary>
        /// mobile platform; IsInitialized only when the robot file configures one
        /// </summary>
        public PlatformKinematic platformKinematic = new PlatformKinDifferential();

        /// <summary>
        /// mission sequencer of the platform
        /// </summary>
        public Navigation.Sequencer Sequencer;

        // localisation of the platform in its map (lidar, particle filter, occupancy grid)
        private Navigation.NavigationMaster m_NavMaster;

        /// <summary>
        /// program variables
        /// </summary>
        public ProgramMemory Memory;

        /// <summary>
        /// interpolators: robot program, logic program, single moves
        /// </summary>
        public Interpolator Ipo;
        public Interpolator Ipo2;
        public Interpolator Ipo3;

        /// <summary>
        /// power sensors of the robot file
        /// </summary>
        public List<DravaLix.PkgSensor.PowerSensor> PowerSensors = new List<DravaLix.PkgSensor.PowerSensor>();

        private readonly List<DravaLix.PkgHardware.ExternalAxis> m_ExternalAxes = new List<DravaLix.PkgHardware.ExternalAxis>();

        /// <summary>
        /// the protocol the robot file names (direct connection)
        /// </summary>
        public Hardware.HardwareProtocol HardwareInterfaceDirect { get; private set; }

        /// <summary>
        /// the client of a remote controller, created on the first remote connect
        /// </summary>
        public Hardware.HardwareProtocolCRIClient HardwareInterfaceRemote { get; private set; }

        /// <summary>
        /// the protocol in use: the remote client while connected to a remote controller, else
        /// the direct protocol (also while not connected)
        /// </summary>
        public Hardware.HardwareProtocol HardwareInterface
        {
            get { return m_UseRemote && HardwareInterfaceRemote != null ? (Hardware.HardwareProtocol)HardwareInterfaceRemote : HardwareInterfaceDirect; }
        }

        #endregion

        #region state

        private int m_RobotNr;
        private string m_Name = "";
        private string m_Type = "";

        /// <summary>
        /// type of the robot (the path below Data\Robots)
        /// </summary>
        public string RobotType => m_Type;

        /// <summary>
        /// the robot file this robot was created from
        /// </summary>
        public string RobotConfigFileName { get; private set; } = "";

        private readonly object m_Lock = new object();
        private readonly RobotState m_State = new RobotState();
        private bool m_UseRemote = false;
        private bool m_WasConnected = false;
        private MotionType m_Mode = MotionType.Joint;
        private double m_Override = 30.0;

        private double m_ScaleJogCart = 20;
        private double m_ScaleJogOri = 1.5;
        private double m_ScaleJogJoint = 1;
        private double[] m_ExtVelocities = new double[3];
        private int m_CycleTimeMS = 20;

        private string[] m_InputNames = new string[InputPortCount];
        private string[] m_OutputNames = new string[OutputPortCount];
        private bool[] m_SentOutputs = new bool[OutputPortCount];

        private int[] m_JointErrorCodes = new int[16];
        private string[] m_JointErrorStrings = new string[16];
        private double[] m_Temperatures = new double[16];
        private double[] m_Currents = new double[16];
        private double[] m_GripperPos = new double[4];
        private double m_SupplyVoltage = 0;
        private string m_ErrorMessage = "";
        private string m_ShortErrorMessage = "";
        // an error of the robot itself (SetError) until ResetError; the hardware's status text is none
        private bool m_RobotError = false;
        private bool m_MotionEnabled = false;
        private bool m_ReferencingMandatory = false;
        private bool m_FullyReferenced = false;
        private bool m_Moving = false;

        private bool m_ZeroTorqueAllowed = false;
        private bool m_ZeroTorqueEnabled = false;

        // referencing: queue of joints still to reference, the joint being referenced and when it
        // started
        private readonly Queue<int> m_RefQueue = new Queue<int>();
        private int m_RefJoint = -1;
        private DateTime m_RefStart;
        private bool m_RunProgramAfterRefAll = false;

        private volatile bool m_Ipo2AutoStart = false;
        private int m_Ipo2Starting = 0;

        private TimedOperations m_TimedOperations;

        private Thread m_MainLoopThread;
        private volatile bool m_StopMainLoop = false;
        private double m_CycleTimeMeasured = 0;

        // change events collected during a cycle; raised after the lock is released
        private readonly List<RobotChangedHandler> m_PendingEvents = new List<RobotChangedHandler>();

        /// <summary>
        /// measured cycle time of the main loop in ms
        /// </summary>
        public double cycleTime => m_CycleTimeMeasured;

        /// <summary>
        /// a copy of the current robot state (set point, inputs, outputs)
        /// </summary>
        public RobotState RobotState
        {
            get { lock (m_Lock) { return new RobotState(m_State); } }
        }

        /// <summary>
        /// program run state
        /// </summary>
        public RunState RunState => Ipo.RunState;

        /// <summary>
        /// the robot reports its run state (local interpolator, or a remote controller)
        /// </summary>
        public bool IsRunStateAware { get; private set; } = true;

        public ReplayMode ReplayMode
        {
            get { return Ipo.ReplayMode; }
            set { Ipo.ReplayMode = value; }
        }

        /// <summary>
        /// index of the command executed now
        /// </summary>
        public int CurrentCommand => Ipo.CurrentCommandNr;

        /// <summary>
        /// number of commands of the active program
        /// </summary>
        public int NumberOfCommands => Ipo.Program(Ipo.ActiveProgram).CountCommands;

        /// <summary>
        /// file name of the active program
        /// </summary>
        public string ActiveProgramName
        {
            get
            {
                return Ipo.Program(Ipo.ActiveProgram).programName ?? "";
            }
        }

        public bool IsConnected => GetHWConnection();

        public bool IsMotionEnabled => m_MotionEnabled;

        public bool IsMoving => m_Moving;

        public string ErrorMessage => m_ErrorMessage;

        public string ShortErrorMessage => m_ShortErrorMessage;

        public bool ZeroTorqueModeAllowed => m_ZeroTorqueAllowed;

        public bool ZeroTorqueModeEnabled => m_ZeroTorqueEnabled;

        /// <summary>
        /// program run after all joints were referenced (when configured so)
        /// </summary>
        public string ReferencingProgram { get; set; } = "";

        public bool IsReferencingProgramRunAfterRefAllConfig { get; set; } = false;

        /// <summary>
        /// world to robot base: the inverse of the robot's offset on the Blackboard
        /// </summary>
        public Matrix44 TransformWorldToRobot
        {
            get
            {
                Vector3 pos = new Vector3();
                Vector3 ori = new Vector3();
                Blackboard.Instance.GetOffset(2 * m_RobotNr, ref pos, ref ori);
                return Matrix44.inverse(new Matrix44(pos, ori));
            }
        }

        #endregion

        #region init

        public RobotMaster()
        {
        }

        /// <summary>
        /// Reads the robot file and sets up kinematic, protocol, memory, interpolators and the
        /// configured extras, then starts the main loop.
        /// </summary>
        public void Init(int nr, string name, string type, string file)
        {
            m_RobotNr = nr;
            m_Name = name;
            m_Type = type;
            RobotConfigFileName = file;

            string kinematicType = "StandardSixAxisPlus";
            string protocol = "CPRCAN";
            string platformType = null;
            string platformPath = null;
            string mapName = null;
            string mission = null;

            // first pass: the names of kinematic and protocol and the robot master's own settings
            try
            {
                using (XmlTextReader reader = new XmlTextReader(file))
                {
                    reader.XmlResolver = null;
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element) continue;
                        try
                        {
                            switch (reader.Name)
                            {
                                case "Kinematic":
                                    kinematicType = reader.GetAttribute("Type") ?? kinematicType;
                                    break;
                                case "BusConfiguration":
                                    protocol = reader.GetAttribute("Protocol") ?? protocol;
                                    break;
                                case "Velocities":
                                    m_ScaleJogCart = ReadDouble(reader, "JogCart", m_ScaleJogCart);
                                    m_ScaleJogOri = ReadDouble(reader, "JogOri", m_ScaleJogOri);
                                    m_ScaleJogJoint = ReadDouble(reader, "JogJoint", m_ScaleJogJoint);
                                    break;
                                case "MainLoop":
                                    m_CycleTimeMS = Math.Max(1, (int)ReadDouble(reader, "CycleTime", m_CycleTimeMS));
                                    break;
                                case "ExternalAxis":
                                    m_ExternalAxes.Add(ReadExternalAxis(reader, file));
                                    break;
                                case "PowerSensor":
                                    string sensorType = reader.GetAttribute("Type") ?? "Phidget";
                                    string sensorName = reader.GetAttribute("Name") ?? "PowerSensor";
                                    if (sensorType.ToLowerInvariant().StartsWith("phidget"))
                                        PowerSensors.Add(new DravaLix.PkgSensor.PhidgetPowerSensor(reader, sensorName));
                                    else
                                        m_Log.ErrorFormat("Robot {0}: unknown power sensor type {1}", name, sensorType);
                                    break;
                                case "Platform":
                                    platformType = reader.GetAttribute("Type") ?? "Differential";
                                    platformPath = reader.GetAttribute("Path");
                                    mapName = reader.GetAttribute("Map");
                                    break;
                                case "Mission":
                                    mission = reader.GetAttribute("Name");
                                    break;
                                case "ZeroTorqueMode":
                                    m_ZeroTorqueAllowed = ReadBool(reader, "Allowed", false);
                                    break;
                                case "ReferencingProgram":
                                    ReferencingProgram = reader.GetAttribute("File") ?? "";
                                    IsReferencingProgramRunAfterRefAllConfig = ReadBool(reader, "RunAfterRefAll", false);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            m_Log.ErrorFormat("Robot {0}: could not read element {1} of {2}: {3}", name, reader.Name, file, ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.ErrorFormat("Robot {0}: could not read robot file {1} ({2}), using defaults", name, file, ex.Message);
                ParameterFileError?.Invoke(m_RobotNr, file, ex.Message);
            }

            // kinematic, and a second one for side computations
            kinematic = RobotKinematic.Parse(kinematicType);
            kinematic.Init(name, type, file);
            kinematicSimulation = RobotKinematic.Parse(kinematicType);
            kinematicSimulation.Init(name, type, file);
            kinematicSimulation.flagSimulation = true;

            // hardware protocol of the robot file
            HardwareInterfaceDirect = Hardware.HardwareProtocol.Parse(protocol);
            HardwareInterfaceDirect.rk = kinematic;
            HardwareInterfaceDirect.Init(name, type, file);

            // memory and interpolators
            Memory = new ProgramMemory(m_RobotNr, kinematicSimulation);
            Memory.VariableAdded += (v) => VariableAdded?.Invoke(m_RobotNr, v);
            Memory.VariableChanged += (v) => VariableChanged?.Invoke(m_RobotNr, v);
            Memory.VariableRemoved += (v) => VariableRemoved?.Invoke(m_RobotNr, v);

            Ipo = CreateInterpolator(Interpolator.IpoType.Motion, "");
            Ipo2 = CreateInterpolator(Interpolator.IpoType.Logic, "LOGIC: ");
            Ipo3 = CreateInterpolator(Interpolator.IpoType.Single, "SINGLE: ");
            Ipo.ReplayModeChanged += () => ReplayModeChanged?.Invoke(m_RobotNr);
            Ipo.ActiveProgramChanged += () =>
            {
                ActiveProgramChanged?.Invoke(m_RobotNr);
                ActiveProgramNameChanged?.Invoke(m_RobotNr);
                NumberOfCommandsChanged?.Invoke(m_RobotNr);
            };
            Ipo.ProgramListChanged += () =>
            {
                ProgramListChanged?.Invoke(m_RobotNr);
                ActiveProgramNameChanged?.Invoke(m_RobotNr);
            };
            Ipo.RunStateChanged += () => RunStateChanged?.Invoke(m_RobotNr);
            Ipo.CurrentCommandNrChanged += () => CurrentCommandNrChanged?.Invoke(m_RobotNr);
            Ipo.CommandListChanged += () =>
            {
                CommandListChanged?.Invoke(m_RobotNr);
                NumberOfCommandsChanged?.Invoke(m_RobotNr);
            };
            Ipo.SetTimeScale(m_Override / 100.0);
            Ipo2.SetTimeScale(1.0);
            Ipo2.SetReplayMode(ReplayMode.Repeat);
            // a loaded logic program runs by itself; stopped by the user or an error it waits for
            // the next load
            Ipo2.ProgramListChanged += () => m_Ipo2AutoStart = true;
            Ipo2.CommandListChanged += () => m_Ipo2AutoStart = true;
            Ipo2.RunStateChanged += () =>
            {
                if (Ipo2.RunState == RunState.NotRunning && Ipo2.LastStopReason != StopReason.PROGRAM) m_Ipo2AutoStart = false;
            };
            Ipo3.SetTimeScale(m_Override / 100.0);

            // platform and missions where configured
            Sequencer = new Navigation.Sequencer(this);
            if (platformPath != null)
            {
                try
                {
                    int cnt;
                    int[] ids;
                    double[] gearScales;
                    double tempScale, tempZero;
                    platformKinematic.Init(name, platformType, platformPath, out cnt, out ids, out gearScales, out tempScale, out tempZero);
                    HardwareInterfaceDirect.InitPlatform(cnt, ids, true, gearScales, tempScale, tempZero);
                    platformKinematic.cycleTimeMS = m_CycleTimeMS;
                    DravaLix.PkgSensor.Manager.SensorManager.Instance.Init(this, platformPath);
                    m_NavMaster = new Navigation.NavigationMaster();
                    m_NavMaster.Init(this, platformPath, mapName);
                }
                catch (Exception ex)
                {
                    m_Log.ErrorFormat("Robot {0}: could not init platform {1}: {2}", name, platformPath, ex.Message);
                }
            }
            if (!string.IsNullOrEmpty(mission))
            {
                try
                {
                    Sequencer.Init(platformPath ?? "", mission);
                }
                catch (Exception ex)
                {
                    m_Log.ErrorFormat("Robot {0}: could not load mission {1}: {2}", name, mission, ex.Message);
                }
            }

            // start position: all joints 0
            lock (m_Lock)
            {
                ComputeForward(m_State);
            }
            Blackboard.Instance.SetPose(2 * m_RobotNr, m_State);

            m_Log.InfoFormat("Robot {0} \"{1}\" of type {2}: kinematic {3}, protocol {4}, {5} external axes, cycle {6} ms",
                m_RobotNr, name, type, kinematicType, protocol, m_ExternalAxes.Count, m_CycleTimeMS);

            // auto-connect of the PLC interface after start-up
            m_TimedOperations = new TimedOperations(this);

            m_StopMainLoop = false;
            m_MainLoopThread = new Thread(MainLoop);
            m_MainLoopThread.Name = "RobotMaster " + m_RobotNr.ToString(CultureInfo.InvariantCulture);
            m_MainLoopThread.IsBackground = true;
            m_MainLoopThread.Start();
        }

        private Interpolator CreateInterpolator(Interpolator.IpoType ipoType, string ipoName)
        {
            Interpolator ipo = new Interpolator(m_RobotNr);
            ipo.Type = ipoType;
            ipo.ipoName = ipoName;
            ipo.Init(m_Name, m_Type, kinematic);
            ipo.InitJointMaxValues(kinematic.jointMaxVelocities, kinematic.jointMaxAccelerations, kinematic.cartMaxVelocity);
            return ipo;
        }

        private static double ReadDouble(XmlTextReader reader, string attr, double def)
        {
            string s = reader.GetAttribute(attr);
            if (s == null) return def;
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        private static bool ReadBool(XmlTextReader reader, string attr, bool def)
        {
            string s = reader.GetAttribute(attr);
            if (s == null) return def;
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private DravaLix.PkgHardware.ExternalAxis ReadExternalAxis(XmlTextReader reader, string file)
        {
            var axis = new DravaLix.PkgHardware.ExternalAxis(reader.GetAttribute("Name") ?? "", reader.GetAttribute("Type") ?? "");
            axis.File = file;
            axis.FromFile = true;
            axis.Number = (int)ReadDouble(reader, "Number", m_ExternalAxes.Count + 1);
            string kin = reader.GetAttribute("Kinematic");
            if (kin != null) axis.Kinematic = DravaLix.PkgHardware.ExternalAxis.KinematicFromString(kin);
            string mode = reader.GetAttribute("MotionMode");
            if (mode != null) axis.MotionMode = DravaLix.PkgHardware.ExternalAxis.MotionModeFromString(mode);
            axis.ID = (int)ReadDouble(reader, "ID", axis.ID);
            axis.GearScale = ReadDouble(reader, "GearScale", axis.GearScale);
            axis.Min = ReadDouble(reader, "Min", axis.Min);
            axis.Max = ReadDouble(reader, "Max", axis.Max);
            axis.VelMax = ReadDouble(reader, "VelMax", axis.VelMax);
            axis.Acc = ReadDouble(reader, "Acc", axis.Acc);
            axis.AccInc = ReadDouble(reader, "AccInc", axis.AccInc);
            return axis;
        }

        #endregion

        #region main loop

        /// <summary>
        /// This must be called when the robot is removed or the program ends: stops programs and
        /// the main loop, disconnects the hardware.
        /// </summary>
        public void Stop()
        {
            m_StopMainLoop = true;
            try
            {
                Ipo?.StopInterpolation(StopReason.SHUTDOWN);
                Ipo2?.StopInterpolation(StopReason.SHUTDOWN);
                Ipo3?.StopInterpolation(StopReason.SHUTDOWN);
                Sequencer?.Stop();
            }
            catch (Exception ex)
            {
                m_Log.Error("Robot stop: " + ex.Message);
            }
            if (m_MainLoopThread != null && m_MainLoopThread.IsAlive && Thread.CurrentThread != m_MainLoopThread)
            {
                m_MainLoopThread.Join(2000);
            }
            m_NavMaster?.Shutdown();
            try
            {
                if (GetHWConnection()) DisconnectFromHardware();
            }
            catch (Exception ex)
            {
                m_Log.Error("Robot stop, disconnect: " + ex.Message);
            }
            foreach (var ps in PowerSensors)
            {
                try { ps.Dispose(); } catch (Exception) { }
            }
        }

        private void MainLoop()
        {
            Stopwatch sw = Stopwatch.StartNew();
            long last = sw.ElapsedMilliseconds;
            while (!m_StopMainLoop)
            {
                long now = sw.ElapsedMilliseconds;
                int dt = (int)Math.Max(1, Math.Min(200, now - last));
                last = now;
                m_CycleTimeMeasured = 0.9 * m_CycleTimeMeasured + 0.1 * dt;
                try
                {
                    Cycle(dt);
                }
                catch (Exception ex)
                {
                    m_Log.Error("Robot main loop: " + ex.Message);
                }
                RaisePendingEvents();
                try
                {
                    m_TimedOperations.CheckOperations();
                }
                catch (Exception ex)
                {
                    m_Log.Error("Robot timed operations: " + ex.Message);
                }
                long used = sw.ElapsedMilliseconds - now;
                int wait = (int)(m_CycleTimeMS - used);
                Thread.Sleep(wait > 0 ? wait : 1);
            }
        }

        /// <summary>
        /// one cycle of the main loop; dt in ms
        /// </summary>
        private void Cycle(int dt)
        {
            bool connected = GetHWConnection();
            Hardware.HardwareProtocol hw = HardwareInterface;
            RobotState blackboardPose = new RobotState();
            Blackboard.Instance.GetPose(2 * m_RobotNr, ref blackboardPose);
            bool changed;

            lock (m_Lock)
            {
                if (connected != m_WasConnected)
                {
                    m_WasConnected = connected;
                    Pending(ConnectionChanged);
                    Pending(HardwareInterfaceChanged);
                }

                RobotState cp = m_State;
                double[] lastAxis = (double[])cp.axis.Clone();
                bool[] lastIn = (bool[])cp.digitalIn.Clone();
                bool[] lastOut = (bool[])cp.digitalOut.Clone();
                double lastGripper = cp.gripperState;
                bool lastSensor = cp.flagSensorOn;

                // inputs: from the hardware, or as set in the simulation
                if (connected)
                    ReadInputs(hw, cp);
                else
                    Array.Copy(blackboardPose.digitalIn, cp.digitalIn, Math.Min(blackboardPose.digitalIn.Length, cp.digitalIn.Length));
                ReadExternalInputs(cp);

                bool motorEnabled = connected && hw.GetMotorEnabled();
                bool wasEnabled = m_MotionEnabled;
                if (motorEnabled != m_MotionEnabled)
                {
                    m_MotionEnabled = motorEnabled;
                    Pending(MotionEnabledChanged);
                }

                if (connected && m_UseRemote)
                {
                    // a remote controller moves itself; its position is mirrored
                    ReadHWJoints(hw, cp);
                }
                else if (connected && (!motorEnabled || m_ZeroTorqueEnabled))
                {
                    // motors off or moved by hand: follow the hardware
                    ReadHWJoints(hw, cp);
                    if (Ipo.RunState == RunState.Running) Ipo.StopInterpolation(StopReason.ERROR);
                }
                else if (m_RefJoint >= 0 || m_RefQueue.Count > 0)
                {
                    ReferencingStep(hw, connected, cp, dt);
                }
                else if (Ipo.RunState != RunState.NotRunning)
                {
                    RunInterpolator(Ipo, cp, dt);
                }
                else if (Ipo3.RunState != RunState.NotRunning)
                {
                    RunInterpolator(Ipo3, cp, dt);
                }
                else
                {
                    Jog(cp, dt);
                }

                // the logic program runs beside the motion on its own copy; only its outputs count.
                // Starting waits for the commands' init, so it runs outside the loop.
                if (m_Ipo2AutoStart && Ipo2.RunState == RunState.NotRunning && Ipo2.IsProgramLoaded
                    && Interlocked.CompareExchange(ref m_Ipo2Starting, 1, 0) == 0)
                {
                    RobotState start = new RobotState(cp);
                    ThreadPool.QueueUserWorkItem((o) =>
                    {
                        try
                        {
                            Ipo2.StartInterpolation(start, 1.0);
                        }
                        finally
                        {
                            m_Ipo2Starting = 0;
                        }
                    });
                }
                if (Ipo2.RunState == RunState.Running)
                {
                    RobotState logic = new RobotState(cp);
                    Ipo2.GetNextPosition(dt, ref logic);
                    for (int i = 0; i < cp.digitalOut.Length; i++)
                    {
                        if (logic.digitalOut[i] != lastOut[i]) cp.digitalOut[i] = logic.digitalOut[i];
                    }
                }

                PLCInterface(cp, lastIn);

                // the attached tool follows its desired state, the robot's gripper state: a Gripper
                // command sets the one, the gripper pages the other. A digital tool switches its
                // outputs, on while open.
                ToolOffset tool = hw.ToolLink;
                if (tool != null)
                {
                    if (cp.gripperState != lastGripper) tool.DesiredState = cp.gripperState;
                    else cp.gripperState = tool.DesiredState;
                    double toolState = tool.CurrentState;
                    tool.updateState();
                    if (tool.CurrentState != toolState)
                    {
                        Pending(CurrentGripperStateChanged);
                        if (tool.Protocol == "digital")
                        {
                            PLCOut(cp, tool.chEnable, tool.DesiredState > 50);
                            PLCOut(cp, tool.chOpen, tool.DesiredState > 50);
                        }
                    }
                }

                // mobile platform and its mission
                if (platformKinematic.IsInitialized)
                {
                    Sequencer.Update(platformKinematic);
                    if (platformKinematic.ReplaySequence((float)(m_Override / 100.0), false))
                        Sequencer.Trigger_TaskFinished(0, "");
                    else if (Sequencer.IsRunning())
                        platformKinematic.MovePlatform(platformKinematic.seqVelocities[0], platformKinematic.seqVelocities[1], platformKinematic.seqVelocities[2], false);
                    if (connected)
                    {
                        double[] pj = new double[4];
                        hw.GetJointsPlatform(ref pj);
                        platformKinematic.ReconstructMotionFromTics(pj);
                        Array.Copy(pj, cp.platformJoints, Math.Min(pj.Length, cp.platformJoints.Length));
                    }
                    cp.platformPosition = platformKinematic.LastPose;
                    if (m_NavMaster != null)
                    {
                        m_NavMaster.SetRobotOdoPosition(cp.platformPosition);
                        if (platformKinematic.flagRequestPosUpdate > 0)
                            m_NavMaster.RequestUpdateToManualPose(true, cp.platformPosition, 30.0);
                    }
                }

                // outputs to the hardware. The set point goes every cycle, while the motors are off
                // too (then it is the followed hardware position): the CAN modules report their
                // enable state, position and errors only in the answers to it.
                if (connected && !m_UseRemote)
                {
                    hw.SetJoints(cp);
                    // the protocol takes no output before the motors are enabled: those on go again
                    if (motorEnabled && !wasEnabled)
                        ResendOutputs();
                    // a channel goes to its rail module where one has it, else to its joint module
                    for (int ch = 0; ch < cp.digitalOut.Length; ch++)
                    {
                        if (cp.digitalOut[ch] == m_SentOutputs[ch]) continue;
                        int rail = RailModule(hw, cp, ch);
                        if (rail >= 0)
                            hw.SetRailIO(rail, (ch - RailFirstChannel) % RailChannelStep, cp.digitalOut[ch]);
                        else if (ch < IOModules(hw, cp) * ChannelsPerModule)
                            hw.SetIO(ch / ChannelsPerModule, ch % ChannelsPerModule, cp.digitalOut[ch]);
                        else
                            continue;
                        m_SentOutputs[ch] = cp.digitalOut[ch];
                    }
                }
                WriteExternalOutputs(cp);

                if (connected)
                {
                    ReadStatus(hw);
                }

                // changes of this cycle
                bool moving = false;
                for (int i = 0; i < cp.axis.Length; i++)
                {
                    if (Math.Abs(cp.axis[i] - lastAxis[i]) > 1e-6) moving = true;
                }
                m_Moving = moving;
                changed = moving;
                if (!ArraysEqual(lastIn, cp.digitalIn))
                {
                    Pending(InputChannelStatesChanged);
                    changed = true;
                }
                if (!ArraysEqual(lastOut, cp.digitalOut))
                {
                    Pending(OutputChannelStatesChanged);
                    changed = true;
                }
                if (lastGripper != cp.gripperState)
                {
                    Pending(DesiredGripperStateChanged);
                    changed = true;
                }
                if (lastSensor != cp.flagSensorOn)
                {
                    Pending(SensorChanged);
                    changed = true;
                }
            }

            // The pose goes to the Blackboard when it changed, and once a second anyway.
            m_MsSincePose += dt;
            if (changed || m_MsSincePose >= 1000)
            {
                m_MsSincePose = 0;
                Blackboard.Instance.SetPose(2 * m_RobotNr, RobotState);
            }
        }

        // ms since the pose was last stored on the Blackboard
        private int m_MsSincePose = 0;

        /// <summary>
        /// runs one step of an interpolator; joints or pose it changed are completed by the
        /// kinematics
        /// </summary>
        private void RunInterpolator(Interpolator ipo, RobotState cp, int dt)
        {
            double[] axisBefore = (double[])cp.axis.Clone();
            Matrix44 matBefore = new Matrix44(cp.mat);
            ipo.GetNextPosition(dt, ref cp);

            bool axisChanged = false;
            for (int i = 0; i < cp.axis.Length; i++)
            {
                if (cp.axis[i] != axisBefore[i]) axisChanged = true;
            }
            if (axisChanged)
            {
                if (!ComputeForward(cp))
                {
                    Array.Copy(axisBefore, cp.axis, cp.axis.Length);
                    ipo.StopInterpolation(StopReason.ERROR);
                }
            }
            else if (Matrix44.IsDifferent(matBefore, cp.mat))
            {
                if (!ComputeInverse(cp, axisBefore))
                {
                    cp.mat = matBefore;
                    ipo.StopInterpolation(StopReason.ERROR);
                }
            }
        }

        /// <summary>
        /// moves by the jog values of the current mode
        /// </summary>
        private void Jog(RobotState cp, int dt)
        {
            double s = dt / 1000.0;
            double ovr = m_Override / 100.0;
            switch (m_Mode)
            {
                case MotionType.Joint:
                    {
                        double[] jog = new double[RobotKinematic.MAX_AXIS];
                        Blackboard.Instance.GetJogValuesJoint(ref jog);
                        double[] before = (double[])cp.axis.Clone();
                        bool any = false;
                        for (int j = 0; j < jog.Length && j < cp.axis.Length; j++)
                        {
                            if (jog[j] == 0 || !HasJoint(j)) continue;
                            // jog value 1 moves the joint at its maximum velocity times JogJoint and
                            // the override
                            cp.axis[j] += jog[j] * m_ScaleJogJoint * kinematic.jointMaxVelocities[j] * ovr * s;
                            any = true;
                        }
                        if (any && !ComputeForward(cp))
                        {
                            Array.Copy(before, cp.axis, cp.axis.Length);
                            ComputeForward(cp);
                        }
                        break;
                    }
                case MotionType.CartBase:
                case MotionType.CartTool:
                case MotionType.FSM:
                    {
                        double[] jog = new double[6];
                        if (m_Mode == MotionType.FSM)
                            Blackboard.Instance.GetJogValuesFTSensor(ref jog);
                        else
                            Blackboard.Instance.GetJogValuesCart(ref jog);
                        bool tool = m_Mode != MotionType.CartBase;
                        // jog value 1 moves 10 * JogCart mm/s and turns 10 * JogOri degree/s at 100 %
                        double[] v = new double[3];
                        for (int i = 0; i < 3; i++)
                        {
                            v[i] = jog[i] * m_ScaleJogCart * 10.0 * ovr;
                            if (!tool) v[i] += m_ExtVelocities[i] * ovr;
                        }
                        double vAbs = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
                        if (vAbs > kinematic.cartMaxVelocity && vAbs > 0)
                        {
                            for (int i = 0; i < 3; i++) v[i] *= kinematic.cartMaxVelocity / vAbs;
                        }
                        double dA = jog[3] * m_ScaleJogOri * 10.0 * ovr * s;
                        double dB = jog[4] * m_ScaleJogOri * 10.0 * ovr * s;
                        double dC = jog[5] * m_ScaleJogOri * 10.0 * ovr * s;
                        if (v[0] == 0 && v[1] == 0 && v[2] == 0 && dA == 0 && dB == 0 && dC == 0) break;

                        double[] before = (double[])cp.axis.Clone();
                        Matrix44 matBefore = new Matrix44(cp.mat);
                        Vector3 t = cp.mat.GetColumnVector(3);
                        Vector3 step = new Vector3(v[0] * s, v[1] * s, v[2] * s);
                        Matrix44 delta = new Matrix44();
                        delta.ABCToMatrix((float)dA, (float)dB, (float)dC);
                        if (tool)
                        {
                            t = t + step.x * cp.mat.GetColumnVector(0) + step.y * cp.mat.GetColumnVector(1) + step.z * cp.mat.GetColumnVector(2);
                            cp.mat = cp.mat * delta;
                        }
                        else
                        {
                            t = t + step;
                            cp.mat = delta * cp.mat;
                        }
                        cp.mat.SetColumnVector(3, t);
                        if (!ComputeInverse(cp, before))
                        {
                            cp.mat = matBefore;
                            Array.Copy(before, cp.axis, cp.axis.Length);
                        }
                        break;
                    }
                case MotionType.Platform:
                    {
                        if (!platformKinematic.IsInitialized) break;
                        double[] jog = new double[6];
                        Blackboard.Instance.GetJogValuesCart(ref jog);
                        platformKinematic.MovePlatform(jog[0] * m_ScaleJogCart * 10.0 * ovr, jog[1] * m_ScaleJogCart * 10.0 * ovr,
                            jog[5] * m_ScaleJogOri * 10.0 * ovr, false);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// forward kinematics of cp.axis into cp.mat and A, B, C; false when the kinematic refuses
        /// the joints (limits)
        /// </summary>
        private bool ComputeForward(RobotState cp)
        {
            try
            {
                kinematic.SetJoints(cp.axis, true);
                kinematic.GetPosition(ref cp.mat);
                cp.mat.MatrixToABC(ref cp.A, ref cp.B, ref cp.C);
                return true;
            }
            catch (Exception ex)
            {
                SetError("Kinematic: " + ex.Message, "Kinematic error");
                return false;
            }
        }

        /// <summary>
        /// inverse kinematics of cp.mat into cp.axis starting from the given joints; false when the
        /// pose cannot be reached
        /// </summary>
        private bool ComputeInverse(RobotState cp, double[] startJoints)
        {
            try
            {
                double[] joints = (double[])startJoints.Clone();
                if (!kinematic.SetPosition(cp.mat, joints, true))
                {
                    SetError("Kinematic: position cannot be reached", "Out of reach");
                    return false;
                }
                kinematic.GetJoints(ref joints);
                Array.Copy(joints, cp.axis, Math.Min(joints.Length, cp.axis.Length));
                cp.mat.MatrixToABC(ref cp.A, ref cp.B, ref cp.C);
                return true;
            }
            catch (Exception ex)
            {
                SetError("Kinematic: " + ex.Message, "Kinematic error");
                return false;
            }
        }

        private void ReadHWJoints(Hardware.HardwareProtocol hw, RobotState cp)
        {
            double[] j = (double[])cp.axis.Clone();
            hw.GetJoints(ref j);
            Array.Copy(j, cp.axis, Math.Min(j.Length, cp.axis.Length));
            ComputeForward(cp);
        }

        /// <summary>
        /// the modules whose inputs are read and whose outputs are written
        /// </summary>
        private static int IOModules(Hardware.HardwareProtocol hw, RobotState cp)
        {
            return Math.Min(hw.nrOfJoints, cp.digitalIn.Length / ChannelsPerModule);
        }

        private void ReadInputs(Hardware.HardwareProtocol hw, RobotState cp)
        {
            int modules = IOModules(hw, cp);
            for (int m = 0; m < modules; m++)
            {
                int din = 0;
                hw.GetDigitalIO(m, ref din);
                for (int b = 0; b < ChannelsPerModule; b++)
                {
                    cp.digitalIn[m * ChannelsPerModule + b] = ((din >> b) & 1) != 0;
                }
            }
            for (int k = 0; k < RailModules(hw, cp); k++)
            {
                string status = "";
                bool[] dIn = new bool[RailChannelsPerModule];
                hw.GetRailDIOStatus(k, ref status, ref dIn);
                Array.Copy(dIn, 0, cp.digitalIn, RailFirstChannel + k * RailChannelStep, RailChannelsPerModule);
            }
        }

        /// <summary>
        /// the DIN rail modules whose channels the robot has
        /// </summary>
        private static int RailModules(Hardware.HardwareProtocol hw, RobotState cp)
        {
            return Math.Min(hw.nrOfDIOModules, (cp.digitalIn.Length - RailFirstChannel) / RailChannelStep);
        }

        /// <summary>
        /// the DIN rail module that has channel ch; -1 for none
        /// </summary>
        private static int RailModule(Hardware.HardwareProtocol hw, RobotState cp, int ch)
        {
            int k = (ch - RailFirstChannel) / RailChannelStep;
            bool onRail = ch >= RailFirstChannel && k < RailModules(hw, cp) && (ch - RailFirstChannel) % RailChannelStep < RailChannelsPerModule;
            return onRail ? k : -1;
        }

        /// <summary>
        /// the external digital I/O module of the robot's platform (SensorManager creates it from the
        /// platform file); null without one and while a remote controller drives the robot
        /// </summary>
        private DravaLix.PkgHardware.ExternalDIO.ExternalDIO GetExternalDIO()
        {
            if (!platformKinematic.IsInitialized || m_UseRemote) return null;
            return DravaLix.PkgSensor.Manager.SensorManager.Instance.m_ExtDIO;
        }

        /// <summary>
        /// the robot's inputs from the module's DInOffset on are the module's inputs
        /// </summary>
        private void ReadExternalInputs(RobotState cp)
        {
            var dio = GetExternalDIO();
            if (dio == null) return;
            for (int ch = Math.Max(0, dio.DInOffset); ch < dio.DInOffset + dio.DInCount && ch < cp.digitalIn.Length; ch++)
            {
                cp.digitalIn[ch] = dio.GetDIn(ch);
            }
        }

        /// <summary>
        /// the robot's outputs from the module's DOutOffset on go to the module
        /// </summary>
        private void WriteExternalOutputs(RobotState cp)
        {
            var dio = GetExternalDIO();
            if (dio == null) return;
            for (int ch = Math.Max(0, dio.DOutOffset); ch < dio.DOutOffset + dio.DOutCount && ch < cp.digitalOut.Length; ch++)
            {
                dio.SetDOut(ch, cp.digitalOut[ch]);
            }
        }

        /// <summary>
        /// errors, temperatures, currents, supply voltage, gripper and referencing of the hardware
        /// </summary>
        private void ReadStatus(Hardware.HardwareProtocol hw)
        {
            int[] codes = new int[m_JointErrorCodes.Length];
            hw.GetError(ref codes);
            string[] strings = new string[m_JointErrorStrings.Length];
            hw.GetError(ref strings);
            if (!ArraysEqual(codes, m_JointErrorCodes) || !ArraysEqual(strings, m_JointErrorStrings))
            {
                m_JointErrorCodes = codes;
                m_JointErrorStrings = strings;
                Pending(JointErrorsChanged);
            }
            Array.Copy(codes, m_State.errorStateJoints, Math.Min(codes.Length, m_State.errorStateJoints.Length));
            string err = hw.GetError() ?? "";
            string errShort = hw.GetErrorShort() ?? "";
            // the robot's own error keeps its text until ResetError
            if (!m_RobotError && (err != m_ErrorMessage || errShort != m_ShortErrorMessage))
            {
                m_ErrorMessage = err;
                m_ShortErrorMessage = errShort;
                Pending(ErrorMessageChanged);
            }

            double[] temp = new double[m_Temperatures.Length];
            hw.GetTemperature(ref temp);
            if (!ArraysEqual(temp, m_Temperatures))
            {
                m_Temperatures = temp;
                Pending(TemperaturesChanged);
            }
            double[] cur = new double[m_Currents.Length];
            hw.GetCurrent(ref cur);
            if (!ArraysEqual(cur, m_Currents))
            {
                m_Currents = cur;
                Pending(MotorCurrentsChanged);
            }
            m_State.supplyVoltage = hw.supplyVoltage;
            if (hw.supplyVoltage != m_SupplyVoltage)
            {
                m_SupplyVoltage = hw.supplyVoltage;
                Pending(SupplyVoltageChanged);
            }
            double[] grip = new double[m_GripperPos.Length];
            hw.GetGripperPos(ref grip);
            if (!ArraysEqual(grip, m_GripperPos))
            {
                m_GripperPos = grip;
                Pending(CurrentGripperStateChanged);
            }
            bool mandatory = hw.ReferencingIsMandatory;
            if (mandatory != m_ReferencingMandatory)
            {
                m_ReferencingMandatory = mandatory;
                Pending(ReferencingMandatoryChanged);
            }
            bool referenced = hw.IsFullyReferenced;
            if (referenced != m_FullyReferenced)
            {
                m_FullyReferenced = referenced;
                Pending(ReferencingStateChanged);
            }
        }

        private void SetError(string message, string shortMessage)
        {
            m_RobotError = true;
            if (message != m_ErrorMessage)
            {
                m_Log.Error(message);
                m_ErrorMessage = message;
                m_ShortErrorMessage = shortMessage;
                Pending(ErrorMessageChanged);
            }
        }

        private static bool ArraysEqual<T>(T[] a, T[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (!Equals(a[i], b[i])) return false;
            }
            return true;
        }

        private void Pending(RobotChangedHandler handler)
        {
            if (handler == null) return;
            lock (m_PendingEvents)
            {
                m_PendingEvents.Add(handler);
            }
        }

        private void RaisePendingEvents()
        {
            RobotChangedHandler[] list;
            lock (m_PendingEvents)
            {
                list = m_PendingEvents.ToArray();
                m_PendingEvents.Clear();
            }
            foreach (var h in list)
            {
                try
                {
                    h(m_RobotNr);
                }
                catch (Exception ex)
                {
                    m_Log.Error("Robot event handler: " + ex.Message);
                }
            }
        }

        #endregion

        #region referencing

        /// <summary>
        /// References every joint of the robot in turn, then runs the referencing program when
        /// configured so.
        /// </summary>
        public void ReferenceAllJoints()
        {
            lock (m_Lock)
            {
                for (int j = 0; j < RobotKinematic.MAX_AXIS; j++)
                {
                    if (HasJoint(j)) m_RefQueue.Enqueue(j);
                }
                m_RunProgramAfterRefAll = IsReferencingProgramRunAfterRefAllConfig && !string.IsNullOrEmpty(ReferencingProgram);
            }
            ReferencingInProgressChanged?.Invoke(m_RobotNr);
        }

        public void ReferenceSingleJoint(int joint)
        {
            if (!HasJoint(joint)) return;
            lock (m_Lock)
            {
                m_RefQueue.Enqueue(joint);
            }
            ReferencingInProgressChanged?.Invoke(m_RobotNr);
        }

        /// <summary>
        /// external axis 0..2 is joint 6..8
        /// </summary>
        public void ReferenceSingleExternalJoint(int externalJoint)
        {
            ReferenceSingleJoint(6 + externalJoint);
        }

        /// <summary>
        /// one step of the joint towards its minimum; false, with the joints as before, when the
        /// kinematic refuses it (the joint's minimum), which ends the referencing without contact
        /// </summary>
        private bool ReferencingMove(RobotState cp, int j, int dt)
        {
            double[] before = (double[])cp.axis.Clone();
            cp.axis[j] -= 0.1 * kinematic.jointMaxVelocities[j] * dt / 1000.0;
            if (ComputeForward(cp)) return true;
            Array.Copy(before, cp.axis, cp.axis.Length);
            return false;
        }

        /// <summary>
        /// cancels all referencing still to do
        /// </summary>
        public void ResetReferencingInProgress()
        {
            lock (m_Lock)
            {
                m_RefQueue.Clear();
                m_RefJoint = -1;
                m_RunProgramAfterRefAll = false;
            }
            ReferencingInProgressChanged?.Invoke(m_RobotNr);
        }

        /// <summary>
        /// Referencing of one joint: it moves towards its minimum at a tenth of its maximum
        /// velocity until the module reports the zero contact, which then becomes the joint's zero.
        /// In simulation the joint is set to zero at once.
        /// </summary>
        private void ReferencingStep(Hardware.HardwareProtocol hw, bool connected, RobotState cp, int dt)
        {
            if (m_RefJoint < 0)
            {
                m_RefJoint = m_RefQueue.Dequeue();
                m_RefStart = DateTime.Now;
                m_Log.InfoFormat("Robot {0}: referencing joint {1}", m_RobotNr, m_RefJoint + 1);
            }
            int j = m_RefJoint;
            bool done = false;
            if (!connected)
            {
                cp.axis[j] = 0;
                ComputeForward(cp);
                done = true;
            }
            else if (hw.GetZeroContact(j))
            {
                hw.SetToZeroPos(j);
                hw.SetCalibrationFlag(j);
                hw.joints[j].flagReferenced = true;
                // the module answers the new offset later: the set point is the new zero at once
                cp.axis[j] = 0;
                ComputeForward(cp);
                done = true;
            }
            else if ((DateTime.Now - m_RefStart).TotalSeconds > 60 || cp.axis[j] <= kinematic.minMaxValues[j, 0] || !ReferencingMove(cp, j, dt))
            {
                SetError(string.Format(CultureInfo.InvariantCulture, "Referencing joint {0} failed: no zero contact", j + 1), "Referencing failed");
                m_RefQueue.Clear();
                m_RunProgramAfterRefAll = false;
                done = true;
            }

            if (done)
            {
                m_RefJoint = -1;
                Pending(ReferencingStateChanged);
                if (m_RefQueue.Count == 0)
                {
                    Pending(ReferencingInProgressChanged);
                    if (m_RunProgramAfterRefAll)
                    {
                        m_RunProgramAfterRefAll = false;
                        // stored relative to the Programs folder, as the referencing page writes it
                        string program = Path.Combine(Blackboard.Instance.DataDirectory, "Programs", ReferencingProgram);
                        ThreadPool.QueueUserWorkItem((o) =>
                        {
                            LoadProgram(program);
                            StartProgram();
                        });
                    }
                }
            }
        }

        #endregion

        #region PLC interface

        /// <summary>
        /// The PLC interface on the robot's digital I/O (Blackboard.plcInterfaceNr, -1 for a signal
        /// not used): the rising edge of a configured input starts its action, the configured
        /// outputs show the robot's state. A remote controller runs the interface on its own I/O.
        /// The actions take the lock or wait for the commands' init, so they run outside the loop,
        /// one after another.
        /// </summary>
        private void PLCInterface(RobotState cp, bool[] lastIn)
        {
            PLCInterfaceNumbers plc = Blackboard.Instance.plcInterfaceNr;
            if (!plc.flagActive || IsRemoteController()) return;

            List<Action> actions = new List<Action>();
            if (PLCEdge(cp, lastIn, plc.InEnable))
                actions.Add(() => { ResetError(); EnableMotor(); });
            if (PLCEdge(cp, lastIn, plc.InRequestReference))
            {
                if (plc.RefSequence != null && plc.RefSequence.Length > 0)
                    actions.Add(() => { foreach (int j in plc.RefSequence) ReferenceSingleJoint(j); });
                else
                    actions.Add(ReferenceAllJoints);
            }
            if (PLCEdge(cp, lastIn, plc.InPlay) || PLCEdge(cp, lastIn, plc.InAltStart))
                actions.Add(StartProgram);
            if (PLCEdge(cp, lastIn, plc.InPause))
                actions.Add(() => PauseProgram(StopReason.USER));
            if (PLCEdge(cp, lastIn, plc.InAltStop))
                actions.Add(() => StopProgram(StopReason.USER));
            if (PLCEdge(cp, lastIn, plc.InStartPlatformMission))
                actions.Add(Sequencer.Start);
            if (PLCEdge(cp, lastIn, plc.InAddJointCommand))
                actions.Add(() => { if (Ipo.CountPrograms > 0) Ipo.AddJoint(RobotState); });
            if (PLCEdge(cp, lastIn, plc.InAddLinearCommand))
                actions.Add(() => { if (Ipo.CountPrograms > 0) Ipo.AddLin(RobotState); });
            if (PLCEdge(cp, lastIn, plc.InShutdown))
                actions.Add(DravaLix.App.ShutdownComputer);
            if (actions.Count > 0)
            {
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    try
                    {
                        foreach (Action a in actions) a();
                    }
                    catch (Exception ex)
                    {
                        m_Log.Error("Robot PLC interface: " + ex.Message);
                    }
                });
            }

            bool error = GetErrorCode() != 0 || m_RobotError;
            bool running = Ipo.RunState == RunState.Running;
            PLCOut(cp, plc.OutNoError, !error);
            PLCOut(cp, plc.OutError, error);
            PLCOut(cp, plc.OutProgrammRunning, running);
            PLCOut(cp, plc.OutProgramRunning, running);
            PLCOut(cp, plc.OutProgramNotRunning, !running);
            PLCOut(cp, plc.OutRobotIsReferenced, HardwareInterface.IsFullyReferenced);
            PLCOut(cp, plc.OutPlatformMissionRunning, Sequencer.IsRunning());
        }

        private static bool PLCEdge(RobotState cp, bool[] lastIn, int channel)
        {
            return channel >= 0 && channel < cp.digitalIn.Length && cp.digitalIn[channel] && !lastIn[channel];
        }

        private static void PLCOut(RobotState cp, int channel, bool state)
        {
            if (channel >= 0 && channel < cp.digitalOut.Length) cp.digitalOut[channel] = state;
        }

        #endregion

        #region connection

        /// <summary>
        /// true while the protocol in use reports a connection
        /// </summary>
        public bool GetHWConnection()
        {
            Hardware.HardwareProtocol hw = HardwareInterface;
            return hw != null && hw.GetConnectionStatus();
        }

        /// <summary>
        /// true while connected to a remote controller
        /// </summary>
        public bool IsRemoteController()
        {
            return m_UseRemote && HardwareInterfaceRemote != null;
        }

        /// <summary>
        /// connects the protocol of the robot file
        /// </summary>
        public void ConnectToHardwareDirect()
        {
            if (GetHWConnection()) return;
            m_UseRemote = false;
            try
            {
                HardwareInterfaceDirect.Connect();
            }
            catch (Exception ex)
            {
                SetError("Connect: " + ex.Message, "Not connected");
            }
            AfterConnectionChange();
        }

        /// <summary>
        /// connects to a remote controller through the CRI client
        /// </summary>
        public void ConnectToHardwareRemote()
        {
            if (GetHWConnection()) return;
            try
            {
                if (HardwareInterfaceRemote == null)
                {
                    HardwareInterfaceRemote = new Hardware.HardwareProtocolCRIClient();
                    HardwareInterfaceRemote.rk = kinematic;
                    HardwareInterfaceRemote.Init(m_Name, m_Type, RobotConfigFileName);
                    HardwareInterfaceRemote.ToolLink = HardwareInterfaceDirect.ToolLink;
                }
                m_UseRemote = true;
                HardwareInterfaceRemote.Connect();
                if (!HardwareInterfaceRemote.GetConnectionStatus())
                {
                    m_UseRemote = false;
                }
            }
            catch (Exception ex)
            {
                m_UseRemote = false;
                SetError("Connect remote: " + ex.Message, "Not connected");
            }
            AfterConnectionChange();
        }

        public void DisconnectFromHardware()
        {
            DisconnectFromHardware(true);
        }

        /// <summary>
        /// disconnects the protocol in use; bJoin waits for its threads
        /// </summary>
        public void DisconnectFromHardware(bool bJoin)
        {
            try
            {
                HardwareInterface?.Disconnect(bJoin);
            }
            catch (Exception ex)
            {
                m_Log.Error("Disconnect: " + ex.Message);
            }
            m_UseRemote = false;
            AfterConnectionChange();
        }

        private void AfterConnectionChange()
        {
            bool connected = GetHWConnection();
            if (connected)
            {
                ReadHWPosition();
                lock (m_Lock)
                {
                    // outputs are sent again after a new connection
                    for (int i = 0; i < m_SentOutputs.Length; i++) m_SentOutputs[i] = !m_State.digitalOut[i];
                }
            }
            m_Log.InfoFormat("Robot {0}: {1}", m_RobotNr, connected ? (IsRemoteController() ? "connected to remote controller" : "connected") : "not connected");
            ConnectionChanged?.Invoke(m_RobotNr);
            HardwareInterfaceChanged?.Invoke(m_RobotNr);
            ToolLinkChanged?.Invoke(m_RobotNr);
            ToolProtocolChanged?.Invoke(m_RobotNr);
            IsRunStateAwareChanged?.Invoke(m_RobotNr);
        }

        /// <summary>
        /// takes the hardware joint positions as the set point
        /// </summary>
        public void ReadHWPosition()
        {
            if (!GetHWConnection()) return;
            lock (m_Lock)
            {
                ReadHWJoints(HardwareInterface, m_State);
            }
        }

        public void EnableMotor()
        {
            if (!GetHWConnection()) return;
            ReadHWPosition();
            // the hardware is used by one thread at a time: the cycle holds the lock while it calls it
            lock (m_Lock)
            {
                HardwareInterface.EnableMotor(true);
                ResendOutputs();
            }
            MotionEnabledChanged?.Invoke(m_RobotNr);
        }

        public void DisableMotor()
        {
            if (!GetHWConnection()) return;
            lock (m_Lock) HardwareInterface.EnableMotor(false);
            MotionEnabledChanged?.Invoke(m_RobotNr);
        }

        public void ResetError()
        {
            lock (m_Lock)
            {
                if (GetHWConnection())
                {
                    HardwareInterface.ResetError();
                    ResendOutputs();
                }
                m_RobotError = false;
                m_ErrorMessage = "";
                m_ShortErrorMessage = "";
            }
            ErrorMessageChanged?.Invoke(m_RobotNr);
        }

        /// <summary>
        /// the protocol clears the module outputs on Reset and Enable: those on go again in the next cycle
        /// </summary>
        private void ResendOutputs()
        {
            for (int ch = 0; ch < m_SentOutputs.Length; ch++) if (m_State.digitalOut[ch]) m_SentOutputs[ch] = false;
        }

        /// <summary>
        /// sets the current position of every joint as its zero
        /// </summary>
        public void SetToZero()
        {
            if (GetHWConnection())
            {
                for (int j = 0; j < HardwareInterface.nrOfJoints; j++)
                {
                    lock (m_Lock) HardwareInterface.SetToZeroPos(j);
                }
            }
            else
            {
                lock (m_Lock)
                {
                    for (int j = 0; j < m_State.axis.Length; j++) m_State.axis[j] = 0;
                    ComputeForward(m_State);
                }
            }
        }

        public void SetZeroTorqueMode(bool enable)
        {
            if (enable && !m_ZeroTorqueAllowed)
            {
                m_Log.Warn("Zero torque mode is not allowed for this robot");
                return;
            }
            m_ZeroTorqueEnabled = enable;
        }

        /// <summary>
        /// writes the robot's data to the log and the hardware parameters to a file
        /// </summary>
        public void LogRobotData()
        {
            m_Log.InfoFormat("Robot {0} \"{1}\", type {2}, file {3}", m_RobotNr, m_Name, m_Type, RobotConfigFileName);
            m_Log.InfoFormat("  kinematic {0}: {1} axes, {2} external axes, cart. max. velocity {3} mm/s",
                kinematic.GetType().Name, kinematic.nrOfAxis, kinematic.nrOfExternalAxis, kinematic.cartMaxVelocity);
            for (int j = 0; j < RobotKinematic.MAX_AXIS; j++)
            {
                if (!HasJoint(j)) continue;
                m_Log.InfoFormat("  joint {0}: min {1} max {2} vel. max {3} acc. max {4}", j + 1,
                    kinematic.minMaxValues[j, 0], kinematic.minMaxValues[j, 1], kinematic.jointMaxVelocities[j], kinematic.jointMaxAccelerations[j]);
            }
            m_Log.InfoFormat("  protocol {0}, connected {1}", HardwareInterface.ProtocolName, GetHWConnection());
            foreach (var axis in m_ExternalAxes) m_Log.InfoFormat("  external axis {0}", axis);

            if (!GetHWConnection()) return;
            string fileName = Path.Combine(Path.Combine(Blackboard.Instance.DataDirectory, "Backup"),
                "RobotData_" + m_RobotNr.ToString(CultureInfo.InvariantCulture) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".xml");
            try
            {
                if (HardwareInterface.ReadAllData(fileName, true))
                    ParameterFileWritten?.Invoke(m_RobotNr, fileName);
                else
                    ParameterFileError?.Invoke(m_RobotNr, fileName, "could not read the parameters");
            }
            catch (Exception ex)
            {
                ParameterFileError?.Invoke(m_RobotNr, fileName, ex.Message);
            }
        }

        #endregion

        #region hardware values

        /// <summary>
        /// or of all joint error codes (Kinematic.ErrorCode bits)
        /// </summary>
        public int GetErrorCode()
        {
            int code = 0;
            foreach (int c in m_JointErrorCodes) code |= c;
            return code;
        }

        public int GetErrorCode(int joint)
        {
            return (joint >= 0 && joint < m_JointErrorCodes.Length) ? m_JointErrorCodes[joint] : 0;
        }

        public string GetErrorString(int joint)
        {
            return (joint >= 0 && joint < m_JointErrorStrings.Length && m_JointErrorStrings[joint] != null) ? m_JointErrorStrings[joint] : "";
        }

        public string GetErrorMessage()
        {
            return m_ErrorMessage;
        }

        public double GetTemperature(int joint)
        {
            return (joint >= 0 && joint < m_Temperatures.Length) ? m_Temperatures[joint] : 0;
        }

        public double GetMotorCurrent(int joint)
        {
            return (joint >= 0 && joint < m_Currents.Length) ? m_Currents[joint] : 0;
        }

        public double GetSupplyVoltage()
        {
            return m_SupplyVoltage;
        }

        /// <summary>
        /// frequency of the main loop (Hz) and of the hardware's own cycle (Hz, 0 when not
        /// connected)
        /// </summary>
        public void GetFrequency(out double ipoFrequency, out double hwFrequency)
        {
            double t = m_CycleTimeMeasured;
            ipoFrequency = t > 0 ? 1000.0 / t : 0;
            hwFrequency = GetHWConnection() ? HardwareInterface.GetFrequency() : 0;
        }

        #endregion

        #region motion mode and override

        public MotionType GetMode()
        {
            return m_Mode;
        }

        public void SetMode(MotionType mode)
        {
            if (mode == m_Mode) return;
            lock (m_Lock)
            {
                m_Mode = mode;
                m_ExtVelocities = new double[3];
            }
            MotionTypeChanged?.Invoke(m_RobotNr);
        }

        /// <summary>
        /// Cartesian velocities in mm/s (base frame) added to the jog in base mode, as the PLC
        /// sends them
        /// </summary>
        public void SetVelocities(double vx, double vy, double vz)
        {
            lock (m_Lock)
            {
                m_ExtVelocities = new double[] { vx, vy, vz };
            }
        }

        /// <summary>
        /// override in percent
        /// </summary>
        public double GetOverride()
        {
            return m_Override;
        }

        public void SetOverride(double percent)
        {
            percent = Math.Max(0, Math.Min(100, percent));
            if (percent == m_Override) return;
            m_Override = percent;
            Ipo.SetTimeScale(percent / 100.0);
            Ipo3.SetTimeScale(percent / 100.0);
            OverrideChanged?.Invoke(m_RobotNr);
        }

        #endregion

        #region joints and external axes

        /// <summary>
        /// true for the robot's own axes (0..5) and the external axes it has (6..8)
        /// </summary>
        public bool HasJoint(int joint)
        {
            if (kinematic == null || joint < 0) return false;
            if (joint < 6) return joint < kinematic.nrOfAxis;
            if (joint < RobotKinematic.MAX_AXIS) return (joint - 6) < Math.Max(kinematic.nrOfExternalAxis, m_ExternalAxes.Count);
            return false;
        }

        /// <summary>
        /// external axis 0..2 of the robot file, null when there is none
        /// </summary>
        public DravaLix.PkgHardware.ExternalAxis GetExternalAxis(int index)
        {
            return (index >= 0 && index < m_ExternalAxes.Count) ? m_ExternalAxes[index] : null;
        }

        /// <summary>
        /// the kinematic's tool is attached (project open, tool change): the protocols drive it as
        /// their ToolLink, where the gripper pages find it
        /// </summary>
        public void AttachTool()
        {
            HardwareInterfaceDirect.ToolLink = kinematic.tool;
            if (HardwareInterfaceRemote != null) HardwareInterfaceRemote.ToolLink = kinematic.tool;
            ToolLinkChanged?.Invoke(m_RobotNr);
        }

        #endregion

        #region digital inputs and outputs

        public string GetInputPortName(int channel)
        {
            return (channel >= 0 && channel < m_InputNames.Length) ? m_InputNames[channel] : null;
        }

        public void SetInputPortName(int channel, string name)
        {
            if (channel < 0 || channel >= m_InputNames.Length) return;
            if (m_InputNames[channel] == name) return;
            m_InputNames[channel] = name;
            InputChannelNamesChanged?.Invoke(m_RobotNr);
        }

        public string GetOutputPortName(int channel)
        {
            return (channel >= 0 && channel < m_OutputNames.Length) ? m_OutputNames[channel] : null;
        }

        public void SetOutputPortName(int channel, string name)
        {
            if (channel < 0 || channel >= m_OutputNames.Length) return;
            if (m_OutputNames[channel] == name) return;
            m_OutputNames[channel] = name;
            OutputChannelNamesChanged?.Invoke(m_RobotNr);
        }

        /// <summary>
        /// the PLC mapping changed: listeners refresh the shown channel names
        /// </summary>
        public void UpdateIOPortNameOverlays()
        {
            InputChannelNamesChanged?.Invoke(m_RobotNr);
            OutputChannelNamesChanged?.Invoke(m_RobotNr);
        }

        public bool GetInputPortState(int channel)
        {
            lock (m_Lock)
            {
                return channel >= 0 && channel < m_State.digitalIn.Length && m_State.digitalIn[channel];
            }
        }

        public bool GetOutputPortState(int channel)
        {
            lock (m_Lock)
            {
                return channel >= 0 && channel < m_State.digitalOut.Length && m_State.digitalOut[channel];
            }
        }

        /// <summary>
        /// sets an output by hand; the main loop sends it
        /// </summary>
        public void SetDOut(int channel, bool state)
        {
            lock (m_Lock)
            {
                if (channel < 0 || channel >= m_State.digitalOut.Length || m_State.digitalOut[channel] == state) return;
                m_State.digitalOut[channel] = state;
            }
            OutputChannelStatesChanged?.Invoke(m_RobotNr);
        }

        /// <summary>
        /// sets an output on request of the PLC interface
        /// </summary>
        public void SetManualDOut(int channel, bool state)
        {
            SetDOut(channel, state);
        }

        #endregion

        #region programs

        /// <summary>
        /// loads a program as the robot program
        /// </summary>
        public void LoadProgram(string fileName)
        {
            LoadProgram(0, fileName);
        }

        /// <summary>
        /// loads a program into program slot pNr of the robot program
        /// </summary>
        public void LoadProgram(int pNr, string fileName)
        {
            if (Ipo.RunState != RunState.NotRunning)
            {
                m_Log.Error("Cannot load a program while the robot program runs");
                return;
            }
            double[] dummy = new double[6];
            Ipo.ReadProgram(pNr, fileName, ref dummy, false);
        }

        /// <summary>
        /// loads the logic program; the main loop starts it, and it runs repeatedly beside the
        /// robot program
        /// </summary>
        public void LoadLogicProgram(string fileName)
        {
            Ipo2.StopInterpolation(StopReason.USER);
            double[] dummy = new double[6];
            Ipo2.ReadProgram(0, fileName, ref dummy, false);
        }

        /// <summary>
        /// removes all programs of the robot program
        /// </summary>
        public void DeleteProgram()
        {
            Ipo.RemoveAllPrograms();
        }

        /// <summary>
        /// Starts (or resumes) the robot program. A remote controller is told to start; a
        /// connected robot needs its motors enabled.
        /// </summary>
        public void StartProgram()
        {
            if (IsRemoteController())
            {
                HardwareInterfaceRemote.SendCmdToRobot("Start");
                return;
            }
            if (GetHWConnection() && !HardwareInterface.GetMotorEnabled())
            {
                SetError("Cannot start program: motors are not enabled", "Motor not enabled");
                return;
            }
            Ipo3.StopInterpolation(StopReason.USER);
            Ipo.SetTimeScale(m_Override / 100.0);
            Ipo.StartInterpolation(RobotState, m_Override / 100.0);
        }

        public void StopProgram(StopReason reason)
        {
            Ipo.StopInterpolation(reason);
            Ipo3.StopInterpolation(reason);
        }

        public void PauseProgram(StopReason reason)
        {
            Ipo.PauseInterpolation(reason);
        }

        /// <summary>
        /// stops the robot program and single moves where they are
        /// </summary>
        public void StopSimulation(StopReason reason = StopReason.USER)
        {
            StopProgram(reason);
        }

        public bool IsRunning()
        {
            return Ipo.IsRunning() || Ipo3.IsRunning();
        }

        #endregion
    }
}
