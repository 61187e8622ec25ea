/*
 * Shows the active robot's current X, Y, Z, A, B and C values and offers a plus and minus jog
 * button per axis. While the control is loaded it listens to change events from Blackboard and
 * KinematicsManager, and every relevant event leads to UpdateValues, which moves onto the UI
 * thread and redraws the whole panel through InvokeUpdateValues. Pressing a jog button sends a
 * six-entry cartesian jog vector with one non-zero entry to Blackboard, and releasing it sends an
 * all-zero vector. Values, colors and button enablement are always recomputed from the Blackboard
 * and KinematicsManager state, not kept in fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Kinematic;
using DataTypes;
using System.Windows.Input;

namespace DravaLix.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for JogToolControl.xaml
	/// </summary>
	public partial class JogToolControl : UserControl
	{
		/// <summary>
		/// Parameterless delegate type that lets InvokeUpdateValues be queued on the Dispatcher by
		/// UpdateValues.
		/// </summary>
		private delegate void UpdateInvoker();

		/// <summary>
		/// Each down handler puts this value into its axis slot, negated for the minus buttons, so
		/// it is the only jog magnitude the panel sends.
		/// </summary>
		private static readonly double m_JogAmount = 1; // Jogamount mm/deg

		// Constructor & destructor -------------------------------------------------------------
		public JogToolControl()
		{
			InitializeComponent();

			// Subscriptions to the shared singletons are made in Loaded and removed in Unloaded
			// rather than here, so a control that is not shown neither redraws nor stays
			// referenced by their event lists.
			Loaded						+= JogToolControl_Loaded;
			Unloaded					+= JogToolControl_Unloaded;
		}

		/// <summary>
		/// Every handler added in JogToolControl_Loaded is removed here, one for one; a handler
		/// added there without a matching removal would stay attached and be attached again on the
		/// next load, doubling the redraws.
		/// </summary>
		private void JogToolControl_Unloaded(object sender, RoutedEventArgs e)             //Component gets unloaded after being switched out of visibility
		{
 			Blackboard.Instance.PoseChanged							-= OnPoseChanged;
			Blackboard.Instance.SceneChanged						-= OnSceneChanged;

			Blackboard.Instance.ActiveRobotChanged					-= OnActiveRobotChanged;
			KinematicsManager.Instance.RobotListChanged				-= OnRobotListChanged;
 			KinematicsManager.Instance.RunStateChanged				-= OnRunStateChanged;
			KinematicsManager.Instance.MotionEnabledChanged			-= OnMotionEnabledChanged;
		}

        /// <summary>
        /// UpdateValues runs before the subscriptions, so the panel shows the current state at once
        /// instead of waiting for the first change event.
        /// </summary>
        private void JogToolControl_Loaded(object sender, RoutedEventArgs e)               //Component gets loaded to windows and made visible => get all values from Bulletin Board
        {
            UpdateValues();
            Blackboard.Instance.PoseChanged								+= OnPoseChanged;
            Blackboard.Instance.SceneChanged							+= OnSceneChanged;

            Blackboard.Instance.ActiveRobotChanged						+= OnActiveRobotChanged;
            KinematicsManager.Instance.RobotListChanged					+= OnRobotListChanged;
            KinematicsManager.Instance.RunStateChanged					+= OnRunStateChanged;
			KinematicsManager.Instance.MotionEnabledChanged				+= OnMotionEnabledChanged;
        }

		/// <summary>
		/// The robot number is ignored here and in the other argument-taking handlers below: any
		/// change redraws the panel for the active robot.
		/// </summary>
		private void OnMotionEnabledChanged( int robotNr )
		{
			UpdateValues();
		}

		private void OnSceneChanged()
		{
			UpdateValues();
		}

		private void OnRunStateChanged( int robotNr )
		{
			UpdateValues();
		}

		private void OnRobotListChanged()
		{
			// Don't check for active robot nr. This is also called when the selected robot changes into another not active one
			// In this case we need the update to turn the text gray & disable the jog buttons.
			UpdateValues();
		}

		private void OnActiveRobotChanged()
		{
			UpdateValues();
		}

		/// <summary>
		/// Only pose updates for the active robot redraw the panel; a pose change of another robot,
		/// or a number KinematicsManager does not accept as valid, is dropped. Example: with robot
		/// 1 active, a change for robot 0 returns at the first check.
		/// </summary>
		private void OnPoseChanged( int nr )
		{
			if( nr != Blackboard.Instance.ActiveRobot )
				return;

			// not a valid robot
			if( !KinematicsManager.Instance.IsValidRobotNr( nr ) )
				return;

			UpdateValues();
		}

		/// <summary>
		/// Redraws every value and button from the current state and has to run on the UI thread,
		/// which UpdateValues guarantees. There are three outcomes: no valid active robot, a robot
		/// that may be jogged, and a robot that may not.
		/// </summary>
		private void InvokeUpdateValues()
		{
			// With no valid active robot, all six values show the localized not-available text in
			// gray and all twelve jog buttons are disabled.
			if( !KinematicsManager.Instance.IsValidRobotNr( Blackboard.Instance.ActiveRobot ) ) // no robot available
			{
				ValueX.Text = App.LoadString( "JogToolControlNotAvailable" );
				ValueY.Text = App.LoadString( "JogToolControlNotAvailable" );
				ValueZ.Text = App.LoadString( "JogToolControlNotAvailable" );
				ValueA.Text = App.LoadString( "JogToolControlNotAvailable" );
				ValueB.Text = App.LoadString( "JogToolControlNotAvailable" );
				ValueC.Text = App.LoadString( "JogToolControlNotAvailable" );

				// SetResourceReference looks the brush up by key as a dynamic resource, so the
				// color follows later changes to the resources holding that key.
				ValueX.SetResourceReference( Control.ForegroundProperty, "GrayBrush2" );
				ValueY.SetResourceReference( Control.ForegroundProperty, "GrayBrush2" );
				ValueZ.SetResourceReference( Control.ForegroundProperty, "GrayBrush2" );
				ValueA.SetResourceReference( Control.ForegroundProperty, "GrayBrush2" );
				ValueB.SetResourceReference( Control.ForegroundProperty, "GrayBrush2" );
				ValueC.SetResourceReference( Control.ForegroundProperty, "GrayBrush2" );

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
			}
			else // Robot available
			{
				// The pose is copied into a fresh RobotState through the ref parameter. The slot
				// read is twice the active robot number, e.g. robot 1 reads slot 2 and robot 3
				// reads slot 6.
				RobotState rs = new RobotState();
				Blackboard.Instance.GetPose( 2 * Blackboard.Instance.ActiveRobot, ref rs);
				// X, Y and Z come from column 3 of rows 0, 1 and 2 of rs.mat and use the
				// millimeter format string; A, B and C below come from the state's own fields and
				// use the degree format string.
				ValueX.Text = String.Format( App.LoadString( "JogToolControlFormatMM" ), rs.mat[0, 3]);
				ValueX.SetResourceReference( Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush" );

				ValueY.Text = String.Format( App.LoadString( "JogToolControlFormatMM" ), rs.mat[1, 3]);
				ValueY.SetResourceReference( Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush" );

				ValueZ.Text = String.Format( App.LoadString( "JogToolControlFormatMM" ), rs.mat[2, 3]);
				ValueZ.SetResourceReference( Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush" );

				ValueA.Text = String.Format( App.LoadString( "JogToolControlFormatDeg" ), rs.A);
				ValueA.SetResourceReference( Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush" );

				ValueB.Text = String.Format( App.LoadString( "JogToolControlFormatDeg" ), rs.B);
				ValueB.SetResourceReference( Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush" );

				ValueC.Text = String.Format( App.LoadString( "JogToolControlFormatDeg" ), rs.C);
				ValueC.SetResourceReference( Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush" );

				// Jogging is allowed only while the active robot's program is not running, and
				// then either when the robot is not connected or when its hardware interface
				// reports the motor as enabled. Example: not running and disconnected allows
				// jogging; not running, connected and motor off disables every button; a running
				// program disables them in any case.
				if( KinematicsManager.Instance.Robot( Blackboard.Instance.ActiveRobot).RunState == Programs.RunState.NotRunning &&
					( !KinematicsManager.Instance.Robot( Blackboard.Instance.ActiveRobot).IsConnected || KinematicsManager.Instance.Robot( Blackboard.Instance.ActiveRobot).HardwareInterface.GetMotorEnabled()))
				{
					MinusX.IsEnabled = true;
					PlusX.IsEnabled = true;

					MinusY.IsEnabled = true;
					PlusY.IsEnabled = true;

					MinusZ.IsEnabled = true;
					PlusZ.IsEnabled = true;

					MinusA.IsEnabled = true;
					PlusA.IsEnabled = true;

					MinusB.IsEnabled = true;
					PlusB.IsEnabled = true;

					MinusC.IsEnabled = true;
					PlusC.IsEnabled = true;

					// Enabled buttons get fixed colors per axis: X and C red, Y and B green, Z and
					// A blue.
					MinusX.Foreground = Brushes.Red;
					PlusX.Foreground = Brushes.Red;

					MinusY.Foreground = Brushes.Green;
					PlusY.Foreground = Brushes.Green;

					MinusZ.Foreground = Brushes.Blue;
					PlusZ.Foreground = Brushes.Blue;

					MinusA.Foreground = Brushes.Blue;
					PlusA.Foreground = Brushes.Blue;

					MinusB.Foreground = Brushes.Green;
					PlusB.Foreground = Brushes.Green;

					MinusC.Foreground = Brushes.Red;
					PlusC.Foreground = Brushes.Red;
				}
				else
				{
					// The value texts still show the current pose in the accent color; only the
					// twelve jog buttons are disabled and grayed.
					MinusX.IsEnabled = false;
					PlusX.IsEnabled = false;

					MinusY.IsEnabled = false;
					PlusY.IsEnabled = false;

					MinusZ.IsEnabled = false;
					PlusZ.IsEnabled = false;

					MinusA.IsEnabled = false;
					PlusA.IsEnabled = false;

					MinusB.IsEnabled = false;
					PlusB.IsEnabled = false;

					MinusC.IsEnabled = false;
					PlusC.IsEnabled = false;

					MinusX.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );
					PlusX.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );

					MinusY.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );
					PlusY.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );

					MinusZ.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );
					PlusZ.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );

					MinusA.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );
					PlusA.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );

					MinusB.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );
					PlusB.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );

					MinusC.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );
					PlusC.SetResourceReference( Control.ForegroundProperty, "GrayBrush6" );
				}
			}
		}
		
		/// <summary>
		/// Entry point for all redraws. Event handlers may be called on a thread other than the
		/// control's, so the work is routed through the control's Dispatcher before any element is
		/// touched.
		/// </summary>
		private void UpdateValues()
		{
				if (!this.Dispatcher.CheckAccess())
            {
					// BeginInvoke queues InvokeUpdateValues asynchronously and returns at once, so
					// the caller does not wait for the redraw.
					this.Dispatcher.BeginInvoke(new UpdateInvoker(InvokeUpdateValues));
					return;
            }

				// Already on the UI thread, the redraw runs synchronously.
				InvokeUpdateValues();
		}

		/// <summary>
		/// Preview events are handled before the button's own mouse handling. The vector order is
		/// X, Y, Z, A, B, C at indices 0 to 5, so minus X sends -1 at index 0 and 0 elsewhere.
		/// </summary>
		private void MinusX_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A new array is zeroed and filled per press, so no value from an earlier press is
			// ever sent along.
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[0] = -m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		/// <summary>
		/// Releasing the button sends all six entries as zero, which ends the jog; every other up
		/// handler below does the same.
		/// </summary>
		private void MinusX_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		/// <summary>
		/// Plus X sends +1 at index 0.
		/// </summary>
		private void PlusX_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[0] = m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void PlusX_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		/// <summary>
		/// Y uses index 1, with the same press and release pattern as X.
		/// </summary>
		private void MinusY_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[1] = -m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void MinusY_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void PlusY_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[1] = m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void PlusY_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		/// <summary>
		/// Z uses index 2.
		/// </summary>
		private void MinusZ_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[2] = -m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void MinusZ_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void PlusZ_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[2] = m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void PlusZ_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		/// <summary>
		/// A uses index 3.
		/// </summary>
		private void MinusA_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[3] = -m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void MinusA_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void PlusA_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[3] = m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void PlusA_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		/// <summary>
		/// B uses index 4.
		/// </summary>
		private void MinusB_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[4] = -m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void MinusB_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void PlusB_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[4] = m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void PlusB_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		/// <summary>
		/// C uses index 5, the last entry of the vector.
		/// </summary>
		private void MinusC_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[5] = -m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void MinusC_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		private void PlusC_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			values[5] = m_JogAmount;
			Blackboard.Instance.SetJogValuesCart( values );
		}

		/// <summary>
		/// Like every other up handler, it sends all zeros whichever axis was jogged.
		/// </summary>
		private void PlusC_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			double[] values = new double[6]; for( int i=0; i<6; i++ ) values[i] = 0.0;
			Blackboard.Instance.SetJogValuesCart( values );
		}
	}
}
