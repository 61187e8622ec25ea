using System.Linq;

namespace DataTypes
{
    /// <summary>
    /// Vector of n float values.
    /// </summary>
    public class VectorN
    {
        public float[] values;

        /// <summary>
        /// Takes the first n entries of v; missing entries are 0.
        /// </summary>
        public VectorN(int n, double[] v)
        {
            values = new float[n];
            for (int i = 0; i < n && i < v.Length; i++)
                values[i] = (float)v[i];
        }

        public float this[int i]
        {
            get { return values[i]; }
            set { values[i] = value; }
        }

        public override string ToString()
        {
            return "(" + string.Join(", ", values.Select(v => v.ToString("0.00"))) + ")";
        }
    }
}
