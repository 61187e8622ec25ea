/*
 * Tests that the PLC interface mapping on Blackboard drives a robot: a digital input edge starts a
 * loaded program, add-joint and reference inputs act, and outputs report running and error states.
 * Most tests take the current mapping, set a few port numbers on it and hand it to WithPLC, which
 * adds a Cartesian robot, runs the body and then restores the mapping, the jog values and the main
 * loop. Inputs go in through SetDIn on block 2 * nr, and outputs are polled with
 * TestEnvironment.WaitFor.
 */
using System;
using System.IO;
using System.Threading;
using DataTypes;
using Kinematic;
using Programs;
using Xunit;

namespace DravaLix.Tests
{
    public class PLCInterfaceTests
    {
        /// <summary>
        /// Adds a Cartesian robot as the program does and activates the PLC interface with the given
        /// mapping while body runs.
        /// </summary>
        static void WithPLC(PLCInterfaceNumbers plc, Action<RobotMaster, int> body)
        {
            TestEnvironment.Prepare();
            // Taken before AddRobot, so Robot(nr) below names the robot just added; its inputs sit
            // at block 2 * nr, which is block 0 for the first robot.
            int nr = KinematicsManager.Instance.CountRobots;
            Assert.True(KinematicsManager.Instance.AddRobot("Cartesian", "Cartesian"));
            PLCInterfaceNumbers before = Blackboard.Instance.plcInterfaceNr;
            try
            {
                plc.flagActive = true;
                Blackboard.Instance.plcInterfaceNr = plc;
                body(KinematicsManager.Instance.Robot(nr), nr);
            }
            finally
            {
                // This runs in finally, so a failed assertion cannot leave this test's mapping, a
                // jog or a running loop behind for the next test.
                Blackboard.Instance.plcInterfaceNr = before;
                Blackboard.Instance.SetJogValuesJoint(new double[9]);
                KinematicsManager.Instance.StopMainLoop();
            }
        }

        [Fact]
        public void PlayInputEdgeStartsTheLoadedProgramAndTheRunningOutputsFollow()
        {
            PLCInterfaceNumbers plc = Blackboard.Instance.plcInterfaceNr;
            plc.InPlay = 0;
            plc.OutProgramRunning = 1;
            plc.OutProgramNotRunning = 2;
            WithPLC(plc, (robot, nr) =>
            {
                // A fresh name on each run keeps this program apart from any other in the shared
                // Data copy.
                string file = Path.Combine(Blackboard.Instance.DataDirectory, "Programs", Guid.NewGuid().ToString("N") + ".xml");
                // One joint move sets a1 to 40, and a 0.5 s wait follows so the 50 ms polls can
                // see output 1 while the program runs; the last assertion checks axis 0 against
                // that 40 to one decimal place.
                File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Program>\n" +
                    "<Joint AbortCondition=\"\" Nr=\"0\" Source=\"Numerical\" velPercent=\"100\" acc=\"100\" smooth=\"0\" a1=\"40\" a2=\"0\" a3=\"0\" a4=\"0\" a5=\"0\" a6=\"0\" e1=\"0\" e2=\"0\" e3=\"0\" Descr=\"\"/>\n" +
                    "<Wait Nr=\"1\" Type=\"Time\" Seconds=\"0.5\" Descr=\"\"/>\n</Program>\n");
                robot.LoadProgram(file);
                TestEnvironment.WaitFor(() => robot.GetOutputPortState(2));
                Assert.False(robot.GetOutputPortState(1));

                // Input 0 is InPlay above, and its rising edge alone must start the program, with
                // no StartProgram call.
                Blackboard.Instance.SetDIn(2 * nr, 0, true);
                TestEnvironment.WaitFor(() => robot.GetOutputPortState(1));
                Assert.False(robot.GetOutputPortState(2));
                TestEnvironment.WaitFor(() => robot.RunState == RunState.NotRunning);
                TestEnvironment.WaitFor(() => !robot.GetOutputPortState(1) && robot.GetOutputPortState(2));
                Assert.Equal(40, robot.RobotState.axis[0], 1);
            });
        }

        [Fact]
        public void ErrorOutputsAndTextShowTheModulesErrorsAndAJointLimitUntilResetNotTheProtocolsStatusText()
        {
            // The mapping is set by hand because the robot comes from HardwareTests.WithCanRobot,
            // and the finally below restores it.
            PLCInterfaceNumbers before = Blackboard.Instance.plcInterfaceNr;
            PLCInterfaceNumbers plc = before;
            plc.flagActive = true;
            plc.OutNoError = 4;
            plc.OutError = 5;
            Blackboard.Instance.plcInterfaceNr = plc;
            try
            {
                HardwareTests.WithCanRobot((robot, modules) =>
                {
                    // not enabled, the modules report error 4
                    TestEnvironment.WaitFor(() => robot.GetOutputPortState(5));
                    robot.EnableMotor();
                    TestEnvironment.WaitFor(() => robot.GetOutputPortState(4));
                    Assert.False(robot.GetOutputPortState(5));

                    robot.SetMode(MotionType.Joint);
                    robot.SetOverride(100);
                    // A negative jog on joint 0 runs it into its limit, which must raise output 5
                    // and drop output 4.
                    Blackboard.Instance.SetJogValuesJoint(new double[] { -1, 0, 0, 0, 0, 0, 0, 0, 0 });
                    TestEnvironment.WaitFor(() => robot.GetOutputPortState(5) && !robot.GetOutputPortState(4));
                    Blackboard.Instance.SetJogValuesJoint(new double[9]);
                    // the limit's text stands until Reset
                    Thread.Sleep(100);
                    // After the jog ends the text must still carry the kinematic prefix, and only
                    // ResetError clears both it and the error output.
                    Assert.StartsWith("Kinematic: ", robot.ErrorMessage);
                    robot.ResetError();
                    TestEnvironment.WaitFor(() => robot.GetOutputPortState(4) && !robot.GetOutputPortState(5));
                    Assert.DoesNotContain("Kinematic", robot.ErrorMessage);
                });
            }
            finally
            {
                Blackboard.Instance.plcInterfaceNr = before;
            }
        }

        [Fact]
        public void AddJointInputTeachesTheFirstCommandOfAnEmptyProgram()
        {
            PLCInterfaceNumbers plc = Blackboard.Instance.plcInterfaceNr;
            plc.InAddJointCommand = 6;
            WithPLC(plc, (robot, nr) =>
            {
                Assert.Equal(0, robot.Ipo.Program(0).CountCommands);
                // Input 6 is InAddJointCommand; one edge must take the empty program 0 to exactly
                // one command.
                Blackboard.Instance.SetDIn(2 * nr, 6, true);
                TestEnvironment.WaitFor(() => robot.Ipo.Program(0).CountCommands == 1);
            });
        }

        /// <summary>
        /// Runs once with no RefSequence and once with a sequence that holds only joint 1.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData(new[] { 1 })]
        public void RequestReferenceInputReferencesTheJointsInTheirSequence(int[] sequence)
        {
            PLCInterfaceNumbers plc = Blackboard.Instance.plcInterfaceNr;
            plc.InRequestReference = 3;
            plc.RefSequence = sequence;
            WithPLC(plc, (robot, nr) =>
            {
                robot.SetMode(MotionType.Joint);
                robot.SetOverride(100);
                // Joints 0 and 1 are first jogged past 5, so referencing has motion to undo.
                Blackboard.Instance.SetJogValuesJoint(new double[] { 1, 1, 0, 0, 0, 0, 0, 0, 0 });
                TestEnvironment.WaitFor(() => robot.RobotState.axis[0] > 5 && robot.RobotState.axis[1] > 5);
                Blackboard.Instance.SetJogValuesJoint(new double[9]);

                Blackboard.Instance.SetDIn(2 * nr, 3, true);
                TestEnvironment.WaitFor(() => robot.RobotState.axis[1] == 0 && (sequence != null || robot.RobotState.axis[0] == 0));
                // The extra 200 ms gives a late move of joint 0 time to show. Joint 0 must be at 0
                // exactly when the sequence is null, and away from 0 when only joint 1 is listed.
                Thread.Sleep(200);
                Assert.Equal(sequence == null, robot.RobotState.axis[0] == 0);
            });
        }
    }
}
