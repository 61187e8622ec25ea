/*
 * Edits a matrix-query command: the matrix name, the names of the index, target-position, X-count
 * and Y-count variables, and a description. UpdateLogic pushes the command's values into the text
 * boxes. Each handler copies one box back into the command inside a begin/end edit bracket and
 * signals a caption change. Caption formats a localized summary of the same values.
 */
using Programs;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit
{
	/// <summary>
	/// Interaction logic for CommandCtrl_MatrixQuery.xaml
	/// </summary>
	public partial class CommandCtrl_MatrixQuery : CommandCtrl
	{
		private CommandMatrixQuery MyCommand = null;
		/// <summary>
		/// Setting Command swaps the edited object and immediately re-reads all boxes from it.
		/// </summary>
		public CommandMatrixQuery Command { get { return MyCommand; } set { MyCommand = value; UpdateLogic(); } }
		public override Command GenericCommand { get { return Command; } }

		protected override void UpdateLogic()
		{
			// IsUpdating stays true for the whole refresh, including the change events that the
			// assignments below raise.
			IsUpdating = true;
			if (MyCommand == null)
			{
                MyDescription.Text = "";
			}
			else
			{
                tbMatrixName.Text = MyCommand.MatrixName;
                VariableIndex.Text = MyCommand.varIndex;
				VariableTarget.Text = MyCommand.varTargetPos;
                VariableX.Text = MyCommand.varCntX;
                VariableY.Text = MyCommand.varCntY;
                MyDescription.Text = MyCommand.Description;
			}
			IsUpdating = false;
		}

		public override string Caption
		{
			get
			{
				if (MyCommand == null) return "";
				// Five values fill the localized format, in the order name, index, target, X
				// count, Y count; a non-empty description is then appended after " - ".
				string caption = App.LoadString("CommandCtrl_MatrixQuery_Caption", MyCommand.MatrixName, MyCommand.varIndex, MyCommand.varTargetPos, MyCommand.varCntX, MyCommand.varCntY);
				if (MyCommand.Description != "")
				{
					caption += " - " + MyCommand.Description;
				}
				return caption;
			}
		}

		public CommandCtrl_MatrixQuery(CommandMatrixQuery command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler) : base(requestRobotHardwareHandler, requestRobotMasterHandler)
		{
			// Required to initialize variables
			InitializeComponent();
			// Assigning the field after InitializeComponent keeps the handlers from writing into
			// the command while the XAML loads.
			MyCommand = command;
			UpdateLogic();
		}

		private void tbMatrixName_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
                MyCommand.MatrixName = tbMatrixName.Text;
				// The caption change is signalled before SignalEndEdit, so it falls inside the
				// same edit.
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void VariableIndex_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
				MyCommand.varIndex = VariableIndex.Text;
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

		private void VariableTarget_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
				MyCommand.varTargetPos = VariableTarget.Text;
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void VariableX_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
                MyCommand.varCntX = VariableX.Text;
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void VariableY_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
				MyCommand.varCntY = VariableY.Text;
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}
	}
}
