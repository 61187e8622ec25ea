/*
 * Keeps up to ten text-edit mementos in a circular array for undo and redo. Storing through the
 * setter writes at index, advances it with wraparound, and clears the redo count. Undo moves index
 * back and redo moves it forward, each returning the slot just before index, and each throws when
 * its counter allows no step.
 */
using System;
using System.Windows.Forms;

namespace Programs
{
    using log4net;

    class CaretakerTE
    {
        private static readonly ILog log = LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Count of states that can be stepped back through, capped at 9; undo needs it above 1
        /// because it returns the state before the latest.
        /// </summary>
        private int cntBack;
        private int cntForth;
        /// <summary>
        /// Next slot to write; the current state sits at index - 1, which wraps to 9.
        /// </summary>
        private int index;
        private MementoTE[] _memento = new MementoTE[10];

        public CaretakerTE()
        {}

        /// <summary>
        /// when set: store a memento, when get: get and restore a memento
        /// </summary>
        public MementoTE Memento
        {
            get {
                if (cntBack > 1)
                {
                    cntBack--;
                    cntForth++;
                    if (cntForth >= 9) cntForth = 9;
                    index--;
                    if (index < 0) index = 9;
                }
                else
                {
                    throw new Exception("currently no undo possible");
                }
                // Example: after storing A at 0 and B at 1, index is 2 and cntBack is 2; undo
                // moves index to 1 and returns slot 0, which holds A.
                return _memento[index == 0 ? 9 : index - 1];
            }

            set {
                String svr = "StoreMemento at index " + index;
                _memento[index] = value;
                cntBack++;
                if (cntBack > 9) cntBack = 9;
                // A new store discards any redo history.
                cntForth = 0;
                index++;
                if (index > 9) index = 0;
                svr += " CntBack is now " + cntBack + " CntForth is now " + cntForth;
            }
        }

        public MementoTE UndoMemento()
        {
            int j = 0;
            if (cntBack > 1)
            {
                cntBack--;
                cntForth++;
                if (cntForth >= 9) cntForth = 9;
                index--;
                if (index < 0) index = 9;
                j = index - 1;
                if (j < 0) j = 9;
            }
            else
            {
                throw new Exception("TextEdit: Currently no UnDo possible");
            }
            return _memento[j];
        }

        public MementoTE RedoMemento()
        {
            int j = 0;
            if (cntForth > 0)
            {
                cntBack++;
                if (cntBack > 9) cntBack = 9;
                cntForth--;
                index++;
                if (index > 9) index = 0;
                // Continuing the undo example, redo moves index back to 2 and returns slot 1,
                // which holds B.
                j = index - 1;
                if (j < 0) j = 9;
            }
            else
            {
                throw new Exception("TextEdit: Currently no redo possible");
            }
            return _memento[j];
        }
    }
}
