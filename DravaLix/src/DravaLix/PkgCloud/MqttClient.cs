/*
 * Keeps a robot linked to an MQTT broker over TLS and streams its state there. Start launches one
 * background thread (Update) that connects with credentials decoded from EncryptedCredentials,
 * publishes retained basic data on each connect, then every 200 ms calls SendData, which asks
 * TelemetryData.CollectData for a snapshot and publishes it when it changed or 5 s have passed,
 * plus any image handed in meanwhile. A lost connection is retried by the same loop; Stop ends the
 * loop, after which the thread publishes "Disconnected" and closes the link. Setters and image
 * handoffs run on the caller's thread while the loop reads the same fields.
 */
using DataTypes;
using Kinematic;
using log4net;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using DravaLix.PkgTextEdit.Validation;

namespace DravaLix.PkgCloud
{
    public class MqttClient
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void ConnectionStateChangeHandler();
        public event ConnectionStateChangeHandler ConnectionStateChanged;

        /// <summary>
        /// Any value that is not 1 to 23 ASCII letters or digits is stored as "", e.g. "R1" is kept
        /// but "R_1" becomes ""; Connect then logs an undefined-ID error instead of connecting.
        /// </summary>
        public string ClientId
        {
            get { return clientID; }
            set
            {
                if(clientID != value)
                {
                    if(IsValidClientId(value))
                        clientID = value;
                    else
                        clientID = "";
                }
            }
        }

        public string EncryptedCredentials { get; set; } = "";

        /// <summary>
        /// Decrypts EncryptedCredentials on every read; gives "" when none are set or they cannot
        /// be split into user and password.
        /// </summary>
        public string UserId{
            get {
                GetCredentials(out string userId, out string password);
                return userId;
            }
        }

        /// <summary>
        /// Publishes the new name as a retained message only when it changes; PublishMessage does
        /// nothing before the client object exists, and SendBasicData sends the name again on each
        /// connect.
        /// </summary>
        public string RobotName {
            get { return _robotName; }
            set {
                if(_robotName != value)
                {
                    _robotName = value;
                    PublishMessage(topicBase + "/Basics/RobotName", RobotName, true);
                }
            }
        }

        public string RobotOwner {
            get { return _robotOwner; }
            set {
                if(_robotOwner != value)
                {
                    _robotOwner = value;
                    PublishMessage(topicBase + "/Basics/RobotOwner", RobotOwner, true);
                }
            }
        }

        // The broker and the file of the CA certificate that signed its TLS certificate: these unless the
        // start-up settings file names others, read when the client object is created (once, at the
        // first connect).
        private string brokerHostname = "mqtt.broker.example";
        private int brokerPort = 8883;
        private string brokerCACertificate = "ISRG_Root_X1.pem";

        private string clientID = "";
        private string _robotName = "";
        private string _robotOwner = "";

        private uPLibrary.Networking.M2Mqtt.MqttClient client;
        private Thread updaterThread;
        private bool threadRunning;
        /// <summary>
        /// Set by Connect once it passes the credential and ID checks, cleared by Disconnect; while
        /// false the Update loop never tries to reconnect.
        /// </summary>
        private bool reconnectClient;
        /// <summary>
        /// Counts reconnect attempts since the last connected cycle; Update stops trying after 101
        /// attempts.
        /// </summary>
        private int reconnectCnt;
        /// <summary>
        /// "user/&lt;username&gt;/robot/&lt;ClientId&gt;", built in Connect; every topic sent is
        /// this plus a suffix.
        /// </summary>
        private string topicBase;

        // telemetry
        private int picCnt;
        private TelemetryData telemetryData = new TelemetryData();
        private DateTime telemetryLastSent = DateTime.Now;
        /// <summary>
        /// Also sets the keep-alive in Connect: 5000 * 4 / 1000 = 20 s.
        /// </summary>
        private const uint telemetryMaxIntervalMS = 5000; //[ms] Telemetry data is sent at least this often

        // images
        public MemoryStream ImageEnvironment;
        /// <summary>
        /// Both image fields are set by the OnImage...Available handlers, published once by
        /// SendData and then cleared; a newer stream replaces one not yet sent.
        /// </summary>
        public MemoryStream ImageWorkarea;

        public MqttClient()
        {
        }

        /// <summary>
        /// Stop joins the updater thread, so the finalizer returns only after that thread has
        /// finished.
        /// </summary>
        ~MqttClient()
        {
            Stop();
        }

        public bool IsConnected
        {
            get
            {
                return client?.IsConnected == true;
            }
        }

        /// <summary>
        /// Raises ConnectionStateChanged only when the value actually changes.
        /// </summary>
        private bool _isConnecting = false;
        public bool IsConnecting{
            get { return _isConnecting; }
            set {
                if(_isConnecting != value)
                {
                    _isConnecting = value;
                    ConnectionStateChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// A null or empty user or password clears the stored credentials instead of storing half
        /// of a pair; listeners are notified in every case.
        /// </summary>
        public void SetCredentials(string username, string password)
        {
            if(username == null || username.Length == 0 || password == null || password.Length == 0)
            {
                EncryptedCredentials = "";
                ConnectionStateChanged?.Invoke();
                return;
            }

            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            byte[] usernameBytes = Encoding.UTF8.GetBytes(username);
            // Packs user and password as UTF-8 around one '\n' byte, e.g. "bob" and "pw" give the
            // 6 bytes b,o,b,\n,p,w; GetCredentials splits on that byte.
            byte[] data = new byte[usernameBytes.Length + passwordBytes.Length + 1];
            Array.Copy(usernameBytes, data, usernameBytes.Length);
            data[usernameBytes.Length] = (byte)'\n';
            Array.Copy(passwordBytes, 0, data, usernameBytes.Length + 1, passwordBytes.Length);

            EncryptedCredentials = Encryption.EncryptBytes(data);

            ConnectionStateChanged?.Invoke();
        }

        private void GetCredentials(out string username, out string password)
        {
            if(EncryptedCredentials != null && EncryptedCredentials.Length > 0)
            {
                byte[] data = Encryption.DecryptBytes(EncryptedCredentials);
                string dataStr = Encoding.UTF8.GetString(data);
                string[] creds = dataStr.Split('\n');

                // A '\n' inside user or password yields more than two parts, so such a pair
                // decodes as empty user and password.
                if(creds.Length == 2 && creds[0].Length > 0 && creds[1].Length > 0)
                {
                    username = creds[0];
                    password = creds[1];
                    return;
                }
            }
            username = "";
            password = "";
        }

        public void ClearCredentials()
        {
            EncryptedCredentials = "";
            ConnectionStateChanged?.Invoke();
        }

        /// <summary>
        /// Only checks that a string is stored, not that it still decrypts to a usable pair.
        /// </summary>
        public bool AreCredentialsSet
        {
            get { return EncryptedCredentials != null && EncryptedCredentials != ""; }
        }

        #region M2Mqtt events
        static private void Client_MqttOnCloseConnection(object sender, EventArgs e)
        {
            log.Info(App.LoadString("MqttClient_ConnectionClosed"));
        }

        /// <summary>
        /// Incoming messages are only logged, decoded with the system's default encoding.
        /// </summary>
        static void Client_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            string data = Encoding.Default.GetString(e.Message);
            log.InfoFormat(App.LoadString("MqttClient_Received", data));
        }
        #endregion

        /// <summary>
        /// Only one updater thread: further calls do nothing until Stop has cleared it.
        /// </summary>
        public void Start()
        {
            if(updaterThread == null)
            {
                threadRunning = true;
                updaterThread = new Thread(Update);
                updaterThread.Name = "MqttClient";
                updaterThread.Start();
            }
        }

        /// <summary>
        /// Join waits for Update to leave its loop, within about one 200 ms sleep unless a Connect
        /// is running, and to finish its own Disconnect.
        /// </summary>
        public void Stop()
        {
            if(updaterThread != null)
            {
                threadRunning = false;

                //join thread
                updaterThread.Join();
                updaterThread = null;
            }
        }

        /// <summary>
        /// Each setter applies its own rule: the name and owner setters publish the empty value
        /// when a client object exists and the value changed.
        /// </summary>
        public void ResetConfiguration()
        {
            EncryptedCredentials = "";
            ClientId = "";
            RobotName = "";
            RobotOwner = "";
        }

        /// <summary>
        /// Needs stored credentials and a valid ClientId. Failures in the connect stage are logged
        /// and swallowed so the Update loop can retry, while failures in loading the CA certificate
        /// or creating the client object are rethrown and end the updater thread.
        /// </summary>
        private void Connect()
        {
            if(EncryptedCredentials == null || EncryptedCredentials.Length == 0)
                return;

            IsConnecting = true;

            //import certificate
            if(client == null)
            {
                BELBEFENFrontendReader.ReadBroker(ref brokerHostname, ref brokerPort, ref brokerCACertificate);
                X509Certificate caCert = null;
                try
                {
                    caCert = new X509Certificate(brokerCACertificate);
                }
                catch(Exception ex)
                {
                    string msg = App.LoadString("MqttClient_CertifacteImportError", ex.Message);
                    log.Error(msg);
                    throw new Exception(msg, ex);
                }

                //create mqtt client object
                try
                {
                    client = new uPLibrary.Networking.M2Mqtt.MqttClient(brokerHostname, brokerPort, true, caCert, null,
                        MqttSslProtocols.TLSv1_2, MyRemoteCertificateValidationCallback);
                    client.ConnectionClosed += Client_MqttOnCloseConnection;
                    client.MqttMsgPublishReceived += Client_MqttMsgPublishReceived;
                }
                catch(Exception ex)
                {
                    string msg = App.LoadString("MqttClient_CreateClientError", ex.Message);
                    log.Error(msg);
                    throw new Exception(msg, ex);
                }
            }

            //connect to MQTT broker
            try{
               // Drops an existing session before connecting again on the same client object.
               if(client.IsConnected)
                  client.Disconnect();

               GetCredentials(out string username, out string password);
               if(username.Length == 0 || password.Length == 0)
               {
                  // Clearing the stored credentials makes every later Connect return at its first
                  // check, so the retry loop stops using them.
                  EncryptedCredentials = "";
                  string msg = App.LoadString("MqttClient_PWDecryptionError");
                  log.Error(msg);
                  DataTypes.ComCentral.ShowErrorMessage(msg, "Error");
               }

               if(ClientId == null || ClientId.Length == 0)
               {
                  string msg = App.LoadString("MqttClient_UndefinedClientID");
                  throw new Exception(msg);
               }

               // These characters would split or wildcard the topic path built from username and
               // ClientId, so they are refused.
               if(username.Contains("/") || username.Contains("#") || username.Contains("+") ||
               ClientId.Contains("/") || ClientId.Contains("#") || ClientId.Contains("+"))
               {
                  string msg = App.LoadString("MqttClient_InvalidChars");
                  log.Error(msg);
                  throw new Exception(msg);
               }
               //Note: After a lost connection, client.IsConnected is false even if lastWillDelivered is false.
               //      Apparently, the client forgets the fact and allows calling of Connect() again, which resets the
               //      lastWillDelivered flag. Then the following Publish() calls are mandatory, otherwise the
               //      "LostConnection" at the end of the function won't be published!
               reconnectClient = true;

               // E.g. user "bob" and ClientId "R1" give "user/bob/robot/R1" and the will topic
               // "user/bob/robot/R1/Basics/ConnectionStatus".
               topicBase = "user/" + username + "/robot/" + ClientId;
               log.InfoFormat(App.LoadString("MqttClient_Connecting", brokerHostname, brokerPort.ToString(), ClientId, username));
               String willTopic = topicBase + "/Basics/ConnectionStatus";
               // The broker keeps "LostConnection" for the status topic (QoS 1, retained) and
               // publishes it if the link drops without a clean disconnect; SendBasicData then
               // overwrites the status with "Connected".
               byte retCode = client.Connect(ClientId, username, password,
                                             /*will*/ true, /*willQoSLevel*/ 1, /*willRetain*/ true, /*willTopic*/ willTopic , /*willMessage*/ "LostConnection",
                                             /*cleanSession*/ true, /*keepAlive*/ (ushort)(telemetryMaxIntervalMS*4/1000));
               // A refusal is only logged; reconnectClient stays true, so Update tries again
               // later.
               if(retCode != MqttMsgConnack.CONN_ACCEPTED)
               {
                  log.ErrorFormat(App.LoadString("MqttClient_ConnectionRefused", retCode.ToString()));
               }
               else
               {
                  log.Info(App.LoadString("MqttClient_Connected"));
                  ConnectionStateChanged?.Invoke();
                  SendBasicData();
               }
            }
            catch(Exception ex)
            {
               log.ErrorFormat(App.LoadString("MqttClient_ConnectionError", ex.Message));
            }

            IsConnecting = false;
        }

        /// <summary>
        /// The rule of ValidationRule_MqttClientID (used by the configuration page): 1 to 23 ASCII
        /// letters or digits. Checked here without the WPF validation types, so that the link runs
        /// where WPF is missing.
        /// </summary>
        private static bool IsValidClientId(string id)
        {
            // The ch < 128 test is needed because Char.IsLetterOrDigit also accepts non-ASCII
            // letters such as 'é'.
            return id != null && id.Length > 0 && id.Length <= 23 && id.All(ch => ch < 128 && Char.IsLetterOrDigit(ch));
        }

        private void Disconnect()
        {
            // Marks the close as intended, so the reconnect branch of Update does not treat it as
            // a lost connection.
            reconnectClient = false;

            if(client?.IsConnected == true)
            {
                try
                {
                    log.Info(App.LoadString("MqttClient_Disconnecting"));

                    String willTopic = topicBase + "/Basics/ConnectionStatus";
                    // Overwrites the retained status with "Disconnected"; after a clean close the
                    // broker discards the will, so this stays the last status subscribers see.
                    PublishMessage(willTopic, "Disconnected", true); 

                    //BUG WORKAROUND: Sleep bevore disconnect to let broker publish will msg
                    Thread.Sleep(100);

                    client.Disconnect();
                }
                catch(Exception ex)
                {
                    log.ErrorFormat(App.LoadString("MqttClient_DisconnectionError"), ex.Message);
                }
                ConnectionStateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Both overloads use QoS 0 (at most once) and do nothing before the client object exists;
        /// the string overload also skips null text, so telemetry values CollectData never set are
        /// not sent.
        /// </summary>
        public void PublishMessage(string topic, byte[] data, bool retained = false)
        {
            if(client != null)
                client.Publish(topic, data, MqttMsgBase.QOS_LEVEL_AT_MOST_ONCE, retained);
        }

        public void PublishMessage(string topic, string msg, bool retained = false)
        {
            if(client != null && msg != null)
                client.Publish(topic, Encoding.UTF8.GetBytes(msg), MqttMsgBase.QOS_LEVEL_AT_MOST_ONCE, retained);
        }

        /// <summary>
        /// Sends the retained facts a late subscriber still receives; called after each accepted
        /// connect, and does nothing without an active robot or an open connection.
        /// </summary>
        private void SendBasicData()
        {
            RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
            if(robot != null && client != null && client.IsConnected)
            {
                //send stream info
                string RobotType = KinematicsManager.Instance.GetActiveRobot().kinematic.RobotType;
                // Only the last path part is kept, with either slash as separator, e.g.
                // "a\b/c.xml" becomes "c.xml".
                string[] parts = RobotType.Replace('\\', '/').Split('/');
                RobotType = parts[parts.Length - 1]; //just use last one from path
                // Gives a line such as "R=4 E=0 G=1 P=0 IO=2" from the hardware interface's
                // counts.
                string modCount = "R=" + robot.HardwareInterface.nrOfJoints.ToString() +
                                     " E=" + robot.HardwareInterface.nrOfExternalJoints + 
                                     " G=" + robot.HardwareInterface.nrOfGripperJoints +
                                     " P=" + robot.HardwareInterface.nrOfPlatformJoints +
                                     " IO=" + robot.HardwareInterface.nrOfDIOModules;

               PublishMessage(topicBase + "/Basics/RobotName", RobotName, true);
               PublishMessage(topicBase + "/Basics/RobotOwner", RobotOwner, true);
               PublishMessage(topicBase + "/Basics/ConnectionStatus", "Connected", true);
               PublishMessage(topicBase + "/Basics/SWVersion", App.SWNameShort + " " + App.SWVersion, true); 
               PublishMessage(topicBase + "/Basics/DeviceID", LicenseManager.Instance.DeviceID, true);
               PublishMessage(topicBase + "/Basics/Type", RobotType, true);
               PublishMessage(topicBase + "/Basics/ModuleCount", modCount, true);


               log.Info(App.LoadString("MqttClient_Published"));
            }
        }

        /// <summary>
        /// Runs on the updater thread only while connected. If collecting fails, this whole cycle
        /// is skipped, pending images included.
        /// </summary>
        private void SendData()
        {   
            TelemetryData tdNew = new TelemetryData();
            try{ tdNew.CollectData(); }
            catch (Exception ex) {
               log.Error("Cloud: Error while collecting data: " + ex.Message);
               return;
            }

            // The initial snapshot holds only nulls, so the first collected one differs and is
            // sent at once unless no valid robot was found; after that a send happens on any
            // change or once more than 5000 ms passed, so an unchanged state still goes out about
            // every 5 s.
            bool changed = tdNew.Equals(telemetryData) == false;
            if(DateTime.Now.Subtract(telemetryLastSent).TotalMilliseconds > telemetryMaxIntervalMS || changed)
            {
                telemetryData = tdNew;
                telemetryLastSent = DateTime.Now;
                //Status
                PublishMessage(topicBase + "/Status/CurrentCommand", telemetryData.StatusCurrentCommand, retained: false);
                PublishMessage(topicBase + "/Status/ErrorCodes", telemetryData.StatusErrorCodes, false);
                PublishMessage(topicBase + "/Status/ErrorString", telemetryData.StatusErrorString, retained: false);
                PublishMessage(topicBase + "/Status/LastMessage", telemetryData.StatusLastMessage, retained: false);
                PublishMessage(topicBase + "/Status/ProgramRunning", telemetryData.StatusProgramRunning, retained: false);
                PublishMessage(topicBase + "/Status/SubPrograms", telemetryData.StatusSubPrograms, retained: false);
                PublishMessage(topicBase + "/Status/TemperaturesPCB", telemetryData.StatusTemperaturesPCB, retained: false);
                //Statistics
                PublishMessage(topicBase + "/Statistics/ProgramStarts", telemetryData.StatisticsProgramStarts, retained: false);
                PublishMessage(topicBase + "/Statistics/UpTimeComplete", telemetryData.StatisticsUpTimeComplete, retained: false);
                PublishMessage(topicBase + "/Statistics/UpTimeEnabled", telemetryData.StatisticsUpTimeEnabled, retained: false);
                PublishMessage(topicBase + "/Statistics/UpTimeLast", telemetryData.StatisticsUpTimeLast, retained: false);
                PublishMessage(topicBase + "/Statistics/UpTimeMotion", telemetryData.StatisticsUpTimeMotion, retained: false);
            }

            //images
            if(ImageEnvironment != null && ImageEnvironment.Length > 0)
            {
                // Each image is sent once and the field cleared, so the same stream is never
                // published twice.
                PublishPicture(topicBase + "/Pictures/2DEnvironment", ImageEnvironment);
                ImageEnvironment = null;
            }
            if(ImageWorkarea != null && ImageWorkarea.Length > 0)
            {
                PublishPicture(topicBase + "/Pictures/2DWorkarea", ImageWorkarea);
                ImageWorkarea = null;
            }
        }

        /// <summary>
        /// Body of the updater thread: connect once, poll every 200 ms until Stop clears
        /// threadRunning, then close the connection.
        /// </summary>
        private void Update()
        {
            int reconnectDelayCnt = 0;

            try
            {
               Connect();

               while(threadRunning)
               {
                  // Reconnects only after a session had reached the connect stage; credentials set
                  // while the thread idles without any take effect only after Stop and Start.
                  if(client == null || client.IsConnected == false)
                  {
                     if(reconnectClient)
                     {
					 // The old value is compared before the increment, so an attempt happens on
					 // every 11th disconnected cycle, about every 2.2 s.
					 if(reconnectDelayCnt++ >= 10) //only try every 10 th cycle
					 {
						 reconnectDelayCnt = 0;
					   ConnectionStateChanged?.Invoke();

					   //client got disconnected, but we want to reconnect
					   if(reconnectCnt <= 100)
						{
						    //give 100 chances to reconnect
						    if(reconnectCnt % 20 == 0)
						        log.InfoFormat(App.LoadString("MqttClient_WaitReconnect", reconnectCnt.ToString()));
						    // Attempts run while reconnectCnt is 0 to 100, 101 in all, with a
						    // progress log at 0, 20, 40, 60, 80 and 100; at 101 the failure is
						    // logged once and the counter moves past it, ending the retries.
						    Connect();
						    reconnectCnt++;
						 }
						 else if(reconnectCnt == 101)
						 {
						    log.Error(App.LoadString("MqttClient_ReconnectFailed"));
						    reconnectCnt++;
						 }
					   }
                     }
                  }

                  // Any connected cycle resets the attempt count, so a later loss again gets the
                  // full 101 attempts.
                  if(client != null && client.IsConnected == true)
                  {
                     reconnectCnt = 0;

                     SendData();
                  }
                  Thread.Sleep(200);
               }
            }
            catch(Exception ex){
                // Don't reconnect on exception. Command execution/hardware interface may be blocked and will block Disconnect later on.
                log.Error("MQTT Exception, will not try again: " + ex.Message);
            }

            // Reached both after Stop and after an exception, so the "Disconnected" status goes
            // out in either case while still connected.
            Disconnect();
        }

        /// <summary>
        /// Sends the whole stream content as a non-retained QoS 0 message; errors are logged, not
        /// thrown, so one bad image does not end the loop.
        /// </summary>
        private void PublishPicture(string topic, MemoryStream imageStream)
        {
            try
            {
                if(imageStream == null || imageStream.Length == 0)
                    return;

                picCnt++;
                if(picCnt > 0)
                {
                    picCnt = 0;
                
                    imageStream.Seek(0, SeekOrigin.Begin);
                    byte[] plainData = imageStream.ToArray();
                    PublishMessage(topic, plainData);
                }
            }
            catch(Exception ex)
            {
                log.ErrorFormat(App.LoadString("MqttClient_ErrorPublishPicture", ex.Message));
            }
        }

        /// <summary>
        /// May be called from other threads; only the newest stream is kept until SendData
        /// publishes it.
        /// </summary>
        public void OnImageEnvironmentAvailable(MemoryStream imageEnvironment)
        {
            this.ImageEnvironment = imageEnvironment;
        }

        public void OnImageWorkareaAvailable(MemoryStream imageWorkarea)
        {
            this.ImageWorkarea = imageWorkarea;
        }

        // The following method is invoked by the RemoteCertificateValidationDelegate.
        private static bool MyRemoteCertificateValidationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the broker only with no chain or name errors and when the current local time
            // lies inside the certificate's validity period; a false result makes the TLS
            // connection attempt fail.
            if(sslPolicyErrors == SslPolicyErrors.None)
            {
                if(DateTime.Parse(certificate.GetExpirationDateString()) < DateTime.Now)
                {
                    log.Error(App.LoadString("MqttClient_CertificateExpired"));
                    return false;
                }
                else if(DateTime.Parse(certificate.GetEffectiveDateString()) > DateTime.Now)
                {
                    log.Error(App.LoadString("MqttClient_CertificateNotEffective"));
                    return false;
                }

                return true;
            }

            log.ErrorFormat(App.LoadString("MqttClient_CertificateInvalid"), sslPolicyErrors.ToString());
            return false;
        }
    }

    /// <summary>
    /// Snapshot of one robot's status and statistics as display strings; properties stay null until
    /// CollectData sets them, and a CollectData that finds no valid robot leaves them all null.
    /// </summary>
    class TelemetryData
    {
        /// <summary>
        /// Topic suffixes matching the strings MqttClient appends to its topic base.
        /// </summary>
        public const string StatusLastMessageTopic = "/Status/LastMessage";
        public const string StatusErrorStringTopic = "/Status/ErrorString";
        public const string StatusErrorCodesTopic = "/Status/ErrorCodes";
        public const string StatusTemperaturesPCBTopic = "/Status/TemperaturesPCB";
        public const string StatusProgramRunningTopic = "/Status/ProgramRunning";
        public const string StatusSubProgramsTopic = "/Status/SubPrograms";
        public const string StatusCurrentCommandTopic = "/Status/CurrentCommand";

        public const string StatisticsUpTimeCompleteTopic = "/Statistics/UpTimeComplete";
        public const string StatisticsUpTimeLastTopic = "/Statistics/UpTimeLast";
        public const string StatisticsUpTimeEnabledTopic = "/Statistics/UpTimeEnabled";
        public const string StatisticsUpTimeMotionTopic = "/Statistics/UpTimeMotion";
        public const string StatisticsProgramStartsTopic = "/Statistics/ProgramStarts";

        public const string ImageEnvironmentTopic = "/Pictures/2DEnvironment";
        public const string ImageWorkareaTopic = "/Pictures/2DWorkarea";

        public string StatusLastMessage { get; private set; }
        public string StatusErrorString { get; private set; }
        public string StatusErrorCodes { get; private set; }
        public string StatusTemperaturesPCB { get; private set; }
        public string StatusProgramRunning { get; private set; }
        public string StatusSubPrograms { get; private set; }
        public string StatusCurrentCommand { get; private set; }

        // statistics
        public string StatisticsUpTimeComplete { get; private set; }
        public string StatisticsUpTimeLast { get; private set; }
        public string StatisticsUpTimeEnabled { get; private set; }
        public string StatisticsUpTimeMotion { get; private set; }
        public string StatisticsProgramStarts { get; private set; }

        /// <summary>
        /// Compares property by property with string equality; other must not be null.
        /// </summary>
        public bool Equals(TelemetryData other)
        {
            return StatusLastMessage == other.StatusLastMessage &&
                   StatusErrorString == other.StatusErrorString &&
                   StatusErrorCodes == other.StatusErrorCodes && 
                   StatusTemperaturesPCB == other.StatusTemperaturesPCB &&
                   StatusProgramRunning == other.StatusProgramRunning && 
                   StatusCurrentCommand  == other.StatusCurrentCommand &&
                   StatisticsUpTimeComplete == other.StatisticsUpTimeComplete &&
                   StatisticsUpTimeLast == other.StatisticsUpTimeLast &&
                   StatisticsUpTimeEnabled == other.StatisticsUpTimeEnabled &&
                   StatisticsUpTimeMotion == other.StatisticsUpTimeMotion &&
                   StatisticsProgramStarts == other.StatisticsProgramStarts;
        }

        /// <summary>
        /// Normalizes to '/' and cuts everything up to the last "Data/Programs/" (14 characters),
        /// e.g. "C:\x\Data\Programs\sub\p.xml" gives "sub/p.xml"; a path without it comes back with
        /// only its slashes changed.
        /// </summary>
        private string RelativeProgramFile(string absoluteFile)
        {
            var res = absoluteFile.Replace('\\', '/');
            var dataIdx = res.LastIndexOf("Data/Programs/");
            if(dataIdx >= 0)
                res = res.Substring(dataIdx + 14); //remove Data/Program/
            return res; 
        }

        /// <summary>
        /// Reads the active robot: the hardware block fills messages, error codes and temperatures,
        /// then either the remote controller or the local interpreter and blackboard fill the
        /// program, command and statistics fields.
        /// </summary>
        public void CollectData()
        {
            var robotIdx = Blackboard.Instance.ActiveRobot;
            if (!KinematicsManager.Instance.IsValidRobotNr(robotIdx)) return;
            var robot = KinematicsManager.Instance.Robot(robotIdx);

            // HW
            if (robot.HardwareInterface != null)
            {
                StatusLastMessage = robot.GetErrorMessage();
                StatusErrorString = robot.HardwareInterface.GetErrorShort();
                if (StatusLastMessage == "Not connected")
                    StatusLastMessage = "Bus or embedded control not connected, simulating";

                var err = new string[16];
                robot.HardwareInterface.GetError(ref err);
                var tmpErr = "";
                // One code per non-IO module, at most 16, joined with '-'; an empty entry shows as
                // "n/a", e.g. three modules with codes "E1", null, "E3" give "E1-n/a-E3".
                for(var i=0;i<err.Length && i < robot.HardwareInterface.nrOfAllModules - robot.HardwareInterface.nrOfDIOModules; i++)
                {
                    tmpErr += tmpErr.Length > 0 ? "-" : "";
                    if(err[i] != null && err[i] != "")
                        tmpErr += err[i];
                    else
                        tmpErr += "n/a";
                }
                StatusErrorCodes = tmpErr;

                var temp = new double[16];
                robot.HardwareInterface.GetTemperature(ref temp);
                StatusTemperaturesPCB = "";
                foreach(var t in temp)
                {
                    if(StatusTemperaturesPCB.Length > 0)
                        StatusTemperaturesPCB += " ";
                    // All 16 values are listed, space separated and rounded to whole numbers, e.g.
                    // 41.6 gives "42".
                    StatusTemperaturesPCB += t.ToString("0.");
                }

             }

             if(robot.IsRemoteController())
             {
               var ctrl = robot.HardwareInterfaceRemote;
               StatusProgramRunning = ctrl.ActiveProgramFile;
               var currCmd = 0;
               var progId = 0; //not supported as program is run only in main prog
               // Command numbers are shown from 1 and 0 means nothing runs, e.g. index 4 of 12
               // gives "Cmd 5 of 12 in Prog 0".
               if(ctrl.RunState != Programs.RunState.NotRunning && ctrl.ProgramRunningCurrentCmd >= 0)
                    currCmd = ctrl.ProgramRunningCurrentCmd + 1;
               StatusCurrentCommand = "Cmd " + currCmd.ToString() + " of " + ctrl.ProgramRunningNrOfCmds + " in Prog " + progId;
               StatusSubPrograms = "";

               StatisticsUpTimeComplete = ctrl.opInfoUpTimeComplete.ToString();
               StatisticsUpTimeEnabled = ctrl.opInfoUpTimeEnabled.ToString();
               StatisticsUpTimeMotion = ctrl.opInfoUpTimeMotion.ToString();
               StatisticsUpTimeLast = ctrl.opInfoUpTimeLast.ToString();
               StatisticsProgramStarts = ctrl.opInfoTotalProgramStarts.ToString();
            }
            else
            {
               // Program 0 is the main program; the subprograms follow from index 1 and are joined
               // with ';' below.
               if(robot.Ipo.CountPrograms > 0)
               {
                  StatusProgramRunning = RelativeProgramFile(robot.Ipo.Program(0).fileName);
                  if(StatusProgramRunning == "n/a" || StatusProgramRunning == "na")
                    StatusProgramRunning = "none";
               }
               else
                 StatusProgramRunning = "none";

               var currCmd = 0;
               if(robot.Ipo.RunState != Programs.RunState.NotRunning && robot.CurrentCommand >= 0)
                 currCmd = robot.CurrentCommand + 1;
               StatusCurrentCommand = "Cmd " + currCmd.ToString() + " of " + robot.NumberOfCommands + " in Prog " + robot.Ipo.ActiveProgram;
               StatusSubPrograms = "";
               for(var i = 1; i < robot.Ipo.CountPrograms; i++) //skip main prog a pos 0
               {
                  if(StatusSubPrograms.Length > 0)
                        StatusSubPrograms += ";";
                  StatusSubPrograms += RelativeProgramFile(robot.Ipo.Program(i).fileName);
               }

               // statistics
               StatisticsUpTimeComplete = Blackboard.Instance.GetSystemVar((int)Blackboard.SystemVarIdx.UPTIME_TOTAL).ToString();
               StatisticsUpTimeLast = Blackboard.Instance.GetSystemVar((int)Blackboard.SystemVarIdx.UPTIME_LAST_BOOT).ToString();
               StatisticsUpTimeEnabled = Blackboard.Instance.GetSystemVar((int)Blackboard.SystemVarIdx.UPTIME_MOTORS_ENABLED).ToString();
               StatisticsUpTimeMotion = Blackboard.Instance.GetSystemVar((int)Blackboard.SystemVarIdx.UPTIME_IN_MOTION).ToString();
               StatisticsProgramStarts = Blackboard.Instance.GetSystemVar((int)Blackboard.SystemVarIdx.PROGRAM_START_CNT).ToString();

            }
        }
    }
}
