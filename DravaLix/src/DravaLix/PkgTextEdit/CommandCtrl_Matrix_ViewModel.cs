/*
 * Holds six nullable strings, three VariablePos values, VariableTarget and two counters, and
 * notifies INotifyPropertyChanged listeners when one changes by content. Unlike the nameof-based
 * classes, each setter passes the property name as a string literal, so these literals have to be
 * kept equal to the property names by hand.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_Matrix_ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The fields begin as null; the first non-null assignment, including "", always counts as
        /// a change.
        /// </summary>
        private string _variablePosA;
        private string _variablePosB;
        private string _variablePosC;
        private string _variableTarget;
        private string _variableCounterX;
        private string _variableCounterY;

        public string VariablePosA
        {
            get { return _variablePosA; }
            set
            {
                // Comparison is by string contents and handles null on either side, so setting "x"
                // twice in a row raises only one event.
                if (_variablePosA != value)
                {
                    // Storing the value before notifying lets handlers read the updated property
                    // immediately.
                    _variablePosA = value;
                    // The literal must match the property name exactly; with a different text,
                    // listeners that filter by name would not refresh this value.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariablePosA"));
                }
            }
        }

        public string VariablePosB
        {
            get { return _variablePosB; }
            set
            {
                if (_variablePosB != value)
                {
                    _variablePosB = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariablePosB"));
                }
            }
        }

        public string VariablePosC
        {
            get { return _variablePosC; }
            set
            {
                if (_variablePosC != value)
                {
                    _variablePosC = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariablePosC"));
                }
            }
        }

        public string VariableTarget
        {
            get { return _variableTarget; }
            set
            {
                if (_variableTarget != value)
                {
                    _variableTarget = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariableTarget"));
                }
            }
        }

        public string VariableCounterX
        {
            get { return _variableCounterX; }
            set
            {
                if (_variableCounterX != value)
                {
                    _variableCounterX = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariableCounterX"));
                }
            }
        }

        public string VariableCounterY
        {
            get { return _variableCounterY; }
            set
            {
                if (_variableCounterY != value)
                {
                    _variableCounterY = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariableCounterY"));
                }
            }
        }

        /// <summary>
        /// Null with no subscribers; each setter's ?. call then does nothing.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
