/*
 * Exercises the robot hardware links end to end over loopback. UDP, TCP and HTTP peers run on
 * background threads, and FakeCanModules is installed as HardwareInterface.instance so that the
 * CAN frames of a robot reach it and are answered. Most tests first call TestEnvironment.Prepare
 * and then add a robot through the KinematicsManager singleton. They drive the robot and poll with
 * TestEnvironment.WaitFor. In finally they reset KinematicsManager, the jog values on Blackboard
 * and the shared interface, so that no state leaks into the next test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using DataTypes;
using DravaLix.PkgHardware.Camera;
using DravaLix.PkgHardware.ExternalDIO;
using Hardware;
using Kinematic;
using Xunit;

namespace DravaLix.Tests
{
    public class HardwareTests
    {
        /// <summary>
        /// Writes Data/Robots/type/type.xml, a Slider on the given bus, and adds it as the program does.
        /// </summary>
        static RobotMaster AddRobot(string type, string bus)
        {
            TestEnvironment.Prepare();
            string dir = Path.Combine(Blackboard.Instance.DataDirectory, "Robots", type);
            Directory.CreateDirectory(dir);
            // Four joints get the IDs 16, 32, 48 and 64 (16 * i + 16), each with limits of ±1000
            // and a gear scale of 1000.
            string joints = string.Concat(Enumerable.Range(0, 4).Select(i => "<Joint" + i + " ID=\"" + (16 * i + 16) +
                "\" Min=\"-1000\" Max=\"1000\" GearScale=\"1000\" GearZero=\"0\" GearPlay=\"0\" GearPlayInc=\"0\" CurrentScale=\"1\" CurrentZero=\"0\"/>"));
            File.WriteAllText(Path.Combine(dir, type + ".xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><Robot><Kinematic Type=\"Slider\"/>" + bus + "<Joints NrOfJoints=\"4\"/>" + joints + "</Robot>");
            // The robot is added by name, and the newest robot has the last index, which the
            // return statement relies on.
            Assert.True(KinematicsManager.Instance.AddRobot(type, type));
            return KinematicsManager.Instance.Robot(KinematicsManager.Instance.CountRobots - 1);
        }

        /// <summary>
        /// The WISE-4000 as SensorManager.CreateExtDIO starts it (SensorManager itself names the WPF-typed Camera3D).
        /// </summary>
        static ExternalDIO_WISE4000 StartWise(string address)
        {
            TestEnvironment.Prepare();
            // Output channels start at 8 and input channels at 16, so robot channel 8 + n is
            // module output n and 16 + n is module input n.
            var dio = new ExternalDIO_WISE4000(8, 16, address, "admin", "secret");
            dio.Start();
            return dio;
        }

        /// <summary>
        /// A WISE-4000 on loopback: inputs 1 0 1 0, outputs 0 1 0 0; keeps the bodies posted to it.
        /// </summary>
        static Thread ServeWise(HttpListener http, int port, List<string> posts, Action onRequest)
        {
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            var serverThread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = http.GetContext();
                        // The callback runs before the request is checked, so it counts every
                        // request, including unauthorized ones.
                        onRequest();
                        string body = "";
                        // Any request without the Basic header for admin:secret gets 401 and an
                        // empty body. Authorized POSTs are recorded under the lock because the
                        // test thread reads posts at the same time. A GET to /di_value/slot_0 gets
                        // the inputs and every other GET gets the outputs.
                        if (ctx.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret")))
                            ctx.Response.StatusCode = 401;
                        else if (ctx.Request.HttpMethod == "POST")
                            lock (posts)
                                posts.Add(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                        else if (ctx.Request.Url.AbsolutePath == "/di_value/slot_0")
                            body = "{\"DIVal\":[{\"Ch\":0,\"Val\":1},{\"Ch\":1,\"Val\":0},{\"Ch\":2,\"Val\":1},{\"Ch\":3,\"Val\":0}]}";
                        else
                            body = "{\"DOVal\":[{\"Ch\":0,\"Val\":0},{\"Ch\":1,\"Val\":1},{\"Ch\":2,\"Val\":0},{\"Ch\":3,\"Val\":0}]}";
                        byte[] b = Encoding.ASCII.GetBytes(body);
                        ctx.Response.OutputStream.Write(b, 0, b.Length);
                        // Closing the response on every path is needed for the client request to
                        // finish.
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            // As a background thread it cannot keep the test process alive if the listener is
            // never closed.
            serverThread.IsBackground = true;
            serverThread.Start();
            return serverThread;
        }

        /// <summary>
        /// CAN joint modules behind the shared link: each answers a set point (command 4) on its ID + 1, with
        /// error 4 (motor not enabled) and its held position until command 1/9 enables it; enabled it takes
        /// the set point as its position. Managed counts the module commands (1/x) by ID and x; DIn is the
        /// input byte of the answers (8: zero contact); AfterOffset keeps the set points (counts) a module
        /// was sent after its set-offset frame (1/8). The module with the ID Faulty answers error 16 (position
        /// lag) while enabled.
        /// </summary>
        internal class FakeCanModules : HardwareInterface
        {
            /// <summary>
            /// A single enable flag is shared by all module IDs, so enabling through any module
            /// enables them all.
            /// </summary>
            bool m_Enabled;
            /// <summary>
            /// Positions in counts, indexed by CAN ID, start at 0 and only change while the modules
            /// are enabled.
            /// </summary>
            readonly int[] m_Counts = new int[2048];
            /// <summary>
            /// Indexed as [CAN ID, command], which covers IDs 0..2047 and command bytes 0..63. A
            /// larger command byte would throw here.
            /// </summary>
            public readonly int[,] Managed = new int[2048, 64];
            public byte DIn;
            public int Faulty = -1;
            public readonly List<int> AfterOffset = new List<int>();

            public override void Connect() { connected = true; }

            public override void Disconnect() { connected = false; }

            public override void WriteCAN(int id, byte[] data, int nrOfBytes, bool waitForAnswer)
            {
                // Frames with first byte 1 are module commands, and the second byte selects which
                // one.
                if (data[0] == 1)
                    lock (Managed)
                        Managed[id, data[1]]++;
                // Command 9 enables and command 10 disables. Other commands leave the flag as it
                // is.
                if (data[0] == 1 && (data[1] == 9 || data[1] == 10))
                    m_Enabled = data[1] == 9;
                // Only set-point frames (first byte 4) are answered.
                if (data[0] != 4)
                    return;
                lock (Managed)
                    if (Managed[id, 8] > 0)
                        AfterOffset.Add(data[2] * 256 + data[3]);
                if (m_Enabled)
                    m_Counts[id] = data[2] * 256 + data[3];
                // The answer goes to ID + 1 in the shared message buffer, so module 16 answers on
                // 17. Byte 0 is 4 while disabled, 16 for the Faulty ID while enabled, and 0
                // otherwise. Bytes 2 and 3 hold the current counts and byte 7 holds DIn.
                lock (msgBuffer)
                    msgBuffer[id + 1] = new CanMessage { id = id + 1, length = 8, time = DateTime.Now.Ticks,
                        data = new byte[] { (byte)(!m_Enabled ? 4 : id == Faulty ? 16 : 0), 127, (byte)(m_Counts[id] / 256), (byte)(m_Counts[id] % 256), 0, 0, 0, DIn } };
            }
        }

        static CameraSolutionBinPicking BinPickingCamera(int port)
        {
            var doc = new XmlDocument();
            // Builds the camera from an XML element pointing at loopback and the given port.
            doc.LoadXml("<HwCamera Type=\"SolutionBinPicking\" Name=\"Bin\" Active=\"true\" IP=\"127.0.0.1\" Port=\"" + port + "\"/>");
            return new CameraSolutionBinPicking(doc.DocumentElement);
        }

        /// <summary>
        /// Binds to port 0 so the system picks a free port, then stops the listener. The returned
        /// port has no listener, so a connect to it is refused, or another listener can take it.
        /// </summary>
        static int ClosedPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void EthMotionControlRobotSendsItsJointsOverUdpUntilTheSendFails()
        {
            // The peer binds loopback port 28040, where this test expects the robot's joint
            // packets to arrive. A 3 s timeout makes Receive throw instead of hanging when nothing
            // is sent.
            var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 28040));
            peer.Client.ReceiveTimeout = 3000;
            try
            {
                RobotMaster robot = AddRobot("EthMotionTest", "<BusConfiguration Protocol=\"EthMotionControl\"/><RemoteConfiguration IP=\"127.0.0.1\" CycleTimeMS=\"20\"/>");
                Assert.IsType<HardwareProtocolEthMotionControl>(robot.HardwareInterfaceDirect);
                robot.ConnectToHardwareDirect();
                Assert.True(robot.IsConnected);

                IPEndPoint from = null;
                string[] first = Encoding.ASCII.GetString(peer.Receive(ref from)).Split(' ');
                string[] next = Encoding.ASCII.GetString(peer.Receive(ref from)).Split(' ');
                // A packet is space-separated: the start word, a counter, the word JointValues,
                // four joint values and the end word with its newline.
                Assert.Equal(new[] { "EthMCStart", "JointValues", "EthMCEND\n" }, new[] { next[0], next[2], next[7] });
                // Two packets in a row must carry consecutive counters, for example 41 then 42.
                Assert.Equal(int.Parse(first[1]) + 1, int.Parse(next[1]));
                for (int i = 0; i < 4; i++)
                    Assert.Equal(robot.RobotState.axis[i], double.Parse(next[3 + i], CultureInfo.InvariantCulture), 3);

                // UDP refuses no connect; once nobody listens, the next send fails and the link counts as lost.
                peer.Close();
                TestEnvironment.WaitFor(() => !robot.IsConnected);
            }
            finally
            {
                // Closing the peer a second time is harmless and makes sure the port is released
                // if an assertion failed.
                peer.Close();
                KinematicsManager.Instance.Reset();
            }
        }

        [Fact]
        public void BinPickingCameraRequestsAndMapsThePartPosition()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var requests = new List<string>();
            var serverThread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Each connection gets one read of up to 64 bytes, is recorded and is
                        // answered with a single fixed line, and is then disposed.
                        using (TcpClient c = server.AcceptTcpClient())
                        {
                            var buf = new byte[64];
                            lock (requests)
                                requests.Add(Encoding.ASCII.GetString(buf, 0, c.GetStream().Read(buf, 0, buf.Length)));
                            byte[] answer = Encoding.ASCII.GetBytes("CRISTART 7 3 x 10 20 30 x 45 5 6\n");
                            c.GetStream().Write(answer, 0, answer.Length);
                        }
                    }
                }
                catch (Exception) { }
            });
            serverThread.IsBackground = true;
            serverThread.Start();
            // The camera is given the port that the system assigned to the server above.
            CameraSolutionBinPicking cam = BinPickingCamera(((IPEndPoint)server.LocalEndpoint).Port);
            try
            {
                TestEnvironment.Prepare();
                cam.Start();
                Vector3 pos = new Vector3(), ori = new Vector3();
                int modelClass = -1;
                // Polls until the camera reports a result (return value 1), because the request
                // and the answer arrive asynchronously.
                TestEnvironment.WaitFor(() => cam.GetTargetPos(ref pos, ref ori, ref modelClass) == 1);

                lock (requests)
                    Assert.Equal("REQUEST", requests[0]);
                // The class is the second field of the answer.
                Assert.Equal(3, modelClass);
                // camera frame: x = -X, y = Y, z = -Z, origin (300, 0, 400)
                Assert.Equal(new double[] { 290, 20, 370, 5, 6, 45 }, new double[] { pos.x, pos.y, pos.z, ori.x, ori.y, ori.z });
            }
            finally
            {
                cam.Stop();
                server.Stop();
                // Join is bounded so a server thread that is still blocked cannot hang the test
                // run.
                serverThread.Join(3000);
            }
        }

        [Fact]
        public void Wise4000ReadsInputsAndWritesOutputsOverHttpUntilStopped()
        {
            // A port with no listener, so the HTTP listener can take it.
            int port = ClosedPort();
            var http = new HttpListener();
            var posts = new List<string>();
            int count = 0;
            Thread serverThread = ServeWise(http, port, posts, () => Interlocked.Increment(ref count));
            ExternalDIO_WISE4000 dio = StartWise("127.0.0.1:" + port);
            try
            {
                // Output 8 + 2 is module channel 2, so the awaited POST must contain channel 2
                // with value 1.
                dio.SetDOut(8 + 2, true);
                TestEnvironment.WaitFor(() => { lock (posts) return posts.Any(p => p.Contains("{\"Ch\":2,\"Val\":1}")); });
                TestEnvironment.WaitFor(() => dio.GetStatus().StartsWith("Connected with"));

                // Robot inputs 16..19 are module channels 0..3 and read 1 0 1 0 as served.
                Assert.Equal(new[] { true, false, true, false }, Enumerable.Range(16, 4).Select(dio.GetDIn));
                // The outputs read back follow what the module reports (0 1 0 0), not the channel
                // 2 just set, because the server never changes its output answer.
                Assert.Equal(new[] { false, true, false, false }, Enumerable.Range(8, 4).Select(dio.GetDOut));

                // After Stop the request count must not grow for 600 ms, which shows that polling
                // has ended.
                dio.Stop();
                int after = count;
                Thread.Sleep(600);
                Assert.Equal(after, count);
            }
            finally
            {
                // Stop is repeated in finally in case an assertion ended the test before the first
                // Stop.
                dio.Stop();
                http.Close();
                serverThread.Join(3000);
            }
        }

        /// <summary>
        /// The Cartesian robot (CAN modules 16, 32, 48), added or opened by open, connected to fake modules while body runs.
        /// </summary>
        internal static void WithCanRobot(Action<RobotMaster, FakeCanModules> body, Func<bool> open = null)
        {
            TestEnvironment.Prepare();
            var modules = new FakeCanModules();
            // Installed before the robot is added so the robot's CAN traffic goes to these
            // modules. It is cleared in finally.
            HardwareInterface.instance = modules;
            try
            {
                // Either adds the Cartesian robot or runs the caller's open step, which must
                // itself add a robot.
                Assert.True(open != null ? open() : KinematicsManager.Instance.AddRobot("Cartesian", "Cartesian"));
                RobotMaster robot = KinematicsManager.Instance.Robot(KinematicsManager.Instance.CountRobots - 1);
                robot.ConnectToHardwareDirect();
                Assert.True(robot.IsConnected);
                body(robot, modules);
            }
            finally
            {
                // Clearing the jog values first keeps a jog from outliving a failed test and
                // moving the next robot.
                Blackboard.Instance.SetJogValuesJoint(new double[9]);
                KinematicsManager.Instance.Reset();
                HardwareInterface.instance = null;
            }
        }

        /// <summary>
        /// enables the motors and jogs the second joint beyond 5 mm
        /// </summary>
        static void EnableAndJogSecondJoint(RobotMaster robot)
        {
            robot.EnableMotor();
            TestEnvironment.WaitFor(() => robot.IsMotionEnabled);
            robot.SetMode(MotionType.Joint);
            robot.SetOverride(100);
            // A jog value of 1 on index 1 moves the second joint in joint mode at 100% override
            // until it passes 5, and then the jog is cleared.
            Blackboard.Instance.SetJogValuesJoint(new double[] { 0, 1, 0, 0, 0, 0, 0, 0, 0 });
            TestEnvironment.WaitFor(() => robot.RobotState.axis[1] > 5);
            Blackboard.Instance.SetJogValuesJoint(new double[9]);
        }

        [Fact]
        public void CanRobotResetAndEnableFromAnotherThreadReachEveryModuleWhileTheCycleSendsSetPoints()
        {
            WithCanRobot((robot, modules) =>
            {
                // Twenty reset and enable pairs in a row, sent while the cycle thread keeps
                // sending set points.
                for (int i = 0; i < 20; i++)
                {
                    robot.ResetError();
                    robot.EnableMotor();
                }
                lock (modules.Managed)
                    foreach (int id in new[] { 16, 32, 48 })
                        Assert.Equal(new[] { 20, 20 }, new[] { modules.Managed[id, 6], modules.Managed[id, 9] });
            });
        }

        [Fact]
        public void CanRobotSendsAnOutputSetBeforeEnableOnceEnabled()
        {
            WithCanRobot((robot, modules) =>
            {
                // The output is set while the motors are still off, and the 200 ms pause lets
                // cycles pass before enabling.
                robot.SetDOut(1, true);
                Thread.Sleep(200);
                robot.EnableMotor();
                // Command 33 reaching module 16 shows that the held output was sent after
                // enabling.
                TestEnvironment.WaitFor(() => { lock (modules.Managed) return modules.Managed[16, 33] > 0; });
            });
        }

        [Fact]
        public void CanRobotCountsAsFullyReferencedAfterReferencingAtTheZeroContactsWhichAreTheJointsZero()
        {
            WithCanRobot((robot, modules) =>
            {
                EnableAndJogSecondJoint(robot);
                // Jogging has moved the joint away, so the robot must not count as referenced yet.
                Assert.False(robot.HardwareInterface.IsFullyReferenced);
                // Bit 3 of the answers' input byte is the zero contact, so every module now
                // reports contact.
                modules.DIn = 8;
                TestEnvironment.WaitFor(() => robot.HardwareInterface.GetZeroContact(2));
                robot.ReferenceAllJoints();
                TestEnvironment.WaitFor(() => robot.HardwareInterface.IsFullyReferenced);
                Thread.Sleep(200);
                // The joints' zero lies at the contact, so after referencing the second joint
                // reads 0.
                Assert.Equal(0, robot.RobotState.axis[1]);
                lock (modules.Managed)
                    Assert.All(modules.AfterOffset, counts => Assert.Equal(0, counts));
            });
        }

        [Fact]
        public void CanRobotFailsReferencingAtOnceWhenTheKinematicRefusesTheStepAtTheMinimum()
        {
            WithCanRobot((robot, modules) =>
            {
                robot.EnableMotor();
                TestEnvironment.WaitFor(() => robot.IsMotionEnabled);
                // Joint 0's minimum is raised to -0.05, which leaves no room for the referencing
                // step, so the kinematic refuses it and referencing must fail with the exact
                // message below.
                robot.kinematic.minMaxValues[0, 0] = -0.05;
                robot.ReferenceSingleJoint(0);
                TestEnvironment.WaitFor(() => robot.ErrorMessage == "Referencing joint 1 failed: no zero contact");
            });
        }

        [Fact]
        public void CanRobotSendsAnOutputThatIsOnAgainAfterResetAndAfterAReconnectWithItsModulesStillEnabledAndThenPublishesAJog()
        {
            WithCanRobot((robot, modules) =>
            {
                robot.EnableMotor();
                TestEnvironment.WaitFor(() => robot.IsMotionEnabled);
                robot.SetDOut(1, true);
                int sent = 0;
                // For a reset and then for a reconnect, the loop waits for a command 33 count
                // above the last one seen. It lets the count settle for 200 ms, records it and
                // then runs the action, so each wait proves that the output was sent again after
                // the previous action.
                foreach (Action again in new Action[] { robot.ResetError, () => { robot.DisconnectFromHardware(); Thread.Sleep(200); robot.ConnectToHardwareDirect(); } })
                {
                    TestEnvironment.WaitFor(() => { lock (modules.Managed) return modules.Managed[16, 33] > sent; });
                    Thread.Sleep(200);
                    lock (modules.Managed) sent = modules.Managed[16, 33];
                    again();
                }
                // After the reconnect the output must be sent once more, even though the modules
                // stayed enabled.
                TestEnvironment.WaitFor(() => { lock (modules.Managed) return modules.Managed[16, 33] > sent; });
                robot.SetMode(MotionType.Joint);
                robot.SetOverride(100);
                Blackboard.Instance.SetJogValuesJoint(new double[] { 0, 1, 0, 0, 0, 0, 0, 0, 0 });
                RobotState pose = new RobotState();
                int nr = KinematicsManager.Instance.CountRobots - 1;
                // The pose is read from the Blackboard at index 2 * nr and must show the jogged
                // second joint beyond 5.
                TestEnvironment.WaitFor(() => { Blackboard.Instance.GetPose(2 * nr, ref pose); return pose.axis[1] > 5; });
            });
        }

        [Fact]
        public void CanRobotHoldsBackAnOutputWhileItsFirstModuleReportsAnErrorAndSendsItOnceAllAreFine()
        {
            WithCanRobot((robot, modules) =>
            {
                // Module 16 answers error 16 while enabled, which the robot must report as
                // position lag.
                modules.Faulty = 16;
                robot.EnableMotor();
                TestEnvironment.WaitFor(() => robot.ErrorMessage.Contains("position lag"));
                robot.SetDOut(1, true);
                Thread.Sleep(300);
                // While the fault stands, no command 33 may reach module 16.
                lock (modules.Managed) Assert.Equal(0, modules.Managed[16, 33]);
                modules.Faulty = -1;
                // Once the fault clears, the held output must be sent.
                TestEnvironment.WaitFor(() => { lock (modules.Managed) return modules.Managed[16, 33] > 0; });
            });
        }

        [Fact]
        public void DinRailModuleOfAnOpenedProjectReachesTheRobotsInputsAndOutputs()
        {
            string projects = Path.Combine(TestEnvironment.Prepare(), "Data", "Projects");
            // Copies the demo project with one DIN rail module enabled, and WithCanRobot opens it
            // instead of adding a robot.
            File.WriteAllText(Path.Combine(projects, "Rail.prj"),
                File.ReadAllText(Path.Combine(projects, "Demo.prj")).Replace("DINRailModules=\"0\"", "DINRailModules=\"1\""));
            WithCanRobot((robot, modules) =>
            {
                robot.EnableMotor();
                TestEnvironment.WaitFor(() => robot.IsMotionEnabled);
                // 0x05 sets bits 0 and 2, so inputs 20 and 22 must turn on and 21 must stay off.
                modules.DIn = 0x05;
                TestEnvironment.WaitFor(() => robot.GetInputPortState(20) && robot.GetInputPortState(22));
                Assert.False(robot.GetInputPortState(21));
                robot.SetDOut(20, true);
                // Output 20 must reach the module at ID 0x70 as command 32.
                TestEnvironment.WaitFor(() => { lock (modules.Managed) return modules.Managed[0x70, 32] > 0; });
            }, () => Scene.ProjectManager.Instance.OpenProject("Rail.prj"));
        }

        [Fact]
        public void CanRobotIsEnabledAndFollowsAJointJog()
        {
            WithCanRobot((robot, modules) =>
            {
                EnableAndJogSecondJoint(robot);
                // the modules' answers follow the set points
                double[] hw = new double[3];
                // Reads the joints from the modules' answers, which follow the set points once
                // enabled, until the second joint is within 0.02 of the robot's state. The first
                // joint was never jogged and stays at 0.
                TestEnvironment.WaitFor(() => { robot.HardwareInterface.GetJoints(ref hw); return Math.Abs(hw[1] - robot.RobotState.axis[1]) < 0.02; });
                Assert.Equal(0, hw[0]);
            });
        }

        [Fact]
        public void Wise4000InputsReachTheRobotAndItsOutputsReachTheModule()
        {
            string data = Path.Combine(TestEnvironment.Prepare(), "Data");
            int port = ClosedPort();
            Directory.CreateDirectory(Path.Combine(data, "MobilePlatforms", "DioPlatform"));
            // The platform file is the Differential one with an HTTP I/O element added on the free
            // port, using output offset 8 and input offset 16.
            File.WriteAllText(Path.Combine(data, "MobilePlatforms", "DioPlatform", "DioPlatform.xml"),
                File.ReadAllText(Path.Combine(data, "MobilePlatforms", "Differential", "Differential.xml")).Replace("</MobilePlatform>",
                "<ExtDIO Type=\"WISE4000\" DOutOffset=\"8\" DInOffset=\"16\" Address=\"127.0.0.1:" + port + "\" User=\"admin\" Password=\"secret\"/></MobilePlatform>"));
            var http = new HttpListener();
            var posts = new List<string>();
            Thread serverThread = ServeWise(http, port, posts, () => { });
            try
            {
                RobotMaster robot = AddRobot("DioTest", "<Platform Type=\"Differential\" Path=\"DioPlatform\" Map=\"Demo.map\"/>");
                // Served inputs 1 0 1 0 appear on robot inputs 16..19, so 16 and 18 are on and 17
                // is off.
                TestEnvironment.WaitFor(() => robot.GetInputPortState(16) && robot.GetInputPortState(18));
                Assert.False(robot.GetInputPortState(17));

                // Output 9 is module channel 1, so the awaited POST contains channel 1 with value
                // 1.
                robot.SetDOut(9, true);
                TestEnvironment.WaitFor(() => { lock (posts) return posts.Any(p => p.Contains("{\"Ch\":1,\"Val\":1}")); });
            }
            finally
            {
                KinematicsManager.Instance.Reset();
                http.Close();
                serverThread.Join(3000);
            }
        }

        [Fact]
        public void CanRobotWithoutPcanAdapterStaysUnconnectedAndDropsItsFrames()
        {
            TestEnvironment.Prepare();
            // as at a program start: the robot's PCAN link becomes the shared link
            HardwareInterface.instance = null;
            try
            {
                Assert.True(KinematicsManager.Instance.AddRobot("Slider", "Slider"));
                RobotMaster robot = KinematicsManager.Instance.Robot(KinematicsManager.Instance.CountRobots - 1);
                HardwareProtocolCAN can = Assert.IsType<HardwareProtocolCAN>(robot.HardwareInterfaceDirect);

                robot.ConnectToHardwareDirect();
                // Without the adapter the connect fails and leaves state and error texts behind.
                Assert.False(robot.IsConnected);
                Assert.Contains("Channel is not initialized", HardwareInterface.Instance.GetState());
                Assert.EndsWith("not connected", can.GetError());

                // Commands on the unconnected link must not throw, and queries must return false.
                can.EnableMotor(true);
                can.ResetError();
                int a = 0, b = 0, c = 0, d = 0, e = 0;
                Assert.False(can.GetWorkingHours(0, ref a, ref b, ref c, ref d, ref e));
                Assert.False(can.GetConfiguration(0, ref a, ref b, ref c, ref d));
                Assert.False(can.GetMotorEnabled());
            }
            finally
            {
                KinematicsManager.Instance.Reset();
            }
        }

        [Fact]
        public void PoKeysRobotCountsItsMotorsAsOffOnceTheyAreSwitchedOff()
        {
            try
            {
                // The Ethernet I/O protocol is selected by the bus configuration.
                RobotMaster robot = AddRobot("PoKeysTest", "<BusConfiguration Protocol=\"PoKeysEth\" IP=\"127.0.0.1\" CycleTimeMS=\"20\"/>");
                HardwareProtocolPoKeysEth pokeys = Assert.IsType<HardwareProtocolPoKeysEth>(robot.HardwareInterfaceDirect);
                // The motor flag follows EnableMotor even though the robot was never connected.
                pokeys.EnableMotor(true);
                Assert.True(pokeys.GetMotorEnabled());
                pokeys.EnableMotor(false);
                Assert.False(pokeys.GetMotorEnabled());
            }
            finally
            {
                KinematicsManager.Instance.Reset();
            }
        }

        // A robot file the protocol cannot read leaves one joint; a bus gripper, attached as
        // ProjectManager.AttachTool does it, still takes the slot after that joint.
        [Theory]
        [InlineData("Smart")]
        [InlineData("Lynxmotion")]
        public void ProtocolWithAnUnreadableRobotFileTakesABusGripperAfterItsOneJoint(string protocol)
        {
            string root = TestEnvironment.Prepare();
            Directory.CreateDirectory(Path.Combine(root, "Data", "Tools"));
            File.WriteAllText(Path.Combine(root, "Data", "Tools", "BusGripper.xml"),
                "<Tool><INTERFACE Protocol=\"Bus\" BusID=\"40\" GearScale=\"1\" GearZero=\"0\"/></Tool>");
            var tool = new ToolOffset();
            string cwd = Environment.CurrentDirectory, fileStandard = "", fileActive = "";
            Vector3 toolPos = new Vector3(), toolOri = new Vector3();
            bool flip = false;
            // The shared interface is saved and restored because Init and InitTool can replace it.
            HardwareInterface shared = HardwareInterface.instance;
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "bin", "Debug"));
                // The tool lookup runs with the current directory at root/bin/Debug, the layout in
                // which the tool file written under root/Data/Tools is expected to be found.
                Environment.CurrentDirectory = Path.Combine(root, "bin", "Debug");
                tool.GetToolInfo("BusGripper.xml", ref fileStandard, ref fileActive, ref toolPos, ref toolOri, ref flip);

                HardwareProtocol hw = HardwareProtocol.Parse(protocol);
                // The robot file does not exist, so the protocol keeps a single joint.
                hw.Init("Fallback", "Slider", Path.Combine(root, "NoSuchRobot.xml"));
                hw.ToolLink = tool;
                hw.InitTool();
                // The gripper takes joint slot 1 with the BusID 40 from the tool file.
                Assert.Equal(40, hw.joints[1].messageID);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                HardwareInterface.instance = shared;
            }
        }

        /// <summary>
        /// The serial line of the servo controllers: keeps the last command line written to it.
        /// </summary>
        class SerialLine : HardwareInterface
        {
            /// <summary>
            /// Holds the ASCII text of the last write, replacing the one before.
            /// </summary>
            public string Sent = "";

            public override void WriteCAN(int id, byte[] data, int nrOfBytes, bool waitForAnswer)
            {
                Sent = Encoding.ASCII.GetString(data, 0, nrOfBytes);
            }
        }

        // A file written with decimal points, read on a decimal-comma machine: the joint goes out on
        // the channel of its ID with the pulse of its gear, 1500 + 10 * 1.5.
        [Fact]
        public void LynxmotionSendsEachJointOnTheChannelOfItsId()
        {
            string file = Path.Combine(TestEnvironment.Prepare(), "Lynx.xml");
            File.WriteAllText(file, "<Robot><BusConfiguration Type=\"None\"/><Joints NrOfJoints=\"1\"/><Joint0 ID=\"3\" GearScale=\"1.5\" GearZero=\"0\"/></Robot>");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            HardwareInterface shared = HardwareInterface.instance;
            var line = new SerialLine { connected = true };
            try
            {
                var hw = new HardwareProtocolLynxmotion();
                // The comma culture is active only during Init. With it, a culture-dependent parse
                // of "1.5" would not give 1.5, and the pulse would differ.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                hw.Init("Lynx", "Slider", file);
                Thread.CurrentThread.CurrentCulture = culture;
                HardwareInterface.instance = line;
                var rs = new RobotState();
                rs.axis[0] = 10;
                hw.SetJoints(rs);
                // Channel 3 from the joint ID and pulse 1500 + 10 * 1.5 = 1515.
                Assert.StartsWith("#3P1515#", line.Sent);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                HardwareInterface.instance = shared;
            }
        }

        // The controller on loopback accepts the link and closes it again: the driver reports it lost.
        [Fact]
        public void HaddingtonDynamicsReportsTheLinkLostWhenTheControllerClosesIt()
        {
            // The driver is expected to connect to loopback port 50000, where this listener waits.
            var controller = new TcpListener(IPAddress.Loopback, 50000);
            controller.Start();
            try
            {
                RobotMaster robot = AddRobot("HaddingtonTest", "<BusConfiguration Protocol=\"HaddingtonDynamics\"/><RemoteConfiguration IP=\"127.0.0.1\"/>");
                robot.ConnectToHardwareDirect();
                Assert.True(robot.IsConnected);
                // Accepting and closing right away ends the link from the controller's side.
                controller.AcceptTcpClient().Close();
                TestEnvironment.WaitFor(() => !robot.IsConnected);
            }
            finally
            {
                controller.Stop();
                KinematicsManager.Instance.Reset();
            }
        }

        [Fact]
        public void RefusedTcpHttpAndMissingSerialPortLeaveTheLinksUnconnected()
        {
            int port = ClosedPort();
            CameraSolutionBinPicking cam = BinPickingCamera(port);
            // The HTTP module and the camera both point at the closed port, so their connects are
            // refused.
            ExternalDIO_WISE4000 dio = StartWise("127.0.0.1:" + port);
            int statusChanges = 0;
            cam.StatusChanged += c => Interlocked.Increment(ref statusChanges);
            try
            {
                cam.Start();
                // COM97 is used as the serial port, and the test expects the connect to fail for
                // lack of it.
                RobotMaster robot = AddRobot("StepDirTest", "<BusConfiguration Protocol=\"Step/Dir\" Type=\"RS232\" ComPort=\"COM97\"/>");
                Assert.Equal("Step/Dir", robot.HardwareInterfaceDirect.ProtocolName);
                robot.ConnectToHardwareDirect();
                Assert.False(robot.IsConnected);
                Assert.EndsWith("not connected", robot.HardwareInterfaceDirect.GetError());

                TestEnvironment.WaitFor(() => dio.GetStatus().Contains("Failed"));
                // After the failure the status reads as not connected.
                Assert.StartsWith("Not connected with", dio.GetStatus());
                // running, then the refused connect
                TestEnvironment.WaitFor(() => statusChanges >= 2);
                Vector3 pos = new Vector3(), ori = new Vector3();
                int modelClass = 0;
                Assert.Equal(0, cam.GetTargetPos(ref pos, ref ori, ref modelClass));
                // Without a result the call returns 0 and sets the class to -1.
                Assert.Equal(-1, modelClass);
                Assert.False(cam.IsConnected);
            }
            finally
            {
                cam.Stop();
                dio.Stop();
                KinematicsManager.Instance.Reset();
            }
        }
    }
}
