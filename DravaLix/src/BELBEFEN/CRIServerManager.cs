using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using DravaLix;
using DravaLix.PkgCloud;
using DataTypes;
using log4net;

namespace BELBEFEN
{
    /// <summary>
    /// Singleton owning the TCP listener and the connected InterfaceCRIServer sessions.
    /// ServerInstances is also the lock object for the list.
    /// </summary>
    public class CRIServerManager
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static CRIServerManager instance = null;

        public const int MaxClientCount = 5;
        public const int Port = 3920;

        public EndPoint ServerEndPoint = null;
        /// <summary> List of established connections. </summary>
        private readonly List<InterfaceCRIServer> ServerInstances = new List<InterfaceCRIServer>();

        /// <summary> The most recently started listener thread. </summary>
        private volatile Thread listenerThread = null;

        /// <summary> IPv4 Address of this server. </summary>
        public IPAddress ServerIPAddress { get; private set; } = IPAddress.None;

        public static CRIServerManager Instance
        {
            get
            {
                if (instance == null)
                    instance = new CRIServerManager();
                return instance;
            }
        }

        /// <summary> Number of active connections. </summary>
        public int ConnectionCount
        {
            get
            {
                return ServerInstances.Count;
            }
        }

        /// <summary>
        /// TRUE, if the server is currently running and waiting for client connections. FALSE otherwise.
        /// </summary>
        public bool IsRunning { get; private set; }

        public event ChangedHandler Started;

        public event ChangedHandler Stopped;

        public event InterfaceCRIServer.CRIServerChangedHandler ClientConnected;

        public event InterfaceCRIServer.CRIServerChangedHandler ClientDisconnected;

        /// <summary> Instanciate and start the server. </summary>
        public void Start()
        {
            if (!IsRunning)
            {
                log.Info(App.LoadString("CRIServManStarting"));
                // IsRunning is set before the thread starts, so a second Start() in the meantime
                // does not start another listener. Each startup failure in Listener resets it to
                // false.
                IsRunning = true;
                // Background thread, so an idle listener does not keep the process alive.
                // A previous listener that has not yet noticed Stop() is waited for, so the port is free.
                Thread previous = listenerThread;
                Thread t = new Thread(() => { previous?.Join(); Listener(this); }) {Name = "CRIServerManager", IsBackground = true};
                listenerThread = t;
                t.Start();
            }
            else
            {
                log.Info(App.LoadString("CRIServManAlreadyRunning"));
            }
        }

        /// <summary> Stops the server at the next regular cycle. </summary>
        public void Stop()
        {
            if (IsRunning)
            {
                log.Info(App.LoadString("CRIServManStopping"));
                // Only the flag is cleared. The listener thread notices on its next poll and
                // raises Stopped when done.
                IsRunning = false;
            }
        }

        /// <summary>
        /// Returns the CRIServer instance which is active at the moment or null.
        /// </summary>
        public InterfaceCRIServer GetActiveClient()
        {
            // Returns the first active client. RequestActivate keeps at most one active.
            lock (ServerInstances)
            {
                foreach (InterfaceCRIServer server in ServerInstances)
                {
                    if (server.IsActive)
                    {
                        return server;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Listener thread function
        /// </summary>
        /// <param name="obj">The CRIServerManager instance</param>
        private static void Listener(object obj)
        {
            CRIServerManager server = (CRIServerManager) obj;
            // Every listed client republishes cloud info whenever the cloud connection changes.
            CloudSingleton.Instance.Client.ConnectionStateChanged += server.OnCloudConnectionChanged;
            
            // IP in settings?
            server.ServerIPAddress = IPAddress.None;
            // The override (the start reads it from BELBEFENFrontend.xml) is used only when enabled and
            // set to a concrete address. None, Any, IPv6 wildcards and Broadcast fall through to
            // auto-detection; compared by value, since an address read from the file is a new object.
            IPAddress serverIP = Blackboard.Instance.ExternalServerIP;
            if (Blackboard.Instance.ExternalServerOverrideIPAddress && !IPAddress.None.Equals(serverIP) && !IPAddress.IPv6None.Equals(serverIP) &&
                !IPAddress.Any.Equals(serverIP) && !IPAddress.IPv6Any.Equals(serverIP) && !IPAddress.Broadcast.Equals(serverIP))
            {
                server.ServerIPAddress = Blackboard.Instance.ExternalServerIP;
                log.Info(App.LoadString("CRIServManIP", server.ServerIPAddress.ToString()));
            }

            if (server.ServerIPAddress == IPAddress.None)
            {
                List<IPAddress> addresses = new List<IPAddress>();
                foreach (NetworkInterface ifc in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation ip in ifc.GetIPProperties().UnicastAddresses)
                    {
                        addresses.Add(ip.Address);
                    }
                }
                if (addresses.Count == 0)
                {
                    log.Error(App.LoadString("CRIServManNoIP"));
                    DataTypes.ComCentral.ShowErrorMessage(App.LoadString("CRIServerErrorNoIP"), App.LoadString("CRIServerErrorTitle"));
                    // Lets Start() be called again after this failure.
                    server.IsRunning = false;
                    return;
                }
                
                
                log.Info(App.LoadString("CRIServManConfDefaultIP"));
                var ips = App.LoadString("CRIServManIPs");
                for (var i = 0; i < addresses.Count; i++)
                {
                    ips = ips + Environment.NewLine + "    " + addresses[i].ToString();
                }
                log.Info(ips);

                try
                {
                    IPAddress address = server.GetLocalIP();
                    server.ServerIPAddress = address;
                    log.Info(App.LoadString("CRIServManChosenIP", server.ServerIPAddress.ToString()));
                }
                catch (Exception ex)
                {
                    log.Info(App.LoadString("CRIServManErrDetermineIP", ex.Message));
                    DataTypes.ComCentral.ShowErrorMessage(App.LoadString("CRIServerErrorDetermineIP", ex.Message),
                        App.LoadString("CRIServerErrorTitle"));
                }
            }

            TcpListener listen = new TcpListener(server.ServerIPAddress, Port);
            try
            {
                listen.Start();
                // Read after Start(), so it holds the address and port actually bound.
                server.ServerEndPoint = listen.LocalEndpoint;
            }
            catch (Exception e)
            {
                log.Error(App.LoadString("CRIServManCantStartServer", e.Message));
                DataTypes.ComCentral.ShowErrorMessage(App.LoadString("CRIServerErrorStart", e.Message), App.LoadString("CRIServerErrorTitle"));
                server.IsRunning = false;
                return;
            }
            
            // signal started
            server.Started?.Invoke();
            
            log.InfoFormat(App.LoadString("CRIServManWaitClient"), server.ServerIPAddress, Port);

            // main loop, wait for new client connections
            while (server.IsRunning && server.listenerThread == Thread.CurrentThread)
            {
                TcpClient client = null;
                // Pending() is polled instead of blocking in AcceptTcpClient, so the loop can
                // re-check IsRunning. Stop() therefore takes effect within about 500 ms.
                if (listen.Pending())
                {
                    try
                    {
                        client = listen.AcceptTcpClient();

                        // if less then MaxClientCount, accept, else close the new connection
                        if (server.ServerInstances.Count < MaxClientCount)
                        {
                            log.Info(App.LoadString("CRIServManCliAccept"));
                            server.StartCRIServer(client);
                        }
                        else
                        {
                            log.Info(App.LoadString("CRIServManCliDenied"));
                            client.Close();
                            client = null;
                        }
                    }
                    catch (Exception e)
                    {
                        log.DebugFormat(e.Message);
                        log.Error(App.LoadString("CRIServManErrorClosingComm", e.Message));
                        if (client != null)
                            client.Close();
                    }
                }
                else
                {
                    Thread.Sleep(500);
                }
            }
            // stop everything we started

            try
            {
                if (server.listenerThread == Thread.CurrentThread)
                    server.IsRunning = false;
                // Clients are disconnected before the listener stops, and Stopped is raised only
                // after both.
                server.DisconnectAllClients();
                server.ServerEndPoint = null;
                listen.Stop();
                server.Stopped?.Invoke();
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Exception while disconnecting: {0}", ex.Message);
            }
            
            // Listener subscribes on every start, so it must unsubscribe here to avoid duplicate
            // cloud notifications after a restart.
            CloudSingleton.Instance.Client.ConnectionStateChanged -= server.OnCloudConnectionChanged;
        }

        /// <summary> Determines the local IP address of this device. </summary>
        private IPAddress GetLocalIP()
        {
            IPAddress Ip;
            // We use the DGRAM UDP protocol, but do not send any packages
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                // Connecting a UDP socket sends no packet. It only makes the OS pick the local
                // address it would route that destination through, which LocalEndPoint then
                // reports. If there is no route this throws, and the caller catches it.
                socket.Connect("10.0.2.4", 65530);
                Ip = (socket.LocalEndPoint as IPEndPoint).Address;
            }

            return (Ip);
        }

        /// <summary> Create new CRIServer instance and start it. </summary>
        /// <param name="client">Connection to answer to</param>
        private void StartCRIServer(TcpClient client)
        {
            Kinematic.RobotMaster activeRobot = Kinematic.KinematicsManager.Instance.GetActiveRobot();
            // Without an active robot no session is created and nothing is counted against
            // MaxClientCount.
            if (activeRobot != null)
            {
                // Only the first client becomes active when none is active. Later clients join
                // inactive until RequestActivate is called.
                InterfaceCRIServer srv = new InterfaceCRIServer(client);
                srv.Disconnected  += OnClientDisconnected;
                lock (ServerInstances)
                {
                    bool active = GetActiveClient() != null;
                    srv.IsActive = !active;
                    // Connect runs before Add, so only connected servers are listed. If Connect
                    // throws, the client is not added, and the listener's catch closes the
                    // TcpClient.
                    srv.Connect(activeRobot);
                    ServerInstances.Add(srv);
                }
                // Signal that a new client has connected
                ClientConnected?.Invoke(srv);
            }
            else
            {
                log.Error(App.LoadString("CRIServManCouldntCreateNoRobot"));
                client.Close();
            }
        }

        /// <summary> Terminate communication to all clients. </summary>
        public void DisconnectAllClients()
        {
            log.Info(App.LoadString("CRIServManDiscAllClients"));
            // The list is copied and cleared under the lock, and Disconnect is called outside it.
            // If Disconnect raises Disconnected, OnClientDisconnected's Remove finds nothing and
            // the list is not changed while this loop runs.
            InterfaceCRIServer[] servs;
            lock (ServerInstances)
            {
                servs = new InterfaceCRIServer[ServerInstances.Count];
                ServerInstances.CopyTo(servs);
                ServerInstances.Clear();
            }

            foreach (InterfaceCRIServer srv in servs)
            {
                srv.Disconnect();
            }
        }

        /// <summary> Handles disconnections, closing the socket with the partner. </summary>
        private void OnClientDisconnected(InterfaceCRIServer criServer)
        {
            lock (ServerInstances)
            {
                ServerInstances.Remove(criServer);
            }
            // Raised outside the lock so handlers can call back into the manager.
            ClientDisconnected?.Invoke(criServer);
        }

        private void OnCloudConnectionChanged()
        {
            lock (ServerInstances)
            {
                foreach (InterfaceCRIServer srv in ServerInstances)
                {
                    srv.PublishCloudInfo();
                }
            }
        }

        /// <summary>
        /// Called by the different Clients, this function forces the client to be the active client
        /// (that means that he may control the robot).
        /// </summary>
        /// <param name="criServer">Client to be active (or to become inactive)</param>
        /// <param name="active">TRUE: Make active, FALSE: make inactive</param>
        public void RequestActivate(InterfaceCRIServer criServer, bool active)
        {
            lock (ServerInstances)
            {
                // Every client is cleared first, so at most one stays active. Passing active =
                // false leaves no client active.
                foreach (InterfaceCRIServer srv in ServerInstances)
                {
                    // disable first
                    srv.IsActive = false;
                }

                criServer.IsActive = active;
            }
        }
    }
}
