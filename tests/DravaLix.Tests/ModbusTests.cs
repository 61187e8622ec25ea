using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using DataTypes;
using DravaLix.PkgModbus;
using Kinematic;
using Scene;
using Xunit;

namespace DravaLix.Tests
{
    public class ModbusTests
    {
        /// <summary>
        /// Starts the program's Modbus server on a free loopback port with a Cartesian robot as the
        /// active one (the robot of project, when given), and a Modbus TCP client connected to it; stops
        /// both afterwards.
        /// </summary>
        static void WithServer(Action<RobotMaster, NetworkStream> body, string project = null)
        {
            TestEnvironment.Prepare();
            if (project != null)
                Assert.True(ProjectManager.Instance.OpenProject(project));
            else
                Assert.True(KinematicsManager.Instance.AddRobot("Robot", "Cartesian"));
            Blackboard.Instance.ActiveRobot = 0;
            try
            {
                ModbusManager.Server.IPAddress = IPAddress.Loopback;
                ModbusManager.Server.Port = FreePort();
                ModbusManager.Server.Active = true;
                using (TcpClient client = Connect(ModbusManager.Server.Port))
                    body(KinematicsManager.Instance.GetActiveRobot(), client.GetStream());
            }
            finally
            {
                ModbusManager.Reset();
                KinematicsManager.Instance.Reset();
            }
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static TcpClient Connect(int port)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            client.ReceiveTimeout = client.SendTimeout = 5000;
            return client;
        }

        /// <summary>Sends one request PDU to unit 1 (MBAP framing) and returns the response PDU.</summary>
        static byte[] Request(NetworkStream stream, params byte[] pdu)
        {
            byte[] frame = new byte[7 + pdu.Length];
            frame[1] = 42;
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = 1;
            pdu.CopyTo(frame, 7);
            stream.Write(frame, 0, frame.Length);
            byte[] header = Read(stream, 7);
            Assert.Equal(new byte[] { 0, 42, 0, 0 }, new[] { header[0], header[1], header[2], header[3] });
            return Read(stream, ((header[4] << 8) | header[5]) - 1);
        }

        static byte[] Read(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                Assert.True(n > 0, "connection closed");
                read += n;
            }
            return buffer;
        }

        static ushort[] ReadRegisters(NetworkStream stream, byte function, ushort start, ushort count)
        {
            byte[] r = Request(stream, function, (byte)(start >> 8), (byte)start, 0, (byte)count);
            Assert.Equal(function, r[0]);
            var values = new ushort[count];
            for (int i = 0; i < count; i++)
                values[i] = (ushort)((r[2 + 2 * i] << 8) | r[3 + 2 * i]);
            return values;
        }

        static bool ReadCoil(NetworkStream stream, ushort address)
        {
            byte[] r = Request(stream, 1, (byte)(address >> 8), (byte)address, 0, 1);
            Assert.Equal(new byte[] { 1, 1 }, new[] { r[0], r[1] });
            return (r[2] & 1) != 0;
        }

        static byte[] WriteCoil(NetworkStream stream, ushort address, ushort value)
        {
            return Request(stream, 5, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value);
        }

        [Fact]
        public void WithoutLicenceFileTheServerServesProductIdAndVersionDuringEvaluation()
        {
            WithServer((robot, stream) =>
            {
                Assert.False(LicenseManager.Instance.License.Valid);
                Assert.Equal(new ushort[] { (ushort)App.SWProductID, (ushort)App.SWVersionMajor, (ushort)App.SWVersionMinor, 1 },
                    ReadRegisters(stream, 4, 0, 4));
            });
        }

        [Fact]
        public void ChangingThePortOfTheActiveServerRestartsItThere()
        {
            WithServer((robot, stream) =>
            {
                ModbusManager.Server.Port = FreePort();
                using (TcpClient client = Connect(ModbusManager.Server.Port))
                    Assert.Equal(new ushort[] { (ushort)App.SWProductID }, ReadRegisters(client.GetStream(), 4, 0, 1));
            });
        }

        [Fact]
        public void GlobalSignalCoilIsWrittenAndReadBack()
        {
            WithServer((robot, stream) =>
            {
                GlobalSignalsSingleton.Instance.SetSignalState(7, false);
                Assert.Equal(new byte[] { 5, 0, 207, 0xFF, 0 }, WriteCoil(stream, 207, 0xFF00));
                Assert.True(GlobalSignalsSingleton.Instance.GetSignalState(7));
                Assert.True(ReadCoil(stream, 207));

                GlobalSignalsSingleton.Instance.SetSignalState(7, false);
                Assert.False(ReadCoil(stream, 207));
            });
        }

        [Fact]
        public void NumberVariablesAreWrittenAndReadThroughTheirRegisterPair()
        {
            WithServer((robot, stream) =>
            {
                Assert.Equal(new byte[] { 16, 1, 184, 0, 2 }, Request(stream, 16, 1, 184, 0, 2, 4, 0x30, 0x39, 0, 7));
                Assert.Equal(12345, robot.Memory.GetNumber("mb_num_w1"));
                Assert.Equal(7, robot.Memory.GetNumber("mb_num_w2"));
                Assert.Equal(new ushort[] { 12345, 7 }, ReadRegisters(stream, 3, 440, 2));

                robot.Memory.Store(new Programs.MemoryPosition("mb_num_r1", 321.6), Programs.ProgramMemory.StoreContentType.Number);
                Assert.Equal(new ushort[] { 322 }, ReadRegisters(stream, 4, 440, 1));
            });
        }

        [Fact]
        public void OverrideRegisterIsThePercentTheRobotHoldsAndIsSavedWithTheProject()
        {
            string project = Path.Combine(TestEnvironment.Prepare(), "Data", "Projects", "Plc.prj");
            File.WriteAllText(project, "<Project Name=\"Plc\"><Robot Name=\"Robot\" Type=\"Cartesian\" Override=\"100\"/></Project>");
            WithServer((robot, stream) =>
            {
                Assert.Equal(new byte[] { 6, 0, 187, 0, 40 }, Request(stream, 6, 0, 187, 0, 40));
                Assert.Equal(40, robot.GetOverride(), 3);
                Assert.Equal("40", (string)XElement.Load(project).Element("Robot").Attribute("Override"));
                robot.SetOverride(75);
                Assert.Equal(new ushort[] { 75 }, ReadRegisters(stream, 3, 187, 1));
            }, project);
        }

        [Fact]
        public void SaveProgramCoilWritesTheTaughtCommandIntoTheLoadedProgramsFile()
        {
            WithServer((robot, stream) =>
            {
                string file = Path.Combine(Blackboard.Instance.DataDirectory, "Programs", Guid.NewGuid().ToString("N") + ".xml");
                File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Program>\n" +
                    "<Joint AbortCondition=\"\" Nr=\"0\" Source=\"Numerical\" velPercent=\"100\" acc=\"100\" smooth=\"0\" a1=\"40\" a2=\"0\" a3=\"0\" a4=\"0\" a5=\"0\" a6=\"0\" e1=\"0\" e2=\"0\" e3=\"0\" Descr=\"\"/>\n</Program>\n");
                robot.LoadProgram(file);
                Assert.Equal(new byte[] { 5, 0, 142, 0xFF, 0 }, WriteCoil(stream, 142, 0xFF00));
                Assert.Equal(new byte[] { 5, 0, 140, 0xFF, 0 }, WriteCoil(stream, 140, 0xFF00));
                Assert.Equal(2, XElement.Load(file).Elements("Joint").Count());
            });
        }

        [Fact]
        public void CoilWriteWithAnIllegalValueIsAnsweredWithAnExceptionAndChangesNothing()
        {
            WithServer((robot, stream) =>
            {
                GlobalSignalsSingleton.Instance.SetSignalState(3, false);
                Assert.Equal(new byte[] { 0x85, 3 }, WriteCoil(stream, 203, 0x1234));
                Assert.False(GlobalSignalsSingleton.Instance.GetSignalState(3));
                Assert.False(ReadCoil(stream, 203));
            });
        }

        [Fact]
        public void LicenceFileWithABadSignatureIsRefused()
        {
            string dir = Path.Combine(TestEnvironment.Prepare(), "Data", "License");
            Directory.CreateDirectory(dir);
            string licence =
                "Content-Type: multipart/signed; boundary=\"b\"\r\n\r\n--b\r\n" +
                "<License><Owner>Test</Owner><Date>2020-01-01</Date><Device DeviceID=\"" + LicenseManager.Instance.DeviceID + "\">" +
                "<Product ID=\"dravalix\" Version=\"1\"><FeatureSet><Feature ID=\"modbus\" Enabled=\"true\"/></FeatureSet></Product></Device></License>\r\n" +
                "--b\r\nContent-Type: application/pkcs7-signature\r\n\r\n" + Convert.ToBase64String(new byte[64]) + "\r\n\r\n--b--\r\n";
            File.WriteAllText(Path.Combine(dir, "License"), licence);
            try
            {
                LicenseManager.Instance.UpdateLicense();

                Assert.False(LicenseManager.Instance.License.Valid);
                Assert.Equal(LicenseManager.LicenseData.LicenseType.NoLicense, LicenseManager.Instance.License.Type);
                Assert.False(LicenseManager.Instance.License.IsFeatureEnabled(LicenseManager.LicenseData.Feature.ModbusServer));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
