/*
 * Edits an if command, with one text box for the condition expression and one for the description.
 * The constructor and the Command property setter both load a command and refresh the boxes
 * through UpdateLogic. Each box's handler writes its text into the command and signals a caption
 * change between begin and end edit calls. A null command blanks and disables both groups and
 * stops the handlers from writing.
 */
using System;

namespace DravaLix.PkgTextEdit
{
    public partial class CommandCtrl_If : CommandCtrl
    {
        private Programs.CommandIf MyCommand;

        public Programs.CommandIf Command
        {
            get { return MyCommand; }
            // Assigning a new command, including null, refreshes the controls at once so they
            // never show the previous command's values.
            set
            {
                MyCommand = value;
                UpdateLogic();
            }
        }

        public override Programs.Command GenericCommand
        {
            get { return Command; }
        }

        protected override void UpdateLogic()
        {
            IsUpdating = true;
            if (MyCommand == null)
            {
                MyConditionGroupBox.IsEnabled = false;
                MyCondition.Text = "";
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "";
            }
            else
            {
                MyConditionGroupBox.IsEnabled = true;
                MyCondition.Text = MyCommand.expression;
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
                // The expression is inserted into the localized template, then a description such
                // as "wait" is appended as " - wait".
                string caption = App.LoadString("CommandCtrl_If_Caption", new string[] { MyCommand.expression });
                if (MyCommand.Description != "")
                {
                    caption = caption + " - " + MyCommand.Description;
                }
                return caption;
            }
        }

        public CommandCtrl_If(Programs.CommandIf command, CommandCtrl.RequestRobotHardwareHandler requestRobotHardwareHandler, CommandCtrl.RequestRobotMasterHandler requestRobotMasterHandler)
            : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        /// <summary>
        /// Takes plain EventArgs, which still binds to the TextChanged event because the handler
        /// type accepts a more general argument.
        /// </summary>
        private void MyCondition_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.expression = MyCondition.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDescription_TextChanged(object sender, EventArgs e)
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
