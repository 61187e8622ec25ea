using System;

namespace DataTypes
{
    /// <summary>
    /// First-in first-out buffer of fixed capacity whose entries are int arrays of one value per
    /// channel. Entries are copied in and out. When the buffer is full, Push drops the oldest entry.
    /// </summary>
    public class RingBuffer
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly int[][] m_Entries;
        private readonly int m_Channels;
        private int m_First;
        private int m_Count;
        private readonly object m_Lock = new object();

        public RingBuffer(int channels, int size)
        {
            m_Channels = channels;
            m_Entries = new int[size][];
            for (int i = 0; i < size; i++)
                m_Entries[i] = new int[channels];
        }

        /// <summary>
        /// Number of entries held.
        /// </summary>
        public int GetCnt()
        {
            lock (m_Lock)
                return m_Count;
        }

        /// <summary>
        /// Appends a copy of values (up to the channel count) as the newest entry.
        /// </summary>
        public void Push(int[] values)
        {
            lock (m_Lock)
            {
                if (m_Count == m_Entries.Length)
                {
                    log.Warn("RingBuffer full, oldest entry dropped");
                    m_First = (m_First + 1) % m_Entries.Length;
                    m_Count--;
                }
                int idx = (m_First + m_Count) % m_Entries.Length;
                Array.Clear(m_Entries[idx], 0, m_Channels);
                Array.Copy(values, m_Entries[idx], Math.Min(values.Length, m_Channels));
                m_Count++;
            }
        }

        /// <summary>
        /// Copies entry nr (0 = oldest) into data without removing it. Past the last entry data is
        /// filled with zeros.
        /// </summary>
        public void Peek(int nr, ref int[] data)
        {
            lock (m_Lock)
            {
                int n = Math.Min(data.Length, m_Channels);
                if (nr < 0 || nr >= m_Count)
                {
                    Array.Clear(data, 0, n);
                    return;
                }
                Array.Copy(m_Entries[(m_First + nr) % m_Entries.Length], data, n);
            }
        }

        /// <summary>
        /// Removes the oldest entry; does nothing when the buffer is empty.
        /// </summary>
        public void Pop()
        {
            lock (m_Lock)
            {
                if (m_Count == 0)
                    return;
                m_First = (m_First + 1) % m_Entries.Length;
                m_Count--;
            }
        }
    }
}
