using DravaLix;
using System.Collections.Generic;
using log4net;
using log4net.Appender;
using log4net.Core;
using System.Windows;

namespace DravaLix
{
    /// <summary>
    /// Log4Net Appender, that holds all newly created log events
    /// </summary>
    public class LogAppender : IAppender
    {
        /// <summary>
        /// name of the appender
        /// </summary>
        string m_Name;

        /// <summary>
        /// name of the appender. From IAppender
        /// </summary>
        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }

        /// <summary>
        /// Close the appender. from IAppender. We do all by ourself, so close is not used
        /// </summary>
        public void Close()
        {
        }
 
        /// <summary>
        /// Appender. From IAppender. Hand event over to Log for later display by the user
        /// </summary>
        /// <param name="loggingEvent"></param>
        public void DoAppend(LoggingEvent loggingEvent)
        {
            // Runs on whatever thread logged the event, so the log must lock its list and
            // listeners must marshal to the UI thread themselves.
            Log.Instance.AddEvent(loggingEvent);
        }
   }

    /// <summary>
    /// Log class used as a singleton to keep Log4Net log events
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Event handler delegate for communication with main tread and display of new events
        /// </summary>
        /// <param name="loggingEvent"></param>
        public delegate void EventAddedHandler(LoggingEvent loggingEvent);

        /// <summary>
        /// Event to notify the main tread about a new event has been added to the log
        /// </summary>
        public event EventAddedHandler EventAdded;

        /// <summary>
        /// List of Log4Net Logging events
        /// </summary>
        List<LoggingEvent> m_Events = new List<LoggingEvent>();

        /// <summary>
        /// Only used as singleton
        /// </summary>
        private Log()
        {
        }

        /// <summary>
        /// Add a new event to the log file. 
        /// </summary>
        /// <param name="loggingEvent"></param>
        public void AddEvent(LoggingEvent loggingEvent)
        {
            // Locks on the singleton itself, so any outside code that locks the Log instance also
            // blocks appends.
            lock(this)
            {
                m_Events.Add(loggingEvent);
            }

            // EventAdded is raised outside the lock and on the logging thread, so a slow handler
            // never holds up other threads adding events.
            if (EventAdded != null)
            {
                EventAdded(loggingEvent);
            }
        }

        /// <summary>
        /// Get singleton instance
        /// </summary>
        private static Log m_Instance = new Log();

        /// <summary>
        /// Get singleton instance 
        /// </summary>
        public static Log Instance
        {
            // Created eagerly in the static initializer, so every appender sees the same instance
            // without checks.
            get { return m_Instance; }
        }

        /// <summary>
        /// List of Log4Net Logging events
        /// </summary>
        public IEnumerable<LoggingEvent> LoggedEvents
        {
            get
            {
                // A copy is taken under the lock, so callers enumerate a snapshot while other
                // threads may still add to the live list.
                lock (this)
                {
                    return new List<LoggingEvent>(m_Events);
                }
            }
        }
    }
}
