/*
 * Edit panel for an arithmetic command that applies one of six operations (set, add, subtract,
 * multiply, divide, modulus) to two operand strings. UpdateLogic maps the stored operation name to
 * a combo index and fills the operand and description boxes. The selection handler maps the index
 * back to the name, and each text handler writes its box into the command. Every handler brackets
 * its write with the begin and end edit signals and signals a caption change in between. Caption
 * renders one localized sentence per operation.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Programs;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for CommandCtrl_MathFunction.xaml
    /// </summary>
    public partial class CommandCtrl_MathFunction : CommandCtrl
    {
        private CommandMathFunction MyCommand = null;

        public CommandCtrl_MathFunction(CommandMathFunction command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler) : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            InitializeComponent();
            MyCommand = command;

            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        protected override void UpdateLogic()
        {
            IsUpdating = true;

            // With no command, the boxes are cleared and the operation combo falls back to index
            // 0, which is set.
            if (MyCommand == null)
            {
                MyDescription.Text = "";
                MyOperation.SelectedIndex = 0;
                MyArgument1.Text = "";
                MyArgument2.Text = "";
            }
            else
            {
                MyDescription.Text = MyCommand.Description;
                // This name-to-index table and the index-to-name table in
                // MyOperation_SelectedIndexChanged must stay in the same order. An unknown name
                // matches no case and leaves the combo at its previous selection.
                switch(MyCommand.function)
                {
                    case "set": MyOperation.SelectedIndex = 0; break;
                    case "add": MyOperation.SelectedIndex = 1; break;
                    case "subtract": MyOperation.SelectedIndex = 2; break;
                    case "multiply": MyOperation.SelectedIndex = 3; break;
                    case "divide": MyOperation.SelectedIndex = 4; break;
                    case "modulus": MyOperation.SelectedIndex = 5; break;
                }
                MyArgument1.Text = MyCommand.firstOperandString;
                MyArgument2.Text = MyCommand.secondOperandString;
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

                string result = "";
                // Add and subtract pass the second operand before the first, while the other
                // operations pass first then second. Each resource text is formatted with the two
                // arguments in that order.
                switch(MyCommand.function)
                {
                    case "set": result = App.LoadString("CommandCtrl_MathFunction_Caption_Set", MyCommand.firstOperandString, MyCommand.secondOperandString); break;
                    case "add": result = App.LoadString("CommandCtrl_MathFunction_Caption_Add", MyCommand.secondOperandString, MyCommand.firstOperandString); break;
                    case "subtract": result = App.LoadString("CommandCtrl_MathFunction_Caption_Subtract", MyCommand.secondOperandString, MyCommand.firstOperandString); break;
                    case "multiply": result = App.LoadString("CommandCtrl_MathFunction_Caption_Multiply", MyCommand.firstOperandString, MyCommand.secondOperandString); break;
                    case "divide": result = App.LoadString("CommandCtrl_MathFunction_Caption_Divide", MyCommand.firstOperandString, MyCommand.secondOperandString); break;
                    case "modulus": result = App.LoadString("CommandCtrl_MathFunction_Caption_Modulus", MyCommand.firstOperandString, MyCommand.secondOperandString); break;
                }
                // An unknown operation name leaves result empty, so the caption is only the
                // description suffix, for example " - note", or "".
                return result + (MyCommand.Description == "" ? "" : " - " + MyCommand.Description);
            }
        }

        /// <summary>
        /// Called when the text of the description box has changed.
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

        /// <summary>
        /// Called when the selected operation has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyOperation_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // An index outside 0 to 5, such as -1 when nothing is selected, keeps the current
                // function but still raises the caption and edit signals.
                switch(MyOperation.SelectedIndex)
                {
                    case 0: MyCommand.function = "set"; break;
                    case 1: MyCommand.function = "add"; break;
                    case 2: MyCommand.function = "subtract"; break;
                    case 3: MyCommand.function = "multiply"; break;
                    case 4: MyCommand.function = "divide"; break;
                    case 5: MyCommand.function = "modulus"; break;
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the first argument has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyArgument1_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // Operands are stored as raw text; nothing here parses or checks them.
                MyCommand.firstOperandString = MyArgument1.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Called when the second argument has changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyArgument2_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.secondOperandString = MyArgument2.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
