/*
 * A laser line sensor that produces one scan line of 320 points. The points come either from ray
 * casts against scene elements in simulation, or from ASCII lines sent by hardware over TCP and
 * read on a background thread. Both paths fill the shared sensorList and hand it to the
 * Blackboard. ProcessScanLine then fits a straight line to each of two fixed x windows of that
 * list and intersects the two lines to locate a seam, reporting the result on digital output
 * signals. UpdatePosition must supply the robot pose before Simulate or UpdateGraphics give
 * meaningful geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DataTypes;
using System.Threading;
using System.Globalization;
using System.Diagnostics;
using System.Net.Sockets;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using System.Linq.Expressions;
using Scene;
using System.Drawing;
using log4net;
using System.Reflection;


namespace Sensor
{
  /// <summary>
  /// Base type whose virtual hooks all do nothing, so a subclass overrides only the ones it needs
  /// and calls on the base are harmless.
  /// </summary>
  public abstract class SensorItf
  {
    /// <summary>
    /// Name to display
    /// </summary>
    public string sensorName;
    /// <summary>
    /// To distinguish sensor devices of the same type
    /// </summary>
    public string sensorType;

    public SensorItf()
    {
    }

    public virtual void Connect()
    {
    }

    public virtual void Simulate( List<SceneElement> elements )
    {
    }

    public virtual void UpdatePosition( Matrix44 mat )
    {
    }

    public virtual void UpdateGraphics( bool showBounds )
    {
    }
  }


  /// <summary>
  /// Implementation of the LaserLineSensor for the BELBEFEN project
  /// </summary>
  internal class SensorLaserLineBELBEFEN : SensorItf
  {
    private static readonly ILog log =
     LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

    /// <summary>
    /// Offset of the sensor origin in the robot frame; Simulate and UpdateGraphics transform it by
    /// robPos to get the sensor position in the scene.
    /// </summary>
    Vector3 sensorOffset = new Vector3( -50.0f, 0.0f, -100.0f );
    /// <summary>
    /// Robot pose set by UpdatePosition; column 1 is used as the scan direction across the line and
    /// column 2 as the beam direction.
    /// </summary>
    Matrix44 robPos;
    Vector3 start = new Vector3();
    Vector3 end = new Vector3();
    DateTime lastScanTime = DateTime.Now;

    /// <summary>
    /// Timing of Simulate calls, summed over up to 20 calls and then reset together with cnt.
    /// </summary>
    long millisecs;
    int cnt;

    TcpClient client;
    NetworkStream stream;
    Thread commThread;
    bool toQuit;
    bool connected;

    bool flagActive;
    public double[,] scanData = new double[100, 2];
    List<SensorPoint> sensorList;
    bool flagSensorActive;
    bool flagSeamFound;
    bool flagSeamInCenter;
    bool flagLeftLine;
    bool flagRightLine;
    int DInActive;

    Point fittedLineLeftStart;
    Point fittedLineLeftEnd;
    Point fittedLineRightStart;
    Point fittedLineRightEnd;
    Point fittedSeamCenter;

    #region parameters
    //network info
    string ipAdress = "127.0.0.1";
    int port = 85;

    // number of rays of the sensor
    public int nrOfRays = 320;

    // width in mm
    public double sensorMaxXTop = 100.0;
    /// <summary>
    /// Width at the far end of the range; Simulate spreads its 320 rays over it, so 160 / 320 gives
    /// 0.5 mm per ray, the same spacing commLoop uses for hardware points.
    /// </summary>
    public double sensorMaxXBottom = 160.0;

    // min measurement range z
    public double sensorMinZ = 80.0;
    // max height over sensorMinZ
    public double sensorHeight = 200.0;

    //Dig Output zeigt Nahtfindung an
    int DOutSeamFound = 4;

    //Dig Output zeigt Naht in Mitte Sensor an
    int DOutTargetReached = 5;

    //difinition of the middle position of the sensor in mm
    public Point target = new Point( 80, 120 );

    //evaluation area for the left 
    double areaLeftMin = 30.0;
    /// <summary>
    /// Exclusive x bounds in mm; with 0.5 mm spacing, 30 &lt; x &lt; 50 admits x = 30.5 to 49.5,
    /// i.e. 39 points, above the 10-point minimum of CheckFitQuality.
    /// </summary>
    double areaLeftMax = 50.0;
    //difinition of evaluationarea right
    double areaRightMin = 110.0;
    /// <summary>
    /// The right window likewise admits x = 110.5 to 129.5, another 39 points; the two windows do
    /// not overlap.
    /// </summary>
    double areaRightMax = 130.0;

    //definition of double intervall to check, if sensor is in reached target position
    double finishDist = 5.0;

    //distance between sensor and target in mm
    public double targetDist = 999;

    #endregion

    /// <summary>
    /// Publishes the scan width, near distance and depth to the Blackboard so the simulated sensor
    /// can be drawn with the same dimensions.
    /// </summary>
    public SensorLaserLineBELBEFEN()
    {
      sensorName = "BELBEFEN";
      sensorType = "BELBEFEN_LL300"; //BELBEFEN project sensor implementation
      connected = false;
      robPos = new Matrix44();
      sensorList = new List<SensorPoint>();

      // for drawing of the sensor in sim mode
      Blackboard.instance.sensorWidth = sensorMaxXBottom;              // width of scan range
      Blackboard.instance.sensorNear = sensorMinZ;                     // minimum distance
      Blackboard.instance.sensorHeight = sensorHeight;                  // height of scan range
    }

    /// <summary>
    /// Connect the sensor to the real hardware via socket connection
    /// </summary>
    public override void Connect()
    {
      try
      {
        // The TcpClient constructor throws SocketException when no connection is made; that skips
        // thread creation and lands in the catch below.
        if (!connected)
        {
          client = new TcpClient( ipAdress, port );
          stream = client.GetStream();
          connected = true;
          string s = "BELBEFENLaserSensor: now connected with " + ipAdress;
          log.Info( s );
        }
        // A reader thread is created when none exists yet or the previous one has exited.
        if (commThread == null || !commThread.IsAlive)
        {
          // Reset before starting so a thread created after CloseConnection does not leave its
          // loop at once.
          toQuit = false;
          commThread = new Thread( new ParameterizedThreadStart( commLoop ) );
          commThread.Priority = ThreadPriority.BelowNormal;
          commThread.Name = "ExternalCommLoop";
          // A fixed en-US culture makes double.Parse in commLoop read '.' as the decimal separator
          // regardless of the machine's settings.
          CultureInfo cultInfo = new CultureInfo( "en-US" );
          commThread.CurrentCulture = cultInfo;
          // The instance is passed as the context because commLoop is static and reaches all state
          // through it.
          commThread.Start( this );
        }
      }
      catch (SocketException ex)
      {
        log.ErrorFormat( "BELBEFENLaserSensor could not connect: {0}", ex.Message );
      }
    }


    /// <summary>
    /// Close the socket connection to the sensor hardware
    /// </summary>
    public void CloseConnection()
    {
      // The flags are cleared first so that commLoop stops at its next check; commLoop also calls
      // this when a read or parse fails.
      connected = false;
      toQuit = true;
      stream.Close();
      client.Close();
    }

    public void GetHWData()
    {

    }

    /// <summary>
    /// Simulate sensor behaviour in simulation mode
    /// </summary>
    /// <param name="elements"></param>
    public override void Simulate( List<SceneElement> elements )
    {
      // if sensor is not active dont scan
      flagActive = GlobalSignalsSingleton.instance.GetSignal( 0 );
      // Simulation runs only while signal 0 is set and no hardware is connected, since otherwise
      // the reader thread supplies the readings.
      if (!flagActive || connected)
      {
        return;
      }

      Stopwatch stopwatch = new Stopwatch();
      stopwatch.Start();

      int rayNum = 320;

      double deltaX = sensorMaxXBottom / rayNum;

      Vector3 point = new Vector3();

      // The first ray starts half the far width (80 mm) to the negative side of the sensor origin
      // and reaches sensorMinZ + sensorHeight = 280 mm along column 2.
      start = robPos * sensorOffset;
      start -= 0.5 * sensorMaxXBottom * robPos.GetColumnVector( 1 );
      end = new Vector3( start );
      end += ( sensorMinZ + sensorHeight ) * robPos.GetColumnVector( 2 );

      double x = 0.0;
      // 1000 marks "no hit yet"; a ray that hits nothing keeps it and is clamped below.
      double z = 1000;
      double i = 200.0;

      sensorList.Clear();

      for (int n = 0; n < rayNum; n++)
      {
        z = 1000;
        i = 200.0;
        // Keeps the nearest intersection over all elements, so a front surface hides those behind
        // it.
        for (int k = 0; k < elements.Count; k++)
        {
          if (elements[k].TestForIntersection( start, end, ref point ))
          {
            double dist = Vector3.Magnitude( start - point );
            if (dist < z)
            {
              z = dist;
            }
          }
        }
        // check against scan boundaries
        if (z < sensorMinZ)
        {
          z = sensorMinZ;
        }
        // A miss (z still 1000) becomes 280 mm with intensity 0, which findEdges discards through
        // its intensity > 50 test.
        if (z > (sensorMinZ + sensorHeight))
        {
          z = sensorMinZ + sensorHeight;
          i = 0;
        }

        SensorPoint tmp;
        tmp = new SensorPoint();
        tmp.x = x;
        tmp.z = z;
        tmp.intensity = i;
        sensorList.Add( tmp );

        // move by one element in sensor direction
        start += deltaX * robPos.GetColumnVector( 1 );
        end += deltaX * robPos.GetColumnVector( 1 );
        x += deltaX;
      }

      // The simulation passes 0 as the first argument, where the hardware path passes 320.
      Blackboard.instance.SetSensorReadings( 0, sensorList );

      stopwatch.Stop();
      millisecs += stopwatch.ElapsedMilliseconds;
      cnt++;

      if (cnt >= 20)
      {
        cnt = 0;
        millisecs = 0;
      }
    }

    /// <summary>
    /// Update Sensor position in simulation mode
    /// </summary>
    /// <param name="mat"></param>
    public override void UpdatePosition( Matrix44 mat )
    {
      robPos = new Matrix44( mat );
    }

    /// <summary>
    /// draw sensor in simulation mode
    /// </summary>
    /// <param name="showBounds"></param>
    public override void UpdateGraphics( bool showBounds )
    {
      // Draws only while the last value Simulate read from signal 0 was set.
      if (!flagActive)
      {
        return;
      }

      // Builds a trapezoid: a 100 mm wide near edge at sensorMinZ and a 160 mm wide far edge at
      // sensorMinZ + sensorHeight, both centred on the beam axis.
      Vector3 base0 = robPos * sensorOffset;
      base0 += sensorMinZ * robPos.GetColumnVector( 2 );
      Vector3 base1 = base0 + sensorHeight * robPos.GetColumnVector( 2 );

      Vector3 topLeft = base0 + 0.5 * sensorMaxXTop * robPos.GetColumnVector( 1 );
      base0 -= 0.5 * sensorMaxXTop * robPos.GetColumnVector( 1 );

      Vector3 bottomRight = base1 + 0.5 * sensorMaxXBottom * robPos.GetColumnVector( 1 );
      base1 -= 0.5 * sensorMaxXBottom * robPos.GetColumnVector( 1 );

      GL.Disable( EnableCap.Lighting );
      GL.Color4( 0.7f, 0.0f, 0.0f, 0.3f );
      // Identity inside Push/PopMatrix so the world coordinates computed above are drawn as given,
      // and the caller's matrix is restored afterwards.
      GL.PushMatrix();
      GL.LoadIdentity();
      GL.Begin( BeginMode.Quads );
      // the other way round to rotate in the right direction
      GL.Vertex3( base0.x, base0.z, -base0.y );
      GL.Vertex3( base1.x, base1.z, -base1.y );
      GL.Vertex3( bottomRight.x, bottomRight.z, -bottomRight.y );
      GL.Vertex3( topLeft.x, topLeft.z, -topLeft.y );
      GL.End();
      GL.PopMatrix();
    }

    /// <summary>
    /// Thread to asynchronical read sensor data
    /// </summary>
    /// <param name="Context"></param>
    static void commLoop( object Context )
    {
      // Runs until toQuit is set, the connection flag drops, or any exception closes the
      // connection and breaks out.
      SensorLaserLineBELBEFEN sLSRLine = (SensorLaserLineBELBEFEN)Context;
      while (!sLSRLine.toQuit)
      {
        if (!sLSRLine.connected)
        {
          break;
        }

        try
        {
          byte[] data = new byte[4096];                    // input Buffer
          string sensorData = string.Empty;
          // Receive data from the sensor. 
          int i = 0;
          byte[] c = new byte[1];
          // Reads one byte at a time up to and including the 'q' terminator; c[0] starts at 0, so
          // the loop always runs at least once.
          while (c[0] != (byte)'q')
          {
            // A read of zero bytes means the peer closed the socket.
            if (sLSRLine.stream.Read( c, 0, 1 ) == 0)
            {
              throw new System.IO.IOException( "Sensor connection closed" );
            }
            if (i >= data.Length)
            {
              throw new System.IO.IOException( "Scan line exceeds input buffer" );
            }
            data[i] = c[0];
            i++;
          }

          sLSRLine.stream.Flush();

          // Translate data bytes to a string
          string[] scanLine = Encoding.ASCII.GetString( data, 0, i ).Split( new char[] { ' ' } );

          sLSRLine.sensorList.Clear();
          for (int nr = 0; nr < 320; nr++)
          {
            SensorPoint tmp = new SensorPoint();
            // x runs from 0 to 159.5 mm in 0.5 mm steps, matching the simulated spacing.
            tmp.x = (double)nr * 0.5;
            tmp.z = double.Parse( scanLine[nr] );
            // Fixed intensity of 200 passes the intensity > 50 filter in findEdges for every
            // hardware point.
            tmp.intensity = 200.0;
            sLSRLine.sensorList.Add( tmp );
          }

          Blackboard.instance.SetSensorReadings( 320, sLSRLine.sensorList );
        }
        catch (SocketException ex)
        {
          sLSRLine.CloseConnection();
          log.Error( ex.Message );
          break;
        }
        catch (Exception ex)
        {
          sLSRLine.CloseConnection();
          log.Error( ex.Message );
          break;
        }
      }
    }

    public void ProcessScanLine()
    {
      int numPoints = sensorList.Count();

      findEdges();

      // Euclidean distance from the seam to target; for example, with the target at (80,120) and
      // the seam at (78,117) the distance is sqrt(4+9) ≈ 3.6, which is below 5, so the
      // target-reached output is set.
      if (flagSeamFound && Math.Sqrt((target.X - fittedSeamCenter.X) * (target.X - fittedSeamCenter.X) + (target.Y - fittedSeamCenter.Y) * (target.Y - fittedSeamCenter.Y)) < finishDist)
      {
        flagSeamInCenter = true;
        GlobalSignalsSingleton.instance.SetSignal( DOutTargetReached, true, 89 );
      }
      else
      {
        flagSeamInCenter = false;
        GlobalSignalsSingleton.instance.SetSignal( DOutTargetReached, false, 89 );
      }

      if (flagSeamFound)
      {
        GlobalSignalsSingleton.instance.SetSignal( DOutSeamFound, true, 89 );
      }
      else
      {
        GlobalSignalsSingleton.instance.SetSignal( DOutSeamFound, false, 89 );
      }
    }

    public void findEdges()
    {
      // Each window holds up to 150 points.
      Point[] pointsLeft = new Point[150];
      Point[] pointsRight = new Point[150];
      int npLeft = 0;
      int npRight = 0;

      double x;
      double z;
      double intensity;
      Point tmpPosition;

      for (int i = 0; i < sensorList.Count(); i++)
      {

        x = sensorList[i].x;
        // z is measured from the minimum range, so the seam point and target.Y are in this shifted
        // frame.
        z = sensorList[i].z - sensorMinZ;
        intensity = sensorList[i].intensity;
        if (z > 0.0 && intensity > 50.0)
        {
          if ((areaLeftMin < x) && (x < areaLeftMax))
          {
            // Point truncates to int, so neighbouring samples share an x value; for example, 30.5
            // becomes 30, while 31.0 and 31.5 both become 31.
            tmpPosition = new Point( (int)x, (int)z );
            pointsLeft[npLeft] = tmpPosition;
            npLeft += 1;
          }
          else if ((areaRightMin < x) && (x < areaRightMax))
          {
            tmpPosition = new Point( (int)x, (int)z );
            pointsRight[npRight] = tmpPosition;
            npRight += 1;
          }
        }
      }

      double M = 0;
      double B = 0;

      double M2 = 0.0;
      double B2 = 0.0;

      double fitError = 0.0;

      try
      {
        //line detection left part
        LeastSquaresFitLinear( pointsLeft, npLeft, ref M, ref B );

        // A line counts as found only when its mean squared residual is below 20; a window with
        // fewer than 10 points gets 9999.9 and is rejected.
        fitError = CheckFitQuality( pointsLeft, npLeft, M, B );
        if (fitError < 20.0)
        {
          flagLeftLine = true;
        }
        else
        {
          flagLeftLine = false;
        }

        // The left line's end points span x = 30 to 70 and the right line's span x = 90 to 130,
        // each extending 20 mm toward the centre.
        x = (double)areaLeftMin;
        z = M * x + B;

        fittedLineLeftStart = new Point( (int)x, (int)z );

        x = (double)(areaLeftMax + 20.0);
        z = M * x + B;

        fittedLineLeftEnd = new Point( (int)x, (int)z );


        //line detection right part Laser
        LeastSquaresFitLinear( pointsRight, npRight, ref M2, ref B2 );

        fitError = CheckFitQuality( pointsRight, npRight, M2, B2 );
        if (fitError < 20.0)
        {
          flagRightLine = true;
        }
        else
        {
          flagRightLine = false;
        }

        x = (double)( areaRightMin - 20.0 );
        z = M2 * x + B2;
        fittedLineRightStart = new Point( (int)x, (int)z );

        x = (double)areaRightMax;
        z = M2 * x + B2;
        fittedLineRightEnd = new Point( (int)x, (int)z );

        // calculate seam position
        flagSeamFound = false;
        // The seam is where M·x + B = M2·x + B2; for example, M=1, B=0 and M2=-1, B2=160 give x =
        // 160/2 = 80 and y = 80.
        if (flagLeftLine && flagRightLine)
        {
          double d = M - M2;
          double Xp = 0.0;
          double Yp = 0.0;
          // Nearly parallel lines give no seam and set the centre to (0,0); if either line is
          // rejected, the centre keeps its previous value.
          if (Math.Abs( d ) > 0.0001)
          {
            Xp = (B2 - B) / d;
            Yp = Xp * M + B;

            flagSeamFound = true;
          }

          fittedSeamCenter.X = (int)Xp;
          fittedSeamCenter.Y = (int)Yp;
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Returns the mean squared vertical distance of the points from y = m·x + b; for example,
    /// residuals of 1, -2 and 3 give (1+4+9)/3 ≈ 4.67.
    /// </summary>
    public double CheckFitQuality( Point[] points, int numPoints, double m, double b )
    {
      if (numPoints < 10)
      {
        return 9999.9;
      }

      double error = 0;

      for (int i = 0; i < numPoints; i++)
      {
        double x = points[i].X;
        double y = points[i].Y;
        double yFit = x * m + b;

        double diffSquare = (yFit - y) * (yFit - y);

        error += diffSquare;
      }

      error /= (double)numPoints;

      return error;
    }

    /// <summary>
    /// Ordinary least squares for y = M·x + B over the first numPoints entries, with the results
    /// returned through the ref parameters.
    /// </summary>
    public static void LeastSquaresFitLinear( Point[] points, int numPoints,
                              ref double M, ref double B )
    {
      double sumX = 0.0;
      double sumY = 0.0;
      double sumXY = 0.0;
      double sumXX = 0.0;

      for (int n = 0; n < numPoints; n++)
      {
        sumX += points[n].X;
        sumY += points[n].Y;
        sumXY += points[n].X * points[n].Y;
        sumXX += points[n].X * points[n].X;
      }

      // The denominator is zero when numPoints is 0 or all x values are equal, as can happen after
      // truncation; M and B are then both 0.
      double denom = numPoints * sumXX - sumX * sumX;

      if (denom != 0.0)
      {
        M = ( numPoints * sumXY - sumX * sumY ) / denom;
        // Rounds to three decimals half up; for example, 0.12345 becomes Floor(123.95)/1000 =
        // 0.123.
        M = Math.Floor( 1000.0 * M + 0.5 ) / 1000.0;

        B = ( sumY * sumXX - sumX * sumXY ) / denom;
        B = Math.Floor( 1000.0 * B + 0.5 ) / 1000.0;

      }
      else
      {
        B = M = 0.0;
      }
    }
  }
}
