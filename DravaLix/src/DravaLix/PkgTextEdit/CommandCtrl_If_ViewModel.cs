/*
 * Holds a single Condition string for change-notifying listeners; it starts as null and accepts
 * any string without checks.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_If_ViewModel:INotifyPropertyChanged
    {

        private string _condition;

        public string Condition
        {
            get { return _condition; }
            set
            {
                // String != compares by value, so assigning an equal string, or null over null,
                // raises nothing.
                if (_condition != value)
                {
                    _condition = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Condition)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
