/*
 * Implements a TCP client for a robot controller. Init reads the controller address and joint
 * message IDs from an XML robot file. Connect pings the controller and, only on a reply, starts a
 * read thread and a write thread that both take this instance as context. The read thread opens
 * the socket, reads incoming text in chunks and passes it to ParseString; when it ends it clears
 * flagConnected and closes the stream and socket. The write thread sends a fixed ASCII command
 * through Send, then sleeps 500 ms, while connected and not paused. Both loops exit on
 * flagStopRequest, which Connect and Disconnect set before joining them.
 */
namespace Hardware
{
    using DataTypes;
    using log4net;
    using System;
    using System.Diagnostics;
    using System.Net.NetworkInformation;                    //to test connection
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Xml;

    /// <summary>
    /// Instances are passed as the context object to readLoop and writeLoop, which reach the
    /// private fields directly, so the flags below are shared between the caller's thread and both
    /// loop threads.
    /// </summary>
    public class HardwareProtocolHaddingtonDynamics : HardwareProtocol
    {
        private string RobotName;
        private string RobotType;

        public override string ProtocolName
        {
            get
            {
                return "Haddington Dynamics";
            }
        }

        /// <summary>
        /// Set true by Connect once the threads start. It is cleared by Disconnect, by a failed
        /// ping and by readLoop when it ends. Send and writeLoop do nothing while it is false.
        /// </summary>
        private bool flagConnected;

        /// <summary>
        /// While true, writeLoop skips sending and polls every 200 ms; Init resets it to false.
        /// </summary>
        private bool flagStopTransmission = false;

        /// <summary>
        /// Six values that GetJoints copies out to the caller.
        /// </summary>
        private double[] jointValues = new double[6];
        private Matrix44 pos = new Matrix44();

        /// <summary>
        /// Nine per-joint codes copied out by both GetError array overloads, so callers' arrays
        /// need at least nine entries.
        /// </summary>
        private int[] errrorCodes = new int[9];

        /// <summary>
        /// Both the client and its stream are created by readLoop on its own thread and closed by
        /// it when the loop ends.
        /// </summary>
        private TcpClient clientSocket ;
        private NetworkStream serverStream;

        /// <summary>
        /// Target of the TCP connection. SetIPAddress and Init can replace the address; the port
        /// stays fixed.
        /// </summary>
        private string ipAdress = "192.168.1.247";
        private int ipPort = 50000;


        private Thread m_ReadLoopThread;
        private Thread m_WriteLoopThread;
        /// <summary>
        /// Starts true so no loop runs before Connect. Connect clears it just before starting the
        /// threads, and both loops exit once it turns true again.
        /// </summary>
        private bool flagStopRequest = true;

        public int cycleTime = 50;

        //Utils
        private RemoteServices rServices = new RemoteServices();
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Points the ping helper at the default address, so Connect can test reachability even if
        /// Init supplies no address.
        /// </summary>
        public HardwareProtocolHaddingtonDynamics()
        {
            this.flagIsRemote = false;
            rServices.SetIPAddress(ipAdress);

            log.InfoFormat("Haddington Dynamics on {0}:{1}", ipAdress, ipPort);            
        }

        /// <summary>
        /// Keeps the ping target and the socket target the same. An open connection is unaffected,
        /// because readLoop reads ipAdress only when it connects.
        /// </summary>
        public void SetIPAddress(string ipa)
        {
            this.ipAdress = ipa;
            rServices.SetIPAddress(ipAdress);
        }

        /// <summary>
        /// Runs on m_WriteLoopThread. Each pass sends one command and then sleeps 500 ms, so a stop
        /// request can take about that long to be seen, and Disconnect's Join waits for it.
        /// </summary>
        private static void writeLoop(Object Context)
        {
            HardwareProtocolHaddingtonDynamics protocol = (HardwareProtocolHaddingtonDynamics)Context;

            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("en-US");

            int count = 500;

            while (!protocol.flagStopRequest)
            {
                if(!protocol.flagConnected || protocol.flagStopTransmission)
                {
                    Thread.Sleep(200);
                }
                else
                {
                    try
                    {
                        string s = "1 -1 0 0 g ;";
                        // Replace would turn decimal commas into points; this fixed text has none,
                        // so it is sent as written.
                        protocol.Send(s.Replace(",", "."));
                        
                        Thread.Sleep(count);
                    }
                    catch (Exception ex)
                    {
                    }
                }

            }
        }

        /// <summary>
        /// Writes the command as ASCII bytes and flushes at once. It returns silently when not
        /// connected, and any exception from the stream is caught and the command is dropped. That
        /// includes the exception raised before readLoop has opened the stream.
        /// </summary>
        public void Send(string cmd)
        {
            if (!flagConnected)
            {
                return;
            }
            

            try
            {

                byte[] d = Encoding.ASCII.GetBytes(cmd);
                serverStream.Write(d, 0, d.Length);
                serverStream.Flush();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs on m_ReadLoopThread and owns the socket for its whole life. It connects, reads
        /// until stopped or the link ends, then clears flagConnected and closes the stream and
        /// socket. A failed connect is logged and takes the same cleanup path.
        /// </summary>
        private static void readLoop(Object Context)
        {
            HardwareProtocolHaddingtonDynamics protocol = (HardwareProtocolHaddingtonDynamics)Context;

            try
            {
                protocol.clientSocket = new TcpClient();
                protocol.clientSocket.Connect(protocol.ipAdress, protocol.ipPort);

                protocol.serverStream = protocol.clientSocket.GetStream();

                // The short read timeout makes Read throw every 50 ms when idle. The inner catch
                // swallows that, so the loop rechecks flagStopRequest regularly; a closed or
                // broken link ends the loop.
                protocol.serverStream.ReadTimeout = 50;

                log.InfoFormat("Interface: connected to {0}", protocol.ipAdress);

                // wait spins on a Stopwatch, so this holds the read thread busy for 50 ms before
                // the first read.
                protocol.wait(50);

                byte[] inStream = new byte[4096];
                log.DebugFormat("ReadLoop started...");

                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("en-US");

                protocol.serverStream.Flush();
                protocol.serverStream.Flush();
                protocol.serverStream.Flush();
                while (!protocol.flagStopRequest)
                {
                    try
                    {
                        // A fresh zeroed 2048-byte buffer per read means the bytes past n are zero
                        // rather than left over from an earlier message.
                        inStream = new byte[2048];
                        int n = protocol.serverStream.Read(inStream, 0, 2048);
                        // Read returning 0 means the remote end closed the connection, which ends
                        // the loop.
                        if (n == 0) break;

                        // The whole buffer is decoded, so readData is 2048 characters long, with
                        // NUL characters after the n received bytes.
                        string readData = Encoding.ASCII.GetString(inStream);
                        log.DebugFormat("Receive {0} char: {1}", n, readData);

                        protocol.ParseString(readData);
                    }
                    catch (Exception ex)
                    {
                        if (!protocol.clientSocket.Connected) break;
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not connect to robot controller: {0}", ex.Message);
            }

            // Reached after a normal stop and after a failed connect alike, so GetConnectionStatus
            // turns false even though Connect set it true after the ping.
            protocol.flagConnected = false;
            if (protocol.serverStream != null)
            {
                protocol.serverStream.Close();
            }
            if (protocol.clientSocket != null)
            {
                protocol.clientSocket.Close();
            }
        }

        private void ParseString(string msg)
        {
            try
            {
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not parse HD server string: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reads the controller address (RemoteConfiguration IP) and the joint message IDs from the
        /// XML file. If the file cannot be read, joints keeps its previous value (possibly null) and
        /// the error is only logged.
        /// </summary>
        public override void Init(string name, string type, string path)
        {
            RobotName = name;
            RobotType = type;
            flagStopTransmission = false;

            try
            {
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "INFO")
                            {
                                string protocolName = reader.GetAttribute("NAME");
                            }

                            // the controller's address, as the other network protocols read it
                            if (reader.Name == "RemoteConfiguration" && reader.GetAttribute("IP") != null)
                            {
                                SetIPAddress(reader.GetAttribute("IP"));
                            }

                            if (reader.Name == "Joints")
                            {
                                // A missing NrOfJoints attribute makes int.Parse throw; the outer
                                // catch only logs this, and the rest of the file is skipped.
                                nrOfJoints = int.Parse(reader.GetAttribute("NrOfJoints"));
                                // The array has nine slots more than the joint count read from the
                                // file.
                                joints = new JointData[nrOfJoints + 1 + 5 + 3];
                            }

                            // Checked on every element, so Joint0 to JointN-1 match only after a
                            // Joints element has set nrOfJoints. The cast to byte keeps only the
                            // low eight bits: an ID of 300 is stored as 44.
                            for (int cnt = 0; cnt < nrOfJoints; cnt++)
                            {
                                string n = "Joint" + cnt.ToString();
                                if (reader.Name == n)
                                {
                                    string s = reader.GetAttribute("ID");
                                    joints[cnt].messageID = (byte)int.Parse(s);
                                }
                            }

                        }
                    }
                    reader.Close();
                }
                log.InfoFormat("HD connection initialized...");
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not read HD ini file - using standard values ({0})", ex.Message);
            }

        }

        /// <summary>
        /// Stops and joins any earlier loop threads first, so a repeated Connect never leaves two
        /// pairs running. It then pings the controller and starts new threads only on a reply.
        /// </summary>
        public override void Connect()
        {
            // The stop flag must be set before joining so that both old loops exit; without it
            // Join would block indefinitely.
            flagStopRequest = true;

            if (m_ReadLoopThread != null)
            {
                m_ReadLoopThread.Join();
                m_ReadLoopThread = null;
            }
            if (m_WriteLoopThread != null)
            {
                m_WriteLoopThread.Join();
                m_WriteLoopThread = null;
            }

            log.DebugFormat("Connecting to the HD control...");
            bool pingReply = false;
            try
            {
                // A PingException leaves pingReply false, so it is reported the same way as a
                // missing reply.
                pingReply = rServices.Ping(false);
            }
            catch (PingException ex)
            {

            }

            if (pingReply)
            {
                // Must be cleared before the threads start, or each loop would see the stop
                // request and exit at once.
                flagStopRequest = false;
                // start receiving thread
                m_ReadLoopThread = new Thread(new ParameterizedThreadStart(readLoop));
                m_WriteLoopThread = new Thread(new ParameterizedThreadStart(writeLoop));

                m_ReadLoopThread.Start(this);
                m_WriteLoopThread.Start(this);

                // Set right after the threads start, before readLoop has actually connected.
                // readLoop clears it again if the connect fails.
                flagConnected = true;

            }
            else
            {
                flagConnected = false;
                string message = "Could not connect to robot controller on IP " + this.ipAdress + " - control does not answer!";
                log.ErrorFormat(message);

                // Reports the failure to the user through ComCentral as well as the log.
                DataTypes.ComCentral.ShowErrorMessage(message, "Connection Error");
            }
        }

        /// <summary>
        /// Clears both flags and joins each loop thread. The join is skipped when the call comes
        /// from that same thread, since a thread waiting on itself would never return.
        /// </summary>
        public override void Disconnect(bool bJoin)
        {
            flagConnected = false;
            flagStopRequest = true;

            if (m_ReadLoopThread != null && Thread.CurrentThread != m_ReadLoopThread)
            {
                m_ReadLoopThread.Join();
                m_ReadLoopThread = null;
            }
            if (m_WriteLoopThread != null && Thread.CurrentThread != m_WriteLoopThread)
            {
                m_WriteLoopThread.Join();
                m_WriteLoopThread = null;
            }
        }

        //power management
        public override bool GetMotorEnabled()
        {   
            return true;
        }

        /// <summary>
        /// Copies six values, so the caller's array needs at least six entries.
        /// </summary>
        public override void GetJoints(ref double[] jointValues)
        {
            for (int i = 0; i < 6; i++)
            {
                jointValues[i] = this.jointValues[i];
            }
        }

        //connection
        public override bool GetConnectionStatus()
        {
            return flagConnected;
        }

        /// <summary>
        /// Busy-waits on a Stopwatch instead of sleeping, keeping the thread running the whole
        /// time. A zero or negative ms returns after a single check.
        /// </summary>
        public void wait(int ms)
        {
            DateTime dT1 = DateTime.Now;
            TimeSpan difference;
            Stopwatch sw = new Stopwatch();
            sw.Reset();
            sw.Start();
            do
            {
                difference = sw.Elapsed;
            }
            while (difference.TotalMilliseconds < ms);
            sw.Stop();
        }


        /// <summary>
        /// Both single-string getters call the two-string overload and keep one of its outputs: the
        /// short text here, the long text in GetError().
        /// </summary>
        public override string GetErrorShort()
        {
            string ec = "";
            string ecs = "";
            GetError(ref ec, ref ecs);
            return ecs;
        }


        public override string GetError()
        {
            string ec = "";
            string ecs = "";
            GetError(ref ec, ref ecs);
            return ec;
        }

        /// <summary>
        /// When connected, the long text is "Connected" plus a newline and the short text stays
        /// empty. When not connected, both get "Not Connected".
        /// </summary>
        public override void GetError(ref string ec, ref string ecs)
        {
            string s = "";
            string ss = "";

            if(flagConnected)
            {
                s += "Connected";
                s += Environment.NewLine;
            }
            else
            {
                s += "Not Connected"; ;
                ec = s;
                ecs = s;
                return;
            }

            ec = s;
            ecs = ss;
        }

        //finds error with each join
        public override void GetError(ref string[] jointErrors)
        {
            // Fixed at nine entries; the caller's array must hold at least nine.
            for (int j = 0; j < 9; j++)
            {
                jointErrors[j] = errrorCodes[j].ToString();
            }
        }

        public override void GetError(ref int[] jointErrorCodes)
        {
            for (int j = 0; j < 9; j++)
            {
                jointErrorCodes[j] = errrorCodes[j];
            }
        }

        public override void SetJoints(RobotState rs)
        {
        }

        /// <summary>
        /// Replaces the caller's reference with a new Matrix44 constructed from pos.
        /// </summary>
        public void GetPosition(ref Matrix44 mat)
        {
            mat = new Matrix44(pos);
        }
    }



}
