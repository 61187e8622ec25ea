/*
 * Drives a motion controller over UDP with text commands. Init reads an XML file for the
 * controller IP, cycle time, joint count and per-joint message IDs. Connect pings the controller
 * through RemoteServices, opens a UDP client on port 28040 and starts a read thread. SetJoints
 * formats joint values into a command that SendCommand frames with a rolling counter. The flags
 * flagConnected and flagStopRequest are shared: the first gates sending, and the second drives the
 * reported connection status.
 */
using DravaLix;
using log4net;
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace Hardware
{
    public class HardwareProtocolEthMotionControl : HardwareProtocol
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Frame counter written into every message; it starts at 1 and wraps from 9999 back to 1.
        /// </summary>
        private int sendCnt = 1;
        public string IpAddress
        {
            get { return ipAddress; }
            // The address is also pushed to rServices, so ping and subnet checks target the same
            // host as the UDP socket.
            set
            {
                ipAddress = value;
                rServices.SetIPAddress(ipAddress);
            }
        }
        /// <summary>
        /// Holds nine slots because GetJoints copies exactly nine values, so a caller's array needs
        /// at least nine elements.
        /// </summary>
        private readonly double[] jointValues = new double[9];

        private readonly DataTypes.Matrix44 pos = new DataTypes.Matrix44();
        private bool flagConnected = false;
        private string ipAddress = "127.0.0.1";
        public RemoteServices rServices = new RemoteServices();
        /// <summary>
        /// Starts true, so GetConnectionStatus reports false until Connect gets past the ping.
        /// </summary>
        private bool flagStopRequest = true;
        private bool flagDebugOutput = true;
        private UdpClient udpClient;

        #region thread for reading data

        
        private Thread m_ReadLoopThread;

        #endregion

        public int cycleTime = 50;

        public HardwareProtocolEthMotionControl()
        {
        }

        public override void SetJoints(DataTypes.RobotState rs)
        {
            // The comma-to-point replacement keeps numbers readable by the controller under
            // locales that use a decimal comma.
            string message = "JointValues";
            // Falls back to six joints when nrOfJoints is not set, and is also capped by rs.axis
            // length; for example, nrOfJoints 0 with 7 axes sends six values.
            int n = nrOfJoints > 0 ? nrOfJoints : 6;
            for (int i = 0; i < n && i < rs.axis.Length; i++)
                message += " " + rs.axis[i].ToString("0.000");
            SendCommand(message.Replace(",", "."));
        }

        public void SendCommand(string cmd)
        {
            // check if Connected
            if (!flagConnected)
            {
                // Commands are dropped silently while not connected.
                return;
            }

            // send input data via udp
            string data = "EthMCStart " + sendCnt.ToString() + " "  + cmd + " EthMCEND" + "\n";

            try
            {
                byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(data);
                udpClient.Send(sendBytes, sendBytes.Length);
                // The counter advances only after Send returns without throwing.
                sendCnt += 1;
                if (sendCnt >= 10000)
                {
                    sendCnt = 1;
                }
                if (flagDebugOutput) log.Debug(data);
            }
            catch (Exception e)
            {
                log.ErrorFormat(App.LoadString("HardwareProtocolCRIClient_CouldnotWrite"), e.Message);
                // A failed send clears the reported connection status, but flagConnected stays
                // true, so later commands are still attempted.
                flagStopRequest = true;
            }
        }

        private static void ReadLoop(object Context)
        {
            _ = (HardwareProtocolEthMotionControl)Context;
        }

        public override void GetTemperature(ref double[] jointTemp)
        {
        }

        public override void GetCurrent(ref double[] currentValues)
        {
        }

        public override void Init(string name, string type, string path)
        {
            try
            {
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    // With no resolver, external resources referenced by the file are not loaded.
                    reader.XmlResolver = null;
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "RemoteConfiguration")
                            {
                                IpAddress = reader.GetAttribute("IP");
                                // IpAddress is set before this parse, so a missing or bad
                                // CycleTimeMS throws into the catch with the new address already
                                // applied.
                                cycleTime = int.Parse(reader.GetAttribute("CycleTimeMS"));
                            }
                            if (reader.Name == "Joints")
                            {
                                nrOfJoints = int.Parse(reader.GetAttribute("NrOfJoints"));
                                // Sized as nrOfJoints plus nine extra entries; for example, 6
                                // joints gives 15 entries, each given its index as jointID.
                                joints = new JointData[nrOfJoints + 1 + 5 + 3];
                                for (int i = 0; i < joints.Length; i++)
                                {
                                    joints[i].jointID = i;
                                }
                            }
                            // Only elements named Joint0 to Joint(nrOfJoints-1) match, and the ID
                            // is truncated to a byte, so an ID of 300 becomes 44.
                            for (int i = 0; i < nrOfJoints; i++)
                            {
                                string name2 = "Joint" + i.ToString();
                                if (reader.Name == name2)
                                {
                                    string msgID = reader.GetAttribute("ID");
                                    joints[i].messageID = (byte)int.Parse(msgID);
                                }
                            }
                        }
                    }
                    reader.Close();
                    log.Info("Remote Connection initialized...");
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read remote ini file - using standard values ({0})", e.Message);
            }

        }

        public override void Connect()
        {
            rServices.ResetConnectionInfo();
            flagConnected = false;
            flagStopRequest = true;
            // Join blocks until any previous read thread has ended, before a new one is started.
            if (null != m_ReadLoopThread)
            {
                m_ReadLoopThread.Join();
                m_ReadLoopThread = null;
            }

            // For UDP, Connect only sets the default remote endpoint, so this ping is the only
            // reachability check before sending.
            if (rServices.Ping(false))
            {
                //connected via ping...
                flagStopRequest = false;

                //try to connect udp -port...
                try
                {
                    udpClient = new UdpClient();
                    udpClient.Connect(ipAddress, 28040);

                    //start receiving data...
                    m_ReadLoopThread = new Thread(HardwareProtocolEthMotionControl.ReadLoop);
                    m_ReadLoopThread.Name = "BELBEFENEthMotionController_Read";
                    m_ReadLoopThread.Start(this);

                    // Set last, so SendCommand stays disabled until the socket and the thread both
                    // exist.
                    flagConnected = true;
                }
                catch (Exception e)
                {
                    flagConnected = false;
                    flagStopRequest = true;
                    m_ReadLoopThread = null;
                    // Only a refused connection raises a dialog; any other error is just logged.
                    if(e is SocketException && ((SocketException)e).SocketErrorCode == SocketError.ConnectionRefused)
                    {
                        DataTypes.ComCentral.ShowErrorMessage(App.LoadString("HardwareProtocolCRIClient_ConnectionRefused", IpAddress), App.LoadString("HardwareProtocolCRIClient_ErrorTitle"));
                    }
                    else
                    {
                        log.ErrorFormat(App.LoadString("HardwareProtocolCRIClient_NoConnection", e.Message), App.LoadString("HardwareProtocolCRIClient_ErrorTitle"));
                    }

                    
                }
            }
            else
            {
                flagConnected = false;
                flagStopRequest = true;

                string message;
                // The message separates an address outside the local subnet from an unresponsive
                // host inside it, and is both logged and shown to the user.
                if (!RemoteServices.CheckSubnet(IpAddress))
                {
                    message = App.LoadString("HardwareProtocolCRIClient_ConnectionNoAnswer_WrongIPNet", IpAddress);
                }
                else
                {
                    message = App.LoadString("HardwareProtocolCRIClient_ConnectionNoAnswer", IpAddress);
                }

                log.ErrorFormat(message);
                DataTypes.ComCentral.ShowErrorMessage(message, App.LoadString("HardwareProtocolCRIClient_ConnErrorTitle"));
            }
        }

        public override void Disconnect(bool bJoin)
        {
            flagConnected = false;
            flagStopRequest = true;
            // Skipping the join when called from the read thread itself keeps that thread from
            // waiting on itself.
            if (null != m_ReadLoopThread && Thread.CurrentThread != m_ReadLoopThread)
            {
                m_ReadLoopThread.Join();
                m_ReadLoopThread = null;
            }
            rServices.ResetConnectionInfo();
        }

        public override bool GetMotorEnabled()
        {
            return true;
        }

        public override void GetJoints(ref double[] jointValues)
        {
            for (int i = 0; i < 9; i++)
            {
                jointValues[i] = this.jointValues[i];
            }
        }

        public override bool GetConnectionStatus()
        {
            // Becomes true once the ping succeeds and the UDP setup completes, and false again
            // after a disconnect or a failed send.
            return !flagStopRequest;
        }

        public override void ResetError()
        {
        }

        public override void EnableMotor(bool enable)
        {
        }
    }

}
