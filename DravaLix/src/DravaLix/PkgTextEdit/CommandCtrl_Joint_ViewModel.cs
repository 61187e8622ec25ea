/*
 * Holds VariableName and AbortCondition strings, each null until first set, and notifies
 * PropertyChanged listeners per property, so a change to one never reports the other.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_Joint_ViewModel:INotifyPropertyChanged
    {
        private string _variableName;
        private string _abortCondition;

        public string VariableName
        {
            get { return _variableName; }
            set
            {
                if (_variableName != value)
                {
                    // The field is written before the event fires, so a handler reading
                    // VariableName already sees the new value.
                    _variableName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableName)));
                }
            }
        }
        public string AbortCondition
        {
            get { return _abortCondition; }
            set
            {
                if (_abortCondition != value)
                {
                    _abortCondition = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AbortCondition)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
