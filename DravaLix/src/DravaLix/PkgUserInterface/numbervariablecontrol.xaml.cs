/*
 * Shows the current value of one named number variable in one robot's memory. Setting RobotNr and
 * Variable selects that variable. While the robot number is valid, the control refreshes on the
 * KinematicsManager VariableChanged and HardwareInterfaceChanged events. DoNotUpdate suspends
 * these refreshes, and clearing it refreshes once.
 */
using DataTypes;
using Kinematic;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for NumberVariableControl.xaml
    /// </summary>
    public partial class NumberVariableControl : UserControl
    {
        /// <summary>
        /// -1 means no robot; invalid numbers skip both subscribing and refreshing.
        /// </summary>
        private int m_RobotNr = -1;
        private bool m_bDoNotUpdate = false;

        public bool DoNotUpdate
        {
            get { return m_bDoNotUpdate; }
            // Only a change from true to false refreshes, catching up on values skipped while
            // suspended.
            set { if (m_bDoNotUpdate != value) { m_bDoNotUpdate = value; if (!m_bDoNotUpdate) UpdateValues(); } }
        }

        public int RobotNr
        {
            get { return m_RobotNr; }
            set
            {
                // Order matters: handlers are detached under the old number, then the number
                // changes, the value refreshes and handlers attach under the new number.
                UnregisterEventHandlers();
                m_RobotNr = value;
                UpdateValues();
                RegisterEventHandlers();
            }
        }

        public void RegisterEventHandlers()
        {
            if (KinematicsManager.Instance.IsValidRobotNr(m_RobotNr))
            {
                KinematicsManager.Instance.VariableChanged += OnVariableChanged;
                KinematicsManager.Instance.HardwareInterfaceChanged += OnHardwareInterfaceChanged;
            }
        }

        private void OnVariableChanged(int robotNr, string variableName)
        {
            // Both the robot and the variable name must match.
            if ((robotNr == m_RobotNr) && (variableName == m_Variable))
                UpdateValues();
        }


        private void OnHardwareInterfaceChanged(int robotNr)
        {
            if (robotNr == m_RobotNr)
                UpdateValues();
        }

        public void UnregisterEventHandlers()
        {
            if (KinematicsManager.Instance.IsValidRobotNr(m_RobotNr))
            {
                KinematicsManager.Instance.VariableChanged -= OnVariableChanged;
                KinematicsManager.Instance.HardwareInterfaceChanged -= OnHardwareInterfaceChanged;
            }
        }

        string m_Variable = "";

        public NumberVariableControl()
        {
            InitializeComponent();
        }

        public string Variable
        {
            get { return VariableName.Text; }
            // The getter returns the text box contents, and InvokeUpdateValues looks the variable
            // up through this getter.
            set { m_Variable = value; VariableName.Text = value; UpdateValues(); }
        }

        private delegate void UpdateInvoker();
        private void InvokeUpdateValues()
        {
            // While suspended, the last shown text stays unchanged.
            if (m_bDoNotUpdate)
                return;
            if (KinematicsManager.Instance.IsValidRobotNr(m_RobotNr))
            {
                try
                {
                    // Any exception from the lookup shows "n/a"; an invalid robot number leaves
                    // the previous text in place.
                    var value = KinematicsManager.Instance.Robot(m_RobotNr).Memory.GetNumber(Variable);
                    Value.Text = value.ToString();
                }
                catch (Exception)
                {
                    Value.Text = "n/a";
                }
            }
        }
        private void UpdateValues()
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
