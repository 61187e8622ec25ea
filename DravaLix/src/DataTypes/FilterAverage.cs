namespace DataTypes
{
    /// <summary>
    /// Moving average over the last values given. Until the window has filled, the average is taken
    /// over the values received so far, so the output starts at the first input, not at zero.
    /// </summary>
    public class FilterAverage
    {
        private readonly double[] m_Values;
        private int m_Next;
        private int m_Count;
        private double m_Sum;

        /// <summary>
        /// length is the number of values averaged; values below 1 count as 1.
        /// </summary>
        public FilterAverage(int length)
        {
            m_Values = new double[length < 1 ? 1 : length];
        }

        /// <summary>
        /// Adds value, dropping the oldest one once the window is full, and returns the new average.
        /// </summary>
        public double GetNewAverage(double value)
        {
            if (m_Count == m_Values.Length)
            {
                m_Sum -= m_Values[m_Next];
            }
            else
            {
                m_Count++;
            }
            m_Values[m_Next] = value;
            m_Sum += value;
            m_Next = (m_Next + 1) % m_Values.Length;
            // The sum is rebuilt once per turn of the window, so rounding errors cannot pile up.
            if (m_Next == 0)
            {
                m_Sum = 0;
                for (int i = 0; i < m_Count; i++)
                    m_Sum += m_Values[i];
            }
            return m_Sum / m_Count;
        }

        /// <summary>
        /// Fills the whole window with value, so the average is value at once.
        /// </summary>
        public void ResetFilterToValue(double value)
        {
            for (int i = 0; i < m_Values.Length; i++)
                m_Values[i] = value;
            m_Count = m_Values.Length;
            m_Next = 0;
            m_Sum = value * m_Values.Length;
        }
    }
}
