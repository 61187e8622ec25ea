using log4net;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace Hardware
{
    /// <summary>
    /// Services of a remote controller outside the running CRI session: reachability (ping) and
    /// the system operations (shutdown, reboot, restart of the control program). A system
    /// operation opens its own short connection to the controller's CRI port and sends the text
    /// lines "CONTROL Request" (only the active session may act) and "SYSTEM Shutdown|Reboot|Restart";
    /// the controller answers each with one line, "OK ..." on success.
    /// </summary>
    public class RemoteServices
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// CRI port of the remote controller.
        /// </summary>
        public int Port = HardwareProtocolCRIClient.Port;

        /// <summary>
        /// Timeout of a ping and of a system operation, in ms.
        /// </summary>
        public int TimeoutMS = 1000;

        private string ipAddress = "127.0.0.1";

        public RemoteServices()
        {
        }

        public void SetIPAddress(string ip)
        {
            ipAddress = ip;
            ResetConnectionInfo();
        }

        /// <summary>
        /// Nothing of an earlier ping is kept, so there is nothing to forget.
        /// </summary>
        public void ResetConnectionInfo()
        {
        }

        /// <summary>
        /// True when the controller answers a ping. The own machine (loopback) always answers.
        /// With logFailure a missing answer is logged as an error.
        /// </summary>
        public bool Ping(bool logFailure)
        {
            bool res = false;
            try
            {
                System.Net.IPAddress addr;
                if (System.Net.IPAddress.TryParse(ipAddress, out addr) && System.Net.IPAddress.IsLoopback(addr))
                {
                    res = true;
                }
                else
                {
                    using (Ping ping = new Ping())
                    {
                        PingReply reply = ping.Send(ipAddress, TimeoutMS);
                        res = reply != null && reply.Status == IPStatus.Success;
                    }
                }
            }
            catch (Exception ex)
            {
                res = false;
                log.DebugFormat("Ping {0}: {1}", ipAddress, ex.Message);
            }

            if (!res && logFailure)
                log.ErrorFormat("Remote controller {0} does not answer", ipAddress);
            return res;
        }

        /// <summary>
        /// True when ip lies in the subnet of one of the local IPv4 interfaces.
        /// </summary>
        public static bool CheckSubnet(string ip)
        {
            System.Net.IPAddress target;
            if (!System.Net.IPAddress.TryParse(ip, out target) || target.AddressFamily != AddressFamily.InterNetwork)
                return false;
            if (System.Net.IPAddress.IsLoopback(target))
                return true;
            try
            {
                byte[] t = target.GetAddressBytes();
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null)
                            continue;
                        byte[] a = ua.Address.GetAddressBytes();
                        byte[] m = ua.IPv4Mask.GetAddressBytes();
                        bool same = true;
                        for (int i = 0; i < 4; i++)
                        {
                            if ((a[i] & m[i]) != (t[i] & m[i]))
                            {
                                same = false;
                                break;
                            }
                        }
                        if (same)
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Shuts the controller down.
        /// </summary>
        public bool Shutdown()
        {
            return SystemCommand("Shutdown");
        }

        /// <summary>
        /// Reboots the controller.
        /// </summary>
        public bool Reboot()
        {
            return SystemCommand("Reboot");
        }

        /// <summary>
        /// Restarts the control program on the controller.
        /// </summary>
        public bool RestartTinyCtrl()
        {
            return SystemCommand("Restart");
        }

        /// <summary>
        /// The next answer line; lines the controller sends on its own ("INFO ...") are skipped.
        /// </summary>
        private static string ReadAnswer(StreamReader reader)
        {
            string answer = reader.ReadLine();
            while (answer != null && answer.StartsWith("INFO"))
                answer = reader.ReadLine();
            return answer;
        }

        private bool SystemCommand(string op)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect(ipAddress, Port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(TimeoutMS) || !client.Connected)
                    {
                        log.ErrorFormat("SYSTEM {0}: no connection to {1}:{2}", op, ipAddress, Port);
                        return false;
                    }
                    client.EndConnect(ar);
                    client.ReceiveTimeout = TimeoutMS;
                    NetworkStream stream = client.GetStream();
                    byte[] line = Encoding.UTF8.GetBytes("CONTROL Request\nSYSTEM " + op + "\n");
                    stream.Write(line, 0, line.Length);
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    string answer = ReadAnswer(reader);
                    if (answer != null && answer.StartsWith("OK"))
                        answer = ReadAnswer(reader);
                    log.InfoFormat("SYSTEM {0} on {1}: {2}", op, ipAddress, answer);
                    return answer != null && answer.StartsWith("OK");
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("SYSTEM {0} on {1} failed: {2}", op, ipAddress, ex.Message);
                return false;
            }
        }
    }
}
