/*
 * Edit panel for a loop command that either repeats a fixed number of times or runs while an
 * expression holds, as chosen by opMode. UpdateLogic copies opMode, count, expression and
 * description into the controls and shows only the group box for the active mode. Each change
 * handler writes one control back to the command, then signals a caption change between the begin
 * and end edit signals. Caption builds a localized text from the active mode's value and appends
 * the description.
 */
using System;
using System.Collections.Generic;
using Programs;
using System.Windows;
using System.Windows.Controls;


namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Loop.xaml
    /// </summary>
    public partial class CommandCtrl_Loop : CommandCtrl
    {
        private CommandLoop MyCommand = null;
        /// <summary>
        /// Assigning a new command refreshes every control at once. The constructor sets the field
        /// directly and calls UpdateLogic itself.
        /// </summary>
        public CommandLoop Command
        {
            get => MyCommand;
            set
            {
                MyCommand = value;
                UpdateLogic();
            }
        }
        public override Command GenericCommand => Command;

        protected override void UpdateLogic()
        {
            IsUpdating = true;

            // With no command, the controls are reset and the condition box is hidden. The count
            // box keeps whatever visibility it already had.
            if (MyCommand == null)
            {
                MyCount.Value = 0;
                MyCondition.Text = "";
                MyTypeComboBox.SelectedIndex = 0;
                MyConditionGroupBox.Visibility = Visibility.Collapsed;
                MyDescription.Text = "";
            }
            else
            {
                // opMode 0 means counter, and any other value means condition. The combo index is
                // set straight from opMode, so entry 0 of the combo must be the counter choice.
                if (MyCommand.opMode == 0)
                {
                    MyConditionGroupBox.Visibility = Visibility.Collapsed;
                    MyCountGroupBox.Visibility = Visibility.Visible;
                }
                else
                {
                    MyConditionGroupBox.Visibility = Visibility.Visible;
                    MyCountGroupBox.Visibility = Visibility.Collapsed;
                }
                MyCondition.Text = MyCommand.expression;
                MyCount.Value = MyCommand.loopCnt;
                MyTypeComboBox.SelectedIndex = MyCommand.opMode;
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

                string result;
                // Example: opMode 0 with loopCnt 5 passes "5" to the counter resource, and a
                // Description of "x" then appends " - x".
                if (MyCommand.opMode == 0) result = App.LoadString("CommandCtrl_Loop_Caption_Counter", MyCommand.loopCnt.ToString());
                else result = App.LoadString("CommandCtrl_Loop_Caption_Condition", MyCommand.expression);
                return result + (MyCommand.Description == "" ? "" : " - " + MyCommand.Description);
            }
        }

        public CommandCtrl_Loop(CommandLoop command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler) : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            InitializeComponent();
            MyCommand = command;

            UpdateLogic();
        }

        /// <summary>
        /// Called when the selected type has changed (counter or condition).
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyTypeComboBox_SelectionChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The selected index becomes opMode unchanged. An index of -1, when nothing is
                // selected, falls into the condition branch like any other non-zero value.
                MyCommand.opMode = MyTypeComboBox.SelectedIndex;
                if (MyCommand.opMode == 0)
                {
                    MyConditionGroupBox.Visibility = Visibility.Collapsed;
                    MyCountGroupBox.Visibility = Visibility.Visible;
                }
                else
                {
                    MyConditionGroupBox.Visibility = Visibility.Visible;
                    MyCountGroupBox.Visibility = Visibility.Collapsed;
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the number of repititions has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyCount_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // An empty count box gives a null Value, which is stored as 0.
                MyCommand.loopCnt = MyCount.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the condition has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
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

        /// <summary>
        /// Called when the description has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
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
