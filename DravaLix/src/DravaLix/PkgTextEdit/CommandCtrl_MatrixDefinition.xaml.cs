/*
 * Edits a matrix-definition command through a form holding its name, X and Y counts, three point
 * variables and a description. UpdateLogic copies the command into the controls with IsUpdating
 * raised. Each change handler writes one control back into the command between SignalBeginEdit and
 * SignalEndEdit, signalling the new caption in between. Caption builds a one-line summary from a
 * localized format string plus the description.
 */
using Programs;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DravaLix.PkgTextEdit
{
	/// <summary>
	/// Interaction logic for CommandCtrl_MatrixDefinition.xaml
	/// </summary>
	public partial class CommandCtrl_MatrixDefinition : CommandCtrl
	{
		/// <summary>
		/// Edited command; while it is null the handlers write nothing and Caption is empty.
		/// </summary>
		private CommandMatrixDefinition MyCommand = null;
		/// <summary>
		/// Replacing the command refreshes every control at once, so callers need not call
		/// UpdateLogic themselves.
		/// </summary>
		public CommandMatrixDefinition Command { get { return MyCommand; } set { MyCommand = value; UpdateLogic(); } }
		public override Command GenericCommand { get { return Command; } }

		protected override void UpdateLogic()
		{
			IsUpdating = true;
			// With no command only the description box is cleared; the name, count and variable
			// boxes keep whatever they showed before.
			if (MyCommand == null)
			{
                MyDescription.Text = "";
			}
			else
			{
                tbMatrixName.Text = MyCommand.MatrixName;
                MyDimX.Value = MyCommand.CntX;
                MyDimY.Value = MyCommand.CntY;
                VariableA.Text = MyCommand.varPointA;
                VariableB.Text = MyCommand.varPointB;
                VariableC.Text = MyCommand.varPointC;
                MyDescription.Text = MyCommand.Description;
			}
			IsUpdating = false;
		}

		public override string Caption
		{
			get
			{
				if (MyCommand == null) return "";
				string caption = App.LoadString("CommandCtrl_MatrixDefinition_Caption", MyCommand.MatrixName, MyCommand.CntX.ToString(), MyCommand.CntY.ToString(), MyCommand.varPointA, MyCommand.varPointB, MyCommand.varPointC);
				// The description is appended only when non-empty, so a description "corner"
				// yields the formatted text followed by " - corner".
				if (MyCommand.Description != "")
				{
					caption += " - " + MyCommand.Description;
				}
				return caption;
			}
		}

		public CommandCtrl_MatrixDefinition(CommandMatrixDefinition command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler) : base(requestRobotHardwareHandler, requestRobotMasterHandler)
		{
			// Required to initialize variables
			InitializeComponent();
			// The field is set after InitializeComponent, so change events raised while the XAML
			// loads find it null and write nothing back; UpdateLogic then fills the controls.
			MyCommand = command;
			UpdateLogic();
		}

		private void tbMatrixName_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
                MyCommand.MatrixName = tbMatrixName.Text;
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

		private void MyDimX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
				// An emptied count box gives null, which GetValueOrDefault stores as 0.
				MyCommand.CntX = MyDimX.Value.GetValueOrDefault();
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void MyDimY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
                MyCommand.CntY = MyDimY.Value.GetValueOrDefault();
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void VariableA_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
                MyCommand.varPointA = VariableA.Text;
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void VariableB_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
				MyCommand.varPointB = VariableB.Text;
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void VariableC_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();
				MyCommand.varPointC = VariableC.Text;
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}
	}
}
