/*
 * Wraps a single nullable AbortCondition string and raises PropertyChanged only when its contents
 * change.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_SetVelocity_ViewModel : INotifyPropertyChanged
    {
        string _abortCondition = null;

        public string AbortCondition
        {
            get
            {
                return _abortCondition;
            }
            set
            {
                // Setting the same text again, or null over null, is ignored.
                if (_abortCondition != value)
                {
                    _abortCondition = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AbortCondition"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
