/*
 * Wraps an M2Mqtt client that connects over TLS 1.2 to a fixed broker with an imported CA
 * certificate. Start spawns an update thread. That thread connects, retries after drops, and every
 * 200 ms publishes changed or periodic telemetry and any pending camera frame under
 * "user/<userId>/robot/<clientId>". Stop ends and joins the thread, which publishes a retained
 * "Disconnected" status and then disconnects. Credentials and names are public fields that must be
 * set before Start. Frames arrive through the two image handlers and are consumed by the thread.
 */
using DravaLix;
using log4net;
using log4net.Repository.Hierarchy;
using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace fenneto
{
    /// <summary>
    /// MQTT Client class based on M2Mqtt
    /// https://github.com/eclipse/paho.mqtt.m2mqtt
    /// </summary>
    class MqttClient
    {
        public static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created by CreateClient once and reused across reconnects.
        /// </summary>
        uPLibrary.Networking.M2Mqtt.MqttClient client = null;
        Thread updaterThread;
        bool threadRunning = false;
        /// <summary>
        /// Update retries connecting only while this is true. Connect sets it after validating the
        /// ids, and Disconnect clears it.
        /// </summary>
        bool reconnectClient = false;
        /// <summary>
        /// Counts reconnect attempts. It is reset to 0 whenever the client is connected.
        /// </summary>
        int reconnectCnt = 0;

        // Cloud Server / MQTT Broker
        private string brokerHostname = "mqtt.cloud.example";
        private int brokerPort = 8883;
        /// <summary>
        /// A relative file path passed to X509Certificate.Import.
        /// </summary>
        const string brokerCACertificate = "ISRG_Root_X1.pem";
        // Updater:
        public string userId = null;
        public string password = null;
        public string clientId = null; // this is also used by the cloud server to name the robots in the UI
        public string robotName = App.LoadString("NotAvailable");
        public string robotOwner = App.LoadString("NotAvailable");
        /// <summary>
        /// Set by Connect and null until then. Every published topic is appended to it.
        /// </summary>
        private string topicBase = null;
        /// <summary>
        /// The last telemetry snapshot sent, compared against each new one.
        /// </summary>
        TelemetryData telemetryData = new TelemetryData();
        DateTime telemetryLastSent = DateTime.Now;
        /// <summary>
        /// Shared by both PublishPicture overloads. Each resets it when it publishes.
        /// </summary>
        int picCnt = 0;
        const uint telemetryMaxInterval = 2000; // telemetry data shall be sent atleast every 2sek
        /// <summary>
        /// Holds the latest frame, set by the image handlers. SendData clears it after publishing.
        /// </summary>
        public MemoryStream ImageEnvironment = null;
        public MemoryStream ImageWorkarea = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public MqttClient()
        {
        }

        ~MqttClient()
        {
            // Stops the update thread when the object is finalized.
            Stop();
        }

        static void client_MqttOnCloseConnection(object sender, EventArgs e)
        {
            log.Info(App.LoadString("MqttClient_ConnectionClosed"));
        }

        // handles received msg
        static void client_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            // Encoding.Default depends on the platform, so non-ASCII payloads may be decoded
            // differently on other systems.
            string received_message = Encoding.Default.GetString(e.Message);
            log.InfoFormat(App.LoadString("MqttClient_Received", received_message));
        }

        public void Start()
        {
            // Does nothing while a thread already exists, so repeated Start calls do not start a
            // second loop.
            if (updaterThread == null)
            {
                threadRunning = true;
                updaterThread = new Thread(Update);
                updaterThread.Start();
            }
        }

        public void Stop()
        {
            // Join blocks until Update has left its loop and run Disconnect. Clearing the field
            // lets a later Start create a new thread.
            if (updaterThread != null)
            {
                threadRunning = false;
                updaterThread.Join();
                updaterThread = null;
            }
        }

        // Basic MQTT Functions:
        private void CreateClient()
        {
            // The client is created once and reused across reconnects. A certificate import
            // failure is logged and leaves the client unset.
            if (client == null)
            {
                // support older systems where certificates are not included in Operating System by default -> import Let's Encrypt Root Certificate!
                X509Certificate caCert = null;
                // If the import fails, the method returns with client still null. Connect then
                // returns early without setting reconnectClient, so no retry follows.
                try
                {
                    caCert = new X509Certificate();
                    caCert.Import(brokerCACertificate);
                }
                catch (Exception ex)
                {
                    log.Error(App.LoadString("MqttClient_CertifacteImportError", ex.Message));
                    return;
                }
                try
                {
                    // Enables TLS with the imported CA, no client certificate, TLS 1.2, and the
                    // callback below for server validation.
                    client = new uPLibrary.Networking.M2Mqtt.MqttClient(brokerHostname, brokerPort, true, caCert, null, MqttSslProtocols.TLSv1_2, MyRemoteCertificateValidationCallback);
                    client.ConnectionClosed += client_MqttOnCloseConnection;
                    client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
                }
                catch (Exception ex)
                {
                    log.Error(App.LoadString("MqttClient_CreateClientError", ex.Message));
                }
            }
        }

        private void Connect()
        {
            CreateClient();
            if (client == null) return;
            try
            {
                // An existing connection is dropped first, so Connect also serves as a reconnect.
                if (client.IsConnected)
                    client.Disconnect();

                // check data:
                if (userId == null)
                    throw new Exception(App.LoadString("MqttClient_UndefinedUser"));
                if (clientId == null)
                    throw new Exception(App.LoadString("MqttClient_UndefinedClientID"));
                // These characters are MQTT topic separators and wildcards. Both ids become topic
                // levels, so they are rejected. Returning here leaves reconnectClient unchanged,
                // so an initial validation failure is not retried.
                if (userId.Contains("/") || userId.Contains("#") || userId.Contains("+") || clientId.Contains("/") || clientId.Contains("#") || clientId.Contains("+"))
                {
                    log.Error(App.LoadString("MqttClient_InvalidChars"));
                    return;
                }

                // Set before the attempt, so a refused or failed connect is retried by Update.
                reconnectClient = true;
                // For example, userId "u1" and clientId "r2" give "user/u1/robot/r2".
                topicBase = "user/" + userId + "/robot/" + clientId;
                log.InfoFormat(App.LoadString("MqttClient_Connecting", brokerHostname, brokerPort.ToString(), clientId, userId));

                // A null password throws here. The catch below logs it, and since reconnectClient
                // is already true, retries continue.
                if (userId.Length > 0 && password.Length > 0)
                {
                    string willTopic = topicBase + "/Basics/ConnectionStatus";
                    // Registers a retained will of "LostConnection" at QoS 0 on the status topic,
                    // with clean session and a 20 s keep-alive. The broker publishes the will only
                    // if the link drops without a clean disconnect.
                    byte returnCode = client.Connect(clientId, userId, password, true, MqttMsgBase.QOS_LEVEL_AT_MOST_ONCE, true, willTopic, "LostConnection", true, 20);
                    // A nonzero CONNACK return code means the broker refused the connection.
                    if (returnCode != 0)
                    {
                        log.ErrorFormat(App.LoadString("MqttClient_ConnectionRefused", returnCode.ToString()));
                    }
                    else
                    {
                        // subscribe to the topic "/testing" with EXACTLY_ONCE QoS
                        client.Subscribe(new string[] { "/testing" }, new byte[] { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE });
                        log.Info(App.LoadString("MqttClient_Connected"));
                        // Publishes the retained name, owner and "Connected" status, which
                        // replaces the will value.
                        SendBasicData();
                    }
                }
                else
                    log.Error(App.LoadString("MqttClient_NotConfigured"));
            }
            catch (Exception ex)
            {
                log.ErrorFormat(App.LoadString("MqttClient_ConnectionError", ex.Message));
            }
        }

        private void Disconnect()
        {
            // Cleared first, so the retry logic in Update does not reconnect after this
            // intentional disconnect.
            reconnectClient = false;
            if (client != null && client.IsConnected)
            {
                try
                {
                    log.Info(App.LoadString("MqttClient_Disconnecting"));
                    string willTopic = topicBase + "/Basics/ConnectionStatus";
                    // A clean disconnect suppresses the will, so "Disconnected" is published
                    // explicitly. The short sleep leaves time for it to go out first.
                    PublishMessage(willTopic, "Disconnected", true);
                    Thread.Sleep(100);
                    client.Disconnect();
                }
                catch (Exception ex)
                {
                    log.ErrorFormat(App.LoadString("MqttClient_DisconnectionError"), ex.Message);
                }
            }
        }

        public void PublishMessage(string topic, byte[] data)
        {
            PublishMessage(topic, data, false);
        }

        public void PublishMessage(string topic, byte[] data, bool retained)
        {
            if (client != null)
            {
                // QoS 0 gives no delivery confirmation. Messages published while disconnected
                // depend on the library's behavior.
                client.Publish(topic, data, MqttMsgBase.QOS_LEVEL_AT_MOST_ONCE, retained);
            }
            else
                log.Error(App.LoadString("MqttClient_NotInitialized"));
        }

        public void PublishMessage(string topic, string msg)
        {
            PublishMessage(topic, msg, false);
        }

        public void PublishMessage(string topic, string msg, bool retained)
        {
            if (client != null)
            {
                client.Publish(topic, Encoding.UTF8.GetBytes(msg), MqttMsgBase.QOS_LEVEL_AT_MOST_ONCE, retained);
            }
            else
                log.Error(App.LoadString("MqttClient_NotInitialized"));
        }

        public void SendBasicData()
        {
            // The values are retained, so clients that subscribe later still receive the latest
            // ones.
            if (client != null && client.IsConnected)
            {
                // Basically you can always set any value,
                // but these are the data types the cloud server actually uses and does validate to prevent issues:
                PublishMessage(topicBase + "/Basics/RobotName", robotName, true);
                PublishMessage(topicBase + "/Basics/RobotOwner", robotOwner, true);
                PublishMessage(topicBase + "/Basics/ConnectionStatus", "Connected", true);

                log.Info(App.LoadString("MqttClient_Published"));
            }
        }

        private void SendData()
        {
            // Make a copy of live values to prevent Nulls:
            TelemetryData newData = new TelemetryData();
            // A fresh snapshot per call, compared with the last one sent.
            newData.GetData();

            // Sends when more than 2000 ms have passed or any value differs. For example,
            // unchanged data 2.1 s after the last send is sent again.
            if (DateTime.Now.Subtract(telemetryLastSent).TotalMilliseconds > telemetryMaxInterval || !newData.Equals(telemetryData))
            {
                // Due to the fact the cloud server uses this values as single messages (not inside a JSON),
                // we need to send a seperate telemetry message for every single value...
                telemetryData = newData;
                telemetryLastSent = DateTime.Now;
                // Each of the 11 values goes out as its own message on its own topic.
                PublishMessage(topicBase + TelemetryData.StatusCurrentCommandTopic, telemetryData.StatusCurrentCommand);
                PublishMessage(topicBase + TelemetryData.StatusErrorCodesTopic, telemetryData.StatusErrorCodes);
                PublishMessage(topicBase + TelemetryData.StatusErrorStringTopic, telemetryData.StatusErrorString);
                PublishMessage(topicBase + TelemetryData.StatusLastMessageTopic, telemetryData.StatusLastMessage);
                PublishMessage(topicBase + TelemetryData.StatusProgramRunningTopic, telemetryData.StatusProgramRunning);
                PublishMessage(topicBase + TelemetryData.StatusTemperaturesPCBTopic, telemetryData.StatusTemperaturesPCB);
                PublishMessage(topicBase + TelemetryData.StatisticsProgramStartsTopic, telemetryData.StatisticsProgramStarts);
                PublishMessage(topicBase + TelemetryData.StatisticsUpTimeCompleteTopic, telemetryData.StatisticsUpTimeComplete);
                PublishMessage(topicBase + TelemetryData.StatisticsUpTimeEnabledTopic, telemetryData.StatisticsUpTimeEnabled);
                PublishMessage(topicBase + TelemetryData.StatisticsUpTimeLastTopic, telemetryData.StatisticsUpTimeLast);
                PublishMessage(topicBase + TelemetryData.StatisticsUpTimeMotionTopic, telemetryData.StatisticsUpTimeMotion);
            }

            if (ImageEnvironment != null && ImageEnvironment.Length > 0)
            {
                // Clearing the reference after publishing sends each frame at most once. A newer
                // frame replaces an unsent one.
                PublishPicture(topicBase + TelemetryData.ImageEnvironmentTopic, ImageEnvironment);
                ImageEnvironment = null;
            }

            if (ImageWorkarea != null && ImageWorkarea.Length > 0)
            {
                PublishPicture(topicBase + TelemetryData.ImageWorkareaTopic, ImageWorkarea);
                ImageWorkarea = null;
            }
        }

        private void Update()
        {
            int sleepCnt = 0;
            // The first attempt runs as the thread starts. Later attempts come only from the retry
            // logic below.
            Connect();
            while (threadRunning)
            {
                if (client == null || !client.IsConnected)
                {
                    if (reconnectClient == true)
                    {
                        // The post-increment is true when sleepCnt reaches 10, so attempts run
                        // every 11th pass, about 2.2 s at 200 ms per pass.
                        if (sleepCnt++ >= 10)
                        {
                            sleepCnt = 0;
                            // Allows attempts while reconnectCnt is 0 to 100, logging every 20th.
                            // At 101 it logs failure once and moves to 102, after which no
                            // attempts run until a connection resets the count.
                            if (reconnectCnt <= 100)
                            {
                                if ((reconnectCnt % 20) == 0)
                                    log.InfoFormat(App.LoadString("MqttClient_WaitReconnect", reconnectCnt.ToString()));

                                Connect();
                                reconnectCnt++;
                            }
                            else if (reconnectCnt == 101)
                            {
                                log.Error(App.LoadString("MqttClient_ReconnectFailed"));
                                reconnectCnt++;
                            }
                        }
                    }
                }

                if (client != null && client.IsConnected)
                {
                    // A live connection resets the retry budget.
                    reconnectCnt = 0;
                    // in case of loss connection, broker needs to ping us to keep connection -> this is handled automaticly by the Client!
                    SendData();
                }

                Thread.Sleep(200);
            }
            // Runs once threadRunning is cleared, so Stop's Join waits for this disconnect.
            Disconnect();
        }

        private void PublishPicture(string topic, MemoryStream imageStream)
        {
            try
            {
                if (imageStream == null || imageStream.Length == 0) return;

                // sending every Nth picture:
                picCnt++;
                // picCnt is always reset to 0, so after the increment this check passes on every
                // call and every frame is published.
                if (picCnt > 0)
                {
                    picCnt = 0;
                    imageStream.Seek(0, SeekOrigin.Begin); // rewind!
                    // The bytes are sent exactly as the camera callback delivered them.
                    byte[] buffer = imageStream.ToArray();
                    PublishMessage(topic, buffer);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat(App.LoadString("MqttClient_ErrorPublishPicture", ex.Message));
            }
        }

        private void PublishPicture(string topic, string fn)
        {
            try
            {
                // sending every Nth picture:
                picCnt++;
                // This overload publishes only on the 21st call of a run of its own calls. A call
                // to the stream overload resets the shared count.
                if (picCnt > 20)
                {
                    picCnt = 0;
                    Bitmap img = new Bitmap(fn);
                    using (MemoryStream imageStream = new MemoryStream())
                    {
                        // Uses the GZip-compressed format, so the payload starts with flag byte 1.
                        BitmapEncoder.Encode(img, imageStream, true);
                        imageStream.Seek(0, SeekOrigin.Begin); // rewind!
                        byte[] buffer = imageStream.ToArray();
                        PublishMessage(topic, buffer);
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat(App.LoadString("MqttClient_ErrorPublishPicture", ex.Message));
            }
        }

        /**********************************************
         * Events:
         */

        public void OnImageEnvironmentAvailable(MemoryStream imageEnvironment)
        {
            // Replaces any frame not yet sent. Only the most recent frame is published.
            ImageEnvironment = imageEnvironment;
        }

        public void OnImageWorkareaAvailable(MemoryStream imageWorkarea)
        {
            ImageWorkarea = imageWorkarea;
        }

        // Check broker certificate
        static bool MyRemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts only when the library reports no SSL policy errors and the current time
            // falls within the certificate's validity. The dates are parsed from their string
            // forms using the current culture.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                if (DateTime.Parse(certificate.GetExpirationDateString()) < DateTime.Now)
                {
                    log.Error(App.LoadString("MqttClient_CertificateExpired"));
                    return false;
                }
                if (DateTime.Parse(certificate.GetEffectiveDateString()) > DateTime.Now)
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
}
