using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using CollisionDetection;

namespace DataTypes
{
    /// <summary>
    /// The program's global state and event bus. Each ...Changed event is raised when its value
    /// changes (not when the same value is set again), on the thread that set it.
    ///
    /// Pose slots: the slot of robot r is 2 * r (the state the kinematics calculated); SetPose
    /// stores a copy and raises PoseChanged with the robot number (slot / 2). The offset of a slot is
    /// the position (mm) and ABC orientation (degrees) of that scene element in the world.
    /// Robot names and types come from the robots of the KinematicsManager.
    /// </summary>
    public class Blackboard
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Blackboard m_Instance = new Blackboard();

        public static Blackboard Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// Older spelling of Instance.
        /// </summary>
        public static Blackboard instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// Indices of the system variables (GetSystemVar, IncreaseSystemVariables). Uptimes are in
        /// minutes.
        /// </summary>
        public enum SystemVarIdx
        {
            UPTIME_TOTAL = 0,
            UPTIME_LAST_BOOT = 1,
            UPTIME_MOTORS_ENABLED = 2,
            UPTIME_IN_MOTION = 3,
            PROGRAM_START_CNT = 4
        }

        private readonly object m_Lock = new object();

        #region Events
        public event ChangedHandler ActiveRobotChanged;
        public event ChangedHandler SelectedRobotChanged;
        public event ChangedHandler SelectedRobotAxisChanged;
        public event ChangedHandler HighlightedRobotChanged;
        public event ChangedHandler HighlightedRobotAxisChanged;
        public event ChangedHandler ExpertModeChanged;
        public event ChangedHandler SceneChanged;
        public event ChangedHandler CameraChanged;
        public event ChangedHandler InteractionElementButtonGripperChanged;
        public event ChangedHandler ProgramStatisticsChanged;
        public event ChangedHandler UptimeChanged;
        public event ChangedHandler ProgramVariableChanged_Cycles;
        public event ChangedHandler ProgramVariableChanged_PartsGood;
        public event ChangedHandler ProgramVariableChanged_PartsFail;
        /// <summary>
        /// Raised with the robot number whose pose slot was set.
        /// </summary>
        public event Kinematic.RobotChangedHandler PoseChanged;

        private FileChangedHandler m_LocalFileChanged;
        /// <summary>
        /// Raised with the full path of a file changed in the Programs folder under DataDirectory
        /// (or its subfolders). The watcher starts with the first subscriber.
        /// </summary>
        public event FileChangedHandler LocalFileChanged
        {
            add
            {
                lock (m_Lock)
                {
                    m_LocalFileChanged += value;
                }
                UpdateProgramsWatcher();
            }
            remove
            {
                lock (m_Lock)
                {
                    m_LocalFileChanged -= value;
                }
            }
        }
        #endregion

        #region Directories
        private string m_RootDirectory;
        private string m_DataDirectory;

        /// <summary>
        /// The program's root folder (two folders above the executable), holding BELBEFENFrontend.xml.
        /// </summary>
        public string RootDirectory
        {
            get { return m_RootDirectory; }
            set { m_RootDirectory = value; }
        }

        /// <summary>
        /// The Data folder with Projects, Programs, Tools, Robots ...
        /// </summary>
        public string DataDirectory
        {
            get { return m_DataDirectory; }
            set
            {
                m_DataDirectory = value;
                UpdateProgramsWatcher();
            }
        }

        /// <summary>
        /// Older form of DataDirectory, ending with a separator.
        /// </summary>
        public string stringDataDirectory
        {
            get { return m_DataDirectory + "\\"; }
        }

        private FileSystemWatcher m_ProgramsWatcher;

        private void UpdateProgramsWatcher()
        {
            lock (m_Lock)
            {
                if (m_LocalFileChanged == null || m_DataDirectory == null)
                    return;
                string folder = Path.Combine(m_DataDirectory, "Programs");
                if (m_ProgramsWatcher != null && m_ProgramsWatcher.Path == folder)
                    return;
                if (m_ProgramsWatcher != null)
                {
                    m_ProgramsWatcher.Dispose();
                    m_ProgramsWatcher = null;
                }
                if (!Directory.Exists(folder))
                {
                    log.WarnFormat("Programs folder {0} not found, file changes are not watched", folder);
                    return;
                }
                try
                {
                    m_ProgramsWatcher = new FileSystemWatcher(folder);
                    m_ProgramsWatcher.IncludeSubdirectories = true;
                    m_ProgramsWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
                    m_ProgramsWatcher.Changed += OnProgramsFolderChanged;
                    m_ProgramsWatcher.Created += OnProgramsFolderChanged;
                    m_ProgramsWatcher.Renamed += OnProgramsFolderChanged;
                    m_ProgramsWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    log.Error("Could not watch the Programs folder: " + ex.Message);
                    m_ProgramsWatcher = null;
                }
            }
        }

        private void OnProgramsFolderChanged(object sender, FileSystemEventArgs e)
        {
            m_LocalFileChanged?.Invoke(e.FullPath);
        }
        #endregion

        #region Robots, selection, modes
        private int m_ActiveRobot;
        private int m_SelectedRobotNr;
        private int m_SelectedRobotAxis = -1;
        private int m_HighlightedRobotNr = -1;
        private int m_HighlightedRobotAxis = -1;
        private bool m_ExpertMode;
        private bool m_InteractionElementButtonGripper;

        public int ActiveRobot
        {
            get { return m_ActiveRobot; }
            set
            {
                if (m_ActiveRobot == value) return;
                m_ActiveRobot = value;
                ActiveRobotChanged?.Invoke();
            }
        }

        /// <summary>
        /// Name of the active robot, "" without one.
        /// </summary>
        public string ActiveRobotName
        {
            get
            {
                string name = "", type = "", simple = "";
                GetNameAndType(m_ActiveRobot, ref name, ref type, ref simple);
                return name;
            }
        }

        /// <summary>
        /// Type of the active robot (the path below Data\Robots), "" without one.
        /// </summary>
        public string ActiveRobotType
        {
            get
            {
                string name = "", type = "", simple = "";
                GetNameAndType(m_ActiveRobot, ref name, ref type, ref simple);
                return type;
            }
        }

        public int SelectedRobotNr
        {
            get { return m_SelectedRobotNr; }
            set
            {
                if (m_SelectedRobotNr == value) return;
                m_SelectedRobotNr = value;
                SelectedRobotChanged?.Invoke();
            }
        }

        /// <summary>
        /// Selected joint of the selected robot, -1 for none.
        /// </summary>
        public int SelectedRobotAxis
        {
            get { return m_SelectedRobotAxis; }
            set
            {
                if (m_SelectedRobotAxis == value) return;
                m_SelectedRobotAxis = value;
                SelectedRobotAxisChanged?.Invoke();
            }
        }

        /// <summary>
        /// Robot under the mouse, -1 for none.
        /// </summary>
        public int HighlightedRobotNr
        {
            get { return m_HighlightedRobotNr; }
            set
            {
                if (m_HighlightedRobotNr == value) return;
                m_HighlightedRobotNr = value;
                HighlightedRobotChanged?.Invoke();
            }
        }

        /// <summary>
        /// Joint under the mouse, -1 for none.
        /// </summary>
        public int HighlightedRobotAxis
        {
            get { return m_HighlightedRobotAxis; }
            set
            {
                if (m_HighlightedRobotAxis == value) return;
                m_HighlightedRobotAxis = value;
                HighlightedRobotAxisChanged?.Invoke();
            }
        }

        public bool ExpertMode
        {
            get { return m_ExpertMode; }
            set
            {
                if (m_ExpertMode == value) return;
                m_ExpertMode = value;
                ExpertModeChanged?.Invoke();
            }
        }

        public bool InteractionElementButtonGripper
        {
            get { return m_InteractionElementButtonGripper; }
            set
            {
                if (m_InteractionElementButtonGripper == value) return;
                m_InteractionElementButtonGripper = value;
                InteractionElementButtonGripperChanged?.Invoke();
            }
        }

        /// <summary>
        /// Robot name, type (the path below Data\Robots, e.g. "Brand\Model6") and simple type (its
        /// last part, "Model6") of robot robotNr. Without such a robot the strings stay unchanged.
        /// </summary>
        public void GetNameAndType(int blackboardType, ref string name, ref string coordFrame, ref string toolUsed)
        {
            Kinematic.KinematicsManager km = Kinematic.KinematicsManager.Instance;
            if (!km.IsValidRobotNr(blackboardType))
                return;
            var kin = km.Robot(blackboardType).kinematic;
            if (kin == null)
                return;
            name = kin.RobotName;
            coordFrame = kin.RobotType;
            toolUsed = kin.RobotType == null ? null : Path.GetFileName(kin.RobotType.Replace('\\', '/'));
        }

        /// <summary>
        /// Tool (gripper) file name of robot robotNr; stays unchanged when none is set.
        /// </summary>
        public void GetGripperType(int robotNr, ref string gripperType)
        {
            if (robotNr >= 0 && robotNr < toolNames.Length && toolNames[robotNr] != null)
                gripperType = toolNames[robotNr];
        }

        /// <summary>
        /// Pose slot of the robot with this name and type, -1 if there is none.
        /// </summary>
        public int GetNr(string name, string type)
        {
            Kinematic.KinematicsManager km = Kinematic.KinematicsManager.Instance;
            for (int i = 0; i < km.CountRobots; i++)
            {
                string n = null, t = null, s = null;
                GetNameAndType(i, ref n, ref t, ref s);
                if (n == name && t == type)
                    return 2 * i;
            }
            return -1;
        }
        #endregion

        #region Poses and offsets
        private readonly Dictionary<int, RobotState> m_Poses = new Dictionary<int, RobotState>();
        private readonly Dictionary<int, Vector3[]> m_Offsets = new Dictionary<int, Vector3[]>();

        /// <summary>
        /// A copy of the state of slot nr; a new RobotState for a slot never set.
        /// </summary>
        public void GetPose(int nr, ref RobotState state)
        {
            lock (m_Lock)
            {
                RobotState s;
                state = m_Poses.TryGetValue(nr, out s) ? new RobotState(s) : new RobotState();
            }
        }

        /// <summary>
        /// The pose of the robot with this name and type; state stays unchanged without such a robot.
        /// </summary>
        public void GetPose(string name, string coordFrame, ref RobotState state)
        {
            int nr = GetNr(name, coordFrame);
            if (nr >= 0)
                GetPose(nr, ref state);
        }

        /// <summary>
        /// Stores a copy of state in slot nr and raises PoseChanged(nr / 2).
        /// </summary>
        public void SetPose(int nr, RobotState state)
        {
            lock (m_Lock)
            {
                m_Poses[nr] = new RobotState(state);
            }
            PoseChanged?.Invoke(nr / 2);
        }

        /// <summary>
        /// The pose of slot nr in world coordinates: the slot's offset applied to its pose.
        /// </summary>
        public void GetPoseGlobal(int nr, ref RobotState state)
        {
            RobotState local = new RobotState();
            GetPose(nr, ref local);
            Vector3 pos = new Vector3(), ori = new Vector3();
            GetOffset(nr, ref pos, ref ori);
            local.mat = local.mat * new Matrix44(pos, ori);
            local.mat.MatrixToABC(ref local.A, ref local.B, ref local.C);
            state = local;
        }

        /// <summary>
        /// Simulated digital input ch of slot nr.
        /// </summary>
        public void SetDIn(int nr, int ch, bool value)
        {
            lock (m_Lock)
            {
                RobotState s;
                if (!m_Poses.TryGetValue(nr, out s))
                {
                    s = new RobotState();
                    m_Poses[nr] = s;
                }
                if (ch < 0 || ch >= s.digitalIn.Length || s.digitalIn[ch] == value)
                    return;
                s.digitalIn[ch] = value;
            }
            PoseChanged?.Invoke(nr / 2);
        }

        /// <summary>
        /// Position and ABC orientation of slot nr in the world; zero for a slot never set.
        /// </summary>
        public void GetOffset(int nr, ref Vector3 pos, ref Vector3 ori)
        {
            lock (m_Lock)
            {
                Vector3[] o;
                if (m_Offsets.TryGetValue(nr, out o))
                {
                    pos = new Vector3(o[0]);
                    ori = new Vector3(o[1]);
                }
                else
                {
                    pos = new Vector3();
                    ori = new Vector3();
                }
            }
        }

        /// <summary>
        /// Offset of the robot with this name and type; unchanged without such a robot.
        /// </summary>
        public void GetOffset(string name, string type, ref Vector3 pos, ref Vector3 ori)
        {
            int nr = GetNr(name, type);
            if (nr >= 0)
                GetOffset(nr, ref pos, ref ori);
        }

        /// <summary>
        /// Sets the offset of slot nr and raises SceneChanged.
        /// </summary>
        public void SetOffset(int nr, Vector3 pos, Vector3 ori)
        {
            lock (m_Lock)
            {
                m_Offsets[nr] = new Vector3[] { new Vector3(pos), new Vector3(ori) };
            }
            SceneChanged?.Invoke();
        }

        /// <summary>
        /// Offset of the marker to the robot's reference point, in the robot's frame.
        /// </summary>
        public Vector3 robotOnMarkerOffset = new Vector3();

        /// <summary>
        /// Pose of the table (world frame of the sensor points).
        /// </summary>
        public Matrix44 positionTable = new Matrix44();

        private Vector3 m_CameraPositionInitial = new Vector3();
        private Vector3 m_CameraRotationInitial = new Vector3();

        /// <summary>
        /// Camera translation the view resets to; setting it raises CameraChanged.
        /// </summary>
        public Vector3 CameraPositionInitial
        {
            get { return m_CameraPositionInitial; }
            set
            {
                if (m_CameraPositionInitial == value) return;
                m_CameraPositionInitial = new Vector3(value);
                CameraChanged?.Invoke();
            }
        }

        /// <summary>
        /// Camera rotation (x, y in degrees) the view resets to; setting it raises CameraChanged.
        /// </summary>
        public Vector3 CameraRotationInitial
        {
            get { return m_CameraRotationInitial; }
            set
            {
                if (m_CameraRotationInitial == value) return;
                m_CameraRotationInitial = new Vector3(value);
                CameraChanged?.Invoke();
            }
        }
        #endregion

        #region Selection
        private string m_SelectionName = "";
        private string m_SelectionDescription = "";

        /// <summary>
        /// Pose of the selected point (the translation is the point in world coordinates).
        /// </summary>
        public RobotState selectionPos = new RobotState();
        public SelectionMode selectionMode = SelectionMode.None;
        /// <summary>
        /// Curves picked in Border or Intersection mode.
        /// </summary>
        public List<List<BorderPoint>> selectedCurve = new List<List<BorderPoint>>();
        public ProgGenOri programGenerationOri = ProgGenOri.RobotOri;

        public void GetSelectionInfo(ref string name, ref string description, ref RobotState state)
        {
            lock (m_Lock)
            {
                name = m_SelectionName;
                description = m_SelectionDescription;
                state = new RobotState(selectionPos);
            }
        }

        /// <summary>
        /// Sets what is selected in the scene: its name, description and pose.
        /// </summary>
        public void SetSelectionInfo(string name, string description, RobotState state)
        {
            lock (m_Lock)
            {
                m_SelectionName = name;
                m_SelectionDescription = description;
                selectionPos = new RobotState(state);
            }
        }

        /// <summary>
        /// Clears the selected element and the selected curves.
        /// </summary>
        public void ResetSelectionInfo()
        {
            lock (m_Lock)
            {
                m_SelectionName = "";
                m_SelectionDescription = "";
                selectionPos = new RobotState();
                selectedCurve.Clear();
            }
        }

        public void SelectionAddCurve(List<BorderPoint> points)
        {
            lock (m_Lock)
            {
                selectedCurve.Add(points);
            }
            log.InfoFormat("Selection: curve with {0} points added, {1} curves selected", points.Count, selectedCurve.Count);
        }

        private readonly List<CollisionMessage> m_CollisionMessages = new List<CollisionMessage>();

        /// <summary>
        /// Logs a collision and keeps the last 100.
        /// </summary>
        public void AddCollisionMessage(CollisionMessage msg)
        {
            lock (m_Lock)
            {
                m_CollisionMessages.Add(msg);
                if (m_CollisionMessages.Count > 100)
                    m_CollisionMessages.RemoveAt(0);
            }
            log.WarnFormat("Collision {0} - {1} at {2}", msg.partnerOne, msg.partnerTwo, msg.collTime.ToString("HH:mm:ss.fff"));
        }
        #endregion

        #region Jog values
        private double[] m_JogValuesCart = new double[6];
        private double[] m_JogValuesJoint = new double[Kinematic.RobotKinematic.MAX_AXIS];
        private double[] m_JogValuesFTSensor = new double[6];

        /// <summary>
        /// Cartesian jog input X, Y, Z, A, B, C (-1..1).
        /// </summary>
        public void SetJogValuesCart(double[] values)
        {
            lock (m_Lock) m_JogValuesCart = (double[])values.Clone();
        }

        public void GetJogValuesCart(ref double[] values)
        {
            lock (m_Lock) values = (double[])m_JogValuesCart.Clone();
        }

        /// <summary>
        /// Joint jog input A1..A6, E1..E3 (-1..1).
        /// </summary>
        public void SetJogValuesJoint(double[] values)
        {
            lock (m_Lock) m_JogValuesJoint = (double[])values.Clone();
        }

        public void GetJogValuesJoint(ref double[] values)
        {
            lock (m_Lock) values = (double[])m_JogValuesJoint.Clone();
        }

        /// <summary>
        /// Force/torque sensor values used for jogging.
        /// </summary>
        public void SetJogValuesFTSensor(double[] values)
        {
            lock (m_Lock) m_JogValuesFTSensor = (double[])values.Clone();
        }

        public void GetJogValuesFTSensor(ref double[] values)
        {
            lock (m_Lock) values = (double[])m_JogValuesFTSensor.Clone();
        }
        #endregion

        #region Configuration
        /// <summary>
        /// PLC signal numbers; -1 for a signal not used.
        /// </summary>
        public PLCInterfaceNumbers plcInterfaceNr = new PLCInterfaceNumbers
        {
            InRequestReference = -1, InPlay = -1, InEnable = -1, InPause = -1, InAltStart = -1,
            InAltStop = -1, InShutdown = -1, InStartPlatformMission = -1, InAddJointCommand = -1,
            InAddLinearCommand = -1, OutNoError = -1, OutError = -1, OutProgrammRunning = -1,
            OutProgramRunning = -1, OutProgramNotRunning = -1, OutRobotIsReferenced = -1,
            OutPlatformMissionRunning = -1
        };
        public bool InteractionElementBaseDIO = true;
        public int nrOfDINRailDigitalIOModules;
        public byte[] DINRailDigitalIOModuleCANIDs = new byte[3];
        /// <summary>
        /// Tool file of each robot, "" for none.
        /// </summary>
        public string[] toolNames = new string[16];
        public HardwareStatus hwStatus = new HardwareStatus
        {
            jointPosition = new double[16],
            currents = new double[16],
            divValues = new double[16]
        };
        public bool flagEmbeddedControlIsConnected;
        public string robotSerialNumber = "";
        public bool flagOptionsReplaySpaceBarStartBreakResume;
        public bool flagGraphicsUseDisplayLists = true;
        public bool ExternalServerOverrideIPAddress;
        public IPAddress ExternalServerIP = IPAddress.None;

        /// <summary>
        /// Version written into program files.
        /// </summary>
        public string mainProgramVersion
        {
            get { return DravaLix.App.SWVersion; }
        }
        #endregion

        #region Editor defaults and path generator
        public double DefaultVelPercent { get; set; } = 40;
        public double DefaultVelMms { get; set; } = 100;
        public int DefaultAcceleration { get; set; } = 40;
        public int DefaultSmoothing { get; set; } = 0;
        public double DefaultVelModeVelocity { get; set; } = 25;
        public double DefaultVelModeAcceleration { get; set; } = 50;
        public int DefaultDIONum { get; set; } = 20;
        public int DefaultWaitDuration { get; set; } = 5;

        /// <summary>
        /// Velocity (percent) of recorded joint moves: the editor's default.
        /// </summary>
        public double valueRecJointVelPreset
        {
            get { return DefaultVelPercent; }
        }

        /// <summary>
        /// Velocity (mm/s) of recorded linear moves: the editor's default.
        /// </summary>
        public double valueRecLinearVelPreset
        {
            get { return DefaultVelMms; }
        }

        /// <summary>
        /// "01Joint" or "02Linear".
        /// </summary>
        public string pathGeneratorType = "01Joint";
        public int pathGeneratorLookAhead = 10;
        public double pathGeneratorSlicingMS = 50;
        public bool pathGeneratorFlagOptimize = true;
        #endregion

        #region Program statistics and system variables
        /// <summary>
        /// Set by the interpolator while a program runs; counts as motion for UptimeMotion.
        /// </summary>
        public bool flagProgramRunning;

        private readonly int[] m_SystemVars = new int[5];
        private readonly System.Threading.Timer m_UptimeTimer;
        private double m_Cycles, m_PartsGood, m_PartsFail;

        public int UptimeComplete { get { return GetSystemVar((int)SystemVarIdx.UPTIME_TOTAL); } }
        public int UptimeLast { get { return GetSystemVar((int)SystemVarIdx.UPTIME_LAST_BOOT); } }
        public int UptimeEnabled { get { return GetSystemVar((int)SystemVarIdx.UPTIME_MOTORS_ENABLED); } }
        public int UptimeMotion { get { return GetSystemVar((int)SystemVarIdx.UPTIME_IN_MOTION); } }
        /// <summary>
        /// Program starts since the program was started.
        /// </summary>
        public int ProgramStarts { get { return GetSystemVar((int)SystemVarIdx.PROGRAM_START_CNT); } }
        /// <summary>
        /// All program starts; no statistics are kept between runs, so the same as ProgramStarts.
        /// </summary>
        public int TotalProgramStarts { get { return GetSystemVar((int)SystemVarIdx.PROGRAM_START_CNT); } }

        public int GetSystemVar(int idx)
        {
            lock (m_Lock)
                return (idx >= 0 && idx < m_SystemVars.Length) ? m_SystemVars[idx] : 0;
        }

        /// <summary>
        /// Adds value to system variable idx. A program start also counts a cycle (#cycles).
        /// </summary>
        public void IncreaseSystemVariables(int idx, int value)
        {
            if (idx < 0 || idx >= m_SystemVars.Length)
                return;
            lock (m_Lock)
                m_SystemVars[idx] += value;
            if (idx == (int)SystemVarIdx.PROGRAM_START_CNT)
            {
                ProgramVariable_Cycles += value;
                ProgramStatisticsChanged?.Invoke();
            }
            else
            {
                UptimeChanged?.Invoke();
            }
        }

        /// <summary>
        /// Once a minute: total and since-start uptime, and the time with motors on and in motion.
        /// </summary>
        private void OnUptimeTimer(object state)
        {
            bool enabled = false;
            try
            {
                Kinematic.KinematicsManager km = Kinematic.KinematicsManager.Instance;
                for (int i = 0; i < km.CountRobots; i++)
                {
                    if (km.Robot(i).IsConnected && km.Robot(i).HardwareInterface.GetMotorEnabled())
                        enabled = true;
                }
            }
            catch (Exception ex)
            {
                log.Debug("Uptime: motor state not readable: " + ex.Message);
            }
            lock (m_Lock)
            {
                m_SystemVars[(int)SystemVarIdx.UPTIME_TOTAL]++;
                m_SystemVars[(int)SystemVarIdx.UPTIME_LAST_BOOT]++;
                if (enabled)
                    m_SystemVars[(int)SystemVarIdx.UPTIME_MOTORS_ENABLED]++;
                if (flagProgramRunning)
                    m_SystemVars[(int)SystemVarIdx.UPTIME_IN_MOTION]++;
            }
            UptimeChanged?.Invoke();
        }

        public double ProgramVariable_Cycles
        {
            get { return m_Cycles; }
            set
            {
                if (m_Cycles == value) return;
                m_Cycles = value;
                ProgramVariableChanged_Cycles?.Invoke();
            }
        }

        public double ProgramVariable_PartsGood
        {
            get { return m_PartsGood; }
            set
            {
                if (m_PartsGood == value) return;
                m_PartsGood = value;
                ProgramVariableChanged_PartsGood?.Invoke();
            }
        }

        public double ProgramVariable_PartsFail
        {
            get { return m_PartsFail; }
            set
            {
                if (m_PartsFail == value) return;
                m_PartsFail = value;
                ProgramVariableChanged_PartsFail?.Invoke();
            }
        }

        /// <summary>
        /// Takes a picture of the scene (the view the scene control shows) and saves it as PNG in
        /// DataDirectory\Pictures.
        /// </summary>
        public void RecordPicture()
        {
            try
            {
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(640, 480))
                {
                    if (!ComCentral.Instance.RequestSceneBitmap(bmp))
                    {
                        log.Warn("RecordPicture: no scene to take a picture from");
                        return;
                    }
                    string folder = Path.Combine(m_DataDirectory, "Pictures");
                    Directory.CreateDirectory(folder);
                    string file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
                    bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                    log.Info("Picture recorded: " + file);
                }
            }
            catch (Exception ex)
            {
                log.Error("RecordPicture failed: " + ex.Message);
            }
        }
        #endregion

        #region Sensors
        private List<Sensor.SensorPoint> m_SensorReadings = new List<Sensor.SensorPoint>();
        private double[] m_SensorMotion = new double[6];

        /// <summary>
        /// Set when new readings came in, cleared by GetSensorReadings.
        /// </summary>
        public bool flagSensorReadingsHaveChanged;
        public double sensorWidth, sensorNear, sensorHeight;

        /// <summary>
        /// Stores a copy of the first count points of readings (0: all).
        /// </summary>
        public void SetSensorReadings(int count, List<Sensor.SensorPoint> readings)
        {
            lock (m_Lock)
            {
                int n = (count <= 0 || count > readings.Count) ? readings.Count : count;
                m_SensorReadings = readings.GetRange(0, n);
                flagSensorReadingsHaveChanged = true;
            }
        }

        /// <summary>
        /// A copy of the stored readings from index start on.
        /// </summary>
        public void GetSensorReadings(int start, ref List<Sensor.SensorPoint> readings)
        {
            lock (m_Lock)
            {
                int s = Math.Max(0, Math.Min(start, m_SensorReadings.Count));
                readings = m_SensorReadings.GetRange(s, m_SensorReadings.Count - s);
                flagSensorReadingsHaveChanged = false;
            }
        }

        /// <summary>
        /// Correction motion X, Y, Z, A, B, C the seam sensor asks for.
        /// </summary>
        public void SetSensorMotion(double[] motion)
        {
            lock (m_Lock) m_SensorMotion = (double[])motion.Clone();
        }
        #endregion

        private Blackboard()
        {
            // Default directories as the start sets them: the executable lies two folders below
            // the root, beside Data.
            m_RootDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
            m_DataDirectory = Path.Combine(m_RootDirectory, "Data");
            m_UptimeTimer = new System.Threading.Timer(OnUptimeTimer, null, 60000, 60000);
        }
    }
}
