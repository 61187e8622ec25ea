/*
 * Edits one cloud connection: the PC's own MQTT client in CloudSingleton, or, when RemoteCloud is
 * true, the embedded controller reached through the active robot's HardwareInterfaceRemote. When
 * the control becomes visible, it asks a connected robot for its cloud configuration, subscribes
 * to connection-state events and fills the fields; when hidden, it unsubscribes. Client id and
 * user live in the view model held in DataContext, and the other values live in controls.
 * ApplyConnectionConfig and ApplyBasicData write the fields back and both stop early when no robot
 * is active. Every state event refreshes the status text on the UI thread.
 */
using DravaLix.PkgCloud;
using System.Windows.Controls;
using System.Windows;
using System;
using DravaLix.PkgHardware.Camera;
using Kinematic;
using System.CodeDom;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for CloudConnectionConfigurationControl.xaml
    /// </summary>
    public partial class CloudConnectionConfigurationControl : UserControl
    {
        /// <summary>
        /// Chooses the target: false edits CloudSingleton's local client, and true edits the
        /// embedded controller through the active robot.
        /// </summary>
        public bool RemoteCloud { get; set; }

        public CloudConnectionConfigurationControl()
        {
            InitializeComponent();
            this.IsVisibleChanged += this.IsVisibleChangedHandler;
        }

        public void Init()
        {
            bool cloudEnabled = false;
            string cloudClient = "";
            string cloudUser = "";
            string cloudRobotName = "";
            string cloudRobotOwner = "";

            if (RemoteCloud)
            {
                RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
                // Remote values are used only when the robot is connected and flagGotCloud is set;
                // otherwise the fields show the empty defaults and the disabled state.
                if (robot != null && robot.HardwareInterfaceRemote.GetConnectionStatus() && robot.HardwareInterfaceRemote.flagGotCloud)
                {
                    // The remote branch supplies no user id, so the user field stays empty in
                    // remote mode.
                    cloudEnabled = robot.HardwareInterfaceRemote.CloudEnabled;
                    cloudClient = robot.HardwareInterfaceRemote.CloudClientId;
                    cloudRobotName = robot.HardwareInterfaceRemote.CloudRobotName;
                    cloudRobotOwner = robot.HardwareInterfaceRemote.CloudRobotOwner;
                }               
            }
            else
            {
                cloudEnabled = CloudSingleton.Instance.MqttEnabled;
                cloudClient = CloudSingleton.Instance.Client.ClientId;
                cloudUser = CloudSingleton.Instance.Client.UserId;
                cloudRobotName = CloudSingleton.Instance.Client.RobotName;
                cloudRobotOwner = CloudSingleton.Instance.Client.RobotOwner;
            }

            cbCloudActive.IsChecked = cloudEnabled;

            // Credential editing starts switched off each time, and UpdateSetCredentials below
            // disables its fields; the password is never read back, so it always starts empty.
            cbSetCredentials.IsChecked = false;
            // DataContext must be a CloudConnectionConfigurationViewModel, or the cast throws.
            CloudConnectionConfigurationViewModel vm = (CloudConnectionConfigurationViewModel)DataContext;
            vm.ClientId = cloudClient;
            vm.User = cloudUser;

            tbCloudPassword.Password = "";

            tbCloudRobotName.Text = cloudRobotName;
            tbCloudRobotOwner.Text = cloudRobotOwner;

            UpdateSetCredentials();

            OnConnectionStateChanged();
        }

        /// <summary>
        /// With no active robot nothing is applied, even in local mode; only the password box is
        /// cleared.
        /// </summary>
        public void ApplyConnectionConfig()
        {
            RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
            if (robot == null)
            {
                tbCloudPassword.Password = "";
                return;
            }

            // process
            string cloudUser;
            string cloudPassword;
            string cloudClient;
            // A checkbox in the null state counts as unchecked.
            bool bCloudActive = cbCloudActive.IsChecked ?? false;
            bool bSetCredentials = cbSetCredentials.IsChecked ?? false;
            if (bSetCredentials)
            {
                cloudUser = tbCloudUser.Text;
                cloudPassword = tbCloudPassword.Password;
                cloudClient = tbCloudClientId.Text;
                // check client id
                bool isValid = new DravaLix.PkgTextEdit.Validation.ValidationRule_MqttClientID().Validate(cloudClient, CultureInfo.InvariantCulture).IsValid;
                // A client id that fails the MQTT client-id rule or is empty is replaced with a
                // freshly generated 8-character id rather than rejected.
                if (!isValid || cloudClient == null || cloudClient.Length == 0)
                {
                    // generate new id
                    cloudClient = GenerateClientID();
                }

                // MQTT is switched off while the credentials and client id change, then set to the
                // checked state; with the box unchecked it stays off.
                if (!RemoteCloud)
                {
                    CloudSingleton.Instance.MqttEnabled = false;
                    CloudSingleton.Instance.Client.SetCredentials(tbCloudUser.Text, tbCloudPassword.Password);
                    CloudSingleton.Instance.Client.ClientId = cloudClient;
                    CloudSingleton.Instance.MqttEnabled = bCloudActive;
                }
                else
                {
                    // Remote mode sends the credentials to the controller instead of storing them
                    // locally.
                    robot.HardwareInterfaceRemote.SendCloudConnection(bCloudActive, cloudClient, cloudUser, cloudPassword);
                }
            }
            else
            {
                // Without credential editing, only the on/off state is applied, and the stored
                // credentials and client id are kept.
                if (!RemoteCloud)
                {                   
                    CloudSingleton.Instance.MqttEnabled = bCloudActive;
                }
                else
                {
                    robot.HardwareInterfaceRemote.SendCloudConnection(bCloudActive);
                }
            }

            // The password is cleared after every apply so that it does not stay in the box.
            tbCloudPassword.Password = "";
        }

        /// <summary>
        /// Camera names default to empty, and only the remote branch uses them.
        /// </summary>
        public void ApplyBasicData(string cameraEnvironmentName = "", string cameraWorkareaName = "")
        {
            RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
            if (robot == null)
                return;

            string robotName = tbCloudRobotName.Text;
            string robotOwner = tbCloudRobotOwner.Text;
            if (!RemoteCloud)
            {
                CloudSingleton.Instance.Client.RobotName = robotName;
                CloudSingleton.Instance.Client.RobotOwner = robotOwner;
            }
            else
            {
                robot.HardwareInterfaceRemote.SendCloudInfo(tbCloudRobotName.Text, 
                                                            tbCloudRobotOwner.Text,
                                                            cameraEnvironmentName,
                                                            cameraWorkareaName);
            }
        }

        /// <summary>
        /// A connected robot is asked for its cloud configuration both when the control is shown
        /// and when it is hidden; subscribing and unsubscribing use whichever robot is active at
        /// that moment.
        /// </summary>
        public void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
            if (robot != null && robot.HardwareInterfaceRemote.GetConnectionStatus())
            {
                robot.HardwareInterfaceRemote.RequestCloudConfiguration();
            }


            if ((bool)e.NewValue)
            {
                if (robot != null)
                {
                    robot.HardwareInterfaceRemote.CloudConnectionChanged += OnConnectionStateChanged;
                }
                CloudSingleton.Instance.Client.ConnectionStateChanged += OnConnectionStateChanged;
                // Init runs after subscribing, so a state change during loading still refreshes
                // the status.
                Init();
            }
            else
            {
                if (robot != null)
                {
                    robot.HardwareInterfaceRemote.CloudConnectionChanged -= OnConnectionStateChanged;
                }
                CloudSingleton.Instance.Client.ConnectionStateChanged -= OnConnectionStateChanged;
            }
        }

        private delegate void UpdateInvoker();

        /// <summary>
        /// Off the UI thread the refresh is queued with BeginInvoke and runs later; on the UI
        /// thread the status updates at once.
        /// </summary>
        public void OnConnectionStateChanged()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new UpdateInvoker(this.UpdateConnectionStatus));
                return;
            }

            this.UpdateConnectionStatus();
        }

        /// <summary>
        /// Checks run in priority order: not enabled, credentials missing, connected, then
        /// connecting. Remote mode has no disconnected state, so an enabled controller with
        /// credentials that is not connected shows as connecting, while local mode tells connecting
        /// apart from disconnected.
        /// </summary>
        private void UpdateConnectionStatus()
        {
            string statusString;

            RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
            if (robot == null)
            {
                statusString = App.LoadString("CloudStateUnknown");
                
            }
            else if (RemoteCloud)
            {
                if (!robot.HardwareInterfaceRemote.CloudEnabled)
                {
                    statusString = App.LoadString("CloudStateNotEnabled");
                }
                else if (!robot.HardwareInterfaceRemote.CloudCredentialsSet)
                {
                    statusString = App.LoadString("CloudStateCredentialsNotSet");
                }
                else if (robot.HardwareInterfaceRemote.CloudConnected)
                {
                    statusString = App.LoadString("CloudStateConnected");
                }
                else
                {
                    statusString = App.LoadString("CloudStateConnecting");
                }                
            }
            else
            {
                if (!CloudSingleton.Instance.MqttEnabled)
                {
                    statusString = App.LoadString("CloudStateNotEnabled");
                }
                else if (!CloudSingleton.Instance.Client.AreCredentialsSet)
                {
                    statusString = App.LoadString("CloudStateCredentialsNotSet");
                }
                else if (CloudSingleton.Instance.Client.IsConnected)
                {
                    statusString = App.LoadString("CloudStateConnected");
                }
                else if (CloudSingleton.Instance.Client.IsConnecting)
                {
                    statusString = App.LoadString("CloudStateConnecting");
                }
                else
                {
                    statusString = App.LoadString("CloudStateDisconnected");
                }
            }

            tbConnectionState.Text = statusString;
        }

        private void UpdateSetCredentials()
        {
            // Only an explicit false disables the fields; a null IsChecked leaves them enabled.
            if (cbSetCredentials.IsChecked == false)
            {
                tbCloudUser.IsEnabled = false;
                tbCloudPassword.IsEnabled = false;
                tbCloudClientId.IsEnabled = false;
                bGenCID.IsEnabled = false;
            }
            else
            {
                tbCloudUser.IsEnabled = true;
                tbCloudPassword.IsEnabled = true;
                tbCloudClientId.IsEnabled = true;
                bGenCID.IsEnabled = true;
            }
        }

        /// <summary>
        /// Takes the first eight characters of a GUID's default hyphenated form, which are all hex
        /// digits, such as 3f2a9c1b.
        /// </summary>
        private static string GenerateClientID()
        {
            return Guid.NewGuid().ToString().Substring(0, 8);
        }

        /// <summary>
        /// Sets the view model's ClientId; the new id takes effect only when ApplyConnectionConfig
        /// reads it.
        /// </summary>
        private void BGenCID_Click(object sender, RoutedEventArgs e)
        {
            ((CloudConnectionConfigurationViewModel)DataContext).ClientId = GenerateClientID();
        }

        /// <summary>
        /// Opens the link's absolute URI through Process.Start and marks the event handled, so the
        /// hyperlink does not navigate by itself.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Keeps the enabled state of the credential fields in step with the checkbox after each
        /// click.
        /// </summary>
        private void cbSetCredentials_Click(object sender, RoutedEventArgs e)
        {
            UpdateSetCredentials();
        }
    }
}
