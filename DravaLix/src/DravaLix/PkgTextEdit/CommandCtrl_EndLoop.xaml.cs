/*
 * Edit panel for an end-of-loop command whose only editable field is its description. The
 * constructor stores the command and fills the control through UpdateLogic. Typing in the
 * description box writes the text back to the command and signals a caption change between the
 * begin and end edit signals.
 */
using System.Windows.Controls;
using Programs;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for CommandCtrl_EndLoop.xaml
    /// </summary>
    public partial class CommandCtrl_EndLoop : CommandCtrl
    {
        private FakeCommandEndLoop MyCommand = null;

        public CommandCtrl_EndLoop(FakeCommandEndLoop command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler) : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            InitializeComponent();
            MyCommand = command;

            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        protected override void UpdateLogic()
        {
            // IsUpdating stays set while the controls are filled from the command, and it is
            // cleared only if none of the assignments throws.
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

        /// <summary>
        /// Returns the caption of the command.
        /// </summary>
        public override string Caption
        {
            get
            {
                if (MyCommand == null) return "";

                // With no counter or condition to show, the caption is only the description
                // suffix: a Description of "Done" gives " - Done", and an empty one gives "".
                string result = "";
                return result + (MyCommand.Description == "" ? "" : " - " + MyCommand.Description);
            }
        }

        /// <summary>
        /// Called when the text of the description has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                // The begin and end edit signals bracket the write. The caption signal follows the
                // write, so the new caption already contains the new text.
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
