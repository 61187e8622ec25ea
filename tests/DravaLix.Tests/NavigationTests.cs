using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DataTypes;
using DravaLix.PkgSensor;
using DravaLix.PkgSensor.Manager;
using Kinematic;
using log4net.Core;
using Navigation;
using Xunit;

namespace DravaLix.Tests
{
    public class NavigationTests
    {
        [Fact]
        public void MapAndNonSquareGridAreSavedAndLoadedBackUnchanged()
        {
            TestEnvironment.Prepare();
            var nav = new NavigationMaster();
            nav.m_Map.LoadMap("Demo.map");
            nav.m_OGrid.Initialize(60, 40, 0.05, 0.0, 0.0, 0.5);
            nav.m_OGrid.ChangeCellState(1.2, 0.0, 1);
            nav.m_OGrid.ChangeCellState(0.0, 0.8, 1);
            string fn = Path.Combine(Blackboard.Instance.DataDirectory, "Maps", "RoundTrip.map");
            nav.SaveMapAndGrid(fn);

            var back = new NavigationMaster();
            back.LoadMapAndGrid("RoundTrip.map");

            Assert.True(back.m_Map.m_bInitialized);
            Assert.Equal(nav.m_Map.nrOfWallSegments, back.m_Map.nrOfWallSegments);
            for (int i = 0; i < nav.m_Map.nrOfWallSegments; i++)
            {
                Assert.Equal(nav.m_Map.wallSegments[i].start.ToString(), back.m_Map.wallSegments[i].start.ToString());
                Assert.Equal(nav.m_Map.wallSegments[i].end.ToString(), back.m_Map.wallSegments[i].end.ToString());
            }
            Assert.Equal(60, back.m_OGrid.Width);
            Assert.Equal(40, back.m_OGrid.Height);
            Assert.Equal(0.05, back.m_OGrid.CellSize, 6);
            Assert.Equal(1.2, back.m_OGrid.GetClosestWallDistance(new Vector3(), 0.0), 3);
            Assert.Equal(0.8, back.m_OGrid.GetClosestWallDistance(new Vector3(), Math.PI / 2), 3);
            string again = Path.Combine(Blackboard.Instance.DataDirectory, "Maps", "RoundTrip2.grid");
            back.m_OGrid.SaveGrid(again);
            Assert.Equal(File.ReadAllText(Path.ChangeExtension(fn, ".grid")), File.ReadAllText(again));
        }

        [Fact]
        public void MalformedMapIsRefused()
        {
            TestEnvironment.Prepare();
            string maps = Path.Combine(Blackboard.Instance.DataDirectory, "Maps");
            File.WriteAllText(Path.Combine(maps, "WallAfterTarget.map"), "<NavigationMapPolygon>" +
                "<Target Name=\"T.map\" x=\"0\" y=\"0\" heading=\"0\"/><WallPolySolid sx=\"0\" sy=\"0\" ex=\"1\" ey=\"0\"/></NavigationMapPolygon>");
            File.WriteAllText(Path.Combine(maps, "NoNumber.map"), "<NavigationMapPolygon>" +
                "<WallPolySolid sx=\"0\" sy=\"0\" ex=\"1\" ey=\"0\"/><WallPolySolid sx=\"one\" sy=\"0\" ex=\"1\" ey=\"1\"/></NavigationMapPolygon>");
            File.WriteAllText(Path.Combine(maps, "MissingTarget.map"), "<NavigationMapPolygon>" +
                "<WallPolySolid sx=\"0\" sy=\"0\" ex=\"1\" ey=\"0\"/><Target Name=\"Absent.map\" x=\"0\" y=\"0\" heading=\"0\"/></NavigationMapPolygon>");

            var map = new Map();
            foreach (string name in new[] { "WallAfterTarget.map", "NoNumber.map", "MissingTarget.map" })
            {
                Assert.Equal(8, map.LoadMap("Demo.map"));
                Assert.Equal(0, map.LoadMap(name));
                Assert.False(map.m_bInitialized, name);
                Assert.Equal(map.maxScanLength, map.GetClosestWallDistance(new Vector3(), 0.0));
            }
        }

        [Fact]
        public void MapWithAVirtualWallAndATargetIsSavedAndLoadedBackUnchanged()
        {
            TestEnvironment.Prepare();
            string maps = Path.Combine(Blackboard.Instance.DataDirectory, "Maps");
            File.WriteAllText(Path.Combine(maps, "Dock.map"), "<NavigationMapPolygon><WallPolySolid sx=\"0\" sy=\"0\" ex=\"0.5\" ey=\"0\"/></NavigationMapPolygon>");
            File.WriteAllText(Path.Combine(maps, "Hall.map"), "<NavigationMapPolygon><WallPolySolid sx=\"-5\" sy=\"-3\" ex=\"5\" ey=\"-3\"/>" +
                "<WallPolyVirtual sx=\"0\" sy=\"-3\" ex=\"0\" ey=\"3\"/><Target Name=\"Dock.map\" x=\"2\" y=\"1\" heading=\"90\"/></NavigationMapPolygon>");
            var map = new Map();
            Assert.Equal(3, map.LoadMap("Hall.map"));
            map.WriteMap(Path.Combine(maps, "HallSaved.map"));

            var back = new Map();
            Assert.Equal(3, back.LoadMap("HallSaved.map"));
            for (int i = 0; i < 3; i++)
                Assert.Equal(map.wallSegments[i].type, back.wallSegments[i].type);
        }

        [Fact]
        public void MalformedMissionIsRefusedWithItsErrorLogged()
        {
            TestEnvironment.Prepare();
            File.WriteAllText(Path.Combine(Blackboard.Instance.DataDirectory, "Missions", "NoNumber.xml"), "<Mission><Info Name=\"Bad\"/>" +
                "<MovePos x=\"0.5\" y=\"0.0\" vel=\"0.5\"/><MovePos x=\"one\" y=\"0.0\" vel=\"0.5\"/></Mission>");
            var errors = new ConcurrentQueue<string>();
            Log.EventAddedHandler collect = e => { if (e.Level == Level.Error) errors.Enqueue(e.RenderedMessage); };
            Log.Instance.EventAdded += collect;
            try
            {
                var sequencer = new Sequencer(null);
                sequencer.Init("Differential", "NoNumber.xml");

                Assert.Equal("", sequencer.FileName);
                Assert.Equal(1, sequencer.CntStates);
                Assert.Contains(errors, e => e.Contains("Error in reading Mission data"));
            }
            finally
            {
                Log.Instance.EventAdded -= collect;
            }
        }

        [Fact]
        public void RepeatedMissionOfOneCommandIssuesItAgainOnceItIsFinished()
        {
            TestEnvironment.Prepare();
            var platform = new PlatformKinDifferential();
            platform.Init("Mobile", "Differential", "Differential", out _, out _, out _, out _, out _);
            var sequencer = new Sequencer(null);
            sequencer.AddWaypoint(new SeqNode(SeqType.Wait, 0.0f, 0.0f, 0.0f, 0.0f, 0.1f));
            sequencer.Replay = ReplayMode.Repeat;
            sequencer.Start();

            Assert.Equal(0, sequencer.Update(platform));
            sequencer.Trigger_TaskFinished(0, "");
            Assert.Equal(0, sequencer.Update(platform));
        }

        [Fact]
        public void ParticleFilterConvergesToTheTruePoseOnASimulatedScan()
        {
            TestEnvironment.Prepare();
            var map = new Map();
            map.LoadMap("Demo.map");
            var grid = new OccupancyGrid();
            grid.Initialize(220, 140, 0.05, 0.0, 0.0, 0.5);
            var truth = new Pose(-2.0, 1.0, 0.5);
            SensorManager.Instance.Init(null, "Differential");
            try
            {
                Lidar lidar = SensorManager.Instance.m_Lidar;
                Assert.True(lidar.flagSimulation);
                lidar.robotPose = truth;
                lidar.pMap = map;
                lidar.pOGrid = grid;
                lidar.NewScanAvailable();   // the flag is shared by all lidars: drop one left by an earlier lidar
                var scan = new LidarPoint[1];
                var sw = Stopwatch.StartNew();
                while (!lidar.NewScanAvailable())
                {
                    Assert.True(sw.ElapsedMilliseconds < 3000, "no simulated scan");
                    Thread.Sleep(10);
                }
                lidar.ScanReduced(ref scan);

                var amcl = new LocalizationMonteCarlo(map, grid, "Differential");
                amcl.SetPosition(new Pose(-2.5, 1.4, 0.8));
                var still = new ControlPosition(new Vector3(), 0.0, truth);
                for (int i = 0; i < 60; i++)
                    amcl.Update(still, scan);
                Assert.True(Pose.Distance(truth, amcl.m_PosLocalizer) < 0.2, amcl.m_PosLocalizer.ToString());
                Assert.True(Math.Abs(Pose.NormalizeAngle(truth.HeadingRad - amcl.m_PosLocalizer.HeadingRad)) < 0.1, amcl.m_PosLocalizer.ToString());
            }
            finally
            {
                SensorManager.Instance.Disconnect();
            }
        }

        [Fact]
        public void SequencerDrivesTheDifferentialPlatformThroughATwoWaypointMission()
        {
            TestEnvironment.Prepare();
            string data = Blackboard.Instance.DataDirectory;
            Directory.CreateDirectory(Path.Combine(data, "Robots", "MobileSlider"));
            File.WriteAllText(Path.Combine(data, "Robots", "MobileSlider", "MobileSlider.xml"),
                File.ReadAllText(Path.Combine(data, "Robots", "Slider", "Slider.xml")).Replace("</Robot>",
                "<Platform Type=\"Differential\" Path=\"Differential\" Map=\"Demo.map\"/><Mission Name=\"TwoWaypoints.xml\"/></Robot>"));
            File.WriteAllText(Path.Combine(data, "Missions", "TwoWaypoints.xml"), "<Mission><Info Name=\"Two\"/>" +
                "<MovePos x=\"0.5\" y=\"0.0\" vel=\"0.5\"/><MovePosOri x=\"0.5\" y=\"0.5\" r=\"90\" vel=\"0.5\"/></Mission>");

            KinematicsManager.Instance.Reset();
            try
            {
                Assert.True(KinematicsManager.Instance.AddRobot("Mobile", "MobileSlider"));
                RobotMaster robot = KinematicsManager.Instance.Robot(0);
                Assert.True(robot.platformKinematic.IsInitialized);
                Assert.NotNull(SensorManager.Instance.m_Lidar);
                Assert.Equal(2, robot.Sequencer.CntStates);
                robot.SetOverride(100);
                robot.Sequencer.Start();

                var sw = Stopwatch.StartNew();
                while (robot.Sequencer.CurrentState == 0 && sw.ElapsedMilliseconds < 10000)
                    Thread.Sleep(10);
                Assert.Equal(1, robot.Sequencer.CurrentState);
                Pose first = robot.RobotState.platformPosition;
                Assert.True(Pose.Distance(first, new Pose(0.5, 0.0, 0.0)) < 0.05, first.ToString());

                while (robot.Sequencer.IsRunning() && sw.ElapsedMilliseconds < 20000)
                    Thread.Sleep(10);
                Assert.False(robot.Sequencer.IsRunning());
                Pose last = robot.RobotState.platformPosition;
                Assert.True(Pose.Distance(last, new Pose(0.5, 0.5, 0.0)) < 0.1, last.ToString());
                Assert.True(Math.Abs(last.HeadingDeg - 90.0) < 3.0, last.ToString());
            }
            finally
            {
                KinematicsManager.Instance.Reset();
            }
            Assert.Null(SensorManager.Instance.m_Lidar);
        }
    }
}
