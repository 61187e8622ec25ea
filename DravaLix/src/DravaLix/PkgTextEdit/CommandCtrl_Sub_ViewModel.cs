/*
 * Wraps a single nullable FileName string and notifies listeners only when the new text differs
 * from the stored one.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_Sub_ViewModel : INotifyPropertyChanged
    {
        string _filename = null;

        public string FileName
        {
            get
            {
                return _filename;
            }
            set
            {
                // An unchanged value leaves the field alone and raises no event.
                if (_filename != value)
                {
                    _filename = value;
                    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FileName"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
