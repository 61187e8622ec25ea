using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using CollisionDetection;
using DataTypes;
using Kinematic;
using Scene;
using Visualization;
using Xunit;

namespace DravaLix.Tests
{
    public class ProjectTests
    {
        const string Cube = "v 0 0 0\nv 100 0 0\nv 100 200 0\nv 0 200 0\nv 0 0 300\nv 100 0 300\nv 100 200 300\nv 0 200 300\n" +
            "f 1 4 3 2\nf 5 6 7 8\nf 1 2 6 5\nf 2 3 7 6\nf 3 4 8 7\nf 4 1 5 8\n";
        static readonly float[][] Triangles = { new float[] { 0, 0, 0, 100, 0, 0, 0, 200, 0 }, new float[] { 0, 0, 0, 100, 0, 0, 0, 0, 300 } };

        static string AsciiStl()
        {
            StringBuilder ascii = new StringBuilder("solid part\n");
            foreach (float[] t in Triangles)
                ascii.AppendFormat("facet normal 0 0 0\nouter loop\nvertex {0} {1} {2}\nvertex {3} {4} {5}\nvertex {6} {7} {8}\nendloop\nendfacet\n",
                    t[0], t[1], t[2], t[3], t[4], t[5], t[6], t[7], t[8]);
            return ascii.Append("endsolid part\n").ToString();
        }

        static void AssertProjectHeld(string programFile)
        {
            ProjectManager pm = ProjectManager.Instance;
            Assert.Equal("Cell", pm.projectName);
            Assert.Equal("Tester", pm.author);
            Assert.Equal(1, KinematicsManager.Instance.CountRobots);
            RobotMaster robot = KinematicsManager.Instance.Robot(0);
            Assert.IsType<RobotKinematicMover4>(robot.kinematic);
            Assert.Equal(30, robot.GetOverride(), 3);
            Assert.Equal(programFile, robot.Ipo.Program(0).fileName.Replace('\\', '/'));
            Assert.Equal("Lamp", robot.GetOutputPortName(2));
            Assert.Equal("Door", robot.GetInputPortName(1));
            Assert.True(robot.kinematic.flagVirtualBoxActive);
            Assert.Equal(new Vector3(-500, -400, 0), robot.kinematic.virtualBoxMin);
            Assert.Equal(new Vector3(500, 400, 900), robot.kinematic.virtualBoxMax);
            Assert.Equal(new Vector3(0, -300, -3000), Blackboard.Instance.CameraPositionInitial);
            Assert.Equal(2, Blackboard.Instance.nrOfDINRailDigitalIOModules);
            Assert.True(Blackboard.Instance.InteractionElementButtonGripper);
            Assert.Equal("Start", GlobalSignalsSingleton.Instance.GetSignalName(3));

            // robot 0 is element 0, its platform 1, the object 2 with its collision mesh
            var elements = SceneManager.Instance.sceneElements;
            Assert.Equal(3, elements.Count);
            Assert.Equal(new Vector3(100, 50, 0), elements[0].initialPos);
            Assert.Equal(new Vector3(90, 0, 0), elements[0].initialOri);
            Assert.Equal("gripper.xml", elements[0].initialTool);
            Assert.Equal("Table", elements[2].name);
            Assert.Equal(new Vector3(400, 0, 0), elements[2].initialPos);
            Assert.Equal(new Vector3(0.5, 0.25, 1), elements[2].color);
            Assert.Equal(2, ((CollisionPrimitiveMesh)elements[2].coll.primitives[0]).tris.Count);
        }

        [Fact]
        public void SavedProjectOpensWithEverythingItHeld()
        {
            string root = TestEnvironment.Prepare();
            string data = Path.Combine(root, "Data");
            Directory.CreateDirectory(Path.Combine(data, "Objects"));
            File.WriteAllText(Path.Combine(data, "Objects", "table.stl"), AsciiStl());
            string program = Path.Combine(data, "Programs", "cell.xml");
            File.WriteAllText(program, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Program>\n<Wait Nr=\"0\" Type=\"Time\" Seconds=\"0.1\" Descr=\"\"/>\n</Program>\n");
            string first = Path.Combine(data, "Projects", "Cell.prj");
            File.WriteAllText(first, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Project Name=\"Cell\" Author=\"Tester\">\n" +
                "<Camera X=\"0\" Y=\"-300\" Z=\"-3000\" RotX=\"20\" RotY=\"-30\"/>\n<IO BaseDIO=\"true\" DINRailModules=\"2\" ButtonGripper=\"true\"/>\n" +
                "<GlobalSignals><Signal Nr=\"3\" Name=\"Start\"/></GlobalSignals>\n" +
                "<Robot Name=\"Arm\" Type=\"Mover4\" X=\"100\" Y=\"50\" Z=\"0\" A=\"90\" B=\"0\" C=\"0\" Tool=\"gripper.xml\" Program=\"cell.xml\" Override=\"30\" ReplayMode=\"Single\">\n" +
                "<VirtualBox Active=\"true\" MinX=\"-500\" MinY=\"-400\" MinZ=\"0\" MaxX=\"500\" MaxY=\"400\" MaxZ=\"900\"/>\n" +
                "<Output Nr=\"2\" Name=\"Lamp\"/><Input Nr=\"1\" Name=\"Door\"/>\n</Robot>\n" +
                "<Object Name=\"Table\" File=\"Objects\\table.stl\" X=\"400\" Y=\"0\" Z=\"0\" A=\"0\" B=\"0\" C=\"0\" ColorR=\"0.5\" ColorG=\"0.25\" ColorB=\"1\"/>\n" +
                "<Cameras><HwCamera Type=\"IFMO2D\" Name=\"Cam1\" Active=\"False\" IP=\"127.0.0.1\" Port=\"50010\"/></Cameras>\n</Project>\n");
            string saved = Path.Combine(data, "Projects", "Saved.prj");
            int loaded = 0;
            ChangedHandler onLoaded = () => loaded++;
            ProjectManager.Instance.ProjectLoaded += onLoaded;
            try
            {
                Assert.True(ProjectManager.Instance.OpenProject("Cell.prj"));
                AssertProjectHeld(program);

                ProjectManager.Instance.SaveProject(saved);
                Assert.Equal(saved, ProjectManager.Instance.filename);
                XElement savedRobot = XElement.Load(saved).Element("Robot");
                Assert.Equal("cell.xml", (string)savedRobot.Attribute("Program"));
                Assert.Equal("", (string)savedRobot.Attribute("LogicProgram"));
                XElement savedCamera = XElement.Load(saved).Element("Cameras").Element("HwCamera");
                Assert.Equal("Cam1", (string)savedCamera.Attribute("Name"));
                Assert.Equal("127.0.0.1", (string)savedCamera.Attribute("IP"));
                Assert.True(ProjectManager.Instance.OpenProject(saved));
                AssertProjectHeld(program);
                Assert.Equal(2, loaded);
                Assert.Equal(saved, ProjectManager.Instance.RecentProjects[0]);
            }
            finally
            {
                ProjectManager.Instance.ProjectLoaded -= onLoaded;
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void ProjectWithAnUnknownRobotOpensFalseAndSavesTheRobotBack()
        {
            string root = TestEnvironment.Prepare();
            string file = Path.Combine(root, "Data", "Projects", "Broken.prj");
            Directory.CreateDirectory(Path.Combine(root, "Data", "Robots", "Odd"));
            File.WriteAllText(Path.Combine(root, "Data", "Robots", "Odd", "Odd.xml"), "<Robot><Kinematic Type=\"NoSuchKinematic\"/></Robot>");
            File.WriteAllText(file, "<Project Name=\"Broken\"><Robot Name=\"Ghost\" Type=\"NoSuchRobot\" Override=\"10\"/><Robot Name=\"Odd\" Type=\"Odd\"/></Project>");
            try
            {
                Assert.False(ProjectManager.Instance.OpenProject(file));
                Assert.Equal(0, KinematicsManager.Instance.CountRobots);
                ProjectManager.Instance.SaveProject();
                Assert.Contains("<Robot Name=\"Ghost\" Type=\"NoSuchRobot\" Override=\"10\" />", File.ReadAllText(file));
                Assert.Contains("<Robot Name=\"Odd\" Type=\"Odd\" />", File.ReadAllText(file));

                string notAProject = Path.Combine(root, "Data", "Projects", "NotAProject.prj");
                File.WriteAllText(notAProject, "<Robot/>");
                Assert.False(ProjectManager.Instance.OpenProject(notAProject));
                Assert.Equal(file, ProjectManager.Instance.filename);
            }
            finally
            {
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void ProjectWithABadNumberOpensFalseAndLogsIt()
        {
            string root = TestEnvironment.Prepare();
            string file = Path.Combine(root, "Data", "Projects", "BadNumber.prj");
            File.WriteAllText(file, "<Project Name=\"BadNumber\"><Robot Name=\"Bad\" Type=\"Mover4\" X=\"abc\"/><Robot Name=\"Good\" Type=\"Mover4\"/>" +
                "<Object Name=\"Box\" File=\"box.obj\" Y=\"1.5.0\"/></Project>");
            var errors = new System.Collections.Generic.List<string>();
            Log.EventAddedHandler collect = e => { if (e.Level == log4net.Core.Level.Error) errors.Add(e.RenderedMessage); };
            Log.Instance.EventAdded += collect;
            try
            {
                Assert.False(ProjectManager.Instance.OpenProject(file));
                Assert.Equal(1, KinematicsManager.Instance.CountRobots);
                Assert.Equal("Good", KinematicsManager.Instance.Robot(0).kinematic.RobotName);
                Assert.Contains(errors, m => m.StartsWith("Bad placement of robot Bad"));
                Assert.Contains(errors, m => m.StartsWith("Bad placement or color of object Box"));
            }
            finally
            {
                Log.Instance.EventAdded -= collect;
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void RobotPlacedAtX2000CollidesWithTheBoxBesideItAndNotWithOneAtTheOrigin()
        {
            string root = TestEnvironment.Prepare();
            string robots = Path.Combine(root, "Data", "Robots");
            Directory.CreateDirectory(Path.Combine(robots, "Gantry"));
            File.Copy(Path.Combine(robots, "Cartesian", "Cartesian.xml"), Path.Combine(robots, "Gantry", "Gantry.xml"), true);
            for (int i = 0; i < 4; i++)
                File.WriteAllText(Path.Combine(robots, "Gantry", "Joint" + i + ".obj"), Cube);
            File.WriteAllText(Path.Combine(root, "Data", "box.obj"), Cube);
            File.WriteAllText(Path.Combine(root, "Data", "Projects", "Gantry.prj"), "<Project Name=\"Gantry\"><Robot Name=\"G\" Type=\"Gantry\" X=\"2000\"/>" +
                "<Object Name=\"AtOrigin\" File=\"box.obj\"/><Object Name=\"Beside\" File=\"box.obj\" X=\"2050\"/></Project>");
            var collisions = new System.Collections.Generic.List<string>();
            Log.EventAddedHandler handler = e => { if (e.RenderedMessage.StartsWith("Collision G_")) collisions.Add(e.RenderedMessage); };
            Log.Instance.EventAdded += handler;
            try
            {
                Assert.True(ProjectManager.Instance.OpenProject("Gantry.prj"));
                var elements = SceneManager.Instance.sceneElements;
                elements[0].coll.TestCollision(elements[2].coll);
                Assert.Empty(collisions);
                elements[0].coll.TestCollision(elements[3].coll);
                Assert.NotEmpty(collisions);
                Assert.All(collisions, m => Assert.Contains("- Beside", m));
            }
            finally
            {
                Log.Instance.EventAdded -= handler;
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void ObjAndStlFilesReadIntoMeshesAndOtherFilesAreRefused()
        {
            string dir = Path.Combine(TestEnvironment.Prepare(), "meshes");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "box.obj"), Cube);
            using (MemoryStream bin = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(bin))
            {
                w.Write(new byte[80]);
                w.Write((uint)Triangles.Length);
                foreach (float[] t in Triangles)
                {
                    for (int i = 0; i < 3; i++) w.Write(0f);
                    foreach (float f in t) w.Write(f);
                    w.Write((ushort)0);
                }
                File.WriteAllBytes(Path.Combine(dir, "bin.stl"), bin.ToArray());
            }
            File.WriteAllText(Path.Combine(dir, "ascii.STL"), AsciiStl());

            foreach (var c in new[] { Tuple.Create("box.obj", 12), Tuple.Create("ascii.STL", 2), Tuple.Create("bin.stl", 2) })
            {
                CADModel model = new CADModel();
                double[] bb = new double[6];
                model.ReadFile(Path.Combine(dir, c.Item1), ref bb);
                Assert.Equal(c.Item2, model.nrOfTriangles);
                Assert.Equal(new double[] { 0, 100, 0, 200, 0, 300 }, bb);
            }

            File.WriteAllText(Path.Combine(dir, "notes.txt"), "v 0 0 0\n");
            CADModel text = new CADModel();
            text.ReadFile(Path.Combine(dir, "notes.txt"));
            Assert.Equal(0, text.nrOfTriangles);
            Assert.Empty(text.patches);
            File.WriteAllText(Path.Combine(dir, "broken.stl"), "this is no mesh");
            Assert.ThrowsAny<Exception>(() => new CADModel().ReadFile(Path.Combine(dir, "broken.stl")));
            File.WriteAllText(Path.Combine(dir, "empty.obj"), "# nothing\n");
            Assert.ThrowsAny<Exception>(() => new CADModel().ReadFile(Path.Combine(dir, "empty.obj")));
        }
    }
}
