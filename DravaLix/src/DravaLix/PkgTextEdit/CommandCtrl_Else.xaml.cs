/*
 * Edits the else marker of a conditional block, which has only a description. The constructor
 * loads the description into the text box, and each text change writes it back into the command
 * between begin and end edit signals. A null command leaves the box blank and disabled.
 */
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit
{
    public partial class CommandCtrl_Else : CommandCtrl
    {
        private Programs.FakeCommandElse MyCommand;

        public CommandCtrl_Else(Programs.FakeCommandElse command, CommandCtrl.RequestRobotHardwareHandler requestRobotHardwareHandler, CommandCtrl.RequestRobotMasterHandler requestRobotMasterHandler)
            : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            InitializeComponent();
            MyCommand = command;
            // Fills the text box only after InitializeComponent has created it.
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
                MyDescription.Text = "";
            }
            else
            {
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
                // With no fixed text, a description "retry" yields the caption " - retry", and an
                // empty description yields "".
                string caption = "";
                if (MyCommand.Description != "")
                {
                    caption = caption + " - " + MyCommand.Description;
                }
                return caption;
            }
        }

        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                // The caption change comes after the write because Caption reads the description
                // back from the command.
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
