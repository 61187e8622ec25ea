using DataTypes;
using DravaLix;
using DravaLix.PkgHardware.Camera;
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace Hardware
{
    /// <summary>
    /// Client of a remote controller that runs this program's CRI server (TCP port 3920,
    /// BELBEFEN.InterfaceCRIServer). The robot then runs on the remote controller; this side sends
    /// commands and mirrors its state.
    ///
    /// Framing (the server's): one command per line ("\n"-terminated, UTF-8), tokens separated by
    /// spaces, a token with spaces or quotes in double quotes with \" and \\ escapes; exactly one
    /// answer line per command, "OK", "OK data..." or "ERROR reason...". Lines starting with
    /// "INFO" are sent by the server on its own ("INFO CLOUD ...") and are taken in between.
    /// Commands used here:
    ///   VERSION, CONTROL Request (this client becomes the active session),
    ///   CMD Start|Stop|Pause|Zero Joints|Reset Error|Enable|Disable, CMD Override v, CMD GetOverride,
    ///   PROG GetName, PROG Load file, VAR ..., CLOUD Get|SetConnection|SetInfo,
    ///   PLC SetInterface n n n n n n, PLC SetEnabled a b,
    /// and these, which the server has to serve too:
    ///   STATUS Get -> OK key=value ... (RunState = a Programs.RunState name, Enabled 0/1, Joints,
    ///       Ref, Temp, Current: comma separated lists in invariant culture, Gripper, Error,
    ///       ErrorText, ErrorShort, Cmd, NrCmds, UpTimeComplete, UpTimeEnabled, UpTimeMotion,
    ///       UpTimeLast (minutes), ProgramStarts, TotalProgramStarts, LastProgramDurationMs)
    ///   REF Get -> OK flag flag ... (0/1 per joint)
    ///   PROG List index -> OK index listLength name (relative to the Programs folder; a
    ///       directory ends with "/", the parent of a sub folder is "sub/../"; an index outside
    ///       the list -> ERROR), PROG Load "sub/" enters that folder of the list
    ///   FILE Put path base64, FILE Get path -> OK base64, FILE Delete path (paths relative to the
    ///       data directory, inside its Programs folder)
    ///   CAMERA Clear, CAMERA Add xml, CAMERA List -> OK xml (a Cameras element)
    ///   CONFIG SetDIOModules id..., CONFIG SetGantryLength x y z,
    ///   CONFIG SetKinematicLimits n min0 max0 ..., CONFIG SetReferencingProgram file afterRefAll
    ///   SYSTEM Shutdown|Reboot|Restart (Reboot and Restart through RemoteServices)
    /// </summary>
    public class HardwareProtocolCRIClient : HardwareProtocol
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const int Port = 3920;

        public override string ProtocolName
        {
            get { return "CRI"; }
        }

        /// <summary>
        /// Protocol version the controller reported at connect (0 before).
        /// </summary>
        public int ProtocolVersion { get; private set; }

        public RemoteServices rServices = new RemoteServices();

        /// <summary>
        /// Override in percent as last reported by (or sent to) the controller.
        /// </summary>
        public float overrideValue = 100.0f;

        public int cycleTime = 100;

        private string ipAddress = "127.0.0.1";
        public string IpAddress
        {
            get { return ipAddress; }
            set
            {
                ipAddress = value;
                rServices.SetIPAddress(ipAddress);
            }
        }

        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;
        private readonly object exchangeLock = new object();
        private volatile bool flagConnected = false;
        private volatile bool flagStopRequest = true;
        private Thread m_StatusThread;

        // state mirrored from the controller
        private bool motorEnabled = false;
        private double[] jointValues = new double[Kinematic.RobotKinematic.MAX_AXIS];
        private double gripperValue = 0;
        private double[] temperatures = new double[0];
        private double[] currents = new double[0];
        private int errorCode = 0;
        private string errorText = "";
        private string errorShort = "";

        public string ActiveProgramFile { get; private set; } = "none";
        public Programs.RunState RunState { get; private set; } = Programs.RunState.NotRunning;
        public int ProgramRunningCurrentCmd { get; private set; } = -1;
        public int ProgramRunningNrOfCmds { get; private set; } = 0;

        public int opInfoUpTimeComplete { get; private set; }
        public int opInfoUpTimeEnabled { get; private set; }
        public int opInfoUpTimeMotion { get; private set; }
        public int opInfoUpTimeLast { get; private set; }
        public int opInfoProgramStarts { get; private set; }
        public int opInfoTotalProgramStarts { get; private set; }
        public int opInfoLastProgramDurationMs { get; private set; }

        // cloud link of the controller
        public bool flagGotCloud { get; private set; }
        public bool CloudEnabled { get; private set; }
        public string CloudClientId { get; private set; } = "";
        public string CloudRobotName { get; private set; } = "";
        public string CloudRobotOwner { get; private set; } = "";
        public bool CloudCredentialsSet { get; private set; }
        public bool CloudConnected { get; private set; }
        public string CloudCameraEnvironmentName { get; private set; } = "";
        public string CloudCameraWorkareaName { get; private set; } = "";
        public event ChangedHandler CloudConnectionChanged;

        // answer of the last program name request
        private string lastProgramName = "";
        private int lastProgramIndex = -1;
        private int lastProgramListLength = 0;

        public HardwareProtocolCRIClient()
        {
            flagIsRemote = true;
        }

        #region set up and connection

        /// <summary>
        /// Reads the controller address (RemoteConfiguration IP, CycleTimeMS) and the joints of
        /// the robot file.
        /// </summary>
        public override void Init(string name, string type, string filename)
        {
            RobotName = name;
            RobotType = type;
            try
            {
                using (XmlTextReader r = new XmlTextReader(filename))
                {
                    r.XmlResolver = null;
                    r.MoveToContent();
                    while (r.Read())
                    {
                        if (r.NodeType != XmlNodeType.Element)
                            continue;
                        if (r.Name == "RemoteConfiguration")
                        {
                            if (r.GetAttribute("IP") != null)
                                IpAddress = r.GetAttribute("IP");
                            if (r.GetAttribute("CycleTimeMS") != null)
                                cycleTime = int.Parse(r.GetAttribute("CycleTimeMS"));
                        }
                        if (r.Name == "Joints")
                        {
                            nrOfJoints = int.Parse(r.GetAttribute("NrOfJoints"));
                            nrOfAllModules = nrOfJoints + nrOfGripperJoints + nrOfExternalJoints;
                            joints = new JointData[nrOfJoints + 1 + 5 + 3];
                            for (int i = 0; i < joints.Length; i++)
                                joints[i].jointID = i;
                        }
                    }
                }
                log.Info("Remote Connection initialized...");
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read remote ini file - using standard values ({0})", e.Message);
            }
        }

        public override void Connect()
        {
            Disconnect(true);
            rServices.ResetConnectionInfo();

            if (!rServices.Ping(false))
            {
                string message = RemoteServices.CheckSubnet(IpAddress)
                    ? App.LoadString("HardwareProtocolCRIClient_ConnectionNoAnswer", IpAddress)
                    : App.LoadString("HardwareProtocolCRIClient_ConnectionNoAnswer_WrongIPNet", IpAddress);
                log.Error(message);
                return;
            }

            try
            {
                client = new TcpClient();
                client.Connect(ipAddress, Port);
                client.ReceiveTimeout = 5000;
                NetworkStream stream = client.GetStream();
                reader = new StreamReader(stream, new UTF8Encoding(false));
                writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                flagConnected = true;

                string answer = Exchange("VERSION");
                int version;
                if (IsOK(answer) && int.TryParse(First(answer), NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
                    ProtocolVersion = version;
                // Only the active session may control the remote robot.
                Exchange("CONTROL Request");

                flagStopRequest = false;
                m_StatusThread = new Thread(StatusLoop) { Name = "CRIClient_Status", IsBackground = true };
                m_StatusThread.Start();
                log.InfoFormat("Connected to remote controller {0}, protocol version {1}", ipAddress, ProtocolVersion);
            }
            catch (Exception e)
            {
                CloseConnection();
                if (e is SocketException && ((SocketException)e).SocketErrorCode == SocketError.ConnectionRefused)
                    log.Error(App.LoadString("HardwareProtocolCRIClient_ConnectionRefused", IpAddress));
                else
                    log.Error(App.LoadString("HardwareProtocolCRIClient_NoConnection", e.Message));
            }
        }

        public override void Disconnect(bool bJoin)
        {
            flagStopRequest = true;
            if (m_StatusThread != null && Thread.CurrentThread != m_StatusThread)
            {
                if (bJoin)
                    m_StatusThread.Join();
                m_StatusThread = null;
            }
            CloseConnection();
        }

        private void CloseConnection()
        {
            flagConnected = false;
            lock (exchangeLock)
            {
                try
                {
                    client?.Close();
                }
                catch (Exception)
                {
                }
                client = null;
                reader = null;
                writer = null;
            }
        }

        public override bool GetConnectionStatus()
        {
            return flagConnected;
        }

        public override double GetFrequency()
        {
            return flagConnected && cycleTime > 0 ? 1000.0 / cycleTime : 0.0;
        }

        /// <summary>
        /// Sends one command line and returns the answer line, or null when the connection is
        /// lost (the connection is then closed).
        /// </summary>
        private string Exchange(string line)
        {
            lock (exchangeLock)
            {
                if (!flagConnected || writer == null)
                    return null;
                try
                {
                    writer.WriteLine(line);
                    string answer = reader.ReadLine();
                    while (answer != null && answer.StartsWith("INFO"))
                    {
                        HandleInfo(answer);
                        answer = reader.ReadLine();
                    }
                    if (answer == null)
                        throw new IOException("connection closed by the controller");
                    if (answer.StartsWith("ERROR"))
                        log.WarnFormat("Remote controller: '{0}' -> {1}", line, answer);
                    return answer;
                }
                catch (Exception e)
                {
                    log.ErrorFormat(App.LoadString("HardwareProtocolCRIClient_CouldnotWrite"), e.Message);
                    flagConnected = false;
                    flagStopRequest = true;
                    try
                    {
                        client?.Close();
                    }
                    catch (Exception)
                    {
                    }
                    return null;
                }
            }
        }

        private static bool IsOK(string answer)
        {
            return answer != null && answer.StartsWith("OK");
        }

        /// <summary>
        /// The tokens of an answer after "OK".
        /// </summary>
        private static List<string> Tokens(string answer)
        {
            List<string> t = BELBEFEN.InterfaceCRIServer.Tokenize(answer ?? "");
            if (t.Count > 0)
                t.RemoveAt(0);
            return t;
        }

        private static string First(string answer)
        {
            List<string> t = Tokens(answer);
            return t.Count > 0 ? t[0] : "";
        }

        private static string Quote(string s)
        {
            return BELBEFEN.InterfaceCRIServer.Quote(s ?? "");
        }

        private static string Flag(bool b)
        {
            return b ? "1" : "0";
        }

        private static string Num(double v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, string> KeyValues(List<string> tokens)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            foreach (string part in tokens)
            {
                int eq = part.IndexOf('=');
                if (eq > 0)
                    res[part.Substring(0, eq)] = part.Substring(eq + 1);
            }
            return res;
        }

        private static double[] Numbers(string list)
        {
            if (string.IsNullOrEmpty(list))
                return new double[0];
            string[] parts = list.Split(',');
            double[] res = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out res[i]);
            return res;
        }

        private static int Int(Dictionary<string, string> kv, string key, int def)
        {
            int v;
            string s;
            return kv.TryGetValue(key, out s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        private void StatusLoop()
        {
            while (!flagStopRequest && flagConnected)
            {
                RequestStatus();
                Thread.Sleep(Math.Max(10, cycleTime));
            }
        }

        /// <summary>
        /// Asks the controller for its state and mirrors it.
        /// </summary>
        public bool RequestStatus()
        {
            string answer = Exchange("STATUS Get");
            if (!IsOK(answer))
                return false;

            Dictionary<string, string> kv = KeyValues(Tokens(answer));
            string s;
            if (kv.TryGetValue("RunState", out s))
            {
                Programs.RunState state;
                if (Enum.TryParse(s, true, out state))
                    RunState = state;
            }
            motorEnabled = Int(kv, "Enabled", 0) != 0;
            if (kv.TryGetValue("Joints", out s))
            {
                double[] j = Numbers(s);
                jointValues = j;
                for (int i = 0; joints != null && i < j.Length && i < joints.Length; i++)
                    joints[i].Position = j[i];
            }
            if (kv.TryGetValue("Gripper", out s))
                double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out gripperValue);
            if (kv.TryGetValue("Ref", out s))
                SetReferenced(s.Split(','));
            if (kv.TryGetValue("Temp", out s))
                temperatures = Numbers(s);
            if (kv.TryGetValue("Current", out s))
                currents = Numbers(s);
            errorCode = Int(kv, "Error", 0);
            if (kv.TryGetValue("ErrorText", out s))
                errorText = s;
            if (kv.TryGetValue("ErrorShort", out s))
                errorShort = s;
            ProgramRunningCurrentCmd = Int(kv, "Cmd", ProgramRunningCurrentCmd);
            ProgramRunningNrOfCmds = Int(kv, "NrCmds", ProgramRunningNrOfCmds);
            string opInfoBefore = string.Join(" ", opInfoUpTimeComplete, opInfoUpTimeEnabled, opInfoUpTimeMotion, opInfoUpTimeLast,
                opInfoProgramStarts, opInfoTotalProgramStarts, opInfoLastProgramDurationMs);
            opInfoUpTimeComplete = Int(kv, "UpTimeComplete", opInfoUpTimeComplete);
            opInfoUpTimeEnabled = Int(kv, "UpTimeEnabled", opInfoUpTimeEnabled);
            opInfoUpTimeMotion = Int(kv, "UpTimeMotion", opInfoUpTimeMotion);
            opInfoUpTimeLast = Int(kv, "UpTimeLast", opInfoUpTimeLast);
            opInfoProgramStarts = Int(kv, "ProgramStarts", opInfoProgramStarts);
            opInfoTotalProgramStarts = Int(kv, "TotalProgramStarts", opInfoTotalProgramStarts);
            opInfoLastProgramDurationMs = Int(kv, "LastProgramDurationMs", opInfoLastProgramDurationMs);
            if (opInfoBefore != string.Join(" ", opInfoUpTimeComplete, opInfoUpTimeEnabled, opInfoUpTimeMotion, opInfoUpTimeLast,
                opInfoProgramStarts, opInfoTotalProgramStarts, opInfoLastProgramDurationMs))
            {
                // The statistics page follows the remote controller's operating information.
                for (int nr = 0; nr < Kinematic.KinematicsManager.Instance.CountRobots; nr++)
                    if (Kinematic.KinematicsManager.Instance.Robot(nr)?.HardwareInterfaceRemote == this)
                        Kinematic.KinematicsManager.Instance.OnRemoteOperationInfoChanged(nr);
            }

            answer = Exchange("PROG GetName");
            if (IsOK(answer))
                ActiveProgramFile = First(answer).Length > 0 ? First(answer) : "none";
            answer = Exchange("CMD GetOverride");
            float ov;
            if (IsOK(answer) && float.TryParse(First(answer), NumberStyles.Float, CultureInfo.InvariantCulture, out ov))
                overrideValue = ov;
            return true;
        }

        /// <summary>
        /// Takes a line the server sent on its own: "INFO CLOUD enabled connected credentialsSet
        /// clientId robotName robotOwner cameraEnvironmentName cameraWorkareaName".
        /// </summary>
        private void HandleInfo(string line)
        {
            List<string> t = BELBEFEN.InterfaceCRIServer.Tokenize(line);
            if (t.Count >= 10 && t[1] == "CLOUD")
            {
                bool wasConnected = CloudConnected;
                CloudEnabled = t[2] == "1";
                CloudConnected = t[3] == "1";
                CloudCredentialsSet = t[4] == "1";
                CloudClientId = t[5];
                CloudRobotName = t[6];
                CloudRobotOwner = t[7];
                CloudCameraEnvironmentName = t[8];
                CloudCameraWorkareaName = t[9];
                flagGotCloud = true;
                if (wasConnected != CloudConnected)
                    CloudConnectionChanged?.Invoke();
            }
        }

        private void SetReferenced(string[] flags)
        {
            for (int i = 0; joints != null && i < flags.Length && i < joints.Length; i++)
                joints[i].flagReferenced = flags[i].Trim() == "1";
        }

        #endregion

        #region commands

        /// <summary>
        /// Sends a command of the controller's command set ("Stop", "Pause", "Zero Joints" ...).
        /// </summary>
        public bool SendCmdToRobot(string cmd)
        {
            return IsOK(Exchange("CMD " + cmd));
        }

        /// <summary>
        /// Sends one text line as it is (e.g. "VAR SetVariableSingle name value").
        /// </summary>
        public bool SendCommand(string cmd)
        {
            return IsOK(Exchange(cmd));
        }

        public void SetOverride(float ovr)
        {
            ovr = Math.Max(0.0f, Math.Min(100.0f, ovr));
            if (IsOK(Exchange("CMD Override " + ovr.ToString("0.##", CultureInfo.InvariantCulture))))
                overrideValue = ovr;
        }

        public override void EnableMotor(bool enable)
        {
            SendCmdToRobot(enable ? "Enable" : "Disable");
        }

        public override bool GetMotorEnabled()
        {
            return flagConnected && motorEnabled;
        }

        public override void ResetError()
        {
            SendCmdToRobot("Reset Error");
        }

        public override void GetError(ref string ec, ref string ecs)
        {
            if (!flagConnected)
            {
                ec = "Status: not connected";
                ecs = "Not Connected";
            }
            else
            {
                ec = "Status: " + (errorText.Length > 0 ? errorText : "no error");
                ecs = errorShort.Length > 0 ? errorShort : "No Error";
            }
        }

        public override void GetError(ref int[] jointErrorCodes)
        {
            for (int i = 0; jointErrorCodes != null && i < jointErrorCodes.Length; i++)
                jointErrorCodes[i] = errorCode;
        }

        public override void GetJoints(ref double[] jointValues)
        {
            double[] j = this.jointValues;
            for (int i = 0; jointValues != null && i < jointValues.Length && i < j.Length; i++)
                jointValues[i] = j[i];
        }

        public override void GetGripperPos(ref double[] gripperValues)
        {
            if (gripperValues != null && gripperValues.Length > 0)
                gripperValues[0] = gripperValue;
        }

        public override void GetTemperature(ref double[] jointTemp)
        {
            double[] t = temperatures;
            for (int i = 0; jointTemp != null && i < jointTemp.Length && i < t.Length; i++)
                jointTemp[i] = t[i];
        }

        public override void GetCurrent(ref double[] currentValues)
        {
            double[] c = currents;
            for (int i = 0; currentValues != null && i < currentValues.Length && i < c.Length; i++)
                currentValues[i] = c[i];
        }

        /// <summary>
        /// Asks the controller which joints are referenced (see flagJointReferenced).
        /// </summary>
        public void RequestRefInformation()
        {
            string answer = Exchange("REF Get");
            if (IsOK(answer))
                SetReferenced(Tokens(answer).ToArray());
        }

        /// <summary>
        /// Makes the controller shut its system down.
        /// </summary>
        public bool SendShutdownSystem()
        {
            return IsOK(Exchange("SYSTEM Shutdown"));
        }

        #endregion

        #region files and programs

        private static string LocalPath(string file)
        {
            if (Path.IsPathRooted(file))
                return file;
            return Path.Combine(Blackboard.Instance.DataDirectory, file.Replace('\\', '/'));
        }

        /// <summary>
        /// Sends the local file src (relative to the data directory, or absolute) to the
        /// controller, where it is stored as dst (relative to its data directory).
        /// </summary>
        public bool DownloadFile(string src, string dst)
        {
            try
            {
                byte[] content = File.ReadAllBytes(LocalPath(src));
                bool ok = IsOK(Exchange("FILE Put " + Quote(dst.Replace('\\', '/')) + " " + Convert.ToBase64String(content)));
                if (!ok)
                    log.ErrorFormat("Could not send {0} to the remote controller", src);
                return ok;
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not send {0} to the remote controller: {1}", src, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Fetches the program file name from the controller's program directory into the local
        /// one; an existing local file is replaced only with overwrite.
        /// </summary>
        public bool DownloadProgramFileFromRemoteController(string name, bool overwrite)
        {
            string remote = "Programs/" + name.Replace('\\', '/');
            string answer = Exchange("FILE Get " + Quote(remote));
            if (!IsOK(answer))
            {
                log.ErrorFormat("Could not fetch {0} from the remote controller", remote);
                return false;
            }
            try
            {
                string local = LocalPath(remote);
                if (File.Exists(local) && !overwrite)
                    return false;
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                File.WriteAllBytes(local, Convert.FromBase64String(First(answer)));
                return true;
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not store {0}: {1}", remote, e.Message);
                return false;
            }
        }

        public bool DeleteFileFromRemoteSystem(string name)
        {
            return IsOK(Exchange("FILE Delete " + Quote("Programs/" + name.Replace('\\', '/'))));
        }

        /// <summary>
        /// Makes the controller load the program (or enter the directory) name.
        /// </summary>
        public bool LoadCurrentProgramIntoRemoteController(string name)
        {
            return IsOK(Exchange("PROG Load " + Quote(name.Replace('\\', '/'))));
        }

        /// <summary>
        /// Asks for the name of entry index of the controller's program list; the answer is read
        /// with GetProgramName. Without an entry (an empty list, or an error) no index and an
        /// empty list are reported.
        /// </summary>
        public void RequestProgramName(int index)
        {
            string answer = Exchange("PROG List " + index.ToString(CultureInfo.InvariantCulture));
            if (!IsOK(answer))
            {
                lastProgramIndex = -1;
                lastProgramListLength = 0;
                return;
            }
            List<string> parts = Tokens(answer);
            int idx, len;
            if (parts.Count >= 2 && int.TryParse(parts[0], out idx) && int.TryParse(parts[1], out len))
            {
                lastProgramName = parts.Count > 2 ? parts[2] : "";
                lastProgramListLength = len;
                lastProgramIndex = idx;
            }
        }

        /// <summary>
        /// The last program list entry received: its name, index and the list length.
        /// </summary>
        public void GetProgramName(ref string name, ref int index, ref int listLength)
        {
            name = lastProgramName;
            index = lastProgramIndex;
            listLength = lastProgramListLength;
        }

        public bool SetReferencingProgram(string file, bool afterRefAll)
        {
            return IsOK(Exchange("CONFIG SetReferencingProgram " + Quote(file) + " " + Flag(afterRefAll)));
        }

        #endregion

        #region configuration

        public bool SetPLCInterface(int inEnable, int inRequestReference, int inPlay, int outNoError, int outProgramRunning, int outRobotIsReferenced)
        {
            return IsOK(Exchange(string.Format(CultureInfo.InvariantCulture, "PLC SetInterface {0} {1} {2} {3} {4} {5}",
                inEnable, inRequestReference, inPlay, outNoError, outProgramRunning, outRobotIsReferenced)));
        }

        public bool SetPLCInterface(PLCInterfaceNumbers nr)
        {
            return SetPLCInterface(nr.InEnable, nr.InRequestReference, nr.InPlay, nr.OutNoError, nr.OutProgrammRunning, nr.OutRobotIsReferenced);
        }

        public bool SetPLCEnabled(bool active, bool autoConnect)
        {
            return IsOK(Exchange("PLC SetEnabled " + Flag(active) + " " + Flag(autoConnect)));
        }

        /// <summary>
        /// Sets the DIN rail I/O modules of the controller.
        /// </summary>
        public override void SetDIOModules(byte[] ids)
        {
            StringBuilder sb = new StringBuilder("CONFIG SetDIOModules");
            foreach (byte b in ids)
                sb.Append(' ').Append(b.ToString(CultureInfo.InvariantCulture));
            Exchange(sb.ToString());
        }

        public bool SetGantryLength(double lengthX, double lengthY, double lengthZ)
        {
            return IsOK(Exchange("CONFIG SetGantryLength " + Num(lengthX) + " " + Num(lengthY) + " " + Num(lengthZ)));
        }

        public bool SetKinematicLimits(double[,] minMaxValues, int nrOfAxis)
        {
            StringBuilder sb = new StringBuilder("CONFIG SetKinematicLimits " + nrOfAxis.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < nrOfAxis && i < minMaxValues.GetLength(0); i++)
                sb.Append(' ').Append(Num(minMaxValues[i, 0])).Append(' ').Append(Num(minMaxValues[i, 1]));
            return IsOK(Exchange(sb.ToString()));
        }

        #endregion

        #region cameras

        /// <summary>
        /// Fetches the controller's camera list into the remote cameras of the CameraManager.
        /// </summary>
        public bool RequestCameras()
        {
            string answer = Exchange("CAMERA List");
            if (!IsOK(answer))
                return false;
            try
            {
                CameraManager.Instance.ClearRemote();
                string xml = First(answer);
                if (xml.Length == 0)
                    return true;
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    if (node.Attributes == null)
                        continue;
                    CameraInterface camera = CameraManager.Create(node);
                    if (camera != null)
                        CameraManager.Instance.AddRemote(camera);
                }
                return true;
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read the camera list of the remote controller: {0}", e.Message);
                return false;
            }
        }

        public bool SendClearCameras()
        {
            return IsOK(Exchange("CAMERA Clear"));
        }

        /// <summary>
        /// Sends the configuration of every local camera to the controller.
        /// </summary>
        public bool SendCameraConfigurationAll()
        {
            bool ok = true;
            foreach (CameraInterface camera in CameraManager.Instance.LocalEnumerator)
            {
                StringBuilder sb = new StringBuilder();
                using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    camera.Write(w);
                }
                ok &= IsOK(Exchange("CAMERA Add " + Quote(sb.ToString())));
            }
            return ok;
        }

        #endregion

        #region cloud

        /// <summary>
        /// Asks the controller for the state of its cloud link; it comes back as an INFO CLOUD
        /// line, taken in by the next exchange.
        /// </summary>
        public bool RequestCloudConfiguration()
        {
            bool ok = IsOK(Exchange("CLOUD Get"));
            // The INFO line follows the answer; a status request takes it in.
            Exchange("STATUS Get");
            return ok;
        }

        public bool SendCloudConnection(bool active, string clientId, string user, string password)
        {
            bool ok = IsOK(Exchange("CLOUD SetConnection " + Flag(active) + " " + Quote(clientId) + " " + Quote(user) + " " + Quote(password)));
            RequestCloudConfiguration();
            return ok;
        }

        public bool SendCloudConnection(bool active)
        {
            bool ok = IsOK(Exchange("CLOUD SetConnection " + Flag(active)));
            RequestCloudConfiguration();
            return ok;
        }

        public bool SendCloudInfo(string robotName, string robotOwner, string cameraEnvironmentName, string cameraWorkareaName)
        {
            bool ok = IsOK(Exchange("CLOUD SetInfo " + Quote(robotName) + " " + Quote(robotOwner) + " " + Quote(cameraEnvironmentName) + " " + Quote(cameraWorkareaName)));
            RequestCloudConfiguration();
            return ok;
        }

        #endregion
    }
}
