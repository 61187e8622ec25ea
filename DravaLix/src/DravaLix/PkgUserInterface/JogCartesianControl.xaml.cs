/*
 * Shows the active robot's Cartesian pose in six text boxes (X, Y and Z from the pose matrix, A, B
 * and C from the pose's angle properties) and offers a minus and a plus button per value that jog
 * the robot while the left mouse button is held. On Loaded the control refreshes once and
 * subscribes six handlers to events of the Blackboard and KinematicsManager singletons, and
 * Unloaded removes the same six. Every handler ends in UpdateValues, which moves the work onto the
 * control's dispatcher thread when needed before InvokeUpdateValues rewrites the texts, colours
 * and enabled states. A press sends a six-entry velocity array with one non-zero entry to
 * Blackboard.SetJogValuesCart, and a release sends all zeros.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DravaLix.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for JogCartesianControl.xaml
	/// </summary>
	public partial class JogCartesianControl : UserControl
	{
		/// <summary>
		/// Magnitude of every jog command: press handlers multiply it by -1.0 or 1.0, so with 1.0 a
		/// pressed button writes exactly -1.0 or 1.0 into its axis slot; changing it scales all
		/// twelve directions alike.
		/// </summary>
		private static readonly double m_JogAmount = 1.0;

		/// <summary>
		/// Subscriptions are made in Loaded and dropped in Unloaded rather than here, so they match
		/// the time the control sits in the visual tree; because Loaded can be raised more than
		/// once in WPF, the matching Unloaded keeps the handler count from growing.
		/// </summary>
		public JogCartesianControl()
		{
			this.InitializeComponent();

			this.Loaded += new RoutedEventHandler(JogCartesianControl_Loaded);
			this.Unloaded += new RoutedEventHandler(JogCartesianControl_Unloaded);
		}

		/// <summary>
		/// Removes exactly the six handlers added in JogCartesianControl_Loaded; removal with new
		/// delegate instances works because delegates for the same target and method compare equal.
		/// Without it the singletons keep a reference to this control and go on calling
		/// UpdateValues after it has left the tree.
		/// </summary>
		private void JogCartesianControl_Unloaded(object sender, RoutedEventArgs e)
		{
			DataTypes.Blackboard.Instance.PoseChanged -= new Kinematic.RobotChangedHandler(OnPoseChanged);
			DataTypes.Blackboard.Instance.ActiveRobotChanged -= new DataTypes.ChangedHandler(OnActiveRobotChanged);
			DataTypes.Blackboard.Instance.SceneChanged -= new DataTypes.ChangedHandler(OnSceneChanged);
			Kinematic.KinematicsManager.Instance.RobotListChanged -= new DataTypes.ChangedHandler(OnRobotListChanged);
			Kinematic.KinematicsManager.Instance.RunStateChanged -= new Kinematic.RobotChangedHandler(OnRunStateChanged);
			Kinematic.KinematicsManager.Instance.MotionEnabledChanged -= new Kinematic.RobotChangedHandler(OnMotionEnabledChanged);
		}

		/// <summary>
		/// The robot number is ignored, so a motor-enable change on any robot, not only the active
		/// one, causes a full refresh.
		/// </summary>
		private void OnMotionEnabledChanged(int robotNr)
		{
			UpdateValues();
		}

		/// <summary>
		/// Refreshing before subscribing fills the fields with the current state even if no event
		/// arrives afterwards.
		/// </summary>
		private void JogCartesianControl_Loaded(object sender, RoutedEventArgs e)
		{
			UpdateValues();

			DataTypes.Blackboard.Instance.PoseChanged += new Kinematic.RobotChangedHandler(OnPoseChanged);
			DataTypes.Blackboard.Instance.SceneChanged += new DataTypes.ChangedHandler(OnSceneChanged);
			DataTypes.Blackboard.Instance.ActiveRobotChanged += new DataTypes.ChangedHandler(OnActiveRobotChanged);
			Kinematic.KinematicsManager.Instance.RobotListChanged += new DataTypes.ChangedHandler(OnRobotListChanged);
			Kinematic.KinematicsManager.Instance.RunStateChanged += new Kinematic.RobotChangedHandler(OnRunStateChanged);
			Kinematic.KinematicsManager.Instance.MotionEnabledChanged += new Kinematic.RobotChangedHandler(OnMotionEnabledChanged);
		}

		private void OnSceneChanged()
		{
			UpdateValues();
		}

		/// <summary>
		/// Like OnMotionEnabledChanged, a run-state change on any robot refreshes everything, which
		/// re-evaluates the button enable rule below.
		/// </summary>
		private void OnRunStateChanged(int robotNr)
		{
			UpdateValues();
		}

		private void OnRobotListChanged()
		{
			UpdateValues();
		}

		private void OnActiveRobotChanged()
		{
			UpdateValues();
		}

		/// <summary>
		/// Only pose changes of the active robot refresh the display; with ActiveRobot 0, an event
		/// for robot 1 returns here. An invalid number also returns, so this handler never switches
		/// the display to the not-available state itself.
		/// </summary>
		private void OnPoseChanged(int nr)
		{
			if (nr != DataTypes.Blackboard.Instance.ActiveRobot)
				return;

			if (!Kinematic.KinematicsManager.Instance.IsValidRobotNr(nr))
				return;

			UpdateValues();
		}

		/// <summary>
		/// Touches the text boxes and buttons directly, so it must run on the control's dispatcher
		/// thread; it is reached only through UpdateValues. It takes one of two paths: the
		/// not-available display, or the pose and enable states of a valid active robot.
		/// </summary>
		private void InvokeUpdateValues()
		{
			// With no valid active robot every field gets the localised not-available text in grey
			// and all twelve buttons are disabled, and the method returns before any pose is read.
			if (!Kinematic.KinematicsManager.Instance.IsValidRobotNr(DataTypes.Blackboard.Instance.ActiveRobot))
			{
				ValueX.Text = App.LoadString("JogCartesianControlNotAvailable");
				ValueY.Text = App.LoadString("JogCartesianControlNotAvailable");
				ValueZ.Text = App.LoadString("JogCartesianControlNotAvailable");
				ValueA.Text = App.LoadString("JogCartesianControlNotAvailable");
				ValueB.Text = App.LoadString("JogCartesianControlNotAvailable");
				ValueC.Text = App.LoadString("JogCartesianControlNotAvailable");
				// SetResourceReference binds the foreground to the resource key instead of a fixed
				// brush, so a later replacement of that resource changes the colour too.
				ValueX.SetResourceReference(TextBox.ForegroundProperty, "GrayBrush2");
				ValueY.SetResourceReference(TextBox.ForegroundProperty, "GrayBrush2");
				ValueZ.SetResourceReference(TextBox.ForegroundProperty, "GrayBrush2");
				ValueA.SetResourceReference(TextBox.ForegroundProperty, "GrayBrush2");
				ValueB.SetResourceReference(TextBox.ForegroundProperty, "GrayBrush2");
				ValueC.SetResourceReference(TextBox.ForegroundProperty, "GrayBrush2");
				MinusX.IsEnabled = false;
				MinusY.IsEnabled = false;
				MinusZ.IsEnabled = false;
				MinusA.IsEnabled = false;
				MinusB.IsEnabled = false;
				MinusC.IsEnabled = false;
				PlusX.IsEnabled = false;
				PlusY.IsEnabled = false;
				PlusZ.IsEnabled = false;
				PlusA.IsEnabled = false;
				PlusB.IsEnabled = false;
				PlusC.IsEnabled = false;
				return;
			}

			// The pose is filled through a ref argument at index ActiveRobot * 2; for active robot
			// 3 that is index 6.
			DataTypes.RobotState pose = new DataTypes.RobotState();
			DataTypes.Blackboard.Instance.GetPose(DataTypes.Blackboard.Instance.ActiveRobot * 2, ref pose);

			// X comes from pose.mat[0, 3]; Y and Z below use rows 1 and 2 of the same column, all
			// formatted with the JogCartesianControlFormatMM string.
			ValueX.Text = string.Format(App.LoadString("JogCartesianControlFormatMM"), pose.mat[0, 3]);
			// Restores the accent colour, undoing the grey set by the not-available path when a
			// robot becomes valid again.
			ValueX.SetResourceReference(TextBox.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
			// A button is enabled only while no program runs (the robot takes jog commands) and,
			// if it is connected, its motors are on. An unconnected robot is still jogged then.
			// For example, connected with motors off gives disabled, and not connected without a
			// running program gives enabled.
			MinusX.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
				&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());
			// Both buttons of every axis use this same condition, so a change to the enable rule
			// has to be made in all twelve expressions.
			PlusX.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
				&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());

			// Each axis repeats the same three steps: text from the pose, accent foreground, then
			// the enable rule for its minus and plus buttons.
			ValueY.Text = string.Format(App.LoadString("JogCartesianControlFormatMM"), pose.mat[1, 3]);
			ValueY.SetResourceReference(TextBox.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
			MinusY.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
												&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());
			PlusY.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
												&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());

			ValueZ.Text = string.Format(App.LoadString("JogCartesianControlFormatMM"), pose.mat[2, 3]);
			ValueZ.SetResourceReference(TextBox.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
			MinusZ.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
									&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());
			PlusZ.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
										&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());

			// A, B and C read the pose's A, B and C properties instead of matrix entries and use
			// the JogCartesianControlFormatDeg string.
			ValueA.Text = string.Format(App.LoadString("JogCartesianControlFormatDeg"), pose.A);
			ValueA.SetResourceReference(TextBox.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
			MinusA.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
												&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());
			PlusA.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
												&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());

			ValueB.Text = string.Format(App.LoadString("JogCartesianControlFormatDeg"), pose.B);
			ValueB.SetResourceReference(TextBox.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
			MinusB.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
												&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());
			PlusB.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
												&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());

			ValueC.Text = string.Format(App.LoadString("JogCartesianControlFormatDeg"), pose.C);
			ValueC.SetResourceReference(TextBox.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
			MinusC.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
									&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());
			PlusC.IsEnabled = (Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning)
									&& (!Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).IsConnected || Kinematic.KinematicsManager.Instance.Robot(DataTypes.Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled());
		}

		/// <summary>
		/// Parameterless delegate type that lets InvokeUpdateValues be passed to
		/// Dispatcher.BeginInvoke.
		/// </summary>
		private delegate void UpdateInvoker();

		/// <summary>
		/// CheckAccess is false when the calling thread is not the control's dispatcher thread;
		/// BeginInvoke then queues InvokeUpdateValues and returns at once without waiting, so the
		/// display changes later. On the dispatcher thread the update runs synchronously.
		/// </summary>
		private void UpdateValues()
		{
			if (!Dispatcher.CheckAccess())
				this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateValues), new object[] { });
			else
				InvokeUpdateValues();
		}

		/// <summary>
		/// Slots of the array are 0 X, 1 Y, 2 Z, 3 A, 4 B, 5 C; this press sets slot 0 to -1.0 and
		/// leaves the rest zero. The Preview event tunnels, so it is raised before the button's own
		/// mouse handling.
		/// </summary>
		private void MinusX_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[0] = m_JogAmount * -1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// A release sends an all-zero array, which stops every axis, not only the one that was
		/// pressed.
		/// </summary>
		private void MinusX_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Same as MinusX but slot 0 becomes 1.0.
		/// </summary>
		private void PlusX_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[0] = m_JogAmount * 1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		private void PlusX_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Slot 1 receives -1.0, so only Y is jogged in the negative direction.
		/// </summary>
		private void MinusY_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[1] = m_JogAmount * -1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		private void MinusY_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Slot 1 receives 1.0 for a positive Y jog.
		/// </summary>
		private void PlusY_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[1] = m_JogAmount * 1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		private void PlusY_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Slot 2 receives -1.0 for a negative Z jog.
		/// </summary>
		private void MinusZ_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[2] = m_JogAmount * -1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		private void MinusZ_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Slot 2 receives 1.0 for a positive Z jog.
		/// </summary>
		private void PlusZ_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[2] = m_JogAmount * 1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		private void PlusZ_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Slot 3 receives -1.0, jogging A while X, Y and Z stay zero.
		/// </summary>
		private void MinusA_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[3] = m_JogAmount * -1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		private void MinusA_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Slot 3 receives 1.0 for a positive A jog.
		/// </summary>
		private void PlusA_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[3] = m_JogAmount * 1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		private void PlusA_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Slot 4 receives -1.0 for a negative B jog.
		/// </summary>
		private void MinusB_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[4] = m_JogAmount * -1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		private void MinusB_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Slot 4 receives 1.0 for a positive B jog.
		/// </summary>
		private void PlusB_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[4] = m_JogAmount * 1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		private void PlusB_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Slot 5 receives -1.0 for a negative C jog.
		/// </summary>
		private void MinusC_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[5] = m_JogAmount * -1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		private void MinusC_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Slot 5 receives 1.0 for a positive C jog.
		/// </summary>
		private void PlusC_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			aJoystickVel[5] = m_JogAmount * 1.0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}

		/// <summary>
		/// Like every release handler, sends six zeros, so releasing any button ends whatever jog
		/// the Blackboard currently holds.
		/// </summary>
		private void PlusC_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] aJoystickVel = new double[6];
			for (int i = 0; i < 6; i++)
				aJoystickVel[i] = 0;

			DataTypes.Blackboard.Instance.SetJogValuesCart(aJoystickVel);
		}
	}
}
