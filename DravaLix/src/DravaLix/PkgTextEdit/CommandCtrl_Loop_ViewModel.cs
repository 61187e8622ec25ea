/*
 * Stores one Condition string, null until first set, and raises PropertyChanged naming Condition
 * only when an assignment differs from the current value by ordinal string comparison.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_Loop_ViewModel:INotifyPropertyChanged
    {
        private string _condition;

        public string Condition
        {
            get { return _condition; }
            set
            {
                if (_condition != value)
                {
                    _condition = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Condition)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
