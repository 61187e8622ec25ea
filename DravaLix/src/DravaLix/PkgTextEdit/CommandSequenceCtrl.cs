/*
 * A WPF control that shows and edits a sequence of program commands, each wrapped in a
 * CommandCtrlHolder that sits in MyCommands and, in the same order, in MyPanel.Children. Every
 * structural edit changes both lists and then calls RefreshIndentation, which renumbers holders by
 * position, derives nesting levels from the If/Else/EndIf, Loop/EndLoop and Matrix/MatrixEnd
 * markers, and recomputes which holders may move. Inserts, deletes, moves and value edits made
 * here raise CommandsInserted, CommandsDeleted, CommandsSwapped or ValueChanged with records that
 * hold commands as XML strings. The Undo and Redo methods replay those records without raising
 * those events again. Holders report user requests through events hooked by RegisterEvents, and
 * copy, cut and paste pass XML fragments through the clipboard tagged with this control's Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.IO;
using Programs;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Interaction logic for CommandSequenceCtrl.xaml
    /// </summary>
    public partial class CommandSequenceCtrl : UserControl
    {
        /// <summary>
        /// Logger for this class; the code here uses it only to record failed pastes.
        /// </summary>
        private static readonly log4net.ILog MyLog = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Passed to every holder built through CommandCtrlHolder.FromCommand; both stay null until
        /// SetRequestHandlers runs, so holders built before that call receive null.
        /// </summary>
        private CommandCtrl.RequestRobotHardwareHandler MyRequestRobotHardwareHandler = null;
        private CommandCtrl.RequestRobotMasterHandler MyRequestRobotMasterHandler = null;

        /// <summary>
        /// Raised by Paste when the clipboard held a cut fragment, carrying the numbers read from
        /// the fragment and the Id of the control that wrote it.
        /// </summary>
        public event RequestCutHandler RequestCut;
        /// <summary>
        /// Only stores the handlers; holders that already exist are not updated by this call.
        /// </summary>
        public void SetRequestHandlers(CommandCtrl.RequestRobotHardwareHandler requestRobotHardwareHandler, CommandCtrl.RequestRobotMasterHandler requestRobotMasterHandler)
        {
            MyRequestRobotHardwareHandler = requestRobotHardwareHandler;
            MyRequestRobotMasterHandler = requestRobotMasterHandler;
        }

        /// <summary>
        /// Raises RequestCut only when something is subscribed.
        /// </summary>
        private void IssueCutRequest(IEnumerable<uint> numbers, Guid id)
        {
            if (RequestCut != null)
            {
                RequestCut(numbers, id);
            }
        }

        /// <summary>
        /// Holds the holders in display order. MyPanel.Children must hold the same holders in the
        /// same order, because some methods index or search one list and others the other.
        /// </summary>
        private List<CommandCtrlHolder> MyCommands = new List<CommandCtrlHolder>();

        /// <summary>
        /// Backing flag for IsModified; SignalModified sets it without comparing, so
        /// ModifiedFlagChanged can fire repeatedly while it is already true.
        /// </summary>
        private bool MyModifiedFlag = false;
        /// <summary>
        /// Written into every clipboard fragment this control produces; Cut acts only on requests
        /// that carry this same Id.
        /// </summary>
        private Guid MyId = Guid.Empty;

        public event ModifiedHandler ModifiedFlagChanged;

        /// <summary>
        /// The setter notifies only on an actual change, so assigning the current value raises
        /// nothing.
        /// </summary>
        public bool IsModified
        {
            get { return MyModifiedFlag; }
            set
            {
                if (MyModifiedFlag != value)
                {
                    MyModifiedFlag = value;
                    if (ModifiedFlagChanged != null)
                    {
                        ModifiedFlagChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the IsModified setter, raises ModifiedFlagChanged on every call, even when the
        /// flag was already true; every editing path ends here.
        /// </summary>
        private void SignalModified()
        {
            MyModifiedFlag = true;
            if (ModifiedFlagChanged != null)
            {
                ModifiedFlagChanged();
            }
        }

        /// <summary>
        /// Raised by SetStart with a position counted without the structural markers; see SetStart
        /// for the conversion.
        /// </summary>
        public event SelectionHandler SetStartRequest;

        #region PublicNonExecutableInterface
        /// <summary>
        /// Clear runs the normal empty-state path, so a freshly built control already reports
        /// IsModified as true.
        /// </summary>
        public CommandSequenceCtrl()
        {
            MyId = Guid.NewGuid();
            InitializeComponent();
            Clear();
        }

        /// <summary>
        /// Returns a new list holding the command object each holder exposes, in display order.
        /// </summary>
        public IEnumerable<Command> GetCommands()
        {
            List<Command> result = new List<Command>();
            foreach (CommandCtrlHolder holder in MyCommands)
            {
                result.Add(holder.ContainedCtrl.GenericCommand);
            }
            return result;
        }

        /// <summary>
        /// Replaces the whole sequence without raising CommandsInserted, so nothing is recorded for
        /// undo. The old holders are unhooked first so they can no longer call back into this
        /// control.
        /// </summary>
        public void SetCommands(IEnumerable<Command> commands)
        {
            foreach (CommandCtrlHolder holder in MyCommands)
            {
                UnregisterEvents(holder);
            }
            MyCommands.Clear();
            MyPanel.Children.Clear();
            // counter always equals the current count, so each holder is appended and input order
            // is kept; Numbers are assigned afterwards by RefreshIndentation.
            uint counter = 0;
            foreach (Command command in commands)
            {
                CommandCtrlHolder holder = CommandCtrlHolder.FromCommand(command, MyRequestRobotHardwareHandler, MyRequestRobotMasterHandler);
                RegisterEvents(holder);
                MyPanel.Children.Insert((int)counter, holder);
                MyCommands.Insert((int)counter, holder);
                counter++;
            }
            RefreshIndentation();
            SignalModified();
        }
        #endregion

        #region ClipboardSelection

        /// <summary>
        /// Selects exactly the holders whose Number appears in selection and deselects every other
        /// holder; focus then follows RefreshSelectionFocus.
        /// </summary>
        public void SelectCommands(List<uint> selection)
        {
            foreach (CommandCtrlHolder holder in MyCommands)
            {
                holder.IsSelected = selection.Contains(holder.Number);
            }
            RefreshSelectionFocus();
        }

        /// <summary>
        /// Widens the existing selection into one contiguous range that also covers idx. Example:
        /// with 3 and 5 selected, SelectUpTo(8) selects 3 through 8 and SelectUpTo(1) selects 1
        /// through 5, and holders outside the range are deselected.
        /// </summary>
        public void SelectUpTo(uint idx)
        {
            bool bSelection = false;
            // Start values chosen so the first selected Number replaces both.
            uint minNumber = uint.MaxValue;
            uint maxNumber = 0;
            for (int i = 0; i < MyCommands.Count; i++)
            {
                if (MyCommands[i].IsSelected)
                {
                    bSelection = true;
                    if (MyCommands[i].Number > maxNumber)
                    {
                        maxNumber = MyCommands[i].Number;
                    }
                    if (MyCommands[i].Number < minNumber)
                    {
                        minNumber = MyCommands[i].Number;
                    }
                }
            }
            if (bSelection)
            {
                uint min = Math.Min(minNumber, idx);
                uint max = Math.Max(maxNumber, idx);
                foreach (CommandCtrlHolder holder in MyPanel.Children)
                {
                    if (holder.Number <= max && holder.Number >= min)
                    {
                        holder.IsSelected = true;
                    }
                    else
                    {
                        holder.IsSelected = false;
                    }
                }
            }
            else
            {
                // select only element number idx.
                foreach (CommandCtrlHolder holder in MyPanel.Children)
                {
                    if (holder.Number == idx)
                    {
                        holder.IsSelected = true;
                        break;
                    }
                }
            }
            RefreshSelectionFocus();
        }

        /// <summary>
        /// Numbers of the selected holders in ascending order; empty when nothing is selected.
        /// </summary>
        public List<uint> Selection
        {
            get
            {
                List<uint> result = new List<uint>();
                foreach (CommandCtrlHolder holder in MyPanel.Children)
                {
                    if (holder.IsSelected)
                    {
                        result.Add(holder.Number);
                    }
                }
                result.Sort();
                return result;
            }
        }

        /// <summary>
        /// Makes idx the only selected holder; an idx that matches no holder leaves nothing
        /// selected.
        /// </summary>
        private void Select(uint idx)
        {
            foreach (CommandCtrlHolder holder in MyPanel.Children)
            {
                holder.IsSelected = (holder.Number == idx);
            }
            RefreshSelectionFocus();
        }

        /// <summary>
        /// Returns a holder only when exactly one is selected, since FirstSelected and LastSelected
        /// then both equal its Number + 1. With nothing selected, LastSelected - 1 wraps to
        /// uint.MaxValue, nothing matches and null is returned.
        /// </summary>
        public CommandCtrlHolder SelectedCommandCtrl
        {
            get
            {
                foreach (CommandCtrlHolder holder in MyPanel.Children)
                {
                    if (holder.Number == FirstSelected - 1 && holder.Number == LastSelected - 1)
                    {
                        return holder;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Adds idx to the selection without clearing the holders already selected.
        /// </summary>
        private void AddSelection(uint idx)
        {
            foreach (CommandCtrlHolder holder in MyPanel.Children)
            {
                if (holder.Number == idx)
                {
                    holder.IsSelected = true;
                    break;
                }
            }
            RefreshSelectionFocus();
        }

        /// <summary>
        /// Unlike AddSelection, this does not call RefreshSelectionFocus.
        /// </summary>
        private void RemoveSelection(uint idx)
        {
            foreach (CommandCtrlHolder holder in MyPanel.Children)
            {
                if (holder.Number == idx)
                {
                    holder.IsSelected = false;
                    break;
                }
            }
        }

        /// <summary>
        /// Clears the whole selection; idx is not used.
        /// </summary>
        private void Deselect(uint idx)
        {
            foreach (CommandCtrlHolder holder in MyPanel.Children)
            {
                holder.IsSelected = false;
            }
        }

        private void Ctrl_SelectionRequested(uint idx)
        {
            Select(idx);
        }

        private void Ctrl_DeselectionRequested(uint idx)
        {
            Deselect(idx);
        }

        #endregion

        #region ValueChanges
        public event ValueChangeHandler ValueChanged;

        /// <summary>
        /// Forwards a holder's value edit to ValueChanged subscribers and then marks the sequence
        /// modified.
        /// </summary>
        private void Ctrl_ValueChanged(ValueChange change)
        {
            if (ValueChanged != null)
            {
                ValueChanged(change);
            }
            SignalModified();
        }

        /// <summary>
        /// Finds the holder by change.Number, so the recorded Number must still be that holder's
        /// position. The holder restores the value itself, no ValueChanged is raised, and an
        /// unmatched Number changes nothing but still marks the sequence modified.
        /// </summary>
        public void UndoValueChange(ValueChange change)
        {
            foreach (CommandCtrlHolder holder in MyCommands)
            {
                if (holder.Number == change.Number)
                {
                    holder.UndoValueChange(change);
                    break;
                }
            }
            SignalModified();
        }

        /// <summary>
        /// Same lookup as UndoValueChange, reapplying the value instead.
        /// </summary>
        public void RedoValueChange(ValueChange change)
        {
            foreach (CommandCtrlHolder holder in MyCommands)
            {
                if (holder.Number == change.Number)
                {
                    holder.RedoValueChange(change);
                    break;
                }
            }
            SignalModified();
        }
        #endregion

        #region SwapMoves
        public event SwapCommandsHandler CommandsSwapped;

        /// <summary>
        /// Moves the holder at Number1 to Number2 in both lists. For the adjacent pairs recorded by
        /// MoveUp and MoveDown this exchanges the two holders, and doing it twice restores the
        /// order, which is why undo and redo run identical steps. Example: [A,B] with (0,1) becomes
        /// [B,A], then [A,B] again.
        /// </summary>
        public void UndoSwapCommands(SwapCommands swap)
        {
            CommandCtrlHolder tmp = MyCommands[(int)(swap.Number1)];
            MyCommands.RemoveAt((int)swap.Number1);
            MyCommands.Insert((int)swap.Number2, tmp);
            CommandCtrlHolder tmpCtrl = MyPanel.Children[(int)(swap.Number1)] as CommandCtrlHolder;
            MyPanel.Children.RemoveAt((int)swap.Number1);
            MyPanel.Children.Insert((int)swap.Number2, tmpCtrl);
            RefreshIndentation();
            SignalModified();
        }

        /// <summary>
        /// Identical steps to UndoSwapCommands; see there for why that works.
        /// </summary>
        public void RedoSwapCommands(SwapCommands swap)
        {
            CommandCtrlHolder tmp = MyCommands[(int)(swap.Number1)];
            MyCommands.RemoveAt((int)swap.Number1);
            MyCommands.Insert((int)swap.Number2, tmp);
            CommandCtrlHolder tmpCtrl = MyPanel.Children[(int)(swap.Number1)] as CommandCtrlHolder;
            MyPanel.Children.RemoveAt((int)swap.Number1);
            MyPanel.Children.Insert((int)swap.Number2, tmpCtrl);
            RefreshIndentation();
            SignalModified();
        }
        #endregion

        #region CommandInsertDelete

        /// <summary>
        /// Removes CommandCount holders starting at Position; each removal shifts the next inserted
        /// holder into Position. The panel copy is found by Number, which still holds the
        /// pre-removal positions because RefreshIndentation runs only once at the end.
        /// </summary>
        public void UndoInsertOperation(InsertOperation insertion)
        {
            for (int i = 0; i < insertion.CommandCount; i++)
            {
                uint idx = MyCommands[(int)(insertion.Position)].Number;
                UnregisterEvents(MyCommands[(int)(insertion.Position)]);
                MyCommands.RemoveAt((int)(insertion.Position));
                for (int k = 0; k < MyPanel.Children.Count; k++)
                {
                    if (((MyPanel.Children[k]) as CommandCtrlHolder).Number == idx)
                    {
                        MyPanel.Children.RemoveAt(k);
                        break;
                    }
                }
            }
            RefreshIndentation();
            SignalModified();
        }

        public void RedoInsertOperation(InsertOperation insertion)
        {
            // Rebuilds every command from its recorded XML before either list is touched.
            List<Command> buf = new List<Command>();
            for (int i = 0; i < insertion.CommandCount; i++)
            {
                using (StringReader sr = new StringReader(insertion.CommandXml(i)))
                {
                    XmlTextReader reader = new XmlTextReader(sr);
                    reader.MoveToContent();
                    buf.Add(Command.FromXML(reader));
                }
            }
            // Inserting in reverse at one Position leaves the commands in recorded order: [X,Y,Z]
            // at 4 ends as X at 4, Y at 5 and Z at 6. Each is inserted collapsed and selected in
            // turn, so X ends up selected.
            for (int i = buf.Count - 1; i >= 0; i--)
            {
                InsertCommand(insertion.Position, buf[i], false);
            }
            RefreshIndentation();
            SignalModified();
        }

        /// <summary>
        /// Steps are reinserted at their recorded positions, the lowest first, so each lands where
        /// it stood. No CommandsDeleted or CommandsInserted event is raised.
        /// </summary>
        public void UndoDeleteOperation(DeleteOperation deletion)
        {
            // buf[i] corresponds to recorded entry i, which lets the ordered loop below pick
            // entries by index.
            List<Command> buf = new List<Command>();
            for (int i = 0; i < deletion.CountElements; i++)
            {
                using (StringReader sr = new StringReader(deletion.Xml(i)))
                {
                    XmlTextReader reader = new XmlTextReader(sr);
                    reader.MoveToContent();
                    buf.Add(Command.FromXML(reader));
                }
            }
            // Each recorded number is a position from before the deletion, so restoring the lower
            // positions first makes the higher ones valid again. Example: with 2 and 5 deleted
            // from 7 holders, inserting at 2 and then at 5 puts both back where they were.
            foreach (int i in Enumerable.Range(0, deletion.CountElements).OrderBy(k => deletion.Number(k)))
            {
                InsertCommand(deletion.Number(i), buf[i], false);
            }
            RefreshIndentation();
            SignalModified();
        }

        /// <summary>
        /// Removes holders by recorded Number, last entry first. Numbers are not refreshed until
        /// the end, so every holder still carries the position it had before this redo, which is
        /// what the recorded numbers refer to.
        /// </summary>
        public void RedoDeleteOperation(DeleteOperation deletion)
        {
            for (int i = deletion.CountElements - 1; i >= 0; i--)
            {
                uint idx = deletion.Number(i);
                for (int k = 0; k < MyPanel.Children.Count; k++)
                {
                    if (((MyPanel.Children[k]) as CommandCtrlHolder).Number == idx)
                    {
                        MyPanel.Children.RemoveAt(k);
                        break;
                    }
                }
                for (int k = 0; k < MyCommands.Count; k++)
                {
                    if (MyCommands[k].Number == idx)
                    {
                        UnregisterEvents(MyCommands[k]);
                        MyCommands.RemoveAt(k);
                        break;
                    }
                }
            }
            RefreshIndentation();
            SignalModified();
        }

        #endregion

        /// <summary>
        /// Focuses the holder numbered CurrentCommand - 1, that is the first selected holder, or
        /// the last holder when nothing is selected. With an empty list the value wraps to
        /// uint.MaxValue and no holder is focused.
        /// </summary>
        private void RefreshSelectionFocus()
        {
            uint myidx = CurrentCommand - 1;
            foreach (CommandCtrlHolder holder in MyPanel.Children)
            {
                if (holder.Number == myidx)
                {
                    holder.SetCommandFocus();//this focuses the CommandCtrlHolder by giving focus to the CommandCtrl wrapped inside the Holder
                }
            }
        }
        #region ContaintedCommands

        #region IndentationHandling
        /// <summary>
        /// Builds the numbers an operation should cover: selected holders other than Else, closing
        /// or start markers, plus, for each selected If, Loop or Matrix, its Else markers and
        /// closing marker. A closing marker enters the result only through its opener, index 0 is
        /// never included, and the result is sorted ascending.
        /// </summary>
        public List<uint> ComputeSelection()
        {
            List<uint> result = new List<uint>();
            for (int i = 1; i < MyCommands.Count; i++)
            {
                if (MyCommands[i].IsSelected && !(MyCommands[i].ContainedCtrl.GenericCommand is FakeCommandEndIf) &&
                    !(MyCommands[i].ContainedCtrl.GenericCommand is FakeCommandElse) && !(MyCommands[i].ContainedCtrl.GenericCommand is FakeCommandMatrixEnd) &&
                    !(MyCommands[i].ContainedCtrl.GenericCommand is FakeCommandStart) && !(MyCommands[i].ContainedCtrl.GenericCommand is FakeCommandEndLoop))
                {
                    result.Add(MyCommands[i].Number);
                    if (MyCommands[i].ContainedCtrl.GenericCommand is CommandIf)
                    {
                        for (int j = i + 1; j < MyCommands.Count; j++)
                        {
                            // Nested blocks sit at deeper Levels and RefreshIndentation gives Else
                            // and EndIf their If's Level, so the first EndIf at this Level closes
                            // this If and any Else before it belongs to it.
                            if (MyCommands[j].Level == MyCommands[i].Level)
                            {
                                if (MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandElse || MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandEndIf)
                                {
                                    if (MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandEndIf)
                                    {
                                        if (result.Contains(MyCommands[j].Number))
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            result.Add(MyCommands[j].Number);
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        if (!result.Contains(MyCommands[j].Number))
                                        {
                                            result.Add(MyCommands[j].Number);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (MyCommands[i].ContainedCtrl.GenericCommand is CommandLoop)
                    {
                        for (int j = i + 1; j < MyCommands.Count; j++)
                        {
                            if (MyCommands[j].Level == MyCommands[i].Level && MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandEndLoop)
                            {
                                if (result.Contains(MyCommands[j].Number))
                                {
                                    break;
                                }
                                else
                                {
                                    result.Add(MyCommands[j].Number);
                                    break;
                                }
                            }
                        }
                    }
                    if (MyCommands[i].ContainedCtrl.GenericCommand is CommandMatrix)
                    {
                        for (int j = i + 1; j < MyCommands.Count; j++)
                        {
                            if (MyCommands[j].Level == MyCommands[i].Level && MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandMatrixEnd)
                            {
                                if (result.Contains(MyCommands[j].Number))
                                {
                                    break;
                                }
                                else
                                {
                                    result.Add(MyCommands[j].Number);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            result.Sort();
            return result;
        }

        /// <summary>
        /// Removes holder Number idx and records its XML in operation; for an If, Loop or Matrix it
        /// also removes the matching Else, EndIf, EndLoop or MatrixEnd by recursion, while the
        /// commands between the markers stay in the list. Numbers are not refreshed during the
        /// call, so all lookups use positions from before the deletion and the caller must call
        /// RefreshIndentation afterwards.
        /// </summary>
        private void DeleteNumber(uint idx, DeleteOperation operation)
        {
            // Holder 0 is never deleted and numbers above Count are ignored; an idx whose holder
            // is already gone matches nothing and records nothing.
            if (idx <= 0 || idx > MyCommands.Count)
            {
                return;
            }
            for (int i = 0; i < MyPanel.Children.Count; i++)
            {
                if (((MyPanel.Children[i]) as CommandCtrlHolder).Number == idx)
                {
                    MyPanel.Children.RemoveAt(i);
                    break;
                }
            }
            for (int i = 0; i < MyCommands.Count; i++)
            {
                if (MyCommands[i].Number == idx)
                {
                    UnregisterEvents(MyCommands[i]);
                    using (StringWriter sw = new StringWriter())
                    {
                        XmlTextWriter writer = new XmlTextWriter(sw);
                        MyCommands[i].ContainedCtrl.GenericCommand.WriteToXml(writer);
                        writer.Flush();
                        sw.Flush();
                        // Records the pre-deletion position, which UndoDeleteOperation reinserts
                        // at. The opener is recorded before the markers removed by the recursion
                        // below.
                        operation.Add(idx, sw.ToString());
                    }
                    if (MyCommands[i].ContainedCtrl.GenericCommand is CommandIf)
                    {
                        for (int j = i + 1; j < MyCommands.Count; j++)
                        {
                            if (MyCommands[j].Level == MyCommands[i].Level)
                            {
                                if (MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandElse || MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandEndIf)
                                {
                                    if (MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandEndIf)
                                    {
                                        DeleteNumber(MyCommands[j].Number, operation);
                                        break;
                                    }
                                    else
                                    {
                                        DeleteNumber(MyCommands[j].Number, operation);
                                        // The recursive call removed the Else from MyCommands and
                                        // shifted the next entry into j, so j is stepped back to
                                        // examine that entry.
                                        j--;
                                    }
                                }
                            }
                        }
                    }
                    if (MyCommands[i].ContainedCtrl.GenericCommand is CommandLoop)
                    {
                        for (int j = i + 1; j < MyCommands.Count; j++)
                        {
                            if (MyCommands[j].Level == MyCommands[i].Level && MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandEndLoop)
                            {
                                DeleteNumber(MyCommands[j].Number, operation);
                                break;
                            }
                        }
                    }
                    if (MyCommands[i].ContainedCtrl.GenericCommand is CommandMatrix)
                    {
                        for (int j = i + 1; j < MyCommands.Count; j++)
                        {
                            if (MyCommands[j].Level == MyCommands[i].Level && MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandMatrixEnd)
                            {
                                DeleteNumber(MyCommands[j].Number, operation);
                                break;
                            }
                        }
                    }
                    // i still points at the opener because every recursive removal was at a later
                    // index.
                    MyCommands.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// idx is a list position, as passed by RefreshIndentation. Positions 0 and 1 cannot move
        /// up, so nothing moves above position 0. Otherwise a move is refused only when this holder
        /// and the one above are both structural (If, Else, closing markers, Loop, Matrix), so a
        /// plain command may move past a marker into or out of a block.
        /// </summary>
        public bool CanMoveUp(uint idx)
        {

            if (idx <= 1)
            {
                return false;
            }
            else
            {
                if (MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is CommandIf ||
                    MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is FakeCommandEndIf || MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is FakeCommandElse ||
                    MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is FakeCommandEndLoop || MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is FakeCommandMatrixEnd ||
                    MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is CommandMatrix || MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is CommandLoop)
                {
                    if (MyCommands[(int)(idx - 1)].ContainedCtrl.GenericCommand is CommandIf ||
                    MyCommands[(int)(idx - 1)].ContainedCtrl.GenericCommand is FakeCommandEndIf || MyCommands[(int)(idx - 1)].ContainedCtrl.GenericCommand is FakeCommandElse ||
                    MyCommands[(int)(idx - 1)].ContainedCtrl.GenericCommand is FakeCommandEndLoop || MyCommands[(int)(idx - 1)].ContainedCtrl.GenericCommand is FakeCommandMatrixEnd ||
                    MyCommands[(int)(idx - 1)].ContainedCtrl.GenericCommand is CommandMatrix || MyCommands[(int)(idx - 1)].ContainedCtrl.GenericCommand is CommandLoop)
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
        }

        /// <summary>
        /// Mirrors CanMoveUp: position 0 and the last position cannot move down, and two adjacent
        /// structural holders cannot be exchanged.
        /// </summary>
        public bool CanMoveDown(uint idx)
        {
            if (idx == 0)
            {
                return false;
            }

            if (idx == MyCommands.Count - 1)
            {
                return false;
            }

            if (MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is CommandIf ||
                MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is FakeCommandEndIf || MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is FakeCommandElse ||
                MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is FakeCommandEndLoop || MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is FakeCommandMatrixEnd ||
                MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is CommandMatrix || MyCommands[(int)(idx)].ContainedCtrl.GenericCommand is CommandLoop)
            {
                if (MyCommands[(int)(idx + 1)].ContainedCtrl.GenericCommand is CommandIf ||
                    MyCommands[(int)(idx + 1)].ContainedCtrl.GenericCommand is FakeCommandEndIf || MyCommands[(int)(idx + 1)].ContainedCtrl.GenericCommand is FakeCommandElse ||
                    MyCommands[(int)(idx + 1)].ContainedCtrl.GenericCommand is FakeCommandEndLoop || MyCommands[(int)(idx + 1)].ContainedCtrl.GenericCommand is FakeCommandMatrixEnd ||
                    MyCommands[(int)(idx + 1)].ContainedCtrl.GenericCommand is CommandMatrix || MyCommands[(int)(idx + 1)].ContainedCtrl.GenericCommand is CommandLoop)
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

        /// <summary>
        /// Unhooks and drops every holder; Select on the empty list selects nothing, and the empty
        /// sequence is marked modified.
        /// </summary>
        public void Clear()
        {
            foreach (CommandCtrlHolder holder in MyCommands)
            {
                UnregisterEvents(holder);
            }
            MyCommands.Clear();
            MyPanel.Children.Clear();
            RefreshIndentation();
            this.Select((uint)MyCommands.Count);
            SignalModified();
        }

        public uint CommandCount
        {
            get { return (uint)MyCommands.Count; }
        }

        /// <summary>
        /// One past the first selected holder, which is the position just below it and the point
        /// where Paste inserts; Count when nothing is selected. Example: with holder 3 selected
        /// this returns 4.
        /// </summary>
        public uint CurrentCommand
        {
            get
            {
                for (int i = 0; i < MyCommands.Count; i++)
                {
                    CommandCtrlHolder holder = MyCommands[i];
                    if (holder.IsSelected)
                    {
                        return holder.Number + 1;
                    }
                }
                return (uint)MyCommands.Count;
            }
        }

        /// <summary>
        /// Lowest selected Number + 1, or Count when nothing is selected; compared with
        /// LastSelected in SelectedCommandCtrl.
        /// </summary>
        public uint FirstSelected
        {
            get
            {
                uint result = (uint)MyCommands.Count;
                for (int i = 0; i < MyCommands.Count; i++)
                {
                    CommandCtrlHolder holder = MyCommands[i];
                    if (holder.IsSelected)
                    {
                        result = Math.Min(holder.Number + 1, result);
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Highest selected Number + 1, or 0 when nothing is selected.
        /// </summary>
        public uint LastSelected
        {
            get
            {
                uint result = 0;
                for (int i = 0; i < MyCommands.Count; i++)
                {
                    CommandCtrlHolder holder = MyCommands[i];
                    if (holder.IsSelected)
                    {
                        result = Math.Max(holder.Number + 1, result);
                    }
                }
                return result;
            }
        }


        /// <summary>
        /// One pass derives Level and Number from the order: an opener takes the current level and
        /// opens one deeper, a closer steps back one level and takes it, and Else takes its If's
        /// level without changing the counter. Example: [S, If, A, Else, B, EndIf, C] gives levels
        /// 0,0,1,0,1,0,0 and Numbers 0 to 6. Every lookup by Number depends on this renumbering
        /// after each change.
        /// </summary>
        private void RefreshIndentation()
        {
            uint level = 0;
            uint number = 0;
            for (int i = 0; i < MyCommands.Count; i++)
            {
                CommandCtrlHolder holder = MyCommands[i];
                Command cmd = holder.ContainedCtrl.GenericCommand;
                if (cmd is FakeCommandElse)
                {
                    holder.Level = level - 1;
                }
                else
                {
                    if (cmd is FakeCommandEndIf || cmd is FakeCommandEndLoop || cmd is FakeCommandMatrixEnd)
                    {
                        level -= 1;
                        holder.Level = level;
                    }
                    else
                    {
                        if (cmd is CommandLoop || cmd is CommandIf || cmd is CommandMatrix)
                        {
                            holder.Level = level;
                            level += 1;
                        }
                        else
                        {
                            holder.Level = level;
                        }
                    }
                }
                holder.Number = number;
                number += 1;
                holder.UpdateIndentation();
                // Every holder except the last gets a bottom margin of 1, which separates
                // neighbouring holders.
                if ((i == MyCommands.Count - 1))
                {
                    holder.Margin = new Thickness(0, 0, 0, 0);
                }
                else
                {
                    holder.Margin = new Thickness(0, 0, 0, 1);
                }
                MyCommands[i].AllowDown = true;
                MyCommands[i].AllowUp = true;
            }
            //set all upwards and downwards signs after refreshing the indentation levels
            for (int i = 0; i < MyCommands.Count; i++)
            {
                // CanMoveUp and CanMoveDown take i as a list position, which now equals the
                // holder's Number.
                MyCommands[i].AllowUp = CanMoveUp((uint)i);
                MyCommands[i].AllowDown = CanMoveDown((uint)i);
            }
        }

        /// <summary>
        /// Snapshots each command as an XML string, so the undo record keeps the content as it was
        /// at insertion time.
        /// </summary>
        private static InsertOperation CreateInsertion(uint position, IEnumerable<Command> commands)
        {
            List<string> strings = new List<string>();
            foreach (Command command in commands)
            {
                using (StringWriter sw = new StringWriter())
                {
                    XmlTextWriter writer = new XmlTextWriter(sw);
                    command.WriteToXml(writer);
                    writer.Flush();
                    sw.Flush();
                    strings.Add(sw.ToString());
                }
            }
            InsertOperation result = new InsertOperation(position, strings);
            return result;
        }

        /// <summary>
        /// Inserts in reverse at position so the array keeps its order. Only commands[0] is
        /// expanded, and only when bExpandFirst is true; being inserted last, it also ends up
        /// selected. A single CommandsInserted record covers the whole batch.
        /// </summary>
        public void InsertCommands(uint position, Command[] commands, bool bExpandFirst = true)
        {
            for (int i = commands.Length - 1; i >= 0; i--)
            {
                InsertCommand(position, commands[i], bExpandFirst && (i == 0));
            }
            if (CommandsInserted != null)
            {
                CommandsInserted(CreateInsertion(position, commands));
            }
            SignalModified();
        }

        /// <summary>
        /// Puts one holder at position in both lists, renumbers, and selects it by its new Number,
        /// which equals position. Raises no event, so callers decide whether to record the
        /// insertion.
        /// </summary>
        private void InsertCommand(uint position, Command command, bool bExpand)
        {
            CommandCtrlHolder holder = CommandCtrlHolder.FromCommand(command, MyRequestRobotHardwareHandler, MyRequestRobotMasterHandler);
            holder.IsExpanded = bExpand;
            RegisterEvents(holder);
            MyPanel.Children.Insert((int)position, holder);
            MyCommands.Insert((int)position, holder);
            RefreshIndentation();
            Select(holder.Number);
        }

        /// <summary>
        /// Reads a CopyCommands or CutCommands fragment and inserts its commands below the first
        /// selected holder, or at the end, then raises CommandsInserted. For a cut it rewrites the
        /// clipboard as a copy and raises RequestCut so the source control can remove the
        /// originals. Any parse error discards everything read and logs it, so a bad fragment
        /// inserts nothing.
        /// </summary>
        public void Paste()
        {
            if (Clipboard.ContainsData("BELBEFEN.ProgramFragment"))
            {
                //parse the data into commands
                List<uint> numbers = new List<uint>();
                List<Command> commands = new List<Command>();
                bool bCut = false;
                Guid id = Guid.Empty;
                try
                {
                    string xmlTextBuffer = Clipboard.GetData("BELBEFEN.ProgramFragment") as string;
                    using (StringReader sr = new StringReader(xmlTextBuffer))
                    {
                        using (XmlTextReader reader = new XmlTextReader(sr))
                        {
                            reader.MoveToContent();
                            if (reader.Name == "CopyCommands" || reader.Name == "CutCommands")
                            {
                                if (reader.Name == "CutCommands")
                                {
                                    bCut = true;
                                }
                                // Count limits how many top-level elements are read; Id names the
                                // control that wrote the fragment.
                                int count = Int32.Parse(reader.GetAttribute("Count"), System.Globalization.CultureInfo.InvariantCulture);
                                id = Guid.Parse(reader.GetAttribute("Id"));
                                int read = 0;
                                while (reader.Read())
                                {
                                    //all direct child nodes of the fragment have to be loaded and added to the commands list
                                    if (reader.NodeType == XmlNodeType.Element)
                                    {
                                        Command cmd = Command.FromXML(reader);
                                        commands.Add(cmd);
                                        read++;
                                        // Stops once Count commands are read; a fragment with
                                        // fewer elements is read to its end.
                                        if (read >= count)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    commands.Clear();
                    numbers.Clear();
                    MyLog.Error(App.LoadString("FailedPaste", e.ToString()));
                }
                if (commands.Count > 0)
                {
                    // pos stays fixed, so inserting from last to first at pos keeps the fragment's
                    // order.
                    uint pos = this.CurrentCommand;
                    for (int i = commands.Count - 1; i >= 0; i--)
                    {
                        // The original cmdNr values are collected for RequestCut before cmdNr is
                        // overwritten with Int32.MaxValue. numbers ends up in reverse order, which
                        // Cut handles because it sorts its own copy.
                        numbers.Add((uint)(commands[i].cmdNr));
                        commands[i].cmdNr = Int32.MaxValue;
                        CommandCtrlHolder holder = CommandCtrlHolder.FromCommand(commands[i], MyRequestRobotHardwareHandler, MyRequestRobotMasterHandler);
                        RegisterEvents(holder);
                        MyPanel.Children.Insert((int)pos, holder);
                        MyCommands.Insert((int)pos, holder);
                    }

                    if (CommandsInserted != null)
                    {
                        CommandsInserted(CreateInsertion(pos, commands));
                    }
                    // Rewriting the clipboard as CopyCommands under this control's Id makes a
                    // second paste of the same data a plain copy that requests no further cut.
                    if (bCut)
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            using (XmlTextWriter writer = new XmlTextWriter(ms, System.Text.Encoding.UTF8))
                            {
                                writer.Formatting = Formatting.Indented;
                                writer.Indentation = 2;
                                writer.IndentChar = ' ';
                                writer.WriteStartElement("CopyCommands");
                                writer.WriteAttributeString("Count", 
                                    commands.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                writer.WriteAttributeString("Id", MyId.ToString());
                                foreach (Command cmd in commands)
                                {
                                    cmd.WriteToXml(writer);
                                }
                                writer.WriteEndElement();
                                writer.Flush();
                                ms.Seek(0, SeekOrigin.Begin);
                                string txt = new StreamReader(ms, System.Text.Encoding.UTF8).ReadToEnd();
                                Clipboard.SetData("BELBEFEN.ProgramFragment", txt);
                            }
                        }
                        // id is the Id read from the fragment, not MyId, so the request addresses
                        // the control the commands were cut from.
                        RequestCut(numbers, id);
                    }
                    RefreshIndentation();
                    SignalModified();
                }
            }
        }

        /// <summary>
        /// Removes the holders whose Numbers are listed, but only when id equals MyId; requests
        /// meant for other controls are ignored. Numbers are processed highest first, holder 0 is
        /// kept, and unlike DeleteNumber block markers are not removed with their opener. All
        /// removals go into one DeleteOperation raised through CommandsDeleted.
        /// </summary>
        public void Cut(IEnumerable<uint> numbers, Guid id)
        {
            if (MyId == id)
            {
                if (numbers.Count() > 0)
                {
                    DeleteOperation operation = new DeleteOperation();
                    List<uint> copy = new List<uint>();
                    copy.AddRange(numbers);
                    copy.Sort();
                    for (int j = copy.Count - 1; j >= 0; j--)
                    {
                        uint idx = copy[j];
                        for (int i = 0; i < MyPanel.Children.Count; i++)
                        {
                            if (((MyPanel.Children[i]) as CommandCtrlHolder).Number == idx)
                            {
                                // Holder 0 is found but left in place; the same check guards the
                                // MyCommands loop below.
                                if (idx != 0)
                                {
                                    MyPanel.Children.RemoveAt(i);
                                }
                                break;
                            }
                        }
                        for (int i = 0; i < MyCommands.Count; i++)
                        {
                            if (MyCommands[i].Number == idx)
                            {
                                if (idx != 0)
                                {
                                    UnregisterEvents(MyCommands[i]);
                                    using (StringWriter sw = new StringWriter())
                                    {
                                        XmlTextWriter writer = new XmlTextWriter(sw);
                                        MyCommands[i].ContainedCtrl.GenericCommand.WriteToXml(writer);
                                        writer.Flush();
                                        sw.Flush();
                                        operation.Add(MyCommands[i].Number, sw.ToString());
                                    }
                                    MyCommands.RemoveAt(i);
                                }
                                break;
                            }
                        }
                    }
                    if (CommandsDeleted != null)
                    {
                        CommandsDeleted(operation);
                    }
                    RefreshIndentation();
                    SignalModified();
                }
            }
        }

        /// <summary>
        /// Writes a CopyCommands root carrying Count and this control's Id, then the XML of each
        /// listed command in list order, and puts the text on the clipboard. A number with no
        /// holder writes no element.
        /// </summary>
        public void CopyCommandsToClipboard(List<uint> commands)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter writer = new XmlTextWriter(ms, System.Text.Encoding.UTF8))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.Indentation = 2;
                    writer.IndentChar = ' ';
                    writer.WriteStartElement("CopyCommands");
                    writer.WriteAttributeString("Count",
                        commands.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Id", MyId.ToString());
                    foreach (uint cmdNr in commands)
                    {
                        foreach (CommandCtrlHolder holder in MyCommands)
                        {
                            if (holder.Number == cmdNr)
                            {
                                holder.ContainedCtrl.GenericCommand.WriteToXml(writer);
                                break;
                            }
                        }
                    }
                    writer.WriteEndElement();
                    // Flushing before rewinding puts all buffered XML into the stream before it is
                    // read back as text.
                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);
                    string txt = new StreamReader(ms, System.Text.Encoding.UTF8).ReadToEnd();
                    Clipboard.SetData("BELBEFEN.ProgramFragment", txt);
                }
            }
        }

        /// <summary>
        /// Same format with a CutCommands root; nothing is removed here. A paste of this fragment
        /// raises RequestCut, and Cut removes the originals only in the control whose MyId matches.
        /// </summary>
        public void CutCommandsToClipboard(List<uint> commands)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter writer = new XmlTextWriter(ms, System.Text.Encoding.UTF8))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.Indentation = 2;
                    writer.IndentChar = ' ';
                    writer.WriteStartElement("CutCommands");
                    writer.WriteAttributeString("Count",
                        commands.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("Id", MyId.ToString());
                    foreach (uint cmdNr in commands)
                    {
                        foreach (CommandCtrlHolder holder in MyCommands)
                        {
                            if (holder.Number == cmdNr)
                            {
                                holder.ContainedCtrl.GenericCommand.WriteToXml(writer);
                                break;
                            }
                        }
                    }
                    writer.WriteEndElement();
                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);
                    string txt = new StreamReader(ms, System.Text.Encoding.UTF8).ReadToEnd();
                    Clipboard.SetData("BELBEFEN.ProgramFragment", txt);
                }
            }
        }

        /// <summary>
        /// Checks only that the fragment format is present, not that Paste can parse it.
        /// </summary>
        public bool CanPaste
        {
            get
            {
                return Clipboard.ContainsData("BELBEFEN.ProgramFragment");
            }
        }
        #endregion

        #region RegisterEvents
        /// <summary>
        /// Every holder placed in the lists is hooked here and must be unhooked with
        /// UnregisterEvents when it is removed, so a discarded holder cannot drive selection, moves
        /// or deletion.
        /// </summary>
        private void RegisterEvents(CommandCtrlHolder ctrl)
        {
            ctrl.SelectionRequested += Ctrl_SelectionRequested;
            ctrl.DeselectionRequested += Ctrl_DeselectionRequested;
            ctrl.DeletionRequested += Ctrl_DeletionRequested;
            ctrl.MoveUpRequested += Ctrl_MoveUpRequested;
            ctrl.MoveDownRequested += Ctrl_MoveDownRequested;
            ctrl.AddSelectionRequest += Ctrl_AddSelectionRequest;
            ctrl.RemoveSelectionRequest += Ctrl_RemoveSelectionRequest;
            ctrl.SelectUpToRequest += Ctrl_SelectUpToRequest;
            ctrl.SetStartRequest += Ctrl_SetStartRequest;
            ctrl.ValueChanged += Ctrl_ValueChanged;
        }

        private void UnregisterEvents(CommandCtrlHolder ctrl)
        {
            ctrl.SelectionRequested -= Ctrl_SelectionRequested;
            ctrl.DeselectionRequested -= Ctrl_DeselectionRequested;
            ctrl.DeletionRequested -= Ctrl_DeletionRequested;
            ctrl.MoveUpRequested -= Ctrl_MoveUpRequested;
            ctrl.MoveDownRequested -= Ctrl_MoveDownRequested;
            ctrl.AddSelectionRequest -= Ctrl_AddSelectionRequest;
            ctrl.RemoveSelectionRequest -= Ctrl_RemoveSelectionRequest;
            ctrl.SelectUpToRequest -= Ctrl_SelectUpToRequest;
            ctrl.SetStartRequest -= Ctrl_SetStartRequest;
            ctrl.ValueChanged -= Ctrl_ValueChanged;
        }

        /// <summary>
        /// Converts a holder Number into a position that leaves out index 0 and the Loop, If, Else,
        /// EndIf, EndLoop and MatrixEnd holders before it, then raises SetStartRequest. Example: in
        /// [S, Loop, A, EndLoop, B], B (4) starts from 3 and loses 1 for Loop and 1 for EndLoop,
        /// giving 1; A gives 0. Nothing happens without a subscriber.
        /// </summary>
        private void SetStart(uint number)
        {
            if (SetStartRequest != null)
            {
                uint num = number - 1;
                for (int i = 1; i < MyCommands.Count; i++)
                {
                    // Only holders before the target are counted.
                    if (MyCommands[i].Number == number)
                    {
                        break;
                    }
                    if (MyCommands[i].ContainedCtrl.GenericCommand is CommandLoop ||
                        MyCommands[i].ContainedCtrl.GenericCommand is CommandIf ||
                        MyCommands[i].ContainedCtrl.GenericCommand is FakeCommandElse ||
                        MyCommands[i].ContainedCtrl.GenericCommand is FakeCommandEndIf ||
                        MyCommands[i].ContainedCtrl.GenericCommand is FakeCommandMatrixEnd ||
                        MyCommands[i].ContainedCtrl.GenericCommand is FakeCommandEndLoop)
                    {
                        num -= 1;
                    }
                }
                SetStartRequest(num);
            }
        }
        #endregion

        private void Ctrl_RemoveSelectionRequest(uint idx)
        {
            RemoveSelection(idx);
        }

        private void Ctrl_AddSelectionRequest(uint idx)
        {
            AddSelection(idx);
        }

        /// <summary>
        /// idx is a list position: the holder at idx-1 moves to idx, so the holder at idx moves up
        /// by one. The exchange is recorded as (idx-1, idx) before it happens, and positions 0 and
        /// 1 are refused so position 0 is never swapped.
        /// </summary>
        public void MoveUp(uint idx)
        {
            if (idx <= 1)
            {
                return;
            }
            if (CommandsSwapped != null)
            {
                CommandsSwapped(new SwapCommands(idx - 1, idx));
            }
            CommandCtrlHolder tmp = MyCommands[(int)(idx - 1)];
            MyCommands.RemoveAt((int)(idx - 1));
            MyCommands.Insert((int)idx, tmp);
            CommandCtrlHolder tmpCtrl = MyPanel.Children[(int)(idx - 1)] as CommandCtrlHolder;
            MyPanel.Children.RemoveAt((int)(idx - 1));
            MyPanel.Children.Insert((int)idx, tmpCtrl);
            RefreshIndentation();
            SignalModified();
        }

        /// <summary>
        /// The holder at idx+1 moves to idx, exchanging the pair; it is recorded as (idx, idx+1),
        /// which UndoSwapCommands replays as the same exchange.
        /// </summary>
        public void MoveDown(uint idx)
        {
            if (idx > this.MyCommands.Count)
            {
                return;
            }
            if (CommandsSwapped != null)
            {
                CommandsSwapped(new SwapCommands(idx, idx + 1));
            }
            CommandCtrlHolder tmp = MyCommands[(int)(idx + 1)];
            MyCommands.RemoveAt((int)(idx + 1));
            MyCommands.Insert((int)idx, tmp);
            CommandCtrlHolder tmpCtrl = MyPanel.Children[(int)(idx + 1)] as CommandCtrlHolder;
            MyPanel.Children.RemoveAt((int)(idx + 1));
            MyPanel.Children.Insert((int)idx, tmpCtrl);
            RefreshIndentation();
            SignalModified();
        }

        public event InsertionHandler CommandsInserted;

        private void Ctrl_MoveDownRequested(uint idx)
        {
            MoveDown(idx);
        }

        private void Ctrl_MoveUpRequested(uint idx)
        {
            MoveUp(idx);
        }

        public event DeletionHandler CommandsDeleted;

        /// <summary>
        /// Removes one holder together with its block markers via DeleteNumber and raises the
        /// result as one DeleteOperation; unlike DeleteSelected, it does not consult AllowDelete.
        /// </summary>
        private void Ctrl_DeletionRequested(uint idx)
        {
            DeleteOperation myOperation = new DeleteOperation();
            DeleteNumber(idx, myOperation);
            if (CommandsDeleted != null)
            {
                CommandsDeleted(myOperation);
            }
            RefreshIndentation();
            SignalModified();
        }

        #region Delete/Copy/Paste/Cut

        public void SelectCommand(uint cmdNr)
        {
            Select(cmdNr);
        }

        /// <summary>
        /// Returns false when no holder has that Number.
        /// </summary>
        public bool IsSelected(uint cmdNr)
        {
            foreach (CommandCtrlHolder holder in MyCommands)
            {
                if (holder.Number == cmdNr)
                {
                    return holder.IsSelected;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes the selected holders except holder 0 and those with AllowDelete false, highest
        /// Number first. The order matters because DeleteNumber rejects numbers above the shrinking
        /// Count: with 5 holders and 2, 3 and 4 selected, ascending order would leave Count at 3
        /// when 4 came up, so 4 would be skipped.
        /// </summary>
        public void DeleteSelected()
        {
            List<uint> selected = new List<uint>();
            for (int i = 0; i < MyCommands.Count; i++)
            {
                if (MyCommands[i].IsSelected && MyCommands[i].Number != 0 && MyCommands[i].AllowDelete == true)
                {
                    selected.Add(MyCommands[i].Number);
                }
            }
            if (selected.Count == 0)
            {
                return;
            }
            DeleteOperation myOperation = new DeleteOperation();
            for (int i = selected.Count - 1; i >= 0; i--)
            {
                DeleteNumber(selected[i], myOperation);
            }
            if (CommandsDeleted != null)
            {
                CommandsDeleted(myOperation);
            }
            RefreshIndentation();
            SignalModified();
        }

        /// <summary>
        /// Returns false when no holder has that Number.
        /// </summary>
        public bool AllowDelete(uint cmdNr)
        {
            foreach (CommandCtrlHolder holder in MyCommands)
            {
                if (holder.Number == cmdNr)
                {
                    return holder.AllowDelete;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Collapses every holder, selected or not.
        /// </summary>
        public void CollapseAll()
        {
            foreach (CommandCtrlHolder holder in MyPanel.Children)
            {
                holder.IsExpanded = false;
            }
        }

        /// <summary>
        /// Only selected holders are expanded; the others keep their current state.
        /// </summary>
        public void ExpandSelection()
        {
            foreach (CommandCtrlHolder holder in MyPanel.Children)
            {
                if (holder.IsSelected)
                {
                    holder.IsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Only selected holders are collapsed; the others keep their current state.
        /// </summary>
        public void CollapseSelection()
        {
            foreach (CommandCtrlHolder holder in MyPanel.Children)
            {
                if (holder.IsSelected)
                {
                    holder.IsExpanded = false;
                }
            }
        }
        #endregion

        private void Ctrl_SelectUpToRequest(uint idx)
        {
            SelectUpTo(idx);
        }

        /// <summary>
        /// Maps a number counted without Else and closing markers onto a holder and marks only that
        /// holder active. The walk starts at index 1, and each Else, EndIf, MatrixEnd or EndLoop it
        /// passes raises the target by one. Example: in [S, A, If, B, EndIf, C] with cmdNr 3 the
        /// target is 4, the EndIf at 4 raises it to 5, and C becomes active. If nothing matches,
        /// every holder becomes inactive.
        /// </summary>
        public void SetActiveCommand(uint cmdNr)
        {
            uint num = cmdNr + 1;
            uint i = 0;
            bool bSet = false;
            for (int j = 1; j < MyCommands.Count; j++)
            {
                if (MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandElse ||
                    MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandEndIf ||
                    MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandMatrixEnd ||
                    MyCommands[j].ContainedCtrl.GenericCommand is FakeCommandEndLoop)
                {
                    num += 1;
                }
                else
                {
                    if (MyCommands[j].Number == num)
                    {
                        i = (uint)j;
                        bSet = true;
                        break;
                    }
                }
            }
            for (int j = 0; j < MyCommands.Count; j++)
            {
                MyCommands[j].IsActive = bSet && j == i;
            }
        }

        /// <summary>
        /// Clears the active mark on every holder.
        /// </summary>
        public void SetNoActiveCommand()
        {
            foreach (CommandCtrlHolder holder in MyCommands)
            {
                holder.IsActive = false;
            }
        }

        private void Ctrl_SetStartRequest(uint idx)
        {
            SetStart(idx);
        }
    }
}
