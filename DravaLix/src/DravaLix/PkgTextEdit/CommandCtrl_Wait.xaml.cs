/*
 * Edits a wait command that either waits a fixed time or waits on an expression, chosen by its
 * type index. UpdateLogic loads the command and shows either the timeout spinner with its units
 * label or the condition box. The type combo handler repeats that switch when the user changes
 * type. The command keeps the time in milliseconds while the spinner shows seconds, so both
 * directions scale by 1000. Each handler writes one value back between begin and end edit signals
 * and signals a caption change.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;

using Programs;

namespace DravaLix.PkgTextEdit
{
	public partial class CommandCtrl_Wait : CommandCtrl
	{
		private CommandWait MyCommand;

		public CommandCtrl_Wait(CommandWait command,
			RequestRobotHardwareHandler requestRobotHardwareHandler,
			RequestRobotMasterHandler requestRobotMasterHandler)
			: base(requestRobotHardwareHandler, requestRobotMasterHandler)
		{
			InitializeComponent();
			MyCommand = command;
			UpdateLogic();
		}

		public override Command GenericCommand
		{
			get
			{
				// generic command;
				return MyCommand;
			}
		}

		protected override void UpdateLogic()
		{
			IsUpdating = true;
			if (MyCommand == null)
			{
				// With no command the inputs are reset to zero, empty text and the first type, but
				// their visibility is left as it was.
				MyTimeout.Value = 0;
				MyCondition.Text = "";
				MyTypeComboBox.SelectedIndex = 0;

				MyDescription.Text = "";
			}
			else
			{
				if (MyCommand.type == 0)
				{
					MyTimeout.Visibility = Visibility.Visible;
					MyUnits.Visibility = Visibility.Visible;
					MyCondition.Visibility = Visibility.Collapsed;
					MyCaption.Text = App.LoadString("CommandCtrl_Wait_Duration");
				}
				else
				{
					MyTimeout.Visibility = Visibility.Collapsed;
					MyUnits.Visibility = Visibility.Collapsed;
					MyCondition.Visibility = Visibility.Visible;
					MyCaption.Text = App.LoadString("CommandCtrl_Wait_Expression");
				}
				// Milliseconds are shown as seconds, e.g. waitTime 2500 shows 2.5. Both fields are
				// loaded whatever the type, so switching type keeps the other value.
				MyTimeout.Value = 0.001 * MyCommand.waitTime;
				MyCondition.Text = MyCommand.expression;
				MyTypeComboBox.SelectedIndex = MyCommand.type;

				MyDescription.Text = MyCommand.Description;
			}
			IsUpdating = false;
		}

		public override string Caption
		{
			get
			{
				if (MyCommand == null)
					return "";
				string cap = "";
				if (MyCommand.type == 0)
				{
					// The caption shows the timeout in seconds formatted with ToString, e.g. 1500
					// ms gives "1.5".
					cap = App.LoadString("CommandCtrl_Wait_Caption_Timeout", (0.001 * MyCommand.waitTime).ToString());
				}
				else
				{
					cap = App.LoadString("CommandCtrl_Wait_Caption_Condition", MyCommand.expression);
				}
				if (MyCommand.Description != "")
					cap += " - " + MyCommand.Description;
				return cap;
			}
		}

		private void MyTypeComboBox_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				if (MyCommand != null)
				{
					// command changed;
					SignalBeginEdit();

					// set property;
					MyCommand.type = MyTypeComboBox.SelectedIndex;
					if (MyCommand.type == 0)
					{
						MyTimeout.Visibility = Visibility.Visible;
						MyUnits.Visibility = Visibility.Visible;
						MyCondition.Visibility = Visibility.Collapsed;
						MyCaption.Text = App.LoadString("CommandCtrl_Wait_Duration");
					}
					else
					{
						MyTimeout.Visibility = Visibility.Collapsed;
						MyUnits.Visibility = Visibility.Collapsed;
						MyCondition.Visibility = Visibility.Visible;
						MyCaption.Text = App.LoadString("CommandCtrl_Wait_Expression");
					}

					// caption changed;
					SignalCaptionChanged();

					SignalEndEdit();
				}
			}
		}

		private void MyTimeout_ValueChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.waitTime = (long)(1000.0 * MyTimeout.Value.GetValueOrDefault());

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}

		private void MyCondition_TextChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.expression = MyCondition.Text;

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}

		private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.Description = MyDescription.Text;

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}
	}
}
