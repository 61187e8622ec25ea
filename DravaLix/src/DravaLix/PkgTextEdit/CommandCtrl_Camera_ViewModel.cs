/*
 * Holds three independent strings: a camera name, a variable target and that variable's object
 * class. Each setter stores the new value and raises PropertyChanged with its own property name,
 * but only when the value changes. No property reads or updates another, so they can be set in any
 * order.
 */
using System.ComponentModel;

namespace DravaLix.PkgTextEdit
{
    public class CommandCtrl_Camera_ViewModel : INotifyPropertyChanged
    {
        private string _cameraName;

        public string CameraName
        {
            get { return _cameraName; }
            set
            {
                if (_cameraName != value)
                {
                    _cameraName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CameraName"));
                }
            }
        }

        private string _variableTarget;

        public string VariableTarget
        {
            get { return _variableTarget; }
            set
            {
                if (_variableTarget != value)
                {
                    _variableTarget = value;
                    // The event's name string must match the property name exactly, or listeners
                    // watching VariableTarget will not refresh.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariableTarget"));
                }
            }
        }

        private string _variableObjectClass;

        public string VariableObjectClass
        {
            get { return _variableObjectClass; }
            set
            {
                if (_variableObjectClass != value)
                {
                    _variableObjectClass = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VariableObjectClass"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
