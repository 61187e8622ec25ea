/*
 * Binds one USB camera to an editing panel in the configuration list. The constructor stores the
 * camera, builds the controls, passes the remote flag to the name validation rule, and has Init
 * fill the name, enabled state, device number and description once. Apply copies those values back
 * onto the same camera. Renaming updates the header, and the remove button raises
 * ButtonRemoveCameraClicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DravaLix.PkgHardware.Camera;
using DravaLix.PkgTextEdit.Validation;
using log4net;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for CameraUSBListEntryControl.xaml
    /// </summary>
    public partial class CameraUSBListEntryControl : CameraListEntryControl
    {
        /// <summary>
        /// Set at the end of Init and checked by Apply, so unfilled controls are never written
        /// back.
        /// </summary>
        private bool initialized;

        public DravaLix.PkgHardware.Camera.CameraUSB Camera { get; private set; } = null;


        #region Init

        /// <summary>
        /// Camera Null is not allowed!
        /// </summary>
        /// <param name="camera"></param>
        public CameraUSBListEntryControl(DravaLix.PkgHardware.Camera.CameraUSB camera, bool remote)
        {
            Camera = camera;

            InitializeComponent();

            // valRuleName exists only after InitializeComponent, so this line must follow it.
            valRuleName.RemoteCameras = remote;

            Init();
        }

        /// <summary>
        /// Init from this.Camera
        /// </summary>
        private void Init()
        {
            // DataContext must already be a CameraUSBListEntryControl_ViewModel, or the cast
            // throws InvalidCastException.
            if (!initialized)
            {
                ((CameraUSBListEntryControl_ViewModel)DataContext).IgnoredCamera = Camera;
                TbName.Text = Camera.Name;
                UpdateHeader();
                CbEnabled.IsChecked = Camera.Active;
                TbDeviceNum.Value = Camera.DeviceNum;
                TbDescription.Text = Camera.Description;

                initialized = true;
            }
        }

        #endregion

        #region EventHandler

        private void UpdateHeader()
        {
            // Spaces are removed exactly as in Apply, so the header shows the name that will be
            // stored.
            GbMain.Header = App.LoadString("CameraUSBConfigTitle", TbName.Text.Replace(" ", ""));
        }

        public override void Apply()
        {
            if (initialized)
            {
                Camera.Name = TbName.Text.Replace(" ", "");
                Camera.Description = TbDescription.Text;
                // A null IsChecked counts as disabled.
                Camera.Active = CbEnabled.IsChecked == true;
                // Set to true on every apply, whatever the camera held before.
                Camera.ImageEnabled = true;
                // Unlike the other fields, an empty box gives 0 rather than the camera's current
                // device number.
                Camera.DeviceNum = TbDeviceNum.Value.GetValueOrDefault(0);
            }
        }

        /// <summary>
        /// Event Handler for changed name value
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateHeader();
        }

        /// <summary>
        /// Event Handler for remove button click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BRemove_Click(object sender, RoutedEventArgs e)
        {
            ButtonRemoveCameraClicked?.Invoke(this);
        }

        public override DravaLix.PkgHardware.Camera.CameraInterface GetCamera()
        {
            return Camera;
        }


        #endregion
    }
}
