/*
 * Binds one bin-picking camera to an editing panel in the configuration list, in two directions.
 * The constructor stores the camera, builds the markup controls, passes the remote flag to the
 * name validation rule, then Init copies every camera setting into the controls once. Apply later
 * writes the control values back onto the same camera object. The header follows the name as it is
 * typed, and the remove button raises the inherited ButtonRemoveCameraClicked event with this
 * control so the owning list can react.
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
    /// Interaction logic for CameraSolBinPickListEntryControl.xaml
    /// </summary>
    public partial class CameraSolBinPickListEntryControl : CameraListEntryControl
    {
        /// <summary>
        /// Becomes true only at the end of Init; Apply checks it, so values are never written back
        /// from controls that were never filled.
        /// </summary>
        private bool initialized;

        public CameraSolutionBinPicking Camera { get; private set; } = null;


        #region Init

        /// <summary>
        /// Camera Null is not allowed!
        /// </summary>
        /// <param name="camera"></param>
        public CameraSolBinPickListEntryControl(CameraSolutionBinPicking camera, bool remote)
        {
            // Init dereferences Camera for every field, so passing null fails there with a
            // NullReferenceException.
            Camera = camera;

            InitializeComponent();

            // valRuleName comes from the markup, so it can only be set after InitializeComponent
            // has run.
            valRuleName.RemoteCameras = remote;

            Init();
        }

        /// <summary>
        /// Init from this.Camera
        /// </summary>
        private void Init()
        {
            // The cast below needs DataContext to already be a
            // CameraSolBinPickListEntryControl_ViewModel. Any other type throws
            // InvalidCastException, and a null DataContext fails when IgnoredCamera is set.
            if (!initialized)
            {
                ((CameraSolBinPickListEntryControl_ViewModel)DataContext).IgnoredCamera = Camera;

                TbName.Text = Camera.Name;
                // Called explicitly so the header matches the loaded name even before the user
                // edits it.
                UpdateHeader();

                CbEnabled.IsChecked = Camera.Active;
                CbImageEnabled.IsChecked = Camera.ImageEnabled;
                TbIPAddress.Text = Camera.IpAddress;
                TbPort.Value = Camera.Port;
                TbDescription.Text = Camera.Description;

                // Geometrie
                OriginX.Value = Camera.Origin.x;
                OriginY.Value = Camera.Origin.y;
                OriginZ.Value = Camera.Origin.z;
                LookX.Value = Camera.Look.x;
                LookY.Value = Camera.Look.y;
                LookZ.Value = Camera.Look.z;
                UpX.Value = Camera.Up.x;
                UpY.Value = Camera.Up.y;
                UpZ.Value = Camera.Up.z;
                ZDistance.Value = Camera.ZDistance;

                // Simulation
                SimX.Value = Camera.SimX;
                SimY.Value = Camera.SimY;
                SimA.Value = Camera.SimA;
                SimModelClass.Value = Camera.SimModelClass;

                initialized = true;
            }
        }

        #endregion

        #region EventHandler

        private void UpdateHeader()
        {
            // Spaces are stripped the same way Apply stores the name, so "Cam 1" is shown as
            // "Cam1".
            GbMain.Header = App.LoadString("CameraSolBinPickingConfigTitle", TbName.Text.Replace(" ", ""));
        }

        public override void Apply()
        {
            if (initialized)
            {
                Camera.Name = TbName.Text.Replace(" ", "");
                Camera.Description = TbDescription.Text;
                Camera.Active = CbEnabled.IsChecked.GetValueOrDefault(false);
                Camera.ImageEnabled = CbImageEnabled.IsChecked.GetValueOrDefault(false);
                Camera.IpAddress = TbIPAddress.Text;
                // An empty numeric field keeps the camera's current value. For example, a cleared
                // port box with Camera.Port 5000 leaves 5000.
                Camera.Port = TbPort.Value.GetValueOrDefault(Camera.Port);
                // Each axis falls back to the camera's current coordinate and is cast to float. A
                // cleared OriginX with Origin.x 12.5 stays 12.5.
                var o = new DataTypes.Vector3((float)OriginX.Value.GetValueOrDefault(Camera.Origin.x),
                                              (float)OriginY.Value.GetValueOrDefault(Camera.Origin.y),
                                              (float)OriginZ.Value.GetValueOrDefault(Camera.Origin.z));
                var l = new DataTypes.Vector3((float)LookX.Value.GetValueOrDefault(Camera.Look.x),
                                              (float)LookY.Value.GetValueOrDefault(Camera.Look.y),
                                              (float)LookZ.Value.GetValueOrDefault(Camera.Look.z));
                var u = new DataTypes.Vector3((float)UpX.Value.GetValueOrDefault(Camera.Up.x),
                                              (float)UpY.Value.GetValueOrDefault(Camera.Up.y),
                                              (float)UpZ.Value.GetValueOrDefault(Camera.Up.z));
                var z = ZDistance.Value.GetValueOrDefault(Camera.ZDistance);
                // Origin, look, up and distance go in through one SetGeometry call instead of
                // separate property writes.
                Camera.SetGeometry(o, l, u, z);
                Camera.SimX = SimX.Value.GetValueOrDefault(Camera.SimX);
                Camera.SimY = SimY.Value.GetValueOrDefault(Camera.SimY);
                Camera.SimA = SimA.Value.GetValueOrDefault(Camera.SimA);
                Camera.SimModelClass = SimModelClass.Value.GetValueOrDefault(Camera.SimModelClass);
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
            // The null-conditional call does nothing when no handler is subscribed.
            ButtonRemoveCameraClicked?.Invoke(this);
        }

        public override CameraInterface GetCamera()
        {
            // Returns the same instance that Apply edits, so callers see the changes once Apply
            // has run.
            return Camera;
        }


        #endregion
    }
}
