/*
 * A WPF list entry that edits one CameraIFMO2D. The constructor copies the camera's name,
 * connection, scale, origin/look/up vectors, Z distance and simulation values into the controls
 * once, and Apply writes them back. Apply does nothing until Init has run, and it sends the
 * geometry through a single SetGeometry call. Editing the name refreshes the group header, and the
 * remove button raises ButtonRemoveCameraClicked with this control so the owner can act on the
 * entry.
 */
using DravaLix.PkgHardware.Camera;
using DravaLix.PkgHardware;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for CameraIFMO2DListEntryControl.xaml
    /// </summary>
    public partial class CameraIFMO2DListEntryControl : UserControl
    {
        /// <summary>
        /// Set at the end of Init. It makes Init run only once and keeps Apply from writing control
        /// values that were never loaded from the camera.
        /// </summary>
        private bool initialized = false;

        public delegate void ButtonEvent(UserControl sender);

        public ButtonEvent ButtonRemoveCameraClicked;

        public CameraIFMO2D Camera { get; private set; }

        public CameraIFMO2DListEntryControl(CameraIFMO2D camera)
        {
            Camera = camera;
            // InitializeComponent must run before Init, because Init writes into the named
            // controls that it creates.
            InitializeComponent();
            Init();
        }

        private void Init()
        {
            if (!this.initialized)
            {
                TbName.Text = Camera.Name;
                UpdateHeader();
                CbEnabled.IsChecked = Camera.Active;
                TbIPAddress.Text = Camera.IpAddress;
                TbPort.Value = Camera.Port;
                TbDescription.Text = Camera.Description;

                ScaleX.Value = Camera.ScaleX;
                ScaleY.Value = Camera.ScaleY;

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

                SimX.Value = Camera.SimX;
                SimY.Value = Camera.SimY;
                SimA.Value = Camera.SimA;
                SimModelClass.Value = Camera.SimModelClass;

                this.initialized = true;
            }
        }

        private void UpdateHeader()
        {
            // Spaces are stripped from the name in the header, the same way Apply stores the name,
            // so "Cam 1" is shown and saved as "Cam1".
            GbMain.Header = App.LoadString("IFMO2DConfigTitle", TbName.Text.Replace(" ", ""));
        }

        public void Apply()
        {
            if (initialized)
            {
                Camera.Name = TbName.Text.Replace(" ", "");
                Camera.Description = TbDescription.Text;
                Camera.Active = CbEnabled.IsChecked.GetValueOrDefault(false);
                Camera.IpAddress = TbIPAddress.Text;
                // When a numeric field holds no value (null), GetValueOrDefault keeps the camera's
                // current value; every numeric field below falls back the same way.
                Camera.Port = TbPort.Value.GetValueOrDefault(Camera.Port);

                double sX = ScaleX.Value.GetValueOrDefault(Camera.ScaleX);
                double sY = ScaleY.Value.GetValueOrDefault(Camera.ScaleY);

                // The editors hold doubles, but vector components are cast to float, so precision
                // beyond float is lost on each save.
                DataTypes.Vector3 origin = new DataTypes.Vector3((float)OriginX.Value.GetValueOrDefault(Camera.Origin.x), 
                    (float)OriginY.Value.GetValueOrDefault(Camera.Origin.y),
                    (float)OriginZ.Value.GetValueOrDefault(Camera.Origin.z));

                DataTypes.Vector3 look = new DataTypes.Vector3((float)LookX.Value.GetValueOrDefault(Camera.Look.x),
                   (float)LookY.Value.GetValueOrDefault(Camera.Look.y),
                   (float)LookZ.Value.GetValueOrDefault(Camera.Look.z));

                DataTypes.Vector3 up = new DataTypes.Vector3((float)UpX.Value.GetValueOrDefault(Camera.Up.x),
                   (float)UpY.Value.GetValueOrDefault(Camera.Up.y),
                   (float)UpZ.Value.GetValueOrDefault(Camera.Up.z));

                double zDist = ZDistance.Value.GetValueOrDefault(Camera.ZDistance);

                // Scale, vectors and Z distance are applied together in one call, after each value
                // has fallen back on its own.
                Camera.SetGeometry(sX, sY, origin, look, up, zDist);

                Camera.SimX = SimX.Value.GetValueOrDefault(Camera.SimX);
                Camera.SimY = SimY.Value.GetValueOrDefault(Camera.SimY);
                Camera.SimA = SimA.Value.GetValueOrDefault(Camera.SimA);
                Camera.SimModelClass = SimModelClass.Value.GetValueOrDefault(Camera.SimModelClass);
            }
        }

        private void TbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateHeader();
        }

        private void BRemove_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber the click does nothing.
            if (ButtonRemoveCameraClicked != null)
                ButtonRemoveCameraClicked(this);
        }
    }
}
