// Stands in for MicroLibrary.MicroStopwatch (a stopwatch giving microseconds): a working
// replacement over System.Diagnostics.Stopwatch.
using System.Diagnostics;

namespace MicroLibrary
{
    public class MicroStopwatch : Stopwatch
    {
        private readonly double m_MicroSecPerTick = 1000000.0 / Frequency;

        /// <summary>
        /// Elapsed time in microseconds.
        /// </summary>
        public long ElapsedMicroseconds
        {
            get { return (long)(ElapsedTicks * m_MicroSecPerTick); }
        }
    }
}
