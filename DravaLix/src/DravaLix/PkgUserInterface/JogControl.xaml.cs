/*
 * A WPF control that shows one jog panel chosen by the active robot's motion type, and shows or
 * hides a gripper panel according to a flag on the shared blackboard. When loaded, it first syncs
 * both panels and then subscribes to events on three singletons. It unsubscribes when unloaded.
 * Each refresh runs on the dispatcher thread: a call from any other thread is queued there with
 * BeginInvoke.
 */
using DataTypes;
using Kinematic;
using Scene;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for JogControl.xaml
    /// </summary>
    public partial class JogControl : UserControl
    {
        public JogControl()
        {
            InitializeComponent();

            // Subscribing in Loaded rather than here pairs each subscription with its removal in
            // Unloaded, so the singletons do not keep referencing the control after it leaves the
            // tree.
            Loaded += JogControl_Loaded;
            Unloaded += JogControl_Unloaded;
        }

        private void JogControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Panels are synced before subscribing so they match the current state even if no
            // event is ever raised.
            UpdateMotionType();
            UpdateGripper();

            KinematicsManager.Instance.MotionTypeChanged += OnMotionTypeChanged;
            Blackboard.Instance.InteractionElementButtonGripperChanged += OnInteractionElementButtonGripperChanged;
            ProjectManager.Instance.ProjectLoaded += OnProjectLoaded;
        }

        /// <summary>
        /// A newly loaded project can change both the active robot's mode and the gripper flag, so
        /// both panels are refreshed.
        /// </summary>
        private void OnProjectLoaded()
        {
            UpdateMotionType();
            UpdateGripper();
        }

        private void OnInteractionElementButtonGripperChanged()
        {
            UpdateGripper();
        }

        private void JogControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // These must remove exactly the handlers added in Loaded; otherwise the singletons
            // would go on updating a control that is no longer shown.
            KinematicsManager.Instance.MotionTypeChanged -= OnMotionTypeChanged;
            Blackboard.Instance.InteractionElementButtonGripperChanged -= OnInteractionElementButtonGripperChanged;
            ProjectManager.Instance.ProjectLoaded -= OnProjectLoaded;
        }

        /// <summary>
        /// Gives the parameterless refresh methods a concrete delegate type to pass to
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void UpdateInvoker();
        private void InvokeUpdateGripper()
        {
            if (Blackboard.Instance.InteractionElementButtonGripper)
            {
                Gripper.Visibility = Visibility.Visible;
            }
            else
            {
                // Collapsed removes the gripper panel from layout, whereas the motion panels use
                // Hidden and keep their space reserved.
                Gripper.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateGripper()
        {
            // BeginInvoke only queues the work, so a call from another thread returns before the
            // visibility has changed.
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateGripper));
                return;
            }

            InvokeUpdateGripper();
        }
        private void InvokeUpdateMotionType()
        {
            // With no valid active robot, the joint panel is shown as a default and Robot() is
            // never called with a bad number.
            if (!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                Joints.Visibility = Visibility.Visible;
                Tool.Visibility = Visibility.Hidden;
                Cartesian.Visibility = Visibility.Hidden;
                MobilePlatform.Visibility = Visibility.Hidden;
            }
            else
            {

                MotionType mode = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMode();
                switch (mode)
                {
                    case MotionType.Platform:
                        Joints.Visibility = Visibility.Hidden;
                        Tool.Visibility = Visibility.Hidden;
                        Cartesian.Visibility = Visibility.Hidden;
                        MobilePlatform.Visibility = Visibility.Visible;
                        break;
                    case MotionType.CartBase:
                        Joints.Visibility = Visibility.Hidden;
                        Tool.Visibility = Visibility.Hidden;
                        Cartesian.Visibility = Visibility.Visible;
                        MobilePlatform.Visibility = Visibility.Hidden;
                        break;
                    case MotionType.CartTool:
                        Joints.Visibility = Visibility.Hidden;
                        Tool.Visibility = Visibility.Visible;
                        Cartesian.Visibility = Visibility.Hidden;
                        MobilePlatform.Visibility = Visibility.Hidden;
                        break;
                    case MotionType.Joint:
                        Joints.Visibility = Visibility.Visible;
                        Tool.Visibility = Visibility.Hidden;
                        Cartesian.Visibility = Visibility.Hidden;
                        MobilePlatform.Visibility = Visibility.Hidden;
                        break;
                    default:
                        // An unhandled MotionType throws here, inside the dispatcher callback when
                        // the call was marshalled.
                        throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }
            }
        }
    

        private void UpdateMotionType()
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateMotionType));
                return;
            }

            InvokeUpdateMotionType();
        }


        /// <summary>
        /// robotNr is ignored: a mode change on any robot triggers a refresh that reads the active
        /// robot's mode again.
        /// </summary>
        private void OnMotionTypeChanged(int robotNr)
        {
            UpdateMotionType();
        }
    }
}
