/*
 * Tests the sensor package in three ways: a lidar target fit against synthetic scan points of
 * known pose, the status SensorManager reports for its sensors, and two TCP cameras run against a
 * loopback TcpListener that plays the camera server. Each camera test first lets a full answer
 * give a target (GetTargetPos returns 1), then sends a shortened one and expects the target to be
 * gone (return 0). CameraNode gives both cameras the listener's port.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using DataTypes;
using DravaLix.PkgHardware.Camera;
using DravaLix.PkgSensor;
using DravaLix.PkgSensor.Manager;
using Xunit;

namespace DravaLix.Tests
{
    public class SensorTests
    {
        [Fact]
        public void LidarTargetEvaluationFitsTheTargetOutline()
        {
            // The heading is 4 degrees, given in radians.
            var target = new Pose(0.9, 0.05, 4.0 * Math.PI / 180.0);
            // A notch outline: two arms at x 0 joined through a tip at (0.1, 0).
            Vector3[] outline = { new Vector3(0.0, 0.3, 0.0), new Vector3(0.0, 0.1, 0.0), new Vector3(0.1, 0.0, 0.0),
                new Vector3(0.0, -0.1, 0.0), new Vector3(0.0, -0.3, 0.0) };
            var points = new List<LidarPoint>();
            // Four segments of ten points each, 40 points in all; k / 10 runs from 0 to 0.9, so
            // the last corner (0, -0.3) is never sampled.
            for (int s = 0; s < 4; s++)
            {
                for (int k = 0; k < 10; k++)
                {
                    // Each point is rotated by the heading and then shifted by the target, so the
                    // tip (0.1, 0) lands near (0.9998, 0.057).
                    Vector3 p = outline[s] + (outline[s + 1] - outline[s]) * (k / 10.0f);
                    p.RotateZRad(target.HeadingRad);
                    var lp = new LidarPoint(new Vector3(p.x + target.x, p.y + target.y, 0.0));
                    lp.valid = true;
                    points.Add(lp);
                }
            }

            var lte = new LidarTargetEvaluation();
            Pose fit = new Pose();
            // The guess is 0.05 off in both x and y, with heading 0. The fitted pose comes back in
            // fit, and the residual is returned.
            double residual = lte.SetScanPoints(points.ToArray(), new Pose(0.85, 0.0, 0.0), ref fit);

            Assert.True(residual < 0.02, residual.ToString());
            Assert.True(Pose.Distance(target, fit) < 0.01, fit.ToString());
            // Precision 0 compares the headings rounded to whole degrees, so the fit must give 4.
            Assert.Equal(target.HeadingDeg, fit.HeadingDeg, 0);

            // points outside the search box do not count: none left, the target is not found
            var far = points.ConvertAll(p => new LidarPoint(p.Position + new Vector3(1.0, 0.0, 0.0)) { valid = true });
            // Every point and the guess move 1.0 in x, which puts the tip near (1.9998, 0.057);
            // Assert.Throws accepts only Exception itself, not a subclass.
            Assert.Throws<Exception>(() => lte.SetScanPoints(far.ToArray(), new Pose(1.85, 0.0, 0.0), ref fit));
        }

        [Fact]
        public void SensorStatusTellsTheSimulatedLidarAndTheMissingCamera()
        {
            TestEnvironment.Prepare();
            SensorManager.Instance.Init(null, "Differential");
            try
            {
                bool connected = false;
                string status = "";
                int value = 0;
                SensorManager.Instance.GetSensorStatus("LidarFront", ref connected, ref status, ref value);
                // The status text serves as the failure message. The camera query must report not
                // connected, with its fixed text.
                Assert.True(connected, status);
                SensorManager.Instance.GetSensorStatus("RealSense", ref connected, ref status, ref value);
                Assert.False(connected);
                Assert.Equal("No RealSense configured", status);
            }
            finally
            {
                SensorManager.Instance.Disconnect();
            }
        }

        static XmlElement CameraNode(TcpListener server)
        {
            var doc = new XmlDocument();
            // The port is read from LocalEndpoint because the listeners bind to port 0 and the
            // system picks a free one.
            doc.LoadXml("<HwCamera Name=\"Cam\" Active=\"true\" IP=\"127.0.0.1\" Port=\"" + ((IPEndPoint)server.LocalEndpoint).Port + "\"/>");
            return doc.DocumentElement;
        }

        [Fact]
        public void BinPickingCameraDropsItsTargetWhenTheServerAnswersAShortLine()
        {
            TestEnvironment.Prepare();
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // The server lambda captures answer, so assigning it below changes what the next
            // connection receives.
            string answer = "CRISTART 7 3 x 10 20 30 x 45 5 6\n";
            var serverThread = new Thread(() =>
            {
                try
                {
                    // Each connection gets one exchange: the server reads up to 64 bytes, writes
                    // the current answer and closes. server.Stop makes AcceptTcpClient throw, and
                    // the empty catch ends the loop.
                    while (true)
                    {
                        using (TcpClient c = server.AcceptTcpClient())
                        {
                            c.GetStream().Read(new byte[64], 0, 64);
                            byte[] line = Encoding.ASCII.GetBytes(answer);
                            c.GetStream().Write(line, 0, line.Length);
                        }
                    }
                }
                catch (Exception) { }
            });
            // As a background thread it cannot keep the test process alive, and Join(3000) below
            // limits the wait for it.
            serverThread.IsBackground = true;
            serverThread.Start();
            var cam = new CameraSolutionBinPicking(CameraNode(server));
            try
            {
                cam.Start();
                Vector3 pos = new Vector3(), ori = new Vector3();
                int modelClass = -1;
                TestEnvironment.WaitFor(() => cam.GetTargetPos(ref pos, ref ori, ref modelClass) == 1);
                // a line with too few fields leaves no target, not the last one
                answer = "CRISTART 7 3\n";
                TestEnvironment.WaitFor(() => cam.GetTargetPos(ref pos, ref ori, ref modelClass) == 0);
            }
            finally
            {
                cam.Stop();
                server.Stop();
                serverThread.Join(3000);
            }
        }

        [Fact]
        public void IfmCameraDropsItsTargetWhenAPassMessageComesCutShort()
        {
            TestEnvironment.Prepare();
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var cam = new CameraIFMO2D(CameraNode(server));
            // This camera opens the connection itself, so the test waits for a pending client and
            // keeps that one socket for both messages.
            TcpClient peer = null;
            try
            {
                cam.Start();
                TestEnvironment.WaitFor(() => server.Pending());
                peer = server.AcceptTcpClient();
                Vector3 pos = new Vector3(), ori = new Vector3();
                int modelClass = -1;
                byte[] pass = Encoding.ASCII.GetBytes("000startPASS#1#1#2#400#300#45.0#");
                peer.GetStream().Write(pass, 0, pass.Length);
                TestEnvironment.WaitFor(() => cam.GetTargetPos(ref pos, ref ori, ref modelClass) == 1);
                // the first piece of a message split across two reads
                byte[] piece = Encoding.ASCII.GetBytes("000startPASS#1#1");
                peer.GetStream().Write(piece, 0, piece.Length);
                TestEnvironment.WaitFor(() => cam.GetTargetPos(ref pos, ref ori, ref modelClass) == 0);
            }
            finally
            {
                cam.Stop();
                // peer is still null if no connection was accepted.
                peer?.Close();
                server.Stop();
            }
        }
    }
}
