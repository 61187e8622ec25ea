/*
 * Holds project settings: two file path strings and a boolean flag. Each setter raises
 * PropertyChanged when it receives a different value. The class does not check that the paths
 * exist and does not read the files.
 */
using System.ComponentModel;

namespace DravaLix.PkgUserInterface.Configuration
{
    public class ProjectConfigurationControl_ViewModel : INotifyPropertyChanged
    {
        private string _programFile;

        public string ProgramFile
        {
            get { return _programFile; }
            set
            {
                if (_programFile != value)
                {
                    _programFile = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgramFile"));
                }
            }
        }

        private string _programLogicFile;

        public string ProgramLogicFile
        {
            get { return _programLogicFile; }
            set
            {
                if (_programLogicFile != value)
                {
                    _programLogicFile = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgramLogicFile"));
                }
            }
        }

        /// <summary>
        /// Starts true, so a new instance reports IsCPRCAN as set before any assignment. The
        /// initializer bypasses the setter, so no event fires for this default.
        /// </summary>
        private bool _isCPRCAN = true;

        public bool IsCPRCAN
        {
            get { return _isCPRCAN; }
            set
            {
                if (_isCPRCAN != value)
                {
                    _isCPRCAN = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsCPRCAN"));
                }
            }
        }


        /// <summary>
        /// Stays null until a listener subscribes. The setters invoke it with ?., so changes made
        /// before any subscription notify no one.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
