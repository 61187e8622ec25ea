/*
 * Edits a set-velocity command: joint choice, velocity setpoint, acceleration percent, description
 * and abort condition. UpdateLogic loads the controls from the command, or disables them and shows
 * blackboard defaults when there is none. It then bounds the velocity box by the active robot's
 * axis limit. Handlers write each change back inside a begin/end edit bracket and signal the
 * caption, and a joint change also re-bounds the velocity.
 */
using Kinematic;
using Programs;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit
{
	/// <summary>
	/// Interaction logic for CommandCtrl_SetVelocity.xaml
	/// </summary>
	public partial class CommandCtrl_SetVelocity : CommandCtrl
	{
		private CommandSetVelocity MyCommand = null;

		public override Command GenericCommand { get { return MyCommand; } }

		public CommandCtrl_SetVelocity(CommandSetVelocity command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler) : base(requestRobotHardwareHandler, requestRobotMasterHandler)
		{
			// Required to initialize variables
			InitializeComponent();
			MyCommand = command;
			UpdateLogic();
		}

		protected override void UpdateLogic()
		{
			IsUpdating = true;
			if (MyCommand == null)
			{
				// Without a command the parameter and description groups are disabled and show
				// blackboard defaults, with the abort condition text "False".
				MyParametersGroupBox.IsEnabled = false;
				CbJoint.SelectedIndex = 0;
				TbVelocity.Value = DataTypes.Blackboard.Instance.DefaultVelModeVelocity;
				TbAcceleration.Value = DataTypes.Blackboard.Instance.DefaultVelModeAcceleration;
				MyDescriptionGroupBox.IsEnabled = false;
				MyDescription.Text = "";
				MyAbortCondition.Text = "False";
			}
			else
			{
				MyParametersGroupBox.IsEnabled = true;
				int jointIndex = 0;
				// Only joints below 3 map directly to a combo index; for example, joint 2 selects
				// index 2, while joint 4 falls back to index 0.
				if (MyCommand.joint < 3)
				{
					jointIndex = MyCommand.joint;
				}
				CbJoint.SelectedIndex = jointIndex;
				TbVelocity.Value = MyCommand.velSetPoint;
				TbAcceleration.Value = MyCommand.accelerationPercent;
				MyDescriptionGroupBox.IsEnabled = true;
				MyDescription.Text = MyCommand.Description;
				MyAbortCondition.Text = MyCommand.abortCondition;
			}

			UpdateVelocityLimit();

			IsUpdating = false;
		}

		private void UpdateVelocityLimit()
		{
			RobotMaster robot = KinematicsManager.Instance.GetActiveRobot();
			if (robot != null)
			{
                // The command's own joint is used rather than the possibly clamped combo index;
                // without a command the combo index applies.
                int joint = MyCommand != null ? MyCommand.joint : CbJoint.SelectedIndex;
                var axis = robot.GetExternalAxis(joint);
                // A missing axis gives a limit of 0, pinning the range to 0..0, while a VelMax of
                // 120 gives -120..120; with no active robot the bounds are left unchanged.
                double vMax = axis?.VelMax ?? 0;
				TbVelocity.Maximum = vMax;
				TbVelocity.Minimum = -vMax;
			}
		}

		public override string Caption
		{
			get
			{
				if (MyCommand == null) return "";
				// The "0" format rounds the setpoint and acceleration to whole numbers, so 12.6
				// shows as 13.
				string caption = App.LoadString("CommandCtrl_SetVelocity_Caption", MyCommand.joint.ToString(), MyCommand.velSetPoint.ToString("0"), MyCommand.accelerationPercent.ToString("0"));
				if (MyCommand.Description != "")
				{
					caption += " - " + MyCommand.Description;
				}
				return caption;
			}
		}

		private void CbJoint_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
				MyCommand.joint = CbJoint.SelectedIndex;
				// The velocity bounds follow the newly chosen joint before the caption is
				// signalled.
				UpdateVelocityLimit();
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void TbVelocity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (MyCommand != null)
			{
				// A cleared box has no value and leaves the stored setpoint as it was; otherwise
				// the double is narrowed to float.
				if (TbVelocity.Value.HasValue)
				{
					SignalBeginEdit();
					MyCommand.velSetPoint = (float)TbVelocity.Value.Value;
					SignalCaptionChanged();
					SignalEndEdit();
				}
			}
		}

		private void TbAcceleration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (MyCommand != null)
			{
				if (TbAcceleration.Value.HasValue)
				{
					SignalBeginEdit();
					MyCommand.accelerationPercent = (float)TbAcceleration.Value.Value;
					SignalCaptionChanged();
					SignalEndEdit();
				}
			}
		}

		private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
				MyCommand.Description = MyDescription.Text;
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void MyAbortCondition_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
				MyCommand.abortCondition = MyAbortCondition.Text;
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}
	}
}
