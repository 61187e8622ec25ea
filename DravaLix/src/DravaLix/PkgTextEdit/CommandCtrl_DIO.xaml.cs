/*
 * Edits a digital output command. The constructor copies the command's channel, state, target kind
 * and description into the controls. Each control's change handler writes one value back into the
 * command, then signals a caption change inside a begin/end edit pair. The command stores channels
 * zero-based while the up-down shows them one-based, and the target kind (local output port or
 * global signal) sets the up-down's upper limit. A null command disables both groups, and every
 * handler leaves it untouched.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit
{
    public partial class CommandCtrl_DIO : CommandCtrl
    {
        private Programs.CommandDIO MyCommand;

        public CommandCtrl_DIO(Programs.CommandDIO command, CommandCtrl.RequestRobotHardwareHandler requestRobotHardwareHandler, CommandCtrl.RequestRobotMasterHandler requestRobotMasterHandler)
            : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        public override Programs.Command GenericCommand
        {
            get { return MyCommand; }
        }

        protected override void UpdateLogic()
        {
            // Writing the controls below can raise their change events, so the handlers can run
            // during this method while IsUpdating is still true.
            IsUpdating = true;
            if (MyCommand == null)
            {
                MyParametersGroupBox.IsEnabled = false;
                MyChannelNumericUpDown.Value = 0;
                MyStateComboBox.SelectedIndex = 0;
                MyTypeComboBox.SelectedIndex = 0;
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "";
            }
            else
            {
                MyParametersGroupBox.IsEnabled = true;
                // Stored channel 0 shows as 1. Index 0 of each combo box means true (state on,
                // local output).
                MyChannelNumericUpDown.Value = MyCommand.channel + 1;
                MyStateComboBox.SelectedIndex = MyCommand.state ? 0 : 1;
                MyTypeComboBox.SelectedIndex = MyCommand.local ? 0 : 1;
                if (MyCommand.local)
                {
                    // The limit is a one-based count, so a maximum of 8 allows stored channels 0
                    // to 7.
                    MyChannelNumericUpDown.Maximum = Kinematic.RobotMaster.OutputPortCount;
                }
                else
                {
                    MyChannelNumericUpDown.Maximum = DataTypes.GlobalSignalsSingleton.ChannelCount;
                }
                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;
            }
            IsUpdating = false;
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                {
                    return "";
                }
                string state = MyCommand.state
                    ? App.LoadString("CommandCtrl_DIO_Enable", Array.Empty<string>())
                    : App.LoadString("CommandCtrl_DIO_Disable", Array.Empty<string>());
                // The prefix marks the target kind, and the number is one-based and
                // culture-invariant: local channel 2 gives "DOut3".
                string channel = (MyCommand.local ? "DOut" : "GSig") + (MyCommand.channel + 1).ToString(CultureInfo.InvariantCulture);
                // The localized template receives the state text and the channel label as its two
                // arguments.
                string caption = App.LoadString("CommandCtrl_DIO_Caption", new string[] { state, channel });
                if (MyCommand.Description != "")
                {
                    caption = caption + " - " + MyCommand.Description;
                }
                return caption;
            }
        }

        private void MyChannelNumericUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // An empty up-down (null value) falls back to 1, so the command gets channel 0.
                MyCommand.channel = (MyChannelNumericUpDown.Value ?? 1) - 1;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                if (MyTypeComboBox.SelectedIndex == 0)
                {
                    MyCommand.local = true;
                }
                else
                {
                    MyCommand.local = false;
                }
                // The limit follows the new kind so the up-down's range matches the chosen
                // target's channel count.
                if (MyCommand.local)
                {
                    MyChannelNumericUpDown.Maximum = Kinematic.RobotMaster.OutputPortCount;
                }
                else
                {
                    MyChannelNumericUpDown.Maximum = DataTypes.GlobalSignalsSingleton.ChannelCount;
                }
                // Signalled after the write because the caption is rebuilt from the command's
                // current fields.
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyStateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                if (MyStateComboBox.SelectedIndex == 0)
                {
                    MyCommand.state = true;
                }
                else
                {
                    MyCommand.state = false;
                }
                SignalCaptionChanged();
                SignalEndEdit();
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
    }
}
