/*
 * Keeps the application's single list of RobotMaster instances and is the one place the rest of
 * the program subscribes to for robot change notifications. AddRobot loads a robot from its
 * definition file and numbers it by its list position. It then wires each of the robot's events to
 * a private Rm_ handler that re-raises the matching event here, tagged with the robot number.
 * Reset unwires and clears them all. A named mutex guards list changes in AddRobot, Reset and
 * StopMainLoop, and the blackboard's ActiveRobot picks the robot that StopExecution and
 * ShutdownRobot act on. The remaining methods turn blackboard selections into a new robot pose or
 * a chain of linear moves, and route the Shift key to start, stop or pause a program.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using log4net;
using BlackboardNDT = DataTypes.Blackboard;

namespace Kinematic
{
    public class KinematicsManager
    {
        private static readonly ILog m_Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A named system mutex whose name is a fresh GUID, so no other process opens the same one.
        /// A Mutex belongs to the thread that acquired it, which is why each WaitOne here is paired
        /// with a ReleaseMutex in a finally block on the same thread. Because it is recursive, the
        /// owning thread can enter again, for example from a RobotListChanged handler.
        /// </summary>
        private readonly Mutex m_RobotListMutex = new Mutex(false, System.Guid.NewGuid().ToString());

        /// <summary>
        /// Set by StopMainLoop and left set. Reset sets it before taking the mutex and clears it
        /// only after the list is emptied, so StopRunning reads true for the whole reset.
        /// </summary>
        private bool flagStopRunning = false;

        /// <summary>
        /// A robot's position in this list is the robot number it was given in AddRobot and the
        /// number every forwarded event carries. This holds because robots are only appended under
        /// the mutex and the list is only ever cleared as a whole.
        /// </summary>
        private readonly List<RobotMaster> m_Robots = new List<RobotMaster>();
        /// <summary>
        /// Created eagerly by the static initializer, so Instance never returns null, and the
        /// private constructor keeps this the only instance.
        /// </summary>
        private static KinematicsManager m_Instance = new KinematicsManager();

        /// <summary>
        /// Each of these events is raised by the matching Rm_ handler below when any registered
        /// robot raises its own event of the same name. The argument is the robot number, which
        /// also indexes Robot(int).
        /// </summary>
        public event RobotChangedHandler OverrideChanged;
        public event RobotChangedHandler MotionTypeChanged;
        public event RobotChangedHandler ConnectionChanged;
        public event RobotChangedHandler MotionEnabledChanged;
        public event RobotChangedHandler ErrorMessageChanged;
        public event RobotChangedHandler ReplayModeChanged;
        public event RobotChangedHandler ActiveProgramChanged;
        public event RobotChangedHandler ProgramListChanged;
        public event RobotChangedHandler RunStateChanged;
        public event RobotChangedHandler CommandListChanged;
        public event RobotChangedHandler CurrentCommandNrChanged;
        public event RobotChangedHandler TemperaturesChanged;
        public event RobotChangedHandler MotorCurrentsChanged;
        public event RobotChangedHandler JointErrorsChanged;
        public event RobotChangedHandler SupplyVoltageChanged;
        public event RobotChangedHandler HardwareInterfaceChanged;
        public event RobotChangedHandler ToolLinkChanged;
        public event RobotChangedHandler ToolProtocolChanged;
        public event RobotChangedHandler CurrentGripperStateChanged;
        public event RobotChangedHandler DesiredGripperStateChanged;
        public event RobotChangedHandler OutputChannelStatesChanged;
        public event RobotChangedHandler InputChannelStatesChanged;
        public event RobotChangedHandler OutputChannelNamesChanged;
        public event RobotChangedHandler InputChannelNamesChanged;
        public event RobotChangedHandler ReferencingMandatoryChanged;
        public event RobotChangedHandler ReferencingStateChanged;
        public event RobotChangedHandler ReferencingInProgressChanged;
        public event RobotChangedHandler NumberOfCommandsChanged;
        public event RobotChangedHandler IsRunStateAwareChanged;
        public event RobotChangedHandler ActiveProgramNameChanged;
        public event RobotChangedHandler SensorChanged;
        /// <summary>
        /// Variable events carry the variable name along with the robot number.
        /// </summary>
        public event RobotVariableUpdateHandler VariableAdded;
        public event RobotVariableUpdateHandler VariableChanged;
        public event RobotVariableUpdateHandler VariableRemoved;
        /// <summary>
        /// The parameter file events pass on the file name, and ParameterFileError also passes on
        /// the robot's error message text.
        /// </summary>
        public event RobotParameterFileWrittenHandler ParameterFileWritten;
        public event RobotParameterFileErrorHandler ParameterFileError;
        
        /// <summary>
        /// Raised after a robot is appended and after Reset clears the list. Both happen while the
        /// list mutex is still held.
        /// </summary>
        public event DataTypes.ChangedHandler RobotListChanged;

        /// <summary>
        ///     A robot's remote controller reported new operation information (uptimes, program starts)
        /// </summary>
        public event RobotChangedHandler RemoteOperationInfoChanged;

        /// <summary>
        ///     Gets the robot with the given number
        /// </summary>
        public RobotMaster Robot(int robotNr)
        {
            // No range check here: an invalid number throws ArgumentOutOfRangeException from the
            // list indexer, so callers that may hold a stale number use IsValidRobotNr first.
            return m_Robots[robotNr];
        }

        /// <summary>
        ///     Gets the robot selected on the blackboard, or null when no valid robot is selected
        /// </summary>
        public RobotMaster GetActiveRobot()
        {
            int robotNr = DataTypes.Blackboard.Instance.ActiveRobot;
            // Not taken under the list mutex. The range check and the index read see the list as
            // it is at that moment.
            return IsValidRobotNr(robotNr) ? m_Robots[robotNr] : null;
        }

        /// <summary>
        ///     Raises RemoteOperationInfoChanged for the given robot
        /// </summary>
        public void OnRemoteOperationInfoChanged(int robotNr)
        {
            // Lets code outside this class raise RemoteOperationInfoChanged. Unlike the other
            // robot events, no Rm_ handler forwards it.
            RemoteOperationInfoChanged?.Invoke(robotNr);
        }

        /// <summary>
        ///     Number of robots
        /// </summary>
        public int CountRobots => m_Robots.Count;

        /// <summary>
        /// to avoid index out of range access to robot list we provide check here
        /// </summary>
        /// <param name="robotNr"></param>
        public bool IsValidRobotNr(int robotNr)
        {
            // Valid numbers run from 0 to CountRobots - 1. With two robots, -1 and 2 give false,
            // while 0 and 1 give true. With no robots every number gives false.
            if ((robotNr < 0) || (robotNr >= m_Robots.Count))
            {
                return false;
            }

            return true;
        }

        public bool StopRunning => flagStopRunning;

        public static KinematicsManager Instance => m_Instance;

        private KinematicsManager()
        {
        }

        /**
         * This must be called on shutting down the App.
         */
        public void StopMainLoop()
        {
            // Holding the mutex keeps AddRobot or Reset from changing the list while each robot is
            // being stopped.
            m_RobotListMutex.WaitOne();
            try
            {
                // The flag is set before the robots are stopped, and nothing in this class clears
                // it again except Reset.
                flagStopRunning = true;
                for (var ix = 0; ix < m_Robots.Count; ++ix)
                {
                    m_Robots[ix].Stop();
                }
            }
            finally
            {
                m_RobotListMutex.ReleaseMutex();
            }

            m_Log.InfoFormat("Main loop stopped");
        }

        public bool AddRobot(string name, string type)
        {
            // The robot object is created before the file check, but it is only added to the list
            // once Init has succeeded.
            var robot = new RobotMaster();
            string robType = type;
            // The definition file is named after the last path segment of the type, e.g. type
            // "Brand\\Model6" gives DataDirectory/Robots/Brand/Model6/Model6.xml, the same file
            // the program editor reads for the robot.
            string robFileName = type.Split('\\', '/').Last();
            // When the blackboard has no DataDirectory, the lookup falls back to ../../Data,
            // relative to the process's current working directory.
            string fileName = Path.Combine(DataTypes.Blackboard.Instance.DataDirectory ?? Path.Combine("..", "..", "Data"), "Robots", robType, robFileName + ".xml");
            // A missing file is reported by returning false after logging, not by throwing. The
            // list and the events stay untouched.
            if (!File.Exists(fileName))
            {
                m_Log.ErrorFormat("Could not add robot, file does not exist: {0}", fileName);
                return false;
            }

            // The mutex is taken before Init so that m_Robots.Count, used as the new robot number,
            // still equals the index the robot gets in Add. Otherwise two concurrent calls could
            // give the same number.
            m_RobotListMutex.WaitOne();
            try
            {
                try
                {
                    robot.Init(m_Robots.Count, name, type, fileName);
                }
                catch (Exception ex)
                {
                    // e.g. a kinematic type or protocol the robot file names that does not exist
                    m_Log.ErrorFormat("Could not add robot {0} from {1}: {2}", name, fileName, ex.Message);
                    // A robot whose Init failed is stopped and dropped. Its number is not used up,
                    // so the next robot added gets the same number.
                    robot.Stop();
                    return false;
                }

                // The robot is added before its events are wired. Anything it raises during the
                // wiring is therefore dropped until the matching handler is attached.
                m_Robots.Add(robot);
                robot.OverrideChanged += Rm_OverrideChanged;
                robot.MotionTypeChanged += Rm_MotionTypeChanged;
                robot.ConnectionChanged += Rm_ConnectionChanged;
                robot.MotionEnabledChanged += Rm_MotionEnabledChanged;
                robot.ErrorMessageChanged += Rm_ErrorMessageChanged;
                robot.ReplayModeChanged += Rm_ReplayModeChanged;
                robot.ActiveProgramChanged += Rm_ActiveProgramChanged;
                robot.ProgramListChanged += Rm_ProgramListChanged;
                robot.RunStateChanged += Rm_RunStateChanged;
                robot.CommandListChanged += Rm_CommandListChanged;
                robot.CurrentCommandNrChanged += Rm_CurrentCommandNrChanged;
                robot.TemperaturesChanged += Rm_TemperaturesChanged;
                robot.MotorCurrentsChanged += Rm_MotorCurrentsChanged;
                robot.JointErrorsChanged += Rm_JointErrorsChanged;
                robot.SupplyVoltageChanged += Rm_SupplyVoltageChanged;
                robot.HardwareInterfaceChanged += Rm_HardwareInterfaceChanged;
                robot.ToolLinkChanged += Rm_ToolLinkChanged;
                robot.ToolProtocolChanged += Rm_ToolProtocolChanged;
                robot.CurrentGripperStateChanged += Rm_CurrentGripperStateChanged;
                robot.DesiredGripperStateChanged += Rm_DesiredGripperStateChanged;
                robot.OutputChannelStatesChanged += Rm_OutputChannelStatesChanged;
                robot.InputChannelStatesChanged += Rm_InputChannelStatesChanged;
                robot.InputChannelNamesChanged += Rm_InputChannelNamesChanged;
                robot.OutputChannelNamesChanged += Rm_OutputChannelNamesChanged;
                robot.ReferencingMandatoryChanged += Rm_ReferencingMandatoryChanged;
                robot.ReferencingStateChanged += Rm_ReferencingStateChanged;
                robot.ReferencingInProgressChanged += Rm_ReferencingInProgressChanged;
                robot.ParameterFileWritten += Rm_ParameterFileWritten;
                robot.ParameterFileError += Rm_ParameterFileError;
                robot.VariableAdded += Rm_VariableAdded;
                robot.VariableChanged += Rm_VariableChanged;
                robot.VariableRemoved += Rm_VariableRemoved;
                robot.ActiveProgramNameChanged += Rm_ActiveProgramNameChanged;
                robot.NumberOfCommandsChanged += Rm_NumberOfCommandsChanged;
                robot.IsRunStateAwareChanged += Rm_IsRunStateAwareChanged;
                robot.SensorChanged += Rm_SensorChanged;

                // Subscribers run on this thread with the list mutex held, and the new robot is
                // already in the list and fully wired.
                RobotListChanged?.Invoke();
            }
            finally
            {
                m_RobotListMutex.ReleaseMutex();
            }

            // True means the robot is in the list at index CountRobots - 1 as of this call.
            return true;
        }

        /// <summary>
        /// From here on, each Rm_ handler re-raises the manager event of the same name with the
        /// arguments it received. Adding a new robot event takes four edits: an event field, a
        /// handler, a subscription in AddRobot and an unsubscription in Reset.
        /// </summary>
        private void Rm_SensorChanged(int robotNr)
        {
            SensorChanged?.Invoke(robotNr);
        }

        private void Rm_IsRunStateAwareChanged(int robotNr)
        {
            IsRunStateAwareChanged?.Invoke(robotNr);
        }

        private void Rm_NumberOfCommandsChanged(int robotNr)
        {
            NumberOfCommandsChanged?.Invoke(robotNr);
        }

        private void Rm_ActiveProgramNameChanged(int robotNr)
        {
            ActiveProgramNameChanged?.Invoke(robotNr);
        }

        /// <summary>
        /// This is the only forwarder with three arguments. The file name and error text are passed
        /// through unchanged.
        /// </summary>
        private void Rm_ParameterFileError(int robotNr, string fileName, string errorMsg)
        {
            ParameterFileError?.Invoke(robotNr,fileName, errorMsg);
        }

        private void Rm_ParameterFileWritten(int robotNr, string fileName)
        {
            ParameterFileWritten?.Invoke(robotNr, fileName);
        }

        /// <summary>
        /// The three variable forwarders share the same two-argument shape, robot number and
        /// variable name.
        /// </summary>
        private void Rm_VariableRemoved(int robotNr, string variableName)
        {
            VariableRemoved?.Invoke(robotNr, variableName);
        }

        private void Rm_VariableChanged(int robotNr, string variableName)
        {
            VariableChanged?.Invoke(robotNr, variableName);
        }

        private void Rm_VariableAdded(int robotNr, string variableName)
        {
            VariableAdded?.Invoke(robotNr, variableName);
        }

        private void Rm_ReferencingInProgressChanged(int robotNr)
        {
            ReferencingInProgressChanged?.Invoke(robotNr);
        }

        private void Rm_ReferencingStateChanged(int robotNr)
        {
            ReferencingStateChanged?.Invoke(robotNr);
        }

        private void Rm_ReferencingMandatoryChanged(int robotNr)
        {
            ReferencingMandatoryChanged?.Invoke(robotNr);
        }

        private void Rm_OutputChannelNamesChanged(int robotNr)
        {
            OutputChannelNamesChanged?.Invoke(robotNr);
        }

        private void Rm_InputChannelNamesChanged(int robotNr)
        {
            InputChannelNamesChanged?.Invoke(robotNr);
        }

        private void Rm_InputChannelStatesChanged(int robotNr)
        {
            InputChannelStatesChanged?.Invoke(robotNr);
        }

        private void Rm_OutputChannelStatesChanged(int robotNr)
        {
            OutputChannelStatesChanged?.Invoke(robotNr);
        }

        /// <summary>
        /// The two gripper forwarders are separate, so listeners can tell a change of the desired
        /// state from a change of the reported state.
        /// </summary>
        private void Rm_DesiredGripperStateChanged(int robotNr)
        {
            DesiredGripperStateChanged?.Invoke(robotNr);
        }

        private void Rm_CurrentGripperStateChanged(int robotNr)
        {
            CurrentGripperStateChanged?.Invoke(robotNr);
        }

        private void Rm_ToolProtocolChanged(int robotNr)
        {
            ToolProtocolChanged?.Invoke(robotNr);
        }

        private void Rm_ToolLinkChanged(int robotNr)
        {
            ToolLinkChanged?.Invoke(robotNr);
        }

        private void Rm_HardwareInterfaceChanged(int robotNr)
        {
            HardwareInterfaceChanged?.Invoke(robotNr);
        }

        private void Rm_SupplyVoltageChanged(int robotNr)
        {
            SupplyVoltageChanged?.Invoke(robotNr);
        }

        private void Rm_JointErrorsChanged(int robotNr)
        {
            JointErrorsChanged?.Invoke(robotNr);
        }

        private void Rm_MotorCurrentsChanged(int robotNr)
        {
            MotorCurrentsChanged?.Invoke(robotNr);
        }

        private void Rm_TemperaturesChanged(int robotNr)
        {
            TemperaturesChanged?.Invoke(robotNr);
        }

        /// <summary>
        /// Both the command list and the current command number are forwarded as separate events.
        /// </summary>
        private void Rm_CurrentCommandNrChanged(int robotNr)
        {
            CurrentCommandNrChanged?.Invoke(robotNr);
        }

        private void Rm_CommandListChanged(int robotNr)
        {
            CommandListChanged?.Invoke(robotNr);
        }

        private void Rm_RunStateChanged(int robotNr)
        {
            RunStateChanged?.Invoke(robotNr);
        }

        private void Rm_ProgramListChanged(int robotNr)
        {
            ProgramListChanged?.Invoke(robotNr);
        }

        private void Rm_ActiveProgramChanged(int robotNr)
        {
            ActiveProgramChanged?.Invoke(robotNr);
        }

        private void Rm_ReplayModeChanged(int robotNr)
        {
            ReplayModeChanged?.Invoke(robotNr);
        }

        private void Rm_ErrorMessageChanged(int robotNr)
        {
            ErrorMessageChanged?.Invoke(robotNr);
        }

        private void Rm_MotionEnabledChanged(int robotNr)
        {
            MotionEnabledChanged?.Invoke(robotNr);
        }

        /// <summary>
        /// Connection changes reach listeners only through this handler, for example after
        /// ShutdownRobot disconnects the active robot.
        /// </summary>
        private void Rm_ConnectionChanged(int robotNr)
        {
            ConnectionChanged?.Invoke(robotNr);
        }

        private void Rm_MotionTypeChanged(int robotNr)
        {
            MotionTypeChanged?.Invoke(robotNr);
        }

        /// <summary>
        /// Every handler above is detached again in Reset with the same method, which is what lets
        /// the -= there match the += from AddRobot.
        /// </summary>
        private void Rm_OverrideChanged(int robotNr)
        {
            OverrideChanged?.Invoke(robotNr);
        }

        /// <summary>
        ///     remove all robots
        /// </summary>
        public void Reset()
        {
            // This is set before waiting for the mutex, so StopRunning already reads true while
            // Reset may still be blocked behind another holder.
            flagStopRunning = true;
            m_RobotListMutex.WaitOne();
            try
            {
                // Each robot is stopped before its handlers are detached. Events it raises while
                // stopping are still forwarded.
                for (var ix = 0; ix < m_Robots.Count; ++ix)
                {
                    m_Robots[ix].Stop();
                    // We don't dispose, because the main form owns them.
                    m_Robots[ix].OverrideChanged -= Rm_OverrideChanged;
                    // This list must mirror the subscriptions in AddRobot. A handler left out here
                    // would keep a removed robot forwarding events with an old robot number that
                    // may later belong to a different robot.
                    m_Robots[ix].MotionTypeChanged -= Rm_MotionTypeChanged;
                    m_Robots[ix].ConnectionChanged -= Rm_ConnectionChanged;
                    m_Robots[ix].MotionEnabledChanged -= Rm_MotionEnabledChanged;
                    m_Robots[ix].ErrorMessageChanged -= Rm_ErrorMessageChanged;
                    m_Robots[ix].ReplayModeChanged -= Rm_ReplayModeChanged;
                    m_Robots[ix].ActiveProgramChanged -= Rm_ActiveProgramChanged;
                    m_Robots[ix].ProgramListChanged -= Rm_ProgramListChanged;
                    m_Robots[ix].RunStateChanged -= Rm_RunStateChanged;
                    m_Robots[ix].CommandListChanged -= Rm_CommandListChanged;
                    m_Robots[ix].CurrentCommandNrChanged -= Rm_CurrentCommandNrChanged;
                    m_Robots[ix].TemperaturesChanged -= Rm_TemperaturesChanged;
                    m_Robots[ix].MotorCurrentsChanged -= Rm_MotorCurrentsChanged;
                    m_Robots[ix].JointErrorsChanged -= Rm_JointErrorsChanged;
                    m_Robots[ix].SupplyVoltageChanged -= Rm_SupplyVoltageChanged;
                    m_Robots[ix].HardwareInterfaceChanged -= Rm_HardwareInterfaceChanged;
                    m_Robots[ix].ToolLinkChanged -= Rm_ToolLinkChanged;
                    m_Robots[ix].ToolProtocolChanged -= Rm_ToolProtocolChanged;
                    m_Robots[ix].CurrentGripperStateChanged -= Rm_CurrentGripperStateChanged;
                    m_Robots[ix].DesiredGripperStateChanged -= Rm_DesiredGripperStateChanged;
                    m_Robots[ix].OutputChannelStatesChanged -= Rm_OutputChannelStatesChanged;
                    m_Robots[ix].InputChannelStatesChanged -= Rm_InputChannelStatesChanged;
                    m_Robots[ix].InputChannelNamesChanged -= Rm_InputChannelNamesChanged;
                    m_Robots[ix].OutputChannelNamesChanged -= Rm_OutputChannelNamesChanged;
                    m_Robots[ix].ReferencingMandatoryChanged -= Rm_ReferencingMandatoryChanged;
                    m_Robots[ix].ReferencingStateChanged -= Rm_ReferencingStateChanged;
                    m_Robots[ix].ReferencingInProgressChanged -= Rm_ReferencingInProgressChanged;
                    m_Robots[ix].ParameterFileError -= Rm_ParameterFileError;
                    m_Robots[ix].VariableAdded -= Rm_VariableAdded;
                    m_Robots[ix].VariableChanged -= Rm_VariableChanged;
                    m_Robots[ix].VariableRemoved -= Rm_VariableRemoved;
                    m_Robots[ix].ParameterFileWritten -= Rm_ParameterFileWritten;
                    m_Robots[ix].ActiveProgramNameChanged -= Rm_ActiveProgramNameChanged;
                    m_Robots[ix].NumberOfCommandsChanged -= Rm_NumberOfCommandsChanged;
                    m_Robots[ix].IsRunStateAwareChanged -= Rm_IsRunStateAwareChanged;
                    m_Robots[ix].SensorChanged -= Rm_SensorChanged;
                }

                // After clearing, numbering restarts at 0 for the next AddRobot.
                m_Robots.Clear();
                // The flag is cleared even if StopMainLoop had set it before, so a Reset after
                // StopMainLoop makes StopRunning false again.
                flagStopRunning = false;

                // Listeners are told about the empty list while the mutex is still held.
                RobotListChanged?.Invoke();
            }
            finally
            {
                m_RobotListMutex.ReleaseMutex();
            }
        }

        /// <summary>
        ///     this is not a stop emergency, the drives are then still running!!!
        /// </summary>
        public void StopExecution()
        {
            // Only the robot selected on the blackboard is affected, and nothing happens when that
            // selection is not a valid robot number.
            if (IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))
            {
                // When the program is already NotRunning, this is a no-op with nothing logged.
                if (Robot(DataTypes.Blackboard.Instance.ActiveRobot).Ipo.RunState != Programs.RunState.NotRunning)
                {
                    m_Log.Info("Stopping program...");
                    // A remote controller is stopped by sending the text command Stop through its
                    // hardware interface, cast to HardwareProtocolCRIClient. Any other robot is
                    // stopped by ending the simulation.
                    if (Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsRemoteController())
                    {
                        ((Hardware.HardwareProtocolCRIClient)Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface).SendCmdToRobot("Stop");
                    }
                    else
                    {
                        // The program is stopped here without going through the list mutex.
                        Robot(DataTypes.Blackboard.Instance.ActiveRobot).StopSimulation();
                    }
                }
            }
        }

        public void ShutdownRobot()
        {
            // The running program is stopped first, so motion has ended before the motors are
            // disabled and the connection closed.
            StopExecution();
            if (IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))
            {
                // Without a hardware connection there is nothing to disable or disconnect, so the
                // method does nothing more.
                if (Robot(DataTypes.Blackboard.Instance.ActiveRobot).GetHWConnection())
                {
                    if (Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled())
                    {
                        try
                        {
                            // A failure while disabling is only logged, so DisconnectFromHardware
                            // still runs below.
                            Robot(DataTypes.Blackboard.Instance.ActiveRobot).DisableMotor();
                        }
                        catch (Exception ex)
                        {
                            m_Log.Error($"Error disabling robot: " + ex.Message);
                        }
                    }

                    // Disconnect runs whether or not the motors were enabled, as long as a
                    // hardware connection existed.
                    Robot(DataTypes.Blackboard.Instance.ActiveRobot).DisconnectFromHardware();
                }
            }
        }

        /// <summary>
        /// Moves the stored pose of robotNr so that its position sits at the point selected on the
        /// blackboard. The orientation is kept, and robotNr must be a valid index. The dist
        /// parameter is not read.
        /// </summary>
        public void SetRobotToSelectedPosition(int robotNr, double dist)
        {
            var name = "";
            var description = "";
            var state = new DataTypes.RobotState();
            // Only the selection's state matrix is used below. The name and description are filled
            // in but not read.
            BlackboardNDT.Instance.GetSelectionInfo(ref name, ref description, ref state);

            //set new actual position as actual position
            var robotPose = new DataTypes.RobotState();
            // The pose and offset for this robot are stored at index robotNr * 2 on the
            // blackboard, e.g. robot 1 uses slot 2.
            BlackboardNDT.Instance.GetPose(robotNr * 2, ref robotPose);

            var posOffset = new DataTypes.Vector3();
            var ABCOffset = new DataTypes.Vector3();
            // The position and ABC offsets at the robot's slot bring the selected point into the
            // robot's frame before the pose is written back.
            BlackboardNDT.Instance.GetOffset(robotNr * 2, ref posOffset, ref ABCOffset);
            // Column 3 of the 4x4 matrix holds the translation, so this takes the position of the
            // selected point.
            var selectedPos = new DataTypes.Vector3(state.mat.GetColumnVector(3));
            selectedPos -= posOffset;
            selectedPos.RotateABCDeg(ABCOffset);

            // With a selected point (100, 50, 20), a position offset (10, 0, 0), a zero ABC offset
            // and a brandTrafoZOffset of 5, the point becomes (90, 50, 15) at this line.
            selectedPos.z -= m_Robots[robotNr].kinematic.brandTrafoZOffset;

            //incorporate robot on marker offset
            var offset = new DataTypes.Vector3(BlackboardNDT.Instance.robotOnMarkerOffset);
            // The marker offset is given in the robot pose's own axes, with columns 0, 1 and 2 as
            // X, Y and Z. Continuing the example with offset (0, 0, 2) and a Z axis of (0, 0, 1),
            // the final position is (90, 50, 13).
            selectedPos -= offset.x * robotPose.mat.GetColumnVector(0);
            selectedPos -= offset.y * robotPose.mat.GetColumnVector(1);
            selectedPos -= offset.z * robotPose.mat.GetColumnVector(2);

            // Only the translation column is replaced, so the rotation already stored in robotPose
            // stays.
            robotPose.mat.SetColumnVector(3, selectedPos);

            // Writing back to the same robotNr * 2 slot that GetPose read keeps the pose and the
            // offsets on one blackboard index.
            BlackboardNDT.Instance.SetPose(robotNr * 2, robotPose);
        }

        /// <summary>
        /// Appends one linear move to the robot's interpolator for each point of every selected
        /// curve that has at least two points. Each point's position comes from the curve, and its
        /// orientation is chosen by the blackboard's programGenerationOri.
        /// </summary>
        public void GeneratePathFromCurve(int robotNr)
        {
            var numOfSelectedCurves = BlackboardNDT.Instance.selectedCurve.Count;
            // With no selected curve nothing is added and TestRunForAllRobots is not called.
            if (numOfSelectedCurves < 1)
                return;

            var st = new DataTypes.RobotState();
            // The pose is reused for every point, so with RobotOri each point keeps the
            // orientation of this starting pose, or the one set for the previous point.
            BlackboardNDT.Instance.GetPose(robotNr * 2, ref st);

            //incorporate robot on marker offset
            var offset = new DataTypes.Vector3(BlackboardNDT.Instance.robotOnMarkerOffset);

            //get transformation from real world to brand
            var posOffset = new DataTypes.Vector3();
            var ABCOffset = new DataTypes.Vector3();
            BlackboardNDT.Instance.GetOffset(robotNr * 2, ref posOffset, ref ABCOffset);

            // Read once, so all points of this call use the same orientation mode, even if the
            // blackboard setting changes during the loop.
            var ProgGenMode = BlackboardNDT.Instance.programGenerationOri;

            var cPoints = 0;
            for (var i = 0; i < numOfSelectedCurves; ++i)
            {
                var curve = BlackboardNDT.Instance.selectedCurve[i];
                var curvePoints = curve.Count;
                // Curves with fewer than two points add no moves and are not counted in cPoints,
                // although the log still counts them in the number of curves.
                if (curvePoints < 2)
                {
                    continue;
                }

                cPoints += curvePoints;

                for (var j = 0; j < curvePoints; ++j)
                {
                    var selectedPos = new DataTypes.Vector3(curve[j].pos);
                    selectedPos -= posOffset;
                    // Only the position offset and the brandTrafoZOffset are applied to a curve
                    // point. For example, a point (30, 0, 12) with offset (10, 0, 0) and a Z
                    // offset of 2 gives (20, 0, 10).
                    selectedPos[2] -= m_Robots[robotNr].kinematic.brandTrafoZOffset;

                    st.mat.SetColumnVector(3, selectedPos);

                    //calculate robot orientation
                    if (ProgGenMode != DataTypes.ProgGenOri.RobotOri)
                    {
                        // In RobotOri mode, and in any mode other than Normal and Bisectional, the
                        // three axes are not touched and the orientation carries over from the
                        // pose or the previous point.
                        if (ProgGenMode == DataTypes.ProgGenOri.Normal)
                        {
                            var x = new DataTypes.Vector3(1d, 0d, 0d);
                            var y = new DataTypes.Vector3();
                            var z = new DataTypes.Vector3(curve[j].normal1);
                            // In Normal mode, Z starts from the point's first normal and X from
                            // the world X direction. CreateCoordSystem writes back through its ref
                            // arguments, and those three vectors become the new axis columns.
                            DataTypes.Vector3.CreateCoordSystem(ref x, ref z, ref y);

                            st.mat.SetColumnVector(0, x);
                            st.mat.SetColumnVector(1, y);
                            st.mat.SetColumnVector(2, z);

                            // A, B and C are recomputed from the new matrix, so the angle fields
                            // of the state match its rotation.
                            st.mat.MatrixToABC(ref st.A, ref st.B, ref st.C);
                        }
                        else if (ProgGenMode == DataTypes.ProgGenOri.Bisectional)
                        {
                            // In Bisectional mode, Z comes from BisectingLine of the two surface
                            // normals stored on the point. Note that CreateCoordSystem receives z
                            // and x in the opposite order from the Normal branch.
                            var z = DataTypes.Vector3.BisectingLine(curve[j].normal1, curve[j].normal2);
                            var x = new DataTypes.Vector3(1f, 0f, 0f);
                            var y = new DataTypes.Vector3();
                            DataTypes.Vector3.CreateCoordSystem(ref z, ref x, ref y);

                            st.mat.SetColumnVector(0, x);
                            st.mat.SetColumnVector(1, y);
                            st.mat.SetColumnVector(2, z);

                            st.mat.MatrixToABC(ref st.A, ref st.B, ref st.C);
                        }
                    }

                    //incorporate robot on marker offset
                    selectedPos = st.mat.GetColumnVector(3);
                    selectedPos -= offset.x * st.mat.GetColumnVector(0);
                    selectedPos -= offset.y * st.mat.GetColumnVector(1);
                    selectedPos -= offset.z * st.mat.GetColumnVector(2);
                    st.mat.SetColumnVector(3, selectedPos);

                    // A separate RobotState built from st is handed to AddLin, because st itself
                    // is rewritten for the next point.
                    var nst = new DataTypes.RobotState(st);
                    m_Robots[robotNr].Ipo.AddLin(nst);
                }
            }

            // cPoints counts only points from curves with at least two points.
            m_Log.InfoFormat("Path generated from {0} curves, {1} points", numOfSelectedCurves, cPoints);

            // Called with true once all moves have been added.
            TestRunForAllRobots(true);
        }

        public void TestRunForAllRobots(bool flagResetToStartPosition)
        {
        }

        public void KeyPressedShift(int robotNr)
        {
            // An invalid robot number makes the key press a no-op.
            if (!IsValidRobotNr(robotNr))
            {
                return;
            }

            // Switch on replay mode and start program
            if (!m_Robots[robotNr].IsRunning())
            {
                // Since the program is only started when the robot isn't running, the robot is in standby after
                // the program has been executed. The next shift click restarts the program.
                m_Robots[robotNr].StartProgram();
            }
            else if (!DataTypes.Blackboard.Instance.flagOptionsReplaySpaceBarStartBreakResume)
            {
                // When the option to start, break and resume from the key is off, a press during a
                // run ends the simulation.
                m_Robots[robotNr].StopSimulation();
            }
            else
            {
                // When that option is on, a press during a run pauses the interpolation instead of
                // stopping it.
                m_Log.Debug("Pause from Shift Key");
                // pause the running interpolation
                m_Robots[robotNr].Ipo.PauseInterpolation();
            }
        }
    }
}
