/*
 * Wraps a single nullable Condition string and raises PropertyChanged only when the value actually
 * changes.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_Wait_ViewModel : INotifyPropertyChanged
    {
        string _condition = null;

        public string Condition
        {
            get
            {
                return _condition;
            }
            set
            {
                if (_condition != value)
                {
                    // The new text is stored before the event fires, so handlers read the updated
                    // Condition.
                    _condition = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Condition"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
