// Stands in for the Multimedia.Timer helper (a periodic/one-shot timer of millisecond resolution
// over the Windows multimedia timer): a working replacement over System.Threading.Timer with the
// members the program uses (periodic mode only). Resolution is kept but has no effect here.
using System;
using System.Threading;

namespace Multimedia
{
    public enum TimerMode
    {
        Periodic
    }

    public sealed class Timer
    {
        private readonly object m_Lock = new object();
        private System.Threading.Timer m_Timer;
        private int m_Period = 1;
        private int m_InTick;

        /// <summary>
        /// Raised on a thread-pool thread at every period. A tick that comes
        /// while the previous one is still running is skipped.
        /// </summary>
        public event EventHandler Tick;

        public TimerMode Mode { get; set; } = TimerMode.Periodic;

        /// <summary>
        /// Period in milliseconds (at least 1); a change takes effect at once on a running timer.
        /// </summary>
        public int Period
        {
            get { return m_Period; }
            set
            {
                if (value < 1)
                    throw new ArgumentOutOfRangeException(nameof(value), "Period must be at least 1 ms");
                lock (m_Lock)
                {
                    m_Period = value;
                    if (m_Timer != null)
                        m_Timer.Change(m_Period, m_Period);
                }
            }
        }

        /// <summary>
        /// Resolution in milliseconds.
        /// </summary>
        public int Resolution { get; set; } = 1;

        public bool IsRunning
        {
            get { lock (m_Lock) return m_Timer != null; }
        }

        /// <summary>
        /// Starts the timer; starting a running timer does nothing.
        /// </summary>
        public void Start()
        {
            lock (m_Lock)
            {
                if (m_Timer != null)
                    return;
                m_Timer = new System.Threading.Timer(OnTimer, null, m_Period, m_Period);
            }
        }

        /// <summary>
        /// Stops the timer; stopping a stopped timer does nothing.
        /// </summary>
        public void Stop()
        {
            lock (m_Lock)
            {
                if (m_Timer == null)
                    return;
                m_Timer.Dispose();
                m_Timer = null;
            }
        }

        private void OnTimer(object state)
        {
            if (Interlocked.Exchange(ref m_InTick, 1) == 1)
                return;
            try
            {
                Tick?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                Interlocked.Exchange(ref m_InTick, 0);
            }
        }
    }
}
