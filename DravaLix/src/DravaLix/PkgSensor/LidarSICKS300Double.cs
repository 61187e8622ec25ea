/*
 * Reads two SICK S300 laser scanners, mounted front and back, over separate serial ports and
 * merges them into one 362-point scan in the shared static Lidar arrays. The constructor takes
 * ranges, ports, angle window, direction and per-sensor offsets from XML attributes. Init lays out
 * point angles and starts the simulation thread. Connect stops the simulation and opens each port
 * with its own reader thread, which finds telegrams and passes distance blocks to
 * ParseDistTelegram under Lidar.m_Mutex. Only the front thread then merges and down-samples both
 * halves in ReduceScanPoints and stamps the scan time.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Reflection;
using System.Text;
using System.Xml;

using DataTypes;
using log4net;

namespace DravaLix.PkgSensor
{
    /// <summary>
    /// All point arrays, limits and flags are reached through the type name Lidar, so they are
    /// static and shared with every other Lidar instance.
    /// </summary>
    public sealed class LidarSICKS300Double : Lidar
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private SerialPort m_S300PortFront;
        private SerialPort m_S300PortBack;
        /// <summary>
        /// These defaults for ports and baud rate remain only if the constructor's parsing throws
        /// before it reaches the matching attribute.
        /// </summary>
        private string m_PortFront = "COM6";
        private string m_PortBack = "COM7";
        private int m_BaudRate = 500000;
        private Thread m_ScanThreadFront;
        private Thread m_ScanThreadBack;
        /// <summary>
        /// One stop request is read by both scan threads; Connect clears it before starting each
        /// thread and Dispose sets it.
        /// </summary>
        private bool flagRequestStop;

        /// <summary>
        /// All attributes are parsed in one try block in this order, so the first missing or
        /// malformed attribute skips the rest, which keep their earlier values. Numbers use the
        /// invariant culture, so the decimal separator must be a dot.
        /// </summary>
        public LidarSICKS300Double(XmlTextReader reader)
            : base(reader)
        {
            log.InfoFormat("Lidar SICK S300 Double");

            Lidar.flagIsDoubleSensor = true;

            try
            {
                Lidar.MinDistance = double.Parse(reader.GetAttribute("MinRadius"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.MaxDistance = double.Parse(reader.GetAttribute("MaxRadius"), System.Globalization.CultureInfo.InvariantCulture);

                m_BaudRate = Int32.Parse(reader.GetAttribute("BaudRate"), System.Globalization.CultureInfo.InvariantCulture);
                m_PortFront = reader.GetAttribute("PortNameFront");
                m_PortBack = reader.GetAttribute("PortNameBack");

                Lidar.NrOfScanPointsReduced = int.Parse(reader.GetAttribute("CntPointsReduced"), System.Globalization.CultureInfo.InvariantCulture);

                Lidar.m_MinAngle = Single.Parse(reader.GetAttribute("MinAngle"), System.Globalization.CultureInfo.InvariantCulture);
                // MinAngle and MaxAngle are given in degrees and stored in radians, e.g. 90
                // becomes about 1.5708.
                Lidar.m_MinAngle *= (Single)(Math.PI / 180f);
                Lidar.m_MaxAngle = Single.Parse(reader.GetAttribute("MaxAngle"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.m_MaxAngle *= (Single)(Math.PI / 180f);
                Lidar.flagDirectionInverted = bool.Parse(reader.GetAttribute("DirInverted"));
                
                float x, y;
                x = Single.Parse(reader.GetAttribute("XFront"), System.Globalization.CultureInfo.InvariantCulture);
                y = Single.Parse(reader.GetAttribute("YFront"), System.Globalization.CultureInfo.InvariantCulture);
                // Offsets are planar with z fixed at 0; ParseDistTelegram adds them to each valid
                // point of the matching sensor.
                Lidar.offSetTransFront = new Vector3(x, y, 0f);
                x = Single.Parse(reader.GetAttribute("XBack"), System.Globalization.CultureInfo.InvariantCulture);
                y = Single.Parse(reader.GetAttribute("YBack"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.offSetTransBack = new Vector3(x, y, 0f);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("ERROR - could not read correct parameter for SICK S300 lidar double: {0}", ex.Message);
            }
            log.InfoFormat("Lidar Baud rate={0}, ComPort={1}, Range {2} to {3} m, CntPointsReduced {4}", m_BaudRate, m_PortFront, MinDistance, MaxDistance, NrOfScanPointsReduced);
            // Stays false until the first distance telegram is parsed.
            flagConnected = false;
        }


        /// <summary>
        /// Milliseconds since Lidar.lastDataSet, which in this class only the front thread updates,
        /// so a silent back sensor is not visible here.
        /// </summary>
        public override double GetTimeSinceLastScanData()
        {
            return (DateTime.Now - Lidar.lastDataSet).TotalMilliseconds;
        }

        public override string GetStatus()
        {
            string statusStr = "Last scan " + (DateTime.Now - Lidar.lastDataSet).TotalSeconds.ToString("0.0") + " s ago";
            if (flagSimulation)
            {
                return "Simulation running" + Environment.NewLine + statusStr;
            }
            else
            {
                // With real sensors this returns the two connection messages written by Connect
                // instead of the scan age.
                return sensorHealth + Environment.NewLine + sensorHealthBack;
            }
        }

        public override void Init()
        {
            m_MinAnglePhysical = -Math.PI / 2;
            m_MaxAnglePhysical = Math.PI / 2;

            // Create points for front and back sensor:
            // For the front sensor we have a range from -PI/2 to PI/2 which gives us 181 points for 1 degree resolution.
            // Because of the 2 sensors, we have 362 points in total to stich both scans together.
            // For the back sensor we have a range from PI/2 to 1.5PI, which gives us also 181 points for 1 degree resolution.
            NrOfScanPointsPerSensor = 181;
            // After ReduceScanPoints merges them, front points fill indices 0 to 180 and back
            // points 181 to 361 of m_Points.
            NrOfScanPoints = 2 * NrOfScanPointsPerSensor;
            Lidar.m_Points = new LidarPoint[NrOfScanPoints];
            for (int i = 0; i < NrOfScanPoints; ++i)
            {
                Lidar.m_Points[i] = new LidarPoint(new Vector3());
                // i * 360 / NrOfScanPoints is integer division before the conversion, so i = 1
                // gives 0 degrees, i = 2 gives 1 and i = 181 gives 180; these placeholder points
                // at distance 1.0 are replaced on the first merge.
                Lidar.m_Points[i].SetAngleRad(i * 360 / NrOfScanPoints * grad2rad);
                Lidar.m_Points[i].SetDistAndComputePos(1.0f);
            }
            
            // Create front points:

            Lidar.m_PointsFront = new LidarPoint[NrOfScanPointsPerSensor];
            // average increment step
            double stepIncAvg = (m_MaxAnglePhysical - m_MinAnglePhysical) / (NrOfScanPointsPerSensor);
            // stepIncAvg is PI / 181, about 0.01736 rad, just under one degree, so the last front
            // point sits near 1.5621 rad rather than exactly PI/2.
            for (int i = 0; i < NrOfScanPointsPerSensor; ++i)
            {
                Lidar.m_PointsFront[i] = new LidarPoint(new Vector3());
                Lidar.m_PointsFront[i].SetAngleRad(m_MinAnglePhysical + i * stepIncAvg);
            }

            // Create back points:

            // the backwards sensor is mounted rotated by 180 degrees (PI)
            double m_MinAnglePhysicalBack = Math.PI + m_MinAnglePhysical;

            // Back angles start at PI/2 with the same step and end just short of 3PI/2; the
            // mounting offset is added separately in ParseDistTelegram.
            Lidar.m_PointsBack = new LidarPoint[NrOfScanPointsPerSensor];
            for (int i = 0; i < NrOfScanPointsPerSensor; ++i)
            {
                Lidar.m_PointsBack[i] = new LidarPoint(new Vector3());
                Lidar.m_PointsBack[i].SetAngleRad(m_MinAnglePhysicalBack + i * stepIncAvg);
            }


            // Source points per reduced point, e.g. 362 / 40 = 9.05. A CntPointsReduced of 0 gives
            // positive infinity here and an empty reduced array.
            Lidar.reductionScale = (float)NrOfScanPoints / (float)Lidar.NrOfScanPointsReduced;

            Lidar.m_PointsReduced = new LidarPoint[Lidar.NrOfScanPointsReduced];
            for (int i = 0; i < Lidar.NrOfScanPointsReduced; ++i)
            {
                Lidar.m_PointsReduced[i] = new LidarPoint(new Vector3());
            }

            flagRequestStopSimulation = false;
            m_ScanThreadSimulation = new Thread(ScanThreadSimulationDoubleSensor);
            m_ScanThreadSimulation.Name = "LidarSICK300Double_Simulation";
            // The simulation thread runs until Connect or Dispose sets flagRequestStopSimulation.
            m_ScanThreadSimulation.Start();
        }


        public override void Connect()
        {
            // Disable simulation sensor:
            flagRequestStopSimulation = true;

            // Open the front sensor port:

            try
            {
                
                // Each port has its own try block, so a failing front sensor still lets the back
                // sensor connect, and each outcome lands in its own health string shown by
                // GetStatus.
                m_S300PortFront = new SerialPort(m_PortFront, m_BaudRate);
                m_S300PortFront.Encoding = Encoding.UTF8;
                // The 200 ms read timeout makes ReadByte throw regularly when no data arrives,
                // which lets the scan loop recheck flagRequestStop.
                m_S300PortFront.ReadTimeout = 200;
                m_S300PortFront.Open();

                string connectionMsg = string.Format("SICK S300 Front: connected to device on {0}, baudrate {1}", m_PortFront, m_BaudRate);
                sensorHealth = connectionMsg;
                log.ErrorFormat(connectionMsg);

                flagRequestStop = false;
                m_ScanThreadFront = new Thread(ScanThreadFront);
                m_ScanThreadFront.Start();

            }
            catch (Exception ex)
            {
                string connectionMsg = "SICK S300 Front: could not connect to device: " + ex.Message;
                sensorHealth = connectionMsg;
                log.ErrorFormat(connectionMsg);
            }

            // Open the back sensor port:

            try
            {
                
                m_S300PortBack = new SerialPort(m_PortBack, m_BaudRate);
                m_S300PortBack.Encoding = Encoding.UTF8;
                m_S300PortBack.ReadTimeout = 200;
                m_S300PortBack.Open();

                string connectionMsg = string.Format("SICK S300 Back: connected to device on {0}, baudrate {1}", m_PortBack, m_BaudRate);
                sensorHealthBack = connectionMsg;
                log.ErrorFormat(connectionMsg);

                // Both threads share this flag, so clearing it again leaves an already running
                // front thread unaffected.
                flagRequestStop = false;
                m_ScanThreadBack = new Thread(ScanThreadBack);
                m_ScanThreadBack.Start();

            }
            catch (Exception ex)
            {
                string connectionMsg = "SICK S300 Back: could not connect to device: " + ex.Message;
                sensorHealthBack = connectionMsg;
                log.ErrorFormat(connectionMsg);
            }
        }

        /// <summary>
        /// size is the telegram's word count and data holds its 2 * size bytes starting at the 0xBB
        /// 0xBB marker; readings start at byte 4 and number size - 6. Each reading is two
        /// little-endian bytes whose low 13 bits are centimetres, with the top 3 bits put in
        /// codingByte. In-range readings update the point's distance, position plus sensorOffset,
        /// and valid flag.
        /// </summary>
        public void ParseDistTelegram(int size, byte[] data, LidarPoint[] points, Vector3 sensorOffset)
        {
            const int iFirstDistByte = 4;
            int iCodingByteCnt = size - 6;
            int cntAll = 0;
            int cntValid = 0;
            byte[] codingByte = new byte[iCodingByteCnt];

            // Held while the point array is written so readers of the shared arrays do not see a
            // partly written scan; the finally releases it even if parsing throws.
            Lidar.m_Mutex.WaitOne();

            try
            {


                for (int i = 0; i < iCodingByteCnt; ++i)
                {
                    // MSB
                    codingByte[i] = (byte)(data[iFirstDistByte + i * 2 + 1] & 0xE0);
                    codingByte[i] = (byte)(codingByte[i] / 32);
                    // Example: bytes 0x2C then 0x01 give (0x01 & 0x1F) * 256 + 0x2C = 300, i.e.
                    // 3.00 m.
                    ushort l = (byte)(data[iFirstDistByte + i * 2 + 1] & 0x1F);
                    l *= 256;
                    // LSB
                    l += data[iFirstDistByte + i * 2];

                    //distance in meters
                    double dist = 0.01 * l;



                    cntAll++;

                    int idx = i;
                    if (Lidar.flagDirectionInverted)
                    {
                        // With DirInverted the first reading fills the last slot, e.g. with 181
                        // readings i = 0 maps to index 180.
                        idx = iCodingByteCnt - i - 1;
                    }

                    // A zero reading leaves the point's previous distance and valid flag
                    // unchanged.
                    if (dist > 0)
                    {
                        if (dist >= Lidar.MinDistance && dist <= Lidar.MaxDistance)
                        {
                            cntValid++;
                            points[idx].SetDistAndComputePos(dist);

                            // Add the offset of this lidar to the points position
                            points[idx].Position += sensorOffset;

                            points[idx].valid = true;
                        }
                        else
                        {
                            // Nonzero readings outside MinDistance to MaxDistance stay in the
                            // array but are flagged invalid.
                            points[idx].valid = false;
                        }
                    }
                }

                // Any parsed distance telegram marks the lidar connected, even if every reading
                // was out of range.
                flagConnected = true;
            }
            finally
            {
                Lidar.m_Mutex.ReleaseMutex();
            }
        }


        /// <summary>
        /// Only the front scan thread calls this, right after parsing its own telegram, so back
        /// data reaches the merged scan at the front's next telegram. It rebuilds m_Points from the
        /// front then the back array and picks one point per reduced slot.
        /// </summary>
        private void ReduceScanPoints()
        {
            int cntValid = 0;

            // Held across copy and reduction so readers see front, back and reduced points from
            // the same moment.
            Lidar.m_Mutex.WaitOne();

            // Copy the 2 point arrays into the point array:
            
            for (int i = 0; i < Lidar.m_PointsFront.Length; i++)
            {
                Lidar.m_Points[i] = new LidarPoint(Lidar.m_PointsFront[i]);
                if (Lidar.m_Points[i].valid)
                    cntValid++;
            }

            for (int i = 0; i < Lidar.m_PointsBack.Length; i++)
            {
                Lidar.m_Points[Lidar.m_PointsFront.Length + i] = new LidarPoint(Lidar.m_PointsBack[i]);
                if (Lidar.m_Points[Lidar.m_PointsFront.Length + i].valid)
                    cntValid++;
            }

            // Create average points:
            
            for (int i = 0; i < Lidar.m_PointsReduced.Length; ++i)
            {
                // Start of slot i, e.g. scale 9.05 and i = 3 gives j = 27. If that point is
                // invalid the loop tries up to (int)(9.05 - 2) = 7 following points, j+1 to j+7,
                // stopping at the first valid one; if none is valid the last tried point is used,
                // still flagged invalid.
                int j = (int)Math.Floor(i * Lidar.reductionScale);
                int l = 0;
                //make sure point is valid or select following point
                while (!Lidar.m_Points[j + l].valid && l < (int)(Lidar.reductionScale - 2))
                {
                    l++;
                }
                Lidar.m_PointsReduced[i] = new LidarPoint(Lidar.m_Points[j + l]);
            }

            Lidar.m_Mutex.ReleaseMutex();
        }

        /// <summary>
        /// Disconnect does the same as Dispose: stops the threads and closes the ports.
        /// </summary>
        public override void Disconnect()
        {
            Dispose();
        }

        /// <summary>
        /// Runs until flagRequestStop, reading the front port byte by byte. A telegram begins when
        /// the last four bytes are all zero; then 16 header bytes are read, and if header byte 4 is
        /// 0xFF a block of the stated word count follows. Only blocks starting 0xBB 0xBB are
        /// parsed; 0xCC 0xCC blocks are only logged and 0xAA 0xAA blocks are skipped.
        /// </summary>
        private void ScanThreadFront()
        {
            DateTime loopTimer = DateTime.Now;

            int dataCnt = 0;

            int datagramLength = 0;
            byte[] shiftArray = new byte[4];
            byte[] dataArray = new byte[16];
            byte[] checkArray = new byte[4];
            byte[] dist1Array = new byte[1];

            checkArray[0] = 0x00;
            checkArray[1] = 0x00;
            checkArray[2] = 0x00;
            checkArray[3] = 0x00;

            // Starting from an empty input buffer keeps bytes received before the thread started
            // out of the marker search.
            m_S300PortFront.DiscardInBuffer();

            while (!flagRequestStop)
            {
                // Every exception, including the read timeout, is swallowed so the loop carries on
                // and can see flagRequestStop.
                try
                {
                    //read every byte
                    //shift through shiftArray
                    byte _newByte = (byte)m_S300PortFront.ReadByte();

                    shiftArray[3] = shiftArray[2];
                    shiftArray[2] = shiftArray[1];
                    shiftArray[1] = shiftArray[0];
                    // shiftArray[0] holds the newest byte and shiftArray[3] the oldest of the last
                    // four.
                    shiftArray[0] = _newByte;

                    //if shiftArray equals checkArray, Start of telegram is found

                    if (shiftArray[0] == checkArray[0] && shiftArray[1] == checkArray[1] && shiftArray[2] == checkArray[2] && shiftArray[3] == checkArray[3])
                    {
                        //if start of telegram is found, look at the following 16 byte
                        //first 4 bytes are 0x02,0x80,datagramLength MSB, datagramLength LSB

                        shiftArray[0] = 0x7B;
                        // Filling the window with nonzero bytes forces four fresh zero bytes
                        // before the next match, so a run of five or more zeros is not taken as
                        // several starts.
                        shiftArray[1] = 0x7B;
                        shiftArray[2] = 0x7B;
                        shiftArray[3] = 0x7B;

                        dataCnt = 0;

                        //new array to read in the rest of the telegram
                        dataArray = new byte[16];

                        //read the rest of the telegram
                        ReadExact(m_S300PortFront, dataArray, 16);

                        //convert the 3rd and 4th byte to an integer to generate told datagramLength
                        datagramLength = (256 * dataArray[2] + dataArray[3]);


                        // Only headers with 0xFF at byte 4 are followed by a data block here;
                        // otherwise the loop goes back to searching for a start marker.
                        if (dataArray[4] == 0xFF)
                        {
                            byte infoByte = dataArray[5];
                            byte errorByte = (byte)(dataArray[15] & 0x01);           //read bit 14, device error yes/no
                            byte disturbByte = (byte)(dataArray[14] & 0x01);        // read bit 13, disturbed yes/no

                            // Header bytes 2 and 3 form a big-endian word count, e.g. 0x01, 0x10
                            // gives 272 words and 544 bytes read next.
                            dist1Array = new byte[2 * datagramLength];
                            ReadExact(m_S300PortFront, dist1Array, 2 * datagramLength);

                            //check if range values or other useful stuff (AAAA = 170 in int)
                            if (dist1Array[0] != 0xAA || dist1Array[1] != 0xAA)
                            {
                                // Distance telegram (BBBB = 187 in int)
                                if (dist1Array[0] == 0xBB && dist1Array[1] == 0xBB)
                                {
                                    // Front readings go into m_PointsFront, shifted by the front
                                    // mounting offset.
                                    ParseDistTelegram(datagramLength, dist1Array, m_PointsFront, offSetTransFront);

                                    flagConnected = true;

                                    // Computed the averaged points for display:
                                    ReduceScanPoints();

                                    Lidar.lastDataSet = DateTime.Now;
                                    // Tells consumers that a new merged and reduced scan is ready.
                                    Lidar.flagNewScanAvailable = true;
                                }
                                else if (dist1Array[0] == 0xCC && dist1Array[1] == 0xCC)
                                {
                                    //data is reflectivity
                                    log.DebugFormat("Refl Daten");
                                }

                            }
                        }
                    }
                    dataCnt++;
                    //look for next sequence
                }
                catch (Exception)
                {
                }
            }

            // Either thread ending clears the shared flagConnected.
            flagConnected = false;
        }
        /// <summary>
        /// Same framing as ScanThreadFront on the back port, but it only parses into m_PointsBack
        /// with the back offset; it does not merge, reduce, or update lastDataSet or
        /// flagNewScanAvailable.
        /// </summary>
        private void ScanThreadBack()
        {
            DateTime loopTimer = DateTime.Now;

            int dataCnt = 0;

            int datagramLength = 0;
            byte[] shiftArray = new byte[4];
            byte[] dataArray = new byte[16];
            byte[] checkArray = new byte[4];
            byte[] dist1Array = new byte[1];

            checkArray[0] = 0x00;
            checkArray[1] = 0x00;
            checkArray[2] = 0x00;
            checkArray[3] = 0x00;

            m_S300PortBack.DiscardInBuffer();

            while (!flagRequestStop)
            {
                try
                {
                    //read every byte
                    //shift through shiftArray
                    byte _newByte = (byte)m_S300PortBack.ReadByte();

                    shiftArray[3] = shiftArray[2];
                    shiftArray[2] = shiftArray[1];
                    shiftArray[1] = shiftArray[0];
                    shiftArray[0] = _newByte;

                    //if shiftArray equals checkArray, Start of telegram is found

                    if (shiftArray[0] == checkArray[0] && shiftArray[1] == checkArray[1] && shiftArray[2] == checkArray[2] && shiftArray[3] == checkArray[3])
                    {
                        //if start of telegram is found, look at the following 16 byte
                        //first 4 bytes are 0x02,0x80,datagramLength MSB, datagramLength LSB

                        shiftArray[0] = 0x7B;
                        shiftArray[1] = 0x7B;
                        shiftArray[2] = 0x7B;
                        shiftArray[3] = 0x7B;

                        dataCnt = 0;

                        //new array to read in the rest of the telegram
                        dataArray = new byte[16];

                        //read the rest of the telegram
                        ReadExact(m_S300PortBack, dataArray, 16);

                        //convert the 3rd and 4th byte to an integer to generate told datagramLength
                        datagramLength = (256 * dataArray[2] + dataArray[3]);


                        if (dataArray[4] == 0xFF)
                        {
                            byte infoByte = dataArray[5];
                            byte errorByte = (byte)(dataArray[15] & 0x01);           //read bit 14, device error yes/no
                            byte disturbByte = (byte)(dataArray[14] & 0x01);        // read bit 13, disturbed yes/no

                            dist1Array = new byte[2 * datagramLength];
                            ReadExact(m_S300PortBack, dist1Array, 2 * datagramLength);

                            //check if range values or other useful stuff (AAAA = 170 in int)
                            if (dist1Array[0] != 0xAA || dist1Array[1] != 0xAA)
                            {
                                // Distance telegram (BBBB = 187 in int)
                                if (dist1Array[0] == 0xBB && dist1Array[1] == 0xBB)
                                {
                                    ParseDistTelegram(datagramLength, dist1Array, m_PointsBack, offSetTransBack);
                                }
                                else if (dist1Array[0] == 0xCC && dist1Array[1] == 0xCC)
                                {
                                    //data is reflectivity
                                    log.DebugFormat("Refl Daten");
                                }

                            }
                        }
                    }
                    dataCnt++;
                    //look for next sequence
                }
                catch (Exception)
                {
                }
            }

            flagConnected = false;
        }


        public string PortFront
        {
            get { return m_PortFront; }
        }

        public string PortBack
        {
            get { return m_PortBack; }
        }

        public int BaudRate
        {
            get { return m_BaudRate; }
        }

        /// <summary>
        /// Sets the stop flags, then joins both scan threads before closing the ports, so neither
        /// thread is still reading a port when it is closed.
        /// </summary>
        public override void Dispose()
        {
            // Disable simulation sensor:
            flagRequestStopSimulation = true;

            // Stop threads, close ports
            flagConnected = false;
            flagRequestStop = true;
            Thread.Sleep(100);
            // A thread waiting in ReadByte returns within the 200 ms timeout and then sees
            // flagRequestStop; null checks cover ports whose setup never got that far.
            if (m_ScanThreadFront != null)
                m_ScanThreadFront.Join();
            if (m_ScanThreadBack != null)
                m_ScanThreadBack.Join();

            // A port whose Open failed is still non-null and is disposed here; IsOpen guards
            // Close.
            if (m_S300PortFront != null)
            {
                if (m_S300PortFront.IsOpen)
                {
                    m_S300PortFront.Close();
                }
                m_S300PortFront.Dispose();
            }
            if (m_S300PortBack != null)
            {
                if (m_S300PortBack.IsOpen)
                {
                    m_S300PortBack.Close();
                }
                m_S300PortBack.Dispose();
            }
        }



    }
}
