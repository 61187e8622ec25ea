/*
 * Exercises the cloud MQTT link against a real mosquitto broker with a TLS listener and password
 * login, reached through a TCP relay that the test controls. Start writes a CloudBroker setting
 * pointing at the relay port, sets the singleton client's names, credentials and id, and switches
 * MqttEnabled off and on to apply them; Stop resets the singleton and the robots. Broker runs
 * mosquitto on its own free port and forwards every connection made to RelayPort. It also starts
 * mosquitto_sub processes whose output lines fill queues that the tests poll with Wait. The tests
 * cover the retained Basics and status messages, the sequence of lost connection, reconnect and
 * disconnect, and credential handling.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using DataTypes;
using DravaLix.PkgCloud;
using Kinematic;
using log4net.Core;
using Xunit;

namespace DravaLix.Tests
{
    public class CloudTests
    {
        /// <summary>
        /// These values serve as the login in the broker's password file, the client's credentials
        /// and the topic root.
        /// </summary>
        const string User = "owner", Password = "secret", Id = "tcloud1";
        /// <summary>
        /// Here the topic is user/owner/robot/tcloud1.
        /// </summary>
        const string Topic = "user/" + User + "/robot/" + Id;

        // The link makes its client object once, at its first connect, with the broker the settings file names
        // then: every test's broker is reached through a relay on this one port.
        static readonly int RelayPort = FreePort();

        [Fact]
        public void LinkPublishesTheRetainedBasicsAndTheStatus()
        {
            using (var broker = new Broker())
            {
                try
                {
                    Start(Password);
                    Assert.True(Wait(() => CloudSingleton.Instance.Client.IsConnected, 5000), "not connected");
                    // The subscription is made after connecting. Retained messages published
                    // earlier are still delivered, with a retain flag of 1 as the first field of
                    // the line.
                    var lines = broker.Subscribe(Topic + "/#");

                    // The CurrentCommand status must arrive with retain flag 0, that is, live
                    // after the subscription. All received lines form the failure message.
                    Assert.True(Wait(() => lines.Any(l => l.StartsWith("0 " + Topic + "/Status/CurrentCommand Cmd 0 of ")), 8000),
                        string.Join("\n", lines));
                    foreach (string basic in new[] { "RobotName Arm 1", "RobotOwner Lab", "ConnectionStatus Connected", "Type Cartesian",
                                                     "SWVersion " + App.SWNameShort + " " + App.SWVersion })
                        Assert.Contains("1 " + Topic + "/Basics/" + basic, lines);
                    // ModuleCount and DeviceID carry values that the test does not fix, so only
                    // their prefixes are checked.
                    Assert.Contains(lines, l => l.StartsWith("1 " + Topic + "/Basics/ModuleCount R="));
                    Assert.Contains(lines, l => l.StartsWith("1 " + Topic + "/Basics/DeviceID "));
                }
                finally
                {
                    Stop();
                }
            }
        }

        [Fact]
        public void WillTellsOfADroppedLinkAndAStopSaysDisconnected()
        {
            using (var broker = new Broker())
            {
                try
                {
                    Start(Password);
                    Assert.True(Wait(() => CloudSingleton.Instance.Client.IsConnected, 5000), "not connected");
                    var lines = broker.Subscribe(Topic + "/Basics/ConnectionStatus");
                    Assert.True(Wait(() => lines.Contains("1 " + Topic + "/Basics/ConnectionStatus Connected"), 5000));

                    // Closing the relayed sockets drops the link without an MQTT disconnect. The
                    // broker then publishes LostConnection on ConnectionStatus.
                    broker.CutLink();
                    Assert.True(Wait(() => lines.Any(l => l.EndsWith("ConnectionStatus LostConnection")), 5000), string.Join("\n", lines));
                    // The relay keeps accepting, so the link comes back and publishes Connected
                    // again. Last() checks the most recent line.
                    Assert.True(Wait(() => lines.Last().EndsWith("ConnectionStatus Connected"), 8000), "no reconnect");

                    // Switching the link off must leave Disconnected as the last status. The sleep
                    // and recheck make sure no later message replaces it.
                    CloudSingleton.Instance.MqttEnabled = false;
                    Assert.True(Wait(() => lines.Last().EndsWith("ConnectionStatus Disconnected"), 5000), string.Join("\n", lines));
                    Thread.Sleep(500);
                    Assert.EndsWith("ConnectionStatus Disconnected", lines.Last());
                }
                finally
                {
                    Stop();
                }
            }
        }

        [Fact]
        public void LinkStaysOffWithoutCredentialsAndReportsARefusedLogin()
        {
            var errors = new ConcurrentQueue<string>();
            Log.EventAddedHandler collect = e => { if (e.Level == Level.Error) errors.Enqueue(e.RenderedMessage); };
            using (var broker = new Broker())
            {
                try
                {
                    TestEnvironment.Prepare();
                    CloudSingleton.Instance.MqttEnabled = true;
                    // With no credentials set after Prepare, enabling does not take effect and the
                    // flag reads back false.
                    Assert.False(CloudSingleton.Instance.MqttEnabled);

                    Log.Instance.EventAdded += collect;
                    Start("wrong");
                    // With the wrong password the broker refuses the login. The logged error is
                    // the ConnectionRefused text with code "5", the MQTT 3.1.1 CONNACK code for
                    // "not authorized".
                    Assert.True(Wait(() => errors.Contains(App.LoadString("MqttClient_ConnectionRefused", "5")), 5000), string.Join("\n", errors));
                    Assert.False(CloudSingleton.Instance.Client.IsConnected);
                    // The link stays enabled even though it is not connected.
                    Assert.True(CloudSingleton.Instance.MqttEnabled);
                }
                finally
                {
                    Log.Instance.EventAdded -= collect;
                    Stop();
                }
            }
        }

        /// <summary>
        /// Names the test's broker in the settings file and switches the link on as the Apply of the cloud page
        /// does, for a robot added as a project adds it.
        /// </summary>
        static void Start(string password)
        {
            TestEnvironment.Prepare();
            Assert.True(KinematicsManager.Instance.AddRobot("Robot", "Cartesian"));
            Blackboard.Instance.ActiveRobot = 0;
            // The host is "localhost" to match the server certificate's subjectAltName. The CA
            // file is the one the Broker created in Dir.
            TestEnvironment.WriteSetting(new XElement("CloudBroker", new XAttribute("Host", "localhost"), new XAttribute("Port", RelayPort),
                                                      new XAttribute("CACertificate", Path.Combine(Broker.Dir, "ca.crt"))));
            MqttClient client = CloudSingleton.Instance.Client;
            client.RobotName = "Arm 1";
            client.RobotOwner = "Lab";
            // Switching off before the changes and on again after them applies the new credentials
            // and client id on the next enable.
            CloudSingleton.Instance.MqttEnabled = false;
            client.SetCredentials(User, password);
            client.ClientId = Id;
            CloudSingleton.Instance.MqttEnabled = true;
        }

        static void Stop()
        {
            CloudSingleton.Instance.Reset();
            KinematicsManager.Instance.Reset();
        }

        static bool Wait(Func<bool> condition, int ms)
        {
            // Polls every 50 ms and checks the condition at least once. It returns false once more
            // than ms have passed; with 5000 that is roughly 100 checks.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free port, which is read back before the
            // listener is stopped.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Debian's mosquitto on loopback with a password file and a TLS listener (a test CA and server
        /// certificate, made once: the link reads its CA file once), reached through a relay whose connections
        /// the test can cut.
        /// </summary>
        sealed class Broker : IDisposable
        {
            /// <summary>
            /// Static, so the directory, and with it the certificates and password file, is shared
            /// by every Broker in the test run.
            /// </summary>
            public static readonly string Dir = Path.Combine(Path.GetTempPath(), "DravaLixCloud-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Each broker gets its own mosquitto port, while the relay keeps the fixed RelayPort.
            /// </summary>
            readonly int port = FreePort();
            readonly Process broker;
            readonly List<Process> subscribers = new List<Process>();
            readonly List<TcpClient> relayed = new List<TcpClient>();
            readonly TcpListener relay = new TcpListener(IPAddress.Loopback, RelayPort);

            public Broker()
            {
                // The certificates and password file are generated only by the first Broker, when
                // Dir does not exist yet.
                if (!Directory.Exists(Dir))
                {
                    Directory.CreateDirectory(Dir);
                    // The subjectAltName extension lets the server certificate pass the TLS host
                    // check for both localhost and 127.0.0.1.
                    File.WriteAllText(Path.Combine(Dir, "ext"), "subjectAltName=DNS:localhost,IP:127.0.0.1\n");
                    Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=TestCA -keyout ca.key -out ca.crt");
                    Run("openssl", "req -newkey rsa:2048 -nodes -subj /CN=localhost -keyout server.key -out server.csr");
                    Run("openssl", "x509 -req -days 2 -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -extfile ext -out server.crt");
                    Run("mosquitto_passwd", "-b -c passwd " + User + " " + Password);
                }
                // The config is rewritten on every construction because the listener port differs
                // each time. Anonymous logins are refused, so only the password file's user gets
                // in.
                File.WriteAllText(Path.Combine(Dir, "mosquitto.conf"), "user root\nlistener " + port + " 127.0.0.1\n" +
                    "cafile ca.crt\ncertfile server.crt\nkeyfile server.key\ntls_version tlsv1.2\n" +
                    "allow_anonymous false\npassword_file passwd\n");
                broker = Process.Start(Info("mosquitto", "-c mosquitto.conf"));
                try
                {
                    // Polls plain TCP connects until mosquitto accepts, for up to 5 s.
                    Assert.True(Wait(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 5000),
                        "mosquitto did not start");
                    // ReuseAddress lets the next Broker bind RelayPort again while sockets from
                    // the previous one may still be closing.
                    relay.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    relay.Start();
                    relay.BeginAcceptTcpClient(Accept, null);
                }
                catch
                {
                    // A constructor that throws never reaches the using block's Dispose, so the
                    // started processes are ended here before rethrowing.
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Lines "retain topic payload" of every message a mosquitto_sub receives.
            /// </summary>
            public ConcurrentQueue<string> Subscribe(string topic)
            {
                var lines = new ConcurrentQueue<string>();
                // The -F "%r %t %p" format prints the retain flag, the topic and the payload of
                // each message, separated by spaces.
                Process sub = Process.Start(Info("mosquitto_sub", "-h localhost -p " + port + " --cafile ca.crt -u " + User + " -P " + Password +
                                                                  " -F \"%r %t %p\" -t " + topic));
                // A null Data marks the end of the process output and is not queued.
                sub.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Enqueue(e.Data); };
                sub.BeginOutputReadLine();
                subscribers.Add(sub);
                return lines;
            }

            public void CutLink()
            {
                // Locked because Accept adds sockets from a callback thread.
                lock (relayed)
                    foreach (TcpClient c in relayed)
                        c.Close();
            }

            void Accept(IAsyncResult ar)
            {
                try
                {
                    // Each accepted connection gets a new connection to mosquitto, and bytes are
                    // piped in both directions.
                    TcpClient from = relay.EndAcceptTcpClient(ar);
                    var to = new TcpClient("127.0.0.1", port);
                    lock (relayed)
                        relayed.AddRange(new[] { from, to });
                    Pipe(from, to);
                    Pipe(to, from);
                    // Accepting is armed again, so a reconnect after CutLink is relayed too.
                    relay.BeginAcceptTcpClient(Accept, null);
                }
                catch (Exception)
                {
                    // relay stopped
                }
            }

            static void Pipe(TcpClient from, TcpClient to)
            {
                // When either copy ends, whether from a close or an error, both sockets are
                // closed, so cutting one side ends the other as well.
                from.GetStream().CopyToAsync(to.GetStream()).ContinueWith(t => { from.Close(); to.Close(); });
            }

            static ProcessStartInfo Info(string file, string args)
            {
                // UseShellExecute must be false for the redirects. Dir as the working directory
                // makes the relative file names in the arguments resolve.
                return new ProcessStartInfo(file, args) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            }

            static void Run(string file, string args)
            {
                using (Process p = Process.Start(Info(file, args)))
                {
                    // Both streams are drained so the tool cannot block on a full pipe before it
                    // exits within the 20 s limit.
                    p.StandardError.ReadToEndAsync();
                    p.StandardOutput.ReadToEndAsync();
                    Assert.True(p.WaitForExit(20000) && p.ExitCode == 0, file + " " + args);
                }
            }

            public void Dispose()
            {
                // The relay stops first so no new connection is forwarded; then open links are cut
                // and the processes ended.
                relay.Stop();
                CutLink();
                foreach (Process p in subscribers.Concat(new[] { broker }))
                {
                    try
                    {
                        // Kill throws if the process has already exited, which the catch absorbs.
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                    catch (Exception)
                    {
                        // already ended
                    }
                    p.Dispose();
                }
            }
        }
    }
}
