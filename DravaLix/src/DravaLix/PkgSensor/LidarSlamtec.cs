/*
 * Drives a Slamtec RPLidar through the RPLidarSerial library and turns each frame list it delivers
 * into the shared static Lidar point arrays. The constructor reads range, port, offsets and angle
 * window from XML; Init lays out 400 points and starts the simulation thread. Connect stops the
 * simulation and starts a handling thread that connects, subscribes RPLidar_Data, reads device
 * info and health, starts motor and scan and restarts them if they stop. RPLidar_Data fills
 * m_Points under Lidar.m_Mutex and calls ReduceScanPoints; Dispose ends the handling thread
 * through flagRequestStop.
 */
using System;
using System.Reflection;
using System.Threading;

using System.Xml;
using DataTypes;

using log4net;

namespace DravaLix.PkgSensor
{
    class LidarSlamtec : Lidar
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static because the static StartScanning and RPLidar_Data use it; all instances share one
        /// device.
        /// </summary>
        private static RPLidarSerial.RPLidarSerialDevice m_Lidar;
        /// <summary>
        /// Set by Init to the point count; RPLidar_Data rewrites that many slots per frame list, so
        /// Init must run before data arrives.
        /// </summary>
        private static int nrOfPointsRPLidar = 0;
        private bool flagRequestStop;

        private string m_Port = "COM3";
        private int m_BaudRate = 500000;

        public string Port { 
            get { return m_Port; } 
        }

        public int BaudRate { 
            get { return m_BaudRate; } 
        }

        /// <summary>
        /// One try block covers all attributes: the first failure skips the rest and sets
        /// lastErrorMsg.
        /// </summary>
        public LidarSlamtec(XmlTextReader reader) : base(reader)
        {
            log.InfoFormat("Lidar Slamtec RPLidar A2M8");

            Lidar.flagIsDoubleSensor = false;

            try
            {
                Lidar.MinDistance = double.Parse(reader.GetAttribute("MinRadius"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.MaxDistance = double.Parse(reader.GetAttribute("MaxRadius"), System.Globalization.CultureInfo.InvariantCulture);

                m_BaudRate = Int32.Parse(reader.GetAttribute("BaudRate"), System.Globalization.CultureInfo.InvariantCulture);
                m_Port = reader.GetAttribute("PortName");

                Lidar.NrOfScanPointsReduced = int.Parse(reader.GetAttribute("CntPointsReduced"), System.Globalization.CultureInfo.InvariantCulture);

                Lidar.offSetTransFront.x = Single.Parse(reader.GetAttribute("X"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.offSetTransFront.y = Single.Parse(reader.GetAttribute("Y"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.offSetTransFront.z = Single.Parse(reader.GetAttribute("Z"), System.Globalization.CultureInfo.InvariantCulture);

                Lidar.m_MinAngle = Single.Parse(reader.GetAttribute("MinAngle"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.m_MinAngle *= (Single)(Math.PI / 180f);
                Lidar.m_MaxAngle = Single.Parse(reader.GetAttribute("MaxAngle"), System.Globalization.CultureInfo.InvariantCulture);
                // The angle window in radians is what RPLidar_Data uses to decide which points are
                // valid.
                Lidar.m_MaxAngle *= (Single)(Math.PI / 180f);
            }
            catch (Exception ex)
            {
                lastErrorMsg = "Incorrect parameter set!";
                log.ErrorFormat("ERROR - could not read correct parameter for RPLidar A2M8 lidar: {0}", ex.Message);
            }
            log.InfoFormat("Lidar Baud rate={0}, ComPort={1}, Range {2} to {3} m, CntPointsReduced {4}", m_BaudRate, m_Port, MinDistance, MaxDistance, NrOfScanPointsReduced);
            flagConnected = false;
        }


        public override void Init()
        {
            m_MinAnglePhysical = -Math.PI;
            m_MaxAnglePhysical = Math.PI;
            NrOfScanPoints = 400;
            nrOfPointsRPLidar = NrOfScanPoints;

            Lidar.m_Points = new LidarPoint[NrOfScanPoints];

            // 400 slots over 2PI give a step of 0.9 degrees, about 0.0157 rad, starting at -PI;
            // RPLidar_Data later replaces these points with measured ones.
            double stepIncAvg = (m_MaxAnglePhysical - m_MinAnglePhysical) / NrOfScanPoints;

            for (int i = 0; i < NrOfScanPoints; ++i)
            {
                Lidar.m_Points[i] = new LidarPoint(new Vector3());
                Lidar.m_Points[i].SetAngleRad(m_MinAnglePhysical + i * stepIncAvg);
            }

            // Overrides the CntPointsReduced attribute, so the reduced scan always has 10 points
            // and reductionScale is 400 / 10 = 40.
            Lidar.NrOfScanPointsReduced = 10;

            Lidar.reductionScale = (float)NrOfScanPoints / (float)Lidar.NrOfScanPointsReduced;

            Lidar.m_PointsReduced = new LidarPoint[Lidar.NrOfScanPointsReduced];
            for (int i = 0; i < Lidar.NrOfScanPointsReduced; ++i)
            {
                Lidar.m_PointsReduced[i] = new LidarPoint(new Vector3());
            }


            flagRequestStopSimulation = false;
            m_ScanThreadSimulation = new Thread(ScanThreadSimulation);
            m_ScanThreadSimulation.Name = "LidarSlamtec300_Simulation";
            m_ScanThreadSimulation.Start();
        }

        public override double GetTimeSinceLastScanData()
        {
            return (DateTime.Now - Lidar.lastDataSet).TotalMilliseconds;
        }

        /// <summary>
        /// Simulation takes precedence; otherwise the text differs only in Connected or Not
        /// connected and adds health and the last exception message.
        /// </summary>
        public override string GetStatus()
        {
            string returnString="n/a";
            string statusStr = "Last scan " + (DateTime.Now - Lidar.lastDataSet).TotalSeconds.ToString("0.0") + " s ago";
            if (flagSimulation)
            {
                returnString = "Simulation running" + Environment.NewLine + statusStr;
                return returnString;
            }
            if (flagConnected)
            {
                returnString = "Connected with RPLidar A2M8 on " + Port + Environment.NewLine + statusStr + Environment.NewLine + "Health: "+sensorHealth +
                Environment.NewLine+"LastEx: "+lastErrorMsg;
            }
            else
            {
                returnString = "Not connected with RPLidar A2M8 on " + Port + Environment.NewLine + statusStr + Environment.NewLine + "Health: " + sensorHealth +
                Environment.NewLine + "LastEx: " + lastErrorMsg ;
            }
            return returnString;
        }

        public override void Connect()
        {
            // Disable simulation
            flagRequestStopSimulation = true;
            // Cleared before the handling thread starts so its loop runs; the sleep lets the
            // simulation thread notice its own stop flag.
            flagRequestStop = false;

            // Wait until the simulation is finished:
            Thread.Sleep(100);

            ClearScanPoints();

            // The thread is not kept in a field; it ends by itself once flagRequestStop is set.
            Thread thread = new Thread(handlingThread);
            thread.Start();
        }

        public override void Disconnect()
        {
            Dispose();
        }

        private void handlingThread()
        {
            flagConnected = false;
            lastErrorMsg = "n/a";
            sensorHealth = "n/a";

            // Open the RPlidar serial device:
            m_Lidar = new RPLidarSerial.RPLidarSerialDevice(Port, BaudRate, 1000);

            // A failure anywhere from Connect to the health query records the message and ends the
            // thread, with flagConnected still false and no scan started.
            try
            {
                // Connect the lidar device:
                m_Lidar.Connect();

                // Attach the delegate function for new data received:
                m_Lidar.Data += RPLidar_Data;

                // Get the device information
                RPLidarSerial.RPLidar.Response_Information deviceInfo = m_Lidar.GetDeviceInfo();

                log.InfoFormat("RPLidar Device S/N: {0}", deviceInfo.SerialNumber);
                log.InfoFormat("RPLidar Device ModelID: {0}", deviceInfo.ModelID);
                log.InfoFormat("RPLidar Device FWVersion: {0}", deviceInfo.FirmwareVersion);

                // Get the device health status:
                RPLidarSerial.RPLidar.Response_Health deviceHealth = m_Lidar.GetDeviceHealth();

                log.InfoFormat("RPLidar Health: {0} (0 = OK, 1 = Warn, 2 = Error)", deviceHealth.Status);

                // Status 0, 1 and 2 map to OK, Warn and Error; any other value leaves sensorHealth
                // at n/a.
                if (deviceHealth.Status == 0)
                    sensorHealth = "Model: " + deviceInfo.ModelID + " Health: OK";
                if (deviceHealth.Status == 1)
                    sensorHealth = "Model: " + deviceInfo.ModelID + " Health: Warn";
                if (deviceHealth.Status == 2)
                    sensorHealth = "Model: " + deviceInfo.ModelID + " Health: Error";

                flagConnected = true;
            }
            catch (Exception e)
            {
                lastErrorMsg = e.Message;
                log.InfoFormat("RPLidar Exception in Init: " + e.Message);
                return;
            }

            Thread.Sleep(500);

            // Start scanning timeout with motor inculded
            StartScanning();

            Thread.Sleep(500);

            // The restart timer starts after the first StartScanning, so a stopped motor or scan
            // is retried at most every 10 s, checked every 500 ms.
            DateTime start = DateTime.Now;

            while (!flagRequestStop)
            {
                if (!m_Lidar.GetMotorStatus() || !m_Lidar.GetScanStatus())
                {
                    if ((DateTime.Now - start).TotalSeconds>10)
                    {
                        StartScanning();
                        start = DateTime.Now;
                    }
                }

                Thread.Sleep(500);
            }

            // Stopping the scan
            m_Lidar.StopScan();
            // Shutdown order is stop scan, stop motor, detach RPLidar_Data so no frames arrive
            // during disconnect, then disconnect and dispose the device.
            Thread.Sleep(200);

            // Stopping the motor
            m_Lidar.StopMotor();

            // Detaching the data handler
            m_Lidar.Data -= RPLidar_Data;

            // Wait another 500ms
            Thread.Sleep(500);

            // Disconnect from the device
            m_Lidar.Disconnect();

            Thread.Sleep(100);

            // Clear
            m_Lidar.Dispose();
            log.InfoFormat("RPLidar: Leaving handling thread...");
        }

        /// <summary>
        /// Starts the motor if it is off and waits 3 s before starting the scan, then waits 1 s.
        /// Errors are stored in lastErrorMsg and not rethrown; the handling loop tries again after
        /// 10 s.
        /// </summary>
        private static void StartScanning()
        {
            // Start motor and then scanning if not already
            try
            {
                log.InfoFormat("RPLidar starting up...");

                if (!m_Lidar.GetMotorStatus())
                {
                    m_Lidar.StartMotor();

                    Thread.Sleep(3000);
                }

                if (!m_Lidar.GetScanStatus())
                {
                    m_Lidar.StartScan();

                    Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                lastErrorMsg = e.Message;
                log.ErrorFormat("RPLidar Exception in StartScanning: {0}", e.Message);
            }
        }

        /// <summary>
        /// Fills all nrOfPointsRPLidar slots: the first min(frame count, m_Points.Length) from the
        /// frames, the rest as empty invalid points. Then it reduces, flags a new scan and stamps
        /// the time, all while holding Lidar.m_Mutex.
        /// </summary>
        private static void RPLidar_Data(System.Collections.Generic.List<RPLidarSerial.RPLidar.Response_PointFormat> Frames)
        {
            Lidar.m_Mutex.WaitOne();

            try
            {
                int n = Frames.Count;
                n = Math.Min(n, Lidar.m_Points.Length);
                for (int i = 0; i < nrOfPointsRPLidar; ++i)
                {
                    Lidar.m_Points[i] = new LidarPoint(new Vector3());
                    if (i < n)
                    {
                        // X and Y are swapped and scaled by 1/1000, the same factor applied to
                        // Distance, which is then compared with MinDistance and MaxDistance.
                        Vector3 _pos = new Vector3(Frames[i].Y / 1000.0, Frames[i].X / 1000.0, 0);

                        Lidar.m_Points[i] = new LidarPoint(_pos);

                        // Note the rad value is negative because of the flipped y axis
                        Lidar.m_Points[i].angle = Pose.NormalizeAngle(-Frames[i].AngleRadians);
                        Lidar.m_Points[i].distance = (float)(Frames[i].Distance / 1000.0);

                        double d = Lidar.m_Points[i].distance;
                        double a = Lidar.m_Points[i].angle;
                        // A point must pass both windows, e.g. with MinRadius 0.2 and MaxRadius 8
                        // a 0.15 m reading is invalid whatever its angle.
                        if (d >= MinDistance && d <= MaxDistance && a >= m_MinAngle && a <= m_MaxAngle)
                        {
                            Lidar.m_Points[i].valid = true;
                        }
                        else
                        {
                            Lidar.m_Points[i].valid = false;

                        }
                    }
                    else
                    {
                        Lidar.m_Points[i].valid = false;
                    }
                }

                ReduceScanPoints();

                Lidar.flagNewScanAvailable = true;

                Lidar.lastDataSet = DateTime.Now;
            }
            finally
            {
                Lidar.m_Mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Runs only inside RPLidar_Data's mutex. The first loop picks points 0, 40, ..., 360 with
        /// the Init values; the second overwrites every slot with points 0, 36, ..., 324, which is
        /// what remains. The second loop requires 36 * (NrOfScanPointsReduced - 1) to be below
        /// m_Points.Length.
        /// </summary>
        private static void ReduceScanPoints()
        {
            for (int i = 0; i < Lidar.NrOfScanPointsReduced; ++i)
            {
                int j = (int)Math.Floor(i * Lidar.reductionScale);

                Lidar.m_PointsReduced[i] = new LidarPoint(Lidar.m_Points[j]);
            }

            // Adhoc hack, just take every 36th point 
            for (int i = 0; i < Lidar.m_PointsReduced.Length; i++)
            {
                Lidar.m_PointsReduced[i] = new LidarPoint(Lidar.m_Points[36 * i]);
            }
        }


        /// <summary>
        /// Sets all stop flags, waits 1 s, joins the simulation thread and disconnects the device;
        /// the handling thread also sees flagRequestStop and runs its own shutdown sequence.
        /// </summary>
        public override void Dispose()
        {
            // Disable simulation
            flagRequestStopSimulation = true;
            flagRequestStop = true;
            m_bRunning = false;
            flagConnected = false;

            // Wait until the simulation thread is finished
            Thread.Sleep(1000);

            if (m_ScanThreadSimulation != null)
                m_ScanThreadSimulation.Join();

            if (m_Lidar != null)
                m_Lidar.Disconnect();
        }

    }   // class
}   // namespace
