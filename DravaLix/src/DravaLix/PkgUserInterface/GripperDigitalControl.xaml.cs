/*
 * Enables the open and close buttons for the active robot's digital gripper and writes the target
 * state when one is pressed. Seven manager and blackboard events plus Loaded all lead to one
 * refresh, marshalled to the UI thread, that recomputes both buttons from scratch. The buttons are
 * live only while the robot has a hardware interface with a tool link, is not running a program,
 * and is either disconnected or has its motors enabled. The desired state then decides which of
 * the two is offered.
 */
using DataTypes;
using Kinematic;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for GripperDigitalControl.xaml
    /// </summary>
    public partial class GripperDigitalControl : UserControl
    {
        public GripperDigitalControl()
        {
            InitializeComponent();

            KinematicsManager.Instance.CurrentGripperStateChanged += OnCurrentGripperStateChanged;
            KinematicsManager.Instance.DesiredGripperStateChanged += OnDesiredGripperStateChanged;
            Blackboard.Instance.ActiveRobotChanged += OnActiveRobotChanged;
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            KinematicsManager.Instance.ToolLinkChanged += OnToolLinkChanged;
            KinematicsManager.Instance.RunStateChanged += OnRunStateChanged;
            KinematicsManager.Instance.MotionEnabledChanged += OnMotionEnabledChanged;

            Loaded += OnLoaded;
        }

        #region Update Events
        private void OnMotionEnabledChanged(int robotNr)
        {
            UpdateState();
        }
        private void OnRunStateChanged(int robotNr)
        {
            UpdateState();
        }
        private void OnToolLinkChanged(int robotNr)
        {
            UpdateState();
        }
        private void OnDesiredGripperStateChanged(int robotNr)
        {
            UpdateState();
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateState();
        }
        private void OnRobotListChanged()
        {
            UpdateState();
        }
        private void OnActiveRobotChanged()
        {
            UpdateState();
        }
        #endregion

        private delegate void UpdateInvoker();
        private void InvokeUpdateState()
        {
            if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot) && 
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface != null &&
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink != null &&
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
            {
                // A robot that is not connected passes this check whatever its motors do; because
                // of short-circuit evaluation, GetMotorEnabled is only queried for a connected
                // robot.
                if (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected ||
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled())
                {
                    double currentState = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.CurrentState;
                    double desiredState = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState;

                    // The threshold of 50 splits the scale written by the click handlers: after
                    // Open (100) only Close is enabled, after Close (0) only Open is enabled, and
                    // a value of exactly 50 falls on the closed side and enables Open.
                    if (desiredState > 50f)
                    {
                        CloseFullButton.IsEnabled = true;
                        OpenFullButton.IsEnabled = false;
                    }
                    else
                    {
                        CloseFullButton.IsEnabled = false;
                        OpenFullButton.IsEnabled = true;
                    }
                    // Returning here skips the lines below that disable both buttons.
                    return;
                }
            }
            // Reached when any precondition fails: no valid robot, no hardware interface or tool
            // link, a running program, or a connected robot with motors off.
            CloseFullButton.IsEnabled = false;
            OpenFullButton.IsEnabled = false;
        }
        private void UpdateState()
        {
            // Off the UI thread the refresh is queued asynchronously, since WPF buttons may only
            // be changed from their dispatcher thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateState));
                return;
            }
            InvokeUpdateState();
        }
        private void OnCurrentGripperStateChanged(int robotNr)
        {
            UpdateState();
        }
        private void OnOpenFull_Click(object sender, RoutedEventArgs e)
        {
            // Only the robot number is re-checked here. The value 100 is the open end of the scale
            // that the refresh compares against 50, so once the refresh runs again only Close is
            // offered.
            if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState = 100f;
            }
        }
        private void OnCloseFull_Click(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                // The value 0 is the closed end of the scale; on the next refresh only Open is
                // offered.
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState = 0.0f;
            }
        }
    }
}
