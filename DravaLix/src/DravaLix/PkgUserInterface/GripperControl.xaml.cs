/*
 * Shows one of two gripper panels for the active robot: the digital panel when its tool link
 * protocol reads "digital" in any letter case, the linear panel for any other protocol, and
 * neither when there is no valid robot, hardware interface or tool link. The Loaded event and four
 * singleton events all lead to the same refresh, which is marshalled onto the UI thread before it
 * touches the panels.
 */
using DataTypes;
using Kinematic;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for GripperControl.xaml
    /// </summary>
    public partial class GripperControl : UserControl
    {
        public GripperControl()
        {
            InitializeComponent();

            // Refreshing on Loaded covers robots and tool links that were already set up before
            // this control existed, since the events below only report later changes.
            Loaded += GripperControl_Loaded;

            // The handlers ignore the robot number they receive and always re-check whichever
            // robot is currently active.
            Blackboard.Instance.ActiveRobotChanged += OnActiveRobotChanged;
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            KinematicsManager.Instance.ToolProtocolChanged += OnToolProtocolChanged;
            KinematicsManager.Instance.ToolLinkChanged += OnToolLinkChanged;
        }

        #region Update after Events
        private void OnToolLinkChanged(int robotNr)
        {
            UpdateGripper();
        }
        private void OnToolProtocolChanged(int robotNr)
        {
            UpdateGripper();
        }
        private void OnRobotListChanged()
        {
            UpdateGripper();
        }
        private void OnActiveRobotChanged()
        {
            UpdateGripper();
        }
        #endregion

        private void GripperControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateGripper();
        }
        private delegate void UpdateInvoker();
        private void InvokeUpdateGripper()
        {
            if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot) && 
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface != null &&
                KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink != null)
            {
                // ToLower makes the match case-insensitive, so "Digital" or "DIGITAL" also selects
                // the digital panel.
                if (KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).HardwareInterface.ToolLink.Protocol.ToLower() == "digital")
                {
                    LinearGripper.Visibility = Visibility.Collapsed;
                    DigitalGripper.Visibility = Visibility.Visible;
                }
                else
                {
                    LinearGripper.Visibility = Visibility.Visible;
                    DigitalGripper.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                LinearGripper.Visibility = Visibility.Collapsed;
                DigitalGripper.Visibility = Visibility.Collapsed;
            }
        }
        private void UpdateGripper()
        {
            // When called off the UI thread, the update is queued with BeginInvoke and this call
            // returns at once, because WPF elements may only be changed from their dispatcher
            // thread; on the UI thread it runs synchronously.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateGripper));
                return;
            }
            InvokeUpdateGripper();
        }
    }
}
