/*
 * Edits the description of an end-of-matrix command. The constructor stores the command and fills
 * the box through UpdateLogic. Typing writes the text back into the command between begin and end
 * edit signals, and a caption change is raised after the write so the recomputed Caption includes
 * the new text.
 */
using System.Windows;
using System.Windows.Controls;

using Programs;

namespace DravaLix.PkgTextEdit
{
	public partial class CommandCtrl_EndMatrix : CommandCtrl
	{
		private FakeCommandMatrixEnd MyCommand;

		public CommandCtrl_EndMatrix(FakeCommandMatrixEnd command,
			RequestRobotHardwareHandler requestRobotHardwareHandler,
			RequestRobotMasterHandler requestRobotMasterHandler)
			: base(requestRobotHardwareHandler, requestRobotMasterHandler)
		{
			InitializeComponent();
			MyCommand = command;
			UpdateLogic();
		}

		public override Command GenericCommand
		{
			get
			{
				// generic command;
				return MyCommand;
			}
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
					return "";
				string cap = "";
				// Caption is empty unless there is a description, e.g. "row end" gives " - row
				// end"; no command-specific text comes before it.
				if (MyCommand.Description != "")
					cap += " - " + MyCommand.Description;
				return cap;
			}
		}


		private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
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
	}
}
