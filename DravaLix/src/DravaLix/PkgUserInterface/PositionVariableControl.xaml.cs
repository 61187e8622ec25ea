/*
 * A WPF control showing the stored value of one position variable of one robot: X, Y and Z from
 * the state matrix, the A, B and C angles, and up to nine joint values (A1–A6, E1–E3), each shown
 * only if the robot has that joint. Setting Variable or RobotNr triggers a refresh. The control
 * listens to the kinematics manager's VariableChanged and HardwareInterfaceChanged events and
 * refreshes when they name its robot, and for VariableChanged also its variable. DoNotUpdate
 * suspends refreshes. Any exception during a refresh shows "n/a" in every value field.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for PositionVariableControl.xaml
    /// </summary>
    public partial class PositionVariableControl : UserControl
    {
        /// <summary>
        /// Parameterless delegate used to queue InvokeUpdateValues on the dispatcher.
        /// </summary>
        private delegate void UpdateInvoker();

        /// <summary>
        /// The name used to filter VariableChanged. The Variable getter reads the text element
        /// instead, and that text is the name passed to GetPosition.
        /// </summary>
        string m_Variable = "";
        /// <summary>
        /// Robot index, checked with IsValidRobotNr before events are subscribed or values read.
        /// </summary>
        private int m_RobotNr = 0;

        /// <summary>
        /// While true, InvokeUpdateValues returns without touching any field.
        /// </summary>
        private bool m_bDoNotUpdate = false;
        public PositionVariableControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The setter stores the name for event filtering, shows it, and refreshes.
        /// </summary>
        public string Variable
        {
            get
            {
                return VariableName.Text;
            }
            set
            {
                m_Variable = value;
                VariableName.Text = value;
                UpdateValues();
            }
        }

        /// <summary>
        /// Refreshes only when going from true to false, so changes missed while suspended are
        /// loaded once.
        /// </summary>
        public bool DoNotUpdate
        {
            get
            {
                return m_bDoNotUpdate;
            }
            set
            {
                if (m_bDoNotUpdate != value)
                {
                    m_bDoNotUpdate = value;
                    if (!m_bDoNotUpdate)
                        UpdateValues();
                }
            }
        }

        /// <summary>
        /// The order matters: handlers are removed while m_RobotNr still holds the old number,
        /// because both Register and Unregister test IsValidRobotNr on it. With an invalid new
        /// number nothing is subscribed.
        /// </summary>
        public int RobotNr
        {
            get
            {
                return m_RobotNr;
            }
            set
            {
                UnregisterEventHandlers();
                m_RobotNr = value;
                UpdateValues();
                RegisterEventHandlers();
            }
        }

        /// <summary>
        /// The manager's events cover every robot, and the handlers below filter by number. Calling
        /// this twice without Unregister attaches each handler twice, so every event then refreshes
        /// twice.
        /// </summary>
        public void RegisterEventHandlers()
        {
            if (Kinematic.KinematicsManager.Instance.IsValidRobotNr(m_RobotNr))
            {
                Kinematic.KinematicsManager.Instance.VariableChanged += OnVariableChanged;
                Kinematic.KinematicsManager.Instance.HardwareInterfaceChanged += OnHardwareInterfaceChanged;
            }
        }

        /// <summary>
        /// Refreshes only when both the robot number and the variable name (exact, case-sensitive)
        /// match.
        /// </summary>
        private void OnVariableChanged(int robotNr, string variableName)
        {
            if(robotNr == m_RobotNr)
            {
                if(variableName == m_Variable)
                {
                    UpdateValues();
                }
            }
        }

        /// <summary>
        /// A hardware interface change on this robot refreshes the values whatever the variable is.
        /// </summary>
        private void OnHardwareInterfaceChanged(int robotNr)
        {
            if (robotNr == m_RobotNr)
            {
                UpdateValues();
            }
        }

        public void UnregisterEventHandlers()
        {
            if (Kinematic.KinematicsManager.Instance.IsValidRobotNr(m_RobotNr))
            {
                Kinematic.KinematicsManager.Instance.VariableChanged -= OnVariableChanged;
                Kinematic.KinematicsManager.Instance.HardwareInterfaceChanged -= OnHardwareInterfaceChanged;
            }
        }

        /// <summary>
        /// Returns a format string for string.Format. For example, an angular joint value of 12.345
        /// becomes "12.35°", and a linear value of 250.04 becomes "250.0 mm". Indexes outside 0–8
        /// and other joint types throw, and InvokeUpdateValues turns those exceptions into "n/a".
        /// </summary>
        string JointUnits(int joint)
        {
            if (joint < 0)
                throw new ArgumentOutOfRangeException();
            if (joint >= 9)
                throw new ArgumentOutOfRangeException();

            // Main joints 0–5 must exist on this control's robot; indexes 6–8 are not checked against
            // the axis count.
            if (joint < 6 && joint >= Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).kinematic.nrOfAxis)
                throw new ArgumentException();

            switch (Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).kinematic.GetJointType(joint))
            {
                case Kinematic.JointType.Angular:
                    return "{0:F2}°";
                case Kinematic.JointType.Linear:
                    return "{0:F1} mm";
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// With an invalid robot number nothing is changed. Otherwise the named position is read
        /// from the robot's memory and all fields are filled.
        /// </summary>
        void InvokeUpdateValues()
        {
            if (m_bDoNotUpdate)
                return;

            if (Kinematic.KinematicsManager.Instance.IsValidRobotNr(m_RobotNr))
            {
                try
                {
                    DataTypes.RobotState state = Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).Memory.GetPosition(Variable);

                    // Translation comes from column 3, rows 0–2 of the matrix. For example,
                    // mat[0,3] = 1234.56 is shown as "1234.6 mm", formatted in the current
                    // culture.
                    ValueX.Text = string.Format("{0:F1} mm", state.mat[0, 3]);
                    ValueY.Text = string.Format("{0:F1} mm", state.mat[1, 3]);
                    ValueZ.Text = string.Format("{0:F1} mm", state.mat[2, 3]);

                    ValueA.Text = string.Format("{0:F2}°", state.A);
                    ValueB.Text = string.Format("{0:F2}°", state.B);
                    ValueC.Text = string.Format("{0:F2}°", state.C);

                    // Each of the nine blocks below follows the same rule: shown and formatted if
                    // the robot has the joint, otherwise collapsed. Indexes 0–5 map to A1–A6 and
                    // 6–8 map to E1–E3.
                    if (Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).HasJoint(0))
                    {
                        BorderA1.Visibility = Visibility.Visible;
                        // JointUnits reads m_RobotNr, so the units come from this control's
                        // robot.
                        ValueA1.Text = string.Format(JointUnits(0), state.axis[0]);
                    }
                    else
                    {
                        BorderA1.Visibility = Visibility.Collapsed;
                    }

                    if (Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).HasJoint(1))
                    {
                        BorderA2.Visibility = Visibility.Visible;
                        ValueA2.Text = string.Format(JointUnits(1), state.axis[1]);
                    }
                    else
                    {
                        BorderA2.Visibility = Visibility.Collapsed;
                    }

                    if (Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).HasJoint(2))
                    {
                        BorderA3.Visibility = Visibility.Visible;
                        ValueA3.Text = string.Format(JointUnits(2), state.axis[2]);
                    }
                    else
                    {
                        BorderA3.Visibility = Visibility.Collapsed;
                    }

                    if (Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).HasJoint(3))
                    {
                        BorderA4.Visibility = Visibility.Visible;
                        ValueA4.Text = string.Format(JointUnits(3), state.axis[3]);
                    }
                    else
                    {
                        BorderA4.Visibility = Visibility.Collapsed;
                    }

                    if (Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).HasJoint(4))
                    {
                        BorderA5.Visibility = Visibility.Visible;
                        ValueA5.Text = string.Format(JointUnits(4), state.axis[4]);
                    }
                    else
                    {
                        BorderA5.Visibility = Visibility.Collapsed;
                    }

                    if (Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).HasJoint(5))
                    {
                        BorderA6.Visibility = Visibility.Visible;
                        ValueA6.Text = string.Format(JointUnits(5), state.axis[5]);
                    }
                    else
                    {
                        BorderA6.Visibility = Visibility.Collapsed;
                    }

                    if (Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).HasJoint(6))
                    {
                        BorderE1.Visibility = Visibility.Visible;
                        ValueE1.Text = string.Format(JointUnits(6), state.axis[6]);
                    }
                    else
                    {
                        BorderE1.Visibility = Visibility.Collapsed;
                    }

                    if (Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).HasJoint(7))
                    {
                        BorderE2.Visibility = Visibility.Visible;
                        ValueE2.Text = string.Format(JointUnits(7), state.axis[7]);
                    }
                    else
                    {
                        BorderE2.Visibility = Visibility.Collapsed;
                    }

                    if (Kinematic.KinematicsManager.Instance.Robot(m_RobotNr).HasJoint(8))
                    {
                        BorderE3.Visibility = Visibility.Visible;
                        ValueE3.Text = string.Format(JointUnits(8), state.axis[8]);
                    }
                    else
                    {
                        BorderE3.Visibility = Visibility.Collapsed;
                    }




                }
                catch (Exception)
                {
                    // Only the text is reset here. Border visibility keeps whatever was set before
                    // the exception, so joints hidden earlier stay hidden.
                    ValueX.Text = "n/a";
                    ValueY.Text = "n/a";
                    ValueZ.Text = "n/a";
                    ValueA.Text = "n/a";
                    ValueB.Text = "n/a";
                    ValueC.Text = "n/a";
                    ValueA1.Text = "n/a";
                    ValueA2.Text = "n/a";
                    ValueA3.Text = "n/a";
                    ValueA4.Text = "n/a";
                    ValueA5.Text = "n/a";
                    ValueA6.Text = "n/a";
                    ValueE1.Text = "n/a";
                    ValueE2.Text = "n/a";
                    ValueE3.Text = "n/a";
                }
            }
        }

        /// <summary>
        /// Called from another thread, the refresh is queued and DoNotUpdate is checked only when
        /// it runs; on the UI thread it runs inline.
        /// </summary>
        void UpdateValues()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateValues));
                return;
            }

            InvokeUpdateValues();
        }
    }
}
