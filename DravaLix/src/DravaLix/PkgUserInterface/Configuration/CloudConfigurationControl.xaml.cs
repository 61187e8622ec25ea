/*
 * Edits the cloud camera choices and switches between configuring the PC's own cloud connection
 * and the embedded controller's, showing one group box at a time. Becoming visible reloads the
 * fields from CloudSingleton and the active robot, and starts previews for enabled cameras.
 * Becoming hidden clears the preview cameras. Preview frames arrive through CloudSingleton events
 * and are decoded on the UI thread into the two image controls. Apply writes both connection
 * sub-controls first, then the camera and robot data, and finally asks the robot for its cloud
 * configuration.
 */
using DravaLix.PkgCloud;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO;
using System;
using DravaLix.PkgHardware.Camera;
using Kinematic;
using System.CodeDom;
using Xceed.Wpf.Toolkit;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for CloudConfigurationControl.xaml
    /// </summary>
    public partial class CloudConfigurationControl : UserControl
    {
        /// <summary>
        /// Backing field for ShowRemoteConfiguration: true shows the remote group box, false shows
        /// the local one.
        /// </summary>
        private bool showRemoteConfig;

        private bool ShowRemoteConfiguration
        {
            get { return showRemoteConfig; }
            // The setter refreshes the group boxes only when the value actually changes, so
            // assigning the same value again changes nothing on screen.
            set 
            {
                if (showRemoteConfig != value)
                {
                    showRemoteConfig = value;
                    UpdateLocalRemote();
                }
            }
        }
    
        public CloudConfigurationControl()
        {
            InitializeComponent();

            // Visibility drives loading: each time the control is shown, the fields are reread and
            // the previews are started.
            this.IsVisibleChanged += this.IsVisibleChangedHandler;

            // Preview frames are delivered through these CloudSingleton events to the two handlers
            // further down.
            CloudSingleton.Instance.ImageEnvironmentPreviewReceived += OnImageEnvironmentPreviewAvailable;
            CloudSingleton.Instance.ImageWorkareaPreviewReceived += OnImageWorkareaPreviewAvailable;
        }

        public void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                Init();

                RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
                // A missing robot counts as not connected, so the embedded-controller option is
                // disabled and the local configuration is shown.
                bool isRemoteConnected = robot?.HardwareInterfaceRemote.GetConnectionStatus() ?? false;
                rbEmbCtrl2Cloud.IsEnabled = isRemoteConnected;
                ShowRemoteConfiguration = isRemoteConnected;
                rbEmbCtrl2Cloud.IsChecked = isRemoteConnected;
                rbPC2Cloud.IsChecked = !isRemoteConnected;
                // Called explicitly because the property setter skips the refresh when the value
                // is unchanged, for example false on the first showing, which would otherwise
                // leave the group box visibility untouched.
                UpdateLocalRemote();

                // Setting a preview id to the stored camera id turns on the preview for that
                // camera; no preview id is set here for disabled cameras.
                if (CloudSingleton.Instance.CameraEnvironmentEnabled)
                {
                    CloudSingleton.Instance.CameraEnvironmentPreviewId = CloudSingleton.Instance.CameraEnvironmentId;
                }

                if (CloudSingleton.Instance.CameraWorkareaEnabled)
                {
                    CloudSingleton.Instance.CameraWorkareaPreviewId = CloudSingleton.Instance.CameraWorkareaId;
                }
            }
            else
            {
                // Previews are active only while the control is visible, so hiding it ends them.
                CloudSingleton.Instance.ClearPreviewCameras();
            }
        }

        public void Init(object sender, RoutedEventArgs e)
        {
            Init();
        }

        public void Init()
        {
            cbCloudCameraEnvironmentEnabled.IsChecked = CloudSingleton.Instance.CameraEnvironmentEnabled;
            // Stored ids are zero-based but shown one-based: id 0 displays as 1, and
            // ApplyBasicData subtracts the one again.
            tbCloudCameraEnvironmentNum.Text = (CloudSingleton.Instance.CameraEnvironmentId + 1).ToString();

            cbCloudCameraWorkareaEnabled.IsChecked = CloudSingleton.Instance.CameraWorkareaEnabled;
            tbCloudCameraWorkareaNum.Text = (CloudSingleton.Instance.CameraWorkareaId + 1).ToString();

            // Old preview images are dropped so that a stale frame is not shown until a new one
            // arrives.
            ImageCamera1.Source = null;
            ImageCamera2.Source = null;

            List<string> remoteCameraInterfaces = new List<string>();
            // Entry 0 is the localized 'none' choice, which ApplyBasicData maps to an empty camera
            // name; both combo boxes share this single list instance.
            remoteCameraInterfaces.Add(App.LoadString("CloudCamNone"));
            foreach (CameraInterface cam in CameraManager.Instance.RemoteEnumerator)
            {
                remoteCameraInterfaces.Add(cam.Name);
            }
            cbRemoteCameraEnvironment.ItemsSource = remoteCameraInterfaces;
            cbRemoteCameraWorkarea.ItemsSource = remoteCameraInterfaces;

            RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();

            if (robot != null)
            {
                // Preselects the robot's current remote camera names by text; without an active
                // robot the combo text is left as it was.
                cbRemoteCameraEnvironment.Text = robot.HardwareInterfaceRemote.CloudCameraEnvironmentName;
                cbRemoteCameraWorkarea.Text = robot.HardwareInterfaceRemote.CloudCameraWorkareaName;
            }
        }

        /// <summary>
        /// Delegate type used here only to queue InvokeUpdateLocalRemote on the dispatcher.
        /// </summary>
        private delegate void UpdateInvoker();

        /// <summary>
        /// Changes control visibility, so it must run on the UI thread; it is reached through
        /// UpdateLocalRemote.
        /// </summary>
        private void InvokeUpdateLocalRemote()
        {
            if (ShowRemoteConfiguration)
            {
                gbLocalConfiguration.Visibility = Visibility.Collapsed;
                gbRemoteConfiguration.Visibility = Visibility.Visible;
            }
            else
            {
                gbLocalConfiguration.Visibility = Visibility.Visible;
                gbRemoteConfiguration.Visibility = Visibility.Collapsed;
            }

        }

        private void UpdateLocalRemote()
        {
            // Off the UI thread the update is queued with BeginInvoke, and this call returns
            // before the update has run.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(this.InvokeUpdateLocalRemote));
                return;
            }

            this.InvokeUpdateLocalRemote();
        }



        /// <summary>
        /// Connection settings are applied before names and cameras; the final request goes to the
        /// robot and is skipped when no robot is active.
        /// </summary>
        public void Apply()
        {
            connectionConfigLocal.ApplyConnectionConfig();
            connectionConfigRemote.ApplyConnectionConfig();

            ApplyBasicData();

            RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
            robot?.HardwareInterfaceRemote.RequestCloudConfiguration();
        }

        private void ApplyBasicData()
        {       
            // apply remote-over-local settings
            bool cameraEnvEnabled = cbCloudCameraEnvironmentEnabled.IsChecked ?? false;
            // An empty numeric field yields 0, which becomes -1 after the decrement and disables
            // the camera even if its box is checked; an entry of 3 gives id 2, enabled if the box
            // is checked.
            int camEnvID = tbCloudCameraEnvironmentNum.Value ?? 0;
            // user inputs 1 for index 0, 2 for index 1, ...
            camEnvID--;

            CloudSingleton.Instance.CameraEnvironmentId = camEnvID;
            CloudSingleton.Instance.CameraEnvironmentEnabled = cameraEnvEnabled && camEnvID >= 0;
            

            bool cameraWorkEnabled = cbCloudCameraWorkareaEnabled.IsChecked ?? false;
            int camWorkID = tbCloudCameraWorkareaNum.Value ?? 0;
            // user inputs 1 for index 0, 2 for index 1, ...
            camWorkID--;

            CloudSingleton.Instance.CameraWorkareaId = camWorkID;
            // Same rule as the environment camera: the id is stored even when it is negative, but
            // the camera is enabled only for id 0 or above.
            CloudSingleton.Instance.CameraWorkareaEnabled = cameraWorkEnabled && camWorkID >= 0;


            // The local sub-control is given no camera names, so it uses its empty defaults.
            connectionConfigLocal.ApplyBasicData();


            // apply embedded-control-over-local
            string camEnvName = cbRemoteCameraEnvironment.Text ?? "";
            string camWorkName = cbRemoteCameraWorkarea.Text ?? "";
            // Index 0 is the 'none' entry added in Init, so it is sent as an empty name rather
            // than as its label.
            if (cbRemoteCameraEnvironment.SelectedIndex == 0)
            {
                camEnvName = "";
            }
            if (cbRemoteCameraWorkarea.SelectedIndex == 0)
            {
                camWorkName = "";
            }

            connectionConfigRemote.ApplyBasicData(camEnvName, camWorkName);
        }

        /// <summary>
        /// Handles environment previews from CloudSingleton: the first two bytes of the received
        /// buffer are skipped and the rest is decoded into ImageCamera1.
        /// </summary>
        public void OnImageEnvironmentPreviewAvailable(MemoryStream stream)
        {
            // The new stream wraps the same buffer starting at offset 2; a 1002-byte payload, for
            // example, gives a 1000-byte image stream.
            MemoryStream newStream = new MemoryStream(stream.GetBuffer(), 2, (int)stream.Length - 2);
            
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BitmapImage imgSource = new BitmapImage();
                imgSource.BeginInit();
                imgSource.StreamSource = newStream;
                // OnLoad decodes the whole image during EndInit, which is why the stream can be
                // disposed right afterwards.
                imgSource.CacheOption = BitmapCacheOption.OnLoad;
                imgSource.EndInit();
                ImageCamera1.Source = imgSource;
                newStream.Dispose();
            }));
        }

        /// <summary>
        /// Same steps as the environment handler, but the result fills ImageCamera2.
        /// </summary>
        public void OnImageWorkareaPreviewAvailable(MemoryStream stream)
        {
            MemoryStream newStream = new MemoryStream(stream.GetBuffer(), 2, (int)stream.Length - 2);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BitmapImage imgSource = new BitmapImage();
                imgSource.BeginInit();
                imgSource.StreamSource = newStream;
                imgSource.CacheOption = BitmapCacheOption.OnLoad;
                imgSource.EndInit();
                ImageCamera2.Source = imgSource;
                newStream.Dispose();
            }));
        }

        /// <summary>
        /// Clears the environment preview image, queuing the change on the UI thread when called
        /// from another thread; the null check covers calls made before the named element exists.
        /// </summary>
        private void ResetCamera1()
        {
            if (ImageCamera1 != null)
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ImageCamera1.Source = null;
                    }));
                    return;
                }

                ImageCamera1.Source = null;
            }
        }

        private void ResetCamera2()
        {
            if (ImageCamera2 != null)
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ImageCamera2.Source = null;
                    }));
                    return;
                }

                ImageCamera2.Source = null;
            }
        }

        /// <summary>
        /// Changes only the preview id, not the stored camera id or the enabled flag, which change
        /// in ApplyBasicData; a display value of n previews camera n-1, and -1 means no preview.
        /// </summary>
        private void UpdateCameraEnvironmentPreview()
        {
            if (cbCloudCameraEnvironmentEnabled.IsChecked ?? false)
            {
                CloudSingleton.Instance.CameraEnvironmentPreviewId = (tbCloudCameraEnvironmentNum.Value ?? 0) - 1;
            }
            else
            {
                CloudSingleton.Instance.CameraEnvironmentPreviewId = -1;
                ResetCamera1();
            }
        }

        /// <summary>
        /// Workarea counterpart of UpdateCameraEnvironmentPreview, which clears ImageCamera2 when
        /// the camera is disabled.
        /// </summary>
        private void UpdateCameraWorkareaPreview()
        {
            if (cbCloudCameraWorkareaEnabled.IsChecked ?? false)
            {
                CloudSingleton.Instance.CameraWorkareaPreviewId = (tbCloudCameraWorkareaNum.Value ?? 0) - 1;
            }
            else
            {
                CloudSingleton.Instance.CameraWorkareaPreviewId = -1;
                ResetCamera2();
            }
        }


        #region Callbacks
        /// <summary>
        /// Checkbox clicks and number changes both start or stop the preview at once, before Apply
        /// is called.
        /// </summary>
        private void CbCloudCameraEnvironmentEnabled_Click(object sender, RoutedEventArgs e)
        {
            UpdateCameraEnvironmentPreview();
        }

        private void TbCloudCameraEnvironmentNum_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            UpdateCameraEnvironmentPreview();
        }

        private void CbCloudCameraWorkareaEnabled_Click(object sender, RoutedEventArgs e)
        {
            UpdateCameraWorkareaPreview();
        }

        private void TbCloudCameraWorkareaNum_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            UpdateCameraWorkareaPreview();
        }

        /// <summary>
        /// The radio buttons only switch the visible group box; nothing is stored until Apply.
        /// </summary>
        private void rbPC2Cloud_Checked(object sender, RoutedEventArgs e)
        {
            ShowRemoteConfiguration = false;
        }

        private void rbEmbCtrl2Cloud_Checked(object sender, RoutedEventArgs e)
        {
            ShowRemoteConfiguration = true;
        }
        #endregion

    }
}
