using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Kinematic;
using log4net;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Lets the operator reach the embedded controller of the active robot over its service (SSH)
    /// link when no remote connection exists; reports whether the controller answered.
    /// </summary>
    public class SSHConnectionControl : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void ConnectionChangedHandler(bool connected);

        /// <summary>
        /// Raised after each connection attempt with its result.
        /// </summary>
        public event ConnectionChangedHandler ConnectionChanged;

        private readonly TextBlock m_Status = new TextBlock();

        public SSHConnectionControl()
        {
            GroupBox group = new GroupBox();
            group.Header = App.LoadString("SSHConnectionHeader");
            StackPanel panel = new StackPanel();
            m_Status.Margin = new Thickness(4);
            panel.Children.Add(m_Status);
            Button connect = new Button();
            connect.Content = App.LoadString("SSHConnectionConnect");
            connect.Margin = new Thickness(4);
            connect.Click += Connect_Click;
            panel.Children.Add(connect);
            group.Content = panel;
            Content = group;
            Reset();
        }

        /// <summary>
        /// Back to the not-connected state.
        /// </summary>
        public void Reset()
        {
            m_Status.Text = App.LoadString("SSHConnectionNotConnected");
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster rm = KinematicsManager.Instance.GetActiveRobot();
            bool connected = false;
            if (rm != null && rm.HardwareInterfaceRemote != null)
            {
                connected = rm.HardwareInterfaceRemote.rServices.Ping(true);
            }
            log.Info("SSH connection to the embedded controller: " + (connected ? "available" : "not available"));
            m_Status.Text = App.LoadString(connected ? "SSHConnectionConnected" : "SSHConnectionNotConnected");
            ConnectionChanged?.Invoke(connected);
        }
    }
}
