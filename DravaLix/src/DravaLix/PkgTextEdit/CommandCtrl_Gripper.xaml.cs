/*
 * Edits a gripper command, showing its target position in an integer up-down and its description
 * in a text box. The constructor loads both from the command. Each control's handler writes its
 * value back and signals a caption change inside a begin/end edit pair. With a null command both
 * groups are disabled, the box is cleared and the up-down is reset to 0.
 */
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit
{
    public partial class CommandCtrl_Gripper : CommandCtrl
    {
        private Programs.CommandGripper MyCommand;

        public CommandCtrl_Gripper(Programs.CommandGripper command, CommandCtrl.RequestRobotHardwareHandler requestRobotHardwareHandler, CommandCtrl.RequestRobotMasterHandler requestRobotMasterHandler)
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
            IsUpdating = true;
            if (MyCommand == null)
            {
                MyDescriptionGroupBox.IsEnabled = false;
                MyParametersGroupBox.IsEnabled = false;
                MyDescription.Text = "";
                MyAperture.Value = 0;
            }
            else
            {
                MyDescriptionGroupBox.IsEnabled = true;
                MyParametersGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;
                // The position is shown as stored, with no offset, unlike the one-based channel of
                // the digital output editor.
                MyAperture.Value = MyCommand.targetPos;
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
                string caption = "";
                // The position is passed to the localized template as text formatted with the
                // current culture.
                caption += App.LoadString("CommandCtrl_Gripper_Caption", new string[] { MyCommand.targetPos.ToString() });
                if (MyCommand.Description != "")
                {
                    caption = caption + " - " + MyCommand.Description;
                }
                return caption;
            }
        }

        private void MyAperture_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared up-down has a null value, which becomes position 0.
                MyCommand.targetPos = MyAperture.Value.GetValueOrDefault();
                // Raised after the write because Caption rebuilds its text from targetPos.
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
