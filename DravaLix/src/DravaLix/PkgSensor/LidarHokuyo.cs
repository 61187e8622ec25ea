/*
 * Drives a scanner over a serial line using an ASCII line protocol. The constructor reads the port
 * and baud rate from XML attributes, opens the port, queries version and measurement parameters,
 * switches protocol and rate, and then starts a background thread at once. That thread issues one
 * MD request and decodes scan after scan into Lidar.m_Points until Dispose clears m_bRunning,
 * after which it sends QT. Each command exchange, and each copy of a finished scan into the shared
 * array, holds the inherited m_Mutex, so a reader taking the same mutex sees a whole scan. Init,
 * Connect and Disconnect do nothing here; the thread lives from construction until Dispose.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ZenriVan;
using DataTypes;

namespace DravaLix.PkgSensor
{
	public sealed class LidarHokuyo : Lidar
	{
		private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Opened in the constructor and used by both the query methods and the scan thread; closed
		/// and disposed only in Dispose.
		/// </summary>
		private SerialPort m_URG;
		private string m_Vendor;
		private string m_Product;
		private string m_Firmware;
		private string m_Protocol;
		private string m_Serial;
		private string m_Model;
		/// <summary>
		/// Filled from the PP reply in the order its lines arrive; the step values are device step
		/// indices, and m_CenterStep is the step whose scan angle comes out as zero.
		/// </summary>
		private int m_MinDistance;
		private int m_MaxDistance;
		/// <summary>
		/// Degrees per step, derived as 360 / m_Resolution once the PP reply is parsed.
		/// </summary>
		private double m_AngularResolution;
		private int m_Resolution;
		private int m_FirstStep;
		private int m_LastStep;
		private int m_ScanVelocity;
		private int m_CenterStep;
		/// <summary>
		/// Port and rate defaults, used again by the constructor whenever an attribute is missing
		/// or cannot be parsed.
		/// </summary>
		private string m_Port = "COM3";
		private int m_BaudRate = 115200;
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
		private Thread m_ScanThread;

		public LidarHokuyo(XmlTextReader reader) : base(reader)
		{
			try
			{
                // GetAttribute gives null for a missing attribute and int.Parse(null) throws, so a
                // missing value and a malformed one both fall back to 115200.
                this.m_BaudRate = int.Parse(reader.GetAttribute("BaudRate"), CultureInfo.InvariantCulture);
			} catch (Exception)
			{
               m_Log.Warn("BaudRate attribute missing or invalid in " + reader.Name + ". Defaulting to 115200.");
				this.m_BaudRate = 115200;
			}
			try
			{
               // The null check routes a missing PortName into the same fallback path that the
               // catch uses.
               this.m_Port = reader.GetAttribute("PortName");
				if (this.m_Port==null)
					throw (new ArgumentNullException());
			}
			catch (Exception)
			{
               m_Log.Warn("PortName attribute missing in " + reader.Name + ". Defaulting to COM3.");
               this.m_Port = "COM3";
			}
         m_Log.Info(reader.Name + ": Baud rate=" + this.m_BaudRate.ToString());
         m_Log.Info(reader.Name + ": port name=" + this.m_Port);
				try
				{
					// The order matters: protocol and parameters must be known before the protocol
					// test and before ScanThread sizes its arrays. If any step throws, the
					// remaining steps are skipped and only a log line is written, so the port can
					// be left open with some parameters still zero.
					this.m_URG = new SerialPort(this.m_Port, this.m_BaudRate);
					this.m_URG.Encoding = Encoding.ASCII;
					this.m_URG.Open();
					this.ObtainVersionInformation();
					this.ObtainMeasurementParameters();
				if (this.m_Protocol!="SCIP 2.0")
						this.SCIP2();
					this.SetBaudrate(this.m_BaudRate);
				}
            catch (Exception )
				{
            m_Log.Info(reader.Name + ": could not connect to device.");
				}
			this.m_bRunning = true;
			// The thread starts even after a failed connection; ScanThread itself checks
			// m_URG.IsOpen to decide whether to stream at all.
			this.m_ScanThread = new Thread(new ThreadStart(this.ScanThread));
			this.m_ScanThread.Start();
		}

		public override void Init()
		{
		}

		public override double GetTimeSinceLastScanData()
		{
			return (999999.9);
		}

		public override string GetStatus()
		{
			return ("Simulation");
		}

		public override void Connect()
		{
		}

		public override void Disconnect()
		{
		}

       /// <summary>
       /// Each info line carries a five-character tag in front and two trailing characters, and
       /// Substring(5, Length - 7) removes both. For example, "PROT:SCIP 2.0;x" has length 15 and
       /// yields Substring(5, 8) = "SCIP 2.0", which is exactly the string the constructor
       /// compares. A line shorter than seven characters makes Substring throw, and the constructor
       /// catches that.
       /// </summary>
       private void ObtainVersionInformation()
       {
           bool getMutex = m_Mutex.WaitOne();
           try
           {
               this.m_URG.Write("VV\n");

               string retvalue = this.m_URG.ReadLine();
               retvalue = this.m_URG.ReadLine(); // echo back
               retvalue = this.m_URG.ReadLine(); // status
               this.m_Vendor = retvalue.Substring(5, retvalue.Length - 7);
               retvalue = this.m_URG.ReadLine();
               this.m_Product = retvalue.Substring(5, retvalue.Length - 7);
               retvalue = this.m_URG.ReadLine();
               this.m_Firmware = retvalue.Substring(5, retvalue.Length - 7);
               retvalue = this.m_URG.ReadLine();
               this.m_Protocol = retvalue.Substring(5, retvalue.Length - 7);
               retvalue = this.m_URG.ReadLine();
               this.m_Serial = retvalue.Substring(5, retvalue.Length - 7);
               // Consumes the line that ends the reply, so the next command starts reading at its
               // own echo.
               retvalue = this.m_URG.ReadLine();

           }
           finally
           {
               // Ensure that the lock is released.
               m_Mutex.ReleaseMutex();
           }

           //Debug-Output

        m_Log.Info(this.Name + ": Vendor=" + this.m_Vendor);
        m_Log.Info(this.Name + ": Product=" + this.m_Product);
        m_Log.Info(this.Name + ": Firmware=" + this.m_Firmware);
        m_Log.Info(this.Name + ": Protocol=" + this.m_Protocol);
        m_Log.Info(this.Name + ": Serial=" + this.m_Serial);
       }

       private void ObtainMeasurementParameters()
       {

           bool getMutex = m_Mutex.WaitOne();
           try
           {
               // The value lines are read strictly in order: model, minimum distance, maximum
               // distance, resolution, first step, last step, center step and scan velocity; a
               // shifted reply would put values into the wrong fields.
               this.m_URG.Write("PP\n");

               string retvalue = this.m_URG.ReadLine();
               retvalue = this.m_URG.ReadLine(); // echo back
               retvalue = this.m_URG.ReadLine(); // status
               this.m_Model = retvalue.Substring(5, retvalue.Length - 7);
               retvalue = this.m_URG.ReadLine();
               this.m_MinDistance = int.Parse(retvalue.Substring(5, retvalue.Length - 7), CultureInfo.InvariantCulture);
               retvalue = this.m_URG.ReadLine();
               this.m_MaxDistance = int.Parse(retvalue.Substring(5, retvalue.Length - 7), CultureInfo.InvariantCulture);
               retvalue = this.m_URG.ReadLine();
               this.m_Resolution = int.Parse(retvalue.Substring(5, retvalue.Length - 7), CultureInfo.InvariantCulture);
               retvalue = this.m_URG.ReadLine();
               this.m_FirstStep = int.Parse(retvalue.Substring(5, retvalue.Length - 7), CultureInfo.InvariantCulture);
               retvalue = this.m_URG.ReadLine();
               this.m_LastStep = int.Parse(retvalue.Substring(5, retvalue.Length - 7), CultureInfo.InvariantCulture);
               retvalue = this.m_URG.ReadLine();
               this.m_CenterStep = int.Parse(retvalue.Substring(5, retvalue.Length - 7), CultureInfo.InvariantCulture);
               retvalue = this.m_URG.ReadLine();
               this.m_ScanVelocity = int.Parse(retvalue.Substring(5, retvalue.Length - 7), CultureInfo.InvariantCulture);
               // Drains the terminating line of the PP reply.
               retvalue = this.m_URG.ReadLine();

           }
           finally
           {
               // Ensure that the lock is released.
               m_Mutex.ReleaseMutex();
           }

           // The resolution here is in degrees; the shared min/max angles are stored in radians.
           // Example: Resolution 1024 gives 0.3515625° per step, and first step 44 with center
           // 384 gives a minimum angle of about -119.5°.
           m_AngularResolution = 360.0 / m_Resolution;
           
           // The angles are measured from the center step, so steps before it give negative angles
           // and steps after it give positive ones.
           Lidar.m_MinAngle = grad2rad * this.m_AngularResolution * (this.m_FirstStep - this.m_CenterStep);
           Lidar.m_MaxAngle = grad2rad * this.m_AngularResolution * (this.m_LastStep - this.m_CenterStep);

        //Debug-Output
        m_Log.Info(this.Name + ": Model=" + m_Model);
        m_Log.Info(this.Name + ": Min. distance=" + m_MinDistance.ToString() + " mm");
        m_Log.Info(this.Name + ": Max. distance=" + m_MaxDistance.ToString() + " mm");
        m_Log.Info(this.Name + ": Resolution=" + m_AngularResolution.ToString() + "°");
        m_Log.Info(this.Name + ": Min. Angle=" + Lidar.m_MinAngle.ToString() + " rad");
        m_Log.Info(this.Name + ": Max. Angle=" + Lidar.m_MaxAngle.ToString() + " rad");
       }

       /// <summary>
       /// Reads exactly three reply lines so that no leftover text precedes the SS reply.
       /// </summary>
       private void SCIP2()
       {
           bool getMutex = m_Mutex.WaitOne();
           try
           {
               this.m_URG.Write("SCIP2.0\n");
               string retvalue = this.m_URG.ReadLine();
               retvalue = this.m_URG.ReadLine();
               retvalue = this.m_URG.ReadLine();
           }
           finally
           {
               // Ensure that the lock is released.
               m_Mutex.ReleaseMutex();
           }
       }

       private void SetBaudrate(int baudrate)
       {
           bool getMutex = m_Mutex.WaitOne();
           try
           {
               // Sends the same rate the port was opened with, so the host side of the link needs
               // no change afterwards.
               this.m_URG.Write("SS" + baudrate.ToString(CultureInfo.InvariantCulture) + "\n");

               string retvalue = this.m_URG.ReadLine();
               retvalue = this.m_URG.ReadLine(); // echo back
               retvalue = this.m_URG.ReadLine(); // status

           }
           finally
           {
               // Ensure that the lock is released.
               m_Mutex.ReleaseMutex();
           }
       }

       /// <summary>
       /// A true argument sends BM and false sends QT; both replies are drained as three lines
       /// under the mutex.
       /// </summary>
       private void Laser(bool bEnabled)
       {
           bool getMutex = m_Mutex.WaitOne();
           try
           {
               if (bEnabled)
                   this.m_URG.Write("BM\n");
               else
                   this.m_URG.Write("QT\n");

               string retvalue = this.m_URG.ReadLine();
               retvalue = this.m_URG.ReadLine(); // echo back
               retvalue = this.m_URG.ReadLine(); // status

           }
           finally
           {
               // Ensure that the lock is released.
               m_Mutex.ReleaseMutex();
           }

       }

       /// <summary>
       /// Tracks the position inside a data line of 64 encoded characters. After the 64th
       /// character, ReadLine discards the rest of that line (its trailing check character and line
       /// end), resets linepos and reports the line break through bNewLine.
       /// </summary>
       private int ReadByte(ref int linepos, out bool bNewLine)
		{
			int retvalue = this.m_URG.ReadByte();
			linepos = linepos + 1;
			if (linepos == 64)
			{
				this.m_URG.ReadLine();
				bNewLine = true;
				linepos = 0;
				return (retvalue);
			}
			bNewLine = false;
			return (retvalue);
		}

		private void ScanThread()
		{
			// This counts the steps minus one, so both the first and the last step get a point;
			// for example, steps 10 to 12 give parameter_count 2 and three points.
			int parameter_count = this.m_LastStep - this.m_FirstStep;
			Lidar.m_Points = new LidarPoint[parameter_count + 1];
			// Each scan is decoded into this local array and copied into the shared one only under
			// the mutex, so the long serial reads never hold the lock.
			LidarPoint[] points = new LidarPoint[parameter_count + 1];
			if (this.m_URG.IsOpen)
			{
				// A single MD request, built from four-digit first and last steps, is followed by
				// repeated reads in the loop below until QT ends the stream.
				this.m_URG.Write("MD" + this.m_FirstStep.ToString("D4") + this.m_LastStep.ToString("D4") + "01000\n");
				while (this.m_bRunning)
				{
					// Three header lines precede the encoded distances of each scan block.
					string line1 = this.m_URG.ReadLine();
					string line2 = this.m_URG.ReadLine();
					string line3 = this.m_URG.ReadLine();
					int linepos = 0;
					bool newline = false;
					for (int i = 0; i <= parameter_count; i++)
					{
						int distance = 0;
						// Each distance is three characters, each giving six bits after
						// subtracting 48. For example, characters '0', '1' and '2' give 0, 1 and
						// 2, and the result is (0 << 12) | (1 << 6) | 2 = 66. After each shift the
						// low six bits are zero, so the OR places the next character there.
						int b0 = ReadByte(ref linepos, out newline);
						distance |= b0 - 48;
						int b1 = ReadByte(ref linepos, out newline);
						distance <<= 6;
						distance &= ~(distance & 0x3f);
						distance |= b1 - 48;
						int b2 = ReadByte(ref linepos, out newline);
						distance <<= 6;
						distance &= ~(distance & 0x3f);
						distance |= b2 - 48;
						// For example, with 1024 steps per turn, step i + m_FirstStep equal to
						// m_CenterStep gives angle 0 and a point at (r, 0, 0).
						double scanAngle = ((double)(i + this.m_FirstStep - this.m_CenterStep)) * this.m_AngularResolution;
						double sinBeta = Math.Cos((Math.PI * scanAngle) / 180); 
						double cosBeta = Math.Sin((Math.PI * scanAngle) / 180);
						// Readings below the minimum are replaced by the maximum distance, so they
						// appear as far-away points rather than being dropped.
						if(distance < this.m_MinDistance) {
							distance = this.m_MaxDistance;
						}
						double r = distance;
                        Vector3 v = new Vector3(r * sinBeta, r * cosBeta, 0);
					    points[i] = new LidarPoint(v);
					}
					// newline reflects only the last character read. For example, 100 steps give
					// 300 characters, which is four full lines plus 44 characters, so newline is
					// false and the tail of the partial line still has to be read.
					if (!newline)
					{
						line2 = this.m_URG.ReadLine();
					}
					// Consumes the empty line that closes the scan block.
					string line = this.m_URG.ReadLine();
					bool getMutex = m_Mutex.WaitOne();
							try
							{
								// Copies in place, so the array that other code holds stays the
								// same object.
								points.CopyTo(Lidar.m_Points, 0);
								Lidar.lastDataSet = DateTime.Now;
								Lidar.flagNewScanAvailable = true;
							}
							finally
							{
								// Ensure that the lock is released.
								m_Mutex.ReleaseMutex();
							}
					this.NrOfScanPoints = Lidar.m_Points.Length;
				}
				// Runs only after Dispose clears m_bRunning, which stops the streaming and drains
				// its three-line reply.
				this.m_URG.Write("QT\n");
				string retvalue1 = this.m_URG.ReadLine();
				retvalue1 = this.m_URG.ReadLine(); // echo back
				retvalue1 = this.m_URG.ReadLine(); // status
			}
		}

		/// <summary>
		/// Join waits for the scan thread to finish its current scan and send QT before the port is
		/// closed under it.
		/// </summary>
		public override void Dispose() {
			this.m_bRunning = false;
			this.m_ScanThread.Join();
			if (this.m_URG.IsOpen)
			{
				this.m_URG.Close();
			}
            this.m_URG.Dispose();
		}
	}
}
