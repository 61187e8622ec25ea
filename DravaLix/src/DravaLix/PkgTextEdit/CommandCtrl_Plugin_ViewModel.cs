/*
 * Holds eight independent string settings, VariableTargetPos, VariableModelClass, VariableNrOut,
 * VariableNrIn and four VariablePos in and out values, each null until first set. Every setter
 * follows one pattern: compare with !=, store, then raise PropertyChanged with that property's own
 * name, so a listener can react per field. Values are stored as given, and none is parsed or
 * derived from another.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_Plugin_ViewModel:INotifyPropertyChanged
    {

        /// <summary>
        /// Backing fields are declared in a different order from the properties below; the order
        /// has no effect, since each property reads and writes only its own field.
        /// </summary>
        private string _variableTargetPos;
        private string _variableModelClass;
        private string _variableNrOut;
        private string _variableNrIn;
        private string _variablePosIn1;
        private string _variablePosIn2;
        private string _variablePosOut1;
        private string _variablePosOut2;
        

        public string VariableTargetPos
        {
            get { return _variableTargetPos; }
            set
            {
                if (_variableTargetPos != value)
                {
                    _variableTargetPos = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableTargetPos)));
                }
            }
        }

        public string VariableModelClass
        {
            get { return _variableModelClass; }
            set
            {
                if (_variableModelClass != value)
                {
                    // Because the field is assigned before the event, a handler reading
                    // VariableModelClass inside the callback gets the new text.
                    _variableModelClass = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableModelClass)));
                }
            }
        }

        public string VariableNrOut
        {
            get { return _variableNrOut; }
            set
            {
                // Uses ordinal string equality, so a case-only change such as "a" to "A" counts as
                // a change and is reported.
                if (_variableNrOut != value)
                {
                    _variableNrOut = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableNrOut)));
                }
            }
        }

        public string VariableNrIn
        {
            get { return _variableNrIn; }
            set
            {
                if (_variableNrIn != value)
                {
                    _variableNrIn = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableNrIn)));
                }
            }
        }

        public string VariablePosOut1
        {
            get { return _variablePosOut1; }
            set
            {
                // An assignment of null while the field is still null is treated as no change and
                // fires nothing.
                if (_variablePosOut1 != value)
                {
                    _variablePosOut1 = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosOut1)));
                }
            }
        }

        public string VariablePosOut2
        {
            get { return _variablePosOut2; }
            set
            {
                if (_variablePosOut2 != value)
                {
                    _variablePosOut2 = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosOut2)));
                }
            }
        }

        public string VariablePosIn1
        {
            get { return _variablePosIn1; }
            set
            {
                if (_variablePosIn1 != value)
                {
                    _variablePosIn1 = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosIn1)));
                }
            }
        }

        public string VariablePosIn2
        {
            get { return _variablePosIn2; }
            set
            {
                // The event is raised synchronously on the caller's thread before the setter
                // returns.
                if (_variablePosIn2 != value)
                {
                    _variablePosIn2 = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariablePosIn2)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
