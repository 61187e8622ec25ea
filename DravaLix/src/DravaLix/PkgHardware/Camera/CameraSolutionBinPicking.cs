/*
 * Polls a TCP pick-result server from a background thread and hands the latest result to callers
 * through GetTargetPos. Each ClientThread cycle connects, sends "REQUEST" and reads one ASCII
 * line. ParseString turns a CRISTART line into a workspace position, via TransferMat, plus a
 * rotation and model class; the cycle then disconnects and pauses 200 ms. Geometry read by
 * ReadConfigFile or set by SetGeometry only reaches TransferMat through CreateTransferMatrix. When
 * the camera is inactive, the Sim values serve as the detection, and remote values take precedence
 * over both.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Net.Sockets;
using System.Drawing;
using System.Text;

using DataTypes;
using System.Drawing.Imaging;

namespace DravaLix.PkgHardware.Camera
{
    public class CameraSolutionBinPicking : CameraInterface
    {

        /// <summary>
        /// Connection state for one poll cycle: Connect creates it and Disconnect disposes and
        /// nulls it, so all three are null between cycles.
        /// </summary>
        private TcpClient m_Client = null;
        private NetworkStream m_ServerStream = null;
        private byte[] m_InStream = null;


        #region Public properties and methods

        private string logPrefix;

        /** Constant used for type field in Camera nodes in config file. */
        public const string CameraType = "SolutionBinPicking";

        /** @param cameraNode Node in config file with camera settings. */
        public CameraSolutionBinPicking(XmlNode cameraNode)
        {
            // Name is only known after ReadConfigFile, so this unnamed prefix covers log lines
            // written while reading; MakeLogPrefix replaces it afterwards.
            logPrefix = App.LoadString("CameraBinPickPrefix") + " ";

            ReadConfigFile(cameraNode);
            MakeLogPrefix();
            // ReadConfigFile raised ConfigurationChanged before this handler was attached, which
            // is why MakeLogPrefix is also called directly above. From here on every configuration
            // change, such as a rename, rebuilds the prefix.
            ConfigurationChanged += MakeLogPrefix;
        }

        /**
         * Constructor for use with the Menage Camera dialog. Creates camera object to be added to
         * the list of cameras.
         * @param name Name of camera.
         */
        public CameraSolutionBinPicking(string name) : base(name)
        {
            // No config is read here, so TransferMat keeps its initial contents until SetGeometry
            // or Clone calls CreateTransferMatrix.
            MakeLogPrefix();
            ConfigurationChanged += MakeLogPrefix;
        }

        /// <summary>
        /// The unused parameter lets the method be attached to ConfigurationChanged.
        /// </summary>
        void MakeLogPrefix(CameraInterface camera = null)
        {
            logPrefix = App.LoadString("CameraBinPickNamedPrefix", Name) + " ";
        }

        /** Override Equals() to implement comparison operator. */
        public override bool Equals(object obj)
        {
            if (obj is CameraSolutionBinPicking other)
            {
                if (!base.Equals(other))
                    return false;

                // Vectors match when their difference is shorter than 0.01, so Origins of
                // (300,0,400) and (300.005,0,400) count as equal. ZDistance, IpAddress and Port
                // must match exactly.
                return other.IpAddress == IpAddress &&
                    other.Port == Port &&
                    (other.Origin - Origin).Magnitude() < 0.01 &&
                    (other.Look - Look).Magnitude() < 0.01 &&
                    (other.Up - Up).Magnitude() < 0.01 &&
                    other.ZDistance == ZDistance;
            }
            else
                return false;
        }

        /** Override GetHashCode() so that the compiler stops complaining. */
        public override int GetHashCode()
        {
            // Only the base hash is used; the endpoint and geometry compared in Equals do not
            // change it.
            return base.GetHashCode();
        }

        /** Start camera. */
        public override void Start()
        {
            // IsRunning is set by the thread itself once it holds the mutex, so it still reads
            // false between this call and that point.
            if (Active && !IsRunning)
            {
                log.Info(logPrefix + App.LoadString("CameraStartingClientThread"));

                // Each start creates a new thread, since Stop drops the reference to the old one.
                thread = new Thread(new ThreadStart(ClientThread));
                thread.Name = "CameraSolBinPick";
                thread.Start();
            }
        }

        /** Stop camera. */
        public override void Stop()
        {
            if (IsRunning)
            {
                log.Info(logPrefix + App.LoadString("CameraStoppingClientThread"));
                // Stop only clears the flag and does not wait. The thread leaves its loop at the
                // next check, after finishing the current cycle, which can include the 3 s read
                // timeout and the 200 ms pause. thread is nulled at once, so GetStatusCRI reports
                // NOTCONNECTED while that cycle ends.
                IsRunning = false;
                thread = null;
            }
        }

        /** Type of camera. Will always return CameraType. */
        public override string Type { get { return CameraType; } }
        /** Type of camera in user interface. Will always return CameraTypeName. */
        public override string TypeUI { get { return CameraTypeName; } }

        /** Connects to the server */
        private bool Connect()
        {
            try
            {
                // A fresh TcpClient is made for each cycle. The 3000 ms ReadTimeout bounds the
                // ReadLine in ClientThread; a timeout there throws and marks the result invalid.
                m_Client = new TcpClient();
                m_Client.Connect(IpAddress, Port);

                m_ServerStream = m_Client.GetStream();
                m_ServerStream.ReadTimeout = 3000;

                m_InStream = new byte[400000];
                return true;
            }
            catch (Exception ex)
            {
                // Objects created before the failure are disposed and nulled so IsConnected reads
                // false. The finally block raises the status change on both the success and the
                // failure path.
                if (m_ServerStream != null)
                {
                    m_ServerStream.Dispose();
                    m_ServerStream = null;
                }
                if (m_Client != null)
                {
                    m_Client.Dispose();
                    m_Client = null;
                }
                m_InStream = null;

                log.Error(logPrefix + App.LoadString("CameraBinPickCouldNotConnect", ex.Message));
                return false;
            }
            finally
            {
                InvokeStatusChanged();
            }
        }

        /** Disconnects to the server */
        private void Disconnect()
        {
            try
            {
                // Both objects are disposed inside the try, so an exception from either is logged
                // instead of propagating into the client thread.
                if (m_ServerStream != null)
                {
                    m_ServerStream.Dispose();
                    m_ServerStream = null;
                }

                if (m_Client != null)
                {
                    m_Client.Dispose();
                    m_Client = null;
                }

                m_InStream = null;
            }
            catch (Exception ex)
            {
                log.Error(logPrefix + App.LoadString("CameraBinPickCouldNotDisconnect", ex.Message));
            }
            finally
            {
                InvokeStatusChanged();
            }
        }

        /** Is the camera connected to the TCP server */
        public bool IsConnected { get { return m_Client != null && m_Client.Connected; } }
        /** Is camera thread running. */
        public bool IsRunning
        {
            get { return running; }
            private set
            {
                // The status change is raised only on a real change, so setting the same value
                // twice sends one notification.
                if (running != value)
                {
                    running = value;
                    InvokeStatusChanged();
                }
            }
        }
        /** IP address of TCP server. */
        public string IpAddress = "127.0.0.1";
        /** Port of TCP server. */
        public int Port = 50020;
        /** Origin position of camera coordinate system. */
        public Vector3 Origin { get; private set; } = new Vector3(300, 0, 400);

        /** Vector with direction of Z-axis in local camera coordinate system. */
        private Vector3 _look = new Vector3(0, 0, -1);
        /// <summary>
        /// ReadConfigFile writes Look.x and similar members directly. That compiles only because
        /// Vector3 is a reference type: the private setter blocks replacing the vector, not
        /// changing its members.
        /// </summary>
        public Vector3 Look
        {
            get { return _look; }
            private set { _look = value; }
        }
        /** Vector with direction of X-axis camera in local coordinate system. */
        private Vector3 _up = new Vector3(-1, 0, 0);
        public Vector3 Up
        {
            get { return _up; }
            private set { _up = value; }
        }
        
        /** Distance between Origin and plane with Z equal to 0. */
        public double ZDistance { get; private set; } = 250;

        /// <summary>
        /// Stores the passed vector objects themselves. It then rebuilds TransferMat before raising
        /// ConfigurationChanged, so handlers see the new matrix.
        /// </summary>
        public void SetGeometry(Vector3 origin, Vector3 look, Vector3 up, double zDistance) {
            Origin = origin;
            Look = look;
            Up = up;
            ZDistance = zDistance;
            CreateTransferMatrix();
            InvokeConfigurationChanged();
        }

        /** (Simulation) - X coordinate of position of simulated object */
        private double _simX = 0;
        /** (Simulation) - X coordinate of position of simulated object */
        public double SimX
        {
            get { return _simX; }
            // Each Sim setter acts only on a real change: it sets CRINewValuesAvailable and raises
            // ObjectInfoChanged. ReadConfigFile goes through these setters too.
            set { if (_simX != value) { _simX = value; CRINewValuesAvailable = true; InvokeObjectInfoChanged(); } }
        }
        /** (Simulation) - Y coordinate of position of simulated object */
        private double _simY = 0;
        /** (Simulation) - Y coordinate of position of simulated object */
        public double SimY
        {
            get { return _simY; }
            set { if (_simY != value) { _simY = value; CRINewValuesAvailable = true; InvokeObjectInfoChanged(); } }
        }
        /** (Simulation) - Angle of simulated object */
        private double _simA = 0;
        /** (Simulation) - Angle of simulated object */
        public double SimA
        {
            get { return _simA; }
            set { if (_simA != value) { _simA = value; CRINewValuesAvailable = true; InvokeObjectInfoChanged(); } }
        }
        /** (Simulation) - Class of simulated object */
        private int _simModelClass = -1;
        /** (Simulation) - Class of simulated object */
        public int SimModelClass
        {
            get { return _simModelClass; }
            set { if (_simModelClass != value) { _simModelClass = value; CRINewValuesAvailable = true; InvokeObjectInfoChanged(); } }
        }

        /** Matrix for translation between camera coordinate system and workspace coordinate system */
        public readonly Matrix44 TransferMat = new Matrix44();

        /** Mutex used for synchronisation between threads */
        private readonly Mutex mutex = new Mutex();

        #endregion

        #region Private data

        private bool running;
        /// <summary>
        /// These are written on the client thread by ParseString and ClientThread, and read by
        /// GetTargetPos and GetStatusUI from the callers' threads.
        /// </summary>
        private Vector3 Result;
        private Vector3 ResultRotation;
        private int ModelClass;
        private bool ValidResult;

        private Thread thread;
        private System.Net.Sockets.TcpClient client;
        private IAsyncResult ClientAsyncResult;

        #endregion

        #region Private methods

        /** Function that implements data acquisition thread. */
        private void ClientThread()
        {
            // The mutex serialises client threads, so a thread started while another is still
            // winding down waits here. The early return below releases it first.
            mutex.WaitOne();

            if (IsRunning)
            {
                mutex.ReleaseMutex();
                return;
            }

            // Set while holding the mutex. The loop runs until Stop clears it or Active turns
            // false, and each pass is one complete request cycle.
            IsRunning = true;
            while (Active && IsRunning)
            {
                if (Connect())
                {
                    // If the send fails, no read is tried and ValidResult keeps its previous
                    // value; Disconnect still runs.
                    if (SendCommand("REQUEST"))
                    {
                        try
                        {
                            DateTime time = DateTime.Now;
                            // Waits in 100 ms steps, for at most about 1 s, for the stream to
                            // become readable; if it never does, the result is marked invalid.
                            while (!m_ServerStream.CanRead)
                            {
                                Thread.Sleep(100);
                                if ((DateTime.Now - time).TotalSeconds > 1.0)
                                    break;
                            }

                            if (m_ServerStream.CanRead)
                            {
                                // ReadLine blocks until a newline arrives, bounded by the 3000 ms
                                // ReadTimeout. If the server closes without sending, ReadLine
                                // returns null, msg.Split throws inside ParseString, and its catch
                                // marks the result invalid.
                                StreamReader streamReader = new StreamReader(m_ServerStream, System.Text.Encoding.ASCII);
                                string data = streamReader.ReadLine();
                                ParseString(data);
                            }
                            else
                                ValidResult = false;
                        }
                        catch (Exception ex)
                        {
                            log.Info(logPrefix + App.LoadString("CameraBinPickRetrieve", ex.Message));

                            ValidResult = false;
                        }
                    }
                    Disconnect();
                }
                else
                {
                    // Could not connect (unable to retrieve image).
                    ValidResult = false;
                }

                // The pause limits polling to one request per cycle time plus about 200 ms. Image,
                // set by ParseString, is cleared once the pause ends.
                Thread.Sleep(200);
                Image = null;
            }

            log.Info(logPrefix + App.LoadString("CameraStopped"));

            // Runs once the loop exits. The mutex is released after IsRunning is cleared, so a
            // thread waiting in WaitOne then finds IsRunning false.
            IsRunning = false;

            mutex.ReleaseMutex();
        }

        /** Helper function to parse the string command and call function to decode byte command. */
        private void ParseString(string msg)
        {
            // Expects space-separated tokens starting with CRISTART. Token 2 is the model class,
            // tokens 4 to 6 are position x, y, z, and tokens 8, 9, 10 are the rotation about z, x,
            // y in that order. Token 1 must parse as an int but is discarded, and tokens 3 and 7
            // are not read. For example, "CRISTART 1 3 a 10 20 30 b 90 0 0" gives class 3,
            // camera-frame position (10,20,30) and rotation (0,0,90).
            Vector3 pos = new Vector3();
            Vector3 rot = new Vector3();
            int modelClass = 0;

            try
            {
                // Splitting on single spaces makes a double space into an empty token that shifts
                // every later position. Too few tokens or an unparsable number throws, and the
                // catch sets ValidResult false while Result and ModelClass keep their previous
                // values.
                string[] commandParts = msg.Split(' ');

                if (commandParts[0] == "CRISTART")
                {
                    int.Parse(commandParts[1]);
                    modelClass = int.Parse(commandParts[2]);              

                    pos.x = float.Parse(commandParts[4], System.Globalization.CultureInfo.InvariantCulture);
                    pos.y = float.Parse(commandParts[5], System.Globalization.CultureInfo.InvariantCulture);
                    pos.z = float.Parse(commandParts[6], System.Globalization.CultureInfo.InvariantCulture);
                    rot.z = float.Parse(commandParts[8], System.Globalization.CultureInfo.InvariantCulture);
                    rot.x = float.Parse(commandParts[9], System.Globalization.CultureInfo.InvariantCulture);
                    rot.y = float.Parse(commandParts[10], System.Globalization.CultureInfo.InvariantCulture);

                    // Only the position is mapped into workspace coordinates; the rotation is
                    // stored as received.
                    Result = TransferMat * pos;
                    ResultRotation = rot;

                    ModelClass = modelClass;
                    ValidResult = true;

                }
                else
                {
                    // A line that does not start with CRISTART invalidates the result, but Image
                    // is still set below.
                    ValidResult = false;                
                }

                // Create an empty or fail image (simulated image).
                Bitmap bitmap = null;
                if (ImageEnabled)
                {
                    bitmap = new Bitmap(640, 480, PixelFormat.Format24bppRgb);
                }

                // With ImageEnabled false, Image is set to null.
                Image = bitmap;
            }
            catch (Exception)
            {
                ValidResult = false;
            }
        }

        /** Sends the specified command to the server. Returns true if successful */
        private bool SendCommand(string cmd)
        {
            // Returns false without sending when IsConnected is false. It also returns false,
            // after logging, when the write throws.
            if (!IsConnected)
                return false;

            try
            {
                // The command goes out as plain ASCII with no line terminator appended.
                byte[] msg = System.Text.Encoding.ASCII.GetBytes(cmd);
                m_ServerStream.Write(msg, 0, msg.Length);
                m_ServerStream.Flush();
                return true;
            }
            catch (Exception ex)
            {
                log.Info(logPrefix + App.LoadString("CameraBnPickSendFailed", cmd, ex.Message));
            }

            return false;
        }

        public override int GetTargetPos(ref Vector3 pos, ref Vector3 oriEuler, ref int modelClass)
        {
            // Precedence is remote values first, then the Sim values when the camera is inactive,
            // then the last parsed result. Returns 1 with the outputs filled, or 0 with default
            // vectors and class -1.
            if (IsRemote)
            {
                pos = new Vector3(RemotePos);
                oriEuler = new Vector3(RemoteOri);
                modelClass = RemoteModelClass;

                return 1;
            } else if (!Active)
            {
                // The simulated object lies at height 0, and its angle goes into the x component
                // of oriEuler.
                pos = new Vector3(SimX, SimY, 0);
                oriEuler = new Vector3(SimA, 0, 0);
                modelClass = SimModelClass;

                return 1;
            }
            else if (ValidResult)
            {
                // The wrapping below applies one 360° step per axis, so 270 becomes -90 and -200
                // becomes 160.
                pos = new Vector3(Result);
                oriEuler = new Vector3(ResultRotation);
                modelClass = ModelClass;

                // Determine correct angle
                if (oriEuler.x > 180)
                    oriEuler.x -= 360;
                if (oriEuler.x < -180)
                    oriEuler.x += 360;
                if (oriEuler.y > 180)
                    oriEuler.y -= 360;
                if (oriEuler.y < -180)
                    oriEuler.y += 360;
                if (oriEuler.z > 180)
                    oriEuler.z -= 360;
                if (oriEuler.z < -180)
                    oriEuler.z += 360;

                return 1;
            }
            else
            {

                pos = new Vector3();
                oriEuler = new Vector3();
                modelClass = -1;
                return 0;
            }
        }

        /** Get status of camera. */
        public override CameraInterface.Status GetStatusCRI()
        {
            // Inactive is checked first. With no thread reference, because the camera was never
            // started or Stop has run, the status is NOTCONNECTED.
            if (!Active)
                return CameraInterface.Status.INACTIVE;

            if ((thread == null) ||
                ((ClientAsyncResult != null) && !ClientAsyncResult.IsCompleted) ||
                ((client != null) && !client.Connected))
            {
                return CameraInterface.Status.NOTCONNECTED;
            }

            return CameraInterface.Status.CONNECTED;

        }

        /** Get status of camera in a way that can be passed onto the user. */
        public override string GetStatusUI()
        {
            // Remote status is checked first. For a local camera the checks run in order and the
            // first match decides, so a paused camera reports paused even with a valid result.
            if (IsRemote)
            {
                switch (RemoteStatus)
                {
                    case CameraInterface.Status.INACTIVE:
                        return App.LoadString("CameraIFMO2D_StatusRemoteNotActive");
                    case CameraInterface.Status.NOTCONNECTED:
                        return App.LoadString("CameraIFMO2D_StatusRemoteNotConnected");
                    case CameraInterface.Status.ERROR:
                        return App.LoadString("CameraIFMO2D_StatusRemoteError");
                    case CameraInterface.Status.CONNECTED:
                        // A CONNECTED remote camera whose model class is -1 reports a failed
                        // recognition.
                        if (RemoteModelClass == -1)
                            return App.LoadString("CameraIFMO2D_StatusRemoteRecogFailed");
                        return App.LoadString("CameraIFMO2D_StatusRemoteRecogSucceeded");
                    case CameraInterface.Status.UNKNOWN:
                    default:
                        return App.LoadString("CameraIFMO2D_StatusRemoteUnknown");
                }
            }
            if (!Active)
                return App.LoadString("CameraIFMO2D_StatusNotActive");

            if ((thread == null))
                return App.LoadString("CameraIFMO2D_StatusNotRunning");
            else if ((ClientAsyncResult != null && !ClientAsyncResult.IsCompleted))
                return App.LoadString("CameraIFMO2D_StatusConnecting");
            else if ((client != null && !client.Connected))
                return App.LoadString("CameraIFMO2D_StatusNotConnected");
            else if (Paused)
                return App.LoadString("CameraIFMO2D_StatusPaused");
            else if (!ValidResult)
                return App.LoadString("CameraIFMO2D_StatusInvalidResult");
            else if (ModelClass < 0)
                return App.LoadString("CameraIFMO2D_StatusRecogFailed");
            else
                return App.LoadString("CameraIFMO2D_StatusRecogSuccess");
        }

        /** Read camera specific settings in Camera node in config file. */
        private void ReadConfigFile(XmlNode cameraNode)
        {
            // Every attribute is optional, and a missing one keeps the field's default. A
            // malformed value makes bool.Parse, int.Parse or float.Parse throw, and the exception
            // leaves the constructor. Coordinates are parsed with the invariant culture, so "0.5"
            // reads the same on any locale, as Write produces it.
            if (cameraNode.Attributes["Name"] is XmlAttribute attrName)
                Name = attrName.Value;

            if (cameraNode.Attributes["Description"] is XmlAttribute attrDescription)
                Description = attrDescription.Value;

            if (cameraNode.Attributes["Active"] is XmlAttribute attrActive)
                Active = bool.Parse(attrActive.Value);

            if (cameraNode.Attributes["ImageEnabled"] is XmlAttribute attrImageEnabled)
                ImageEnabled = bool.Parse(attrImageEnabled.Value);

            if (cameraNode.Attributes["IP"] is XmlAttribute attrIP)
                IpAddress = attrIP.Value;

            if (cameraNode.Attributes["Port"] is XmlAttribute attrPort)
                Port = int.Parse(attrPort.Value);

            // Origin, Look and Up are changed member by member on the existing vector objects, and
            // the matrix is rebuilt once all of them have been read.
            if (cameraNode.Attributes["OriginX"] is XmlAttribute attrOriginX)
                Origin.x = float.Parse(attrOriginX.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["OriginY"] is XmlAttribute attrOriginY)
                Origin.y = float.Parse(attrOriginY.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["OriginZ"] is XmlAttribute attrOriginZ)
                Origin.z = float.Parse(attrOriginZ.Value, System.Globalization.CultureInfo.InvariantCulture);

            // --- Camera coordinate system description

            if (cameraNode.Attributes["LookX"] is XmlAttribute attrLookX)
                Look.x = float.Parse(attrLookX.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["LookY"] is XmlAttribute attrLookY)
                Look.y = float.Parse(attrLookY.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["LookZ"] is XmlAttribute attrLookZ)
                Look.z = float.Parse(attrLookZ.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["UpX"] is XmlAttribute attrUpX)
                Up.x = float.Parse(attrUpX.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["UpY"] is XmlAttribute attrUpY)
                Up.y = float.Parse(attrUpY.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["UpZ"] is XmlAttribute attrUpZ)
                Up.z = float.Parse(attrUpZ.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["ZDistance"] is XmlAttribute attrZDistance)
                ZDistance = double.Parse(attrZDistance.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["SimX"] is XmlAttribute attrSimX)
                SimX = float.Parse(attrSimX.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["SimY"] is XmlAttribute attrSimY)
                SimY = float.Parse(attrSimY.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["SimA"] is XmlAttribute attrSimA)
                SimA = float.Parse(attrSimA.Value, System.Globalization.CultureInfo.InvariantCulture);

            if (cameraNode.Attributes["SimModelClass"] is XmlAttribute attrSimModelClass)
                SimModelClass = int.Parse(attrSimModelClass.Value);

            // The matrix is built only after every geometry attribute is read, and
            // ConfigurationChanged is raised last.
            CreateTransferMatrix();

            InvokeConfigurationChanged();
        }

        /** Initializes camera-workspace transfer matrix. */
        void CreateTransferMatrix()
        {
            // CreateCoordSystem receives up and look and fills tangentBack as the third axis. The
            // columns then hold up, tangentBack, look and, in column 3, Origin as the translation;
            // ZDistance takes no part.
            Vector3 tangentBack = new Vector3();
            Vector3 up = Up;
            Vector3 look = Look;
            Vector3.CreateCoordSystem(ref up, ref look, ref tangentBack);

            // Create coordinate system

            TransferMat.SetColumnVector(0, up);
            TransferMat.SetColumnVector(1, tangentBack);
            TransferMat.SetColumnVector(2, look);
            TransferMat.SetColumnVector(3, Origin);
        }

        /**
         * Write camera to specified XML writer in config file format.
         * @param writer Where to store data.
         */
        public override void Write(XmlWriter writer)
        {
            // Attribute names and the invariant-culture number format match what ReadConfigFile
            // parses.
            writer.WriteStartElement("HwCamera");

            writer.WriteAttributeString("Type", CameraType);
            writer.WriteAttributeString("Name", Name);
            writer.WriteAttributeString("Active", Active.ToString());
            writer.WriteAttributeString("ImageEnabled", ImageEnabled.ToString());
            writer.WriteAttributeString("Description", Description);
            writer.WriteAttributeString("IP", IpAddress);
            writer.WriteAttributeString("Port", Port.ToString());
            writer.WriteAttributeString("OriginX", Origin.x.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("OriginY", Origin.y.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("OriginZ", Origin.z.ToString(System.Globalization.CultureInfo.InvariantCulture));

            writer.WriteAttributeString("LookX", Look.x.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("LookY", Look.y.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("LookZ", Look.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("UpX", Up.x.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("UpY", Up.y.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("UpZ", Up.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("ZDistance", ZDistance.ToString(System.Globalization.CultureInfo.InvariantCulture));

            writer.WriteAttributeString("SimX", SimX.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("SimY", SimY.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("SimA", SimA.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("SimModelClass", SimModelClass.ToString());

            writer.WriteEndElement();
        }

        /** Make a copy of a camera. */
        public override object Clone()
        {
            // The copy is built through the name constructor, which does not build TransferMat, so
            // it is built here from the copied geometry. ImageEnabled is not copied.
            CameraSolutionBinPicking copy = new CameraSolutionBinPicking(Name)
            {
                Description = Description,
                Active = Active,
                Paused = Paused,
                IpAddress = IpAddress,
                Port = Port,
                Origin = new Vector3(Origin),
                Look = new Vector3(Look),
                Up = new Vector3(Up),
                ZDistance = ZDistance,
                SimX = SimX,
                SimY = SimY,
                SimA = SimA,
                SimModelClass = SimModelClass
            };
            copy.CreateTransferMatrix();
            return copy;
        }
        #endregion

        /// <summary>
        /// A fixed literal, not looked up from the string resources.
        /// </summary>
        public static readonly string CameraTypeName = "Solution BinPicking";
    }
}
