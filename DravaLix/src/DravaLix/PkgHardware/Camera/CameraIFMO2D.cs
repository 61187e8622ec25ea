/*
 * Connects to a camera over TCP, receives ASCII result messages and turns each one into a target
 * position, a rotation and a model class. Start runs ClientThread on a new thread. ClientThread
 * holds a mutex, sets IsRunning, and keeps starting asynchronous connects whose callback ReadLoop
 * reads and parses messages until the camera is stopped, disconnects, or its IP or port changes;
 * ClientThread then closes the client and connects again. ParseMessage and TransformPixelToMM
 * write the shared result fields, which GetTargetPos reads; remote values take precedence there,
 * and the Sim values stand in when the camera is not Active. Geometry comes from XML attributes or
 * SetGeometry, and CreateTransferMatrix must run after any geometry change.
 */
using System;
using System.Threading;
using System.Xml;
using System.Net.Sockets;
using System.Timers;
using System.Text;
using DataTypes;
using DravaLix;
using System.Windows;
using System.Globalization;
using System.Reflection;

namespace DravaLix.PkgHardware.Camera
{
    public class CameraIFMO2D : CameraInterface
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Display name loaded from the resources once per process and returned by TypeUI;
        /// CameraType below is the fixed identifier written into the Type attribute.
        /// </summary>
        public readonly static string CameraTypeName = App.LoadString("CameraIFMO2DTypeName");
        private string logPrefix;
        public override string Type { get { return CameraType; } }
        public override string TypeUI { get { return CameraTypeName; } }
        public const string CameraType = "IFMO2D";
        private bool running = false;
        /// <summary>
        /// Set true only inside ClientThread and cleared by Stop or when ClientThread ends; both
        /// the connect loop and ReadLoop test it, so clearing it ends them.
        /// </summary>
        public bool IsRunning { get { return running; } private set { running = value; InvokeCameraChanged(); } }

        /// <summary>
        /// Defaults used until the IP and Port attributes override them; ReadLoop compares them
        /// with its own snapshot to detect a configuration change.
        /// </summary>
        public string IpAddress = "192.168.4.49";
        public int Port = 50010;

        /// <summary>
        /// Millimetres per pixel applied to the pixel offset from the image centre; the default 4
        /// turns an offset of 80 pixels into 320.
        /// </summary>
        public double ScaleX { get; private set; } = 4;
        public double ScaleY { get; private set; } = 4;
        /// <summary>
        /// Half of a 640 by 480 image; pixel coordinates are shifted by these so the image centre
        /// becomes 0, for example x = 400 becomes 80.
        /// </summary>
        private const int ResolutionXHalf = 640 / 2;
        private const int ResolutionYHalf = 480 / 2;
        /// <summary>
        /// Default look points along -Z and up along -X; the backing fields exist so
        /// CreateTransferMatrix can pass them by ref.
        /// </summary>
        private Vector3 _look = new Vector3( 0,  0, -1);
        private Vector3 _up   = new Vector3(-1,  0,  0);
        public  Vector3 Origin { get; private set; } = new Vector3(      300,   0 , 400);
        public Vector3 Look { get { return _look; } private set { _look = value; } }
        public Vector3 Up { get { return _up; } private set { _up = value; } }
        /// <summary>
        /// Used as the third component of the camera-frame point before it is multiplied by
        /// TransferMat.
        /// </summary>
        public double ZDistance { get; private set; } = 250;

        /// <summary>
        /// Replaces all geometry at once and rebuilds TransferMat before notifying, so listeners
        /// never see the new values with the old matrix.
        /// </summary>
        public void SetGeometry(double scaleX, double scaleY, Vector3 origin, Vector3 look, Vector3 up, double zDistance)
        {
            ScaleX = scaleX;
            ScaleY = scaleY;
            Origin = origin;
            Look = look;
            Up = up;
            ZDistance = zDistance;
            CreateTransferMatrix();
            InvokeCameraChanged();
        }

        /// <summary>
        /// Simulated pixel x, pixel y, angle and model class that GetTargetPos uses when the camera
        /// is not Active; each setter marks new values as available and raises CameraChanged.
        /// </summary>
        private double _simX = 0;
        public double SimX { get { return _simX; } set { _simX = value; CRINewValuesAvailable = true; InvokeCameraChanged(); } }
        private double _simY = 0;
        public double SimY { get { return _simY; } set { _simY = value; CRINewValuesAvailable = true; InvokeCameraChanged(); } }
        private double _simA = 0;
        public double SimA { get { return _simA; } set { _simA = value; CRINewValuesAvailable = true; InvokeCameraChanged(); } }
        private int _simModelClass = -1;
        public int SimModelClass { get { return _simModelClass; } set { _simModelClass = value; CRINewValuesAvailable = true; InvokeCameraChanged(); } }

        /// <summary>
        /// Columns are up, side, look and origin, filled by CreateTransferMatrix; the reference is
        /// readonly but its contents are rewritten on every geometry change.
        /// </summary>
        private readonly Matrix44 TransferMat = new Matrix44();

        /// <summary>
        /// Latest result, written by ParseMessage and TransformPixelToMM on the ReadLoop callback
        /// thread and read by GetTargetPos and GetStatusUI.
        /// </summary>
        private Vector3 Result;
        private double RotZ = 0;
        private int ModelClass = 0;
        private bool ValidResult = false;
        private Thread thread = null;
        private TcpClient client = null;
        /// <summary>
        /// Handle of the pending BeginConnect; while it is not completed, the connect loop keeps
        /// waiting and both status methods report a connection in progress.
        /// </summary>
        private IAsyncResult ClientAsyncResult = null;

        /// <summary>
        /// Held for the whole life of ClientThread so that only one client loop runs per camera.
        /// </summary>
        private readonly System.Threading.Mutex mutex = new System.Threading.Mutex();

        public CameraIFMO2D(XmlNode cameraNode)
        {
            // default name - will be overwritten by ReadConfigFile if available!
            logPrefix = "Camera IFM O2D: ";
            // ReadConfigFile may set Name, so the prefix is rebuilt only afterwards to include the
            // configured name.
            ReadConfigFile(cameraNode);
            MakeLogPrefix();
            
        }

        /// <summary>
        /// Used by Clone; subscribing MakeLogPrefix to CameraChanged keeps the log prefix in step
        /// with later renames.
        /// </summary>
        public CameraIFMO2D(string name) : base(name)
        {
            Name = name;
            MakeLogPrefix();
            CameraChanged += MakeLogPrefix;
        }

        /// <summary>
        /// The optional camera parameter gives this method the CameraChangeEvent signature, so it
        /// can be attached as a handler as well as called directly.
        /// </summary>
        private void MakeLogPrefix(CameraInterface camera = null)
        {
            logPrefix = "Camera IFM O2D '" + Name + "': ";
        }

        /// <summary>
        /// Endpoint, scales and ZDistance must match exactly, while origin, look and up count as
        /// equal when the difference vector is shorter than 0.01.
        /// </summary>
        public override bool Equals(object obj)
        {
            CameraIFMO2D data = obj as CameraIFMO2D;
            if (data != null)
            {
                if (!base.Equals(data))
                    return false;
                return
                    data.IpAddress == IpAddress &&
                    data.Port == Port &&
                    data.ScaleX == ScaleX &&
                    data.ScaleY == ScaleY &&
                    Vector3.Magnitude(data.Origin - Origin) < 0.01 &&
                    Vector3.Magnitude(data.Look - Look) < 0.01 &&
                    Vector3.Magnitude(data.Up - Up) < 0.01 &&
                    data.ZDistance == ZDistance;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override void Start()
        {
            // IsRunning only becomes true inside the new thread, so a second Start before then
            // creates another thread; the mutex and the IsRunning check in ClientThread make that
            // extra thread return.
            if (Active && !IsRunning)
            {
                log.Info(logPrefix + "Starting client thread");

                thread = new Thread(ClientThread);
                thread.Start();
            }
        }

        public override void Stop()
        {
            // Only clears the flag and drops the thread reference without joining; the loops
            // notice within their 200 ms or 50 ms sleeps, and ClientThread then closes the client.
            if (IsRunning)
            {
                log.Info(logPrefix + "Stopping client thread");
                IsRunning = false;
                thread = null;
            }
        }


        private void ClientThread()
        {     
            mutex.WaitOne();
            // A thread that gets the mutex after another run already set IsRunning releases it
            // and returns.
            if (IsRunning)
            {
                mutex.ReleaseMutex();
                return;
            }
            IsRunning = true;
            // Each pass is one connection attempt; after a failure, a disconnect or a
            // configuration change, the loop starts a fresh attempt until stopped or deactivated.
            while (Active && IsRunning)
            {
                try
                {
                    log.Info(logPrefix + "Connecting to camera...");                
                    // A new TcpClient for every attempt; ReadLoop is the connect callback and
                    // receives this camera as its async state.
                    client = new TcpClient();
                    client.ReceiveTimeout = 500;
                    ClientAsyncResult = client.BeginConnect(IpAddress, Port, new AsyncCallback(ReadLoop), this);
                    InvokeCameraChanged();
                }
                catch(Exception e)
                {
                    log.ErrorFormat(logPrefix + "Exception while connecting: {0}", e.Message);
                }
                // Waits while the client is connected or the connect is still pending; it exits
                // once the connect has failed or ReadLoop has closed the client, because
                // client?.Connected is then not true.
                do
                {
                    Thread.Sleep(200);
                }
                while (Active && IsRunning && (client?.Connected == true || !ClientAsyncResult.IsCompleted));
                // ReadLoop may already have closed and nulled the client; this close covers failed
                // connects and leaving on stop.
                if (client != null)
                {
                    client.Close();
                    client = null;
                }
            }
            log.Info(logPrefix + "Stopped");
            IsRunning = false;        
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Static connect callback that runs on a thread-pool thread and takes the camera from
        /// AsyncState; when the connect failed, only the result invalidation at the end runs.
        /// </summary>
        private static void ReadLoop(IAsyncResult state)
        {
            CameraIFMO2D camera = (CameraIFMO2D)state.AsyncState;
            if (camera.client != null && camera.client.Connected)
            {
                // Snapshot of the endpoint the connection was made with, used below to detect
                // edits made while connected.
                string ip = camera.IpAddress;
                int port = camera.Port;
                
                NetworkStream stream = camera.client.GetStream();
                stream.ReadTimeout = 500;

                camera.InvokeCameraChanged();

                try
                {
                    while (camera.Active && camera.IsRunning)
                    {
                        if (!camera.client.Connected)
                        {
                            log.Error(camera.logPrefix + "Disconnected");
                            break;
                        }
                        else if (port != camera.Port || ip != camera.IpAddress)
                        {
                            log.Info(camera.logPrefix + "Configuration changed, reconnecting");
                            break;
                        }
                        else if (stream.DataAvailable)
                        {
                            // Each read takes up to 256 bytes and is parsed on its own, so
                            // ParseMessage sees whatever bytes arrived together.
                            byte[] myReadBuffer = new byte[256];

                            int numberOfBytesRead =  stream.Read(myReadBuffer, 0, myReadBuffer.Length);
                            if (numberOfBytesRead > 0)
                            {
                                string data = Encoding.ASCII.GetString(myReadBuffer, 0, numberOfBytesRead);
                                camera.ParseMessage(data);
                                camera.InvokeCameraChanged();
                            }
                        }
                        else
                        {
                            // Polls for data every 50 ms instead of blocking, so stop and
                            // configuration changes are noticed quickly.
                            Thread.Sleep(50);
                        }
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat(camera.logPrefix + "Exception in client thread: {0}", e.Message);
                }
                if (camera.client != null)
                {
                    camera.client.Close();
                    camera.client = null;
                }
            }
            // Every exit path invalidates the result, so GetTargetPos returns 0 until a new
            // message is parsed.
            camera.ValidResult = false;
            camera.InvokeCameraChanged();
        }

        /// <summary>
        /// Returns 0 on success, -1 for a fail marker, -2 when no pass marker is present, and -3
        /// for too few fields or a parse error. On a pass, the text is split on '#': field 3 is the
        /// model class, fields 4 and 5 are pixel x and y, and field 6 is the rotation, so at least
        /// 7 fields are required.
        /// </summary>
        private int ParseMessage(string data)
        {
            int result = 0;
            // The fail marker is checked first, so a message containing both markers counts as a
            // failure.
            if (data.Contains("000startFAIL"))
            {
                ValidResult = false;
                result = -1;
            }
            else if (!data.Contains("000startPASS"))
            {
                ValidResult = false;
                result = -2;
            }
            else
            {
                try
                {
                    string[] fields = data.Split('#');
                    if (fields.Length > 6)
                    {
                        // The integer fields use the current culture, while the rotation is parsed
                        // with the invariant culture so that a decimal point is always read as
                        // one.
                        int modelClass = int.Parse(fields[3]);
                        int x = int.Parse(fields[4]);
                        int y = int.Parse(fields[5]);
                        float rot = float.Parse(fields[6], CultureInfo.InvariantCulture);
                        // ModelClass is stored even when TransformPixelToMM then returns early
                        // because the camera is paused, and ParseMessage still returns 0 in that
                        // case.
                        ModelClass = modelClass;
                        TransformPixelToMM(x, y, rot);
                    }
                    else
                    {
                        ValidResult = false;
                        result = -3;
                        log.Error(logPrefix + "Could not parse message, invalid format: " + data);
                    }
                }
                catch (Exception e)
                {
                    ValidResult = false;
                    log.ErrorFormat(logPrefix + "Exception on parsing message: {0}", e.Message);
                    result = -3;
                }
            }
            // Set for every message, including failed ones, so a failure is also reported as new
            // values.
            CRINewValuesAvailable = true;
            InvokeCameraChanged();
            return result;
        }

        /// <summary>
        /// Returns -1 and leaves the previous result untouched while paused, otherwise 0. With the
        /// defaults, pixel (400, 240) becomes (80, 0), then the camera-frame point (320, 0, 250),
        /// which TransferMat maps into the frame given by its up, side, look and origin columns.
        /// </summary>
        private int TransformPixelToMM(int x, int y, float rot)
        {           
            if(Paused)
                return -1;
            
            // get x and y pixel relative to center of image, will be in units of mm
            x = x - ResolutionXHalf;
            y = y - ResolutionYHalf;
            Vector3 pixelMM = new Vector3(ScaleX * x, ScaleY * y, ZDistance);
            Result = TransferMat * pixelMM;
            // The rotation is stored as received; GetTargetPos wraps it into range.
            RotZ = rot;
            ValidResult = true;
            
            return 0;         
        }

        /// <summary>
        /// Returns 1 with remote values when Remote is set, 1 with the last valid result, or 0 with
        /// zeroed vectors and model class -1. Only oriEuler.x is written on success, so its y and z
        /// keep the caller's values.
        /// </summary>
        public override int GetTargetPos(ref Vector3 pos, ref Vector3 oriEuler, ref int modelClass)
        {           
            if (Remote)
            {
                pos = RemotePos;
                oriEuler = RemoteOri;
                modelClass = RemoteModelClass;
                return 1;
            }
            
            if (!Active)
            {
                // When not Active, the Sim values replace camera data; the casts drop any
                // fraction, so SimA = 45.7 gives a rotation of 45.
                TransformPixelToMM((int)SimX, (int)SimY, (int)SimA);
                ModelClass = SimModelClass;
            }
            if(ValidResult)
            {
                pos = Result;
                oriEuler.x = (float)RotZ;
                modelClass = ModelClass;
                // A single 360-degree step: 270 becomes -90 and -200 becomes 160, while 600 only
                // becomes 240.
                if (oriEuler.x > 180)
                    oriEuler.x -= 360;
                if (oriEuler.x < -180)
                    oriEuler.x += 360;

                return 1;
            }
            else
            {
                pos = new Vector3(0, 0, 0);
                oriEuler = new Vector3(0, 0, 0);
                modelClass = -1;
                return 0;
            }
        }

        public override CameraInterface.Status GetStatusCRI()
        {
            // Checks run in order, so a pending connect or a dropped client reports NOTCONNECTED
            // even though a thread exists; Remote is not consulted here.
            if (!Active)
                return CameraInterface.Status.INACTIVE;
            if (thread == null || (ClientAsyncResult != null && !ClientAsyncResult.IsCompleted) || (client != null && !client.Connected))
            {
                return CameraInterface.Status.NOTCONNECTED;
            }
            return CameraInterface.Status.CONNECTED;
        }

        public override String GetStatusUI()
        {
            // A remote camera reports only what SetRemoteResults stored, ahead of all local state.
            if(Remote)
            {
                switch (RemoteStatus)
                {
                    case Status.INACTIVE:
                        return App.LoadString("CameraIFMO2D_StatusRemoteNotActive");
                    case Status.NOTCONNECTED:
                        return App.LoadString("CameraIFMO2D_StatusRemoteNotConnected");
                    case Status.CONNECTED:
                        // A remote model class of -1 is the value that signals failed recognition.
                        if(RemoteModelClass == -1)
                            return App.LoadString("CameraIFMO2D_StatusRemoteRecogFailed");
                        return App.LoadString("CameraIFMO2D_StatusRemoteRecogSucceeded");
                    case Status.ERROR:
                    default:
                        return App.LoadString("CameraIFMO2D_StatusRemoteError");
                }
            }
            // Local checks go from coarsest to finest and the first match wins, so for example
            // Paused is shown only once the client is connected.
            if (!Active)
                return App.LoadString("CameraIFMO2D_StatusNotActive");
            if (thread == null)
            {
                return App.LoadString("CameraIFMO2D_StatusNotRunning");
            }
            if (ClientAsyncResult != null && !ClientAsyncResult.IsCompleted)
            {
                return App.LoadString("CameraIFMO2D_StatusConnecting");
            }
            if (client != null && !client.Connected)
            {
                return App.LoadString("CameraIFMO2D_StatusNotConnected");
            }
            if(Paused)
            {
                return App.LoadString("CameraIFMO2D_StatusPaused");
            }
            if(!ValidResult)
            {
                return App.LoadString("CameraIFMO2D_StatusInvalidResult");
            }
            // A negative model class from a passing message is reported as failed recognition
            // rather than as an invalid result.
            if (ModelClass < 0)
            {
                return App.LoadString("CameraIFMO2D_StatusRecogFailed");
            }
            return App.LoadString("CameraIFMO2D_StatusRecogSuccess");
        }

        private void ReadConfigFile(XmlNode cameraNode)
        {
             // Every attribute is optional and a missing one keeps the current value; a malformed
             // value makes Parse throw out of the constructor. Floating-point values use the
             // invariant culture, and Active and the integers use Boolean.Parse and Int32.Parse.
             XmlAttribute name = cameraNode.Attributes["Name"];
            if (name != null)
                Name = name.Value;

            XmlAttribute description = cameraNode.Attributes["Description"];
            if (description != null)
                Description = description.Value;

            XmlAttribute active = cameraNode.Attributes["Active"];
            if (active != null)
                Active = Boolean.Parse(active.Value);

            XmlAttribute ip = cameraNode.Attributes["IP"];
            if (ip != null)
                IpAddress = ip.Value;

            XmlAttribute port = cameraNode.Attributes["Port"];
            if (port != null)
                Port = Int32.Parse(port.Value);

            XmlAttribute scaleX = cameraNode.Attributes["ScaleX"];
            XmlAttribute scaleY = cameraNode.Attributes["ScaleY"];
            if (scaleX != null)
                ScaleX = Double.Parse(scaleX.Value, CultureInfo.InvariantCulture);
            if (scaleY != null)
                ScaleY = Double.Parse(scaleY.Value, CultureInfo.InvariantCulture);

            XmlAttribute originX = cameraNode.Attributes["OriginX"];
            XmlAttribute originY = cameraNode.Attributes["OriginY"];
            XmlAttribute originZ = cameraNode.Attributes["OriginZ"];
            if (originX != null)
                Origin.x = float.Parse(originX.Value, CultureInfo.InvariantCulture);
            if (originY != null)
                Origin.y = float.Parse(originY.Value, CultureInfo.InvariantCulture);
            if (originZ != null)
                Origin.z = float.Parse(originZ.Value, CultureInfo.InvariantCulture);

            XmlAttribute lookX = cameraNode.Attributes["LookX"];
            XmlAttribute lookY = cameraNode.Attributes["LookY"];
            XmlAttribute lookZ = cameraNode.Attributes["LookZ"];
            if (lookX != null)
                Look.x = float.Parse(lookX.Value, CultureInfo.InvariantCulture);
            if (lookY != null)
                Look.y = float.Parse(lookY.Value, CultureInfo.InvariantCulture);
            if (lookZ != null)
                Look.z = float.Parse(lookZ.Value, CultureInfo.InvariantCulture);

            XmlAttribute upX = cameraNode.Attributes["UpX"];
            XmlAttribute upY = cameraNode.Attributes["UpY"];
            XmlAttribute upZ = cameraNode.Attributes["UpZ"];
            if (upX != null)
                Up.x = float.Parse(upX.Value, CultureInfo.InvariantCulture);
            if (upY != null)
                Up.y = float.Parse(upY.Value, CultureInfo.InvariantCulture);
            if (upZ != null)
                Up.z = float.Parse(upZ.Value, CultureInfo.InvariantCulture);

            XmlAttribute zDist = cameraNode.Attributes["ZDistance"];
            if (zDist != null)
                ZDistance = Double.Parse(zDist.Value, CultureInfo.InvariantCulture);

            XmlAttribute simX = cameraNode.Attributes["SimX"];
            XmlAttribute simY = cameraNode.Attributes["SimY"];
            XmlAttribute simA = cameraNode.Attributes["SimA"];
            XmlAttribute simModelClass = cameraNode.Attributes["SimModelClass"];
            // These go through the Sim setters, so each one marks new values and raises
            // CameraChanged.
            if (simX != null)
                SimX = float.Parse(simX.Value, CultureInfo.InvariantCulture);
            if (simY != null)
                SimY = float.Parse(simY.Value, CultureInfo.InvariantCulture);
            if (simA != null)
                SimA = float.Parse(simA.Value, CultureInfo.InvariantCulture);
            if (simModelClass != null)
                SimModelClass = Int32.Parse(simModelClass.Value);

            // Built once after all geometry attributes are read, since origin, look and up are
            // assigned one component at a time above.
            CreateTransferMatrix();
            InvokeCameraChanged();
        }

        /// <summary>
        /// The backing fields are passed by ref, so whatever CreateCoordSystem writes into up, look
        /// and side is what goes into the matrix.
        /// </summary>
        private void CreateTransferMatrix()
        {
            Vector3 Side = new Vector3();
            Vector3.CreateCoordSystem(ref _up, ref _look, ref Side);
            TransferMat.SetColumnVector(0, Up);
            TransferMat.SetColumnVector(1, Side);
            TransferMat.SetColumnVector(2, Look);
            TransferMat.SetColumnVector(3, Origin);
        }

        /// <summary>
        /// Writes the same attribute names that ReadConfigFile reads, using the invariant culture
        /// for decimals, so the output can be loaded back.
        /// </summary>
        public override void Write(XmlWriter writer)
        {
            writer.WriteStartElement("HwCamera");
            writer.WriteAttributeString("Type", CameraType);
            writer.WriteAttributeString("Name", Name);
            writer.WriteAttributeString("Active", Active.ToString());
            writer.WriteAttributeString("Description", Description);
            writer.WriteAttributeString("IP", IpAddress);
            writer.WriteAttributeString("Port", Port.ToString());
            writer.WriteAttributeString("ScaleX", ScaleX.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("ScaleY", ScaleY.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("OriginX", Origin.x.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("OriginY", Origin.y.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("OriginZ", Origin.z.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("LookX", Look.x.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("LookY", Look.y.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("LookZ", Look.z.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("UpX", Up.x.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("UpY", Up.y.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("UpZ", Up.z.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("ZDistance", ZDistance.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("SimX", SimX.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("SimY", SimY.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("SimA", SimA.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("SimModelClass", SimModelClass.ToString());
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            // Vectors are copied with new Vector3 so the clone does not share them with this
            // camera; the initializer bypasses SetGeometry, so the matrix is rebuilt explicitly
            // below.
            CameraIFMO2D o = new CameraIFMO2D(Name)
            {
                Description = Description,
                Active = Active,
                Paused = Paused,
                IpAddress = IpAddress,
                Port = Port,
                ScaleX = ScaleX,
                ScaleY = ScaleY,
                Origin = new Vector3(Origin),
                Look = new Vector3(Look),
                Up = new Vector3(Up),
                ZDistance = ZDistance,
                SimX = SimX,
                SimY = SimY,
                SimA = SimA,
                SimModelClass = SimModelClass,
            };
            o.CreateTransferMatrix();
            return o;
        }
    }
}
