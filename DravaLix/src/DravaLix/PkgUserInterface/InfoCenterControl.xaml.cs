/*
 * A WPF panel that shows the active robot's joint positions, Cartesian pose, joint temperatures,
 * motor currents, joint error states and power sensors. It reads all of these from the Blackboard
 * and KinematicsManager singletons. When the control is loaded it fills every section once and
 * then subscribes to change events on both singletons; when it is unloaded it removes the same
 * handlers. Each handler calls one or more Update* methods, which move the work onto the control's
 * Dispatcher thread when needed and then run the matching Invoke* method. Each Invoke* method
 * rewrites its TextBlocks with a value in the accent brush, or with the not-available string in
 * the gray brush.
 */
using System.Windows.Controls;
using DataTypes;
using OpenTK;
using System.Windows;
using System;
using DravaLix.PkgSensor;
using Kinematic;

namespace DravaLix.PkgUserInterface
{
    public partial class InfoCenterControl : UserControl
    {
        #region "InfoCenter : Constructor and destructor"

        /// <summary>
        /// The constructor only builds the visual tree and hooks the lifetime events; it does not
        /// subscribe to the singleton events or fill any values.
        /// </summary>
        public InfoCenterControl()
        {
            // Load xaml file
            InitializeComponent();

            // Subscribing in Loaded and unsubscribing in Unloaded means the long-lived singletons
            // hold a reference to this control only while it is in the visual tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Removes exactly the nine handlers that OnLoaded adds. An event added to OnLoaded must
        /// also be removed here, otherwise the singleton keeps the control alive and its handler
        /// keeps firing after the control leaves the tree.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The Blackboard events carry the active robot, pose, scene and expert-mode state; the
            // KinematicsManager events carry per-robot hardware readings and connection state.
            Blackboard.Instance.PoseChanged -= OnPoseChanged;
            Blackboard.Instance.SceneChanged -= OnSceneChanged;

            Blackboard.Instance.ActiveRobotChanged -= OnActiveRobotChanged;
            Blackboard.Instance.ExpertModeChanged -= OnExpertModeChanged;

            // Removing a handler that was never added is harmless for a C# event, so this also
            // works if Unloaded runs without an earlier Loaded.
            KinematicsManager.Instance.TemperaturesChanged -= OnTemperaturesChanged;
            KinematicsManager.Instance.MotorCurrentsChanged -= OnMotorCurrentsChanged;
            KinematicsManager.Instance.ConnectionChanged -= OnConnectionChanged;
            KinematicsManager.Instance.JointErrorsChanged -= OnErrorsChanged;
            KinematicsManager.Instance.RobotListChanged -= OnRobotListChanged;
        }

        /// <summary>
        /// A scene change affects only the pose display, so only the pose section is refreshed.
        /// </summary>
        private void OnSceneChanged()
        {
            UpdatePose();
        }

        /// <summary>
        /// The robot number from the event is ignored: the view always shows
        /// Blackboard.Instance.ActiveRobot, so a temperature change on any robot triggers a refresh
        /// of the active robot's values.
        /// </summary>
        private void OnTemperaturesChanged(int robotNr)
        {
            UpdateTemperatures();
        }

        #endregion

        #region "InfoCenter.xaml.cs : Updating contents"

        /// <summary>
        /// A parameterless void delegate that matches every Invoke* method, so each one can be
        /// queued with Dispatcher.BeginInvoke.
        /// </summary>
        private delegate void UpdateInvoker();

        /// <summary>
        /// Must run on the Dispatcher thread, because it sets a property on a XAML element;
        /// UpdateExpertStuff ensures this.
        /// </summary>
        private void InvokeUpdateExpertStuff()
        {
            // The MotorCurrents element is shown only in expert mode. Its values are still
            // refreshed by InvokeUpdateMotorCurrents even while it is hidden.
            if (Blackboard.Instance.ExpertMode)
            {
                MotorCurrents.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // Collapsed, unlike Hidden, also frees the space the element took in the layout.
                MotorCurrents.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The same thread-marshalling pattern is used by every Update* method below: run directly
        /// on the UI thread, otherwise queue the work on it.
        /// </summary>
        private void UpdateExpertStuff()
        {
            // CheckAccess is true only on the thread that owns this control; touching its elements
            // from any other thread throws an InvalidOperationException.
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke returns at once without waiting, so the display is updated later and
                // reads the Blackboard state as it is at that time, not as it was when the event
                // was raised.
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateExpertStuff));
                return;
            }
            InvokeUpdateExpertStuff();
        }

        /// <summary>
        /// Fills every section before subscribing, so the control shows current data even if no
        /// change event arrives after it appears.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {

            // These calls happen on the UI thread, since Loaded is raised there, so each Invoke*
            // method runs synchronously here.
            UpdatePose();
            UpdateTemperatures();
            UpdateMotorCurrents();
            UpdateJointStates();
            UpdatePowerSensors();
            UpdateExpertStuff();

            // From here on, the handlers may be called from whichever thread raises each event;
            // the Update* methods handle that case.
            Blackboard.Instance.PoseChanged += OnPoseChanged;
            Blackboard.Instance.SceneChanged += OnSceneChanged;

            Blackboard.Instance.ActiveRobotChanged += OnActiveRobotChanged;
            Blackboard.Instance.ExpertModeChanged += OnExpertModeChanged;

            // The KinematicsManager events pass a robot number that every handler in this class
            // ignores.
            KinematicsManager.Instance.TemperaturesChanged += OnTemperaturesChanged;
            KinematicsManager.Instance.MotorCurrentsChanged += OnMotorCurrentsChanged;

            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            KinematicsManager.Instance.JointErrorsChanged += OnErrorsChanged;
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;


        }

        /// <summary>
        /// Expert mode affects only the visibility of the motor-current section, so only that is
        /// recomputed.
        /// </summary>
        private void OnExpertModeChanged()
        {
            UpdateExpertStuff();
        }

        /// <summary>
        /// A change to the robot list can invalidate or create the active robot number, so all five
        /// data sections are rebuilt, including the power-sensor controls.
        /// </summary>
        private void OnRobotListChanged()
        {
            UpdatePose();
            UpdateTemperatures();
            UpdateMotorCurrents();
            UpdateJointStates();
            UpdatePowerSensors();
        }

        /// <summary>
        /// Error changes affect only the joint-state texts and their red or accent colouring.
        /// </summary>
        private void OnErrorsChanged(int robotNr)
        {
            UpdateJointStates();
        }

        /// <summary>
        /// A connection change refreshes every section whose Invoke method checks IsConnected, and
        /// also the pose. The power-sensor list is not rebuilt here.
        /// </summary>
        private void OnConnectionChanged(int robotNr)
        {
            UpdatePose();
            UpdateTemperatures();
            UpdateMotorCurrents();
            UpdateJointStates();
        }


        /// <summary>
        /// Switching the active robot changes the source of every value, so the same five sections
        /// as for a robot-list change are refreshed.
        /// </summary>
        private void OnActiveRobotChanged()
        {
            UpdatePose();
            UpdateTemperatures();
            UpdateMotorCurrents();
            UpdateJointStates();
            UpdatePowerSensors();
        }

        /// <summary>
        /// The current section is refreshed even when it is collapsed because expert mode is off,
        /// so it already holds current values when it becomes visible.
        /// </summary>
        private void OnMotorCurrentsChanged(int robotNr)
        {
            UpdateMotorCurrents();
        }

        /// <summary>
        /// The pose index passed with the event is ignored; InvokeUpdatePose always reads the
        /// active robot's pose.
        /// </summary>
        private void OnPoseChanged(int nr)
        {
            UpdatePose();
        }

        /// <summary>
        /// Returns the format string for displaying a joint value, chosen by that joint's type on
        /// the active robot. Valid joints are 0 to 8. Indices below 6 must also be below nrOfAxis.
        /// Indices 6 to 8 are not checked against nrOfAxis here.
        /// </summary>
        private static String JointUnits(int joint)
        {
            // Indices outside 0..8 throw ArgumentOutOfRangeException, matching the nine display
            // fields A1..A6 and E1..E3.
            if (joint<0) { throw new ArgumentOutOfRangeException(); }
            if (joint >= 9) { throw new ArgumentOutOfRangeException(); }
            // Example: with nrOfAxis = 4, joint 3 passes and joint 4 throws ArgumentException,
            // while joint 6 skips this test entirely. InvokeUpdatePose calls this only after
            // HasJoint has returned true for the index.
            if (joint < 6 && joint >= KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.nrOfAxis) { throw new ArgumentException(); }
            // Angular joints use the degree format and linear joints use the millimetre format;
            // the value is filled in later by String.Format at the call site.
            switch (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.GetJointType(joint))
            {
                case JointType.Angular: return App.LoadString("InfoCenterFormatDeg");
                case JointType.Linear: return App.LoadString("InfoCenterFormatMM");
            }
            // Reached only for a joint type other than Angular or Linear. The exception then
            // propagates out of InvokeUpdatePose.
            throw new NotImplementedException();
        }


        /// <summary>
        /// Fills the nine joint fields and six Cartesian fields from one RobotState snapshot.
        /// Unlike the other sections, this one requires only a valid robot number, not a connected
        /// robot.
        /// </summary>
        private void InvokeUpdatePose()
        {
            // With no valid active robot, every field is set to the not-available text in the gray
            // brush and the method returns before any Robot() call.
            if (!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                ValueA1.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA2.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA3.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA4.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA5.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA6.Text = App.LoadString("InfoCenterNotAvailable");
                ValueE1.Text = App.LoadString("InfoCenterNotAvailable");
                ValueE2.Text = App.LoadString("InfoCenterNotAvailable");
                ValueE3.Text = App.LoadString("InfoCenterNotAvailable");
                // SetResourceReference looks up the brush by key as a dynamic resource, so the
                // colour follows a change of the resource dictionary or theme instead of being
                // fixed at assignment time.
                ValueA1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueA2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueA3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueA4.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueA5.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueA6.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueE1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueE2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueE3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                // The six Cartesian fields are grayed together with the joints only in this
                // invalid-robot branch; below they are always filled.
                ValueX.Text = App.LoadString("InfoCenterNotAvailable");
                ValueY.Text = App.LoadString("InfoCenterNotAvailable");
                ValueZ.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA.Text = App.LoadString("InfoCenterNotAvailable");
                ValueB.Text = App.LoadString("InfoCenterNotAvailable");
                ValueC.Text = App.LoadString("InfoCenterNotAvailable");
                ValueX.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueY.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueZ.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueA.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueB.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                ValueC.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                return;
            }
            // A fresh RobotState is passed by ref to be filled by the Blackboard; all joint and
            // Cartesian fields below read from this single copy.
            RobotState pose = new RobotState();
            // The pose slot is twice the active robot number; for example, ActiveRobot 1 reads
            // slot 2 and ActiveRobot 0 reads slot 0.
            Blackboard.Instance.GetPose((2*Blackboard.Instance.ActiveRobot), ref pose);
            // Fields A1..A6 map to joint indices 0..5 and E1..E3 map to indices 6..8. Each field
            // shows the formatted axis value in the accent brush if the robot has that joint,
            // otherwise the not-available text in gray.
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(0))
            {
                // JointUnits picks degrees or millimetres, and String.Format inserts pose.axis at
                // the same index; the index in HasJoint, JointUnits and axis must stay the same on
                // each line.
                ValueA1.Text = String.Format(JointUnits(0), pose.axis[0]);
                ValueA1.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                ValueA1.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(1))
            {
                ValueA2.Text = String.Format(JointUnits(1), pose.axis[1]);
                ValueA2.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                ValueA2.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(2))
            {
                ValueA3.Text = String.Format(JointUnits(2), pose.axis[2]);
                ValueA3.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                ValueA3.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(3))
            {
                ValueA4.Text = String.Format(JointUnits(3), pose.axis[3]);
                ValueA4.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                ValueA4.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA4.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(4))
            {
                ValueA5.Text = String.Format(JointUnits(4), pose.axis[4]);
                ValueA5.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                ValueA5.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA5.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(5))
            {
                ValueA6.Text = String.Format(JointUnits(5), pose.axis[5]);
                ValueA6.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                ValueA6.Text = App.LoadString("InfoCenterNotAvailable");
                ValueA6.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            // E1 is joint index 6. JointUnits does not check this index against nrOfAxis, so only
            // HasJoint(6) decides whether it is shown.
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(6))
            {
                ValueE1.Text = String.Format(JointUnits(6), pose.axis[6]);
                ValueE1.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                ValueE1.Text = App.LoadString("InfoCenterNotAvailable");
                ValueE1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(7))
            {
                ValueE2.Text = String.Format(JointUnits(7), pose.axis[7]);
                ValueE2.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                ValueE2.Text = App.LoadString("InfoCenterNotAvailable");
                ValueE2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(8))
            {
                ValueE3.Text = String.Format(JointUnits(8), pose.axis[8]);
                ValueE3.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                ValueE3.Text = App.LoadString("InfoCenterNotAvailable");
                ValueE3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            // X, Y and Z come from rows 0, 1 and 2 of the fourth column of pose.mat, always
            // formatted as millimetres, whatever joints the robot has.
            ValueX.Text = String.Format(App.LoadString("InfoCenterFormatMM"), pose.mat[0, 3]);
            ValueY.Text = String.Format(App.LoadString("InfoCenterFormatMM"), pose.mat[1, 3]);
            ValueZ.Text = String.Format(App.LoadString("InfoCenterFormatMM"), pose.mat[2, 3]);
            // A, B and C are read from the RobotState's own properties and always formatted as
            // degrees.
            ValueA.Text = String.Format(App.LoadString("InfoCenterFormatDeg"), pose.A);
            ValueB.Text = String.Format(App.LoadString("InfoCenterFormatDeg"), pose.B);
            ValueC.Text = String.Format(App.LoadString("InfoCenterFormatDeg"), pose.C);
            // The Cartesian fields are always switched back to the accent brush here, undoing any
            // gray set by an earlier invalid-robot pass.
            ValueX.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            ValueY.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            ValueZ.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            ValueA.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            ValueB.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            ValueC.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
        }

        /// <summary>
        /// Shows each joint's temperature for the active robot. Nothing is shown unless the robot
        /// number is valid and the robot is connected.
        /// </summary>
        private void InvokeUpdateTemperatures()
        {
            // The || short-circuits, so Robot() is called to check IsConnected only after
            // IsValidRobotNr has returned true.
            if (!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot)||!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected)
            {
                TempA1.Text = App.LoadString("InfoCenterNotAvailable");
                TempA2.Text = App.LoadString("InfoCenterNotAvailable");
                TempA3.Text = App.LoadString("InfoCenterNotAvailable");
                TempA4.Text = App.LoadString("InfoCenterNotAvailable");
                TempA5.Text = App.LoadString("InfoCenterNotAvailable");
                TempA6.Text = App.LoadString("InfoCenterNotAvailable");
                TempA1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                TempA2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                TempA3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                TempA4.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                TempA5.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                TempA6.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                // The E1..E3 fields are reset together with A1..A6, so values left from a previous
                // robot or connection never stay visible.
                TempE1.Text = App.LoadString("InfoCenterNotAvailable");
                TempE1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                TempE2.Text = App.LoadString("InfoCenterNotAvailable");
                TempE2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                TempE3.Text = App.LoadString("InfoCenterNotAvailable");
                TempE3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                return;
            }

            // The same joint-to-field mapping as the pose section: A1..A6 use indices 0..5 and
            // E1..E3 use indices 6..8, each guarded by HasJoint.
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(0))
            {
                // The value comes from the robot object itself, not from the Blackboard pose, and
                // is formatted with the temperature format string.
                TempA1.Text = String.Format(App.LoadString("InfoCenterFormatTemp"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetTemperature(0));
                TempA1.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                TempA1.Text = App.LoadString("InfoCenterNotAvailable");
                TempA1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(1))
            {
                TempA2.Text = String.Format(App.LoadString("InfoCenterFormatTemp"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetTemperature(1));
                TempA2.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                TempA2.Text = App.LoadString("InfoCenterNotAvailable");
                TempA2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }

            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(2))
            {
                TempA3.Text = String.Format(App.LoadString("InfoCenterFormatTemp"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetTemperature(2));
                TempA3.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                TempA3.Text = App.LoadString("InfoCenterNotAvailable");
                TempA3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(3))
            {
                TempA4.Text = String.Format(App.LoadString("InfoCenterFormatTemp"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetTemperature(3));
                TempA4.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                TempA4.Text = App.LoadString("InfoCenterNotAvailable");
                TempA4.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(4))
            {
                TempA5.Text = String.Format(App.LoadString("InfoCenterFormatTemp"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetTemperature(4));
                TempA5.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                TempA5.Text = App.LoadString("InfoCenterNotAvailable");
                TempA5.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(5))
            {
                TempA6.Text = String.Format(App.LoadString("InfoCenterFormatTemp"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetTemperature(5));
                TempA6.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                TempA6.Text = App.LoadString("InfoCenterNotAvailable");
                TempA6.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            // The external joints are treated the same way as the main ones, so a robot without
            // joint 6 shows not-available in E1.
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(6))
            {
                TempE1.Text = String.Format(App.LoadString("InfoCenterFormatTemp"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetTemperature(6));
                TempE1.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                TempE1.Text = App.LoadString("InfoCenterNotAvailable");
                TempE1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(7))
            {
                TempE2.Text = String.Format(App.LoadString("InfoCenterFormatTemp"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetTemperature(7));
                TempE2.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                TempE2.Text = App.LoadString("InfoCenterNotAvailable");
                TempE2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(8))
            {
                TempE3.Text = String.Format(App.LoadString("InfoCenterFormatTemp"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetTemperature(8));
                TempE3.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                TempE3.Text = App.LoadString("InfoCenterNotAvailable");
                TempE3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
        }

        /// <summary>
        /// Same structure as the temperature section, but fills the current fields from
        /// GetMotorCurrent; runs whether or not the MotorCurrents element is visible.
        /// </summary>
        private void InvokeUpdateMotorCurrents()
        {
            // As with temperatures, a disconnected robot grays out every current field, even
            // though its number is valid.
            if ((!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))||(!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected))
            {
                CurrentA1.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA2.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA3.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA4.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA5.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA6.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                CurrentA2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                CurrentA3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                CurrentA4.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                CurrentA5.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                CurrentA6.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                CurrentE1.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentE1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                CurrentE2.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentE2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                CurrentE3.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentE3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                return;
            }

            // Each field checks HasJoint itself, so a robot with fewer joints shows not-available
            // in the remaining fields instead of throwing.
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(0))
            {
                // The current format string is loaded once per field; its placeholder receives the
                // GetMotorCurrent value for the same joint index.
                CurrentA1.Text = String.Format(App.LoadString("InfoCenterFormatCurrent"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMotorCurrent(0));
                CurrentA1.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                CurrentA1.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(1))
            {
                CurrentA2.Text = String.Format(App.LoadString("InfoCenterFormatCurrent"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMotorCurrent(1));
                CurrentA2.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                CurrentA2.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(2))
            {
                CurrentA3.Text = String.Format(App.LoadString("InfoCenterFormatCurrent"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMotorCurrent(2));
                CurrentA3.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                CurrentA3.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(3))
            {
                CurrentA4.Text = String.Format(App.LoadString("InfoCenterFormatCurrent"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMotorCurrent(3));
                CurrentA4.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                CurrentA4.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA4.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(4))
            {
                CurrentA5.Text = String.Format(App.LoadString("InfoCenterFormatCurrent"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMotorCurrent(4));
                CurrentA5.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                CurrentA5.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA5.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(5))
            {
                CurrentA6.Text = String.Format(App.LoadString("InfoCenterFormatCurrent"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMotorCurrent(5));
                CurrentA6.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                CurrentA6.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentA6.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            // E1..E3 read motor currents for joint indices 6..8.
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(6))
            {
                CurrentE1.Text = String.Format(App.LoadString("InfoCenterFormatCurrent"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMotorCurrent(6));
                CurrentE1.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                CurrentE1.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentE1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(7))
            {
                CurrentE2.Text = String.Format(App.LoadString("InfoCenterFormatCurrent"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMotorCurrent(7));
                CurrentE2.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                CurrentE2.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentE2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(8))
            {
                CurrentE3.Text = String.Format(App.LoadString("InfoCenterFormatCurrent"), KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetMotorCurrent(8));
                CurrentE3.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
            }
            else
            {
                CurrentE3.Text = App.LoadString("InfoCenterNotAvailable");
                CurrentE3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
        }


        /// <summary>
        /// Rebuilds the power-sensor list from scratch on each call instead of updating existing
        /// entries.
        /// </summary>
        private void InvokeUpdatePowerSensors()
        {
            // Clearing first discards the controls built for the previous robot, so switching
            // robots never leaves stale sensors on screen.
            PowerSensorsStack.Children.Clear();
            if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
            {
                // With an invalid active robot the loop is skipped and the stack stays empty.
                // Connection state is not checked here.
                foreach (PowerSensor ps in KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).PowerSensors)
                {
                    // One new PowerSensorControl is created per sensor, in the order the robot
                    // lists them, and is given its sensor before being added to the stack.
                    PowerSensorControl psc = new PowerSensorControl();
                    psc.PowerSensor = ps;
                    PowerSensorsStack.Children.Add(psc);
                }
            }
        }

        /// <summary>
        /// Shows each joint's error text. The colour is red for a non-zero error code and the
        /// accent brush for zero; the not-available text in gray is used when the robot is invalid,
        /// disconnected or lacks the joint.
        /// </summary>
        private void InvokeUpdateJointStates()
        {
            // Same guard as the temperature and current sections; all nine state fields are reset
            // to gray before returning.
            if ((!KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))||(!KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).IsConnected))
            {
                StateA1.Text = App.LoadString("InfoCenterNotAvailable");
                StateA2.Text = App.LoadString("InfoCenterNotAvailable");
                StateA3.Text = App.LoadString("InfoCenterNotAvailable");
                StateA4.Text = App.LoadString("InfoCenterNotAvailable");
                StateA5.Text = App.LoadString("InfoCenterNotAvailable");
                StateA6.Text = App.LoadString("InfoCenterNotAvailable");
                StateE1.Text = App.LoadString("InfoCenterNotAvailable");
                StateE2.Text = App.LoadString("InfoCenterNotAvailable");
                StateE3.Text = App.LoadString("InfoCenterNotAvailable");
                StateA1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                StateA2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                StateA3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                StateA4.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                StateA5.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                StateA6.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                StateE1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                StateE2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                StateE3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
                return;
            }

            // Index mapping is again A1..A6 to joints 0..5 and E1..E3 to joints 6..8.
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(0))
            {
                // The text always comes from GetErrorString, including the no-error case; only the
                // colour depends on the numeric code.
                StateA1.Text = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorString(0);
                // Any non-zero code counts as an error; the code is read in a separate call from
                // the text.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorCode(0)!=0)
                {
                    // Assigning Foreground sets a local value that replaces the earlier resource
                    // reference, so this red stays fixed and does not follow theme changes until
                    // the next update sets a resource reference again.
                    StateA1.Foreground = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    // A zero code restores the themed accent brush, replacing a red set by an
                    // earlier update.
                    StateA1.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
            }
            else
            {
                // A missing joint shows not-available in gray, independent of any error code.
                StateA1.Text = App.LoadString("InfoCenterNotAvailable");
                StateA1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(1))
            {
                StateA2.Text = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorString(1);
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorCode(1)!=0)
                {
                    StateA2.Foreground = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    StateA2.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
            }
            else
            {
                StateA2.Text = App.LoadString("InfoCenterNotAvailable");
                StateA2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(2))
            {
                StateA3.Text = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorString(2);
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorCode(2)!=0)
                {
                    StateA3.Foreground = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    StateA3.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
            }
            else
            {
                StateA3.Text = App.LoadString("InfoCenterNotAvailable");
                StateA3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(3))
            {
                StateA4.Text = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorString(3);
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorCode(3)!=0)
                {
                    StateA4.Foreground = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    StateA4.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
            }
            else
            {
                StateA4.Text = App.LoadString("InfoCenterNotAvailable");
                StateA4.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(4))
            {
                StateA5.Text = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorString(4);
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorCode(4)!=0)
                {
                    StateA5.Foreground = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    StateA5.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
            }
            else
            {
                StateA5.Text = App.LoadString("InfoCenterNotAvailable");
                StateA5.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(5))
            {
                StateA6.Text = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorString(5);
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorCode(5)!=0)
                {
                    StateA6.Foreground = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    StateA6.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
            }
            else
            {
                StateA6.Text = App.LoadString("InfoCenterNotAvailable");
                StateA6.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            // E1 reports the error state of joint index 6.
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(6))
            {
                StateE1.Text = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorString(6);
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorCode(6)!=0)
                {
                    StateE1.Foreground = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    StateE1.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
            }
            else
            {
                StateE1.Text = App.LoadString("InfoCenterNotAvailable");
                StateE1.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(7))
            {
                StateE2.Text = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorString(7);
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorCode(7)!=0)
                {
                    StateE2.Foreground = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    StateE2.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
            }
            else
            {
                StateE2.Text = App.LoadString("InfoCenterNotAvailable");
                StateE2.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }
            if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HasJoint(8))
            {
                StateE3.Text = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorString(8);
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).GetErrorCode(8)!=0)
                {
                    StateE3.Foreground = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    StateE3.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
            }
            else
            {
                StateE3.Text = App.LoadString("InfoCenterNotAvailable");
                StateE3.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush2");
            }

        }

        /// <summary>
        /// Marshals the power-sensor rebuild onto the UI thread; creating and adding child controls
        /// must happen on the Dispatcher that owns the stack.
        /// </summary>
        private void UpdatePowerSensors()
        {
            // When already on the UI thread the rebuild runs at once, so during OnLoaded the stack
            // is filled before the events are subscribed.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdatePowerSensors));
                return;
            }
            InvokeUpdatePowerSensors();
        }

        /// <summary>
        /// Entry point for pose refreshes from the Loaded, scene, pose, connection, robot-list and
        /// active-robot handlers; several calls in a row each queue a full refresh.
        /// </summary>
        private void UpdatePose()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdatePose));
                return;
            }
            InvokeUpdatePose();
        }

        /// <summary>
        /// Temperature events may come from any thread; this queues or runs
        /// InvokeUpdateTemperatures as needed.
        /// </summary>
        private void UpdateTemperatures()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateTemperatures));
                return;
            }
            InvokeUpdateTemperatures();
        }


        /// <summary>
        /// Called by the motor-current, connection, robot-list and active-robot handlers; it does
        /// not check expert mode.
        /// </summary>
        private void UpdateMotorCurrents()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateMotorCurrents));
                return;
            }
            InvokeUpdateMotorCurrents();
        }



        /// <summary>
        /// Queued updates run in the order they were posted at the same priority, so the last error
        /// change posted is the last one drawn.
        /// </summary>
        private void UpdateJointStates()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateJointStates));
                return;
            }
            InvokeUpdateJointStates();
        }

        #endregion
    }
}
