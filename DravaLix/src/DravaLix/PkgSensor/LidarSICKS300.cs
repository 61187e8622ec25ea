/*
 * Reads a safety laser scanner over a serial port. Configuration comes from XML attributes into
 * the shared Lidar fields, and Init builds 181 one-degree points plus a reduced set and starts the
 * inherited simulation thread. Connect stops the simulation, opens the port with a 200 ms read
 * timeout and starts ScanThread, which hunts for four zero bytes, reads a 16-byte header and a
 * payload, and passes distance telegrams to ParseDistTelegram. That method updates Lidar.m_Points
 * and the reduced set under m_Mutex and flags a new scan. Dispose stops and joins the thread
 * before closing the port.
 */
namespace DravaLix.PkgSensor
{
	using System;
	using System.IO.Ports;
	using System.Reflection;
	using System.Threading;
	using System.Xml;
    using ZenriVan;
    using DataTypes;

	public sealed class LidarSICKS300 : Lidar
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private SerialPort m_S300Port;
        private string m_Port = "COM4";
		private int m_BaudRate = 500000;
        private Thread m_ScanThread;
        private bool flagRequestStop;

		public LidarSICKS300(XmlTextReader reader) : base(reader)
		{
			log.InfoFormat("Lidar SICK S300");
			Lidar.flagIsDoubleSensor = false;

	        try
	        {
		        // Any failing attribute ends parsing there and is only logged, so later fields
		        // keep their earlier values, and m_Port becomes null if PortName is missing.
		        Lidar.MinDistance = double.Parse(reader.GetAttribute("MinRadius"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.MaxDistance = double.Parse(reader.GetAttribute("MaxRadius"), System.Globalization.CultureInfo.InvariantCulture);
                m_BaudRate = int.Parse(reader.GetAttribute("BaudRate"), System.Globalization.CultureInfo.InvariantCulture);
                m_Port = reader.GetAttribute("PortName");
                Lidar.NrOfScanPointsReduced = int.Parse(reader.GetAttribute("CntPointsReduced"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.offSetTransFront.x = float.Parse(reader.GetAttribute("X"), System.Globalization.CultureInfo.InvariantCulture);
		        Lidar.offSetTransFront.y = float.Parse(reader.GetAttribute("Y"), System.Globalization.CultureInfo.InvariantCulture);
		        Lidar.offSetTransFront.z = float.Parse(reader.GetAttribute("Z"), System.Globalization.CultureInfo.InvariantCulture);
                // Angles arrive in degrees and are converted to radians.
                Lidar.m_MinAngle = float.Parse(reader.GetAttribute("MinAngle"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.m_MinAngle = Lidar.m_MinAngle * (float)(Math.PI / 180.0f);
                Lidar.m_MaxAngle = float.Parse(reader.GetAttribute("MaxAngle"), System.Globalization.CultureInfo.InvariantCulture);
                Lidar.m_MaxAngle = Lidar.m_MaxAngle * (float)(Math.PI / 180.0f);
                // When true, ParseDistTelegram mirrors point indices.
                Lidar.flagDirectionInverted = Boolean.Parse(reader.GetAttribute("DirInverted"));
            }
	        catch (Exception ex)
	        {
		        log.ErrorFormat("ERROR - could not read correct parameter for SICK S300 lidar: {0}", ex.Message);
	        }
            log.InfoFormat("Lidar Baud rate={0}, ComPort={1}, Range {2} to {3} m, CntPointsReduced {4}",
    m_BaudRate, m_Port, Lidar.MinDistance, Lidar.MaxDistance, Lidar.NrOfScanPointsReduced);

			flagConnected = false;

		}

		public override double GetTimeSinceLastScanData()
		{
			return ((DateTime.Now - Lidar.lastDataSet).TotalMilliseconds);
		}


	    //Display Lidar Status Message
		public override string GetStatus()
		{
			string status;
            string timeSinceLastMsg = "Last scan " + (DateTime.Now - lastDataSet).TotalSeconds.ToString("0.0") + " s ago";
            if (flagSimulation)
			{
				status = "Simulation running" + Environment.NewLine + timeSinceLastMsg;
				return (status);
			}
			if (flagConnected)
			{
				status = "Connected with SICK S300 on " + Port;
			}
			else
			{
				status = "Not connected with SICK S300 on " + Port;
			}

			return (status);
		}

        //Initialing parameters and data bufffers
        public override void Init()
        {
                // Dividing by NrOfScanPoints - 1 makes both ends inclusive, so π / 180 gives
                // exactly 1° per point, from -90° to +90°.
                m_MinAnglePhysical = -((System.Math.PI)*0.5);
                m_MaxAnglePhysical = ((System.Math.PI)*0.5);
                NrOfScanPoints = 181;
                Lidar.m_Points = new LidarPoint[NrOfScanPoints];
                double step = (m_MaxAnglePhysical - m_MinAnglePhysical) / (NrOfScanPoints - 1);
                for (int i = 0; i < NrOfScanPoints; i++)
                {
                    Lidar.m_Points[i] = new LidarPoint(new Vector3());
                    Lidar.m_Points[i].SetAngleRad(m_MinAnglePhysical + i * step);
                }

            // Uses the XML count; for example, 10 reduced points give a scale of 181 / 10 = 18.1.
            Lidar.reductionScale = (float)NrOfScanPoints / (float)Lidar.NrOfScanPointsReduced;
                Lidar.m_PointsReduced = new LidarPoint[Lidar.NrOfScanPointsReduced];
            for (int i = 0; i < Lidar.NrOfScanPointsReduced; i++)
            {
                Lidar.m_PointsReduced[i] = new LidarPoint(new Vector3());
            }

            flagRequestStopSimulation = false;

            //Start Anlge-Thread
            m_ScanThreadSimulation = new Thread(new ThreadStart(ScanThreadSimulation));
            m_ScanThreadSimulation.Name = "LidarSICK300_Simulation";
            m_ScanThreadSimulation.Start();
        }

		//Establish connection to S300
		public override void Connect()
		{

            // Stops the simulation before the real data starts writing into the same arrays.
            flagRequestStopSimulation = true;

            try
			{
				this.m_S300Port = new SerialPort(this.m_Port, this.m_BaudRate);
				this.m_S300Port.Encoding = System.Text.Encoding.UTF8;
				// The timeout makes each ReadByte in ScanThread return within 200 ms even on a
				// silent line, so the stop flag is checked regularly.
				this.m_S300Port.ReadTimeout = 200;
				this.m_S300Port.Open();
				log.InfoFormat("SICK S300 Expert: connected to device on {0}, baudrate {1}", this.m_Port, this.m_BaudRate);

                flagRequestStop = false;
                this.m_ScanThread = new Thread(new ThreadStart(this.ScanThread));
				this.m_ScanThread.Start();


			}
			catch (Exception ex)
			{
				log.ErrorFormat("SICK S300 Expert: could not connect to device: {0}", ex.Message);
			}
		}

		//Parses Distance Data Telegram (needs DataSize and recieved Data)
		public void ParseDistTelegram(int size, byte[] data)
		{

			// The distances start four bytes into the payload. The count is the smallest of size -
			// 6, the byte pairs available and the buffer length, clamped at zero. For example, a
			// size of 366 words with 732 bytes gives min(360, 364, 181) = 181 points.
			int offset = 4;
			int nrOfDataPoints = Math.Max(0, Math.Min(size - 6, Math.Min((data.Length - offset) / 2, Lidar.m_Points.Length)));
			int nrOfDataPointsIterated = 0;
			int nrOfDataPointsValid = 0;
			byte[] curvalue = new byte[nrOfDataPoints];

			Lidar.m_Mutex.WaitOne();
			try
			{
				for (int i = 0; i < nrOfDataPoints; i++)
				{
					// Each point is two bytes, low byte first. The top three bits of the second
					// byte go to curvalue, and its low five bits form the high part of a 13-bit
					// value in centimetres. For example, 0x2C and 0x21 give 1 * 256 + 44 = 300,
					// which is 3.00 m, with curvalue 1.
					curvalue[i] = (byte) (data[offset + 2 * i + 1] & 0b11100000);
					curvalue[i] = (byte) (curvalue[i] / 32);

					ushort distvalue = (byte) (data[offset + 2 * i + 1] & 0b00011111);
					distvalue = (ushort) (distvalue * 256);
					distvalue = (ushort) (distvalue + data[offset + 2 * i + 0]);
					double distvalue_m = 1e-2 * (double) distvalue; 
					nrOfDataPointsIterated += 1;
					int idxOrdered = i;

                    //Inverse data
                    if(Lidar.flagDirectionInverted)
                        idxOrdered = nrOfDataPoints - i - 1;

					// A point is marked invalid first and becomes valid only if its distance is
					// non-zero and within MinDistance to MaxDistance. Points beyond nrOfDataPoints
					// keep their previous state.
					Lidar.m_Points[idxOrdered].valid = false;

					//Distance available
					if (distvalue_m > 0)
					{
						//Valid point within range?
						if ((distvalue_m >= Lidar.MinDistance) && (distvalue_m <= Lidar.MaxDistance))
						{
							nrOfDataPointsValid++;

							//Calc new position and set to global lidar point buffer

                            Lidar.m_Points[idxOrdered].SetDistAndComputePos(distvalue_m);
							// Adds the mounting offset after SetDistAndComputePos computes the
							// position from the point's angle.
							Lidar.m_Points[idxOrdered].Position = Lidar.m_Points[idxOrdered].Position + Lidar.offSetTransFront;
							Lidar.m_Points[idxOrdered].valid = true;
							
						}
						else{
						Lidar.m_Points[idxOrdered].valid = false;	
							}

						}
					}


				// A connection counts as established only once a telegram has been parsed, not
				// merely when the port opens.
				flagConnected = true;

				ReduceScanPoints();

			  
                lastDataSet = DateTime.Now;
				Lidar.flagNewScanAvailable = true;
			}
			finally
			{
				// Ensure that the lock is released.
				Lidar.m_Mutex.ReleaseMutex();
			}
		}

		//Reduce Scanpoints
		private void ReduceScanPoints()
		{
			for (int i = 0; i < Lidar.NrOfScanPointsReduced; i++)
			{
				// Takes the middle of each bucket. With a scale of 18.1, i = 0 picks floor(9.05) =
				// 9, and i = 9 picks floor(171.95) = 171.
				int index = (int)Math.Floor(i * Lidar.reductionScale + Lidar.reductionScale / 2);

					m_PointsReduced[i] = new LidarPoint(m_Points[index]);
			}



		}

		public override void Disconnect()
		{
			Dispose();
		}

		//ScanThread - is started after connect
		private void ScanThread()
		{
			int nrOfHeaderWordsCnt = 0;
			byte[] sync = new byte[4];
			byte[] readBuff = new byte[16];
			byte[] syncPattern = new byte[4];
			byte[] syncData = new byte[1];
			syncPattern[0] = (byte)0x00;
			syncPattern[1] = (byte)0x00;
			syncPattern[2] = (byte)0x00;
			syncPattern[3] = (byte)0x00;

			// Drops stale bytes so that sync detection starts on fresh data.
			this.m_S300Port.DiscardInBuffer();
			while (!flagRequestStop)
			{

				try
				{
					// The four-byte window shifts one byte per read, with the newest byte in
					// sync[0].
					byte actByte = (byte)this.m_S300Port.ReadByte();
					sync[3] = sync[2];
					sync[2] = sync[1];
					sync[1] = sync[0];
					sync[0] = actByte;

					//Sync found
					if (sync[0] == syncPattern[0] &&
						sync[1] == syncPattern[1] &&
						sync[2] == syncPattern[2] &&
						sync[3] == syncPattern[3]
					)
					{
						//Instead CRC / not tested
						sync[0] = sync[1] = sync[2] = sync[3] = (byte)0x7b;

						nrOfHeaderWordsCnt = 0;

						//Read rest of Header, last 2 Word in the Header contains the size in Bytes
						readBuff = new byte[16];
						ReadExact(this.m_S300Port, readBuff, 16);

						// The data size is big-endian in header bytes 2 and 3; for example, 0x01
						// and 0x6E give 366 words, which is 732 payload bytes.
						int dataSizeInWord = 256 * readBuff[3 - 1] + readBuff[3];

						//Laser data Telegram expected Status OK
						if (readBuff[4] == 255)
						{
							//Read Payload / without CRC - No Idea where they are...
							syncData = new byte[2 * dataSizeInWord];
							ReadExact(this.m_S300Port, syncData, 2 * dataSizeInWord);

							// The first two payload bytes select the telegram type: 0xaa 0xaa is
							// skipped, 0xbb 0xbb is parsed as distances, and 0xcc 0xcc is only
							// logged.
							if (!((syncData[0] == (byte)0xaa) && (syncData[1] == (byte)0xaa)))
							{
								//Dist Telegramm recognized
								if ((syncData[0] == (byte)0xbb) && (syncData[1] == (byte)0xbb))
								{
									//Parse Distance Telegram
									ParseDistTelegram(dataSizeInWord, syncData);

								}
								else if ((syncData[0] == (byte)0xcc) && (syncData[1] == (byte)0xcc))
								{
									//Parse Reflectivity Telegram
									log.DebugFormat("Refl Daten");
								}
							}
						}
						else
						{
							// A header whose byte 4 is not 255 has no payload read here; the loop
							// goes back to hunting for the next sync.
							continue;
						}


					}

					nrOfHeaderWordsCnt++;

				}
				catch (Exception)
				{
				}
			}

			// Set only after a stop request, since every exception, including a read timeout, is
			// swallowed and the loop continues.
			flagConnected = false;
		}
        public string Port
        {
            get
            {
                return (this.m_Port);
            }
        }
        public int BaudRate
        {
            get
            {
                return (this.m_BaudRate);
            }
        }
        public override void Dispose()
        {

            flagRequestStopSimulation = true;
            flagConnected = false;

            flagRequestStop = true;

            // Because the port has a 200 ms read timeout, the scan thread leaves within about one
            // timeout of seeing flagRequestStop. It is joined before the port is closed, so it is
            // not reading from a closed port.
            Thread.Sleep(100);

            if (m_ScanThread != null)
                m_ScanThread.Join();

            if (m_S300Port != null)
            {
                if (m_S300Port.IsOpen)
                    m_S300Port.Close();

                m_S300Port.Dispose();
            }

        }
    }
}
