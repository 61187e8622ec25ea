using System.ComponentModel;

namespace DravaLix.PkgUserInterface.Configuration
{
    /// <summary>
    /// Holds the MQTT user and client ID of CloudConnectionConfigurationControl for binding; each
    /// setter raises PropertyChanged only when the value differs.
    /// </summary>
    public class CloudConnectionConfigurationViewModel : INotifyPropertyChanged
    {
        private string _user;

        public string User
        {
            get { return _user; }
            set
            {
                if (_user != value)
                {
                    _user = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("User"));
                }
            }
        }

        private string _clientId;

        /// <summary>
        /// MQTT client ID; checked in the view by ValidationRule_MqttClientID.
        /// </summary>
        public string ClientId
        {
            get { return _clientId; }
            set
            {
                if (_clientId != value)
                {
                    _clientId = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ClientId"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
