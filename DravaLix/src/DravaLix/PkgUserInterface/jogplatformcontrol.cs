/*
 * Shows the active robot's platform position as X, Y and RZ readouts and lets the user jog it in
 * each of those three directions with press-and-hold buttons. Handlers for six Blackboard and
 * KinematicsManager events are attached on Loaded and detached on Unloaded, and each of them ends
 * in UpdateValues. UpdateValues moves the refresh onto the control's dispatcher thread. There,
 * InvokeUpdateValues reads the pose, writes the three texts and enables or disables the six
 * buttons. A button press sends a six-element Cartesian jog vector with one nonzero entry to the
 * Blackboard, and releasing the button sends an all-zero vector.
 */
using DataTypes;
using Kinematic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for JogPlatformControl.xaml
    /// </summary>
    public partial class JogPlatformControl : UserControl
    {
        /// <summary>
        /// Jog magnitude written into the jog vector; minus buttons send its negative, plus buttons
        /// send it as is.
        /// </summary>
        static readonly double m_JogAmount = 1;

        public JogPlatformControl()
        {
            InitializeComponent();

            // Handlers attach on Loaded rather than here so that each Loaded is paired with the
            // matching detach in Unloaded, and the singletons do not keep calling a control that
            // has been removed.
            Loaded += JogPlatformControl_Loaded;
            Unloaded += JogPlatformControl_Unloaded;
        }

        /// <summary>
        /// Detaches exactly the six handlers that JogPlatformControl_Loaded attaches, so loading
        /// the control again does not subscribe them twice.
        /// </summary>
        private void JogPlatformControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Blackboard.Instance.PoseChanged -= OnPoseChanged;
            Blackboard.Instance.ActiveRobotChanged -= OnActiveRobotChanged;
            Blackboard.Instance.SceneChanged -= OnSceneChanged;
            KinematicsManager.Instance.RobotListChanged -= OnRobotListChanged;
            KinematicsManager.Instance.RunStateChanged -= OnRunStateChanged;
            KinematicsManager.Instance.MotionEnabledChanged -= OnMotionEnabledChanged;
        }

        private void JogPlatformControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Refreshes once before subscribing so the readouts are filled in even if no event
            // arrives.
            UpdateValues();

            Blackboard.Instance.PoseChanged += OnPoseChanged;
            Blackboard.Instance.SceneChanged += OnSceneChanged;
            Blackboard.Instance.ActiveRobotChanged += OnActiveRobotChanged;
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            KinematicsManager.Instance.RunStateChanged += OnRunStateChanged;
            KinematicsManager.Instance.MotionEnabledChanged += OnMotionEnabledChanged;
        }

        /// <summary>
        /// The robot number is ignored, because InvokeUpdateValues always reads the active robot
        /// itself.
        /// </summary>
        private void OnMotionEnabledChanged(int robotNr)
        {
            UpdateValues();
        }

        private void OnSceneChanged()
        {
            UpdateValues();
        }

        private void OnRunStateChanged(int robotNr)
        {
            UpdateValues();
        }

        private void OnRobotListChanged()
        {
            UpdateValues();
        }

        private void OnActiveRobotChanged()
        {
            UpdateValues();
        }

        /// <summary>
        /// Only pose changes of the active robot, with a number that KinematicsManager accepts as
        /// valid, trigger a refresh; other robots' updates are dropped.
        /// </summary>
        private void OnPoseChanged(int nr)
        {
            // if the robot that is affected is not our robot --> return
            if (nr != Blackboard.Instance.ActiveRobot)
                return;

            if (!KinematicsManager.Instance.IsValidRobotNr(nr))
                return;

            UpdateValues();
        }

        /// <summary>
        /// Delegate type needed to pass InvokeUpdateValues to Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void UpdateInvoker();
        /// <summary>
        /// Must run on the control's dispatcher thread, because it writes control properties;
        /// UpdateValues ensures this.
        /// </summary>
        private void InvokeUpdateValues()
        {
            // With no valid active robot, all three readouts show the not-available text in gray
            // and all six buttons are disabled, and the method returns before reading any pose.
            if (!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                ValueX.Text = App.LoadString("JogPlatformControlNotAvailable");
                ValueY.Text = App.LoadString("JogPlatformControlNotAvailable");
                ValueRZ.Text = App.LoadString("JogPlatformControlNotAvailable");

                ValueX.SetResourceReference(ForegroundProperty, "GrayBrush2");
                ValueY.SetResourceReference(ForegroundProperty, "GrayBrush2");
                ValueRZ.SetResourceReference(ForegroundProperty, "GrayBrush2");

                MinusX.IsEnabled = false;
                MinusY.IsEnabled = false;
                MinusRZ.IsEnabled = false;

                PlusX.IsEnabled = false;
                PlusY.IsEnabled = false;
                PlusRZ.IsEnabled = false;

                return;
            }

            RobotState currentState = new RobotState();
            // The pose slot is twice the active robot number, so active robot 1 reads slot 2 and
            // robot 0 reads slot 0.
            Blackboard.Instance.GetPose(2 * Blackboard.Instance.ActiveRobot, ref currentState);

            // Reduces the platform pose to planar x, y and rotation rz.
            PlatformKinematic.PoseToPosition2D(currentState.platformPosition, out float x, out float y, out float rz);

            // x is divided by 1000 before formatting, so an x of 2500 is passed to the format
            // string as 2.5.
            ValueX.Text = string.Format(App.LoadString("JogPlatformControlFormatMM"), x / 1000f);
            ValueX.SetResourceReference(ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            // A jog button is enabled only when the robot is not running and it is either not
            // connected or connected with its motor enabled; all six buttons repeat this same
            // expression, so a change to the rule has to be made in each of them.
            MinusX.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning
                                && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected
                                     || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());
            PlusX.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning
                                && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected
                                     || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());

            ValueY.Text = string.Format(App.LoadString("JogPlatformControlFormatMM"), y / 1000f);
            ValueY.SetResourceReference(ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            MinusY.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning
                                && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected
                                     || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());
            PlusY.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning
                                && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected
                                     || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());

            // rz is formatted as is, without the 1000 divisor used for x and y.
            ValueRZ.Text = string.Format(App.LoadString("JogPlatformControlFormatDeg"), rz);
            ValueRZ.SetResourceReference(ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            MinusRZ.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning
                                && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected
                                     || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());
            PlusRZ.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning
                                && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected
                                     || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());
        }

        /// <summary>
        /// Events may arrive on other threads; BeginInvoke queues the refresh without waiting for
        /// it, while a call already on the dispatcher thread refreshes right away.
        /// </summary>
        private void UpdateValues()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateValues));
                return;
            }

            InvokeUpdateValues();
        }

        /// <summary>
        /// Jog vector slot 0 drives X, slot 1 drives Y and slot 2 drives RZ; the remaining three
        /// slots stay zero.
        /// </summary>
        private void MinusX_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            poses[0] = -m_JogAmount;
            Blackboard.Instance.SetJogValuesCart(poses);
        }

        /// <summary>
        /// Releasing the button sends an all-zero vector so jogging stops; every Up handler does
        /// the same.
        /// </summary>
        private void MinusX_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            Blackboard.Instance.SetJogValuesCart(poses);
        }

        /// <summary>
        /// Slot 0 set to +m_JogAmount jogs X in the positive direction.
        /// </summary>
        private void PlusX_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            poses[0] = m_JogAmount;
            Blackboard.Instance.SetJogValuesCart(poses);
        }

        private void PlusX_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            Blackboard.Instance.SetJogValuesCart(poses);
        }

        /// <summary>
        /// Slot 1 set to -m_JogAmount jogs Y in the negative direction.
        /// </summary>
        private void MinusY_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            poses[1] = -m_JogAmount;
            Blackboard.Instance.SetJogValuesCart(poses);
        }

        private void MinusY_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            Blackboard.Instance.SetJogValuesCart(poses);
        }

        private void PlusY_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            poses[1] = m_JogAmount;
            Blackboard.Instance.SetJogValuesCart(poses);
        }

        private void PlusY_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            Blackboard.Instance.SetJogValuesCart(poses);
        }

        /// <summary>
        /// RZ uses slot 2, not a later slot of the six.
        /// </summary>
        private void MinusRZ_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            poses[2] = -m_JogAmount;
            Blackboard.Instance.SetJogValuesCart(poses);
        }

        private void MinusRZ_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            Blackboard.Instance.SetJogValuesCart(poses);
        }

        private void PlusRZ_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            poses[2] = m_JogAmount;
            Blackboard.Instance.SetJogValuesCart(poses);
        }

        private void PlusRZ_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] poses = new double[6];
            for (var i = 0; i < 6; i++)
                poses[i] = 0.0;
            Blackboard.Instance.SetJogValuesCart(poses);
        }
    }
}
