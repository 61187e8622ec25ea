using DravaLix;

namespace DataTypes
{
    /// <summary>
    /// 3x3 matrix
    /// </summary>
    class Matrix33
    {
        /// <summary>
        /// Row-major storage: element (i, j) is mat[3 * i + j].
        /// </summary>
        public float[] mat = new float[9]; //matrix

        /// <summary>
        /// constructor - will create the 3x3 identity matrix
        /// </summary>
        public Matrix33()
        {
            for(int i=0;i<9;i++)
            {
                this.mat[i] = 0;
            }
            mat[0] = 1;
            mat[4] = 1;
            mat[8] = 1;
        }

        /// <summary>
        /// Copies the values, so the new matrix shares no array with orig.
        /// </summary>
        public Matrix33(Matrix33 orig)
        {
            for (int i = 0; i < 9; i++)
            {
                this.mat[i] = orig.mat[i];
            }
        }

        /// <summary>
        /// constructor giving the matrix
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public Matrix33(Vector3 x, Vector3 y, Vector3 z)
        {
            // x, y and z become columns 0, 1 and 2, so x reads back as m[0,0], m[1,0], m[2,0].
            mat[0] = x.x;
            mat[3] = x.y;
            mat[6] = x.z;
            mat[1] = y.x;
            mat[4] = y.y;
            mat[7] = y.z;
            mat[2] = z.x;
            mat[5] = z.y;
            mat[8] = z.z;
        }

        /// <summary>
        /// indexer  v = m[i]
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public float this[int i]
        {
            get { return mat[i]; }
            set { mat[i] = value; }
        }

        /// <summary>
        /// indexer  v = m[i,j]
        /// </summary>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <returns></returns>
        public float this[int i, int j]
        {
            get { return this.mat[3 * i + j]; }
            set { this.mat[3 * i + j] = value; }
        }

        /// <summary>
        /// calculate matrix determinant
        /// </summary>
        /// <param name="mat"></param>
        /// <returns></returns>
        static public float Determinant(Matrix33 mat)
        {
            // Rule of Sarrus over the row-major entries. The identity gives 1, and zero means the
            // columns are linearly dependent.
            return mat[0] * mat[4] * mat[8] + mat[1] * mat[5] * mat[6] + mat[2] * mat[3] * mat[7] - (mat[2] * mat[4] * mat[6] + mat[0] * mat[5] * mat[7] + mat[1] * mat[3] * mat[8]);
        }

        /// <summary>
        /// multiply vector and matrix
        /// </summary>
        /// <param name="m"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public static Vector3 operator *(Matrix33 m, Vector3 v)
        {
            // Treats v as a column vector: each result component is one matrix row dotted with v.
            return new Vector3
            {
                x = m[0, 0] * v.x + m[0, 1] * v.y + m[0, 2] * v.z,
                y = m[1, 0] * v.x + m[1, 1] * v.y + m[1, 2] * v.z,
                z = m[2, 0] * v.x + m[2, 1] * v.y + m[2, 2] * v.z
            };
        }
    }
}
