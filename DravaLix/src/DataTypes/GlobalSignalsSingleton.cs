/*
 * Keeps one shared table of 100 signal channels, each holding a bool state and a string name,
 * behind an instance created once at startup. Callers read and write channels by index. The
 * setters store a value only when it differs from the current one, then raise the matching change
 * event with no arguments, so subscribers must re-read the table. The older-named members forward
 * to the same instance and methods.
 */
namespace DataTypes
{
    public class GlobalSignalsSingleton
    {
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly int ChannelCount = 100;
        private static GlobalSignalsSingleton m_Instance = new GlobalSignalsSingleton();
        private bool[] m_SignalStates;
        private string[] m_SignalNames;

        public event ChangedHandler SignalStatesChanged;
        public event ChangedHandler SignalNamesChanged;

        /// <summary>
        /// States start false; names stay null until a channel is named.
        /// </summary>
        private GlobalSignalsSingleton()
        {
            m_SignalStates = new bool[ChannelCount];
            m_SignalNames = new string[ChannelCount];
            for(int i=0;i<100;i++)
            {
                m_SignalStates[i] = false;
            }
        }

        public static GlobalSignalsSingleton Instance
        {
            get
            {
                return m_Instance;
            }
        }

        /// <summary>
        /// Older spelling of Instance.
        /// </summary>
        public static GlobalSignalsSingleton instance
        {
            get
            {
                return m_Instance;
            }
        }

        /// <summary>
        /// Older form of GetSignalState.
        /// </summary>
        public bool GetSignal(int channel)
        {
            return GetSignalState(channel);
        }

        /// <summary>
        /// Older form of SetSignalState; the sender id is not used.
        /// </summary>
        public void SetSignal(int channel, bool value, int id)
        {
            SetSignalState(channel, value);
        }
        /// <summary>
        /// Returns the live array, so writes through it change states without raising
        /// SignalStatesChanged.
        /// </summary>
        public bool[] GetSignals()
        {
            return m_SignalStates;
        }
        public bool GetSignalState(int channel)
        {
            return m_SignalStates[channel];
        }
        public string GetSignalName(int channel)
        {
            return m_SignalNames[channel];
        }
        /// <summary>
        /// The channel must lie in 0 to ChannelCount-1, or the array access throws; setting the
        /// value already held raises no event.
        /// </summary>
        public void SetSignalState(int channel, bool value)
        {
            if (m_SignalStates[channel] != value)
            {
                m_SignalStates[channel] = value;
                if (SignalStatesChanged != null)
                {
                    SignalStatesChanged();
                }
            }
        }

        public void SetSignalName(int channel, string name)
        {
            // Strings compare by value, so writing equal text, or null to a never-named channel,
            // raises nothing.
            if (m_SignalNames[channel] != name)
            {
                m_SignalNames[channel] = name;
                if (SignalNamesChanged != null)
                {
                    SignalNamesChanged();
                }
            }
        }
    }
}
