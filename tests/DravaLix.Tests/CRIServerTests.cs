/*
 * Tests the program's CRI line server over real loopback TCP connections. Each test runs its body
 * inside WithServer, which writes a CRIServer setting, adds one Cartesian robot, starts the server
 * and waits for its Started event. Afterwards it stops the server and removes the event handlers
 * and robots. LineClient is a bare client that sends one newline-terminated line and reads back
 * one reply line. The tests cover the control role of the first client, the client cap, the
 * listening address and a remote connection, and the disconnect event.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using BELBEFEN;
using DataTypes;
using Hardware;
using Kinematic;
using Xunit;

namespace DravaLix.Tests
{
    public class CRIServerTests
    {
        /// <summary>
        /// Starts the program's CRI server on 127.0.0.1 (its port 3920, the address from the settings file
        /// read at the start) with a Cartesian robot as the active one; stops both and waits until the
        /// listener is closed.
        /// </summary>
        static void WithServer(Action<RobotMaster> body)
        {
            string root = TestEnvironment.Prepare();
            // The address is written before App.Prepare so that it is already in the settings file
            // when the file is read at the start.
            TestEnvironment.WriteSetting(new XElement("CRIServer", new XAttribute("IPAddress", "127.0.0.1")));
            App.Prepare(Path.Combine(root, "bin", "Debug"));
            Assert.True(KinematicsManager.Instance.AddRobot("Robot", "Cartesian"));
            // Index 0 is the robot just added, and it is what GetActiveRobot hands to the body.
            Blackboard.Instance.ActiveRobot = 0;
            var started = new ManualResetEventSlim();
            var stopped = new ManualResetEventSlim();
            // The handlers are kept in locals so that the same delegate instances can be removed
            // in the finally block. The manager is a singleton that outlives the test.
            ChangedHandler onStarted = () => started.Set(), onStopped = () => stopped.Set();
            CRIServerManager.Instance.Started += onStarted;
            CRIServerManager.Instance.Stopped += onStopped;
            try
            {
                CRIServerManager.Instance.Start();
                // The body only runs once Started has fired, so its clients do not try to connect
                // before the listener exists.
                Assert.True(started.Wait(5000), "server started");
                body(KinematicsManager.Instance.GetActiveRobot());
            }
            finally
            {
                CRIServerManager.Instance.Stop();
                // The result of this wait is not asserted, so teardown goes on even if Stopped
                // does not arrive within 5 s.
                stopped.Wait(5000);
                CRIServerManager.Instance.Started -= onStarted;
                CRIServerManager.Instance.Stopped -= onStopped;
                // Clears this test's robot so the next test's AddRobot starts from the same state.
                KinematicsManager.Instance.Reset();
            }
        }

        /// <summary>A plain client speaking the line protocol.</summary>
        class LineClient : IDisposable
        {
            public readonly TcpClient Tcp = new TcpClient();
            readonly StreamReader reader;
            readonly StreamWriter writer;

            public LineClient()
            {
                Tcp.Connect(IPAddress.Loopback, CRIServerManager.Port);
                // With a 5 s receive timeout, a reply that never comes makes ReadLine throw
                // instead of blocking the test forever.
                Tcp.ReceiveTimeout = 5000;
                // UTF8Encoding(false) writes no byte-order mark, so the server's first line starts
                // with the command. NewLine "\n" plus AutoFlush sends each WriteLine at once as
                // one protocol line.
                reader = new StreamReader(Tcp.GetStream(), new UTF8Encoding(false));
                writer = new StreamWriter(Tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            }

            public string Send(string line)
            {
                writer.WriteLine(line);
                // Assumes exactly one reply line per command. It returns null if the server has
                // closed the connection.
                return reader.ReadLine();
            }

            public string ReadLine()
            {
                // Reads without sending anything. A null result means the server closed the
                // connection.
                return reader.ReadLine();
            }

            public void Dispose()
            {
                Tcp.Close();
            }
        }

        [Fact]
        public void FirstClientIsActiveSecondOnlyQueriesAndUnknownCommandsAreErrors()
        {
            WithServer(robot =>
            {
                using (var first = new LineClient())
                using (var second = new LineClient())
                {
                    // The first client to connect is the active one ("OK 1"); the second is not
                    // ("OK 0").
                    Assert.Equal("OK 1", first.Send("CONTROL Get"));
                    Assert.Equal("OK 0", second.Send("CONTROL Get"));
                    // A client that is not active may not set variables but may still query, as
                    // the next line shows.
                    Assert.Equal("ERROR NotActive", second.Send("VAR SetVariableSingle x 1"));
                    Assert.StartsWith("OK ", second.Send("CMD GetOverride"));
                    Assert.StartsWith("ERROR UnknownCommand", first.Send("JUMP Now"));
                    Assert.Equal("OK", first.Send("VAR SetVariableSingle x 2"));
                }
            });
        }

        [Fact]
        public void ASixthClientIsTurnedAway()
        {
            WithServer(robot =>
            {
                // The array has one slot beyond the cap. Slots stay null if a constructor throws,
                // hence the ?. in the finally block.
                var clients = new LineClient[CRIServerManager.MaxClientCount + 1];
                try
                {
                    for (int i = 0; i < CRIServerManager.MaxClientCount; i++)
                    {
                        clients[i] = new LineClient();
                        // Each client completes a round trip, so the server has registered it
                        // before the next one connects.
                        Assert.StartsWith("OK", clients[i].Send("CONTROL Get"));
                    }
                    clients[CRIServerManager.MaxClientCount] = new LineClient();
                    // The extra client's TCP connect succeeds, but the server closes it without a
                    // reply, so ReadLine sees end of stream and returns null.
                    Assert.Null(clients[CRIServerManager.MaxClientCount].ReadLine());
                }
                finally
                {
                    foreach (LineClient client in clients)
                        client?.Dispose();
                }
            });
        }

        [Fact]
        public void ServerListensOnTheSettingsAddressAndTheRemoteConnectSetsAVariable()
        {
            WithServer(robot =>
            {
                // The endpoint is loopback on Port, matching the IPAddress that WithServer wrote
                // to the settings.
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, CRIServerManager.Port), CRIServerManager.Instance.ServerEndPoint);
                try
                {
                    // The robot's own remote hardware interface acts as a client here. The
                    // SetVariableSingle it sends ends up in the robot's Memory.
                    robot.ConnectToHardwareRemote();
                    Assert.True(robot.IsRemoteController());
                    Assert.True(robot.HardwareInterfaceRemote.SendCommand("VAR SetVariableSingle height 12.5"));
                    Assert.Equal(12.5, robot.Memory.GetNumber("height"));
                }
                finally
                {
                    // Disconnects inside the body so the connection is gone before WithServer
                    // stops the server.
                    robot.DisconnectFromHardware();
                }
            });
        }

        [Fact]
        public void ClosingTheSocketRaisesDisconnected()
        {
            WithServer(robot =>
            {
                var disconnected = new ManualResetEventSlim();
                InterfaceCRIServer.CRIServerChangedHandler onDisconnected = server => disconnected.Set();
                CRIServerManager.Instance.ClientDisconnected += onDisconnected;
                try
                {
                    using (var client = new LineClient())
                    {
                        Assert.Equal("OK 1", client.Send("CONTROL Get"));
                        Assert.Equal(1, CRIServerManager.Instance.ConnectionCount);
                    }
                    // Leaving the using block closes the socket. The server notices this
                    // asynchronously, so the test waits for the event before checking that the
                    // count is 0.
                    Assert.True(disconnected.Wait(5000));
                    Assert.Equal(0, CRIServerManager.Instance.ConnectionCount);
                }
                finally
                {
                    CRIServerManager.Instance.ClientDisconnected -= onDisconnected;
                }
            });
        }
    }
}
