/*
 * Wraps a single AbortCondition string, initially null, and raises PropertyChanged with that name
 * only when a set replaces it with a different string.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_Relative_ViewModel:INotifyPropertyChanged
    {

        private string _abortCondition;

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
