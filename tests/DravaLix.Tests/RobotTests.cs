/*
 * Tests a Cartesian robot through KinematicsManager. It jogs a joint and reads the result back,
 * drives an attached digital tool both from its desired state and from a Gripper program command,
 * and opens a project whose robot names a tool file. Every test stops the main loop in finally.
 */
using System.Collections.Generic;
using System.IO;
using DataTypes;
using Kinematic;
using Scene;
using Xunit;

namespace DravaLix.Tests
{
    public class RobotTests
    {
        [Fact]
        public void JogInJointModeMovesTheJointThroughTheMainLoop()
        {
            TestEnvironment.Prepare();
            int nr = KinematicsManager.Instance.CountRobots;
            Assert.True(KinematicsManager.Instance.AddRobot("Cartesian", "Cartesian"));
            RobotMaster robot = KinematicsManager.Instance.Robot(nr);
            try
            {
                robot.SetMode(MotionType.Joint);
                robot.SetOverride(100);
                // Joint 1 is jogged at 1 for 500 ms, then given 100 ms to settle; it must travel
                // between 10 and 100 while joint 0 stays at exactly 0.
                Blackboard.Instance.SetJogValuesJoint(new double[] { 0, 1, 0, 0, 0, 0, 0, 0, 0 });
                System.Threading.Thread.Sleep(500);
                Blackboard.Instance.SetJogValuesJoint(new double[9]);
                System.Threading.Thread.Sleep(100);

                RobotState state = robot.RobotState;
                Assert.InRange(state.axis[1], 10, 100);
                Assert.Equal(0, state.axis[0]);
                // For this robot joint 1 appears as y in the matrix's fourth column, to three
                // decimals, and the Blackboard copy at block 2 * nr must agree.
                Assert.Equal(state.axis[1], state.mat.GetColumnVector(3).y, 3);
                RobotState pose = new RobotState();
                Blackboard.Instance.GetPose(2 * nr, ref pose);
                Assert.Equal(state.axis[1], pose.axis[1], 3);
            }
            finally
            {
                Blackboard.Instance.SetJogValuesJoint(new double[9]);
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void AttachedToolFollowsThePagesOpenAndAGripperCommandAndADigitalToolSwitchesItsOutputs()
        {
            TestEnvironment.Prepare();
            int nr = KinematicsManager.Instance.CountRobots;
            Assert.True(KinematicsManager.Instance.AddRobot("Cartesian", "Cartesian"));
            RobotMaster robot = KinematicsManager.Instance.Robot(nr);
            try
            {
                robot.AttachTool();
                ToolOffset tool = robot.HardwareInterface.ToolLink;
                Assert.Equal("digital", tool.Protocol);
                // the gripper page's Open
                tool.DesiredState = 100;
                TestEnvironment.WaitFor(() => tool.CurrentState == 100);
                // State 100 must switch on both the enable and the open channels; state 0 from the
                // program must switch both off.
                Assert.True(robot.GetOutputPortState(tool.chEnable) && robot.GetOutputPortState(tool.chOpen));

                string file = Path.Combine(Blackboard.Instance.DataDirectory, "Programs", "GripperClose.xml");
                // A one-command program with Gripper Position 0, written to a fixed name that each
                // run overwrites.
                File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Program>\n<Gripper Nr=\"0\" Position=\"0\" Descr=\"\"/>\n</Program>\n");
                robot.LoadProgram(file);
                robot.StartProgram();
                TestEnvironment.WaitFor(() => tool.CurrentState == 0);
                Assert.False(robot.GetOutputPortState(tool.chEnable) || robot.GetOutputPortState(tool.chOpen));
            }
            finally
            {
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void ToolAttachedAtProjectOpenIsTheToolLinkOfTheRobotsProtocol()
        {
            string file = Path.Combine(TestEnvironment.Prepare(), "Data", "Projects", "Tool.prj");
            File.WriteAllText(file, "<Project Name=\"Tool\"><Robot Name=\"Arm\" Type=\"Cartesian\" Tool=\"gripper.xml\"/></Project>");
            var changed = new List<int>();
            // The handler is added before OpenProject so the change raised during opening is
            // caught, and it is removed in finally.
            RobotChangedHandler onChanged = nr => changed.Add(nr);
            KinematicsManager.Instance.ToolLinkChanged += onChanged;
            try
            {
                Assert.True(ProjectManager.Instance.OpenProject(file));
                RobotMaster robot = KinematicsManager.Instance.Robot(0);
                // Both must be the same object, and the event must have named robot 0.
                Assert.Same(robot.kinematic.tool, robot.HardwareInterface.ToolLink);
                Assert.Contains(0, changed);
            }
            finally
            {
                KinematicsManager.Instance.ToolLinkChanged -= onChanged;
                KinematicsManager.Instance.StopMainLoop();
            }
        }
    }
}
