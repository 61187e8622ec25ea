/*
 * Holds two independent strings, Operator1 and Operator2, and raises PropertyChanged for whichever
 * one an assignment actually changes; neither setter touches or reports the other.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_MathFunction_ViewModel:INotifyPropertyChanged
    {

        private string _operator1;
        private string _operator2;
        

        public string Operator1
        {
            get { return _operator1; }
            set
            {
                if (_operator1 != value)
                {
                    _operator1 = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Operator1)));
                }
            }
        }

        public string Operator2
        {
            get { return _operator2; }
            set
            {
                // Setting Operator2 to its current text, or to null while still unset, leaves the
                // field alone and fires no event.
                if (_operator2 != value)
                {
                    _operator2 = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Operator2)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
