using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaLix.PkgTextEdit
{
    /// <summary>
    /// Buffer for undo of edit operation
    /// </summary>
    public sealed class UndoBuffer
    {
        /// <summary>
        /// Entries up to MyCurrentIndex are applied and can be undone; entries after it can be
        /// redone.
        /// </summary>
        private List<EditOperation> MyOperations = new List<EditOperation>();
        /// <summary>
        /// -1 means nothing is left to undo, which is also the state after Clear.
        /// </summary>
        private int MyCurrentIndex = -1;

        /// <summary>
        /// Default constructor
        /// </summary>
        public UndoBuffer()
        {
        }

        /// <summary>
        /// Check if undo operation is available
        /// </summary>
        public bool CanUndo
        {
            get
            {
                return (MyCurrentIndex >= 0);
            }
        }

        /// <summary>
        /// Check if redo operation is available
        /// </summary>
        public bool CanRedo
        {
            get
            {
                return (MyCurrentIndex < MyOperations.Count - 1);
            }
        }

        /// <summary>
        /// Push an operation on the undo stack. This deletes the redo operations.
        /// </summary>
        /// <param name="operation">Operation to push onto the stack</param>
        public void Push(EditOperation operation)
        {
            // delete redo buffer
            while (MyOperations.Count > MyCurrentIndex + 1)
            {
                // A new edit discards the redo history. Example: with three entries and index 0
                // after two undos, entries 1 and 2 are removed, the new one lands at 1, and the
                // index becomes 1.
                MyOperations.RemoveAt(MyCurrentIndex + 1);
            }

            // push operation
            MyOperations.Add(operation);
            MyCurrentIndex++;
        }

        /// <summary>
        /// Pop an operation from the undo stack.
        /// </summary>
        /// <returns>The operation that is popped.</returns>
        public EditOperation Pop()
        {
            if (MyCurrentIndex < 0)
            {
                throw new InvalidOperationException();
            }

            if (MyCurrentIndex >= MyOperations.Count)
            {
                throw new InvalidOperationException();
            }

            // The entry stays in the list after moving back, so Stash can return it again for
            // redo.
            EditOperation operation = MyOperations[MyCurrentIndex];
            MyCurrentIndex--;
            return operation;
        }

        /// <summary>
        /// Move forward in the redo operation
        /// </summary>
        /// <returns>The operation that is moved forward</returns>
        public EditOperation Stash()
        {
            // Throws when no entry follows the current index.
            if (MyCurrentIndex >= MyOperations.Count - 1)
            {
                throw new InvalidOperationException();
            }

            EditOperation operation = MyOperations[MyCurrentIndex + 1];
            MyCurrentIndex++;

            return operation;
        }

        /// <summary>
        /// Reset the buffer
        /// </summary>
        public void Clear()
        {
            MyOperations.Clear();
            MyCurrentIndex = -1;
        }
    }
}
