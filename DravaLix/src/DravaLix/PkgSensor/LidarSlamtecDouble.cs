/*
 * Drives two serial rotating scanners, one facing front and one facing back, and merges their
 * readings into one 800-point scan plus a thinned-out reduced scan. The constructor reads settings
 * from an XML element. Init allocates the buffers and starts the simulation thread. Connect stops
 * the simulation and starts a handling thread that opens both devices, starts motors and scans,
 * and then supervises them until a stop is requested. Each device's Data event fills its own
 * buffer, guarded by m_Mutex (front) or m_Mutex2 (back). The front event also rebuilds the
 * combined and reduced scans. Device handles, buffers and handlers are static, so all instances
 * share them.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Xml;
using DataTypes;
using log4net;

namespace DravaLix.PkgSensor
{
    internal class LidarSlamtecDouble : Lidar
    {
        /// <summary>
        /// Declared with new, so this class logs under its own type instead of the logger inherited
        /// from Lidar.
        /// </summary>
        new private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// These are static so the static Data handlers and StartScanning can reach them.
        /// handlingThread creates them and sets them back to null when connecting fails.
        /// </summary>
        static RPLidarSerial.RPLidarSerialDevice m_LidarFront;
        static RPLidarSerial.RPLidarSerialDevice m_LidarBack;
        private string m_PortFront = "COM4";
        private string m_PortBack = "COM5";
        private int m_BaudRate = 500000;
        /// <summary>
        /// Number of slots each Data handler fills per frame, copied from NrOfScanPoints in Init.
        /// Until Init runs it is 0, so the handlers write nothing.
        /// </summary>
        static int nrOfPointsRPLidar = 0;
        private bool flagRequestStop;

        public string PortFront { get => m_PortFront; }
        public string PortBack { get => m_PortBack; }
        public int BaudRate { get => m_BaudRate; }

        /// <summary>
        /// A parse error is caught and recorded only in lastErrorMsg. Attributes read before the
        /// failing one keep their new values and later ones keep their defaults. For example, if
        /// BaudRate is malformed, both ports stay COM4/COM5. A missing port attribute does not
        /// throw; GetAttribute yields null.
        /// </summary>
        public LidarSlamtecDouble(XmlTextReader reader) : base(reader)
        {
            log.InfoFormat($"Lidar Slamtec Double 2 x RPLidar A2M8");
            flagIsDoubleSensor = true;
            try
            {
                MinDistance = double.Parse(reader.GetAttribute("MinRadius"), CultureInfo.InvariantCulture);
                MaxDistance = double.Parse(reader.GetAttribute("MaxRadius"), CultureInfo.InvariantCulture);
                m_BaudRate = int.Parse(reader.GetAttribute("BaudRate"), CultureInfo.InvariantCulture);
                m_PortFront = reader.GetAttribute("PortNameFront");
                m_PortBack = reader.GetAttribute("PortNameBack");
                NrOfScanPointsReduced = int.Parse(reader.GetAttribute("CntPointsReduced"), CultureInfo.InvariantCulture);
                m_MinAngle = float.Parse(reader.GetAttribute("MinAngle"), CultureInfo.InvariantCulture);
                // The XML gives the angle window in degrees; it is stored in radians. The Data
                // handlers compare it with each point's angle in that scanner's own frame, before
                // any 180° turn.
                m_MinAngle *= (float)grad2rad;
                m_MaxAngle = float.Parse(reader.GetAttribute("MaxAngle"), CultureInfo.InvariantCulture);
                m_MaxAngle *= (float)grad2rad;
                float xFront = float.Parse(reader.GetAttribute("XFront"), CultureInfo.InvariantCulture);
                float yFront = float.Parse(reader.GetAttribute("YFront"), CultureInfo.InvariantCulture);
                // Mounting offset of each scanner, with z fixed at 0. It is added to every point's
                // position after the validity check.
                offSetTransFront = new Vector3(xFront, yFront, 0.0f);
                float xBack = float.Parse(reader.GetAttribute("XBack"), CultureInfo.InvariantCulture);
                float yBack = float.Parse(reader.GetAttribute("YBack"), CultureInfo.InvariantCulture);
                offSetTransBack = new Vector3(xBack, yBack, 0.0f);
            }
            catch (Exception ex)
            {
                lastErrorMsg = "Incorrect parameter set!";
                log.ErrorFormat("ERROR - could not read correct parameter for RPLidar Double A2M8 lidar: {0}", ex.Message);
            }
            log.InfoFormat("Lidar Baud rate={0}, ComPortFront={1}, ComPortBack={2}, Range {3} to {4} m, CntPointsReduced {5}",
                m_BaudRate, m_PortFront, m_PortBack, MinDistance, MaxDistance, NrOfScanPointsReduced);
            flagConnected = false;
        }
        /// <summary>
        /// Sizes every buffer from a fixed 400 points per scanner. The combined buffer holds 800,
        /// the front and back buffers hold 400 each and are spaced 2π/400 ≈ 0.9° from −π, and the
        /// reduced buffer holds CntPointsReduced. It must run before Connect, because the Data
        /// handlers index these arrays and loop nrOfPointsRPLidar times.
        /// </summary>
        public override void Init()
        {
            m_MinAnglePhysical = -Math.PI;
            m_MaxAnglePhysical = Math.PI;
            NrOfScanPoints = 400;
            nrOfPointsRPLidar = NrOfScanPoints;
            // Combined slots are preset at distance 1 so that every slot has a position before the
            // first real frame arrives.
            m_Points = new LidarPoint[2 * NrOfScanPoints];
            for (int i = 0; i < 2 * NrOfScanPoints; i++)
            {
                m_Points[i] = new LidarPoint(new Vector3());
                m_Points[i].SetAngleRad(i * 360 / (2 * NrOfScanPoints) * grad2rad);
                m_Points[i].SetDistAndComputePos(1.0);
            }
            m_PointsFront = new LidarPoint[NrOfScanPoints];
            double angleStep = (m_MaxAnglePhysical - m_MinAnglePhysical) / NrOfScanPoints;
            for (int i = 0; i < NrOfScanPoints; i++)
            {
                m_PointsFront[i] = new LidarPoint(new Vector3());
                m_PointsFront[i].SetAngleRad(m_MinAnglePhysical + i * angleStep);
            }
            m_PointsBack = new LidarPoint[NrOfScanPoints];
            for (int i = 0; i < NrOfScanPoints; i++)
            {
                m_PointsBack[i] = new LidarPoint(new Vector3());
                m_PointsBack[i].SetAngleRad(m_MinAnglePhysical + i * angleStep);
            }
            // Example: with CntPointsReduced = 200, the scale is 800 / 200 = 4, so each reduced
            // point is taken from a window of four combined points.
            reductionScale = (float)(2 * NrOfScanPoints) / (float)NrOfScanPointsReduced;
            m_PointsReduced = new LidarPoint[NrOfScanPointsReduced];
            for (int i = 0; i < NrOfScanPointsReduced; i++)
            {
                m_PointsReduced[i] = new LidarPoint(new Vector3());
            }
            // Connect and Dispose set flagRequestStopSimulation to end this thread; Dispose also
            // joins it.
            flagRequestStopSimulation = false;
            m_ScanThreadSimulation = new Thread(ScanThreadSimulation);
            m_ScanThreadSimulation.Name = "LidarSlamtecDouble_Simulation";
            m_ScanThreadSimulation.Start();
        }
        /// <summary>
        /// lastDataSet is set only by the front handler, so this value is the age of the last front
        /// frame.
        /// </summary>
        public override double GetTimeSinceLastScanData()
        {
            return (DateTime.Now - lastDataSet).TotalMilliseconds;
        }
        /// <summary>
        /// Simulation mode takes precedence over connection state. Only the front port is shown.
        /// sensorHealth holds whichever device wrote it last, which is the back one when both
        /// connect.
        /// </summary>
        public override string GetStatus()
        {
            string msg;
            string sinceLastData = "Last scan " + (DateTime.Now - lastDataSet).TotalSeconds.ToString("0.0") + " s ago";
            if (flagSimulation)
            {
                msg = "Simulation running" + Environment.NewLine + sinceLastData;
                return (msg);
            }
            if (flagConnected)
            { 
                msg = "Connected with RPLidar A2M8 on " + PortFront + Environment.NewLine + sinceLastData + Environment.NewLine + "Health: " + sensorHealth + Environment.NewLine + "LastEx: " + lastErrorMsg;
            } else
            {
                msg = "Not connected with RPLidar A2M8 on " + PortFront + Environment.NewLine + sinceLastData + Environment.NewLine + "Health: " + sensorHealth + Environment.NewLine + "LastEx: " + lastErrorMsg;
            }

            return msg;
        }

        /// <summary>
        /// Returns at once without waiting for the devices. The 100 ms pause gives the simulation
        /// thread time to see its stop flag before the points are cleared. A failed device
        /// connection shows up only later, in lastErrorMsg.
        /// </summary>
        public override void Connect()
        {
            flagRequestStopSimulation = true;
            flagRequestStop = false;
            Thread.Sleep(100);
            ClearScanPoints();
            // The thread is not stored; it ends on its own once flagRequestStop is set.
            Thread m_HandlingThread = new Thread(handlingThread);
            m_HandlingThread.Start();
        }
        public override void Disconnect()
        {
            Dispose();
        }
        /// <summary>
        /// Runs on its own thread. It opens front then back, subscribing each device's Data event
        /// and logging its info and health. It then starts scanning and loops every 500 ms until
        /// flagRequestStop is set, after which it shuts both devices down. Any exception during
        /// opening releases both devices and ends the thread early.
        /// </summary>
        private void handlingThread()
        {
            flagConnected = false;
            lastErrorMsg = "n/a";
            sensorHealth = "n/a";
            m_LidarFront = new RPLidarSerial.RPLidarSerialDevice(PortFront, BaudRate, 1000);
            m_LidarBack = new RPLidarSerial.RPLidarSerialDevice(PortBack, BaudRate, 1000);
            try
            {
                m_LidarFront.Connect();
                // The Data event is subscribed right after Connect, before the info and health
                // queries.
                m_LidarFront.Data += new RPLidarSerial.RPLidarSerialDevice.DataHandler(RPLidarFront_Data);
                RPLidarSerial.RPLidar.Response_Information inf = m_LidarFront.GetDeviceInfo();
                log.InfoFormat($"RPLidarFront Device S/N: {inf.SerialNumber}");
                log.InfoFormat($"RPLidarFront Device ModelID: {inf.ModelID}");
                log.InfoFormat($"RPLidarFront Device FWVersion: {inf.FirmwareVersion}");
                RPLidarSerial.RPLidar.Response_Health health = m_LidarFront.GetDeviceHealth();
                log.InfoFormat($"RPLidarFront Health: {health.Status} (0 = OK, 1 = Warn, 2 = Error)");
                // Status values other than 0, 1 or 2 leave sensorHealth unchanged.
                if (health.Status == 0)
                    sensorHealth = "Model: " + inf.ModelID + " Health: OK";
                if (health.Status == 1)
                    sensorHealth = "Model: " + inf.ModelID + " Health: Warn";
                if (health.Status == 2)
                    sensorHealth = "Model: " + inf.ModelID + " Health: Error";

                // The back device is opened only after the front one fully succeeded. An exception
                // from either one lands in the same catch.
                m_LidarBack.Connect();
                m_LidarBack.Data += new RPLidarSerial.RPLidarSerialDevice.DataHandler(RPLidarBack_Data);
                RPLidarSerial.RPLidar.Response_Information infB = m_LidarBack.GetDeviceInfo();
                log.InfoFormat($"RPLidarBack Device S/N: {infB.SerialNumber}");
                log.InfoFormat($"RPLidarBack Device ModelID: {infB.ModelID}");
                log.InfoFormat($"RPLidarBack Device FWVersion: {infB.FirmwareVersion}");
                RPLidarSerial.RPLidar.Response_Health healthB = m_LidarBack.GetDeviceHealth();
                log.InfoFormat($"RPLidarBack Health: {healthB.Status} (0 = OK, 1 = Warn, 2 = Error)");
                if (healthB.Status == 0)
                    sensorHealth = "Model: " + infB.ModelID + " Health: OK";
                if (healthB.Status == 1)
                    sensorHealth = "Model: " + infB.ModelID + " Health: Warn";
                if (healthB.Status == 2)
                    sensorHealth = "Model: " + infB.ModelID + " Health: Error";

            }
            catch (Exception ex)
            {
                lastErrorMsg = ex.Message;
                log.InfoFormat($"RPLidar Exception in Init: " + ex.Message);
                // When either scanner fails, both devices are released and the thread ends here.
                // flagConnected stays false.
                ReleaseDevice(m_LidarFront);
                ReleaseDevice(m_LidarBack);
                m_LidarFront = null;
                m_LidarBack = null;
                return;
            }

            // The 500 ms pauses surround StartScanning, which itself blocks for about 4 s.
            Thread.Sleep(500);
            StartScanning();
            Thread.Sleep(500);

            // A restart happens at most once per 10 s per scanner, counted from loop start.
            // Example: the back motor stops at 4 s, so no restart is tried until the check after
            // 10 s. StartScanning then restarts whatever is stopped on either device.
            DateTime lastCheckFront = DateTime.Now;
            DateTime lastCheckBack = DateTime.Now;
            while (!flagRequestStop)
            {
                if (!m_LidarFront.GetMotorStatus() || !m_LidarFront.GetScanStatus())
                {
                    if ((DateTime.Now - lastCheckFront).TotalSeconds > 10)
                    {
                        StartScanning();
                        lastCheckFront = DateTime.Now;
                    }
                }
                if (!m_LidarBack.GetMotorStatus() || !m_LidarBack.GetScanStatus())
                {
                    if ((DateTime.Now - lastCheckBack).TotalSeconds > 10)
                    {
                        StartScanning();
                        lastCheckBack = DateTime.Now;
                    }
                }
                Thread.Sleep(500);
            }
            // Shutdown order: stop the scans, wait, stop the motors, unsubscribe so that no
            // further Data callbacks arrive, wait, disconnect, then dispose.
            m_LidarFront.StopScan();
            m_LidarBack.StopScan();
            Thread.Sleep(200);
            m_LidarFront.StopMotor();
            m_LidarBack.StopMotor();
            m_LidarFront.Data -= new RPLidarSerial.RPLidarSerialDevice.DataHandler(RPLidarFront_Data);
            m_LidarBack.Data -= new RPLidarSerial.RPLidarSerialDevice.DataHandler(RPLidarBack_Data);
            Thread.Sleep(500);
            m_LidarFront.Disconnect();
            m_LidarBack.Disconnect();
            Thread.Sleep(100);
            m_LidarFront.Dispose();
            m_LidarBack.Dispose();
            log.InfoFormat($"RPLidar: Leaving handling thread...");
        }
        /// <summary>
        /// Each call has its own try, so a failing Disconnect does not prevent Dispose. A
        /// half-opened device can throw here, and those errors are dropped.
        /// </summary>
        private static void ReleaseDevice(RPLidarSerial.RPLidarSerialDevice device)
        {
            try { device.Disconnect(); } catch (Exception) { }
            try { device.Dispose(); } catch (Exception) { }
        }
        /// <summary>
        /// Starts only the motors and scans that report as not running, so it is harmless to call
        /// again for a device that is still running. Exceptions are only logged, so callers cannot
        /// tell whether it worked.
        /// </summary>
        private static void StartScanning()
        {
            try
            {
                log.InfoFormat($"RPLidar Front starting up...");
                if (!m_LidarFront.GetMotorStatus())
                    m_LidarFront.StartMotor();
                log.InfoFormat($"RPLidar Back starting up...");
                if (!m_LidarBack.GetMotorStatus())
                    m_LidarBack.StartMotor();
                // The motors get 3 s to spin up before scanning is requested.
                Thread.Sleep(3000);
                if (!m_LidarFront.GetScanStatus())
                    m_LidarFront.StartScan();
                if (!m_LidarBack.GetScanStatus())
                    m_LidarBack.StartScan();

                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                lastErrorMsg = ex.Message;
                log.ErrorFormat("RPLidar Front/Back Exception in StartScanning: {0}", ex.Message);
            }
        }
        /// <summary>
        /// Runs on the front device's callback, holding m_Mutex. It converts each frame to a
        /// LidarPoint, marks it valid when both distance and angle lie inside the configured
        /// ranges, and then rebuilds the combined and reduced scans. Only this handler sets
        /// flagNewScanAvailable, so back data reaches consumers at the next front frame.
        /// </summary>
        private static void RPLidarFront_Data(System.Collections.Generic.List<RPLidarSerial.RPLidar.Response_PointFormat> Frames)
        {
            m_Mutex.WaitOne();
            try
            {
                // Frames beyond the 400 slots are ignored. Slots past Frames.Count are reset to
                // fresh points marked invalid, so stale readings do not survive.
                int nrOfPoints = Math.Min(Frames.Count, m_PointsFront.Length);
                for (int i = 0; i < nrOfPointsRPLidar; i++)
                {
                    m_PointsFront[i] = new LidarPoint(new Vector3());
                    if (i < nrOfPoints)
                    {
                        // Converts millimetres to metres with X and Y swapped. The angle is
                        // negated and then normalized, which reverses the rotation sense relative
                        // to the device.
                        Vector3 p = new Vector3(Frames[i].Y / 1000.0, Frames[i].X / 1000.0, 0.0);
                        m_PointsFront[i] = new LidarPoint(p);
                        m_PointsFront[i].angle = Pose.NormalizeAngle(-Frames[i].AngleRadians);
                        m_PointsFront[i].distance = (float)(Frames[i].Distance / 1000.0);
                        double px = m_PointsFront[i].distance;
                        double pa = m_PointsFront[i].angle;

                        // Example: with MinRadius 0.1, MaxRadius 10 and an angle window of −90° to
                        // 90°, a 250 mm return at device angle 0.3 rad gives distance 0.25 and
                        // angle −0.3. Both lie inside the limits, so the point is valid.
                        if (px >= MinDistance && px <= MaxDistance
                            && pa >= m_MinAngle && pa <= m_MaxAngle)
                        {
                            m_PointsFront[i].valid = true;
                        }
                        else
                        {
                            m_PointsFront[i].valid = false;
                        }
                    }
                    else
                    {
                        // message has less points than we need
                        // do not leave previous measurement in buffer but clear it
                        m_PointsFront[i].valid = false;
                    }
                    // The combined slot is copied before the front offset is added;
                    // ReduceScanPoints later recopies every front slot.
                    m_Points[i] = new LidarPoint(m_PointsFront[i]);
                    m_PointsFront[i].Position += offSetTransFront;
                }
                // ReduceScanPoints takes m_Mutex2 while m_Mutex is held, so the lock order is
                // m_Mutex then m_Mutex2. The back handler takes only m_Mutex2.
                ReduceScanPoints();
                flagNewScanAvailable = true;
                lastDataSet = DateTime.Now;
            }
            finally
            {
                m_Mutex.ReleaseMutex();
            }

        }
        /// <summary>
        /// Guarded by a different mutex than the front handler. ReduceScanPoints takes this mutex
        /// too before it reads the back buffer.
        /// </summary>
        private static void RPLidarBack_Data(System.Collections.Generic.List<RPLidarSerial.RPLidar.Response_PointFormat> Frames)
        {
            double pi = Math.PI;
            m_Mutex2.WaitOne();
            try
            {
                // Same bounds and reset rule as the front handler: at most 400 frames are used,
                // and unfilled slots are marked invalid.
                int nrOfPoints = Math.Min(Frames.Count, m_PointsBack.Length);
                for (int i = 0; i < nrOfPointsRPLidar; i++)
                {
                    m_PointsBack[i] = new LidarPoint(new Vector3());
                    if (i < nrOfPoints)
                    {
                        Vector3 p = new Vector3(Frames[i].Y / 1000.0, Frames[i].X / 1000.0, 0.0);
                        m_PointsBack[i] = new LidarPoint(p);
                        m_PointsBack[i].angle = Pose.NormalizeAngle(-Frames[i].AngleRadians);
                        m_PointsBack[i].distance = (float)(Frames[i].Distance / 1000.0);
                        double px = m_PointsBack[i].distance;
                        double pa = m_PointsBack[i].angle;

                        if (px >= MinDistance && px <= MaxDistance
                            && pa >= m_MinAngle && pa <= m_MaxAngle)
                        {
                            m_PointsBack[i].valid = true;
                        }
                        else
                        {
                            m_PointsBack[i].valid = false;
                        }
                    }
                    else
                    {
                        // message has less points than we need
                        // do not leave previous measurement in buffer but clear it
                        m_PointsBack[i].valid = false;
                    }
                    // rotate 180deg => back
                    m_PointsBack[i].SetAngleRad(Pose.NormalizeAngle(m_PointsBack[i].angle + pi));
                    // The position is recomputed from the distance and the rotated angle,
                    // replacing the swapped X/Y position. Validity was decided before the turn, so
                    // the angle window applies in the back scanner's own frame.
                    m_PointsBack[i].SetDistAndComputePos(m_PointsBack[i].distance);
                    m_PointsBack[i].Position += offSetTransBack;
                }
            }
            finally
            {
                m_Mutex2.ReleaseMutex();
            }

        }
        /// <summary>
        /// Called from the front handler with m_Mutex held. It fills combined slots 0–399 from the
        /// front buffer and 400–799 from the back buffer. Each reduced point then takes the first
        /// valid point in a short window, or the last point of that window if none is valid.
        /// </summary>
        private static void ReduceScanPoints()
        {
            int cntValid = 0;
            for (int i = 0; i < m_PointsFront.Length; i++)
            {
                m_Points[i] = new LidarPoint(m_PointsFront[i]);
                if (m_Points[i].valid)
                    cntValid++;
            }
            int offsetBack = m_PointsFront.Length;
            m_Mutex2.WaitOne();
            try
            {
                for (int i = 0; i < m_PointsBack.Length; i++)
                {
                    m_Points[offsetBack + i] = new LidarPoint(m_PointsBack[i]);
                    if (m_Points[offsetBack + i].valid)
                        cntValid++;
                }
            }
            finally
            {
                m_Mutex2.ReleaseMutex();
            }
            for (int i = 0; i < m_PointsReduced.Length; i++)
            {
                // Example: with scale 4, reduced point 10 starts at combined slot 40. The skip
                // limit is (int)(4 − 2) = 2, so slots 40 and 41 are tried in turn. If neither is
                // valid, slot 42 is used whatever its validity. The last window, 796–798, stays
                // inside the 800 slots.
                int start = (int)Math.Floor((double)(i * reductionScale));
                int skip = 0;
                while (!m_Points[start + skip].valid && skip < (int)(reductionScale - 2f))
                    skip++;
                m_PointsReduced[i] = new LidarPoint(m_Points[start + skip]);
            }
        }

        /// <summary>
        /// Also serves as Disconnect. The flags ask both threads to stop.
        /// </summary>
        public override void Dispose()
        {
            flagRequestStopSimulation = true;
            flagRequestStop = true;
            m_bRunning = false;
            flagConnected = false;
            // The 1 s wait lets the handling loop, which sleeps 500 ms between checks, see
            // flagRequestStop and begin its own shutdown. Join then blocks until the simulation
            // thread returns. The null-conditional calls cover devices that were never created or
            // were cleared after a failed connect.
            Thread.Sleep(1000);
            m_ScanThreadSimulation?.Join();
            m_LidarFront?.Disconnect();
            m_LidarBack?.Disconnect();
        }
    }
}
