/*
 * Builds one CameraControl for each camera in a panel and rebuilds the whole panel whenever
 * CameraManager reports a list change. The active robot's hardware interface decides whether
 * remote or local cameras are listed.
 */
using DravaLix.PkgHardware.Camera;
using DataTypes;
using Kinematic;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for CamerasControl.xaml
    /// </summary>

    public partial class CamerasControl : UserControl
    {
        public CamerasControl()
        {
            InitializeComponent();
            CameraManager.Instance.CameraListChange += OnCamerasListChanged;
            UpdateList();
        }

        private void OnCamerasListChanged(CameraManager manager)
        {
            // The rebuild changes UI elements, so it is queued on the main window's dispatcher
            // instead of running in the event call.
            MainWindow.Instance.Dispatcher.BeginInvoke(new System.Action(UpdateList));
        }

        /// <summary>
        /// Update CamerasControl with registered cameras
        /// </summary>
        private void UpdateList()
        {
            bool bRemote;
            int ActiveRobot;

            // Clear elemnts and dispose CameraControls
            foreach (CameraControl i in CamerasPanel.Children)
            {
                // Disposing unsubscribes each old control from its camera's CameraChanged event
                // before the control is dropped, so removed controls stop refreshing.
                i.Dispose();
            }
            CamerasPanel.Children.Clear();

            // Give clue for CameraManager which cameras to show
            bRemote = false;
            ActiveRobot = Blackboard.Instance.ActiveRobot;

            // IsValidRobotNr is checked first, so Robot() is reached only with a valid number. An
            // invalid active robot falls back to the local cameras.
            if (KinematicsManager.Instance.IsValidRobotNr(ActiveRobot) &&
                KinematicsManager.Instance.Robot(ActiveRobot).HardwareInterface is Hardware.HardwareProtocolCRIClient)
            {
                bRemote = true;
            }

            // Generate UI
            foreach (CameraInterface camera in bRemote ? CameraManager.Instance.RemoteEnumerator : CameraManager.Instance.LocalEnumerator)
            {
                CameraControl LocalCameraControl = new CameraControl(camera);
                CamerasPanel.Children.Add(LocalCameraControl);
            }
        }
    }
}
