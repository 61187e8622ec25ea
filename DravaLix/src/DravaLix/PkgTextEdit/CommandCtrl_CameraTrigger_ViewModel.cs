/*
 * Stores one camera name and raises PropertyChanged for it only when a setter receives a value
 * that differs from the stored one.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_CameraTrigger_ViewModel : INotifyPropertyChanged
    {
        private string _cameraName;

        public string CameraName
        {
            get { return _cameraName; }
            set
            {
                // String comparison is by value, so assigning equal text raises no event.
                if (_cameraName != value)
                {
                    _cameraName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CameraName"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
