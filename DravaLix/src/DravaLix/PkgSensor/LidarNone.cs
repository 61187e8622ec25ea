/*
 * Stands in for a real scanner: it parses the usual lidar XML attributes into the shared static
 * Lidar fields, sizes 400 points over a full turn in Init, and starts the inherited simulation
 * thread there. Connect stops that simulation and starts handlingThread, which every 500 ms
 * rewrites all points under m_Mutex as a ring at distance 1.5, refreshes the reduced set, and
 * raises flagNewScanAvailable. Init must run before Connect, because Init creates the arrays the
 * handling thread writes into. Dispose and Disconnect set the stop flags and wait only for the
 * simulation thread.
 */
using System;
using System.Linq;
using System.Reflection;

namespace DravaLix.PkgSensor
{
    using log4net;
    using System;
    using System.Threading;
    using System.Xml;

    using DataTypes;

    using ZenriVan;

    class LidarNone : Lidar
    {
        private bool flagRequestStop;
        /// <summary>
        /// Reset to NrOfScanPoints by Init; the handling thread uses it both as the point count and
        /// to derive its angular step.
        /// </summary>
        private int nrOfPointsRPLidar = 360;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public LidarNone(XmlTextReader reader) : base(reader)
        {

            log.InfoFormat("Lidar \"None\"");

            try
            {
                // Parsing stops at the first bad or missing attribute; values already assigned
                // stay in place, and the rest keep whatever the shared fields held.
                Lidar.MinDistance = double.Parse(reader.GetAttribute("MinRadius"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.MaxDistance = double.Parse(reader.GetAttribute("MaxRadius"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.NrOfScanPointsReduced = int.Parse(reader.GetAttribute("CntPointsReduced"), System.Globalization.CultureInfo.InvariantCulture);

                Lidar.offSetTransFront.x = float.Parse(reader.GetAttribute("X"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.offSetTransFront.y = float.Parse(reader.GetAttribute("Y"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.offSetTransFront.z = float.Parse(reader.GetAttribute("Z"), System.Globalization.CultureInfo.InvariantCulture);

                // The angles are given in degrees in the XML and stored in radians.
                Lidar.m_MinAngle = float.Parse(reader.GetAttribute("MinAngle"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.m_MinAngle = Lidar.m_MinAngle * grad2rad;
                Lidar.m_MaxAngle = float.Parse(reader.GetAttribute("MaxAngle"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.m_MaxAngle = Lidar.m_MaxAngle * grad2rad;
            }
            catch (Exception ex)
            {
                Lidar.lastErrorMsg = "Incorrect parameter set!";
                log.ErrorFormat("ERROR - could not read correct parameter for None lidar: {0}", ex.Message);
            }
            log.InfoFormat("Lidar Range {0} to {1} m, CntPointsReduced {2}",
                Lidar.MinDistance, Lidar.MaxDistance, Lidar.NrOfScanPointsReduced);

            flagConnected = false;

        }

        // Init Datastructures and Parameters
        public override void Init()
        {

           // The step divides by the count rather than count minus one, so -π is included and π is
           // not: 2π / 400 gives 0.9° per point.
           m_MinAnglePhysical = -Math.PI;
                m_MaxAnglePhysical = Math.PI;
                NrOfScanPoints = 400;
                nrOfPointsRPLidar = NrOfScanPoints;
                Lidar.m_Points = new LidarPoint[NrOfScanPoints];
                double step = (m_MaxAnglePhysical - m_MinAnglePhysical) / NrOfScanPoints;
                for (int i = 0; i < NrOfScanPoints; i++)
                {
                    Lidar.m_Points[i] = new LidarPoint(new Vector3());
                    Lidar.m_Points[i].SetAngleRad(m_MinAnglePhysical + i * step);
                }

                // This overrides any CntPointsReduced value from the XML, giving a reductionScale
                // of 400 / 10 = 40.
                Lidar.NrOfScanPointsReduced = 10;
                Lidar.reductionScale = (float)NrOfScanPoints / (float)Lidar.NrOfScanPointsReduced;
                Lidar.m_PointsReduced = new LidarPoint[Lidar.NrOfScanPointsReduced];

                for (int i = 0; i < Lidar.NrOfScanPointsReduced; i++)
                {
                    Lidar.m_PointsReduced[i] = new LidarPoint(new Vector3());
                }

            flagRequestStopSimulation = false;

            //Start Anlge-Thread
            m_ScanThreadSimulation = new Thread(new ThreadStart(ScanThreadSimulation));
            m_ScanThreadSimulation.Name = "LidarSlamtec300_Simulation";
            m_ScanThreadSimulation.Start();
        }

        public override double GetTimeSinceLastScanData()
        {
            //Returns time since last Scan
            return (DateTime.Now - lastDataSet).TotalMilliseconds;
        }

        public override string GetStatus()
        {
            string status = "n/a";
            string timeSinceLastMsg = "Last scan " + (DateTime.Now - lastDataSet).TotalSeconds.ToString("0.0") + " s ago";
            if (flagSimulation)
            {
                status = "Simulation running" + Environment.NewLine + timeSinceLastMsg;
                return (status);
            }
            if (flagConnected)
            {
                status = "Connected with None Lidar";
            }
            else
            {
                status = "Not connected with None Lidar";
            }

            return (status);
        }

        public override void Connect()
        {
            // Stops the simulation thread, and the 100 ms pause gives it time to notice before the
            // points are cleared and the handling thread starts.
            flagRequestStopSimulation = true;

            //New handling-thread is started
            flagRequestStop = false;

            Thread.Sleep(100);

            //Clear scanpoints
            ClearScanPoints();

            //Starting handling thread
            Thread t = new Thread(handlingThread);
            t.Start();
        }

        public override void Disconnect()
        {
            Dispose();
        }

        private void handlingThread()
        {
            //Reset flags
            flagConnected = false;
            lastErrorMsg = "n/a";
            sensorHealth = "n/a";

            flagConnected = true;
            Thread.Sleep(100);

            // 360 / 400 = 0.9°, matching the spacing Init used; NormalizeAngle maps angles past π
            // into the same range as Init's angles.
            double angleStep = 360.0 / nrOfPointsRPLidar;
            while (!flagRequestStop)
            {
                // Every point is replaced rather than updated, and the reduced set is rebuilt
                // while the mutex is still held, so readers see both arrays from the same pass.
                m_Mutex.WaitOne();
                try
                {
                    for (int i = 0; i < nrOfPointsRPLidar; i++)
                    {
                        Lidar.m_Points[i] = new LidarPoint(new Vector3());
                        Lidar.m_Points[i].SetAngleRad(Pose.NormalizeAngle(i * angleStep * grad2rad));
                        Lidar.m_Points[i].SetDistAndComputePos(1.5);
                        Lidar.m_Points[i].valid = true;
                    }

                    ReduceScanPoints();

                    Lidar.flagNewScanAvailable = true;
                    //Refresh last set of data
                    lastDataSet = DateTime.Now;
                }
                finally
                {
                    // Ensure that the lock is released.
                    m_Mutex.ReleaseMutex();
                }
                // The pause sets the rate to about two scans per second, and flagRequestStop is
                // checked only after each pause.
                Thread.Sleep(500);
            }
            log.InfoFormat("Lidar: Leaving handling thread...");
        }

        //Subfunction to reduce the huge amount of data
        private static void ReduceScanPoints()
        {
            // With 10 reduced points and a scale of 40, this picks indices 0, 40, …, 360.
            for (int i = 0; i < Lidar.NrOfScanPointsReduced; i++)
            {
                int index = (int)Math.Floor(i * Lidar.reductionScale);
                    m_PointsReduced[i] = new LidarPoint(m_Points[index]);
            }

            // The second loop overwrites every entry of the first, so the values that remain come
            // from indices 36 * i, that is 0, 36, …, 324.
            for (int i = 0; i < m_PointsReduced.Length; i++)
            {
                m_PointsReduced[i] = new LidarPoint(m_Points[36 * i]);
            }
        }

        public override void Dispose()
        {

            // The handling thread is not joined; it leaves at its next loop check after seeing
            // flagRequestStop.
            flagRequestStopSimulation = true;
            flagRequestStop = true;
            m_bRunning = false;
            flagConnected = false;

            Thread.Sleep(100);

            m_ScanThreadSimulation?.Join();
        }
    }
}
