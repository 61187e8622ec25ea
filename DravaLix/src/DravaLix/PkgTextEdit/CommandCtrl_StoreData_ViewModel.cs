/*
 * Keeps one VariableName string, null until assigned, and notifies PropertyChanged listeners only
 * on an actual change, so reassigning the same text stays silent.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_StoreData_ViewModel:INotifyPropertyChanged
    {

        private string _variableName;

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

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
