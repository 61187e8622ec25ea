/*
 * Hosts a tabbed editor for robot programs. Each tab in MyTabControl is a ProgramTabItem, and the
 * commands declared here act on the currently selected tab. Saving writes a tab to a file and then
 * raises SyncCallbackEvent with the written paths. A tab's start request is passed out through
 * SetCmdCallbackEvent, and a tab's cut request is broadcast back to every open tab. The insert
 * handlers build a new program command, often seeded from the robot pose read through Blackboard,
 * and insert it at the tab's CurrentCommand. Arrow and Delete keys are intercepted in
 * PreviewKeyDown to move or extend the command selection unless focus sits in an editing control,
 * and closing the window only hides it after offering to save modified tabs.
 */
using Programs;
using DravaLix.Properties;
using DataTypes;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DravaLix.PkgTextEdit
{   
    public partial class ProgramEditor : NoMinimizeRibbonWindow
    {        
        /// <summary>
        /// The command text and its name both come from App.LoadString with the same key, a pattern
        /// every command below repeats. The Up gesture has no modifier, which is the same key that
        /// ProcessKeys handles directly in the preview phase, where a consumed key is marked
        /// handled.
        /// </summary>
        public static readonly RoutedUICommand Selection_Up = new RoutedUICommand(App.LoadString("Selection_Up"), App.LoadString("Selection_Up"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.Up) });

        /// <summary>
        /// Down counterpart of Selection_Up; its plain Down gesture overlaps with ProcessKeys in
        /// the same way.
        /// </summary>
        public static readonly RoutedUICommand Selection_Down = new RoutedUICommand(App.LoadString("Selection_Down"), App.LoadString("Selection_Down"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.Down) });


        /// <summary>
        /// KeyGesture matches the exact modifier set, so Ctrl+Alt+Shift+S, Ctrl+Shift+S and Ctrl+S
        /// stay three distinct gestures for save all, save as and save.
        /// </summary>
        public static readonly RoutedUICommand File_SaveAll = new RoutedUICommand(App.LoadString("File_SaveAll"), App.LoadString("File_SaveAll"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift) });

        public static readonly RoutedUICommand File_SaveAs = new RoutedUICommand(App.LoadString("File_SaveAs"), App.LoadString("File_SaveAs"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift) });

        public static readonly RoutedUICommand File_Save = new RoutedUICommand(App.LoadString("File_Save"), App.LoadString("File_Save"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.S, ModifierKeys.Control) });        
        
        /// <summary>
        /// Ctrl+O; the handler restricts the chosen file to the Programs folder through Dlg_FileOk.
        /// </summary>
        public static readonly RoutedUICommand File_Open = new RoutedUICommand(App.LoadString("File_Open"), App.LoadString("File_Open"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.O, ModifierKeys.Control) });
        
        /// <summary>
        /// Ctrl+N adds an empty, unmodified tab.
        /// </summary>
        public static readonly RoutedUICommand File_New = new RoutedUICommand(App.LoadString("File_New"), App.LoadString("File_New"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.N, ModifierKeys.Control) });
        
        /// <summary>
        /// Ctrl+W closes only the selected tab, after offering to save it if it is modified.
        /// </summary>
        public static readonly RoutedUICommand File_Close = new RoutedUICommand(App.LoadString("File_Close"), App.LoadString("File_Close"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.W, ModifierKeys.Control) });
        
        /// <summary>
        /// Undo and redo are delegated to the selected tab, which also decides through CanUndo and
        /// CanRedo whether they are enabled.
        /// </summary>
        public static readonly RoutedUICommand Edit_Undo = new RoutedUICommand(App.LoadString("Edit_Undo"), App.LoadString("Edit_Undo"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.Z, ModifierKeys.Control) });
        
        public static readonly RoutedUICommand Edit_Redo = new RoutedUICommand(App.LoadString("Edit_Redo"), App.LoadString("Edit_Redo"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.Y, ModifierKeys.Control) });
        
        /// <summary>
        /// Cut and copy act on the list of selected command numbers that the selected tab returns
        /// from ComputeSelection, not on text.
        /// </summary>
        public static readonly RoutedUICommand Edit_Cut = new RoutedUICommand(App.LoadString("Edit_Cut"), App.LoadString("Edit_Cut"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.X, ModifierKeys.Control) });
        
        public static readonly RoutedUICommand Edit_Copy = new RoutedUICommand(App.LoadString("Edit_Copy"), App.LoadString("Edit_Copy"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.C, ModifierKeys.Control) });
        
        public static readonly RoutedUICommand Edit_Paste = new RoutedUICommand(App.LoadString("Edit_Paste"), App.LoadString("Edit_Paste"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.V, ModifierKeys.Control) });
        
        /// <summary>
        /// Ctrl+T asks the control of the selected command to touch up that command; the command is
        /// enabled only when that control reports CanTouchUp.
        /// </summary>
        public static readonly RoutedUICommand Edit_TouchUp = new RoutedUICommand(App.LoadString("Edit_TouchUp"), App.LoadString("Edit_TouchUp"), typeof(ProgramEditor), new InputGestureCollection() { new KeyGesture(Key.T, ModifierKeys.Control) });
        
        /// <summary>
        /// From here on, the insert commands carry no key gesture; each has an Executed handler
        /// that builds a default command and inserts it at the selected tab's CurrentCommand.
        /// </summary>
        public static readonly RoutedUICommand Command_Comment = new RoutedUICommand(App.LoadString("Command_Comment"), App.LoadString("Command_Comment"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Camera = new RoutedUICommand(App.LoadString("Command_Camera"), App.LoadString("Command_Camera"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Stop = new RoutedUICommand(App.LoadString("Command_Stop"), App.LoadString("Command_Stop"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Pause = new RoutedUICommand(App.LoadString("Command_Pause"), App.LoadString("Command_Pause"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_DIO = new RoutedUICommand(App.LoadString("Command_DIO"), App.LoadString("Command_DIO"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Gripper = new RoutedUICommand(App.LoadString("Command_Gripper"), App.LoadString("Command_Gripper"), typeof(ProgramEditor));
        
        /// <summary>
        /// The if command is inserted together with its else and end-if markers.
        /// </summary>
        public static readonly RoutedUICommand Command_IfThenElse = new RoutedUICommand(App.LoadString("Command_IfThenElse"), App.LoadString("Command_IfThenElse"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Joint = new RoutedUICommand(App.LoadString("Command_Joint"), App.LoadString("Command_Joint"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Linear = new RoutedUICommand(App.LoadString("Command_Linear"), App.LoadString("Command_Linear"), typeof(ProgramEditor));
        
        /// <summary>
        /// Both loop commands insert a loop together with its end marker and differ only in opMode.
        /// </summary>
        public static readonly RoutedUICommand Command_Loop_Counter = new RoutedUICommand(App.LoadString("Command_Loop_Counter"), App.LoadString("Command_Loop_Counter"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Loop_Condition = new RoutedUICommand(App.LoadString("Command_Loop_Condition"), App.LoadString("Command_Loop_Condition"), typeof(ProgramEditor));
        
        /// <summary>
        /// The math commands share one command type and differ only in the function string and the
        /// default second operand.
        /// </summary>
        public static readonly RoutedUICommand Command_MathFunction_Set = new RoutedUICommand(App.LoadString("Command_MathFunction_Set"), App.LoadString("Command_MathFunction_Set"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_MathFunction_Add = new RoutedUICommand(App.LoadString("Command_MathFunction_Add"), App.LoadString("Command_MathFunction_Add"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_MathFunction_Subtract = new RoutedUICommand(App.LoadString("Command_MathFunction_Subtract"), App.LoadString("Command_MathFunction_Subtract"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_MathFunction_Multiply = new RoutedUICommand(App.LoadString("Command_MathFunction_Multiply"), App.LoadString("Command_MathFunction_Multiply"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_MathFunction_Divide = new RoutedUICommand(App.LoadString("Command_MathFunction_Divide"), App.LoadString("Command_MathFunction_Divide"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_MathFunction_Modulus = new RoutedUICommand(App.LoadString("Command_MathFunction_Modulus"), App.LoadString("Command_MathFunction_Modulus"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Plugin_TargetPosition = new RoutedUICommand(App.LoadString("Command_Plugin_TargetPosition"), App.LoadString("Command_Plugin_TargetPosition"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Plugin_DataExchange = new RoutedUICommand(App.LoadString("Command_Plugin_DataExchange"), App.LoadString("Command_Plugin_DataExchange"), typeof(ProgramEditor));
        
        /// <summary>
        /// The three relative commands build the same CommandRelative and differ in motion type and
        /// in which velocity preset they start from.
        /// </summary>
        public static readonly RoutedUICommand Command_Relative_Joint = new RoutedUICommand(App.LoadString("Command_Relative_Joint"), App.LoadString("Command_Relative_Joint"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Relative_Cart = new RoutedUICommand(App.LoadString("Command_Relative_Cart"), App.LoadString("Command_Relative_Cart"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Relative_Tool = new RoutedUICommand(App.LoadString("Command_Relative_Tool"), App.LoadString("Command_Relative_Tool"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Store_Position = new RoutedUICommand(App.LoadString("Command_Store_Position"), App.LoadString("Command_Store_Position"), typeof(ProgramEditor));
        
        public static readonly RoutedUICommand Command_Store_Number = new RoutedUICommand(App.LoadString("Command_Store_Number"), App.LoadString("Command_Store_Number"), typeof(ProgramEditor));

        public static readonly RoutedUICommand Command_Sub = new RoutedUICommand(App.LoadString("Command_Sub"), App.LoadString("Command_Sub"), typeof(ProgramEditor));

        public static readonly RoutedUICommand Command_Wait_Timeout = new RoutedUICommand(App.LoadString("Command_Wait_Timeout"), App.LoadString("Command_Wait_Timeout"), typeof(ProgramEditor));

        public static readonly RoutedUICommand Command_Wait_Condition = new RoutedUICommand(App.LoadString("Command_Wait_Condition"), App.LoadString("Command_Wait_Condition"), typeof(ProgramEditor));

        /// <summary>
        /// Variable motions set coordSource to "Variable" and name the position variable myPosVar
        /// instead of using the captured pose as their target.
        /// </summary>
        public static readonly RoutedUICommand Command_VariableMotion_Linear = new RoutedUICommand(App.LoadString("Command_VariableMotion_Linear"), App.LoadString("Command_VariableMotion_Linear"), typeof(ProgramEditor));

        public static readonly RoutedUICommand Command_VariableMotion_Joint = new RoutedUICommand(App.LoadString("Command_VariableMotion_Joint"), App.LoadString("Command_VariableMotion_Joint"), typeof(ProgramEditor));

        /// <summary>
        /// Inserts a matrix command together with its end marker.
        /// </summary>
        public static readonly RoutedUICommand Command_Matrix = new RoutedUICommand(App.LoadString("Command_Matrix"), App.LoadString("Command_Matrix"), typeof(ProgramEditor));


        /// <summary>
        /// Subscribers receive the list of paths written by one save action; for save all this can
        /// be several names, or none if every dialog was cancelled.
        /// </summary>
        public delegate void SyncCallback(IEnumerable<string> fn);
        public event SyncCallback SyncCallbackEvent;
        /// <summary>
        /// Raises SyncCallbackEvent only when something is subscribed; with no subscriber the saved
        /// names are simply dropped.
        /// </summary>
        private void Sync(IEnumerable<string> fn)
        {
            if (SyncCallbackEvent != null)
                SyncCallbackEvent(fn);
        }

        /// <summary>
        /// Receives the file name of a tab and a command number, forwarded from a tab's start
        /// request.
        /// </summary>
        public delegate void SetCommandCallback(string fileName, int nr);
        public event SetCommandCallback SetCmdCallbackEvent;
        /// <summary>
        /// Converts the tab's uint command number to the int of the event signature; in an
        /// unchecked context a value above int.MaxValue would arrive negative. Nothing is raised
        /// without subscribers.
        /// </summary>
        private void SetCommand(string fileName, uint nr)
        {
            if (SetCmdCallbackEvent != null)
                SetCmdCallbackEvent(fileName, (int)nr);
        }

        /// <summary>
        /// Hooks Loaded so the first tab is created once the window is loaded. It also subscribes
        /// to Blackboard's LocalFileChanged so that files changed elsewhere can be reloaded into
        /// open tabs.
        /// </summary>
        public ProgramEditor()
        {
            InitializeComponent();

            Loaded += new RoutedEventHandler(ProgramEditor_Loaded);

            Blackboard.Instance.LocalFileChanged += new FileChangedHandler(this.OnFileChanged);
        }


        /// <summary>
        /// Ensures at least one tab once loaded: when the tab control is empty, a blank tab is
        /// added, wired for cut and start requests, and selected. Tabs already present are left
        /// untouched.
        /// </summary>
        void ProgramEditor_Loaded(object sender, RoutedEventArgs e)
        {
            if (MyTabControl.Items.Count == 0)
            {
                ProgramTabItem newTabItem = new ProgramTabItem();
                MyTabControl.Items.Add(newTabItem);
                newTabItem.RequestCut += new RequestCutHandler(TabItem_RequestCut);
                newTabItem.SetStartRequest += new RequestSetStartHandler(TabItem_SetStartRequest);
                MyTabControl.SelectedItem = newTabItem;
                // Cleared after the tab is added and selected, so the blank tab starts unmodified
                // whatever those steps did to the flag.
                newTabItem.IsModified = false;
            }
            // Forces an immediate layout pass rather than waiting for the dispatcher to schedule
            // one.
            UpdateLayout();
        }

        /// <summary>
        /// Marks command cmdNr as active in each tab whose FileName equals fileName and clears the
        /// active mark in every other tab. The comparison is plain, case-sensitive string equality,
        /// so the path must be spelled exactly as the tab stores it. A different letter case or a
        /// relative form matches no tab, and then every tab loses its mark.
        /// </summary>
        public void SetCurrentCommand(string fileName, int cmdNr)
        {
            foreach (ProgramTabItem tabItem in MyTabControl.Items)
            {
                if (tabItem.FileName == fileName)
                    tabItem.SetActiveCommand((uint)cmdNr);
                else
                    tabItem.SetNoActiveCommand();
            }
        }

        /// <summary>
        /// Never lets the window close: after the base handler runs, Cancel is forced to true and
        /// the editor is hidden instead. Each modified tab is selected in turn and the user is
        /// asked whether to save it; answering No discards its changes. Every tab is then unwired
        /// from its cut and start handlers and the tab list is emptied.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Set after base.OnClosing, which raises the Closing event, so it overrides whatever
            // any Closing handler decided.
            e.Cancel = true;
            for (int i = 0; i < MyTabControl.Items.Count; ++i)
            {
                ProgramTabItem tabItem = MyTabControl.Items[i] as ProgramTabItem;

                if (tabItem.IsModified)
                {
                    // make current and bring window to front
                    MyTabControl.SelectedItem = MyTabControl.Items[i];
                    this.BringIntoView();

                    if (MessageBox.Show(Window.GetWindow(this), App.LoadString("OverwriteProgramPrompt"), App.LoadString("OverwriteProgramMsgBoxTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                    {
                        // File_Save_Executed works on MyTabControl.SelectedItem, which is why this
                        // tab was selected first. The null e is only handed on to
                        // File_SaveAs_Executed, which does not read it. An untitled tab opens the
                        // save dialog, and cancelling that dialog leaves the tab unsaved.
                        File_Save_Executed(this, null);
                    }
                }
                // Removing with a new delegate instance works because delegates compare equal by
                // target and method, so this detaches the handler added when the tab was created.
                tabItem.RequestCut -= new RequestCutHandler(TabItem_RequestCut);
                tabItem.SetStartRequest -= new RequestSetStartHandler(TabItem_SetStartRequest);
            }
            // Hides rather than closes, then hands activation back to the owner window.
            Hide();
            Owner.Activate();
            // Clearing happens after hiding; ProgramEditor_Loaded only creates a blank tab when
            // this collection is empty.
            MyTabControl.Items.Clear();
        }

        /// <summary>
        /// Opens fn in a tab, or reloads it if it is already open. The path is first made absolute
        /// with Path.GetFullPath, relative to the process's current directory, and a tab is reused
        /// only when its FileName equals that full form. For example, "Programs\a.xml" with current
        /// directory "X:\data" looks for "X:\data\Programs\a.xml".
        /// </summary>
        public void FileRead(string fn)
        {
            fn = Path.GetFullPath(fn);
            foreach (ProgramTabItem tabItem in MyTabControl.Items)
            {
                if (tabItem.FileName == fn)
                {
                    // An existing tab is emptied and reloaded in place, so any edits not yet saved
                    // in it are lost; the result of LoadFromFile is not checked on this path.
                    tabItem.Clear();
                    tabItem.LoadFromFile(fn);
                    MyTabControl.SelectedItem = tabItem;
                    return;
                }
            }

            // For a new tab, the status handler is attached before loading so that messages raised
            // while the file loads already reach the status bar.
            ProgramTabItem newTabItem = new ProgramTabItem();
            newTabItem.RequestToolStripUpdate += new ProgramTabItem.RequestToolStripUpdateHandler(TabItem_RequestToolStripUpdate);
            // Only a successful load gets the cut and start handlers and a place in the tab
            // control; on failure the tab is never shown.
            if (newTabItem.LoadFromFile(fn))
            {
                newTabItem.RequestCut += new RequestCutHandler(TabItem_RequestCut);
                newTabItem.SetStartRequest += new RequestSetStartHandler(TabItem_SetStartRequest);
                MyTabControl.Items.Add(newTabItem);
                MyTabControl.SelectedItem = newTabItem;
            }
            else
            {
                // Detaches the status handler so the failed tab keeps no link back to this window.
                newTabItem.RequestToolStripUpdate -= new ProgramTabItem.RequestToolStripUpdateHandler(TabItem_RequestToolStripUpdate);
            }
        }

        /// <summary>
        /// Writes to StatusBarText and must therefore run on the window's dispatcher thread.
        /// </summary>
        private void InvokeSetStatus(string msg)
        {
            StatusBarText.Text = msg;
        }

        delegate void StatusInvoker(string msg);
        /// <summary>
        /// Lets tabs report status from any thread. Calls from other threads are queued with
        /// BeginInvoke, so the call returns before the text changes; calls on the UI thread update
        /// the text at once.
        /// </summary>
        private void SetStatus(string msg)
        {
            if (!Dispatcher.CheckAccess())
            {// CheckAccess compares the thread of the caller with the thread of the dispatcher.
                StatusInvoker d = new StatusInvoker(InvokeSetStatus);
                Dispatcher.BeginInvoke(d, new object[] { msg });
            }
            else
            {
                InvokeSetStatus(msg);
            }
        }

        /// <summary>
        /// Handler for a tab's RequestToolStripUpdate; it is attached only to tabs opened through
        /// FileRead.
        /// </summary>
        private void TabItem_RequestToolStripUpdate(string message)
        {
            SetStatus(message);
        }

        /// <summary>
        /// Passes a tab's start request on through SetCommand, which raises SetCmdCallbackEvent.
        /// </summary>
        private void TabItem_SetStartRequest(string fileName, uint number)
        {
            SetCommand(fileName, number);
        }

        /// <summary>
        /// The tab that requested the cut is also in MyTabControl.Items, so it receives its own
        /// request here together with all others; numbers and id are passed unchanged to each tab.
        /// </summary>
        private void TabItem_RequestCut(IEnumerable<uint> numbers, Guid id)
        {
            foreach (ProgramTabItem tabItem in MyTabControl.Items)
            { // tabbed Programeditor: notify all tabitems of a pending command removal since the num values (index) of the commands have changed!
                tabItem.Cut(numbers, id);
            }
        }

        #region menu commands
        /// <summary>
        /// Saves every tab in order. Tabs with a file name are written back in place. Untitled tabs
        /// are selected one by one and a save dialog is shown for each, limited to the Programs
        /// folder by Dlg_FileOk; cancelling a dialog skips that tab. Only the paths actually
        /// written are collected, and Sync is raised once at the end even if the list is empty.
        /// </summary>
        private void File_SaveAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            List<string> fileNames = new List<string>();
            for (int i = 0; i < MyTabControl.Items.Count; ++i)
            {
                ProgramTabItem tabItem = MyTabControl.Items[i] as ProgramTabItem;
                if (tabItem.FileName == null)
                {
                    MyTabControl.SelectedItem = tabItem;

                    Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                    dlg.Filter = App.LoadString("ProgramFilesFilter");
                    dlg.DefaultExt = "*.xml";
                    dlg.AddExtension = true;
                    dlg.CreatePrompt = false;
                    dlg.OverwritePrompt = true;
                    // Inside this branch FileName is null, so the dialog always starts with an
                    // empty name.
                    dlg.FileName = tabItem.FileName != null ? tabItem.FileName : "";
                    // The FileOk check is attached for this dialog only and removed again below,
                    // whether or not the user confirmed.
                    dlg.FileOk += Dlg_FileOk;
                    // Starts in DataDirectory\Programs, the same folder that Dlg_FileOk requires
                    // the chosen file to lie in.
                    dlg.InitialDirectory = Path.Combine(Blackboard.Instance.DataDirectory, "Programs");
                    if (dlg.ShowDialog() == true)
                    {
                        tabItem.SaveToFile(dlg.FileName);
                        fileNames.Add(dlg.FileName);
                    }
                    dlg.FileOk -= Dlg_FileOk;
                }
                else
                {
                    tabItem.SaveToFile(tabItem.FileName);
                    fileNames.Add(tabItem.FileName);
                }
            }
            Sync(fileNames);
        }

        /// <summary>
        /// Enabled whenever any tab exists, even if none is modified.
        /// </summary>
        private void File_SaveAll_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = MyTabControl.Items.Count > 0;
        }


        /// <summary>
        /// Asks for a new path for the selected tab and writes the tab there. The dialog is
        /// pre-filled with the tab's current file name and folder, or with an empty name in the
        /// Programs folder for an untitled tab. The tab is dereferenced without a null check, so
        /// this relies on File_SaveAs_CanExecute keeping the command disabled when no tab is
        /// selected.
        /// </summary>
        private void File_SaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;

            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = App.LoadString("ProgramFilesFilter");
            dlg.DefaultExt = "*.xml";
            dlg.AddExtension = true;
            dlg.CreatePrompt = false;
            dlg.OverwritePrompt = true;
            // Only the name part goes into FileName; the folder is supplied through
            // InitialDirectory below.
            dlg.FileName = tabItem.FileName != null ? Path.GetFileName(tabItem.FileName) : "";
            dlg.FileOk += Dlg_FileOk;
            dlg.InitialDirectory = (tabItem.FileName != null ? Path.GetDirectoryName(tabItem.FileName) : Path.Combine(Blackboard.Instance.DataDirectory, "Programs"));
            // ShowDialog returns a nullable bool; only true means confirmed and leads to the save
            // and the Sync call, while false or null writes nothing.
            if (dlg.ShowDialog() == true)
            {
                tabItem.SaveToFile(dlg.FileName);
                Sync(new string[] { dlg.FileName });
            }
            dlg.FileOk -= Dlg_FileOk;
        }

        /// <summary>
        /// Enabled only while a tab is selected, which the Executed handler relies on.
        /// </summary>
        private void File_SaveAs_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Writes the selected tab to its current path and raises Sync with that one path. An
        /// untitled tab is handed to File_SaveAs_Executed instead, which shows the dialog. Saving
        /// to an existing path does not pass through the Programs-folder check of Dlg_FileOk.
        /// </summary>
        private void File_Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if(tabItem.FileName==null)
            {
                File_SaveAs_Executed(sender, e);
            }
            else
            {
                tabItem.SaveToFile(tabItem.FileName);
                Sync(new string[] { tabItem.FileName });
            }
        }

        /// <summary>
        /// Enabled only while a tab is selected; File_Save_Executed dereferences the tab without a
        /// check.
        /// </summary>
        private void File_Save_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Adds a blank tab, wires its cut and start requests, selects it and marks it unmodified,
        /// the same steps ProgramEditor_Loaded takes for the first tab.
        /// </summary>
        private void File_New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem newTabItem = new ProgramTabItem();
            MyTabControl.Items.Add(newTabItem);
            newTabItem.RequestCut += new RequestCutHandler(TabItem_RequestCut);
            newTabItem.SetStartRequest += new RequestSetStartHandler(TabItem_SetStartRequest);
            MyTabControl.SelectedItem = newTabItem;
            newTabItem.IsModified = false;
        }

        /// <summary>
        /// Always enabled.
        /// </summary>
        private void File_New_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        
        /// <summary>
        /// Closes the selected tab. A modified tab first triggers a save prompt; Yes saves through
        /// File_Save_Executed, which may open a save dialog for an untitled tab. The tab is then
        /// unwired and removed whatever the answer, so answering No discards its changes.
        /// </summary>
        private void File_Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                if (tabItem.IsModified)
                {
                    if (MessageBox.Show(Window.GetWindow(this), App.LoadString("OverwriteCurrentProgramPrompt"), App.LoadString("OverwriteProgramMsgBoxTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                        == MessageBoxResult.Yes)
                    {
                        // The tab being closed is still the selected one here, so
                        // File_Save_Executed saves exactly this tab.
                        File_Save_Executed(this, e);
                    }
                }
                tabItem.RequestCut -= new RequestCutHandler(TabItem_RequestCut);
                tabItem.SetStartRequest -= new RequestSetStartHandler(TabItem_SetStartRequest);
                MyTabControl.Items.Remove(tabItem);
            }
        }

        /// <summary>
        /// Enabled only while a tab is selected.
        /// </summary>
        private void File_Close_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Shows an open dialog for a single existing program file in the Programs folder and loads
        /// the choice through FileRead, which reuses an already open tab for the same full path.
        /// </summary>
        private void File_Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = App.LoadString("ProgramFilesFilter");
            dlg.DefaultExt = "*.xml";
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.Multiselect = false;
            // ShowReadOnly only displays the read-only check box; its state is not read
            // afterwards.
            dlg.ShowReadOnly = true;
            dlg.InitialDirectory = Path.Combine(Blackboard.Instance.DataDirectory, "Programs");
            dlg.FileOk += Dlg_FileOk;
            if (dlg.ShowDialog() == true)
                FileRead(dlg.FileName);
            dlg.FileOk -= Dlg_FileOk;
        }

        /// <summary>
        /// FileOk handler shared by the open and save dialogs. It accepts the chosen file only if
        /// it lies inside DataDirectory\Programs or one of its subfolders. Otherwise it shows a
        /// message and sets Cancel, which keeps the dialog open for another choice.
        /// </summary>
        private void Dlg_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var dialog = sender as Microsoft.Win32.FileDialog;
            // The trailing separator matters because Uri.IsBaseOf treats a last segment without a
            // slash as a file name. With the base "X:/data/Programs", a file "X:/data/Other/a.xml"
            // would also count as inside; with "X:/data/Programs/", only paths below Programs do.
            Uri defaultDir = new Uri(Path.Combine(Blackboard.Instance.DataDirectory, "Programs") + Path.DirectorySeparatorChar);
            if (defaultDir.IsBaseOf(new Uri(dialog.FileName)))
                e.Cancel = false;
            else
            {
                // The message shows the folder as defaultDir.AbsolutePath, the URI path form with
                // forward slashes.
                MessageBox.Show(this, App.LoadString("ProgramEditorInvalidFolder", defaultDir.AbsolutePath), App.LoadString("ProgramEditorInvalidFolderMsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Hand);
                e.Cancel = true;
            }               
        }

        private void File_Open_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Undoes the last change in the selected tab; does nothing when no tab is selected.
        /// </summary>
        private void Edit_Undo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                tabItem.Undo();
            }
        }

        /// <summary>
        /// Follows the selected tab's CanUndo, and is off when no tab is selected.
        /// </summary>
        private void Edit_Undo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
                e.CanExecute = tabItem.CanUndo;
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Redoes the last undone change in the selected tab; does nothing when no tab is selected.
        /// </summary>
        private void Edit_Redo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                tabItem.Redo();
            }
        }

        /// <summary>
        /// Follows the selected tab's CanRedo, and is off when no tab is selected.
        /// </summary>
        private void Edit_Redo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
                e.CanExecute = tabItem.CanRedo;
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Cuts the selected commands to the clipboard. ComputeSelection returns the selected
        /// command numbers, and an empty list leaves everything unchanged.
        /// </summary>
        private void Edit_Cut_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                List<uint> numbers = tabItem.ComputeSelection();
                if (numbers.Count > 0)
                    tabItem.CutCommandsToClipboard(numbers);
            }
        }

        /// <summary>
        /// Runs ComputeSelection on every query. WPF requeries CanExecute often, for instance after
        /// input or focus changes, so this runs far more often than the cut itself.
        /// </summary>
        private void Edit_Cut_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                List<uint> numbers = tabItem.ComputeSelection();
                e.CanExecute = numbers.Count > 0;
            }
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Copies the selected commands to the clipboard, with the same empty-selection rule as
        /// cut.
        /// </summary>
        private void Edit_Copy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                List<uint> numbers = tabItem.ComputeSelection();
                if (numbers.Count > 0)
                    tabItem.CopyCommandsToClipboard(numbers);
            }
        }

        /// <summary>
        /// Same test as Edit_Cut_CanExecute: enabled only when the selected tab has at least one
        /// selected command.
        /// </summary>
        private void Edit_Copy_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                List<uint> numbers = tabItem.ComputeSelection();
                e.CanExecute = numbers.Count > 0;
            }
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Pastes into the selected tab; whether anything can be pasted is left to the tab's
        /// CanPaste.
        /// </summary>
        private void Edit_Paste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                tabItem.Paste();
            }
        }

        private void Edit_Paste_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
                e.CanExecute = tabItem.CanPaste;
            else
                e.CanExecute = false;
        }

        /// <summary>
        /// Touches up the selected command through the control that displays it, reached via
        /// SelectedCommandCtrl and its ContainedCtrl; nothing happens when no command is selected.
        /// </summary>
        private void Edit_TouchUp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                CommandCtrlHolder holder = tabItem.SelectedCommandCtrl;
                if (holder != null)
                    holder.ContainedCtrl.TouchUpCommand();
            }
        }

        /// <summary>
        /// Enabled only when a tab and a selected command exist and that command's control reports
        /// CanTouchUp.
        /// </summary>
        private void Edit_TouchUp_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                CommandCtrlHolder holder = tabItem.SelectedCommandCtrl;
                if (holder != null)
                    e.CanExecute = holder.ContainedCtrl.CanTouchUp;
                else
                    e.CanExecute = false;
            }
            else
            {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// Inserts a new comment command at the tab's CurrentCommand. Like every insert handler
        /// below, it dereferences the tab without a check and depends on its CanExecute handler
        /// keeping the command disabled when no tab is selected.
        /// </summary>
        private void Command_Comment_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandComment comment = new Programs.CommandComment(0, true);
            tabItem.InsertCommands(tabItem.CurrentCommand, comment);
        }

        /// <summary>
        /// Enabled only while a tab is selected; every insert command uses this same rule.
        /// </summary>
        private void Command_Comment_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }
        

        /// <summary>
        /// Inserts a camera command created with its default constructor.
        /// </summary>
        private void Command_Camera_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandCamera command = new Programs.CommandCamera();
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Camera_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a pause command with default settings.
        /// </summary>
        private void Command_Pause_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandPause command = new Programs.CommandPause();
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Pause_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a stop command with default settings.
        /// </summary>
        private void Command_Stop_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandStop command = new Programs.CommandStop();
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Stop_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }


        /// <summary>
        /// Inserts a DIO command built with the constructor arguments 0 and true.
        /// </summary>
        private void Command_DIO_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandDIO command = new Programs.CommandDIO(0, true);
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }


        private void Command_DIO_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Reads the current pose of the tab's robot, identified by RobotName and RobotType, from
        /// Blackboard, and seeds the new gripper command with its gripperState cast to int.
        /// </summary>
        private void Command_Gripper_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;

            RobotState state = new RobotState();
            Blackboard.Instance.GetPose(tabItem.RobotName, tabItem.RobotType, ref state);

            Programs.CommandGripper command = new Programs.CommandGripper((int)state.gripperState);
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Gripper_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts an if block in one call: the if command, an else marker and an end-if marker,
        /// passed in this order so the block is complete from the start. The condition defaults to
        /// true.ToString(), which is the string "True".
        /// </summary>
        private void Command_IfThenElse_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            CommandIf command = new CommandIf();
            uint index = tabItem.CurrentCommand;
            command.expression = true.ToString();
            Programs.FakeCommandElse elseCommand = new Programs.FakeCommandElse();
            Programs.FakeCommandEndIf endifCommand = new Programs.FakeCommandEndIf();
            tabItem.InsertCommands(index, command, elseCommand, endifCommand);
        }

        private void Command_IfThenElse_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a joint motion to the robot's current pose. The command is built from the pose
        /// read from Blackboard and the recorded joint velocity preset. It then gets fixed defaults
        /// of 40 for acceleration and 20 for smoothness, the placeholder variable myPosVar, and the
        /// abort condition "False".
        /// </summary>
        private void Command_Joint_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;

            RobotState state = new RobotState();
            Blackboard.Instance.GetPose(tabItem.RobotName, tabItem.RobotType, ref state);
            Programs.CommandJoint command = new Programs.CommandJoint(state, Blackboard.Instance.valueRecJointVelPreset);
            command.accelerationPercent = 40.0f;
            command.smoothness = 20.0f;
            command.varName = "myPosVar";
            command.abortCondition=false.ToString();
            // Limits velPercent to 100: a preset that yields 130 is stored as 100, while 80 stays
            // 80.
            if (command.velPercent > 100)
                command.velPercent = 100;
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }


        private void Command_Joint_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a linear motion to the current pose, built from the recorded linear velocity
        /// preset, with the same fixed defaults as the joint motion.
        /// </summary>
        private void Command_Linear_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            RobotState state = new RobotState();
            Blackboard.Instance.GetPose(tabItem.RobotName, tabItem.RobotType, ref state);

            Programs.CommandLinear command = new Programs.CommandLinear(state, Blackboard.Instance.valueRecLinearVelPreset);
            command.accelerationPercent = 40.0f;
            command.smoothness = 20.0f;
            command.varName = "myPosVar";
            command.abortCondition = false.ToString();
            // Caps velMms at cartMaxVelocity of the kinematic for Blackboard.Instance.ActiveRobot.
            // For example, a preset of 500 with a maximum of 250 is stored as 250, while 200 stays
            // 200. The limit is looked up through KinematicsManager twice, once for the test and
            // once for the assignment.
            if (command.velMms > Kinematic.KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity)
                command.velMms = Kinematic.KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity;
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Linear_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a condition loop (opMode 1) together with its end-loop marker in one call.
        /// loopCnt is set to 10 just as in the counter loop, and the condition defaults to "True".
        /// </summary>
        private void Command_Loop_Condition_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            CommandLoop command = new Programs.CommandLoop();
            uint index = tabItem.CurrentCommand;
            command.loopCnt = 10;
            command.opMode = 1; // condition
            command.expression = true.ToString();
            Programs.FakeCommandEndLoop endloop = new Programs.FakeCommandEndLoop();
            tabItem.InsertCommands(index, command, endloop);
        }

        private void Command_Loop_Condition_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a counter loop (opMode 0) with a loopCnt of 10 and its end-loop marker, passed
        /// in one InsertCommands call so that the pair goes in together.
        /// </summary>
        private void Command_Loop_Counter_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandLoop command = new Programs.CommandLoop();
            uint index = tabItem.CurrentCommand;
            command.loopCnt = 10;
            command.opMode = 0; // counter
            command.expression = true.ToString();
            Programs.FakeCommandEndLoop endloop = new Programs.FakeCommandEndLoop();
            tabItem.InsertCommands(index, command, endloop);
        }

        private void Command_Loop_Counter_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a math command with function "set", acting on the placeholder variable myNrVar
        /// with second operand "0". Add and subtract use the same "0", while multiply, divide and
        /// modulus default to "1".
        /// </summary>
        private void Command_MathFunction_Set_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandMathFunction command = new Programs.CommandMathFunction();
            command.function = "set";
            command.firstOperandString = "myNrVar";
            command.secondOperandString = "0";
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_MathFunction_Set_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Same as set, with function "subtract" and second operand "0".
        /// </summary>
        private void Command_MathFunction_Subtract_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandMathFunction command = new Programs.CommandMathFunction();
            command.function = "subtract";
            command.firstOperandString = "myNrVar";
            command.secondOperandString = "0";
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_MathFunction_Subtract_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Same as set, with function "add" and second operand "0".
        /// </summary>
        private void Command_MathFunction_Add_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandMathFunction command = new Programs.CommandMathFunction();
            command.function = "add";
            command.firstOperandString = "myNrVar";
            command.secondOperandString = "0";
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        /// <summary>
        /// Enabled only while a tab is selected; the math handlers are not declared in pairs, so
        /// each CanExecute sits apart from its Executed method.
        /// </summary>
        private void Command_MathFunction_Multiply_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Same as set, with function "multiply" and second operand "1".
        /// </summary>
        private void Command_MathFunction_Multiply_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandMathFunction command = new Programs.CommandMathFunction();
            command.function = "multiply";
            command.firstOperandString = "myNrVar";
            command.secondOperandString = "1";
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_MathFunction_Divide_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Same as set, with function "divide" and second operand "1".
        /// </summary>
        private void Command_MathFunction_Divide_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandMathFunction command = new Programs.CommandMathFunction();
            command.function = "divide";
            command.firstOperandString = "myNrVar";
            command.secondOperandString = "1";
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_MathFunction_Modulus_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Same as set, with function "modulus" and second operand "1".
        /// </summary>
        private void Command_MathFunction_Modulus_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandMathFunction command = new Programs.CommandMathFunction();
            command.function = "modulus";
            command.firstOperandString = "myNrVar";
            command.secondOperandString = "1";
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_MathFunction_Add_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a plugin command of type "targetpos". All position slots, in and out, default to
        /// myPosVar and the number slots to myNrVar; variableModelClassName also gets myNrVar, and
        /// the plugin name defaults to "plugin".
        /// </summary>
        private void Command_Plugin_TargetPosition_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandPlugin command = new Programs.CommandPlugin();
            command.pluginType = "targetpos";
            command.varPosOut1 = "myPosVar";
            command.varPosOut2 = "myPosVar";
            command.varPosIn1 = "myPosVar";
            command.varPosIn2 = "myPosVar";
            command.varNrOut = "myNrVar";
            command.varNrIn = "myNrVar";
            command.variablePosName = "myPosVar";
            command.variableModelClassName = "myNrVar";
            command.pluginName = "plugin";
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Plugin_TargetPosition_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Same defaults as the target-position plugin, with pluginType "dataexchange".
        /// </summary>
        private void Command_Plugin_DataExchange_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandPlugin command = new Programs.CommandPlugin();
            command.pluginType = "dataexchange";
            command.varPosOut1 = "myPosVar";
            command.varPosOut2 = "myPosVar";
            command.varPosIn1 = "myPosVar";
            command.varPosIn2 = "myPosVar";
            command.varNrOut = "myNrVar";
            command.varNrIn = "myNrVar";
            command.variablePosName = "myPosVar";
            command.variableModelClassName = "myNrVar";
            command.pluginName = "plugin";
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Plugin_DataExchange_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a relative joint motion. CommandRelative is built from the current pose and the
        /// joint velocity preset, and then its offset deltaPos is cleared so that the new command
        /// starts with a zero offset. All nine axis values, the translation entries mat[0..2, 3],
        /// and the angles A, B and C are zeroed.
        /// </summary>
        private void Command_Relative_Joint_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            RobotState state = new RobotState();
            Blackboard.Instance.GetPose(tabItem.RobotName, tabItem.RobotType, ref state);
            Programs.CommandRelative command = new Programs.CommandRelative(state, Blackboard.Instance.valueRecJointVelPreset);
            command.moType = Programs.CommandRelative.RelMoType.Joint;

            // Zeroing nine axis values requires deltaPos.axis to hold at least nine entries, and
            // the matrix writes require at least three rows and four columns.
            command.deltaPos.axis[0] = 0.0;
            command.deltaPos.axis[1] = 0.0;
            command.deltaPos.axis[2] = 0.0;
            command.deltaPos.axis[3] = 0.0;
            command.deltaPos.axis[4] = 0.0;
            command.deltaPos.axis[5] = 0.0;
            command.deltaPos.axis[6] = 0.0;
            command.deltaPos.axis[7] = 0.0;
            command.deltaPos.axis[8] = 0.0; 
            
            command.deltaPos.mat[0, 3] = 0.0f;
            command.deltaPos.mat[1, 3] = 0.0f;
            command.deltaPos.mat[2, 3] = 0.0f;

            command.deltaPos.A = 0.0;
            command.deltaPos.B = 0.0;
            command.deltaPos.C = 0.0;


            command.accelerationPercent = 40.0f;
            command.smoothness = 20.0f;
            command.abortCondition = false.ToString();

            // Both velocity caps are applied whatever the motion type: velMms to the active
            // robot's cartMaxVelocity, and velPercent to 100 below.
            if (command.velMms > Kinematic.KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity)
                command.velMms = Kinematic.KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity;

            if (command.velPercent > 100)
                command.velPercent = 100;

            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Relative_Joint_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a relative motion of type RelMoType.CartBase, starting from the linear velocity
        /// preset, with the same zeroed offset, defaults and caps as the joint variant.
        /// </summary>
        private void Command_Relative_Cart_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            RobotState state = new RobotState();
            Blackboard.Instance.GetPose(tabItem.RobotName, tabItem.RobotType, ref state);
            Programs.CommandRelative command = new Programs.CommandRelative(state, Blackboard.Instance.valueRecLinearVelPreset);
            command.moType = Programs.CommandRelative.RelMoType.CartBase;

            command.deltaPos.axis[0] = 0.0;
            command.deltaPos.axis[1] = 0.0;
            command.deltaPos.axis[2] = 0.0;
            command.deltaPos.axis[3] = 0.0;
            command.deltaPos.axis[4] = 0.0;
            command.deltaPos.axis[5] = 0.0;
            command.deltaPos.axis[6] = 0.0;
            command.deltaPos.axis[7] = 0.0;
            command.deltaPos.axis[8] = 0.0;

            command.deltaPos.mat[0, 3] = 0.0f;
            command.deltaPos.mat[1, 3] = 0.0f;
            command.deltaPos.mat[2, 3] = 0.0f;

            command.deltaPos.A = 0.0;
            command.deltaPos.B = 0.0;
            command.deltaPos.C = 0.0;

            command.accelerationPercent = 40.0f;
            command.smoothness = 20.0f;
            command.abortCondition = false.ToString();

            if (command.velMms > Kinematic.KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity)
                command.velMms = Kinematic.KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity;

            if (command.velPercent > 100)
                command.velPercent = 100;

            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Relative_Cart_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Same as the CartBase variant, with RelMoType.CartTool.
        /// </summary>
        private void Command_Relative_Tool_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            RobotState state = new RobotState();
            Blackboard.Instance.GetPose(tabItem.RobotName, tabItem.RobotType, ref state);
            Programs.CommandRelative command = new Programs.CommandRelative(state, Blackboard.Instance.valueRecLinearVelPreset);
            command.moType = Programs.CommandRelative.RelMoType.CartTool;

            command.deltaPos.axis[0] = 0.0;
            command.deltaPos.axis[1] = 0.0;
            command.deltaPos.axis[2] = 0.0;
            command.deltaPos.axis[3] = 0.0;
            command.deltaPos.axis[4] = 0.0;
            command.deltaPos.axis[5] = 0.0;
            command.deltaPos.axis[6] = 0.0;
            command.deltaPos.axis[7] = 0.0;
            command.deltaPos.axis[8] = 0.0;

            command.deltaPos.mat[0, 3] = 0.0f;
            command.deltaPos.mat[1, 3] = 0.0f;
            command.deltaPos.mat[2, 3] = 0.0f;

            command.deltaPos.A = 0.0;
            command.deltaPos.B = 0.0;
            command.deltaPos.C = 0.0;

            command.accelerationPercent = 40.0f;
            command.smoothness = 20.0f;
            command.abortCondition = false.ToString();

            if (command.velMms > Kinematic.KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity)
                command.velMms = Kinematic.KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).kinematic.cartMaxVelocity;

            if (command.velPercent > 100)
                command.velPercent = 100;

            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Relative_Tool_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a store command for the position variable myPosVar. It sets
        /// InitializeWithCurrentPosition to false and copies the pose read now into the command's
        /// initial values.
        /// </summary>
        private void Command_Store_Position_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandStoreData command = new Programs.CommandStoreData("position", "myPosVar");
            RobotState state = new RobotState();
            Blackboard.Instance.GetPose(tabItem.RobotName, tabItem.RobotType, ref state);
            command.InitializeWithCurrentPosition = false;
            // Position comes from the translation column of the pose matrix, orientation from A, B
            // and C.
            command.InitialValuePos = new Vector3(state.mat[0, 3], state.mat[1, 3], state.mat[2, 3]);
            command.InitialValueOri = new Vector3(state.A, state.B, state.C);
            // Copies nine joint values, each cast to float; both state.axis and
            // InitialValuesJoints must hold at least nine entries.
            for (int i = 0; i < 9; ++i)
                command.InitialValuesJoints[i] = (float)state.axis[i];
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Store_Position_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a store command for the number variable myNrVar with initial value 0.0; the
        /// InitializeWithCurrentPosition flag is set to true here, unlike in the position variant.
        /// </summary>
        private void Command_Store_Number_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandStoreData command = new Programs.CommandStoreData("number", "myNrVar");
            command.InitializeWithCurrentPosition = true;
            command.InitialValueNumber = 0.0;
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Store_Number_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }
        /// <summary>
        /// Inserts a subprogram call with the placeholder file name "filename.xml".
        /// </summary>
        private void Command_Sub_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandSub command = new CommandSub("filename.xml");
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Sub_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a wait of type 0 with waitTime 1000; expression is also filled with "True", even
        /// though this type waits on time.
        /// </summary>
        private void Command_Wait_Timeout_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandWait command = new Programs.CommandWait();
            command.type = 0; // time
            command.waitTime = 1000;
            command.expression = true.ToString();
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }


        private void Command_Wait_Timeout_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a wait of type 1 with expression "True"; waitTime still gets 1000.
        /// </summary>
        private void Command_Wait_Condition_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            Programs.CommandWait command = new Programs.CommandWait();
            command.type = 1; // condition
            command.waitTime = 1000;
            command.expression = true.ToString();
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Wait_Condition_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a linear motion whose coordSource is "Variable", naming myPosVar; the pose is
        /// still read and passed to the constructor. Unlike Command_Linear_Executed, velMms is left
        /// as the preset gives it.
        /// </summary>
        private void Command_VariableMotion_Linear_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            RobotState state = new RobotState();
            Blackboard.Instance.GetPose(tabItem.RobotName, tabItem.RobotType, ref state);
            CommandLinear command = new CommandLinear(state, Blackboard.Instance.valueRecLinearVelPreset);
            command.coordSource = "Variable";
            command.accelerationPercent = 40.0f;
            command.smoothness = 20.0f;
            command.varName = "myPosVar";
            command.abortCondition = false.ToString();
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_VariableMotion_Linear_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Joint counterpart of the variable linear motion, starting from the joint velocity
        /// preset; velPercent is not limited to 100 here.
        /// </summary>
        private void Command_VariableMotion_Joint_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            RobotState state = new RobotState();
            Blackboard.Instance.GetPose(tabItem.RobotName, tabItem.RobotType, ref state);
            CommandJoint command = new CommandJoint(state, Blackboard.Instance.valueRecJointVelPreset);
            command.coordSource = "Variable";
            command.accelerationPercent = 40.0f;
            command.smoothness = 20.0f;
            command.varName = "myPosVar";
            command.abortCondition = false.ToString();
            tabItem.InsertCommands(tabItem.CurrentCommand, command);
        }

        private void Command_Matrix_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        /// <summary>
        /// Inserts a matrix command with cntX and cntY of 3 and placeholder variable names for the
        /// counters, the target position, and points A, B and C, together with its end marker in
        /// one InsertCommands call.
        /// </summary>
        private void Command_Matrix_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            CommandMatrix command = new Programs.CommandMatrix();
            uint index = tabItem.CurrentCommand;

            command.cntX = 3;
            command.cntY = 3;

            command.varCntX = "myCntX";
            command.varCntY = "myCntY";
            command.varTargetPos = "myMatrixPos";
            command.varPointA = "myPointA";
            command.varPointB = "myPointB";
            command.varPointC = "myPointC";

            Programs.FakeCommandMatrixEnd commandMatrixEnd = new Programs.FakeCommandMatrixEnd();
            
            tabItem.InsertCommands(index, command, commandMatrixEnd);
        }

        /// <summary>
        /// Enabled only while a tab is selected; this is the CanExecute of the variable joint
        /// motion, placed after the matrix handlers.
        /// </summary>
        private void Command_VariableMotion_Joint_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            e.CanExecute = tabItem != null;
        }

        #endregion

        /// <summary>
        /// Decides whether arrow and Delete keys belong to the focused control instead of the
        /// command list. Text and number boxes, combo boxes, menus and menu items keep their keys.
        /// Any other button keeps them too, unless it is named MyExpandButton, MyUpButton,
        /// MyDownButton or MyCloseButton. With no keyboard focus, or focus on any other element,
        /// the keys go to the command list.
        /// </summary>
        private bool IgnoreCmdKey()
        {
            IInputElement element = Keyboard.FocusedElement;
            bool isIgnored = false;
            if (element != null)
            {
                // The Button test comes first. A focused button named MyUpButton yields false, so
                // Up moves the selection; a button with any other name yields true and leaves Up
                // to that button.
                if (element is Button) // ignore Expander Buttons
                {
                    isIgnored = true;
                    Button button = element as Button;
                    if ((element as Button).Name == "MyExpandButton")
                        isIgnored = false;
                    if (button.Name == "MyUpButton")
                        isIgnored = false;
                    if (button.Name == "MyDownButton")
                        isIgnored = false;
                    if (button.Name == "MyCloseButton")
                        isIgnored = false;
                }
                else if (element is Xceed.Wpf.Toolkit.DoubleUpDown)
                    isIgnored = true;
                else if (element is Xceed.Wpf.Toolkit.IntegerUpDown)
                    isIgnored = true;
                else if (element is TextBox)
                    isIgnored = true;
                else if (element is ComboBox)
                    isIgnored = true;
                else if (element is MenuItem)
                    isIgnored = true;
                else if (element is Menu)
                    isIgnored = true;
            }
            return isIgnored;
        }


        /// <summary>
        /// Moves the selection one command down. The index arithmetic treats CurrentCommand as one
        /// past the selected command: with command 3 selected, CurrentCommand is 4 and Down selects
        /// 4. When CurrentCommand has reached CommandCount and the last command is not selected,
        /// the selection wraps to command 0. If the last command is selected, the second test fails
        /// (5 &lt;= 4 for five commands) and nothing happens.
        /// </summary>
        private void ProcessDownKey()
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                if (tabItem.CurrentCommand >= tabItem.CommandCount)
                {
                    if (tabItem.IsCommandSelected(tabItem.CommandCount - (uint)1) == false) // if last command in list = focussed do nothing
                    {
                        tabItem.SelectCommand(0);
                        return;
                    }
                }

                // else move down 1 command
                if (tabItem.CurrentCommand <= tabItem.CommandCount - (uint)1)
                { // click on next command and move down the ctrl
                    tabItem.SelectCommand(tabItem.CurrentCommand);
                }
            }
        }

        /// <summary>
        /// Moves the selection one command up. At the end of the list with the last command
        /// unselected, Up selects that last command; otherwise it selects CurrentCommand - 2, the
        /// command before the selected one. With five commands and command 4 selected,
        /// CurrentCommand is 5 and command 3 is selected; with command 0 selected, CurrentCommand
        /// is 1 and nothing moves.
        /// </summary>
        private void ProcessUpKey()
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                if (tabItem.CurrentCommand >= tabItem.CommandCount)
                {
                    if (tabItem.IsCommandSelected(tabItem.CommandCount - (uint)1) == false)
                    {
                        tabItem.SelectCommand(tabItem.CommandCount - (uint)1);
                        return;
                    }
                }
                if (tabItem.CurrentCommand > 1)
                { // click on previous command and move up the ctrl
                    tabItem.SelectCommand(tabItem.CurrentCommand - (uint)2);
                }
            }
        }

        /// <summary>
        /// Moves the selected command, at CurrentCommand - 1, one place up when the tab allows it.
        /// At the end of the list with the last command unselected there is nothing to move, so the
        /// key is ignored.
        /// </summary>
        private void ProcessCtrlUpKey()
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                if (tabItem.CurrentCommand >= tabItem.CommandCount)
                {
                    if (tabItem.IsCommandSelected(tabItem.CommandCount - (uint)1) == false)
                        return;
                }
                if (tabItem.CanMoveUp(tabItem.CurrentCommand - (uint)1))
                {
                    tabItem.MoveUp(tabItem.CurrentCommand - (uint)1);
                }
            }
        }

        /// <summary>
        /// Down counterpart of ProcessCtrlUpKey, using CanMoveDown and MoveDown on the same index.
        /// </summary>
        private void ProcessCtrlDownKey()
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                if (tabItem.CurrentCommand >= tabItem.CommandCount)
                {
                    if (tabItem.IsCommandSelected(tabItem.CommandCount - (uint)1) == false)
                        return;
                }
                if (tabItem.CanMoveDown(tabItem.CurrentCommand - (uint)1))
                {
                    tabItem.MoveDown(tabItem.CurrentCommand - (uint)1);
                }
            }
        }

        /// <summary>
        /// Shrinks a multi-selection by dropping its last entry and reselecting the rest, so [2, 3,
        /// 4] becomes [2, 3]; a single selection is kept as it is.
        /// </summary>
        private void ProcessShiftUpKey()
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                List<uint> sel = tabItem.Selection;
                if (sel.Count > 1)
                {
                    sel.RemoveAt(sel.Count - 1);
                    tabItem.SelectCommands(sel);
                }
            }
        }

        /// <summary>
        /// Grows the selection by appending the number after its last entry, so [2, 3] becomes [2,
        /// 3, 4]; with nothing selected there is nothing to extend.
        /// </summary>
        private void ProcessShiftDownKey()
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                List<uint> sel = tabItem.Selection;
                if (sel.Count > 0)
                {
                    sel.Add(sel[sel.Count - 1] + 1u);
                    tabItem.SelectCommands(sel);
                }
            }
        }

        /// <summary>
        /// Deletes the selected commands of the selected tab; does nothing without a tab.
        /// </summary>
        private void ProcessDeleteKey()
        {
            ProgramTabItem tabItem = MyTabControl.SelectedItem as ProgramTabItem;
            if (tabItem != null)
            {
                tabItem.DeleteSelected();
                return;
            }
        }

        /// <summary>
        /// Maps a key and the current modifiers to a selection action and returns true when the key
        /// was consumed. Modifiers must match exactly, so Ctrl+Shift+Up matches no branch and
        /// returns false. Each action first asks IgnoreCmdKey and returns false when the focused
        /// control owns the key, which lets that control handle it.
        /// </summary>
        private bool ProcessKeys(System.Windows.Input.Key keyData)
        {
            if (Keyboard.Modifiers == ModifierKeys.None)
            { //no modifiers
                
                
                switch (keyData)
                {
                    case Key.Up:
                        if (IgnoreCmdKey())
                            return false;
                        ProcessUpKey();
                        return true;
                    case Key.Down:
                        if (IgnoreCmdKey())
                            return false;
                        ProcessDownKey();
                        return true;
                    case Key.Delete:
                        if (IgnoreCmdKey())
                            return false;
                        ProcessDeleteKey();
                        return true;
                    default:
                        return false;
                }

            }
            else if (Keyboard.Modifiers == ModifierKeys.Control)
            { //Ctrl
                switch (keyData)
                {
                    case Key.Up:
                        if (IgnoreCmdKey())
                            return false;
                        ProcessCtrlUpKey();
                        return true;
                    case Key.Down:
                        if (IgnoreCmdKey())
                            return false;
                        ProcessCtrlDownKey();
                        return true;
                    default:
                        return false;
                }
            }
            else if (Keyboard.Modifiers == ModifierKeys.Shift)
            { //Shift
                switch (keyData)
                {
                    case Key.Up:
                        if (IgnoreCmdKey())
                            return false;
                        ProcessShiftUpKey();
                        return true;
                    case Key.Down:
                        if (IgnoreCmdKey())
                            return false;
                        ProcessShiftDownKey();
                        return true;
                    default:
                        return false;
                }
            }
            return false; // not consumed
        }




       /// <summary>
       /// Runs in the tunnelling preview phase, before the focused child sees the key. Setting
       /// Handled to the result of ProcessKeys stops consumed keys from reaching that child, while
       /// unconsumed keys continue normally.
       /// </summary>
       void RibbonWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {        
            e.Handled = ProcessKeys(e.Key);
        }

        /// <summary>
        /// Handler for Blackboard's LocalFileChanged. If file is open in any tab, compared by plain
        /// string equality with the tab's FileName, the user is asked whether to reload it. Yes
        /// runs FileRead on the window's dispatcher with Invoke, which blocks the caller until the
        /// reload finishes. Reloading replaces the tab's content, so its unsaved edits are lost.
        /// </summary>
        private void OnFileChanged(string file)
        {
            bool fileOpen = false;
            foreach (var tabItem in MyTabControl.Items)
            {
                // The as-cast is dereferenced directly, so every item in the tab control must be a
                // ProgramTabItem.
                if ((tabItem as ProgramTabItem).FileName == file)
                { 
                    fileOpen = true;
                    break;
                }
            }
            if (fileOpen)
            {
                
                if (MainWindow.ShowYesNoMessage(string.Format(App.LoadString("ProgramEditorProgramChanged", file)), App.LoadString("ProgramEditorMsgBoxTitle")) == MessageBoxResult.Yes)
                {
                    Dispatcher.Invoke(new Action(() =>
                        {
                            FileRead(file);
                        }));
                }                
            }
        }



   }
}
