using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;
using DataTypes;
using DravaLix.Pkg3DObjRec;
using DravaLix.PkgHardware.ExternalDIO;
using log4net;

namespace DravaLix.PkgSensor.Manager
{
    /// <summary>
    /// Creates and holds the sensors of the mobile platform from its file
    /// MobilePlatforms\&lt;path&gt;\&lt;path&gt;.xml under the data directory:
    /// &lt;Lidar Type="None|Hokuyo|SICKS300|SICKS300Double|Slamtec|SlamtecDouble" ...&gt;
    /// (the attributes each lidar class reads; Simulation="true" keeps any type on its simulation,
    /// which ray-casts the map and the occupancy grid instead of reading the device),
    /// &lt;IMU Type="Phidget1044" SerialNumber DriftCompensation YawOffset&gt;,
    /// &lt;ExtDIO Type="WISE4000" DOutOffset DInOffset Address User Password&gt; and
    /// &lt;RealSense Camera="RealSenseD415" Algorithm="Simple|Beer|Planes" Period&gt;
    /// (3D object recognition on the camera's frames). NavigationMaster locks on the instance while it reads the lidar, and so do the
    /// methods here that replace or remove a sensor.
    /// </summary>
    public class SensorManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly SensorManager m_Instance = new SensorManager();

        public static SensorManager Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// The lidar of the platform; null while none is configured or after Disconnect.
        /// </summary>
        public Lidar m_Lidar = null;
        public IMUPhidget1044 m_IMUSensor = null;
        public ExternalDIO_WISE4000 m_ExtDIO = null;

        /// <summary>
        /// Set when the platform file configures a RealSense camera; objRecAlgo then holds the
        /// recognition algorithm that works on its frames.
        /// </summary>
        public bool flagUseRealSense = false;
        public Camera3D m_Camera3D = null;
        public Algo3D objRecAlgo = null;

        private string m_ConfigFile = "";
        private Kinematic.RobotMaster pRobotMaster = null;
        private int m_ObjRecPeriod = 500;
        private Thread m_ObjRecThread = null;
        private bool flagRequestStopObjRec = false;

        private SensorManager()
        {
        }

        /// <summary>
        /// Reads the sensor configuration of the platform and creates, initializes and connects
        /// every configured sensor. Sensors created earlier are disconnected first.
        /// </summary>
        public void Init(Kinematic.RobotMaster rm, string path)
        {
            Disconnect();
            pRobotMaster = rm;
            m_ConfigFile = Path.ChangeExtension(Path.Combine(Path.Combine(Path.Combine(Blackboard.Instance.DataDirectory, "MobilePlatforms"), path), Path.GetFileNameWithoutExtension(path)), ".xml");
            log.InfoFormat("SensorManager: reading sensor configuration {0}", m_ConfigFile);

            try
            {
                using (XmlTextReader reader = new XmlTextReader(m_ConfigFile))
                {
                    reader.XmlResolver = null;
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                            continue;
                        try
                        {
                            switch (reader.Name)
                            {
                                case "Lidar":
                                    lock (this)
                                    {
                                        m_Lidar = CreateLidar(reader);
                                    }
                                    break;
                                case "IMU":
                                    CreateIMU(reader);
                                    break;
                                case "ExtDIO":
                                    CreateExtDIO(reader);
                                    break;
                                case "RealSense":
                                    CreateRealSense(reader);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            log.ErrorFormat("SensorManager: could not create sensor {0}: {1}", reader.Name, ex.Message);
                        }
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("SensorManager: could not read sensor configuration {0}: {1}", m_ConfigFile, ex.Message);
            }
        }

        /// <summary>
        /// Creates the lidar of the element's type, initializes it (arrays and simulation thread)
        /// and, unless it stays in simulation, connects it to the device.
        /// </summary>
        private Lidar CreateLidar(XmlTextReader reader)
        {
            string type = reader.GetAttribute("Type") ?? "None";
            bool simulation = false;
            string sim = reader.GetAttribute("Simulation");
            if (sim != null)
                simulation = bool.Parse(sim);

            Lidar lidar;
            switch (type.ToLowerInvariant())
            {
                case "none":
                    lidar = new LidarNone(reader);
                    break;
                case "hokuyo":
                    lidar = new LidarHokuyo(reader);
                    break;
                case "sicks300":
                    lidar = new LidarSICKS300(reader);
                    break;
                case "sicks300double":
                    lidar = new LidarSICKS300Double(reader);
                    break;
                case "slamtec":
                    lidar = new LidarSlamtec(reader);
                    break;
                case "slamtecdouble":
                    lidar = new LidarSlamtecDouble(reader);
                    break;
                default:
                    throw new Exception("Lidar type \"" + type + "\" not known");
            }
            lidar.Name = type;
            lidar.flagSimulation = simulation;
            lidar.Init();
            if (!simulation)
            {
                lidar.Connect();
            }
            log.InfoFormat("SensorManager: lidar {0} created{1}", type, simulation ? " (simulation)" : "");
            return lidar;
        }

        private void CreateIMU(XmlTextReader reader)
        {
            string type = reader.GetAttribute("Type") ?? "Phidget1044";
            if (type.ToLowerInvariant() != "phidget1044")
                throw new Exception("IMU type \"" + type + "\" not known");
            m_IMUSensor = new IMUPhidget1044(reader);
            m_IMUSensor.Connect();
        }

        private void CreateExtDIO(XmlTextReader reader)
        {
            string type = reader.GetAttribute("Type") ?? "WISE4000";
            if (type.ToUpperInvariant() != "WISE4000")
                throw new Exception("external DIO type \"" + type + "\" not known");
            int dOutOffset = int.Parse(reader.GetAttribute("DOutOffset") ?? "0", CultureInfo.InvariantCulture);
            int dInOffset = int.Parse(reader.GetAttribute("DInOffset") ?? "0", CultureInfo.InvariantCulture);
            m_ExtDIO = new ExternalDIO_WISE4000(dOutOffset, dInOffset, reader.GetAttribute("Address"), reader.GetAttribute("User"), reader.GetAttribute("Password"));
            m_ExtDIO.Start();
        }

        /// <summary>
        /// Creates the 3D camera and the recognition algorithm and starts the thread that runs the
        /// algorithm on the camera's frame.
        /// </summary>
        private void CreateRealSense(XmlTextReader reader)
        {
            string camera = reader.GetAttribute("Camera") ?? "RealSenseD415";
            string algo = reader.GetAttribute("Algorithm") ?? "Simple";
            string period = reader.GetAttribute("Period");
            if (period != null)
                m_ObjRecPeriod = Math.Max(10, int.Parse(period, CultureInfo.InvariantCulture));

            objRecAlgo = ParseAlgorithm(algo);
            m_Camera3D = Camera3D.ParseType(camera);
            flagUseRealSense = true;

            m_Camera3D.Connect();

            flagRequestStopObjRec = false;
            m_ObjRecThread = new Thread(ObjRecThread);
            m_ObjRecThread.Name = "SensorManager_ObjRec";
            m_ObjRecThread.IsBackground = true;
            m_ObjRecThread.Start();
            log.InfoFormat("SensorManager: 3D camera {0} with algorithm {1} created", camera, algo);
        }

        private static Algo3D ParseAlgorithm(string text)
        {
            switch (text.ToLowerInvariant())
            {
                case "simple":
                    return new Algo3DSimple();
                case "beer":
                    return new Algo3DBeer();
                case "planes":
                    return new Algo3DPlanes();
                default:
                    throw new Exception("3D recognition algorithm \"" + text + "\" not known");
            }
        }

        /// <summary>
        /// Runs the recognition on the camera's current frame with the robot's current pose, then
        /// renders the picture VisionGraphics shows.
        /// </summary>
        private void ObjRecThread()
        {
            while (!flagRequestStopObjRec)
            {
                Thread.Sleep(m_ObjRecPeriod);
                Camera3D cam = m_Camera3D;
                Algo3D algo = objRecAlgo;
                if (cam == null || algo == null || !cam.flagRunning || cam.m_Frame3D.flagFileActivity)
                    continue;
                try
                {
                    algo.SetPointCloud(cam.m_Frame3D);
                    if (pRobotMaster != null)
                        algo.SetRobotPose(pRobotMaster.RobotState);
                    algo.Evaluate3DData();
                    algo.UpdateBitmap();
                    // The picture is made on this thread and shown on the UI thread.
                    algo.bmpSource?.Freeze();
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("SensorManager: error in 3D object recognition: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Status of one sensor: "LidarFront", "ExtDIO" or "RealSense". connected tells whether it
        /// delivers data, status is a readable text and value the milliseconds since the last scan
        /// (lidar) or -1.
        /// </summary>
        public void GetSensorStatus(string sensor, ref bool connected, ref string status, ref int value)
        {
            switch (sensor)
            {
                case "LidarFront":
                    {
                        Lidar l = m_Lidar;
                        if (l == null)
                        {
                            connected = false;
                            status = "No lidar configured";
                            value = -1;
                        }
                        else
                        {
                            connected = l.flagConnected || l.flagSimulation;
                            status = l.GetStatus() + Environment.NewLine + l.sensorHealth + " (" + Lidar.lastErrorMsg + ")";
                            value = (int)l.GetTimeSinceLastScanData();
                        }
                    }
                    break;
                case "ExtDIO":
                    if (m_ExtDIO == null)
                    {
                        connected = false;
                        status = "No external DIO configured";
                    }
                    else
                    {
                        status = m_ExtDIO.GetStatus();
                        connected = status.StartsWith("Connected");
                    }
                    value = -1;
                    break;
                case "RealSense":
                    if (m_Camera3D == null)
                    {
                        connected = false;
                        status = "No RealSense configured";
                    }
                    else
                    {
                        GetCameraStatus(ref connected, ref status);
                    }
                    value = -1;
                    break;
                default:
                    connected = false;
                    status = "Unknown sensor " + sensor;
                    value = -1;
                    break;
            }
        }

        /// <summary>
        /// Disconnects the lidar and creates it again from the configuration; the new lidar keeps
        /// the map, grid and poses of the old one.
        /// </summary>
        public void RestartLidarFront()
        {
            log.Info("SensorManager: restarting lidar");
            lock (this)
            {
                Lidar old = m_Lidar;
                if (old != null)
                {
                    old.Disconnect();
                    m_Lidar = null;
                }
                try
                {
                    using (XmlTextReader reader = new XmlTextReader(m_ConfigFile))
                    {
                        reader.XmlResolver = null;
                        reader.MoveToContent();
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "Lidar")
                            {
                                Lidar l = CreateLidar(reader);
                                if (old != null)
                                {
                                    l.pMap = old.pMap;
                                    l.pOGrid = old.pOGrid;
                                    l.robotPose = new Pose(old.robotPose);
                                    l.robotPoseLocalizer = new Pose(old.robotPoseLocalizer);
                                }
                                m_Lidar = l;
                                break;
                            }
                        }
                        reader.Close();
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("SensorManager: could not restart lidar: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Stops the external digital IO and starts it again.
        /// </summary>
        public void RestartExtDIO()
        {
            if (m_ExtDIO == null)
            {
                log.Info("SensorManager: no external DIO configured, nothing to restart");
                return;
            }
            log.Info("SensorManager: restarting external DIO");
            m_ExtDIO.Stop();
            m_ExtDIO.Start();
        }

        /// <summary>
        /// Disconnects and drops every sensor. The navigation loop ends once the lidar is gone.
        /// </summary>
        public void Disconnect()
        {
            lock (this)
            {
                if (m_Lidar != null)
                {
                    try
                    {
                        m_Lidar.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("SensorManager: error disconnecting lidar: {0}", ex.Message);
                    }
                    m_Lidar = null;
                }
            }

            m_IMUSensor?.Disconnect();
            m_IMUSensor = null;

            m_ExtDIO?.Stop();
            m_ExtDIO = null;

            flagRequestStopObjRec = true;
            m_ObjRecThread?.Join();
            m_ObjRecThread = null;
            if (m_Camera3D != null)
                ShutdownCamera();
            flagUseRealSense = false;
        }

        /// <summary>
        /// Kept out of Disconnect: the camera classes hold their picture in a WPF type, so only
        /// this method needs WPF, and Disconnect (and Init) run where WPF is missing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShutdownCamera()
        {
            m_Camera3D.Shutdown();
            m_Camera3D = null;
        }

        /// <summary>
        /// Kept out of GetSensorStatus for the same reason as ShutdownCamera.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetCameraStatus(ref bool connected, ref string status)
        {
            connected = m_Camera3D.flagRunning;
            status = m_Camera3D.GetStatus();
        }
    }
}
