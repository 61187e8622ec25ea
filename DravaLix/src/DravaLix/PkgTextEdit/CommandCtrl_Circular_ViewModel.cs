/*
 * Holds three strings: a helper variable, an end variable and an abort condition. Each setter
 * stores its value and announces it through PropertyChanged when the value actually changes.
 * Nothing here validates or parses the text, so null and empty strings are stored as given.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_Circular_ViewModel : INotifyPropertyChanged
    {
        private string _variableHelper;

        public string VariableHelper
        {
            get { return _variableHelper; }
            set
            {
                if (_variableHelper != value)
                {
                    _variableHelper = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariableHelper"));
                }
            }
        }

        private string _variableEnd;

        public string VariableEnd
        {
            get { return _variableEnd; }
            set
            {
                if (_variableEnd != value)
                {
                    _variableEnd = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariableEnd"));
                }
            }
        }

        private string _abortCondition;

        public string AbortCondition
        {
            get { return _abortCondition; }
            set
            {
                // Null and empty are distinct here, so going from null to an empty string counts
                // as a change and raises the event.
                if (_abortCondition != value)
                {
                    _abortCondition = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AbortCondition"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
