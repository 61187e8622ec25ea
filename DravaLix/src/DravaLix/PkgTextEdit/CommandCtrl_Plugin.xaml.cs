using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Programs;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Plugin.xaml
    /// </summary>
    public partial class CommandCtrl_Plugin : CommandCtrl
    {
        /// <summary>
        /// Holds the plugin command being edited, or null; when it is null every handler below
        /// skips the write and the fields are reset to empty.
        /// </summary>
        private CommandPlugin MyCommand = null;

        /// <summary>
        /// The constructor fills the fields from the command at once, so the panel opens showing
        /// its current settings.
        /// </summary>
        public CommandCtrl_Plugin(CommandPlugin command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler) : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            InitializeComponent();
            MyCommand = command;

            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        /// <summary>
        /// Copies the command's values into the fields. IsUpdating is raised for the whole copy so
        /// the base class can tell these programmatic changes apart from user edits; it is cleared
        /// only after the last field is set.
        /// </summary>
        protected override void UpdateLogic()
        {
            IsUpdating = true;

            if (MyCommand == null)
            {
                MyDescription.Text = "";
                // With no command, the type box falls back to the first entry, but the panel
                // visibility is left unchanged from before.
                MyPluginType.SelectedIndex = 0;
                MyPluginName.Text = "";
                MyTargetPos.Text = "";
                MyModelClass.Text = "";
                MyNrOut.Text = "";
                MyNrIn.Text = "";
                MyPosIn1.Text = "";
                MyPosIn2.Text = "";
                MyPosOut1.Text = "";
                MyPosOut2.Text = "";
            }
            else
            {
                MyDescription.Text = MyCommand.Description;
                // Any pluginType other than "targetpos", including null or an unknown value, is
                // shown as a data exchange.
                if (MyCommand.pluginType == "targetpos")
                {
                    MyPluginType.SelectedIndex = 0;
                    MyTargetPosGrid.Visibility = Visibility.Visible;
                    MyDataExchangePanel.Visibility = Visibility.Hidden;
                }
                else
                {
                    MyPluginType.SelectedIndex = 1;
                    MyTargetPosGrid.Visibility = Visibility.Hidden;
                    MyDataExchangePanel.Visibility = Visibility.Visible;
                }
                // All fields are filled whatever the type, so values kept for the hidden type are
                // still shown after a switch.
                MyTargetPos.Text = MyCommand.variablePosName;
                MyModelClass.Text = MyCommand.variableModelClassName;
                MyNrOut.Text = MyCommand.varNrOut;
                MyNrIn.Text = MyCommand.varNrIn;
                MyPosIn1.Text = MyCommand.varPosIn1;
                MyPosIn2.Text = MyCommand.varPosIn2;
                MyPosOut1.Text = MyCommand.varPosOut1;
                MyPosOut2.Text = MyCommand.varPosOut2;
                // The name is set last; it takes part in both caption forms.
                MyPluginName.Text = MyCommand.pluginName;
            }

            IsUpdating = false;
        }

        /// <summary>
        /// Returns the caption of the command.
        /// </summary>
        public override string Caption => MyCommand == null ? "" : 
            ((MyCommand.pluginType == "targetpos") ? App.LoadString("CommandCtrl_Plugin_Caption_TargetPos", MyCommand.pluginName, MyCommand.variablePosName, MyCommand.variableModelClassName) : App.LoadString("CommandCtrl_Plugin_Caption_DataExchange", MyCommand.pluginName, MyCommand.varNrOut, MyCommand.varNrIn, MyCommand.varPosOut1, MyCommand.varPosOut2, MyCommand.varPosIn1, MyCommand.varPosIn2)) + (MyCommand.Description == "" ? "" : " - " + MyCommand.Description);

        /// <summary>
        /// Called when the text of the description box has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each handler brackets its write with begin and end edit, and signals the caption
            // between them so the new text shows the value just written.
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the selected plugin type has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyPluginType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Index 0 maps to "targetpos" and 1 to "dataexchange", matching the item order in
                // the XAML. Any other index, such as -1 when nothing is selected, leaves the type
                // unchanged but still signals the edit.
                switch(MyPluginType.SelectedIndex)
                {
                    case 0:
                        MyCommand.pluginType = "targetpos";
                        MyTargetPosGrid.Visibility = Visibility.Visible;
                        MyDataExchangePanel.Visibility = Visibility.Hidden;
                        break;
                    case 1:
                        MyCommand.pluginType = "dataexchange";
                        MyTargetPosGrid.Visibility = Visibility.Hidden;
                        MyDataExchangePanel.Visibility = Visibility.Visible;
                        break;
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the plugin name has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyPluginName_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.pluginName = MyPluginName.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the target pos name has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyTargetPos_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.variablePosName = MyTargetPos.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the model class name has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyModelClass_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.variableModelClassName = MyModelClass.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the number of output elements has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyNrOut_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The counts and positions are kept as raw text; nothing here checks that they are
                // numbers.
                MyCommand.varNrOut = MyNrOut.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the number of input elements has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyNrIn_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.varNrIn = MyNrIn.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the first position for output data has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyPosOut1_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.varPosOut1 = MyPosOut1.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the second position for output data has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyPosOut2_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.varPosOut2 = MyPosOut2.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the first position for input data has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyPosIn1_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.varPosIn1 = MyPosIn1.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the second position for input data has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyPosIn2_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.varPosIn2 = MyPosIn2.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
