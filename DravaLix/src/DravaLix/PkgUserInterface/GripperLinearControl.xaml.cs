/*
 * Shows the active robot's gripper opening as a percentage and lets the user drive it fully open
 * (100), fully closed (0) or in steps of 10. The constructor subscribes to events on the
 * KinematicsManager and Blackboard singletons, and each of them, like Loaded, only calls
 * UpdateState. UpdateState moves the work onto the UI thread, where InvokeUpdateState reads the
 * active robot's tool link and sets the progress bar, the text and the four buttons. The click
 * handlers write only ToolLink.DesiredState and never touch the buttons themselves. The control
 * keeps no fields of its own; all state is read from the two singletons on each refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Kinematic;
using DataTypes;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for GripperLinearControl.xaml
    /// </summary>
    public partial class GripperLinearControl : UserControl
    {
        /// <summary>
        /// Percent-based gripper control with full open/close and 10-point steps; it uses the same
        /// enabling rules as the digital control.
        /// </summary>
        public GripperLinearControl()
        {
            InitializeComponent();

            // The handlers ignore their robotNr argument and re-read the active robot, so a change
            // on any robot causes a full refresh of this control.
            KinematicsManager.Instance.CurrentGripperStateChanged += OnCurrentGripperStateChanged;
            KinematicsManager.Instance.DesiredGripperStateChanged += OnDesiredGripperStateChanged;
            Blackboard.Instance.ActiveRobotChanged += OnActiveRobotChanged;
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            KinematicsManager.Instance.ToolLinkChanged += OnToolLinkChanged;
            KinematicsManager.Instance.RunStateChanged += OnRunStateChanged;
            KinematicsManager.Instance.MotionEnabledChanged += OnMotionEnabledChanged;

            // The first display is computed on Loaded rather than in the constructor.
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

        /// <summary>
        /// Delegate type that lets InvokeUpdateState be passed to Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void UpdateInvoker();
        private void InvokeUpdateState()
        {
            // The && operator short-circuits, so a null HardwareInterface stops evaluation before
            // ToolLink is read, and a null ToolLink stops it before RunState is compared.
            if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot) &&
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface != null &&
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink != null &&
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
            {
                // An unconnected robot passes this test; a connected robot also needs
                // GetMotorEnabled to return true.
                if (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected ||
                    KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled())
                {
                    double currentState = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.CurrentState;
                    double desiredState = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState;

                    // The bar and the text show the measured CurrentState, while the buttons
                    // follow DesiredState, so the display can lag a pending command.
                    ProgressOpen.Value = currentState;
                    // The numeric currentState is passed to the localized format string looked up
                    // by the GripperLinearState key.
                    PercentOpen.Text = string.Format(App.LoadString("GripperLinearState"), currentState);

                    // Close buttons are disabled only once the desired state reaches 0 or below,
                    // and Open buttons once it reaches 100 or above, so a step can never push past
                    // the ends.
                    if (desiredState > 0f)
                    {
                        CloseFullButton.IsEnabled = true;
                        CloseStepButton.IsEnabled = true;
                    }
                    else
                    {
                        CloseFullButton.IsEnabled = false;
                        CloseStepButton.IsEnabled = false;
                    }
                    if (desiredState < 100f)
                    {
                        OpenFullButton.IsEnabled = true;
                        OpenStepButton.IsEnabled = true;
                    }
                    else
                    {
                        OpenFullButton.IsEnabled = false;
                        OpenStepButton.IsEnabled = false;
                    }
                    // Returning here skips the reset block below.
                    return;
                }
            }
            // With no usable robot, tool link, stopped state or enabled motors, the display resets
            // to 0 % and every button is disabled.
            ProgressOpen.Value = 0f;
            // This fixed text is used instead of the localized format string.
            PercentOpen.Text = "0 %";
            OpenFullButton.IsEnabled = false;
            OpenStepButton.IsEnabled = false;
            CloseFullButton.IsEnabled = false;
            CloseStepButton.IsEnabled = false;
        }
        private void UpdateState()
        {
            // Events may be raised on threads other than the UI thread, and WPF controls may only
            // be changed on the thread that owns them. BeginInvoke queues the refresh and returns
            // at once, so the thread raising the event does not wait for it.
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
            if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                // Only the robot number is validated here; setting DesiredState is expected to
                // raise DesiredGripperStateChanged, which then refreshes the buttons.
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState = 100f;
            }
        }
        private void OnCloseFull_Click(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState = 0.0f;
            }
        }
        private void OnOpenStep_Click(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                // The step starts from DesiredState, not CurrentState, so repeated clicks add up
                // while the gripper is still moving. For example, with desired 40 and current 20,
                // one click sets 50.
                double desiredState = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState;
                // The step is clamped at 100; for example, 95 + 10 gives 100 rather than 105.
                desiredState = Math.Min(100, desiredState + 10f);
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState = desiredState;
            }
        }
        private void OnCloseStep_Click(object sender, RoutedEventArgs e)
        {
            if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                // As with opening, the step builds on the desired value. For example, desired 40
                // becomes 30 whatever the measured state is.
                double desiredState = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState;
                // The step is clamped at 0; for example, 5 - 10 gives 0 rather than -5.
                desiredState = Math.Max(0, desiredState - 10f);
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.DesiredState = desiredState;
            }
        }
    }
}
