/*
 * WPF editor for a CommandCamera. UpdateLogic fills the type list and text boxes from the command
 * or disables everything when there is none. Each change handler writes one value back to the
 * command between SignalBeginEdit and SignalEndEdit and signals a caption change. Caption formats
 * type, camera name and both variable names from a resource string, followed by the description.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using Programs;
using DataTypes;
using DravaLix.PkgHardware.Camera;
using System.Reflection;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Camera.xaml
    /// </summary>
    public partial class CommandCtrl_Camera : CommandCtrl
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private CommandCamera MyCommand;
        /// <summary>
        /// Stays false until the first UpdateLogic completes, so the type selection made while the
        /// controls are first filled is ignored by TbType_SelectionChanged.
        /// </summary>
        bool IsInited = false;

        public CommandCtrl_Camera(CommandCamera command, RequestRobotHardwareHandler requestRobotHardwareHandler, CommandCtrl.RequestRobotMasterHandler requestRobotMasterHandler)
            : base(requestRobotHardwareHandler, requestRobotMasterHandler)
        {
            this.InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        public override Command GenericCommand
        {
            get { return MyCommand; }
        }

        protected override void UpdateLogic()
        {
            // IsUpdating is held true while the controls are filled and reset afterwards.
            IsUpdating = true;
            if (MyCommand == null)
            {
                // With no command, every input is disabled and the description cleared, so the
                // handlers below, which test for null, have nothing to write.
                CbType.IsEnabled = false;
                TbName.IsEnabled = false;
                TbTargetPosVar.IsEnabled = false;
                TbModelClass.IsEnabled = false;
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "";
            }
            else
            {
                // The list holds only IFMO2D; selecting the command's type shows the matching
                // entry.
                List<string> items = new List<string>();
                items.Add("IFMO2D");
                items.Sort();
                CbType.ItemsSource = items;
                CbType.SelectedItem = MyCommand.CameraType;
                CbType.IsEnabled = true;
                TbName.IsEnabled = true;
                TbTargetPosVar.IsEnabled = true;
                TbModelClass.IsEnabled = true;
                MyDescriptionGroupBox.IsEnabled = true;
                // Setting Text raises the TextChanged handlers, which write the same values back
                // to the command with edit signals.
                TbName.Text = MyCommand.CameraName;
                TbTargetPosVar.Text = MyCommand.VariableTargetPosName;
                TbModelClass.Text = MyCommand.VariableModelClassName;
                MyDescription.Text = MyCommand.Description;
            }
            IsUpdating = false;
            IsInited = true;
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                    return "";
                string result = App.LoadString("CommandCtrl_Camera_Caption", MyCommand.CameraType, MyCommand.CameraName, MyCommand.VariableTargetPosName, MyCommand.VariableModelClassName);
                // The description is appended after " - " only when it is not empty.
                if (MyCommand.Description != "")
                    result += " - " + MyCommand.Description;
                return result;
            }
        }

        private void TbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsInited)
            {
                SignalBeginEdit();
                // A type different from the command's drops the command, and a new CommandCamera
                // is created for IFMO2D; the current text box values are then copied into it, and
                // GenericCommand returns the new instance.
                if (MyCommand != null && MyCommand.CameraType != CbType.SelectedItem.ToString())
                {
                    MyCommand = null;
                }
                if (MyCommand == null)
                {
                    string type = CbType.SelectedItem as string;
                    if (type != null && type == "IFMO2D")
                    {
                        MyCommand = new CommandCamera();
                    }
                }

                MyCommand.CameraName = TbName.Text;
                MyCommand.VariableModelClassName = TbModelClass.Text;
                MyCommand.VariableTargetPosName = TbTargetPosVar.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// The same pattern as the other text handlers: each one writes its box into the command
        /// between the begin and end edit signals and refreshes the caption.
        /// </summary>
        private void TbModelClass_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.VariableModelClassName = TbModelClass.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void TbTargetPosVar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.VariableTargetPosName = TbTargetPosVar.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void TbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.CameraName = TbName.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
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
