/*
 * Edits a sub-program call command: two text boxes show the command's description and file name,
 * user edits are written back to the command with begin-edit, caption-changed and end-edit
 * signals, and a browse dialog lets the user pick a program file only from the Programs folder
 * under the data directory.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using System.IO;
using Programs;


namespace DravaLix.PkgTextEdit
{
	/// <summary>
	/// Interaction logic for CommandCtrl_Sub.xaml
	/// </summary>

	public partial class CommandCtrl_Sub : CommandCtrl
	{

        private CommandSub MyCommand;

        /// <summary>
        /// Assigning a new command refreshes the text boxes at once.
        /// </summary>
        public CommandSub Command { get { return MyCommand; } set { MyCommand = value; UpdateLogic(); } }

        public override Command GenericCommand { get { return Command; } }

        protected override void UpdateLogic()
        {
            // Refilling the boxes fires the TextChanged handlers; while IsUpdating is true they
            // still write the same values back, but their edit and caption signals are suppressed.
            // Setting it back to false raises one caption change.
            IsUpdating = true;

            if (MyCommand == null) { MyDescription.Text = ""; MyFilename.Text = ""; }
            else { MyDescription.Text = MyCommand.Description; MyFilename.Text = MyCommand.fileName; }

            IsUpdating = false;
        }

        public override string Caption
        {
            get
            {

                if (MyCommand == null) return "";
                string capt = "";
                // With fileName "a.xml" and an empty description, only the localized file caption
                // is returned; with an empty fileName and description "x", the result is " - x".
                if (MyCommand.fileName != "") capt += App.LoadString("CommandCtrl_Sub_Caption", MyCommand.fileName);
                if (MyCommand.Description != "") capt += " - " + MyCommand.Description;
                return capt;
            }
        }

        public CommandCtrl_Sub(CommandSub command, RequestRobotHardwareHandler requestRobotHardwareHandler, RequestRobotMasterHandler requestRobotMasterHandler)
            : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            InitializeComponent();

            MyCommand = command;
            UpdateLogic();
        }

        private void MyDescription_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand == null) return;
            SignalBeginEdit();
            MyCommand.Description = MyDescription.Text;
            SignalCaptionChanged();
            SignalEndEdit();
        }

        private void MyFilename_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand == null) return;
            SignalBeginEdit();
            MyCommand.fileName = MyFilename.Text;
            SignalCaptionChanged();
            SignalEndEdit();
        }

        private void MyBrowseButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = App.LoadString("ProgramFilesFilter");
            dlg.DefaultExt = "*.xml";
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.Multiselect = false;
            dlg.ShowReadOnly = true;

            dlg.InitialDirectory = Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "Programs");
            dlg.FileName = MyFilename.Text;
            dlg.FileOk += Dlg_FileOk;

            if (dlg.ShowDialog() == true)
            {
                // Cuts off the Programs folder path and its separator, so the command stores a
                // relative path: with data directory D:\data, picking D:\data\Programs\sub\p.xml
                // stores "sub\p.xml".
                string fn = Path.GetFullPath(dlg.FileName).Substring(Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "Programs").Length + 1);
                if (MyCommand != null) MyCommand.fileName = fn;
                MyFilename.Text = fn;
            }
            // Detaches the validation handler so the dialog holds no reference to this control.
            dlg.FileOk -= Dlg_FileOk;
        }

        private void Dlg_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            FileDialog fileDlg = (FileDialog)sender;
            // The trailing separator stops a sibling folder such as "ProgramsOld" from counting as
            // inside the Programs folder.
            var allowedBaseUri = new Uri(Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "Programs") + Path.DirectorySeparatorChar);

            if (allowedBaseUri.IsBaseOf(new Uri(fileDlg.FileName)))
            {
                e.Cancel = false;
                return;
            }

            MessageBox.Show(Window.GetWindow(this), App.LoadString("ProgramEditorInvalidFolder", allowedBaseUri.AbsolutePath), App.LoadString("ProgramEditorInvalidFolderMsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Hand);
            // Cancelling keeps the dialog open so the user can choose another file.
            e.Cancel = true;
        }

    }
}
