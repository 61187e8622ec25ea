/*
 * Shows the active robot's nine joint values (rows A1–A6 and E1–E3) and sends jog commands while
 * the user holds a plus or minus button. Loaded subscribes to pose, robot, scene, run-state and
 * motor events on the Blackboard and KinematicsManager singletons, and Unloaded removes them
 * again. Every event ends in UpdateValues, which moves the work to the dispatcher thread.
 * InvokeUpdateValues then reads the pose and sets each row's text, brush and button enablement.
 * The mouse-down handlers send a nine-element array with one joint set to plus or minus
 * m_JogAmount to Blackboard.SetJogValuesJoint; mouse-up and main-window deactivation send all
 * zeros to stop the jog.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using DataTypes;
using Kinematic;
using log4net;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for JogJointsControl.xaml
    /// </summary>
    public partial class JogJointsControl : UserControl
    {
        /// <summary>
        /// Delegate type used to wrap InvokeUpdateValues so it can be queued with
        /// Dispatcher.BeginInvoke from UpdateValues.
        /// </summary>
        private delegate void UpdateInvoker();
        /// <summary>
        /// Jog magnitude written into the selected joint's slot, negated for the minus buttons. The
        /// same 1.0 is used for every joint, whether JointUnits reports it as angular or linear.
        /// </summary>
        private static readonly double m_JogAmount = 1.0;

        /// <summary>
        /// Create jog joints control
        /// </summary>
        public JogJointsControl()
        {
            // Builds the XAML-declared text fields and buttons (ValueA1, MinusA1, PlusA1 and so
            // on). InvokeUpdateValues and the handlers below need them, so this must run before
            // anything else.
            InitializeComponent();
            // Subscriptions to the shared singletons are added on Loaded and removed on Unloaded,
            // so they exist only while the control is in the visual tree. The two lists must be
            // kept in step.
            Loaded += JogJointsControl_Loaded;
            Unloaded += JogJointsControl_Unloaded;
            // The deactivation handler is attached once at construction, not on Loaded, so it
            // stays attached across Loaded/Unloaded cycles. MainWindow.Instance must already exist
            // when this control is created.
            MainWindow.Instance.Deactivated += Window_Deactivated;
        }

        /// <summary>
        /// Events when the scene is unloaded handler to remove listeners
        /// Unloaded event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void JogJointsControl_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Mirrors the six subscriptions made in JogJointsControl_Loaded one for one. Any event
            // added there needs its matching removal here, or the singleton would keep calling
            // this control after it leaves the tree.
            Blackboard.Instance.PoseChanged -= OnPoseChanged;
            Blackboard.Instance.ActiveRobotChanged -= OnActiveRobotChanged;
            Blackboard.Instance.SceneChanged -= OnSceneChanged;
            KinematicsManager.Instance.RobotListChanged -= OnRobotListChanged;
            KinematicsManager.Instance.RunStateChanged -= OnRunStateChanged;
            KinematicsManager.Instance.MotionEnabledChanged -= OnMotionEnabledChanged;
        }

        /// <summary>
        /// Events when the scene is loaded to add listeners
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void JogJointsControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Refreshes the display once before subscribing, so the rows show the current state
            // even if no event fires after loading.
            UpdateValues();

            // Every handler attached below ends in UpdateValues. Only OnPoseChanged filters its
            // events before refreshing.
            Blackboard.Instance.PoseChanged += OnPoseChanged;
            Blackboard.Instance.ActiveRobotChanged += OnActiveRobotChanged;
            Blackboard.Instance.SceneChanged += OnSceneChanged;
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            KinematicsManager.Instance.RunStateChanged += OnRunStateChanged;
            KinematicsManager.Instance.MotionEnabledChanged += OnMotionEnabledChanged;
        }

        /// <summary>
        /// Called when the motors is disabled/enabled
        /// </summary>
        /// <param name="robotNr"></param>
        private void OnMotionEnabledChanged(int robotNr)
        {
            // The robot number is ignored, and the whole display is refreshed for a change on any
            // robot. Motor state feeds the button enablement through
            // HardwareInterface.GetMotorEnabled.
            UpdateValues();
        }

        /// <summary>
        /// Called once when the sccene has finished loading.
        /// </summary>
        private void OnSceneChanged()
        {
            // A scene change can replace the robots, so every row is rebuilt from the current
            // active robot.
            UpdateValues();
        }

        /// <summary>
        /// Called when run state changes
        /// </summary>
        /// <param name="robotNr"></param>
        private void OnRunStateChanged(int robotNr)
        {
            // Run state decides whether the jog buttons are enabled; they are enabled only while
            // the active robot is NotRunning. As with the motor event, the robot number is not
            // checked.
            UpdateValues();
        }

        /// <summary>
        /// Called when the list of robots active changes
        /// </summary>
        private void OnRobotListChanged()
        {
            // A changed robot list can make the active robot number valid or invalid, which
            // switches between the normal rows and the all-unavailable layout.
            UpdateValues();
        }

        /// <summary>
        /// Called when the active robot changes
        /// </summary>
        private void OnActiveRobotChanged()
        {
            // The active robot decides which pose slot is read and which joints exist, so every
            // row is recomputed.
            UpdateValues();
        }

        /// <summary>
        /// Called whenever the position has changed for a robot.
        /// </summary>
        /// <param name="nr"></param>
        private void OnPoseChanged(int nr)
        {
            // Pose events for robots other than the active one are dropped, because this control
            // only shows the active robot.
            if (nr != Blackboard.Instance.ActiveRobot)
                return;
            // An invalid number also ends here without queuing a refresh. If InvokeUpdateValues
            // ran, it would show the unavailable layout.
            if (!KinematicsManager.Instance.IsValidRobotNr(nr))
                return;
            UpdateValues();
        }
        
        /// <summary>
        /// Given a joint, get a text string with the joint units. Based on joint type
        /// </summary>
        /// <param name="joint"></param>
        /// <returns></returns>
        private static string JointUnits(int joint)
        {
            // Joints 0 to 8 match the nine display rows. Any other index throws before the robot
            // is looked up.
            if (joint < 0) throw new ArgumentOutOfRangeException();
            if (joint >= 9) throw new ArgumentOutOfRangeException();
            // Joints 0–5 must lie below the kinematic's nrOfAxis; joints 6–8 are not checked
            // against it. Example: on a robot with nrOfAxis 4, JointUnits(4) throws
            // ArgumentException. InvokeUpdateValues calls this only after HasJoint is true for
            // that index.
            if (joint < 6 && joint >= KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis) throw new System.ArgumentException();

            // Returns a localized resource that InvokeUpdateValues uses as the String.Format
            // pattern. The axis value appears only if that resource contains a {0} placeholder.
            switch (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.GetJointType(joint))
            {
                case JointType.Angular:
                    return App.LoadString("JogJointsControlFormatDeg");
                case JointType.Linear:
                    return App.LoadString("JogJointsControlFormatMM");
            }
            // Any joint type other than Angular or Linear throws. The exception leaves
            // InvokeUpdateValues partway through, leaving the rows after that joint unchanged.
            throw new System.NotSupportedException();
        }
        
        /// <summary>
        /// Update the text values.
        /// </summary>
        private void InvokeUpdateValues()
        {
            
            // With no valid active robot, all nine rows show the unavailable text in the
            // GrayBrush2 brush and all eighteen buttons are disabled. The early return means no
            // pose is read and JointUnits is never called.
            if (!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                ValueA1.Text = App.LoadString("JogJointsControlNotAvailable");
                ValueA2.Text = App.LoadString("JogJointsControlNotAvailable");
                ValueA3.Text = App.LoadString("JogJointsControlNotAvailable");
                ValueA4.Text = App.LoadString("JogJointsControlNotAvailable");
                ValueA5.Text = App.LoadString("JogJointsControlNotAvailable");
                ValueA6.Text = App.LoadString("JogJointsControlNotAvailable");
                ValueE1.Text = App.LoadString("JogJointsControlNotAvailable");
                ValueE2.Text = App.LoadString("JogJointsControlNotAvailable");
                ValueE3.Text = App.LoadString("JogJointsControlNotAvailable");
                ValueA1.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                ValueA2.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                ValueA3.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                ValueA4.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                ValueA5.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                ValueA6.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                ValueE1.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                ValueE2.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                ValueE3.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                MinusA1.IsEnabled = false;
                MinusA2.IsEnabled = false;
                MinusA3.IsEnabled = false;
                MinusA4.IsEnabled = false;
                MinusA5.IsEnabled = false;
                MinusA6.IsEnabled = false;
                MinusE1.IsEnabled = false;
                MinusE2.IsEnabled = false;
                MinusE3.IsEnabled = false;
                PlusA1.IsEnabled = false;
                PlusA2.IsEnabled = false;
                PlusA3.IsEnabled = false;
                PlusA4.IsEnabled = false;
                PlusA5.IsEnabled = false;
                PlusA6.IsEnabled = false;
                PlusE1.IsEnabled = false;
                PlusE2.IsEnabled = false;
                PlusE3.IsEnabled = false;
                return;
            }

            // The state is filled through the ref parameter by GetPose. Its axis array is indexed
            // 0–8 in the same order as the rows.
            RobotState state = new RobotState();
            {
                // The pose slot is twice the robot number. Example: active robot 1 reads slot 2
                // and active robot 0 reads slot 0.
                Blackboard.Instance.GetPose(2 * Blackboard.Instance.ActiveRobot, ref state);// calculated state

                // Each of the nine blocks below applies the same rule to one joint. If HasJoint is
                // true, the value is formatted with its unit and shown in the accent brush. Both
                // buttons are enabled only when RunState is NotRunning and either the robot is not
                // connected or its motors are enabled. Example: a connected robot with motors off
                // gets disabled buttons, while a disconnected idle robot gets enabled ones.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(0))
                {
                    // Joint 0 is shown in row A1; the axis index, the JointUnits argument and the
                    // HasJoint argument must all match.
                    ValueA1.Text = String.Format(JogJointsControl.JointUnits(0), state.axis[0]);
                    ValueA1.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    MinusA1.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                    PlusA1.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                }
                else
                {
                    // A missing joint is greyed and both of its buttons are disabled, whatever the
                    // run state.
                    ValueA1.Text = App.LoadString("JogJointsControlNotAvailable");
                    ValueA1.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                    MinusA1.IsEnabled = false;
                    PlusA1.IsEnabled = false;
                }
                // Joint 1, row A2, same rule as joint 0.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(1))
                {
                    ValueA2.Text = String.Format(JogJointsControl.JointUnits(1), state.axis[1]);
                    ValueA2.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    MinusA2.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                    PlusA2.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                }
                else
                {
                    ValueA2.Text = App.LoadString("JogJointsControlNotAvailable");
                    ValueA2.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                    MinusA2.IsEnabled = false;
                    PlusA2.IsEnabled = false;
                }
                // Joint 2, row A3.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(2))
                {
                    ValueA3.Text = String.Format(JogJointsControl.JointUnits(2), state.axis[2]);
                    ValueA3.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    MinusA3.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                    PlusA3.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                }
                else
                {
                    ValueA3.Text = App.LoadString("JogJointsControlNotAvailable");
                    ValueA3.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                    MinusA3.IsEnabled = false;
                    PlusA3.IsEnabled = false;
                }
                // Joint 3, row A4. On a robot whose nrOfAxis is 3, HasJoint must be false here, or
                // JointUnits(3) throws.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(3))
                {
                    ValueA4.Text = String.Format(JogJointsControl.JointUnits(3), state.axis[3]);
                    ValueA4.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    MinusA4.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                    PlusA4.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                }
                else
                {
                    ValueA4.Text = App.LoadString("JogJointsControlNotAvailable");
                    ValueA4.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                    MinusA4.IsEnabled = false;
                    PlusA4.IsEnabled = false;
                }
                // Joint 4, row A5.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(4))
                {
                    ValueA5.Text = String.Format(JogJointsControl.JointUnits(4), state.axis[4]);
                    ValueA5.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    MinusA5.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                    PlusA5.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                }
                else
                {
                    ValueA5.Text = App.LoadString("JogJointsControlNotAvailable");
                    ValueA5.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                    MinusA5.IsEnabled = false;
                    PlusA5.IsEnabled = false;
                }
                // Joint 5, row A6, the last joint JointUnits checks against nrOfAxis.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(5))
                {
                    ValueA6.Text = String.Format(JogJointsControl.JointUnits(5), state.axis[5]);
                    ValueA6.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    MinusA6.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                    PlusA6.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                }
                else
                {
                    ValueA6.Text = App.LoadString("JogJointsControlNotAvailable");
                    ValueA6.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                    MinusA6.IsEnabled = false;
                    PlusA6.IsEnabled = false;
                }
                // Rows E1–E3 show joints 6–8. For these, HasJoint is the only gate, because
                // JointUnits does not compare them with nrOfAxis.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(6))
                {
                    ValueE1.Text = String.Format(JogJointsControl.JointUnits(6), state.axis[6]);
                    ValueE1.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    MinusE1.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                    PlusE1.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                }
                else
                {
                    ValueE1.Text = App.LoadString("JogJointsControlNotAvailable");
                    ValueE1.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                    MinusE1.IsEnabled = false;
                    PlusE1.IsEnabled = false;
                }
                // Joint 7, row E2, same rule as the joints above.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(7))
                {
                    ValueE2.Text = String.Format(JogJointsControl.JointUnits(7), state.axis[7]);
                    ValueE2.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    MinusE2.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                    PlusE2.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                }
                else
                {
                    ValueE2.Text = App.LoadString("JogJointsControlNotAvailable");
                    ValueE2.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                    MinusE2.IsEnabled = false;
                    PlusE2.IsEnabled = false;
                }
                // Joint 8, row E3, the last slot of the nine-element axis array.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(8))
                {
                    ValueE3.Text = String.Format(JogJointsControl.JointUnits(8), state.axis[8]);
                    ValueE3.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    MinusE3.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                    PlusE3.IsEnabled = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning && (!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()); ;
                }
                else
                {
                    ValueE3.Text = App.LoadString("JogJointsControlNotAvailable");
                    ValueE3.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "GrayBrush2");
                    MinusE3.IsEnabled = false;
                    PlusE3.IsEnabled = false;
                }
            }
        }


        /// <summary>
        /// Get data into display
        /// </summary>
        private void UpdateValues()
        {
            // The subscribed events may be raised on other threads, and WPF elements may only be
            // touched on their dispatcher thread. BeginInvoke queues the refresh and returns at
            // once, so the display updates later, not before UpdateValues returns.
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateValues));
                return;
            }
            // Already on the dispatcher thread, so the refresh runs synchronously.
            InvokeUpdateValues();
        }

        /// <summary>
        /// Handle losing active window
        /// Send a zero jog signal.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            // A jog begun by a mouse-down handler is otherwise ended only by the matching mouse-up
            // handler. Sending nine zeros here also ends it when the main window is deactivated.
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            DataTypes.Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Starts a negative jog of joint 0 by sending [-1.0, 0, 0, 0, 0, 0, 0, 0, 0]. Each call
        /// sends a whole vector, so any jog running on another joint is replaced and stops.
        /// </summary>
        private void MinusA1_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[0] = 0 - m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Sends all zeros, which stops every joint, not only joint 0.
        /// </summary>
        private void MinusA1_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Starts a positive jog of joint 0 with +1.0 in slot 0 and zeros elsewhere.
        /// </summary>
        private void PlusA1_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[0] = m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Stops all joints on release, matching the other mouse-up handlers.
        /// </summary>
        private void PlusA1_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }
        

        /// <summary>
        /// Negative jog of joint 1: slot 1 is -1.0 and all other slots are zero.
        /// </summary>
        private void MinusA2_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[1] = 0 - m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void MinusA2_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Positive jog of joint 1: slot 1 is +1.0.
        /// </summary>
        private void PlusA2_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[1] = m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void PlusA2_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }


        /// <summary>
        /// Negative jog of joint 2 through slot 2.
        /// </summary>
        private void MinusA3_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[2] = 0 - m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void MinusA3_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Positive jog of joint 2 through slot 2.
        /// </summary>
        private void PlusA3_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[2] = m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void PlusA3_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }


        /// <summary>
        /// Negative jog of joint 3 through slot 3.
        /// </summary>
        private void MinusA4_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[3] = 0 - m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void MinusA4_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Positive jog of joint 3 through slot 3.
        /// </summary>
        private void PlusA4_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[3] = m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void PlusA4_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }


        /// <summary>
        /// Negative jog of joint 4 through slot 4.
        /// </summary>
        private void MinusA5_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[4] = 0 - m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void MinusA5_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Positive jog of joint 4 through slot 4.
        /// </summary>
        private void PlusA5_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[4] = m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void PlusA5_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }


        /// <summary>
        /// Negative jog of joint 5 through slot 5, the last of the A rows.
        /// </summary>
        private void MinusA6_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[5] = 0 - m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void MinusA6_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Positive jog of joint 5 through slot 5.
        /// </summary>
        private void PlusA6_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[5] = m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void PlusA6_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }


        /// <summary>
        /// Negative jog of joint 6 through slot 6, which row E1 shows.
        /// </summary>
        private void MinusE1_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[6] = 0 - m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void MinusE1_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Positive jog of joint 6 through slot 6.
        /// </summary>
        private void PlusE1_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[6] = m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void PlusE1_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }


        /// <summary>
        /// Negative jog of joint 7 through slot 7, which row E2 shows.
        /// </summary>
        private void MinusE2_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[7] = 0 - m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void MinusE2_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Positive jog of joint 7 through slot 7.
        /// </summary>
        private void PlusE2_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[7] = m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void PlusE2_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }


        /// <summary>
        /// Negative jog of joint 8 through slot 8, the last slot of the nine-element array, which
        /// row E3 shows.
        /// </summary>
        private void MinusE3_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[8] = 0 - m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros.
        /// </summary>
        private void MinusE3_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Positive jog of joint 8 through slot 8.
        /// </summary>
        private void PlusE3_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            j[8] = m_JogAmount;
            Blackboard.Instance.SetJogValuesJoint(j);
        }

        /// <summary>
        /// Release sends all zeros, ending any jog begun from this control.
        /// </summary>
        private void PlusE3_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            double[] j = new double[9];
            for (int i = 0; i < 9; i++)
            {
                j[i] = 0.0;
            }
            Blackboard.Instance.SetJogValuesJoint(j);
        }
    }
}
