/*
 * Keeps the robot's position estimate and a 2-D occupancy grid up to date from lidar scans.
 * NavigationMaster reads a platform XML configuration, loads a map and its matching grid, hands
 * both to the lidar, and starts a background thread. On each new scan, that thread turns the
 * odometry change since the previous scan into a control step for the Monte Carlo localizer and
 * copies the localizer's pose back out. Odometry arrives through SetRobotOdoPosition.
 * RequestUpdateToManualPose moves platform and localizer onto a given pose, or onto the
 * localizer's own pose when it passes reliability and distance checks. OccupancyGrid holds one
 * state per cell (-1 free, 0 unknown, 1 occupied), traces lidar rays into it after a standstill,
 * answers ray-cast wall-distance queries, and renders, saves and loads itself.
 */
using DravaLix.PkgSensor;
using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using DataTypes;
using DravaLix.PkgSensor.Manager;
using log4net;




namespace Navigation
{
        /// <summary>
        /// Owns the map, the grid and the localizer, and runs the scan loop; Init sets all of these
        /// up in order, and Shutdown ends the loop.
        /// </summary>
        public class NavigationMaster
        {
                /// <summary>
                /// Set by Init and null before that; every use checks for null, so pose updates
                /// still reach the localizer when no RobotMaster is set.
                /// </summary>
                private Kinematic.RobotMaster pRobotMaster;

                /// <summary>
                /// Counts rejected sensor-pose updates that happen once both retry counters are at
                /// 0; any successful update resets it to 0.
                /// </summary>
                public int cntMissedPosUpdates = 0;
                public Map m_Map = new Map();
                public OccupancyGrid m_OGrid = new OccupancyGrid();

                /// <summary>
                /// Created in Init only for the default localization type string; otherwise null,
                /// and the scan loop then leaves m_PosLocalizer and m_Reliability unchanged.
                /// </summary>
                public LocalizationMonteCarlo m_AMCL;
                public bool flagShowLidarRaysSpecial = false;
                public bool flagShowLidarRaysAll = true;
                public bool flagShowAMCLSwarm = false;
                /// <summary>
                /// Copied from the localizer's qualityFast after each processed scan; stays 0.0
                /// without a localizer.
                /// </summary>
                public double m_Reliability = 0.0;

                /// <summary>
                /// Latest odometry pose, written by SetRobotOdoPosition and read both by the scan
                /// loop and by the 1 m distance check in RequestUpdateToManualPose.
                /// </summary>
                public Pose m_PosOdoCurrent = new Pose();
                public Pose m_PosOdoCurrent1 = new Pose();
                public Pose m_PosOdoCurrent2 = new Pose();
                public Pose m_PosOdoCurrent3 = new Pose();
                /// <summary>
                /// Odometry pose at the previous processed scan; navThread subtracts it from
                /// m_PosOdoCurrent to get the motion between two scans.
                /// </summary>
                private Pose m_PosOdoLast = new Pose();
                /// <summary>
                /// Latest localizer pose, the value GetRobotSensorPosition returns.
                /// </summary>
                public Pose m_PosLocalizer = new Pose();

                private Thread m_NavLoop;
                /// <summary>
                /// Checked by navThread on every pass; Shutdown sets it to end the loop.
                /// </summary>
                private bool flagRequestStop = false;

                /// <summary>
                /// Works as a retry budget: each rejected sensor update lowers it by one, never
                /// below 0, and a successful update clears it.
                /// </summary>
                public int flagRequestPosUpdate = 0;
                /// <summary>
                /// When true, navThread also integrates each full scan into the occupancy grid at
                /// the current odometry pose.
                /// </summary>
                public bool flagAddToOccGrid = false;

                public NavigationMaster()
                {
                }


                /// <summary>
                /// Loads the map from fn, then the grid from the same name with every ".map"
                /// replaced by ".grid", so "hall.map" becomes "hall.grid"; a name without ".map"
                /// goes to LoadGrid unchanged. An exception while loading the map skips the grid
                /// load, and either failure is only logged.
                /// </summary>
                public void LoadMapAndGrid(string fn)
                {
                        log.InfoFormat("NavMaster: Loading Map and Grid files {0}", fn);

                        try
                        {
                                m_Map?.LoadMap(fn);
                                string fn2 = fn.Replace(".map", ".grid");
                                m_OGrid.LoadGrid(fn2);
                        }
                        catch (Exception ex)
                        {
                                log.ErrorFormat("NavMaster: could not load Map/Grid file: {0}", ex.Message);
                        }
                }


                /// <summary>
                /// Mirrors LoadMapAndGrid: the grid name comes from the same ".map" to ".grid"
                /// replacement, and an exception while writing the map skips the grid and is only
                /// logged.
                /// </summary>
                public void SaveMapAndGrid(string fn)
                {
                        log.InfoFormat("NavMaster: Saving Map and Grid files {0}", fn);
                        try
                        {
                                m_Map?.WriteMap(fn);
                                string fn2 = fn.Replace(".map", ".grid");
                                m_OGrid.SaveGrid(fn2);
                        }
                        catch (Exception ex)
                        {
                                log.ErrorFormat("NavMaster: could not save Map/Grid file: {0}", ex.Message);
                        }
                }


                /// <summary>
                /// Reads the configuration, loads map and grid, gives them to the sensors, creates
                /// the localizer, sets the pose to the origin and only then starts the scan thread,
                /// so the thread starts with all its state in place. Each call starts another
                /// thread and overwrites m_NavLoop.
                /// </summary>
                public void Init(Kinematic.RobotMaster rm, string path, string nmMap)
                {
                        pRobotMaster = rm;

                        // Load configuration from XML file
                        string configPath = Path.ChangeExtension(Path.Combine(Path.Combine(Path.Combine(Blackboard.Instance.DataDirectory, "MobilePlatforms"), path), Path.GetFileNameWithoutExtension(path)), ".xml");

                        // Default when the file or its Localization element is missing; a
                        // Localization element without a Type attribute sets this to null, and
                        // then no localizer is created.
                        string LocalizationType = "BELBEFEN-AMCL";
                        try
                        {
                                // The configuration file is
                                // DataDirectory/MobilePlatforms/path/<path without extension>.xml;
                                // for path "R1" that is .../MobilePlatforms/R1/R1.xml. A missing
                                // or malformed file ends in the outer catch, which only logs, so
                                // all defaults stay.
                                using (XmlTextReader reader = new XmlTextReader(configPath))
                                {
                                        // With the resolver set to null, the reader fetches no
                                        // external DTDs or entities.
                                        reader.XmlResolver = null;
                                        reader.MoveToContent();
                                        while (reader.Read())
                                        {
                                                // Elements are matched by name anywhere and in any
                                                // order; a repeated element is applied again, so the
                                                // last one wins.
                                                if (reader.NodeType == XmlNodeType.Element)
                                                {
                                                        if (reader.Name == "Localization")
                                                        {
                                                                try
                                                                {
                                                                        LocalizationType = reader.GetAttribute("Type");
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                        log.ErrorFormat("ERROR: cannot initialize Localization correctly: {0}", ex.Message);
                                                                }
                                                        }
                                                        if (reader.Name == "OccGrid")
                                                        {
                                                                try
                                                                {
                                                                        // A missing attribute makes Parse throw and leaves
                                                                        // the grid as it was. Numbers use the invariant
                                                                        // culture, so "0.05" reads the same on every locale,
                                                                        // and the grid origin is always set to 0/0 here.
                                                                        double grScale = double.Parse(reader.GetAttribute("Scale"), CultureInfo.InvariantCulture);
                                                                        int grSizeX = int.Parse(reader.GetAttribute("SizeX"), CultureInfo.InvariantCulture);
                                                                        int grSizeY = int.Parse(reader.GetAttribute("SizeY"), CultureInfo.InvariantCulture);
                                                                        double grMaxdist = double.Parse(reader.GetAttribute("maxDist"), CultureInfo.InvariantCulture);
                                                                        m_OGrid.Initialize(grSizeX, grSizeY, grScale, 0.0, 0.0, grMaxdist);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                        log.ErrorFormat("ERROR: cannot initialize OccupancyGrid correctly: {0}", ex.Message);
                                                                }
                                                        }
                                                        if (reader.Name == "Display")
                                                        {
                                                                try
                                                                {
                                                                        // The three flags are assigned in order, so when a
                                                                        // later value fails to parse, the earlier ones
                                                                        // already hold their new values.
                                                                        flagShowLidarRaysAll = bool.Parse(reader.GetAttribute("ShowLidarRays"));
                                                                        flagShowLidarRaysSpecial = bool.Parse(reader.GetAttribute("ShowLidarRaysSpecial"));
                                                                        flagShowAMCLSwarm = bool.Parse(reader.GetAttribute("ShowAMCLSwarm"));
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                        log.ErrorFormat("ERROR: cannot initialize Display correctly: {0}", ex.Message);
                                                                }
                                                        }
                                                }
                                        }
                                        // Close the XmlTextReader
                                        reader.Close();
                                }
                        }
                        catch (Exception ex)
                        {
                                log.InfoFormat("Could not read robot configuration: {0}", ex.Message);
                        }


                        // When the grid file exists and has an Info element, LoadGrid
                        // re-initializes the grid from it, so its size and scale replace those
                        // from the OccGrid configuration element.
                        LoadMapAndGrid(nmMap);

                        //  With map we also have the initial value for offset (if anything different from 0)
                        SensorManager.Instance.m_IMUSensor?.SetHeading(m_Map.headingOffset);
                        // The lidar gets references to the same Map and OccupancyGrid objects, so
                        // later changes to the grid are visible to it without another hand-over.
                        if (SensorManager.Instance.m_Lidar != null)
                        {
                                SensorManager.Instance.m_Lidar.pMap = m_Map;
                                SensorManager.Instance.m_Lidar.pOGrid = m_OGrid;
                        }
                        if (nmMap != null)
                        {
                                string fn2 = nmMap.Replace(".map", ".grid");
                                m_OGrid.LoadGrid(fn2);
                        }

                        // Only this exact string creates the localizer; any other Type, or null,
                        // leaves m_AMCL null.
                        if (LocalizationType == "BELBEFEN-AMCL")
                        {
                                // Initialize localization
                                m_AMCL = new LocalizationMonteCarlo(m_Map, m_OGrid, path);
                        }

                        // Initialize position, so real sensor data will be used for position updates
                        RequestUpdateToManualPose(false, new Pose(0.0, 0.0, 0.0), 30.0);

                        // Cleared before the thread starts, so a stop flag left by an earlier
                        // Shutdown does not end the new loop at once.
                        flagRequestStop = false;
                        m_NavLoop = new Thread(this.navThread);
                        m_NavLoop.Name = "NavigationMaster";
                        m_NavLoop.Start();
                }


                /// <summary>
                /// Stores odometry only while a lidar is attached; without one the call does
                /// nothing. The field and the lidar each receive their own new Pose built from p.
                /// </summary>
                public void SetRobotOdoPosition(Pose p)
                {
                        if (SensorManager.Instance.m_Lidar != null)
                        {
                                m_PosOdoCurrent = new Pose(p);
                                SensorManager.Instance.m_Lidar.robotPose = new Pose(p);
                        }
                }


                /// <summary>
                /// Hands out a new Pose built from the last localizer pose. Reliability is set to
                /// the localizer's poseMaxWeight, and stays as the caller passed it when there is
                /// no localizer.
                /// </summary>
                public void GetRobotSensorPosition(ref Pose p, ref double reliability)
                {

                        p = new Pose(m_PosLocalizer);
                        if (m_AMCL != null)
                        {
                                reliability = m_AMCL.poseMaxWeight;
                        }
                }


                /// <summary>
                /// With flagSensor false, nSP is applied directly, minConfidence is ignored and the
                /// result is true. With flagSensor true, nSP is ignored: the localizer's own pose
                /// is applied, but only if its reliability is at least minConfidence and it lies
                /// within 1.0 m of the odometry pose. On success, platform and localizer both move
                /// to the pose, and both retry counters and the miss count are cleared.
                /// </summary>
                public bool RequestUpdateToManualPose(bool flagSensor, Pose nSP, double minConfidence)
                {
                        Pose nsp = new Pose(nSP);
                        Pose psp = new Pose();
                        double plr = 0.0;
                        if (flagSensor)
                        {
                                // For a lidar of type LidarNone, the request counts as handled:
                                // both counters are cleared and true is returned, but the pose is
                                // not changed.
                                if (SensorManager.Instance.m_Lidar.GetType().Name == "LidarNone")
                                {
                                        flagRequestPosUpdate = 0;
                                        if (pRobotMaster != null)
                                        {
                                                pRobotMaster.platformKinematic.flagRequestPosUpdate = 0;
                                        }
                                        return true;
                                }

                                GetRobotSensorPosition(ref psp, ref plr);
                                nsp = new Pose(psp);

                                double d = Pose.Distance(nsp, m_PosOdoCurrent);

                                // Example with minConfidence 30: a reliability of 25 is rejected,
                                // and so is a reliability of 80 when the pose is 1.2 m from
                                // odometry; reliability 30 at a distance of 1.0 m passes.
                                if ((plr < minConfidence) || (d > 1.0))
                                {
                                        // Each rejection spends one try from both counters. Once
                                        // both are 0, every further rejection counts as a miss,
                                        // but only while a RobotMaster is set. With counters 1 and
                                        // 0, this rejection takes the first to 0 and already
                                        // counts one miss.
                                        if (flagRequestPosUpdate > 0)
                                                flagRequestPosUpdate--;
                                        if (pRobotMaster != null)
                                        {
                                                if (pRobotMaster.platformKinematic.flagRequestPosUpdate > 0)
                                                        pRobotMaster.platformKinematic.flagRequestPosUpdate--;
                                                if (flagRequestPosUpdate == 0 && pRobotMaster.platformKinematic.flagRequestPosUpdate == 0)
                                                        cntMissedPosUpdates++;
                                        }
                                        log.ErrorFormat("NavMaster: cannot update Platform to Sensor Position, distance ({0} m) or reliability ({1}% < {2}%) not inside the boundaries", d.ToString("0.00"), plr.ToString("0.0"), minConfidence.ToString("0.0"));
                                        return false;
                                }
                        }
                        // Platform and localizer get the same pose, so odometry and localization
                        // start again from one common point.
                        pRobotMaster?.platformKinematic.UpdatePoseToSensorPose(nsp);
                        m_AMCL?.SetPosition(nsp);
                        flagRequestPosUpdate = 0;
                        if (pRobotMaster != null)
                                pRobotMaster.platformKinematic.flagRequestPosUpdate = 0;
                        cntMissedPosUpdates = 0;
                        log.InfoFormat("NavMaster: Platform updated to sensor position {0}. Reliablity {1}%", nsp.ToString(), plr.ToString("0.0"));
                        return true;
                }


                /// <summary>
                /// Polls about every 10 ms for a new lidar scan. For each new scan it builds the
                /// odometry step since the previous one, optionally adds the full scan to the grid,
                /// runs the localizer on the reduced scan and publishes its pose. The loop ends
                /// when flagRequestStop is set or the lidar reference is null; an exception in one
                /// pass is logged and the loop continues.
                /// </summary>
                private void navThread()
                {
                        Thread.Sleep(500);
                        while (!flagRequestStop && SensorManager.Instance.m_Lidar != null)
                        {
                                try
                                {
                                        Thread.Sleep(10);
                                        // All sensor access in a pass happens under the lock on
                                        // SensorManager.Instance. The lidar is checked again
                                        // inside the lock because it can become null between the
                                        // loop test and taking the lock.
                                        lock (SensorManager.Instance)
                                        {
                                                if (SensorManager.Instance.m_Lidar != null)
                                                {
                                                        if (SensorManager.Instance.m_Lidar.NewScanAvailable())
                                                        {
                                                                // Example: odometry moved from (1.0, 2.0) at heading
                                                                // 0.10 rad to (1.3, 2.4) at 0.25 rad, so the control
                                                                // step is (0.3, 0.4) with a 0.15 rad turn.
                                                                Vector3 moveXYDelta = new Vector3(m_PosOdoCurrent.Position - m_PosOdoLast.Position);
                                                                double difXY = Pose.Distance(m_PosOdoCurrent, m_PosOdoLast);
                                                                double moveHeadingDelta = m_PosOdoCurrent.HeadingRad - m_PosOdoLast.HeadingRad;
                                                                // Current Control Position is the difference of the last cycle to current odometry
                                                                ControlPosition currCP = new ControlPosition(moveXYDelta, moveHeadingDelta, m_PosOdoCurrent);
                                                                // Storing the pose right after taking the delta
                                                                // makes each step cover only the motion between two
                                                                // processed scans; without it, the deltas would keep
                                                                // growing from the first pose.
                                                                m_PosOdoLast = new Pose(m_PosOdoCurrent);
                                                                LidarPoint[] scanOrig = new LidarPoint[1];
                                                                // The localizer works on the reduced scan, while the
                                                                // grid below gets the full scan from Scan.
                                                                SensorManager.Instance.m_Lidar.ScanReduced(ref scanOrig);

                                                                if (flagAddToOccGrid)
                                                                {
                                                                        LidarPoint[] scanOrigAll = new LidarPoint[1];
                                                                        SensorManager.Instance.m_Lidar.Scan(ref scanOrigAll);
                                                                        // IntegrateScan acts only after more than 3 s of
                                                                        // standstill and at most once per standstill, so
                                                                        // while moving, each call just restarts its
                                                                        // standstill timer.
                                                                        m_OGrid.IntegrateScan(m_PosOdoCurrent, scanOrigAll);
                                                                }

                                                                if (m_AMCL != null)
                                                                {
                                                                        // Pose and quality are copied right after the
                                                                        // update, so m_PosLocalizer and m_Reliability always
                                                                        // reflect the latest processed scan.
                                                                        m_AMCL.Update(currCP, scanOrig);
                                                                        m_PosLocalizer = new Pose(m_AMCL.m_PosLocalizer);
                                                                        m_Reliability = m_AMCL.qualityFast;
                                                                }
                                                                // Without a localizer, the lidar keeps receiving
                                                                // whatever m_PosLocalizer last held.
                                                                SensorManager.Instance.m_Lidar.robotPoseLocalizer = new Pose(m_PosLocalizer);

                                                                // After a processed scan, at least 100 ms pass
                                                                // before the next poll; the wait happens while the
                                                                // lock is still held.
                                                                Thread.Sleep(100);      // wait for next scan
                                                        }
                                                }
                                        }
                                }
                                catch (Exception ex)
                                {
                                        log.ErrorFormat("Error in NavLoop: {0}", ex.Message);
                                }
                        }
                        log.ErrorFormat("NavMaster Error: Leaving Nav Thread....");
                }


                /// <summary>
                /// Sets the stop flag, disconnects the sensors and waits for the thread to leave
                /// its loop. If Init never started a thread, there is nothing to wait for.
                /// </summary>
                public void Shutdown()
                {
                        flagRequestStop = true;
                        Thread.Sleep(100);
                        SensorManager.Instance.Disconnect();
                        m_NavLoop?.Join();

                }

                private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        }





        /// <summary>
        /// A Width×Height array of cells centred on origin_x/origin_y, so cell (Width/2, Height/2)
        /// sits on the origin; cell states are -1 free, 0 unknown and 1 occupied.
        /// </summary>
        public class OccupancyGrid
        {
                public int Width { get; private set; }
                public int Height { get; private set; }
                /// <summary>
                /// The world and grid conversions are inverse at cell centres. With Width 100,
                /// Scale 0.05 and origin 0, GridX(1.0) = floor(20 + 0.5) + 50 = 70 and WorldX(70) =
                /// (70 − 50)·0.05 = 1.0. GridX rounds to the nearest cell, so 1.02 also maps to 70.
                /// </summary>
                private double WorldX(int i)
                { return origin_x + (i - Width / 2) * Scale; }
                private double WorldY(int j)
                { return origin_y + (j - Height / 2) * Scale; }
                private int GridX(double x)
                { return (int)(Math.Floor((x - origin_x) / Scale + 0.5) + Width / 2.0); }
                private int GridY(double y)
                { return (int)(Math.Floor((y - origin_y) / Scale + 0.5) + Height / 2.0); }
                private bool IsIndexInMap(int i, int j)
                { return (i >= 0) && (i < Width) && (j >= 0) && (j < Height); }
                /// <summary>
                /// Row-major layout: cell (i, j) sits at i + j·Width, so row j = 0 comes first.
                /// </summary>
                private int Index(int i, int j)
                { return i + (j * Width); }

                private const double deg2rad = Math.PI / 180.0;
                private const double rad2deg = 180.0 / Math.PI;

                /// <summary>
                /// Set by LoadGrid to "Maps" combined with the given name, even when that file does
                /// not exist.
                /// </summary>
                public string File = "";
                private double Scale = 1.0;
                /// <summary>
                /// The edge length of one cell in metres, for drawing the grid in world coordinates.
                /// </summary>
                public double CellSize { get { return Scale; } }
                private double origin_x, origin_y;
                /// <summary>
                /// Empty until Initialize. With Width and Height 0, every index check fails, so
                /// writes are ignored and rays stop at once.
                /// </summary>
                private gridCell[] cells = new gridCell[0];

                /// <summary>
                /// Set by every method that changes cells and cleared only by GetBitmap, so a
                /// viewer can redraw only when it is true.
                /// </summary>
                public bool flagOccGridHasChanged = true;

                /// <summary>
                /// Ray length in metres for GetClosestWallDistance; nothing in this class changes
                /// it.
                /// </summary>
                private double laserMax = 10.0;

                /// <summary>
                /// Points of the last scan stored by AlignScan; EvaluatePose measures new scans
                /// against them.
                /// </summary>
                private Vector3[] lastScanAdded = new Vector3[0];
                /// <summary>
                /// Offset added to the pose in IntegrateScan before a scan is placed; only
                /// AlignScan changes it.
                /// </summary>
                private Pose poseCorrection = new Pose();
                private double max_occ_dist;

                /// <summary>
                /// Sentinel far from any real pose, so the first PoseStableSinceSeconds call sees
                /// movement and starts a fresh standstill timer. Initialize, ResetGrid and LoadGrid
                /// set it back to this value.
                /// </summary>
                private Pose m_LastIntegratePose = new Pose(999999.0, 9999999.0, 0.0);
                private DateTime m_StartOfStandStill = DateTime.Now;
                /// <summary>
                /// True once a scan has been integrated during the current standstill; cleared as
                /// soon as the pose moves.
                /// </summary>
                private bool m_FlagScanAdded = false;

                public OccupancyGrid()
                {
                }


                /// <summary>
                /// Allocates Width·Height new cells, all unknown, and drops any previous content;
                /// 400 × 300 gives 120000 cells, and a size of 0 gives an empty grid. The
                /// standstill pose is reset, so the next scan integration needs a fresh standstill
                /// of more than 3 s.
                /// </summary>
                public void Initialize(int width, int heigth, double scale, double originx, double originy, double maxOccDist)
                {
                        Width = width;
                        Height = heigth;
                        Scale = scale;
                        origin_x = originx;
                        origin_y = originy;
                        max_occ_dist = maxOccDist;

                        cells = new gridCell[Width * Height];

                        for (int i = 0; i < (Width * Height); i++)
                        {
                                cells[i] = new gridCell();
                                cells[i].occ_state = 0;
                        }
                        m_LastIntegratePose = new Pose(999999.0, 9999999.0, 0.0);

                        flagOccGridHasChanged = true;
                        log.InfoFormat("OccupancyGrid initialized: {0} x {1} with {2} m size, maxDist {3}. Origin {4} / {5}", Width, Height, Scale.ToString("0.00"), max_occ_dist, origin_x, origin_y);
                }


                /// <summary>
                /// Keeps size, scale and origin, marks every cell unknown again and zeroes
                /// occ_dist.
                /// </summary>
                public void ResetGrid()
                {
                        for (int i = 0; i < (Width * Height); i++)
                        {
                                cells[i].occ_state = 0;
                                cells[i].occ_dist = 0.0;
                        }
                        m_LastIntegratePose = new Pose(999999.0, 9999999.0, 0.0);

                        flagOccGridHasChanged = true;
                        log.InfoFormat("OccupancyGrid reset: {0} x {1} with {2} m size, maxDist {3}. Origin {4} / {5}", Width, Height, Scale.ToString("0.00"), max_occ_dist, origin_x, origin_y);
                }


                /// <summary>
                /// Subtracting half a cell turns GridX's rounding into flooring. With Scale 0.05,
                /// Width 100 and origin 0, x = 1.04 goes to cell floor(1.04 / 0.05) + 50 = 70,
                /// whereas GridX(1.04) alone rounds to 71. Positions outside the grid change no
                /// cell, but the changed flag is set anyway.
                /// </summary>
                public void ChangeCellState(double posx, double posy, int newStatus)
                {
                        int i = GridX(posx - Scale / 2.0);
                        int j = GridY(posy - Scale / 2.0);

                        if (IsIndexInMap(i, j))
                        {
                                cells[Index(i, j)].occ_state = newStatus;
                        }

                        flagOccGridHasChanged = true;
                }


                /// <summary>
                /// Casts a ray of laserMax metres from pos along heading (radians) and returns the
                /// distance from pos to the centre of the cell where the ray stopped. That cell is
                /// the first occupied cell, the ray's end cell, or the first cell outside the grid.
                /// With no wall in range the result is about laserMax; a start outside the grid
                /// gives the distance to the centre of the start cell.
                /// </summary>
                public double GetClosestWallDistance(Vector3 pos, double heading)
                {
                        Vector3 pos2 = new Vector3(laserMax, 0.0, 0.0);
                        pos2.RotateZRad(heading);       // in Radians
                        int x0 = GridX(pos.x);
                        int y0 = GridY(pos.y);
                        int x1 = GridX(pos.x + pos2.x);
                        int y1 = GridY(pos.y + pos2.y);

                        // integer based Bresenham raytracing

                        var dx = Math.Abs(x1 - x0);
                        var step_x = (x0 < x1 ? 1 : -1);
                        var dy = -Math.Abs(y1 - y0);
                        var step_y = (y0 < y1 ? 1 : -1);
                        // error tracks how far the traced cell is from the ideal line, with dx
                        // positive and dy negative. e2 > dy steps in x, e2 < dx steps in y, and
                        // both fire on a diagonal step. From (0,0) to (3,1): dx 3, dy −1, error 2,
                        // and the cells visited are (0,0), (1,0), (2,1), (3,1).
                        var error = dx + dy;

                        while (true)
                        {
                                if (!IsIndexInMap(x0, y0))
                                        break;

                                // Stops on the wall cell itself, so the distance reaches that
                                // cell's centre.
                                if (cells[Index(x0, y0)].occ_state == 1)
                                        break;

                                if (x0 == x1 && y0 == y1)
                                        break;

                                var e2 = 2 * error;
                                if (e2 > dy)
                                {
                                        error += dy;
                                        x0 += step_x;
                                }
                                if (e2 < dx)
                                {
                                        error += dx;
                                        y0 += step_y;
                                }
                        }
                        pos2.x = (float)WorldX(x0);
                        pos2.y = (float)WorldY(y0);

                        return (pos2 - pos).Magnitude();
                }


                /// <summary>
                /// Returns how long p has stayed within 1 mm and 0.2° of the pose stored at the
                /// start of the current standstill, or 0 when it has moved further. A move stores p
                /// as the new start pose, restarts the timer and allows one new scan. Comparing
                /// against the start pose, not the previous call, means slow drift adds up until it
                /// crosses the limits.
                /// </summary>
                private double PoseStableSinceSeconds(Pose p)
                {

                        // Check if Platform is standing still
                        double diffPos = Pose.Distance(p, m_LastIntegratePose);
                        double diffHeading = Math.Abs(p.HeadingDeg - m_LastIntegratePose.HeadingDeg);
                        double result;
                        if ((diffPos < 0.001) && (diffHeading < 0.2)) // 1mm, // 0.2deg
                        {
                                // same position as last time...increase timer
                                result = (DateTime.Now - m_StartOfStandStill).TotalSeconds;
                        }
                        else
                        {
                                // new position away from last one...reset timer and last position
                                result = 0.0;
                                m_LastIntegratePose = new Pose(p);
                                m_StartOfStandStill = DateTime.Now;
                                m_FlagScanAdded = false;
                        }
                        return result;
                }


                /// <summary>
                /// Adds at most one scan per standstill: the first call after the pose has been
                /// still for more than 3 s traces every valid point into the grid, and later calls
                /// do nothing until the pose moves. The done flag is set even when tracing throws,
                /// so a failed scan is not retried within the same standstill.
                /// </summary>
                public void IntegrateScan(Pose p, LidarPoint[] scanOrig)
                {
                        double StableForSeconds = PoseStableSinceSeconds(p);

                        // is scan not added yet, but Platform is standing still...
                        if ((StableForSeconds > 3) && (!m_FlagScanAdded))
                        {
                                try
                                {
                                        int cnt = scanOrig.Length;
                                        Vector3[] points = new Vector3[cnt];

                                        // Convert all points of original Scan in Scan format 
                                        for (int i = 0; i < cnt; i++)
                                        {
                                                points[i] = new Vector3(scanOrig[i].Position);
                                                // Invalid points get z = −1. Below, only points with
                                                // z exactly 0 are traced, so points with any other z
                                                // are skipped as well.
                                                if (!scanOrig[i].valid)   // flag all invalid points
                                                        points[i].z = -1;
                                        }

                                        // PoseCorrection from PoseEstimation
                                        p.x += poseCorrection.x;
                                        p.y += poseCorrection.y;
                                        p.HeadingRad += poseCorrection.HeadingRad;

                                        // shift all scan points into the angle and position of the Pose
                                        Vector3[] scanRaw = ShiftScan(p, points);

                                        // Every ray starts in the cell of the corrected pose and
                                        // ends in the cell of its scan point.
                                        int pX = GridX(p.x);
                                        int pY = GridY(p.y);
                                        for (int i = 0; i < cnt; i++)
                                        {
                                                if (scanRaw[i].z == 0) // only non-flagged points
                                                {
                                                        Vector3 pp = scanRaw[i];
                                                        AddLaserLine(pX, pY, GridX(pp.x), GridY(pp.y));
                                                }
                                        }
                                }
                                catch (Exception ex)
                                {
                                        log.ErrorFormat("OccGrid: cannot integrate scan: {0}", ex.Message);
                                }
                                m_FlagScanAdded = true;  // finish until next stable pos
                                flagOccGridHasChanged = true;
                                log.InfoFormat("OccGrid: scan integrated, {0} s stable pose", StableForSeconds);
                        }
                }



                private Vector3[] AlignScan(Vector3[] scan, ref Pose pcorr)
                {

                        int cnt = scan.Length;


                        // skip alignment if no earlier scans present
                        if (lastScanAdded != null && lastScanAdded.Length > 0)
                        {

                                Pose bestPos;
                                bestPos = SearchBestAlignment(scan);
                                scan = ShiftScan(bestPos, scan);

                                // correct pose
                                poseCorrection.x += bestPos.x;
                                poseCorrection.y += bestPos.y;
                                poseCorrection.HeadingRad += bestPos.HeadingRad;
                        }

                        lastScanAdded = new Vector3[cnt];
                        for (int i = 0; i < cnt; i++)
                        {
                                lastScanAdded[i] = new Vector3(scan[i]);
                        }

                        return scan;
                }


                /// <summary>
                /// Coordinate descent over heading, x and y for 20 rounds. For each axis, the
                /// current value is compared with one step below and one above, and it moves toward
                /// the lower EvaluatePose sum; the lower side wins when both are better. A step
                /// halves when neither side is better or when the move reverses direction. Steps
                /// start at 2°, 5 cm and 5 cm. Moving x down 0.05 to −0.05 and then up again
                /// returns it to 0 and halves the step to 0.025.
                /// </summary>
                private Pose SearchBestAlignment(Vector3[] scan)
                {
                        double pDif = 0.050;        // initial position difference to test
                        double pDifY = 0.050;
                        double hDif = 2.0 * deg2rad;        // initial heading difference to test

                        Pose result = new Pose();
                        int lastOpti = 0;
                        int lastOptiP = 0;
                        int lastOptiO = 0;

                        float optiX = 0f;
                        float optiY = 0f;
                        float optiH = 0f;

                        for (int loop = 0; loop < 20; loop++)
                        {

                                // optimize heading
                                Pose poseOptiHeadingC = new Pose(optiX, optiY, optiH);
                                Pose poseOptiHeadingL = new Pose(optiX, optiY, optiH - hDif);
                                Pose poseOptiHeadingR = new Pose(optiX, optiY, optiH + hDif);
                                double qualityOptiHeadingC = EvaluatePose(scan, poseOptiHeadingC);
                                double qualityOptiHeadingL = EvaluatePose(scan, poseOptiHeadingL);
                                double qualityOptiHeadingR = EvaluatePose(scan, poseOptiHeadingR);

                                if (qualityOptiHeadingL < qualityOptiHeadingC)
                                {
                                        optiH -= (float)hDif;
                                        if (lastOptiO == 1)
                                                hDif = hDif / 2.0;
                                        lastOptiO = -1;
                                }
                                else if (qualityOptiHeadingR < qualityOptiHeadingC)
                                {
                                        optiH += (float)hDif;
                                        if (lastOptiO == -1)
                                                hDif = hDif / 2.0;
                                        lastOptiO = 1;
                                }
                                else
                                {
                                        hDif = hDif / 2.0;
                                }

                                // optimize X-position
                                Pose poseOptiPX1 = new Pose(optiX, optiY, optiH);
                                Pose poseOptiPX0 = new Pose(optiX - pDif, optiY, optiH);
                                Pose poseOptiPX2 = new Pose(optiX + pDif, optiY, optiH);
                                double OptiPX1 = EvaluatePose(scan, poseOptiPX1);
                                double OptiPX0 = EvaluatePose(scan, poseOptiPX0);
                                double OptiPX2 = EvaluatePose(scan, poseOptiPX2);
                                if (OptiPX0 < OptiPX1)
                                {
                                        optiX -= (float)pDif;
                                        if (lastOpti == 1)
                                                pDif = pDif / 2.0;
                                        lastOpti = -1;
                                }
                                else if (OptiPX2 < OptiPX1)
                                {
                                        optiX += (float)pDif;
                                        if (lastOpti == -1)
                                                pDif = pDif / 2.0;
                                        lastOpti = 1;
                                }
                                else
                                {
                                        pDif = pDif / 2.0;
                                }

                                // optimize Y-position
                                Pose poseOptiPY1 = new Pose(optiX, optiY, optiH);
                                Pose poseOptiPY0 = new Pose(optiX, optiY - pDifY, optiH);
                                Pose poseOptiPY2 = new Pose(optiX, optiY + pDifY, optiH);
                                double OptiPY1 = EvaluatePose(scan, poseOptiPY1);
                                double OptiPY0 = EvaluatePose(scan, poseOptiPY0);
                                double OptiPY2 = EvaluatePose(scan, poseOptiPY2);
                                if (OptiPY0 < OptiPY1)
                                {
                                        optiY -= (float)pDifY;
                                        if (lastOptiP == 1)
                                                pDifY = pDifY / 2.0;
                                        lastOptiP = -1;
                                }
                                else if (OptiPY2 < OptiPY1)
                                {
                                        optiY += (float)pDifY;
                                        if (lastOptiP == -1)
                                                pDifY = pDifY / 2.0;
                                        lastOptiP = 1;
                                }
                                else
                                {
                                        pDifY = pDifY / 2.0;
                                }

                                result = new Pose(optiX, optiY, optiH);
                                double r = EvaluatePose(scan, result);
                                log.DebugFormat("Iteration {0}: x {1} y {2} rot {3}  -  dist {4}", loop, optiX.ToString("0.000"), optiY.ToString("0.000"), (rad2deg * optiH).ToString("0.000"), r.ToString("0.000"));
                        }
                        return result;
                }


                /// <summary>
                /// Scores a candidate offset by summing, over every valid point of the shifted
                /// scan, the distance to the nearest valid point of lastScanAdded; lower means a
                /// better fit. Points with negative z on either side are skipped. With no valid
                /// stored point, each valid point adds float.MaxValue. Each call costs scan length
                /// times stored length distance checks, about 130000 for 360 points each.
                /// </summary>
                private double EvaluatePose(Vector3[] scan, Pose p)
                {
                        double result = 0.0;
                        Vector3[] scanShifted = ShiftScan(p, scan);
                        int cnt = scanShifted.Length;
                        int lastCnt = lastScanAdded.Length;
                        // Compare pose between actual scan and any of the points of the last scan added
                        for (int i = 0; i < cnt; i++)
                        {
                                // default: big number for next comparison of all stored points from last scan
                                var min = float.MaxValue;

                                var p1 = scanShifted[i];
                                if (p1.z < 0)           // flagged as invalid, if 0 scan will still not contribute to anything
                                        continue;

                                for (int r = 0; r < lastCnt; r++)
                                {
                                        if (lastScanAdded[r].z < 0)  // flagged as invalid expect 0 to contribute to calculation
                                                continue;

                                        float dist = (lastScanAdded[r] - p1).Magnitude();

                                        if (dist < min)
                                        {
                                                min = dist;
                                        }
                                }
                                result += (double)min;
                        }
                        return result;
                }


                /// <summary>
                /// Returns new vectors and leaves the input array as it was. Each point is turned
                /// by RotateZRad with p's heading, then moved by p's x and y, which places a
                /// sensor-relative scan at pose p.
                /// </summary>
                private Vector3[] ShiftScan(Pose p, Vector3[] scan)
                {
                        int cnt = scan.Length;
                        Vector3[] result = new Vector3[cnt];
                        for (int i = 0; i < cnt; i++)
                        {
                                Vector3 pp = new Vector3(scan[i]);
                                pp.RotateZRad((p.HeadingRad));
                                pp.x += (float)p.x;
                                pp.y += (float)p.y;
                                result[i] = pp;
                        }
                        return result;
                }


                /// <summary>
                /// Walks from (x0, y0) to (x1, y1) with the same Bresenham stepping as
                /// GetClosestWallDistance. It marks the end cell occupied, even when the walk has
                /// just made it free. A ray that leaves the grid stops there, and its end is marked
                /// only when it lies inside.
                /// </summary>
                private void AddLaserLine(int x0, int y0, int x1, int y1)
                {
                        try
                        {
                                // integer based Bresenham raytracing

                                var dx = Math.Abs(x1 - x0);
                                var step_x = (x0 < x1 ? 1 : -1);
                                var dy = -Math.Abs(y1 - y0);
                                var step_y = (y0 < y1 ? 1 : -1);
                                var error = dx + dy;

                                while (true)
                                {
                                        if (!IsIndexInMap(x0, y0))
                                                break;

                                        // Only unknown cells become free, so a wall seen earlier
                                        // is never erased by a later ray passing through it.
                                        if (cells[Index(x0, y0)].occ_state == 0)
                                                cells[Index(x0, y0)].occ_state = -1;

                                        if (x0 == x1 && y0 == y1)
                                                break;

                                        var e2 = 2 * error;
                                        if (e2 > dy)
                                        {
                                                error += dy;
                                                x0 += step_x;
                                        }
                                        if (e2 < dx)
                                        {
                                                error += dx;
                                                y0 += step_y;
                                        }
                                }
                                if (IsIndexInMap(x1, y1))
                                        cells[Index(x1, y1)].occ_state = 1;
                        }
                        catch (Exception ex)
                        {
                                log.ErrorFormat("RayTracing: {0}", ex.Message);
                        }
                }


                /// <summary>
                /// Writes one byte per cell into bmp at pixel (i, j), so bmp must use a
                /// one-byte-per-pixel format; only the area both share is drawn. Free cells become
                /// 255, unknown 127 and occupied 0. Any other state repeats the last byte written,
                /// which is 0 at the start. The changed flag is cleared even when drawing fails.
                /// </summary>
                public void GetBitmap(System.Windows.Media.Imaging.WriteableBitmap bmp)
                {
                        try
                        {
                                byte[] o = new byte[1];
                                for (int i = 0; (i < Width) && (i < bmp.PixelWidth); i++)
                                {
                                        for (int j = 0; (j < Height) && (j < bmp.PixelHeight); j++)
                                        {
                                                int ji = Index(i, j);
                                                int s = cells[ji].occ_state;
                                                if (s == -1)
                                                {
                                                        o[0] = 255;
                                                }
                                                else if (s == 0)
                                                {
                                                        o[0] = 127;
                                                }
                                                else if (s == 1)
                                                {
                                                        o[0] = 0;
                                                }

                                                System.Windows.Int32Rect dirtyRect = new System.Windows.Int32Rect(i, j, 1, 1);
                                                bmp.WritePixels(dirtyRect, o, 1, 0);
                                        }
                                }
                        }
                        catch (Exception ex)
                        {
                                log.Error("OccupancyGrid: Failed to get bitmap: " + ex.Message);
                        }
                        flagOccGridHasChanged = false;
                }

                /// <summary>
                /// Encodes the grid as a base64 PNG string, using palette index 0 (black) for
                /// occupied, 1 (gray) for unknown and 2 (white) for free; states other than -1 and
                /// 1 come out gray.
                /// </summary>
                public string GetBitmapPngB64()
                {
                        var bmp = new System.Drawing.Bitmap(Width, Height, PixelFormat.Format4bppIndexed);
                        var pal = bmp.Palette;
                        pal.Entries[0] = System.Drawing.Color.Black;
                        pal.Entries[1] = System.Drawing.Color.Gray;
                        pal.Entries[2] = System.Drawing.Color.White;
                        bmp.Palette = pal;
                        var rect = new System.Drawing.Rectangle(0, 0, Width, Height);
                        var bmpData = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                        var colBuff = new byte[Width];
                        for (int i = 0; i < Height; i++)
                        {
                                for (int j = 0; j < Width; j++)
                                {
                                        switch (cells[Index(j, i)].occ_state)
                                        {
                                                case -1:
                                                        colBuff[j] = 2; // white=free
                                                        break;
                                                case 0:
                                                default:
                                                        colBuff[j] = 1; // grey=not sensed
                                                        break;
                                                case 1:
                                                        colBuff[j] = 0; // black=occupied
                                                        break;
                                        }
                                }
                                // Grid row i goes to image row Height − 1 − i, so grid y = 0 ends
                                // up at the bottom of the image and world y grows upward in the
                                // picture.
                                Marshal.Copy(colBuff, 0, bmpData.Scan0 + bmpData.Stride * (Height - 1 - i), colBuff.Length);
                        }
                        bmp.UnlockBits(bmpData);
                        using (var ms = new MemoryStream())
                        {
                                bmp.Save(ms, ImageFormat.Png);
                                return Convert.ToBase64String(ms.ToArray());
                        }
                }

                /// <summary>
                /// Each cell is stored as the single digit occ_state + 1 (0, 1 or 2), so LoadGrid
                /// can subtract 1 again. Each GridRow holds one y row of Width cells. Numbers are
                /// written in the invariant culture with one to four decimal places.
                /// </summary>
                public void SaveGrid(string fn)
                {
                        // Save all grid data to the file
                        StreamWriter file = new StreamWriter(fn);
                        // Writes to fn exactly as given, while LoadGrid reads from
                        // DataDirectory/Maps.
                        file.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                        file.WriteLine("<!-- OcclusionGrid for Torrotia Robotics Navigation -->");
                        file.WriteLine("<!-- Position Data in Meter -->");
                        file.WriteLine("<OccGrid>");

                        string zeile;

                        // Info carries Scale, SizeX, SizeY and maxDist, the same attribute names
                        // that LoadGrid and the OccGrid configuration element read.
                        zeile = "   <Info Scale=\"" + Scale.ToString("0.0###", CultureInfo.InvariantCulture) + "\" SizeX=\"" + Width.ToString("0", CultureInfo.InvariantCulture) + "\" SizeY=\"" + Height.ToString("0", CultureInfo.InvariantCulture) + "\" maxDist=\"" + max_occ_dist.ToString("0.0###", CultureInfo.InvariantCulture) + "\"  />";
                        file.WriteLine(zeile);

                        // Rows go out from y = 0 to Height − 1, each as one string of Width
                        // digits; a row with one free, one unknown and one occupied cell reads
                        // "012".
                        for (int i = 0; i < Height; i++)
                        {
                                zeile = "   <GridRow Cells=\"";
                                for (int j = 0; j < Width; j++)
                                {
                                        zeile = zeile + (cells[Index(j, i)].occ_state + 1).ToString();
                                }
                                zeile = zeile + "\" />";
                                file.WriteLine(zeile);
                        }


                        file.WriteLine("</OccGrid>");
                        file.Flush();
                        file.Close();
                }


                /// <summary>
                /// Reads fn from DataDirectory/Maps and returns the number of cells set; a missing
                /// file returns 0 and leaves the cells as they were. Info must come before the
                /// GridRow elements, because its Initialize call clears all cells and fixes the
                /// size used to place rows.
                /// </summary>
                public int LoadGrid(string fn)
                {
                        File = Path.Combine("Maps", fn);
                        fn = Path.Combine(Blackboard.Instance.DataDirectory, File);

                        int cnt = 0;
                        int heightCounter = 0;
                        // Reset even when the file is missing, so the next PoseStableSinceSeconds
                        // call restarts the standstill timer.
                        m_LastIntegratePose = new Pose(999999.0, 9999999.0, 0.0);
                        if (!System.IO.File.Exists(fn))
                        {
                                log.WarnFormat("Occupancy grid file '{0}' does not exist", fn);
                                return 0;
                        }

                        CultureInfo ci = CultureInfo.InvariantCulture;

                        try
                        {
                                // Create an XmlTextReader for reading from a file
                                using (XmlTextReader reader = new XmlTextReader(fn))
                                {
                                        reader.XmlResolver = null;
                                        reader.MoveToContent();
                                        while (reader.Read())
                                        {
                                                if (reader.NodeType == XmlNodeType.Element)
                                                {
                                                        // Info
                                                        if (reader.Name == "Info")
                                                        {

                                                                double data_scale;
                                                                int width, height;
                                                                double maxOccDist;

                                                                string attrVal = reader.GetAttribute("Scale");
                                                                // Values that fail to parse fall back to scale 1.0,
                                                                // size 0 and maxDist 0.0. A size of 0 leaves an
                                                                // empty grid, so no row is stored and 0 is returned.
                                                                if (!double.TryParse(attrVal, NumberStyles.Any, ci, out data_scale))
                                                                {
                                                                        log.Error("Occupancy Grid: Could not parse Scale value");
                                                                        data_scale = 1.0;
                                                                }

                                                                attrVal = reader.GetAttribute("SizeX");
                                                                if (!int.TryParse(attrVal, out width))
                                                                {
                                                                        log.Error("Occupancy Grid: Could not parse SizeX value");
                                                                        width = 0;
                                                                };

                                                                attrVal = reader.GetAttribute("SizeY");
                                                                if (!int.TryParse(attrVal, out height))
                                                                {
                                                                        log.Error("Occupancy Grid: Could not parse SizeY value");
                                                                        height = 0;
                                                                };

                                                                attrVal = reader.GetAttribute("maxDist");
                                                                if (!double.TryParse(attrVal, NumberStyles.Any, ci, out maxOccDist))
                                                                {
                                                                        log.Error("Occupancy Grid: Could not parse maxDist value");
                                                                        maxOccDist = 0.0;
                                                                };
                                                                Initialize(width, height, data_scale, 0.0, 0.0, maxOccDist);
                                                        }

                                                        // Grid-Data
                                                        if (reader.Name == "GridRow")
                                                        {
                                                                string row = reader.GetAttribute("Cells");
                                                                // Rows fill y = 0 upward in file order. Rows beyond
                                                                // Height and characters beyond Width are ignored,
                                                                // and a short row leaves its remaining cells
                                                                // unknown.
                                                                if (heightCounter < Height)
                                                                {
                                                                        for (int x = 0; (x < Width) && (x < row.Length); x++)
                                                                        {
                                                                                int state;
                                                                                // Each character is one digit: '0' gives −1 (free),
                                                                                // '1' gives 0 (unknown) and '2' gives 1 (occupied).
                                                                                // A non-digit gives 0, and digits 3 to 9 give states
                                                                                // 2 to 8, which GetBitmapPngB64 draws gray.
                                                                                if (!int.TryParse(row[x].ToString(), out state))
                                                                                {
                                                                                        state = 0;
                                                                                }
                                                                                else
                                                                                {
                                                                                        state--;
                                                                                }
                                                                                int idx = Index(x, heightCounter);
                                                                                if (idx < cells.Length)
                                                                                {
                                                                                        cells[idx].occ_state = state;
                                                                                        cnt++;
                                                                                }
                                                                        }
                                                                }
                                                                heightCounter++;
                                                        }
                                                }
                                        }
                                        // Close the XmlTextReader
                                        reader.Close();
                                }
                                flagOccGridHasChanged = true;
                                log.InfoFormat("OccGrid: Data with {0} cells read", cnt);
                        }
                        catch (Exception ex)
                        {
                                // Any exception ends the read; cells set so far keep their values,
                                // and their count is still returned.
                                log.ErrorFormat("OccGrid: Error in reading grid data: {0}", ex.Message);
                        }
                        return cnt;
                }

                private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

}
