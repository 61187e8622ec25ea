// Small working stand-in for the M2Mqtt MQTT client (assembly M2Mqtt, namespace uPLibrary.Networking.M2Mqtt),
// which no registry serves for net48 here. It carries only the members DravaLix uses and really speaks
// MQTT 3.1.1 over TCP, or over TLS 1.2 (SslStream) when secure is set: CONNECT with credentials, will and
// keep-alive, PUBLISH with QoS 0 and 1 and retain, PINGREQ, DISCONNECT; received PUBLISH packets
// (QoS 0, 1, 2) are acknowledged and raised as MqttMsgPublishReceived; ConnectionClosed is raised when the
// connection ends.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    /// <summary>TLS versions a secure connection may use.</summary>
    public enum MqttSslProtocols
    {
        TLSv1_2
    }

    public class MqttClient
    {
        public delegate void ConnectionClosedEventHandler(object sender, EventArgs e);
        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);

        /// <summary>Raised once each time an established connection ends (Disconnect, broker close, error, keep-alive timeout).</summary>
        public event ConnectionClosedEventHandler ConnectionClosed;

        /// <summary>Raised for every PUBLISH the broker sends to this client.</summary>
        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;

        /// <summary>Time to wait for CONNACK, as the real library's default.</summary>
        private const int Timeout = 30000;

        private readonly string brokerHostName;
        private readonly int brokerPort;
        private readonly bool secure;
        private readonly X509Certificate caCert;
        private readonly RemoteCertificateValidationCallback userCertificateValidationCallback;

        private readonly object sendLock = new object();
        private readonly object stateLock = new object();
        private TcpClient tcpClient;
        private Stream stream;
        private Thread receiveThread;
        private Timer keepAliveTimer;
        private int keepAlivePeriodMs;
        private DateTime lastSent;
        private DateTime pingSent = DateTime.MaxValue;
        private ushort messageIdCounter;

        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert, X509Certificate clientCert,
                          MqttSslProtocols sslProtocol, RemoteCertificateValidationCallback userCertificateValidationCallback)
        {
            this.brokerHostName = brokerHostName;
            this.brokerPort = brokerPort;
            this.secure = secure;
            this.caCert = caCert;
            this.userCertificateValidationCallback = userCertificateValidationCallback;
        }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Opens the connection and sends CONNECT. Returns the return code of the broker's CONNACK
        /// (MqttMsgConnack.CONN_ACCEPTED on success; the connection is closed otherwise). Throws when the
        /// broker cannot be reached, TLS fails or no CONNACK arrives.
        /// </summary>
        public byte Connect(string clientId, string username, string password, bool willRetain, byte willQosLevel, bool willFlag,
                            string willTopic, string willMessage, bool cleanSession, ushort keepAlivePeriod)
        {
            CloseConnection(false);

            TcpClient tcp = new TcpClient();
            Stream s;
            try
            {
                tcp.Connect(brokerHostName, brokerPort);
                s = tcp.GetStream();
                if (secure)
                {
                    SslStream ssl = new SslStream(s, false, ValidateServerCertificate);
                    ssl.AuthenticateAsClient(brokerHostName, null, SslProtocols.Tls12, false);
                    s = ssl;
                }
                s.ReadTimeout = Timeout;

                // CONNECT
                var body = new MemoryStream();
                WriteString(body, "MQTT");
                body.WriteByte(4); // protocol level 3.1.1
                byte flags = 0;
                if (username != null) flags |= 0x80;
                if (password != null) flags |= 0x40;
                if (willFlag)
                {
                    flags |= 0x04;
                    flags |= (byte)((willQosLevel & 0x03) << 3);
                    if (willRetain) flags |= 0x20;
                }
                if (cleanSession) flags |= 0x02;
                body.WriteByte(flags);
                body.WriteByte((byte)(keepAlivePeriod >> 8));
                body.WriteByte((byte)keepAlivePeriod);
                WriteString(body, clientId ?? "");
                if (willFlag)
                {
                    WriteString(body, willTopic ?? "");
                    WriteBytes(body, Encoding.UTF8.GetBytes(willMessage ?? ""));
                }
                if (username != null) WriteString(body, username);
                if (password != null) WriteString(body, password);
                WritePacket(s, 0x10, body.ToArray());

                // CONNACK
                Packet connack = ReadPacket(s);
                if (connack == null || (connack.Header >> 4) != 2 || connack.Body.Length < 2)
                    throw new IOException("No CONNACK received from the broker");
                byte returnCode = connack.Body[1];
                if (returnCode != MqttMsgConnack.CONN_ACCEPTED)
                {
                    s.Close();
                    tcp.Close();
                    return returnCode;
                }

                s.ReadTimeout = System.Threading.Timeout.Infinite;
                lock (stateLock)
                {
                    tcpClient = tcp;
                    stream = s;
                    keepAlivePeriodMs = keepAlivePeriod * 1000;
                    lastSent = DateTime.Now;
                    pingSent = DateTime.MaxValue;
                    IsConnected = true;
                    receiveThread = new Thread(ReceiveLoop) { Name = "M2Mqtt receive", IsBackground = true };
                    receiveThread.Start(s);
                    if (keepAlivePeriodMs > 0)
                        keepAliveTimer = new Timer(KeepAlive, s, 1000, 1000);
                }
                return returnCode;
            }
            catch (Exception)
            {
                tcp.Close();
                throw;
            }
        }

        /// <summary>Sends DISCONNECT and closes the connection (the will is not published).</summary>
        public void Disconnect()
        {
            try
            {
                Send(0xE0, new byte[0]);
            }
            catch (Exception)
            {
                // the connection is closed below anyway
            }
            CloseConnection(true);
        }

        /// <summary>
        /// Publishes a message with QoS 0 or 1 and returns its message id. While not connected the message
        /// is dropped.
        /// </summary>
        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            if (qosLevel > MqttMsgBase.QOS_LEVEL_AT_LEAST_ONCE)
                throw new ArgumentException("Only QoS 0 and 1 are supported for publishing", nameof(qosLevel));
            ushort messageId = NextMessageId();
            var body = new MemoryStream();
            WriteString(body, topic);
            if (qosLevel > 0)
            {
                body.WriteByte((byte)(messageId >> 8));
                body.WriteByte((byte)messageId);
            }
            if (message != null) body.Write(message, 0, message.Length);
            byte header = (byte)(0x30 | (qosLevel << 1) | (retain ? 1 : 0));
            if (IsConnected)
            {
                try
                {
                    // QoS 1: the broker's PUBACK is read by the receive loop; with a clean session there is
                    // nothing to send again after a reconnect.
                    Send(header, body.ToArray());
                }
                catch (Exception)
                {
                    CloseConnection(true);
                }
            }
            return messageId;
        }

        #region connection

        private ushort NextMessageId()
        {
            lock (stateLock)
            {
                messageIdCounter++;
                if (messageIdCounter == 0) messageIdCounter = 1;
                return messageIdCounter;
            }
        }

        private void Send(byte header, byte[] body)
        {
            Stream s = stream;
            if (s == null || !IsConnected) throw new IOException("Not connected");
            lock (sendLock)
            {
                WritePacket(s, header, body);
                lastSent = DateTime.Now;
            }
        }

        /// <summary>Closes the connection; raises ConnectionClosed if it was established.</summary>
        private void CloseConnection(bool raiseEvent)
        {
            bool wasConnected;
            lock (stateLock)
            {
                wasConnected = IsConnected;
                IsConnected = false;
                keepAliveTimer?.Dispose();
                keepAliveTimer = null;
                try { stream?.Close(); } catch (Exception) { }
                try { tcpClient?.Close(); } catch (Exception) { }
                stream = null;
                tcpClient = null;
            }
            if (wasConnected && raiseEvent)
                ConnectionClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Sends PINGREQ when nothing was sent for a keep-alive period; closes when no PINGRESP came within one.</summary>
        private void KeepAlive(object state)
        {
            if (!IsConnected || stream != state) return;
            DateTime now = DateTime.Now;
            if (pingSent != DateTime.MaxValue && (now - pingSent).TotalMilliseconds > keepAlivePeriodMs)
            {
                CloseConnection(true);
                return;
            }
            if ((now - lastSent).TotalMilliseconds >= keepAlivePeriodMs && pingSent == DateTime.MaxValue)
            {
                try
                {
                    pingSent = now;
                    Send(0xC0, new byte[0]);
                }
                catch (Exception)
                {
                    CloseConnection(true);
                }
            }
        }

        private void ReceiveLoop(object state)
        {
            Stream s = (Stream)state;
            try
            {
                while (true)
                {
                    Packet packet = ReadPacket(s);
                    if (packet == null) break;
                    switch (packet.Header >> 4)
                    {
                        case 3: // PUBLISH
                            OnPublish(packet);
                            break;
                        case 6: // PUBREL (QoS 2 receive)
                            if (packet.Body.Length >= 2) Send(0x70, new byte[] { packet.Body[0], packet.Body[1] });
                            break;
                        case 13: // PINGRESP
                            pingSent = DateTime.MaxValue;
                            break;
                        default: // PUBACK: nothing to do
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // connection broken or closed
            }
            if (stream == s) CloseConnection(true);
        }

        private void OnPublish(Packet packet)
        {
            byte qos = (byte)((packet.Header >> 1) & 0x03);
            // the topic (length-prefixed) is skipped
            int pos = 2 + ((packet.Body[0] << 8) | packet.Body[1]);
            byte idHigh = 0, idLow = 0;
            if (qos > 0)
            {
                idHigh = packet.Body[pos];
                idLow = packet.Body[pos + 1];
                pos += 2;
            }
            byte[] message = new byte[packet.Body.Length - pos];
            Array.Copy(packet.Body, pos, message, 0, message.Length);

            if (qos == 1) Send(0x40, new byte[] { idHigh, idLow });      // PUBACK
            else if (qos == 2) Send(0x50, new byte[] { idHigh, idLow }); // PUBREC

            MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(message));
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // The CA certificate given to the constructor is a trust anchor of its own: a chain that ends
            // in it is accepted even when the system store does not know it.
            if (caCert != null && certificate != null && (errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                try
                {
                    var ca = new X509Certificate2(caCert);
                    var ownChain = new X509Chain();
                    ownChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    ownChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    ownChain.ChainPolicy.ExtraStore.Add(ca);
                    if (ownChain.Build(new X509Certificate2(certificate)))
                    {
                        X509ChainElement root = ownChain.ChainElements[ownChain.ChainElements.Count - 1];
                        if (root.Certificate.Thumbprint == ca.Thumbprint)
                        {
                            errors &= ~SslPolicyErrors.RemoteCertificateChainErrors;
                            chain = ownChain;
                        }
                    }
                }
                catch (Exception)
                {
                    // keep the errors as reported
                }
            }
            if (userCertificateValidationCallback != null)
                return userCertificateValidationCallback(sender, certificate, chain, errors);
            return errors == SslPolicyErrors.None;
        }

        #endregion

        #region packets

        private class Packet
        {
            public byte Header;
            public byte[] Body;
        }

        private static void WriteString(Stream s, string value)
        {
            WriteBytes(s, Encoding.UTF8.GetBytes(value));
        }

        private static void WriteBytes(Stream s, byte[] value)
        {
            s.WriteByte((byte)(value.Length >> 8));
            s.WriteByte((byte)value.Length);
            s.Write(value, 0, value.Length);
        }

        private static void WritePacket(Stream s, byte header, byte[] body)
        {
            var packet = new MemoryStream();
            packet.WriteByte(header);
            int length = body.Length;
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                if (length > 0) digit |= 0x80;
                packet.WriteByte(digit);
            } while (length > 0);
            packet.Write(body, 0, body.Length);
            byte[] bytes = packet.ToArray();
            s.Write(bytes, 0, bytes.Length);
            s.Flush();
        }

        /// <summary>Reads one packet; null when the connection was closed.</summary>
        private static Packet ReadPacket(Stream s)
        {
            int header = s.ReadByte();
            if (header < 0) return null;
            int length = 0, multiplier = 1, digit;
            do
            {
                digit = s.ReadByte();
                if (digit < 0) return null;
                length += (digit & 0x7F) * multiplier;
                multiplier *= 128;
            } while ((digit & 0x80) != 0 && multiplier <= 128 * 128 * 128);
            byte[] body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = s.Read(body, read, length - read);
                if (n <= 0) return null;
                read += n;
            }
            return new Packet { Header = (byte)header, Body = body };
        }

        #endregion
    }
}
