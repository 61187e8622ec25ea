/*
 * Hosts the editing control for one program command inside a collapsible, indentable frame with a
 * caption bar, a number label and buttons for expand, move up, move down and delete. The static
 * FromCommand picks the inner CommandCtrl by the command's runtime type, and the ContainedCtrl
 * setter wires the holder to that control and copies the holder's Number into the command's cmdNr.
 * Selection, deletion, moving and start-point changes are not done here; they are raised as events
 * carrying Number, and IsSelected, AllowUp, AllowDown and Number are written back from outside.
 * Edits are captured as XML snapshots on BeginEdit and EndEdit and reported through ValueChanged,
 * so UndoValueChange and RedoValueChange can replay them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Windows.Input;
using System.IO;
using System;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for CommandCtrlHolder.xaml
    /// </summary>
    public partial class CommandCtrlHolder : UserControl
    {
        /// <summary>
        /// Indentation for sub commands
        /// </summary>
        private const uint MyIndentation = 18;

        #region Member
        /// <summary>
        /// Container's content
        /// </summary>
        private CommandCtrl MyContent;
        /// <summary>
        /// indenting-level of the command, 0 is minimum
        /// </summary>
        private uint MyLevel;
        /// <summary>
        /// Command number in program
        /// </summary>
        private uint MyNumber;
        /// <summary>
        /// expansion state of the control
        /// </summary>
        private bool MyIsExpandedFlag = true;
        /// <summary>
        /// Each request event passes this holder's Number, not the holder itself, so a listener has
        /// to map the number back to its command; each raiser below does nothing when no handler is
        /// attached.
        /// </summary>
        public event SelectionHandler SelectionRequested;
        public event SelectionHandler DeselectionRequested;
        public event SelectionHandler DeletionRequested;
        public event SelectionHandler MoveUpRequested;
        public event SelectionHandler MoveDownRequested;
        public event SelectionHandler AddSelectionRequest;
        public event SelectionHandler RemoveSelectionRequest;
        public event SelectionHandler SelectUpToRequest;
        public event SelectionHandler SetStartRequest;
        /// <summary>
        /// Raised from MyContent_EndEdit with a ValueChange holding Number, the XML snapshot stored
        /// at BeginEdit and the XML of the command after the edit.
        /// </summary>
        public event ValueChangeHandler ValueChanged;
        /// <summary>
        /// selection state of the control
        /// </summary>
        private bool MyIsSelectedFlag;
        /// <summary>
        /// indicates if this is an active control, i.e. the touchup command for the
        /// robot TCP
        /// </summary>
        private bool MyIsActiveFlag;
        /// <summary>
        /// konserviert den inhalt vor der Bearbeitung, er sollte im EndEditing fuer undo verwendet werden
        /// </summary>
        private string MyValueBeforeEdit;
        #endregion

        /// <summary>
        /// Empty constructor (needed for designer)
        /// </summary>
        public CommandCtrlHolder() 
        {
            // InitializeComponent has to run first because the following calls touch named
            // elements defined in the XAML.
            InitializeComponent();
            // MyIsSelectedFlag starts false, so this applies the Unselected and Unselected2
            // styles.
            UpdateColor();
            // MyLevel starts at 0, which gives an indentation column of width 0.
            UpdateIndentation();
            // MyIsExpandedFlag is initialised to true, so Expand(false) sees a change, collapses
            // MyBorder and shows the Plus icon; every new holder therefore starts collapsed. If
            // the flag started false, this call would return early and leave the XAML defaults in
            // place.
            Expand(false);
        }

        /// <summary>
        /// Raises SetStartRequest with Number; it is reached only from the Start Here context menu
        /// entry, which MyCaptionPanel_MouseRightButtonDown disables for several block-related
        /// commands.
        /// </summary>
        private void SetStart()
        {
            SetStartRequest?.Invoke(Number);
        }

        /// <summary>
        /// get/set the active state of the command (i.e. it represents the touchup command)
        /// </summary>
        public bool IsActive
        {
            get { return MyIsActiveFlag; }
            set
            {
                // Only a real change touches the label, which shows a filled dot while active and
                // is empty otherwise.
                if (MyIsActiveFlag != value)
                {
                    MyIsActiveFlag = value;
                    MyIndicatorLabel.Text = MyIsActiveFlag ? "●" : "";
                }
            }
        }
        /// <summary>
        /// get/set expansion state
        /// </summary>
        public bool IsExpanded
        {
            get { return MyIsExpandedFlag; }
            // Goes through Expand so that border visibility and the expand icon stay in step with
            // the flag.
            set { Expand(value); }
        }
        /// <summary>
        /// expand the dialog or collapse it (i.e. only show the headline)
        /// </summary>
        /// <param name="bExpand">true to expand the dialog</param>
        private void Expand(bool bExpand)
        {
            // Skips all work when the requested state equals the current one, so the icon is only
            // swapped on a real transition.
            if (bExpand != MyIsExpandedFlag)
            {
                MyIsExpandedFlag = bExpand;
                if (MyIsExpandedFlag)
                {
                    MyBorder.Visibility = Visibility.Visible;
                    // SetResourceReference looks up the Minus geometry as a dynamic resource, so a
                    // resource dictionary that redefines it is picked up later as well.
                    MyExpandButtonLabel.SetResourceReference(System.Windows.Shapes.Path.DataProperty, "Minus");
                }
                else
                {
                    // Collapsed rather than Hidden, so the body takes no layout space and only the
                    // caption row remains visible.
                    MyBorder.Visibility = Visibility.Collapsed;
                    MyExpandButtonLabel.SetResourceReference(System.Windows.Shapes.Path.DataProperty, "Plus");
                }
            }
        }

        /// <summary>
        /// Control wether the "Move Up" Button is enabled
        /// </summary>
        public bool AllowUp
        {
            // The getter reads the button's enabled state rather than a separate field, so the
            // context menu built in MyCaptionPanel_MouseRightButtonDown mirrors exactly what the
            // button shows.
            get { return MyUpButton.IsEnabled; }
            set { 
                MyUpButton.IsEnabled = value;
                // Besides enabling, the arrow icon is recoloured: black outline on white when
                // usable, GrayBrush4 outline on GrayBrush8 when not; the close button uses the
                // same scheme.
                if (value)
                {
                    MyUpButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "BlackBrush");
                    MyUpButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "WhiteBrush");
                }
                else
                {
                    MyUpButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "GrayBrush4");
                    MyUpButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "GrayBrush8");
                }
            }
        }
        /// <summary>
        /// Control wether the "Move Down" Button is enabled
        /// </summary>
        public bool AllowDown
        {
            get { return MyDownButton.IsEnabled; }
            set { 
                // Same enable and recolour scheme as AllowUp, applied to the down arrow.
                MyDownButton.IsEnabled = value;
                if (value)
                {
                    MyDownButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "BlackBrush");
                    MyDownButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "WhiteBrush");
                }
                else
                {
                    MyDownButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "GrayBrush4");
                    MyDownButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "GrayBrush8");
                }
            }
        }

        /// <summary>
        /// the command number
        /// </summary>
        public uint Number
        {
            get { return MyNumber; }
            set
            {
                // Label and command are only updated when the number differs. MyNumber starts at
                // 0, so assigning 0 to a fresh holder leaves the label text as the XAML defines
                // it.
                if (MyNumber != value)
                {
                    MyNumber = value;
                    MyNumberLabel.Text = MyNumber.ToString();
                    if (MyContent != null && MyContent.GenericCommand != null)
                    {
                        // Keeps the command's own cmdNr in step with the displayed number; for
                        // example, renumbering a holder from 5 to 6 also sets cmdNr to 6. The
                        // ContainedCtrl setter covers the case where content arrives after the
                        // number.
                        MyContent.GenericCommand.cmdNr = (int)value;
                    }
                }
            }
        }

        /// <summary>
        /// update indentation based on current value for "Level"
        /// </summary>
        public void UpdateIndentation()
        {
            // Width is MyIndentation times MyLevel; for example, level 2 gives 18 * 2 = 36 units
            // of left indent, and level 0 gives none.
            IndentationColumn.Width = new GridLength(MyIndentation * MyLevel);
        }

        /// <summary>
        /// get/set indenting level, which depends on the command (sub command of if has Level+1)
        /// </summary>
        public uint Level
        {
            get { return MyLevel; }
            set
            {
                // Unlike the other setters there is no change check, so every assignment
                // recomputes the indentation.
                MyLevel = value;
                UpdateIndentation();
            }
        }

        /// <summary>
        /// get/set selection state of the command
        /// </summary>
        public bool IsSelected
        {
            get { return MyIsSelectedFlag; }
            set {
                // Only a real change restyles the caption and body; setting the same value again
                // does nothing.
                if (MyIsSelectedFlag != value)
                {
                    MyIsSelectedFlag = value;
                    UpdateColor();
                }
            }
        }

        /// <summary>
        /// update color depending on selection state
        /// </summary>
        private void UpdateColor()
        {
            // Caption and body get different style keys so the header and the body can look
            // different; both are resource references resolved from the current resources.
            if (MyIsSelectedFlag)
            {
                MyCaptionPanel.SetResourceReference(Border.StyleProperty, "Selected");
                MyBorder.SetResourceReference(Border.StyleProperty, "Selected2");
            }
            else
            {
                MyCaptionPanel.SetResourceReference(Border.StyleProperty, "Unselected");
                MyBorder.SetResourceReference(Border.StyleProperty, "Unselected2");
            }
        }

        /// <summary>
        /// gets the flag which indicates if the container is allowed to delete its content
        /// </summary>
        public bool AllowDelete
        {
            get
            {
                if (MyContent != null)
                {
                    if (MyContent.GenericCommand != null)
                    {
                        // Only these five Fake command types refuse deletion. Every other command
                        // type, a null command and a holder without content all allow it.
                        if (MyContent.GenericCommand is Programs.FakeCommandElse ||
                            MyContent.GenericCommand is Programs.FakeCommandEndIf ||
                            MyContent.GenericCommand is Programs.FakeCommandEndLoop ||
                            MyContent.GenericCommand is Programs.FakeCommandStart ||
                            MyContent.GenericCommand is Programs.FakeCommandMatrixEnd)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Handles endediting event of the hold controlls, invokes ValueChanged event
        /// </summary>
        private void MyContent_EndEdit()
        {
            // When there is no content or no command, nothing is serialised and no ValueChanged is
            // raised.
            if ((MyContent != null) && (MyContent.GenericCommand != null))
            {
                using (StringWriter ResultString = new StringWriter())
                {
                    // Serialises the command the same way MyContent_BeginEdit does, so the before
                    // and after strings share one format and can be fed back through UndoEdit and
                    // RedoEdit.
                    XmlTextWriter ResultXML = new XmlTextWriter(ResultString);
                    MyContent.GenericCommand.WriteToXml(ResultXML);
                    // Both writers are flushed before ToString so that any buffered XML output is
                    // in the string.
                    ResultXML.Flush();
                    ResultString.Flush();
                    // MyValueBeforeEdit holds whatever the last BeginEdit stored; if no BeginEdit
                    // has run on this holder it is still null.
                    ValueChange vc = new ValueChange(Number, MyValueBeforeEdit, ResultString.ToString());
                    ValueChanged?.Invoke(vc);
                }
            }
        }
        /// <summary>
        /// Handles beginediting event of the hold controlls, stores current string for "undo"
        /// </summary>
        private void MyContent_BeginEdit()
        {
            // Snapshots the command as XML before the user changes it; MyContent_EndEdit pairs
            // this snapshot with the state after the edit.
            if ((MyContent != null) && (MyContent.GenericCommand != null))
            {
                using (StringWriter ResultString = new StringWriter())
                {
                    XmlTextWriter ResultXML = new XmlTextWriter(ResultString);
                    MyContent.GenericCommand.WriteToXml(ResultXML);
                    ResultXML.Flush();
                    ResultString.Flush();
                    // Overwritten on every BeginEdit, so only the starting state of the most
                    // recent edit is kept.
                    MyValueBeforeEdit = ResultString.ToString();
                }
            }
        }

        /// <summary>
        /// update the "details" displayed at the top right depending on the content of the inner command
        /// </summary>
        private void MyContent_CaptionChanged()
        {
            // This handler is attached only to the current content, so MyContent is set whenever
            // it runs through that subscription.
            MyDetailsLabel.Text = MyContent.Caption;
        }
        /// <summary>
        /// get/set the control containing the command
        /// </summary>
        public CommandCtrl ContainedCtrl
        {
            get { return MyContent; }
            set
            {
                // Handlers are detached from the previous control first, so it no longer drives
                // this holder's events after being replaced, and it is removed from the panel.
                if (MyContent != null)
                {
                    MyContent.BeginEdit -= MyContent_BeginEdit;
                    MyContent.EndEdit -= MyContent_EndEdit;
                    MyContent.CaptionChanged -= MyContent_CaptionChanged;
                    MyPanel.Content = null;
                }
                MyContent = value;
                // Evaluated after the new content is stored, so the close button follows the new
                // command's type; null content leaves it enabled.
                MyCloseButton.IsEnabled = AllowDelete;
                if (MyContent != null)
                {
                    MyContent.Margin = new Thickness(4);
                    MyPanel.Content = MyContent;
                    // The caption is also copied once below, because this handler only updates the
                    // details label when CaptionChanged is raised.
                    MyContent.CaptionChanged += MyContent_CaptionChanged;
                    MyContent.BeginEdit += MyContent_BeginEdit;
                    MyContent.EndEdit += MyContent_EndEdit;
                    MyDetailsLabel.Text = MyContent.Caption;
                    if (MyContent.GenericCommand != null)
                    {
                        // Stamps the holder's current Number into the command, covering the case
                        // where Number was set before the content.
                        MyContent.GenericCommand.cmdNr = (int)Number;
                    }
                }
                // The close icon follows the same colour scheme as AllowUp and AllowDown; the
                // stroke thickness of 0.75 is set in both branches.
                if (AllowDelete)
                {
                    MyCloseButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "BlackBrush");
                    MyCloseButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "WhiteBrush"); 
                    MyCloseButtonLabel.StrokeThickness = 0.75;
                }
                else
                {
                    MyCloseButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "GrayBrush4");
                    MyCloseButtonLabel.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "GrayBrush8");
                    MyCloseButtonLabel.StrokeThickness = 0.75;
                }
            }
        }

        /// <summary>
        /// perform undo of a value change on the inner command
        /// </summary>
        /// <param name="change">value change</param>
        public void UndoValueChange(ValueChange change)
        {
            // Without content the undo is ignored; otherwise the inner control restores itself
            // from the XML snapshot taken before the edit.
            if (MyContent != null)
            {
                MyContent.UndoEdit(change.XmlBefore);
            }
        }
        /// <summary>
        /// perform redo of a value change on the inner command
        /// </summary>
        /// <param name="change">value change</param>
        public void RedoValueChange(ValueChange change)
        {
            // Without content the redo is ignored; otherwise the inner control applies the XML
            // snapshot taken after the edit.
            if (MyContent != null)
            {
                MyContent.RedoEdit(change.XmlAfter);
            }
        }
        /// <summary>
        /// simulate selection up to this command
        /// </summary>
        private void RequestSelectUpTo()
        {
            // Like the other Request methods, this only raises the event with Number; the holder
            // does not change its own selection here, leaving IsSelected to be set from outside.
            if (SelectUpToRequest != null)
            {
                SelectUpToRequest(Number);
            }
        }
        /// <summary>
        /// simulate adding this command to multiple selection
        /// </summary>
        private void RequestAddSelection()
        {
            if (AddSelectionRequest != null)
            {
                AddSelectionRequest(Number);
            }
        }
        /// <summary>
        /// simulate removing this command from multiple selection
        /// </summary>
        private void RequestRemoveSelection()
        {
            if (RemoveSelectionRequest != null)
            {
                RemoveSelectionRequest(Number);
            }
        }

        /// <summary>
        /// request selection of this command (i.e. all others are deselected)
        /// </summary>
        private void RequestSelection()
        {
            if (SelectionRequested != null)
            {
                SelectionRequested(Number);
            }
        }

        /// <summary>
        /// request deselection of this command
        /// </summary>
        private void RequestDeselection()
        {
            if (DeselectionRequested != null)
            {
                DeselectionRequested(Number);
            }
        }
        /// <summary>
        /// request deletion of this command
        /// </summary>
        private void RequestDeletion()
        {
            // Deletion is only requested; the holder keeps its content until a listener acts on
            // the number.
            if (DeletionRequested != null)
            {
                DeletionRequested(Number);
            }
        }

        /// <summary>
        /// request moving this command up
        /// </summary>
        private void RequestMoveUp()
        {
            // Selects this command before asking to move it, so listeners receive
            // SelectionRequested and then MoveUpRequested, both with the same Number.
            RequestSelection();
            if (MoveUpRequested != null)
            {
                MoveUpRequested(Number);
            }
        }
        /// <summary>
        /// request moving this command down
        /// </summary>
        private void RequestMoveDown()
        {
            // Same order as RequestMoveUp: first request selection, then request the move down.
            RequestSelection();
            if (MoveDownRequested != null)
            {
                MoveDownRequested(Number);
            }
        }

        /// <summary>
        /// the text displayed in the caption bar of the container control (should be obsolete)
        /// </summary>
        public string Text
        {
            // This is the caption title set by FromCommand; it is separate from MyDetailsLabel,
            // which shows the content's Caption.
            get { return MyCaption.Text; }
            set { MyCaption.Text = value; }
        }

        /// <summary>
        /// try setting focus to (the first) Command's edit control.
        /// </summary>
        public void SetCommandFocus()
        {
            // Focus goes to the expand button in the caption, not into the content;
            // ToggleSelection_Executed uses this to pull focus out of the editor without
            // deselecting.
            MyExpandButton.Focus();
        }

        private void MyExpandButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles expansion and, if the command is not selected yet, requests selection; an
            // already selected command stays selected.
            IsExpanded = !IsExpanded;
            if (!IsSelected)
            {
                RequestSelection();
            }
        }

        private void MyCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Deletion is only requested; the ContainedCtrl setter disables this button when
            // AllowDelete is false.
            RequestDeletion();
        }

        private void MyUpButton_Click(object sender, RoutedEventArgs e)
        {
            // Goes through RequestMoveUp, so a selection request is raised before the move
            // request.
            RequestMoveUp();
        }

        private void MyDownButton_Click(object sender, RoutedEventArgs e)
        {
            RequestMoveDown();
        }

        /// <summary>
        /// Create an appropriate CommandCtrlHolder for a given DravaLix command and set its Number
        /// </summary>
        /// <param name="command">The command, i.e. database entry to show</param>
        /// <param name="requestRobotHardwareHandler">Delegate for requesting pur robots hardware commands (digital io, grippers, cameras)</param>
        /// <param name="requestRobotMasterHandler">Delegate for requesting pur robots motion commands (touch up)</param>
        /// <returns>resulting control</returns>
        public static CommandCtrlHolder FromCommand(
            Programs.Command command,
            CommandCtrl.RequestRobotHardwareHandler requestRobotHardwareHandler,
            CommandCtrl.RequestRobotMasterHandler requestRobotMasterHandler)
        {
            // The constructor leaves the new holder collapsed, unselected and at level 0.
            CommandCtrlHolder Result = new CommandCtrlHolder();
            // Type tests run in order and the first match wins, so if a command type derives from
            // another listed earlier, the earlier branch takes it. Action, Circ, External Motion
            // and Sensor get an EmptyCommandCtrl with only a caption title; the other listed types
            // get their own editor control.
            if (command is Programs.CommandAction)
            {
                Result.ContainedCtrl = new EmptyCommandCtrl(command, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Action";
            }
            else if (command is Programs.CommandPause)
            {
                Result.ContainedCtrl = new CommandCtrl_Pause(command as Programs.CommandPause, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Pause";
            }
            else if (command is Programs.CommandStop)
            {
                Result.ContainedCtrl = new CommandCtrl_Stop(command as Programs.CommandStop, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Stop";
            }
            else if (command is Programs.CommandCirc)
            {
                Result.ContainedCtrl = new EmptyCommandCtrl(command, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Circ";
            }
            else if (command is Programs.CommandCircular)
            {
                Result.ContainedCtrl = new CommandCtrl_Circular(command as Programs.CommandCircular, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Circular";
            }
            else if (command is Programs.CommandComment)
            {
                Result.ContainedCtrl = new CommandCtrl_Comment(command as Programs.CommandComment, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Comment";
            }
            else if (command is Programs.CommandCamera)
            {
                Result.ContainedCtrl = new CommandCtrl_Camera(command as Programs.CommandCamera, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Camera";
            }
            else if (command is Programs.CommandDIO)
            {
                Result.ContainedCtrl = new CommandCtrl_DIO(command as Programs.CommandDIO, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Digital Output";
            }
            else if (command is Programs.CommandExternalMotion)
            {
                Result.ContainedCtrl = new EmptyCommandCtrl(command, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "External Motion";
            }
            else if (command is Programs.CommandGripper)
            {
                Result.ContainedCtrl = new CommandCtrl_Gripper(command as Programs.CommandGripper, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Gripper";
            }
            else if (command is Programs.CommandIf)
            {
                Result.ContainedCtrl = new CommandCtrl_If(command as Programs.CommandIf, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "If";
            }
            else if (command is Programs.CommandJoint)
            {
                Result.ContainedCtrl = new CommandCtrl_Joint(command as Programs.CommandJoint, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Joint";
            }
            else if (command is Programs.CommandLinear)
            {
                Result.ContainedCtrl = new CommandCtrl_Linear(command as Programs.CommandLinear, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Linear";
            }
            else if (command is Programs.CommandLoop)
            {
                Result.ContainedCtrl = new CommandCtrl_Loop(command as Programs.CommandLoop, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Loop";
            }
            else if (command is Programs.CommandMathFunction)
            {
                Result.ContainedCtrl = new CommandCtrl_MathFunction(command as Programs.CommandMathFunction, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Math";
            }
            else if (command is Programs.CommandMatrix)
            {
                Result.ContainedCtrl = new CommandCtrl_Matrix(command as Programs.CommandMatrix, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Matrix";
            }
            else if (command is Programs.CommandMatrixDefinition)
            {
                Result.ContainedCtrl = new CommandCtrl_MatrixDefinition(command as Programs.CommandMatrixDefinition, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Matrix Definition";
            }
            else if (command is Programs.CommandMatrixQuery)
            {
                Result.ContainedCtrl = new CommandCtrl_MatrixQuery(command as Programs.CommandMatrixQuery, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Matrix Query";
            }
            else if (command is Programs.CommandPlugin)
            {
                Result.ContainedCtrl = new CommandCtrl_Plugin(command as Programs.CommandPlugin, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Plugin";
            }
            else if (command is Programs.CommandRelative)
            {
                Result.ContainedCtrl = new CommandCtrl_Relative(command as Programs.CommandRelative, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Relative";
            }
            else if (command is Programs.CommandSensor)
            {
                Result.ContainedCtrl = new EmptyCommandCtrl(command, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Sensor";
            }
            else if (command is Programs.CommandSetVelocity)
            {
                Result.ContainedCtrl = new CommandCtrl_SetVelocity(command as Programs.CommandSetVelocity, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Set Velocity";
            }
            else if (command is Programs.CommandStoreData)
            {
                Result.ContainedCtrl = new CommandCtrl_StoreData(command as Programs.CommandStoreData, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Store";
            }
            else if (command is Programs.CommandSub)
            {
                Result.ContainedCtrl = new CommandCtrl_Sub(command as Programs.CommandSub, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Sub";
            }
            else if (command is Programs.CommandWait)
            {
                Result.ContainedCtrl = new CommandCtrl_Wait(command as Programs.CommandWait, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Wait";
            }
            else if (command is Programs.FakeCommandElse)
            {
                Result.ContainedCtrl = new CommandCtrl_Else(command as Programs.FakeCommandElse, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Else";
            }
            else if (command is Programs.FakeCommandStart)
            {
                Result.ContainedCtrl = new CommandCtrl_Start(command as Programs.FakeCommandStart, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Start";
            }
            else if (command is Programs.FakeCommandEndIf)
            {
                Result.ContainedCtrl = new CommandCtrl_EndIf(command as Programs.FakeCommandEndIf, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "EndIf";
            }
            else if (command is Programs.FakeCommandEndLoop)
            {
                Result.ContainedCtrl = new CommandCtrl_EndLoop(command as Programs.FakeCommandEndLoop, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "EndLoop";
            }
            else if (command is Programs.FakeCommandMatrixEnd)
            {
                Result.ContainedCtrl = new CommandCtrl_EndMatrix(command as Programs.FakeCommandMatrixEnd, requestRobotHardwareHandler, requestRobotMasterHandler);
                Result.Text = "Matrix End";
            }
            else
            {
                // Unmatched command types also get an EmptyCommandCtrl, but no Text is set, so the
                // caption keeps the text defined in the XAML.
                Result.ContainedCtrl = new EmptyCommandCtrl(command, requestRobotHardwareHandler, requestRobotMasterHandler);
            }
            // Number is still at its initial 0 here; assigning it afterwards updates the label and
            // forwards the value to the command's cmdNr.
            return Result;
        }

        private void ToggleExpansion_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Same behaviour as MyExpandButton_Click: toggle expansion and, if needed, request
            // selection.
            IsExpanded = !IsExpanded;
            if (!IsSelected)
            {
                RequestSelection();
            }
        }
        /// <summary>
        /// Static routed UI command named ToggleExpansion, owned by this type;
        /// ToggleExpansion_Executed has the matching handler signature.
        /// </summary>
        public static readonly RoutedUICommand ToggleExpansion =
            new RoutedUICommand("ToggleExpansion", "ToggleExpansion", typeof(CommandCtrlHolder));
        /// <summary>
        /// Static routed UI command named ToggleSelection, owned by this type;
        /// ToggleSelection_Executed has the matching handler signature.
        /// </summary>
        public static readonly RoutedUICommand ToggleSelection =
            new RoutedUICommand("ToggleSelection", "ToggleSelection", typeof(CommandCtrlHolder));
        private void ToggleSelection_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Compares the modifiers with Control by equality, so Ctrl+Shift fails this test and
            // falls through to the Shift branch as a range selection. With Control alone, the
            // command toggles its membership in a multiple selection.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (IsSelected)
                {
                    RequestRemoveSelection();
                }
                else
                {
                    RequestAddSelection();
                }
            }
            else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                // Either Shift key asks for a range selection that ends at this Number.
                RequestSelectUpTo();
            }
            else if (IsSelected)
            {
                // A selected, expanded command whose editor has keyboard focus is not deselected;
                // focus moves to the caption's expand button instead, so a second activation then
                // deselects it.
                if (IsExpanded && ContainedCtrl != null && ContainedCtrl.IsKeyboardFocusWithin)
                {
                    SetCommandFocus();
                }
                else
                {
                    RequestDeselection();
                }
            }
            else
            {
                // A plain activation on an unselected command requests single selection.
                RequestSelection();
            }
        }

        private void MyCaptionPanel_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The menu state is rebuilt from the current state each time it opens: the move
            // entries mirror the arrow buttons, and the Select and Expand headers are loaded as
            // localised strings for the opposite of the current state.
            Menu_MoveUp.IsEnabled = AllowUp;
            Menu_MoveDown.IsEnabled = AllowDown;
            if (IsSelected)
            {
                Menu_Select.Header = App.LoadString("CommandCtrlHolder_Deselect");
            }
            else
            {
                Menu_Select.Header = App.LoadString("CommandCtrlHolder_Select");
            }
            if (IsExpanded)
            {
                Menu_Expand.Header = App.LoadString("CommandCtrlHolder_Collapse");
            }
            else
            {
                Menu_Expand.Header = App.LoadString("CommandCtrlHolder_Expand");
            }
            // Remove follows the same AllowDelete rule as the close button.
            Menu_Remove.IsEnabled = AllowDelete;

            // Touch Up is enabled only when the content reports CanTouchUp.
            Menu_TouchUp.IsEnabled = ContainedCtrl.CanTouchUp;
            bool allowStartHere = true;
            // Start Here is disabled for loop, if, else, end if, matrix end and end loop commands,
            // and also when the control has no Content or the contained command is null.
            if (Content != null && ContainedCtrl.GenericCommand != null)
            {
                if (ContainedCtrl.GenericCommand is Programs.CommandLoop ||
                    ContainedCtrl.GenericCommand is Programs.CommandIf ||
                    ContainedCtrl.GenericCommand is Programs.FakeCommandElse ||
                    ContainedCtrl.GenericCommand is Programs.FakeCommandEndIf ||
                    ContainedCtrl.GenericCommand is Programs.FakeCommandMatrixEnd ||
                    ContainedCtrl.GenericCommand is Programs.FakeCommandEndLoop)
                {
                    allowStartHere = false;
                }
            }
            else
            {
                allowStartHere = false;
            }
            Menu_StartHere.IsEnabled = allowStartHere;

            // The menu is opened explicitly, after its entries have been configured.
            Menu.IsOpen = true;
        }

        private void Menu_MoveUp_Click(object sender, RoutedEventArgs e)
        {
            // Same path as the up button: request selection, then request the move.
            RequestMoveUp();
        }

        private void Menu_MoveDown_Click(object sender, RoutedEventArgs e)
        {
            // Same path as the down button: request selection, then request the move.
            RequestMoveDown();
        }

        private void Menu_Select_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the local flag directly without raising SelectionRequested or
            // DeselectionRequested, unlike the caption click and keyboard paths.
            IsSelected = !IsSelected;
        }

        private void Menu_Expand_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the expand button and ToggleExpansion, this does not request selection.
            IsExpanded = !IsExpanded;
        }

        private void Menu_Remove_Click(object sender, RoutedEventArgs e)
        {
            // Same as the close button; the entry is disabled when AllowDelete is false.
            RequestDeletion();
        }

        private void Menu_StartHere_Click(object sender, RoutedEventArgs e)
        {
            // Raises SetStartRequest with this command's Number.
            SetStart();
        }
        private void Menu_TouchUp_Click(object sender, RoutedEventArgs e)
        {
            // Delegates to the content; the entry was enabled only if CanTouchUp was true when the
            // menu opened.
            ContainedCtrl.TouchUpCommand();
        }
    }
}
