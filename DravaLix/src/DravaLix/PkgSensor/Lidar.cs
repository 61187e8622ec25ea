/*
 * Holds shared lidar scan state as static arrays of LidarPoint, guarded by a static mutex, so
 * every Lidar instance sees the same scans. Concrete subclasses or a simulation thread fill these
 * arrays. In simulation, a thread casts rays from the robot pose into a map and an occupancy grid
 * about every 100 ms and adds small noise. It marks each point valid by the distance range and
 * thins the scan into a reduced array. Consumers poll NewScanAvailable, which clears the flag the
 * simulation waits on, and copy snapshots with Scan or ScanReduced. DrawWPF renders valid beams
 * onto a WPF canvas in world coordinates.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using log4net;
using DataTypes;
using Navigation;

namespace DravaLix.PkgSensor
{
	/// <summary>
	/// One beam: its angle, the cached cosine and sine of that angle, the measured distance and the
	/// resulting position. SetAngleRad must come before SetDistAndComputePos for the position to
	/// follow the angle.
	/// </summary>
	public struct LidarPoint
	{
		private Vector3 m_Position;
		public Vector3 Position
		{
			// Getter and setter both copy, so a returned vector cannot alter the point. Position
			// += offset therefore reads a copy, adds to it and writes the sum back.
			get { return new Vector3(this.m_Position); }
			set { this.m_Position = new Vector3(value); }
		}
		private float x;
		private float y;
		public double angle;
		public float distance;
		public bool valid;

		public LidarPoint(LidarPoint orig)
		{
			this.m_Position = new Vector3(orig.Position); ;
			this.distance = orig.distance;
			this.angle = orig.angle;
			this.x = orig.x;
			this.y = orig.y;
			this.valid = orig.valid;
		}
		public LidarPoint(Vector3 position)
		{
			this.m_Position = new Vector3(position);
			this.distance = 0;
			this.angle = 0;
			// The cached direction defaults to angle zero, so a distance set before any
			// SetAngleRad lands on the positive x axis.
			this.x = 1;
			this.y = 0;
			this.valid = false;
		}
		public void SetAngleRad(double a)
		{
			this.angle = a;
			x = (float)Math.Cos(angle);
			y = (float)Math.Sin(angle);
		}
		/// <summary>
		/// Example: after SetAngleRad(π/2), dist 2 gives x about 0 and y 2; z keeps its old value.
		/// </summary>
		public void SetDistAndComputePos(double dist)
		{
			this.distance = (float)dist;
			m_Position.x = x * distance;
			m_Position.y = y * distance;
		}
	}
	public abstract class Lidar
	{
		private static readonly log4net.ILog m_Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Named with a fresh GUID, so no other process shares it; it guards the static point
		/// arrays across all Lidar instances.
		/// </summary>
		public static Mutex m_Mutex = new Mutex(false, Guid.NewGuid().ToString());
		public static Mutex m_Mutex2 = new Mutex(false, Guid.NewGuid().ToString());
		public static Vector3 offSetTransFront = new Vector3();			// translation of front sensor to robot in centimeters (when robot pose is zero)
		public static Vector3 offSetTransBack = new Vector3();          // translation of back sensor to robot in centimeters (when robot pose is zero)
		/// <summary>
		/// In double-sensor mode the reduction step fills m_Points with the front points followed
		/// by the back points.
		/// </summary>
		public static LidarPoint[] m_Points = new LidarPoint[0];
		public static bool flagIsDoubleSensor = false;
		public static LidarPoint[] m_PointsFront = new LidarPoint[0];
		public static LidarPoint[] m_PointsBack = new LidarPoint[0];
		protected const double grad2rad = Math.PI / 180;
		protected const double rad2grad = 180 / Math.PI;

		/// <summary>
		/// Reads exactly count bytes from a serial scanner; a read timeout throws, as with ReadByte.
		/// </summary>
		protected static void ReadExact(System.IO.Ports.SerialPort port, byte[] buffer, int count)
		{
			int read = 0;
			// A single Read may return fewer bytes than asked, so it loops and advances the offset
			// until count bytes are in the buffer.
			while (read < count)
				read += port.Read(buffer, read, count - read);
		}
		public static LidarPoint[] m_PointsReduced = new LidarPoint[0];
		private static int m_NrOfScanPoints = 0;
		private static int m_NrOfScanPointsPerSensor = 0;
		private static int m_NrOfScanPointsReduced = 0;
		/// <summary>
		/// Stride in source points per reduced point; with 6, reduced point i starts at source
		/// index floor(6i).
		/// </summary>
		public static float reductionScale = 6.0f;
		public static bool flagDirectionInverted = false;
		public static bool flagNewScanAvailable = false;
		public static string lastErrorMsg = "n/a";
		public static DateTime lastDataSet = DateTime.Now;
		public static string lastErrorMsgBack = "n/a";
		public static DateTime lastDataSetBack = DateTime.Now;
		public string Name;
		public static double MaxDistance { get { return m_MaxDistance; } set { m_MaxDistance = value; } }
		private static double m_MaxDistance = 8000;
		public static double MinDistance { get { return m_MinDistance; } set { m_MinDistance = value; } }
		private static double m_MinDistance = 0;
		public static double m_MinAngle = -Math.PI;
		public static double m_MaxAngle = Math.PI;
		public double m_MinAnglePhysical = -Math.PI;
		public double m_MaxAnglePhysical = Math.PI;


		public int NrOfScanPoints { get { return m_NrOfScanPoints; } set { m_NrOfScanPoints = value; } }
		public int NrOfScanPointsPerSensor { get { return m_NrOfScanPointsPerSensor; } set { m_NrOfScanPointsPerSensor = value; } }
		public static int NrOfScanPointsReduced { get { return m_NrOfScanPointsReduced; } set { m_NrOfScanPointsReduced = value; } }
		public bool m_bRunning = false;
		public bool flagConnected = false;
		public bool flagSimulation = false;
		public Map pMap = null;
		public OccupancyGrid pOGrid = null;
		public string sensorHealth = "n/a";
		public string sensorHealthBack = "n/a";
		public Pose robotPose = new Pose();
		private Pose lastPosition = new Pose();
		public Pose robotPoseLocalizer = new Pose();
		public Thread m_ScanThreadSimulation = null;
		public bool flagRequestStopSimulation = false;

		// constructors:
		protected Lidar(XmlTextReader reader)
		{
		}

		protected Lidar()
		{
		}

		// public abstract functions:
		public abstract void Init();
		public abstract void Connect();
		public abstract void Disconnect();
		public abstract void Dispose();
		public abstract double GetTimeSinceLastScanData();
		public abstract string GetStatus();

		/// <summary>
		/// Loops until flagRequestStopSimulation is set, checking every 100 ms. A scan is produced
		/// only after a consumer has cleared flagNewScanAvailable, so an unread scan is not
		/// overwritten. Both pMap and pOGrid must be set, or the loop idles.
		/// </summary>
		public void ScanThreadSimulation()
		{
			m_bRunning = true;
			while(!flagRequestStopSimulation)
			{
				Thread.Sleep(100);
				m_Mutex.WaitOne();
				try
				{
					if(!flagNewScanAvailable)
					{
						if(pMap != null && pOGrid != null)
						{
							double dist = 0.0;

							Vector3 offSetSensor = new Vector3(offSetTransFront);
							offSetSensor.RotateZRad(robotPose.HeadingRad);
							for(int i = 0; i < m_NrOfScanPoints; i++)
							{
								// The ray starts at the sensor's world position (offset rotated by
								// heading) and runs along heading plus beam angle; the nearer of
								// the map wall and the grid obstacle is kept.
								double distMap = pMap.GetClosestWallDistance(robotPose.Position + offSetSensor, (robotPose.HeadingRad + m_Points[i].angle));
								double distObsMap = pOGrid.GetClosestWallDistance(robotPose.Position + offSetSensor, (robotPose.HeadingRad + m_Points[i].angle));
								dist = Math.Min(distMap, distObsMap);
								double nMax = 5;
								nMax /= 100.0;
								// nMax is 0.05 here, so the noise is uniform in [-0.025, 0.025).
								double n = nMax * Sampler.Random.NextDouble() - nMax / 2.0;
								dist += n;

								bool flagValid;
								if((dist >= MinDistance) && (dist <= MaxDistance))
								{
									flagValid = true;
								}
								else
								{
									flagValid = false;
								}
								// The position is computed in the sensor frame, then shifted by
								// the unrotated front offset into robot-frame coordinates;
								// DrawBeamWPF later rotates it by the heading.
								m_Points[i].SetDistAndComputePos(dist);
								m_Points[i].Position += offSetTransFront;
								m_Points[i].valid = flagValid;
							}
							ReduceScanPointsSimulation();
							flagNewScanAvailable = true;
							lastDataSet = DateTime.Now;
						}
					}
				}
				finally
				{
					m_Mutex.ReleaseMutex();
				}
			}
			m_bRunning = false;
		}

		/// <summary>
		/// Same cycle as ScanThreadSimulation, but it fills m_PointsFront and m_PointsBack from
		/// their own sensor offsets, each NrOfScanPointsPerSensor long. The reduction step then
		/// merges them into m_Points.
		/// </summary>
		public void ScanThreadSimulationDoubleSensor() {
			m_bRunning = true;
			while(!flagRequestStopSimulation) {
				Thread.Sleep(100);
				m_Mutex.WaitOne();
				try {
					if(!flagNewScanAvailable) {
						if(pMap != null && pOGrid != null) {
							double dist = 0.0;
							double nMax;
							double n;
							Vector3 offSetSensor = new Vector3(offSetTransFront);
							offSetSensor.RotateZRad(robotPose.HeadingRad);
							for(int i = 0; i < NrOfScanPointsPerSensor; i++) {
								double distMap = pMap.GetClosestWallDistance(robotPose.Position + offSetSensor, (robotPose.HeadingRad + m_PointsFront[i].angle));
								double distObsMap = pOGrid.GetClosestWallDistance(robotPose.Position + offSetSensor, (robotPose.HeadingRad + m_PointsFront[i].angle));
								dist = Math.Min(distMap, distObsMap);
								nMax = 5;
								nMax /= 100.0;
								n = nMax * Sampler.Random.NextDouble() - nMax / 2.0;
								dist += n;

								bool flagValid;
								if((dist >= MinDistance) && (dist <= MaxDistance)) {
									flagValid = true;
								} else {
									flagValid = false;
								}
								m_PointsFront[i].SetDistAndComputePos(dist);
								m_PointsFront[i].Position += offSetTransFront;
								m_PointsFront[i].valid = flagValid;
							}
							dist = 0.0;
							offSetSensor = new Vector3(offSetTransBack);
							offSetSensor.RotateZRad(robotPose.HeadingRad);
							for(int i = 0; i < NrOfScanPointsPerSensor; i++) {
								double distMap = pMap.GetClosestWallDistance(robotPose.Position + offSetSensor, (robotPose.HeadingRad + m_PointsBack[i].angle));
								double distObsMap = pOGrid.GetClosestWallDistance(robotPose.Position + offSetSensor, (robotPose.HeadingRad + m_PointsBack[i].angle));
								dist = Math.Min(distMap, distObsMap);
								nMax = 5;
								nMax /= 100.0;
								n = nMax * Sampler.Random.NextDouble() - nMax / 2.0;
								dist += n;
								bool flagValid;
								if((dist >= MinDistance) && (dist <= MaxDistance)) {
									flagValid = true;
								} else {
									flagValid = false;
								}
								m_PointsBack[i].SetDistAndComputePos(dist);
								m_PointsBack[i].Position += offSetTransBack;
								m_PointsBack[i].valid = flagValid;
							}
							ReduceScanPointsSimulation();
							flagNewScanAvailable = true;
							lastDataSet = DateTime.Now;
						}
					}
				} finally {
					m_Mutex.ReleaseMutex();
				}
			}
			m_bRunning = false;
		}

		/// <summary>
		/// Copies the front and then the back points into m_Points. For each reduced slot it takes
		/// the first valid point among (int)(reductionScale-2)+1 candidates from the slot's start
		/// index. If none is valid, it keeps the last candidate checked. Example with scale 6: slot
		/// 3 starts at 18 and checks 18 to 22. m_Points must be long enough for both copies and the
		/// highest index read. With empty front and back arrays, only the reduction runs, on
		/// m_Points as it stands.
		/// </summary>
		private void ReduceScanPointsSimulation()
		{
            int nrOfValidPointsFront = 0;
            int nrOfPointsFront = m_PointsFront.Length;
            int nrOfPointsBack = m_PointsBack.Length;

            for (int i = 0; i < m_PointsFront.Length; i++) {
                m_Points[i] = new LidarPoint(m_PointsFront[i]);
                if (m_Points[i].valid)
                    ++nrOfValidPointsFront;
            }
            for (int i = 0; i < m_PointsBack.Length; i++) {
                m_Points[m_PointsFront.Length + i] = new LidarPoint(m_PointsBack[i]);
                if (m_Points[m_PointsFront.Length + i].valid)
                    ++nrOfValidPointsFront;
            }

            int nrOfScanPointsReduced = NrOfScanPointsReduced;
            int nrOfValidPoints = nrOfValidPointsFront;
            int nrOfScanPointsReducedNew = NrOfScanPointsReduced;

            for (int i = 0; i < m_PointsReduced.Length; i++)
			{
				int idxStart = (int)Math.Floor((float)i * reductionScale);
				int j = 0;
				while(((!m_Points[idxStart + j].valid) && (j < (int)(reductionScale - 2))))
				{
					j++;
				}
				m_PointsReduced[i] = new LidarPoint(m_Points[idxStart + j]);
			}
		}

		/// <summary>
		/// Zeros the distance and validity of every point in all three arrays. It sets the new-scan
		/// flag so readers pick up the empty scan, then rebuilds the reduced array from it.
		/// </summary>
		public void ClearScanPoints()
		{
			m_Mutex.WaitOne();
			for(int i = 0; i < m_Points.Length; i++)
			{
				m_Points[i].SetDistAndComputePos(0);
				m_Points[i].valid = false;
			}
			for(int i = 0; i < m_PointsFront.Length; i++)
			{
				m_PointsFront[i].SetDistAndComputePos(0);
				m_PointsFront[i].valid = false;
			}
			for(int i = 0; i < m_PointsBack.Length; i++)
			{
				m_PointsBack[i].SetDistAndComputePos(0);
				m_PointsBack[i].valid = false;
			}
			flagNewScanAvailable = true;
			ReduceScanPointsSimulation();
			m_Mutex.ReleaseMutex();
		}

		/// <summary>
		/// Reports a pending scan once, because reading clears the flag; clearing it also lets the
		/// simulation threads produce their next scan.
		/// </summary>
		public bool NewScanAvailable()
		{
			if(flagNewScanAvailable)
			{
				flagNewScanAvailable = false;
				return true;
			}
			else
			{
				return false;
			}
		}
		/// <summary>
		/// The caller's array is replaced only when its length differs, so a correctly sized array
		/// is reused. The copy is taken under the mutex, which gives a consistent snapshot of the
		/// structs.
		/// </summary>
		public void Scan(ref LidarPoint[] points)
		{
			m_Mutex.WaitOne();
			try
			{
				if(points.Length != m_Points.Length)
				{
					points = new LidarPoint[m_Points.Length];
				}
				m_Points.CopyTo(points, 0);
			}
			finally
			{
				m_Mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Same snapshot rule as Scan, applied to the reduced points.
		/// </summary>
		public void ScanReduced(ref LidarPoint[] points)
		{
			m_Mutex.WaitOne();
			try
			{
				if(points.Length != m_PointsReduced.Length)
				{
					points = new LidarPoint[m_PointsReduced.Length];
				}
				m_PointsReduced.CopyTo(points, 0);
			}
			finally
			{
				m_Mutex.ReleaseMutex();
			}
		}
		/***************************************************************************************************/
		public void DrawWPF(Canvas canvas, bool flagShowMarker)
		{
			// Rotating the offset by the heading matches how DrawBeamWPF rotates beam endpoints
			// into world orientation.
			Vector3 offSetSensor = new Vector3(offSetTransFront);
			offSetSensor.RotateZRad(robotPose.HeadingRad);
			// A single sensor draws m_Points in red. A double sensor draws front beams in red and
			// back beams in green, each from its own offset. With flagShowMarker set, reduced
			// points are drawn thicker in blue.
			if (!flagIsDoubleSensor) {
				for (int i = 0; i < m_Points.Length; i++) {
					if (m_Points[i].valid)
						DrawBeamWPF(canvas, m_Points[i].Position, offSetSensor, Brushes.Red, 1 / 100.0);
				}
				if (flagShowMarker) {
					for (int i = 0; i < m_PointsReduced.Length; i++) {
						if (m_PointsReduced[i].valid) {
							DrawBeamWPF(canvas, m_PointsReduced[i].Position, offSetSensor, Brushes.Blue, 2 / 100.0);
						}
					}
				}
			} else {
				Vector3 offSetSensor2 = new Vector3(offSetTransBack);
				offSetSensor2.RotateZRad(robotPose.HeadingRad);
				for (int i = 0; i < m_PointsFront.Length; i++) {
					if (m_PointsFront[i].valid)
						DrawBeamWPF(canvas, m_PointsFront[i].Position, offSetSensor, Brushes.Red, 1 / 100.0);
				}
				for (int i = 0; i < m_PointsBack.Length; i++) {
					if (m_PointsBack[i].valid)
						DrawBeamWPF(canvas, m_PointsBack[i].Position, offSetSensor2, Brushes.Green, 1 / 100.0);
				}
				if (flagShowMarker) {
					for (int i = 0; i < m_PointsReduced.Length; i++) {
						if (m_PointsReduced[i].valid) {
							// Reduced points in the first half are drawn from the front sensor and
							// the rest from the back, matching the front-then-back order in
							// m_Points.
							if (i < (m_PointsReduced.Length / 2))
								DrawBeamWPF(canvas, m_PointsReduced[i].Position, offSetSensor, Brushes.Blue, 2 / 100.0);
							else
								DrawBeamWPF(canvas, m_PointsReduced[i].Position, offSetSensor2, Brushes.Blue, 2 / 100.0);
						}
					}
				}
			}
		}
		/// <summary>
		/// Draws one line from the point at MinDistance along the beam to the beam's end point,
		/// both rotated by heading and moved by the robot position. Example: MinDistance 0 makes
		/// the line start at the sensor itself.
		/// </summary>
		private void DrawBeamWPF(Canvas canvas, Vector3 endPos, Vector3 offSetSensor, Brush b, double thickness)
		{
			Vector3 p1 = new Vector3(endPos);
			p1.RotateZRad(robotPose.HeadingRad);
			Vector3 p0 = new Vector3(p1 - offSetSensor);
			p0.Normalize();
			p0 *= (float)MinDistance;
			p0 += offSetSensor;

			p1 += robotPose.Position;
			p0 += robotPose.Position;

			Polygon polygon = new Polygon();
			polygon.Points.Add(new System.Windows.Point(p0.x, p0.y));
			polygon.Points.Add(new System.Windows.Point(p1.x, p1.y));
			polygon.StrokeThickness = thickness;
			polygon.Stroke = b;
			canvas.Children.Add(polygon);
			// The polygon points already hold world coordinates, so the shape is anchored at the
			// canvas origin.
			Canvas.SetLeft(polygon, 0);
			Canvas.SetTop(polygon, 0);
		}
	}
}
