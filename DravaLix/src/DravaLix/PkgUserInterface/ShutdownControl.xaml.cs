/*
 * Drives a panel for shutting down, rebooting or restarting the active robot's embedded controller
 * and restarting its modules. Each time the panel becomes visible, Init reads the connection
 * status of the robot's remote and direct hardware interfaces on the UI thread and sets which
 * groups are enabled or shown. Each action button asks for confirmation, then sends its command
 * through the remote interface. After a command is sent, a background thread waits for the remote
 * link to drop and then calls Init, so the panel reflects the new state without user input.
 */
using System.Reflection;

using System.Windows.Controls;

using DravaLix.PkgUserInterface.Configuration;

using Kinematic;

using log4net;
using System.Threading;
using Hardware;

namespace DravaLix.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for ShutdownControl.xaml
	/// </summary>
	public partial class ShutdownControl : UserControl
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public ShutdownControl() {
			InitializeComponent();
			IsVisibleChanged += IsVisibleChangedHandler;

			sshConnectionControl.ConnectionChanged += OnSshConnectionChanged;
		}

		private void OnSshConnectionChanged(bool status)
		{
			// A false status is ignored here; only a newly made connection updates the panel, and
			// Invoke marshals that update onto the UI thread synchronously.
			if (!status) return;

			Dispatcher?.Invoke(() => {
				UpdateSshConnection(status);
			});
		}

		private void UpdateSshConnection(bool sshAvailable)
		{
			gbEmbeddedControl.IsEnabled = sshAvailable;
			// The connection control is shown only while SSH is unavailable, so it disappears once
			// the embedded group is usable.
			sshConnectionControl.Visibility = sshAvailable ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		}

		private void UpdateHardwareConnection(bool connected)
		{
			RobotMaster rm = KinematicsManager.Instance.GetActiveRobot();
			// isCan is false when no robot is active.
			bool isCan = rm != null && rm.HardwareInterfaceDirect is HardwareProtocolCAN;

			gbModules.IsEnabled = connected;
			// The modules group is shown only for a CAN hardware interface; otherwise it stays
			// hidden even when connected.
			gbModules.Visibility = isCan ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
		}

		private void IsVisibleChangedHandler(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
			// Only the transition to visible triggers a refresh; hiding the panel changes nothing.
			if ((bool)e.NewValue) {
				Init();
			}
		}

		private delegate void UpdateInvoker();
		private void InvokeInit() {
			// There are three cases. If the remote link is up, both groups are enabled. If only
			// the direct hardware link is up, the embedded group is disabled and the modules group
			// is enabled. If neither is up, both are disabled and the connection control is reset.
			// With no active robot, the panel keeps its current state.
			RobotMaster rm = KinematicsManager.Instance.GetActiveRobot();
			if (rm != null) {
				if (rm.HardwareInterfaceRemote.GetConnectionStatus()) {
					UpdateSshConnection(true);
					UpdateHardwareConnection(true);
				} else {
					if (rm.HardwareInterface.GetConnectionStatus())
					{
						UpdateSshConnection(false);
						UpdateHardwareConnection(true);
					}
					else {
						UpdateSshConnection(false);
						UpdateHardwareConnection(false);

						sshConnectionControl.Reset();
					}
				}
			}
		}

		private void Init() {
			// BeginInvoke queues InvokeInit and returns without waiting, so a background caller
			// such as the delayed-update thread never blocks on the UI.
			if (!Dispatcher.CheckAccess()) {
				// Invoking, because we might be called from an outside thread (e.g. the HardwareInterface thread)
				Dispatcher.BeginInvoke(new UpdateInvoker(InvokeInit));
			} else {
				InvokeInit();
			}
		}

		private void UpdateUIDelayed() {
			RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
			if (robot != null) {
				// The poll runs at most 10 times at 500 ms, so it waits about 5 s. It ends early
				// as soon as the remote link reports disconnected, and then refreshes through
				// Init.
				Thread delayedUpdate = new Thread(() => {
					int waitCount = 0;

					while ((waitCount < 10) && (robot.HardwareInterfaceRemote.GetConnectionStatus())) {
						Thread.Sleep(500);
						++waitCount;
					}

					Init();
				});

				delayedUpdate.Start();
			}
		}

		public void ShutdownEmbCtrl() {
			RobotMaster rm = KinematicsManager.Instance.GetActiveRobot();
			if (rm != null) {
				if (MainWindow.ShowYesNoMessage(App.LoadString("ShutdownCtrl_ConfirmShutdown"),
				                                App.LoadString("ShutdownCtrl_ConfirmShutdownTitle")) == System.Windows.MessageBoxResult.Yes) {
                    // If the remote link is connected, shutdown is sent over it; otherwise the
                    // request goes through rServices. No result is checked, so the "sent" message
                    // always appears.
                    if (rm.HardwareInterfaceRemote.GetConnectionStatus())
                    {
                        rm.HardwareInterfaceRemote.SendShutdownSystem();
                    }
                    else
                    {
                        rm.HardwareInterfaceRemote.rServices.Shutdown();
                    }
					MainWindow.ShowInfoMessage(App.LoadString("ShutdownCtrl_ShutdownEmbCtrlSent"), "Info");
					UpdateUIDelayed();
				}
			}
		}

		public void RebootEmbCtrl() {
			RobotMaster rm = KinematicsManager.Instance.GetActiveRobot();
			if (rm != null) {
				if (MainWindow.ShowYesNoMessage(App.LoadString("ShutdownCtrl_ConfirmReboot"),
				                                App.LoadString("ShutdownCtrl_ConfirmRebootTitle")) == System.Windows.MessageBoxResult.Yes) {
					// Reboot reports success as a bool, and the delayed refresh only starts on
					// success.
					if (rm.HardwareInterfaceRemote.rServices.Reboot()) {
						MainWindow.ShowInfoMessage(App.LoadString("ShutdownCtrl_RebootEmbCtrlSent"), "Info");
						UpdateUIDelayed();
					} else {
						MainWindow.ShowInfoMessage(App.LoadString("ShutdownCtrl_RebootEmbCtrlFailed"), "Info");
					}
				}
			}
		}

		public void RestartTinyCtrl() {
			RobotMaster rm = KinematicsManager.Instance.GetActiveRobot();
			if (rm != null) {
				if (MainWindow.ShowYesNoMessage(App.LoadString("ShutdownCtrl_ConfirmRestartTC"),
				                                App.LoadString("ShutdownCtrl_ConfirmRestartTCTitle")) == System.Windows.MessageBoxResult.Yes) {
					// This works like RebootEmbCtrl, but restarts the controller program instead
					// of the whole system.
					if (rm.HardwareInterfaceRemote.rServices.RestartTinyCtrl()) {
						MainWindow.ShowInfoMessage(App.LoadString("ShutdownCtrl_RestartEmbCtrlSent"), "Info");
						UpdateUIDelayed();
					} else {
						MainWindow.ShowInfoMessage(App.LoadString("ShutdownCtrl_RestartEmbCtrlFailed"), "Info");
					}
				}
			}
		}

		private void bShutdownEmbCtrl_Click(object sender, System.Windows.RoutedEventArgs e) {
			ShutdownEmbCtrl();
		}

		private void bRebootEmbCtrl_Click(object sender, System.Windows.RoutedEventArgs e) {
			RebootEmbCtrl();
		}

		private void bRestartTinyCtrl_Click(object sender, System.Windows.RoutedEventArgs e) {
			RestartTinyCtrl();
		}

		public void RestartModules() {
            RobotMaster rm = KinematicsManager.Instance.GetActiveRobot();
            if (rm != null) {
                if (MainWindow.ShowYesNoMessage(App.LoadString("ShutdownCtrl_ConfirmModuleRestart"),
                                                App.LoadString("ShutdownCtrl_ConfirmModuleRestartTitle")) == System.Windows.MessageBoxResult.Yes) {
                    // The error is reset first, then the code waits 1 s on the calling thread
                    // before the modules restart. No result message is shown.
                    rm.ResetError();
                    System.Threading.Thread.Sleep(1000);
                    rm.HardwareInterface.RestartModules();

                }
            }
        }
        private void bRestartModules_Click(object sender, System.Windows.RoutedEventArgs e) {
            RestartModules();
        }

        private delegate void UpdateConnectionInvoker(bool available);
	}
}
