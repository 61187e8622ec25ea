using System.ComponentModel;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Holds the referencing settings of the active robot for binding in
    /// ReferencingConfigurationControl; each setter raises PropertyChanged only when the value differs.
    /// </summary>
    public class ReferencingConfigurationControl_ViewModel : INotifyPropertyChanged
    {
        private string _referencingProgramFile;

        /// <summary>
        /// Program file run for referencing, relative to the Programs folder of the data directory.
        /// </summary>
        public string ReferencingProgramFile
        {
            get { return _referencingProgramFile; }
            set
            {
                if (_referencingProgramFile != value)
                {
                    _referencingProgramFile = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ReferencingProgramFile"));
                }
            }
        }

        private bool _referencingProgramAfterRefAll;

        /// <summary>
        /// Run the referencing program after all axes have been referenced.
        /// </summary>
        public bool ReferencingProgramAfterRefAll
        {
            get { return _referencingProgramAfterRefAll; }
            set
            {
                if (_referencingProgramAfterRefAll != value)
                {
                    _referencingProgramAfterRefAll = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ReferencingProgramAfterRefAll"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
