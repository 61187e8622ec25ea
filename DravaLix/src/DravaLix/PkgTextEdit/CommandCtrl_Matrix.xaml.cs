/*
 * Edits a matrix command: two counts, six variable names and a description. UpdateLogic copies
 * every command field into its control, and each control's change handler copies one value back,
 * wrapped in SignalBeginEdit/SignalEndEdit. The caption change is signalled after the write, so
 * the recomputed Caption includes the new value. The Command setter and the constructor both end
 * in UpdateLogic, so swapping the command refreshes the display. Every handler ignores changes
 * while no command is attached.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;

using Programs;

namespace DravaLix.PkgTextEdit
{
	public partial class CommandCtrl_Matrix : CommandCtrl
	{
		private CommandMatrix MyCommand;
		public CommandMatrix Command
		{
			get
			{
				// command;
				return MyCommand;
			}
			set
			{
				// command;
				MyCommand = value;

				// update display;
				UpdateLogic();
			}
		}

		/// <summary>
		/// Exposes the same object as the base Command type; it is null when no command is
		/// attached.
		/// </summary>
		public override Command GenericCommand
		{
			get
			{
				// generic command;
				return Command as Command;
			}
		}

		protected override void UpdateLogic()
		{
			IsUpdating = true;

			// With no command only the description is cleared; the count and variable controls
			// keep whatever they last showed.
			if (MyCommand == null)
			{
				MyDescription.Text = "";
			}
			else
			{
				MyDimX.Value = MyCommand.cntX;
				MyDimY.Value = MyCommand.cntY;
				VariableA.Text = MyCommand.varPointA;
				VariableB.Text = MyCommand.varPointB;
				VariableC.Text = MyCommand.varPointC;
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
				if (MyCommand == null)
					return "";
				// The localized format receives eight arguments in a fixed order: X count, Y
				// count, points A, B and C, the target, then the X and Y counter variable names,
				// so placeholders in the resource map to that order.
				string cap = App.LoadString("CommandCtrl_Matrix_Caption",
					MyCommand.cntX.ToString(), MyCommand.cntY.ToString(),
					MyCommand.varPointA, MyCommand.varPointB, MyCommand.varPointC, MyCommand.varTargetPos,
					MyCommand.varCntX, MyCommand.varCntY);

				// The description is appended after the formatted summary, e.g. " - pallet".
				if (MyCommand.Description != "")
					cap += " - " + MyCommand.Description;
				return cap;
			}
		}

		public CommandCtrl_Matrix(CommandMatrix command,
			RequestRobotHardwareHandler requestRobotHardwareHandler,
			RequestRobotMasterHandler requestRobotMasterHandler)
			: base(requestRobotHardwareHandler, requestRobotMasterHandler)
		{
			InitializeComponent();
			// Assigns the field directly rather than through the Command setter, so UpdateLogic is
			// called explicitly.
			MyCommand = command;
			UpdateLogic();
		}

		private void MyDescription_TextChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.Description = MyDescription.Text;

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}

		private void MyDimX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.cntX = MyDimX.Value.GetValueOrDefault();

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}

		private void MyDimY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.cntY = MyDimY.Value.GetValueOrDefault();

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}

		/// <summary>
		/// Variable names are copied verbatim, including empty text, and the caption is refreshed
		/// on every change.
		/// </summary>
		private void VariableA_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.varPointA = VariableA.Text;

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}

		private void VariableB_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.varPointB = VariableB.Text;

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}

		private void VariableC_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.varPointC = VariableC.Text;

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}

		private void VariableTarget_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.varTargetPos = VariableTarget.Text;

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}

		private void VariableX_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.varCntX = VariableX.Text;

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}

		private void VariableY_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (MyCommand != null)
			{
				// command changed;
				SignalBeginEdit();

				// set property;
				MyCommand.varCntY = VariableY.Text;

				// caption changed;
				SignalCaptionChanged();

				SignalEndEdit();
			}
		}
	}
}
