/*
 * Tests for the robot kinematics, written with xUnit. Each test loads a kinematic from a robot XML
 * file, either through Load or from a changed copy of a shipped file. It then drives the kinematic
 * with SetJoints or SetPosition and checks lastJoints, lastPos and the error state kept by the
 * ComCentral singleton. Round trips copy the pose, clear lastJoints and feed the pose back, so the
 * joints compared afterwards must come from the inverse solution. Tests that raise kinematic
 * errors reset that shared state in finally blocks, and Log handlers are attached only around the
 * code whose messages they collect.
 */
using System;
using System.IO;
using CollisionDetection;
using DataTypes;
using Kinematic;
using Kinematic.Error;
using Xunit;

namespace DravaLix.Tests
{
    public class KinematicsTests
    {
        /// <summary>
        /// TestEnvironment.Prepare runs before Blackboard.Instance.DataDirectory is read for the
        /// path. Parse chooses the kinematic class from the type name, and Init gets the type as
        /// both name and type plus Data/Robots/&lt;type&gt;/&lt;type&gt;.xml.
        /// </summary>
        static RobotKinematic Load(string type)
        {
            TestEnvironment.Prepare();
            RobotKinematic kin = RobotKinematic.Parse(type);
            kin.Init(type, type, Path.Combine(Blackboard.Instance.DataDirectory, "Robots", type, type + ".xml"));
            return kin;
        }

        /// <summary>
        /// GetJoints fills an array of exactly n entries, so callers compare only the axes that the
        /// robot has.
        /// </summary>
        static double[] Joints(RobotKinematic kin, int n)
        {
            double[] j = new double[n];
            kin.GetJoints(ref j);
            return j;
        }

        /// <summary>
        /// Only column 3, the translation, is replaced, so the target keeps the rotation of pos and
        /// differs only in where it is.
        /// </summary>
        static Matrix44 Moved(Matrix44 pos, double x, double y, double z)
        {
            Matrix44 m = new Matrix44(pos);
            m.SetColumnVector(3, new Vector3(x, y, z));
            return m;
        }

        // Every robot type of Data\Robots with an inverse kinematics; the target far out is
        // (3000, -100, 300); Mover3 and Delta2Linear refuse it without a kinematic error. Delta:
        // joints 0 give (0, 0, 112.46); Palletizer: joint 4 at -120; SCARARRR: tool angle 130, which
        // the inverse finds as -230 before wrapping, and first joints -150 and 145, found as 210
        // and -215. DeltaLinear 10, 180, 200: the arm of axis 1 meets its axis end at an acute
        // angle; Mover3: joint 3 at -10 is still elbow up.
        [Theory]
        [InlineData("3AxisPlane", new double[] { 20, 60, 10 }, "out of reach", KinematicState.ErrOutOfReach)]
        [InlineData("Cartesian", new double[] { 100, 200, 50 }, "EndSwitchMax", KinematicState.ErrJointLimitMax)]
        [InlineData("Cartesian1Axis", new double[] { 300 }, "EndSwitchMax", KinematicState.ErrJointLimitMax)]
        [InlineData("Cartesian2AxisLine", new double[] { 300, 100 }, "EndSwitchMax", KinematicState.ErrJointLimitMax)]
        [InlineData("Cartesian2AxisPlane", new double[] { 300, 100 }, "EndSwitchMax", KinematicState.ErrJointLimitMax)]
        [InlineData("Cartesian3Axis", new double[] { 300, 100, 50 }, "EndSwitchMax", KinematicState.ErrJointLimitMax)]
        [InlineData("Delta", new double[] { 0, 0, 0 }, "Out of Reach", KinematicState.ErrGeneral)]
        [InlineData("Delta2Linear", new double[] { 100, 120 }, "Y motion is not allowed", KinematicState.Normal)]
        [InlineData("DeltaLinear", new double[] { 100, 150, 120 }, "Out of Reach", KinematicState.ErrOutOfReach)]
        [InlineData("DeltaLinear", new double[] { 10, 180, 200 }, "Out of Reach", KinematicState.ErrOutOfReach)]
        [InlineData("LinearAxis", new double[] { 1200 }, "EndSwitchMin", KinematicState.ErrJointLimitMin)]
        [InlineData("Mover3", new double[] { 30, 20, 40 }, "out of reach", KinematicState.Normal)]
        [InlineData("Mover3", new double[] { 30, 20, -10 }, "out of reach", KinematicState.Normal)]
        [InlineData("Mover4", new double[] { 30, 20, 40, 15 }, "out of reach", KinematicState.ErrOutOfReach)]
        [InlineData("Mover5", new double[] { 30, 20, 40, 15, 25 }, "out of reach", KinematicState.ErrOutOfReach)]
        [InlineData("Palletizer", new double[] { -90, 20, 40, -120 }, "not a number", KinematicState.ErrJointNAN)]
        [InlineData("Parallel2Axis", new double[] { 300, 100, 50 }, "EndSwitchMax", KinematicState.ErrJointLimitMax)]
        [InlineData("SCARALRRR", new double[] { 100, 30, 40 }, "Out of Range", KinematicState.ErrOutOfReach)]
        [InlineData("SCARARRR", new double[] { 20, 40, 130 }, "out of reach", KinematicState.ErrOutOfReach)]
        [InlineData("SCARARRR", new double[] { -150, -100, 30 }, "out of reach", KinematicState.ErrOutOfReach)]
        [InlineData("SCARARRR", new double[] { 145, 100, -60 }, "out of reach", KinematicState.ErrOutOfReach)]
        [InlineData("StandardSixAxisPlus", new double[] { 10, 20, 30, 40, 50, 60 }, "out of reach", KinematicState.ErrOutOfReach)]
        public void InverseKinematicsGivesBackTheJointsAndRefusesATargetOutOfReach(string type, double[] joints, string refusal, KinematicState state)
        {
            // The given joints are padded into a nine-entry array, the size that every SetJoints
            // call here uses, and the unused entries stay 0.
            RobotKinematic kin = Load(type);
            double[] j9 = new double[9];
            joints.CopyTo(j9, 0);

            kin.SetJoints(j9, true);
            Matrix44 pos = new Matrix44(kin.lastPos);
            // Clearing lastJoints means the joints read back cannot simply be the values SetJoints
            // stored, so SetPosition has to solve them from pos.
            Array.Clear(kin.lastJoints, 0, kin.lastJoints.Length);
            kin.SetPosition(pos, new double[9]);
            double[] back = Joints(kin, joints.Length);
            // Joints must match to one decimal place.
            for (int i = 0; i < joints.Length; i++)
                Assert.Equal(joints[i], back[i], 1);

            try
            {
                // The refusal text is searched in the exception type name plus its message. Either
                // can therefore carry it, as in EndSwitchMax, which is part of the name
                // EndSwitchMaxException.
                Exception ex = Assert.ThrowsAny<Exception>(() => kin.SetPosition(Moved(pos, 3000, -100, 300), new double[9]));
                Assert.Contains(refusal, ex.GetType().Name + " " + ex.Message);
                // The state is read after the throw, so the test expects the refusal to have
                // recorded it in the shared error handler by then.
                Assert.Equal(state, ComCentral.Instance.KinErrorHandler.KinematicErrorState);
                // A refused target must leave the joints at the round-trip values, so the robot
                // stays where it was.
                back = Joints(kin, joints.Length);
                for (int i = 0; i < joints.Length; i++)
                    Assert.Equal(joints[i], back[i], 1);
            }
            finally
            {
                // The reset runs in finally so that a failed assert does not leave an error state
                // for the next case.
                ComCentral.Instance.ResetErrorMessages();
            }
        }

        // With FourthAxis="true" the gantries turn the tool about z on joint 3: the jog pages and
        // the editor show that joint in degrees, the others in mm.
        [Theory]
        [InlineData("Cartesian1Axis")]
        [InlineData("Cartesian3Axis")]
        [InlineData("DeltaLinear")]
        public void FourthAxisIsARotationAndTheOthersTravel(string type)
        {
            // Prepare returns the root of the test environment, and the changed copy is written
            // there. The first Replace removes any FourthAxis="false" attribute, so inserting
            // FourthAxis="true" after the Type attribute cannot produce a duplicate attribute.
            string file = Path.Combine(TestEnvironment.Prepare(), type + "FourthAxis.xml");
            File.WriteAllText(file, File.ReadAllText(Path.Combine(Blackboard.Instance.DataDirectory, "Robots", type, type + ".xml"))
                .Replace(" FourthAxis=\"false\"", "").Replace("<Kinematic Type=\"" + type + "\"", "<Kinematic Type=\"" + type + "\" FourthAxis=\"true\""));
            // Parse and Init are called directly because Load would read the shipped file instead
            // of the changed copy.
            RobotKinematic kin = RobotKinematic.Parse(type);
            kin.Init(type, type, file);
            Assert.Equal(JointType.Angular, kin.GetJointType(3));
            Assert.Equal(JointType.Linear, kin.GetJointType(0));
        }

        // A Cartesian2AxisPlane file with its second axis along z, as the class default has it.
        [Fact]
        public void Cartesian2AxisPlaneWithItsSecondAxisAlongZGivesBackItsJoints()
        {
            // Only the direction of the second axis changes, from y to z. The class is then
            // created directly instead of through Parse.
            string file = Path.Combine(TestEnvironment.Prepare(), "Cartesian2AxisPlaneXZ.xml");
            File.WriteAllText(file, File.ReadAllText(Path.Combine(Blackboard.Instance.DataDirectory, "Robots", "Cartesian2AxisPlane", "Cartesian2AxisPlane.xml"))
                .Replace("dirA2=\"0 1 0\"", "dirA2=\"0 0 1\""));
            var kin = new RobotKinematicCartesian2AxisPlane();
            kin.Init("Cartesian2AxisPlane", "Cartesian2AxisPlane", file);
            kin.SetJoints(new double[] { 300, 100, 0, 0, 0, 0, 0, 0, 0 }, true);
            // With the second axis along z, joint 1 = 100 must appear as the z translation
            // lastPos[2, 3].
            Assert.Equal(100, kin.lastPos[2, 3], 2);
            Matrix44 pos = new Matrix44(kin.lastPos);
            // The same round trip as in the theory above: the cleared joints must be solved back
            // to 300 and 100 from the pose alone.
            Array.Clear(kin.lastJoints, 0, kin.lastJoints.Length);
            kin.SetPosition(pos, new double[9]);
            Assert.Equal(300, kin.lastJoints[0], 1);
            Assert.Equal(100, kin.lastJoints[1], 1);
        }

        // As the Robot configuration page does: it shows the lengths Init read, stores the edited
        // ones in the kinematic, WriteToFile saves them, and the reload's Init reads them again.
        [Fact]
        public void GantryLengthsOfTheRobotPageSurviveWriteAndReopen()
        {
            // The copy overwrites any file left from an earlier run, and all edits go to this copy
            // and not to the shipped file.
            string file = Path.Combine(TestEnvironment.Prepare(), "GantryPage.xml");
            File.Copy(Path.Combine(Blackboard.Instance.DataDirectory, "Robots", "Cartesian3Axis", "Cartesian3Axis.xml"), file, true);
            var kin = new RobotKinematicCartesian3Axis();
            kin.Init("Cartesian3Axis", "Cartesian3Axis", file);
            // The test expects Init to read these three lengths from the shipped Cartesian3Axis
            // file.
            Assert.Equal(new float[] { 1000, 400, 200 }, new[] { kin.m_LengthX0, kin.m_LengthY0, kin.m_LengthZ3 });

            kin.m_LengthX0 = 1200;
            kin.m_LengthY0 = 500;
            kin.m_LengthZ3 = 250;
            // WriteToFile saves the edited lengths into the copy. A fresh instance then runs Init
            // on it, so the values it holds can only come from the file.
            kin.WriteToFile(file);
            var reopened = new RobotKinematicCartesian3Axis();
            reopened.Init("Cartesian3Axis", "Cartesian3Axis", file);
            Assert.Equal(new float[] { 1200, 500, 250 }, new[] { reopened.m_LengthX0, reopened.m_LengthY0, reopened.m_LengthZ3 });
        }

        // As the program opens a Cartesian2AxisLine robot (a copy under its own type) with its
        // drawing, the Robot configuration page's WriteToFile saves an edited length. A drawing
        // that stops reading with an error leaves the file open until a garbage collection.
        [Fact]
        public void Cartesian2AxisLineOpenedWithItsDrawingSavesAnEditedLength()
        {
            // The shipped Cartesian2AxisLine file is copied under a new type, GantryLine. The
            // project file names robot G of that type, so OpenProject loads it from
            // Data/Robots/GantryLine.
            string root = TestEnvironment.Prepare();
            string file = Path.Combine(root, "Data", "Robots", "GantryLine", "GantryLine.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Copy(Path.Combine(root, "Data", "Robots", "Cartesian2AxisLine", "Cartesian2AxisLine.xml"), file, true);
            File.WriteAllText(Path.Combine(root, "Data", "Projects", "GantryLine.prj"), "<Project Name=\"GantryLine\"><Robot Name=\"G\" Type=\"GantryLine\"/></Project>");
            var errors = new System.Collections.Generic.List<string>();
            // Only log messages that start with "Visualization" are collected. An empty list after
            // OpenProject shows that the drawing was read without such an error before WriteToFile
            // runs.
            Log.EventAddedHandler collect = e => { if (e.RenderedMessage.StartsWith("Visualization")) errors.Add(e.RenderedMessage); };
            Log.Instance.EventAdded += collect;
            try
            {
                Assert.True(Scene.ProjectManager.Instance.OpenProject("GantryLine.prj"));
                Assert.Empty(errors);
                RobotMaster robot = KinematicsManager.Instance.Robot(0);
                ((RobotKinematicCartesian2AxisLine)robot.kinematic).m_LengthX0 = 1200;
                // The reopen reads file, so the test expects RobotConfigFileName to name that same
                // GantryLine.xml.
                robot.kinematic.WriteToFile(robot.RobotConfigFileName);

                var reopened = new RobotKinematicCartesian2AxisLine();
                // The name G and the type GantryLine are passed as the project gives them.
                reopened.Init("G", "GantryLine", file);
                Assert.Equal(1200, reopened.m_LengthX0);
            }
            finally
            {
                // Detaching the handler and stopping the main loop run even when an assert fails.
                Log.Instance.EventAdded -= collect;
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void VirtualBoxRefusesAMoveOutOfItButNotOneBackTowardsIt()
        {
            RobotKinematic kin = Load("Mover4");
            kin.SetJoints(new double[] { 30, 20, 40, 15, 0, 0, 0, 0, 0 }, true);
            Matrix44 pos = new Matrix44(kin.lastPos);
            Vector3 t = pos.GetColumnVector(3);
            // Only the x maximum is tight in this test, because y and z maxima of 10000 keep those
            // limits out of play.
            kin.flagVirtualBoxActive = true;
            try
            {
                // The box ends 10 beyond the current x and the target is 30 beyond it. The move is
                // therefore refused with the x-positive message, the flag and the state, and
                // lastPos keeps x at t.x.
                kin.virtualBoxMax = new Vector3(t.x + 10, 10000, 10000);
                Exception ex = Assert.ThrowsAny<Exception>(() => kin.SetPosition(Moved(pos, t.x + 30, t.y, t.z), new double[9]));
                Assert.Equal(KinematicErrorHelper.VirtualBoxXPosUIString, ex.Message);
                Assert.True(ComCentral.Instance.VirtualBoxHasError);
                Assert.Equal(KinematicState.ErrVirtualBoxXPos, ComCentral.Instance.KinErrorHandler.KinematicErrorState);
                Assert.Equal(t.x, kin.lastPos[0, 3], 2);

                // Now the box ends 30 below the current x, so the robot is already outside it. A
                // target 10 below t.x is still outside but closer to the box, and it is accepted.
                kin.virtualBoxMax = new Vector3(t.x - 30, 10000, 10000);
                kin.SetPosition(Moved(pos, t.x - 10, t.y, t.z), new double[9]);
                Assert.Equal(t.x - 10, kin.lastPos[0, 3], 2);
            }
            finally
            {
                // Resetting clears the virtual box error and the kinematic state for later tests.
                ComCentral.Instance.ResetErrorMessages();
            }
        }

        // WireRobot has no inverse kinematics, RebelKid's always accepts, Slider has no limits.
        [Fact]
        public void WireRobotAndRebelKidHaveNoInverseKinematics()
        {
            // an unknown type is refused the way ProgramCtrl expects
            Assert.Throws<ArgumentException>(() => RobotKinematic.Parse("NoSuchKinematic"));

            // WireRobot: joints are only stored, the pose only keeps its translation; no joint limit is checked
            RobotKinematic wire = Load("WireRobot");
            // The target is rotated, yet the test expects a diagonal of (1, -1, -1), a rotation of
            // 180 degrees about x, instead of the rotation that was given.
            Matrix44 target = new Matrix44(new Vector3(100, 200, 3000), new Vector3(30, 0, 0));
            wire.SetPosition(target, new double[9]);
            Assert.Equal(new Vector3(100, 200, 3000), wire.lastPos.GetColumnVector(3));
            Assert.Equal(new Vector3(1, -1, -1), new Vector3(wire.lastPos[0, 0], wire.lastPos[1, 1], wire.lastPos[2, 2]));
            Assert.Equal(0, wire.lastJoints[0]);
            // An eight-entry array is accepted, and 30000 is stored unchanged. lastPos keeps the
            // earlier translation.
            wire.SetJoints(new double[] { 30000, 1, 2, 3, 4, 5, 6, 7 }, true);
            Assert.Equal(30000, wire.lastJoints[0]);
            Assert.Equal(new Vector3(100, 200, 3000), wire.lastPos.GetColumnVector(3));

            // RebelKid: forward kinematics only; SetPosition accepts every target and changes nothing
            RobotKinematic rebel = Load("RebelKid");
            // With joint 1 at 90 the TCP is expected at (620, 0, 170).
            rebel.SetJoints(new double[] { 0, 90, 0, 0, 0, 0, 0, 0, 0 }, true);
            Vector3 tcp = rebel.lastPos.GetColumnVector(3);
            Assert.Equal(620, tcp.x, 2);
            Assert.Equal(0, tcp.y, 2);
            Assert.Equal(170, tcp.z, 2);
            // The third argument of SetPosition is true here. The call returns true for a target
            // 5000 away, while lastPos and lastJoints stay unchanged.
            Assert.True(rebel.SetPosition(Moved(rebel.lastPos, 5000, 0, 0), new double[9], true));
            Assert.Equal(620, rebel.lastPos[0, 3], 2);
            Assert.Equal(90, rebel.lastJoints[1]);
            // Joint 1 at 120 throws EndSwitchMaxException, and the refused call leaves joint 1 at
            // its earlier 90.
            Assert.Throws<EndSwitchMaxException>(() => rebel.SetJoints(new double[] { 0, 120, 0, 0, 0, 0, 0, 0, 0 }, true));
            Assert.Equal(90, rebel.lastJoints[1]);
        }

        [Fact]
        public void SliderTurnsItsWheelsByTheDistanceWithoutLimits()
        {
            RobotKinematic slider = Load("Slider");
            // A move of this circumference along x is expected to turn each of the four wheels by
            // -360.
            double circumference = 6.282 * 52.5;
            // The target also sets z to 160. No exception is expected for it.
            slider.SetPosition(Moved(slider.lastPos, circumference, 0, 160), new double[9]);
            for (int i = 0; i < 4; i++)
                Assert.Equal(-360, slider.lastJoints[i], 3);

            // a y offset turns the platform (wheels 0, 3 against 1, 2); any distance is accepted
            slider.SetJoints(new double[4], false);
            // A y of 1e6 is accepted without any limit error. Wheel 0 turns negative, wheel 3
            // equals it, and wheels 1 and 2 turn by the opposite amount.
            slider.SetPosition(Moved(slider.lastPos, circumference, 1e6, 160), new double[9]);
            Assert.True(slider.lastJoints[0] < 0);
            Assert.Equal(slider.lastJoints[0], slider.lastJoints[3], 3);
            Assert.Equal(-slider.lastJoints[0], slider.lastJoints[1], 3);
            Assert.Equal(-slider.lastJoints[0], slider.lastJoints[2], 3);
        }
        // Odometry of the differential platform (wheel radius 100, width 500, tics in degrees of a
        // wheel's turn); the first two readings only take the start.
        [Fact]
        public void DifferentialOdometryTurnsAStepByHalfItsHeadingChange()
        {
            var platform = new PlatformKinDifferential();
            // These two zero readings set the starting tics, so no motion is reconstructed from
            // them.
            platform.ReconstructMotionFromTics(new double[4]);
            platform.ReconstructMotionFromTics(new double[4]);
            // 17.45 mm while turning by 4 degrees: the step is turned by 2 degrees
            platform.ReconstructMotionFromTics(new double[] { -20, 0, 0, 0 });
            Assert.Equal(4, platform.LastPose.HeadingDeg, 3);
            // The step is turned by half the heading change: x = -17.45 · cos 2° = -17.44 mm and y
            // = -17.45 · sin 2° = -0.61 mm. The pose is therefore checked in metres.
            Assert.Equal(-0.01744, platform.LastPose.x, 4);
            Assert.Equal(-0.00061, platform.LastPose.y, 4);
        }

        [Fact]
        public void DifferentialOdometryGoesOnAfterARejectedJump()
        {
            var platform = new PlatformKinDifferential();
            platform.ReconstructMotionFromTics(new double[4]);
            platform.ReconstructMotionFromTics(new double[4]);
            // a jump of 1745 mm is rejected; the next step of 17.45 mm counts
            platform.ReconstructMotionFromTics(new double[] { 1000, -1000, 0, 0 });
            Assert.Equal(0, platform.LastPose.x);
            // The step is measured from the rejected reading: 1010 - 1000 = 10 degrees, which is
            // 17.45 mm, read as 0.0175 m. Measured from the start, it would be about 1763 mm
            // instead.
            platform.ReconstructMotionFromTics(new double[] { 1010, -1010, 0, 0 });
            Assert.Equal(0.0175, platform.LastPose.x, 4);
        }
        [Fact]
        public void ToolFileOffsetMovesTheTcpAndInverseKinematicsTakesItOff()
        {
            string root = TestEnvironment.Prepare();
            RobotKinematic kin = Load("Mover4");
            double[] joints = { 30, 20, 40, 15, 0, 0, 0, 0, 0 };
            kin.SetJoints(joints, true);
            Matrix44 flange = new Matrix44(kin.lastPos);

            // the tool file as ProjectManager.AttachTool reads it: ..\..\Data\Tools beside the executable
            Directory.CreateDirectory(Path.Combine(root, "Data", "Tools"));
            File.WriteAllText(Path.Combine(root, "Data", "Tools", "TestTool.xml"),
                "<Tool><INTERFACE Protocol=\"Digital\" ChannelEnable=\"12\" ChannelOpenClose=\"11\"/><KINEMATIC Motion=\"digital\" MotionVel=\"2\"/>" +
                "<OFFSET OffsetX=\"0\" OffsetY=\"0\" OffsetZ=\"100\" OffsetA=\"90\" OffsetB=\"0\" OffsetC=\"0\"/><CAD FileStandard=\"tool.obj\"/></Tool>");
            string cwd = Environment.CurrentDirectory;
            string fileStandard = "", fileActive = "";
            Vector3 toolPos = new Vector3(), toolOri = new Vector3();
            bool flip = false;
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "bin", "Debug"));
                // The current directory is process-wide, so it is changed only around GetToolInfo
                // and restored in finally.
                Environment.CurrentDirectory = Path.Combine(root, "bin", "Debug");
                kin.tool.GetToolInfo("TestTool.xml", ref fileStandard, ref fileActive, ref toolPos, ref toolOri, ref flip);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            Assert.Equal(11, kin.tool.chEnable);
            // The CAD file name comes back with the relative tools directory prefixed.
            Assert.Equal("..\\..\\Data\\Tools\\tool.obj", fileStandard);
            // ToolInit takes the offsets that GetToolInfo read, and toolAttached makes the next
            // SetJoints include the tool.
            kin.tool.ToolInit(toolPos, toolOri);
            kin.toolAttached = true;

            // TCP = flange moved 100 mm along its z axis; A turns about the flange x axis
            kin.SetJoints(joints, true);
            // OffsetZ = 100 puts the TCP 100 mm along the flange z axis, which is column 2 of the
            // flange pose.
            Vector3 expected = flange.GetColumnVector(3) + 100 * flange.GetColumnVector(2);
            Vector3 tcp = kin.lastPos.GetColumnVector(3);
            Assert.Equal(expected.x, tcp.x, 2);
            Assert.Equal(expected.y, tcp.y, 2);
            Assert.Equal(expected.z, tcp.z, 2);
            Vector3 zAxis = kin.lastPos.GetColumnVector(2);
            Vector3 flangeY = flange.GetColumnVector(1);
            // Turning 90 degrees about the flange x axis takes the z axis (0, 0, 1) to (0, -1, 0),
            // so the tool z axis must equal minus the flange y axis.
            Assert.Equal(-flangeY.x, zAxis.x, 3);
            Assert.Equal(-flangeY.y, zAxis.y, 3);
            Assert.Equal(-flangeY.z, zAxis.z, 3);

            Matrix44 tcpPose = new Matrix44(kin.lastPos);
            Array.Clear(kin.lastJoints, 0, kin.lastJoints.Length);
            // With the tool still attached, the inverse of the TCP pose must give the flange
            // joints back, so the offset is taken off before solving.
            kin.SetPosition(tcpPose, new double[9]);
            for (int i = 0; i < 4; i++)
                Assert.Equal(joints[i], kin.lastJoints[i], 1);
        }
        [Fact]
        public void ObjMeshesLoadIntoTrianglesAndOverlappingObjectsCollide()
        {
            string root = TestEnvironment.Prepare();
            string file = Path.Combine(root, "cube.obj");
            File.WriteAllText(file, "# cube 100 mm\nv 0 0 0\nv 100 0 0\nv 100 100 0\nv 0 100 0\nv 0 0 100\nv 100 0 100\nv 100 100 100\nv 0 100 100\n" +
                "f 1 4 3 2\nf 5 6 7 8\nf 1 2 6 5\nf 2/1 3/1 7/1 6/1\nf 3//1 4//1 8//1 7//1\nf -8 -4 -1 -5\n");
            CollisionObjectStatic a = new CollisionObjectStatic("A", "StaticObject");
            CollisionObjectStatic b = new CollisionObjectStatic("B", "StaticObject");
            CollisionPrimitiveMesh meshA = (CollisionPrimitiveMesh)a.primitives[0];
            CollisionPrimitiveMesh meshB = (CollisionPrimitiveMesh)b.primitives[0];
            meshA.LoadFromFile(file);
            meshB.LoadFromFile(file);
            Assert.Equal(12, meshA.trisOriginal.Count);
            // bbox.e holds the half extents, so a cube of 100 mm gives 50 on each axis.
            Assert.Equal(new Vector3(50, 50, 50), meshA.bbox.e);
            meshB.Resize(50);
            // After Resize(50), the test expects half extents of 25.
            Assert.Equal(new Vector3(25, 25, 25), meshB.bbox.e);

            var collisions = new System.Collections.Generic.List<string>();
            Log.EventAddedHandler handler = e => { if (e.RenderedMessage.StartsWith("Collision")) collisions.Add(e.RenderedMessage); };
            Log.Instance.EventAdded += handler;
            try
            {
                a.UpdatePosition(new Vector3(0, 0, 0), new Vector3());
                // B is placed at 80 on every axis, inside A's 0 to 100 range. It is turned 45
                // degrees, and the test expects the two to collide.
                b.UpdatePosition(new Vector3(80, 80, 80), new Vector3(45, 0, 0));
                a.TestCollision(b);
                Assert.NotEmpty(collisions);
                // Every collected message must name A then B, in the order of the TestCollision
                // call.
                Assert.All(collisions, m => Assert.StartsWith("Collision A - B", m));
                // hitTime must have been set by this hit, less than 500 ms ago.
                Assert.True((DateTime.Now - meshB.hitTime).TotalMilliseconds < 500);

                int hits = collisions.Count;
                // Moved to x 200, B no longer overlaps A, and no new collision message is logged.
                b.UpdatePosition(new Vector3(200, 0, 0), new Vector3(45, 0, 0));
                a.TestCollision(b);
                Assert.Equal(hits, collisions.Count);
            }
            finally
            {
                Log.Instance.EventAdded -= handler;
            }
        }
    }
}
