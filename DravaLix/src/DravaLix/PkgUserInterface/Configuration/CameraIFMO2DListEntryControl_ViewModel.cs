/*
 * Keeps the camera name typed into a list entry and notifies bindings through PropertyChanged with
 * the name "CameraName", but only when the assigned text actually differs from the stored one.
 */
using DravaLix.PkgTextEdit.Validation;
using System.ComponentModel;

namespace DravaLix.PkgUserInterface.Configuration
{
    public class CameraIFMO2DListEntryControl_ViewModel : ValidationRule_CameraNameUnique_ViewModel, INotifyPropertyChanged
    {
        private string _cameraName;
        public string CameraName
        {
            get
            {
                return _cameraName;
            }
            set
            {
                // Ordinal string comparison, so re-assigning identical text, or null over null,
                // raises no event.
                if (_cameraName != value)
                {
                    _cameraName = value;
                    // The event is null while nothing is subscribed, so it is checked before being
                    // invoked.
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("CameraName"));
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
