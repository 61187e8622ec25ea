using Programs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for ProgramTabItem.xaml
    /// </summary>
    public partial class ProgramTabItem : TabItem
    {
        /// <summary>
        /// Set by SetActiveCommand and cleared by SetNoActiveCommand. UpdateFileName reads it to
        /// prefix the tab header with a dot.
        /// </summary>
        private bool MyHasActiveCommandFlag = false;
        /// <summary>
        /// Create a request change event
        /// </summary>
        /// <param name="numbers">A list of command numbers in the range 0..x - 1</param>
        public event RequestCutHandler RequestCut;

        /// <summary>
        /// An event with no subscribers is null, so the cut request is dropped silently when nobody
        /// listens.
        /// </summary>
        private void IssueCutRequest(IEnumerable<uint> numbers, Guid id)
        {
            if (RequestCut != null) RequestCut(numbers, id);
        }

        /// <summary>
        /// Set set start request event
        /// <summary>
        public event RequestSetStartHandler SetStartRequest;

        /// <summary>
        /// Adds FileName so the receiver can tell which program the start number belongs to.
        /// FileName may be null for a program that has no file yet.
        /// </summary>
        private void SetStart(uint number)
        {
            if (SetStartRequest != null)
            {
                SetStartRequest(FileName, number);
            }
        }

        /// <summary>
        /// Request update of main tool strip description
        /// </summary>
        public delegate void RequestToolStripUpdateHandler(string message);

        /// <summary>
        /// Event to request an update of the description of the main tool strip
        /// </summary>
        public event RequestToolStripUpdateHandler RequestToolStripUpdate;

        /// <summary>
        /// Modified flag changed event
        /// <summary>
        public event ModifiedHandler ModifiedFlagChanged;

        /// <summary>
        /// Mark program as modified
        /// </summary>
        public bool IsModified
        {
            get
            {
                return MyProgramControl.IsModified;
            }
            set
            {
                MyProgramControl.IsModified = value;
            }
        }

        /// <summary>
        /// Robot name
        /// </summary>
        public string RobotName
        {
            get
            {
                return MyProgramControl.RobotName;
            }
        }

        /// <summary>
        /// Robot type
        /// </summary>
        public string RobotType
        {
            get
            {
                return MyProgramControl.RobotType;
            }
        }

        /// <summary>
        /// Simple robot type, removed gantry information
        /// </summary>
        public string RobotTypeSimple
        {
            get
            {
                return MyProgramControl.RobotTypeSimple;
            }
        }

        /// <summary>
        /// Wrapped access to program control: number of commands
        /// </summary>
        public uint CommandCount
        {
            get
            {
                return MyProgramControl.CommandCount;
            }
        }

        /// <summary>
        /// The active command number
        /// </summary>
        public uint CurrentCommand
        {
            get
            {
                return MyProgramControl.CurrentCommand;
            }
        }

        /// <summary>
        /// Every property and most methods pass straight through to this control. The field
        /// initializer creates it before the constructor body runs, so the constructor can use it
        /// as content and read it in UpdateFileName.
        /// </summary>
        private ProgramCtrl MyProgramControl = new ProgramCtrl();

        public ProgramTabItem()
        {
            // Init user interface
            this.Content = MyProgramControl;
            // Builds the initial header. Without a file name, the EmptyProgramName text is shown.
            UpdateFileName();

            // Init events
            MyProgramControl.RequestCut += MyProgramControl_RequestCut;
            // Control events are re-raised as this tab's events. SetStartRequest gains the file
            // name on the way.
            MyProgramControl.SetStartRequest += MyProgramControl_SetStartRequest;
            MyProgramControl.ModifiedFlagChanged += MyProgramControl_ModifiedFlagChanged;
        }

        /// <summary>
        /// Access to selected command of program control
        /// </summary>
        public CommandCtrlHolder SelectedCommandCtrl
        {
            get
            {
                return MyProgramControl.SelectedCommandCtrl;
            }
        }

        /// <summary>
        /// The header is composed as an optional ● for an active command, then the name, then *
        /// when modified. Example: for data directory D and file D\Programs\Sub\Weld.xml, a
        /// modified, running program gives "●Sub\Weld*".
        /// </summary>
        private void UpdateFileName()
        {
            string s = "";

            // program contains an active command
            if(MyHasActiveCommandFlag) {
                s += "●";
            }

            if (MyProgramControl.FileName != null)
            {
                // Compute relative path to programs directory
                string myDir = System.IO.Path.GetFullPath(MyProgramControl.FileName);
                // The program directory is always the Programs folder under the Blackboard data
                // directory.
                string progDir = System.IO.Path.Combine(DataTypes.Blackboard.Instance.DataDirectory, "Programs");
                string myPath = System.IO.Path.GetDirectoryName(myDir);
                string rel = "";
                // Only a directory below progDir gets a relative name. The +1 skips the
                // separator after it, so D\Programs\Sub leaves Sub.
                if (myPath.Length > progDir.Length && myPath.StartsWith(progDir + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    rel = System.IO.Path.Combine(myPath.Substring(progDir.Length + 1), System.IO.Path.GetFileNameWithoutExtension(MyProgramControl.FileName));
                }
                else
                {
                    // Files directly in the programs directory, or on a shorter path, show only
                    // the file name without extension.
                    rel = System.IO.Path.GetFileNameWithoutExtension(MyProgramControl.FileName);
                }

                s += rel;
            }
            else
            {
                s += App.LoadString("EmptyProgramName");
            }

            if (MyProgramControl.IsModified)
            {
                s += "*";
            }

            // The header is replaced as a whole on each call, so every marker change must go
            // through this method.
            Header = s;
        }

        /// <summary>
        /// The header is refreshed before forwarding, so subscribers that read Header already see
        /// the new modified marker.
        /// </summary>
        private void MyProgramControl_ModifiedFlagChanged()
        {
            // update visual presentation of modified flag
            UpdateFileName();

            // Invoke event
            if (ModifiedFlagChanged != null) ModifiedFlagChanged();
        }

        private void MyProgramControl_SetStartRequest(uint idx)
        {
            SetStart(idx);
        }

        /// <summary>
        /// Cut a given numbers of commands and buffer result
        /// </summary>
        /// <param name="numbers">List of command numbers</param>
        public void Cut(IEnumerable<uint> numbers, Guid id)
        {
            MyProgramControl.Cut(numbers, id);
        }

        private void MyProgramControl_RequestCut(IEnumerable<uint> numbers, Guid id)
        {
            // pass event further
            IssueCutRequest(numbers, id);
        }

        public void Clear()
        {
            MyProgramControl.Clear();
        }

        /// <summary>
        /// Load program from file
        /// </summary>
        /// <param name="fileName">Name of the XML file</param>
        /// <returns></returns>
        public bool LoadFromFile(String fileName)
        {
            // The load result reaches the caller only through the return value and the tool strip
            // message.
            bool ok = MyProgramControl.LoadFromFile(fileName);
            if (ok)
            {
                if (RequestToolStripUpdate != null) RequestToolStripUpdate(App.LoadString("ProgramTabLoaded", fileName));
            }
            else
            {
                if (RequestToolStripUpdate != null) RequestToolStripUpdate(App.LoadString("ProgramTabErrorLoading", fileName));
            }
            // The modified flag is cleared even after a failed load. The header is rebuilt after
            // that because UpdateFileName reads IsModified.
            MyProgramControl.IsModified = false;
            UpdateFileName();
            return ok;
        }

        /// <summary>
        /// Save contents to file
        /// </summary>
        /// <param name="fileName">Name of the XML file of the program to save</param>
        public void SaveToFile(String fileName)
        {
            // There is no return value, so a failed save shows only in the tool strip message.
            if (MyProgramControl.SaveToFile(fileName))
            {
                if (RequestToolStripUpdate != null) RequestToolStripUpdate(App.LoadString("ProgramTabSaved", fileName));
                MyProgramControl.IsModified = false;
            }
            else
            {
                if (RequestToolStripUpdate != null) RequestToolStripUpdate(App.LoadString("ProgramTabErrorSaving", fileName));
            }
            // The flag is cleared only when the save succeeded.
            UpdateFileName();
        }

        public string FileName
        {
            get
            {
                return MyProgramControl.FileName;
            }
        }

        /// <summary>
        /// Insert commands from a given array
        /// </summary>
        /// <param name="position">Position to insert at</param>
        /// <param name="commands">Commands to insert</param>
        public void InsertCommands(uint position, params Command[] commands)
        {
            MyProgramControl.InsertCommands(position, commands);
        }

        /// <summary>
        /// Standardise undo buffer interface
        /// </summary>
        public bool CanUndo
        {
            get
            {
                return MyProgramControl.CanUndo;
            }
        }

        /// <summary>
        /// Standardise undo buffer interface
        /// </summary>
        public bool CanRedo
        {
            get
            {
                return MyProgramControl.CanRedo;
            }
        }

        /// <summary>
        /// Standardise undo buffer interface
        /// </summary>
        public void Undo()
        {
            MyProgramControl.Undo();
        }

        /// <summary>
        /// Standardise undo buffer interface
        /// </summary>
        public void Redo()
        {
            MyProgramControl.Redo();
        }

        /// <summary>
        /// Compute a selection as collection of indices
        /// </summary>
        public List<uint> ComputeSelection()
        {
            return MyProgramControl.ComputeSelection();
        }

        /// <summary>
        /// Copy current selection to clipboard
        /// </summary>
        public void CopyCommandsToClipboard(List<uint> commands)
        {
            MyProgramControl.CopyCommandsToClipboard(commands);
        }

        /// <summary>
        /// Cut current selection to clipboard
        /// </summary>
        public void CutCommandsToClipboard(List<uint> commands)
        {
            MyProgramControl.CutCommandsToClipboard(commands);
        }

        /// <summary>
        /// Check if something can be pasted from clipboard
        /// </summary>
        /// <returns></returns>
        public bool CanPaste
        {
            get
            {
                return MyProgramControl.CanPaste;
            }
        }

        public void Paste()
        {
            MyProgramControl.Paste();
        }

        /// <summary>
        /// List of selected command numbers
        /// </summary>
        public List<uint> Selection
        {
            get
            {
                return MyProgramControl.Selection;
            }
        }

        /// <summary>
        /// Set a given program selection
        /// </summary>
        /// <param name="selection">Collection of command positions</param>
        public void SelectCommands(List<uint> selection)
        {
            MyProgramControl.SelectCommands(selection);
        }

        /// <summary>
        /// Set active command
        /// </summary>
        /// <param name="cmdNr"></param>
        public void SetActiveCommand(uint cmdNr)
        {
            // The flag is set before UpdateFileName so the header shows the dot at once. The
            // control is updated afterwards.
            MyHasActiveCommandFlag = true;
            UpdateFileName();
            MyProgramControl.SetActiveCommand(cmdNr);
        }

        /// <summary>
        /// Remove active command information
        /// </summary>
        public void SetNoActiveCommand()
        {
            // The flag is cleared before the header rebuild so the dot disappears in the same
            // call.
            MyHasActiveCommandFlag = false;
            UpdateFileName();
            MyProgramControl.SetNoActiveCommand();
        }

        /// <summary>
        /// Select all commands up to the given command
        /// </summary>
        /// <param name="idx">Index up to which commands are selected</param>
        public void SelectUpTo(uint idx)
        {
            MyProgramControl.SelectUpTo(idx);
        }

        public uint FirstSelected
        {
            get
            {
                return MyProgramControl.FirstSelected;
            }
        }

        public uint LastSelected
        {
            get
            {
                return MyProgramControl.LastSelected;
            }
        }

        /// <summary>
        /// Select only the given command
        /// </summary>
        /// <param name="cmdNr">Command that is to be selected</param>
        public void SelectCommand(uint cmdNr)
        {
            MyProgramControl.SelectCommand(cmdNr);
        }

        /// <summary>
        /// Check if a given command is selected
        /// </summary>
        /// <param name="cmdNr">Number of the command</param>
        public bool IsCommandSelected(uint cmdNr)
        {
            return MyProgramControl.IsSelected(cmdNr);
        }

        public void DeleteSelected()
        {
            MyProgramControl.DeleteSelected();
        }

        /// <summary>
        /// Move a given instruction up
        /// </summary>
        /// <param name="idx">Instruction number</param>
        public void MoveUp(uint idx)
        {
            MyProgramControl.MoveUp(idx);
        }

        /// <summary>
        /// Move a given instruction down
        /// </summary>
        /// <param name="idx">Instruction number</param>
        public void MoveDown(uint idx)
        {
            MyProgramControl.MoveDown(idx);
        }

        /// <summary>
        /// Check if a given instruction can be moved up
        /// </summary>
        /// <param name="idx">Instruction index</param>
        public bool CanMoveUp(uint idx)
        {
            return MyProgramControl.CanMoveUp(idx);
        }

        /// <summary>
        /// Check if a given instructions can be moved down
        /// </summary>
        /// <param name="idx">Instruction index</param>
        public bool CanMoveDown(uint idx)
        {
            return MyProgramControl.CanMoveDown(idx);
        }

        /// <summary>
        /// Check if a given instruction can be deleted
        /// </summary>
        /// <param name="cmdNr">Command number</param>
        public bool AllowDelete(uint cmdNr)
        {
            return MyProgramControl.AllowDelete(cmdNr);
        }

        public void CollapseAll()
        {
            MyProgramControl.CollapseAll();
        }

        public void ExpandSelection()
        {
            MyProgramControl.ExpandSelection();
        }

        public void CollapseSelection()
        {
            MyProgramControl.CollapseSelection();
        }
    }
}
