/*
 * Keeps a VariableName and an AbortCondition as plain strings with no validation; each setter
 * stores the value and then raises PropertyChanged naming only that property.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_Linear_ViewModel:INotifyPropertyChanged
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
                    _variableName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VariableName)));
                }
            }
        }
        public string AbortCondition
        {
            get { return _abortCondition; }
            set
            {
                // Equal strings, including null over null, are skipped here, so repeated identical
                // sets produce no notifications.
                if (_abortCondition != value)
                {
                    _abortCondition = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AbortCondition)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
