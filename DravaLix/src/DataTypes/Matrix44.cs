using DravaLix;
using log4net.Plugin;
using System;
using System.Linq;

namespace DataTypes
{
    /// <summary>
    /// Represents a 4x4 homogenous matrix.
    /// (0,3),(1,3),(2,3) are position, (0,0)...(2,2) are orientation
    /// </summary>
    public class Matrix44: IEquatable<Matrix44>
    {
        /// <summary>
        /// Returns a new identity on every call, so callers may modify the result.
        /// </summary>
        public static Matrix44 Identity
        {
            get {
                return new  Matrix44();
            }
        }
        /// <summary>
        /// Row-major storage: element (i, j) is mat[4 * i + j], so the position sits in mat[3],
        /// mat[7] and mat[11].
        /// </summary>
        public float[] mat = new float[16]; //the actual matrix 

        /// <summary>
        /// deg2rad is pi / 180 and rad2deg is 180 / pi.
        /// </summary>
        private double deg2rad = 0.0174532925199432957;
        private double rad2deg = 57.2957795130823209;

        /// <summary>
        /// constructor - will create the 4x4 identity matrix
        /// </summary>
        public Matrix44()
        {
            for (int i = 0; i < 16; i++)
            {
                this.mat[i] = 0;
            }
            mat[0] = 1;
            mat[5] = 1;
            mat[10] = 1;
            mat[15] = 1;
        }

        /// <summary>
        /// constructor with original matrix as argument
        /// </summary>
        /// <param name="orig"></param>
        public Matrix44(Matrix44 orig)
        {
            for (int i = 0; i < 16; i++)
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
        /// <param name="p"></param>
        public Matrix44(Vector3 x, Vector3 y, Vector3 z, Vector3 p)
        {
            // x, y, z and p become columns 0 to 3, and the bottom row is set to 0, 0, 0, 1.
            mat[0] = x.x;
            mat[4] = x.y;
            mat[8] = x.z;
            mat[12] = 0;
            mat[1] = y.x;
            mat[5] = y.y;
            mat[9] = y.z;
            mat[13] = 0;
            mat[2] = z.x;
            mat[6] = z.y;
            mat[10] = z.z;
            mat[14] = 0;
            mat[3] = p.x;
            mat[7] = p.y;
            mat[11] = p.z;
            mat[15] = 1;
        }

        /// <summary>
        /// constructor giving xyz position & ABC orientation
        /// </summary>
        /// <param name="xyz"></param>
        /// <param name="abc"></param>
        public Matrix44(Vector3 xyz, Vector3 abc)
        {
            // The upper 3x3 is built from A, B, C in degrees, xyz goes into column 3 and the
            // bottom row is 0, 0, 0, 1.
            this.SetRotationABCDeg(abc);
            this.SetColumnVector(3, xyz);
            mat[15] = 1;
        }

        /// <summary>
        /// indexer  v = m[i]
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public float this[int i]
        {
            get { return this.mat[i]; }
            set { this.mat[i] = value; }
        }

        /// <summary>
        /// indexer  v = m[i,j]
        /// </summary>
        /// <param name="i"></param>
        /// <param name="j"></param>
        /// <returns></returns>
        public float this[int i, int j]
        {
            get { return this.mat[4 * i + j]; }
            set { this.mat[4 * i + j] = value; }
        }

        /// <summary>
        /// Orientation comes from the A, B, C angles of rs, and position from column 3 of rs.mat.
        /// Row 3 of this matrix keeps its values.
        /// </summary>
        public void PositionToMatrix(RobotState rs)
        {
            this.ABCToMatrix((float)rs.A, (float)rs.B, (float)rs.C);
            this[0, 3] = rs.mat[0, 3];
            this[1, 3] = rs.mat[1, 3];
            this[2, 3] = rs.mat[2, 3];
        }

        /// <summary>
        /// get column vector
        /// </summary>
        /// <param name="col"></param>
        /// <returns></returns>
        public Vector3 GetColumnVector(int col)
        {
            return new Vector3(this[0, col], this[1, col], this[2, col]);
        }

        /// <summary>
        /// set column vector
        /// </summary>
        /// <param name="col"></param>
        /// <param name="v"></param>
        public void SetColumnVector(int col, Vector3 v)
        {
            this[0, col] = v[0];
            this[1, col] = v[1];
            this[2, col] = v[2];
        }

        /// <summary>
        /// get row vector
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        public Vector3 GetRowVector(int row)
        {
            return new Vector3(this[row, 0], this[row, 1], this[row, 2]);
        }

        /// <summary>
        /// check if identity
        /// </summary>
        /// <returns></returns>
        public Boolean IsIdentity()
        {
            Boolean identity = true;
            // Compares exactly on all 16 entries, including the bottom row, so a rotation off only
            // by float rounding is not the identity.
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    if (i == j)
                    {
                        if (this[i, j] != 1)
                        {
                            identity = false;
                        }
                    }
                    else
                    {
                        if (this[i, j] != 0)
                        {
                            identity = false;
                        }
                    }
                }
            return identity;
        }

        /// <summary>
        /// multiply two matrices
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static Matrix44 operator *(Matrix44 a, Matrix44 b)
        {
            // Entry (r, c) of the result is the sum over i of b[r, i] * a[i, c]. With the
            // row-major indexer this is b times a, so swapping the operands changes the result,
            // and SetRotationABCDeg relies on this order.
            Matrix44 res = new Matrix44();
            for (int bx = 0; bx < 4; bx++)
                for (int ax = 0; ax < 4; ax++)
                {
                    float tmp = 0.0f;
                    for (int i = 0; i < 4; i++)
                    {
                        tmp += a[i, ax] * b[bx, i];
                    }
                    res[bx, ax] = tmp;
                }
            return res;
        }

        /// <summary>
        /// multiply vector and matrix
        /// </summary>
        /// <param name="m"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public static Vector3 operator *(Matrix44 m, Vector3 v)
        {
            // Treats v as a point: the implied fourth component 1 adds the translation, and row 3
            // is ignored.
            return new Vector3
            {
                x = m[0, 0] * v.x + m[0, 1] * v.y + m[0, 2] * v.z + m[0, 3] * 1.0f,
                y = m[1, 0] * v.x + m[1, 1] * v.y + m[1, 2] * v.z + m[1, 3] * 1.0f,
                z = m[2, 0] * v.x + m[2, 1] * v.y + m[2, 2] * v.z + m[2, 3] * 1.0f
            };
        }

        /// <summary>
        /// Building a Translation Matrix
        /// </summary>
        /// <param name="direction"></param>
        /// <returns></returns>
        public static Matrix44 Translation(Vector3 direction)
        {
            // Only the translation column is set; the orientation stays identity.
            var result = Matrix44.Identity;
            result[0, 3] = direction.x;
            result[1, 3] = direction.y;
            result[2, 3] = direction.z;
            return result;
        }

        /// <summary>
        /// Building a Rotation Matrix ABC angles given
        /// </summary>
        /// <param name="eulerDegrees"></param>
        /// <returns></returns>
        public static Matrix44 RotationABC(Vector3 eulerDegrees)
        {
            var result = Matrix44.Identity;
            result.SetRotationABCDeg(eulerDegrees);
            return result;
        }

        /// <summary>
        /// check if matrices are different
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <returns></returns>
        public static Boolean IsDifferent(Matrix44 A, Matrix44 B)
        {
            // Orientation is compared as ABC angles, not element by element.
            Vector3 posA = new Vector3(A[0, 3],A[1, 3],A[2, 3]);
            Vector3 posB = new Vector3(B[0, 3],B[1, 3],B[2, 3]);

            Matrix44 orientA = Matrix44.Identity;
            Matrix44 orientB = Matrix44.Identity;

            for(int i=0;i<3;i++)
            {
                for(int j=0;j<3;j++)
                {
                    orientA[i, j] = A[i, j];
                    orientB[i, j] = B[i, j];
                }
            }

            double a1 = 0, b1 = 0, c1 = 0;
            double a2 = 0, b2 = 0, c2 = 0;

            orientA.MatrixToABC(ref a1, ref b1, ref c1);
            orientB.MatrixToABC(ref a2, ref b2, ref c2);

            float posDist = Vector3.Magnitude(posA - posB);
            double orientDist_a = Math.Abs(a1 - a2);
            double orientDist_b = Math.Abs(b1 - b2);
            double orientDist_c = Math.Abs(c1 - c2);

            // The matrices count as different when the positions are more than 1 unit apart or any
            // of A, B, C differs by more than 0.5 degrees.
            return
            (
                posDist > 1 ||
                orientDist_a > 0.5 ||
                orientDist_b > 0.5 ||
                orientDist_c > 0.5
            );
        }

        /// <summary>
        /// Converts 3 angles to a homogenous matrix (angles in degrees)  orientation only
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="C"></param>
        public void ABCToMatrix(float A, float B, float C)
        {
            // Angles are in degrees. Only the upper 3x3 is written; the translation column and
            // bottom row keep their values.
            float d2r = 0.0174532925f;      //pi/180   degree to radian
            float arA = A * d2r;            //ABC angles in radiands
            float arB = B * d2r;
            float arC = C * d2r;

            float cA = (float)System.Math.Sin(arA);
            float sA = (float)System.Math.Cos(arA);
            float cB = (float)System.Math.Sin(arB);
            float sB = (float)System.Math.Cos(arB);
            float cC = (float)System.Math.Sin(arC);
            float sC = (float)System.Math.Cos(arC);
            this[0, 0] = sA * sB;
            this[0, 1] = sA * cB * cC - cA * sC;
            this[0, 2] = sA * cB * sC + cA * cC;
            this[1, 0] = cA * sB;
            this[1, 1] = cA * cB * cC + sA * sC;
            this[1, 2] = cA * cB * sC - sA * cC;
            this[2, 0] = -cB;
            this[2, 1] = sB * cC;
            this[2, 2] = sB * sC;
        }

        /// <summary>
        /// Convert rotation matrix 3x3  to ABC angles (in degrees)
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="C"></param>
        public void MatrixToABC(ref float A, ref float B, ref float C)
        {
            //does not work in mirrored configuration
            double sinb = -mat[2 * 4 + 0];
            // atan2 gets a nonnegative second argument here, so beta lies in -90 to 90 degrees.
            double beta = Math.Atan2(sinb, Math.Sqrt(mat[0] * mat[0] + mat[1 * 4 + 0] * mat[1 * 4 + 0]));
            double cosb, sina, cosa, gamma, alpha;

            // Within 0.001 rad (about 0.057 degrees) of +-90 degrees, alpha and gamma cannot be
            // separated. alpha is fixed at 0 and the rotation about the remaining axis goes into
            // gamma.
            if (Math.Abs(beta - (Math.PI / 2)) < 0.001)         //is 90 
            {
                alpha = 0;
                gamma = Math.Atan2(mat[0 * 4 + 1], mat[1 * 4 + 1]);
            }
            else if (Math.Abs(beta + (Math.PI / 2)) < 0.001)     //is -90
            {
                alpha = 0;
                gamma = -Math.Atan2(mat[0 * 4 + 1], mat[1 * 4 + 1]);
            }
            else
            {
                // cosb is positive here, so dividing both atan2 arguments by it leaves each angle
                // unchanged.
                cosb = Math.Cos(beta);
                alpha = Math.Atan2(mat[1 * 4 + 0] / cosb, mat[0] / cosb);
                gamma = Math.Atan2(mat[2 * 4 + 1] / cosb, mat[2 * 4 + 2] / cosb);
            }

            // Results are in degrees: A and C lie in -180 to 180, B in -90 to 90.
            alpha *= rad2deg;
            beta *= rad2deg;
            gamma *= rad2deg;
            A = (float)alpha;
            B = (float)beta;
            C = (float)gamma;
        }

        /// <summary>
        /// convert to ABC angles with double precision
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="C"></param>
        public void MatrixToABC(ref double A, ref double B, ref double C)
        {
            // convert using the float precision method
            float Af = (float)A;
            float Bf = (float)B;
            float Cf = (float)C;
            // The incoming A, B, C are only overwritten, and the results carry float precision.
            this.MatrixToABC(ref Af,ref Bf, ref Cf);
            A = Af;
            B = Bf;
            C = Cf;
        }

        /// <summary>
        /// Euler angles A, B, C in degrees, as MatrixToABC gives them.
        /// </summary>
        public void GetABCDeg(out float A, out float B, out float C)
        {
            A = 0; B = 0; C = 0;
            MatrixToABC(ref A, ref B, ref C);
        }

        public void GetABCDeg(out double A, out double B, out double C)
        {
            A = 0; B = 0; C = 0;
            MatrixToABC(ref A, ref B, ref C);
        }

        /// <summary>
        /// The position, column 3.
        /// </summary>
        public Vector3 GetTranslation()
        {
            return GetColumnVector(3);
        }

        /// <summary>
        /// The inverse of this matrix; this matrix is not changed.
        /// </summary>
        public Matrix44 Inverse()
        {
            return inverse(this);
        }

        public void SetRotationDeg(Axis axis, double ang)
        {
            SetRotationDeg(axis == Axis.X ? "x" : axis == Axis.Y ? "y" : "z", ang);
        }

        /// <summary>
        /// Set rotation Euler angle / degs
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="ang"></param>
        public void SetRotationDeg(String axis, double ang)
        {
            SetRotationRad(axis, ang * Math.PI / 180.0);
        }

        /// <summary>
        /// Set rotation Euler angles / radians 
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="ang"></param>
        public void SetRotationRad(String axis, double ang)
        {
            // Writes only the upper 3x3 and leaves the translation column and bottom row. The
            // rotation is right-handed: "z" by 90 degrees maps (1,0,0) to (0,1,0).
            float c1, s1;
            //  initialize
            c1 = (float)Math.Cos(ang);
            s1 = (float)Math.Sin(ang);
            // compute
            if (axis == "x")
            {
                this[0, 0] = 1;
                this[0, 1] = 0;
                this[0, 2] = 0;
                this[1, 0] = 0;
                this[1, 1] = c1;
                this[1, 2] = -s1;
                this[2, 0] = 0;
                this[2, 1] = s1;
                this[2, 2] = c1;
            }
            else if (axis == "y")
            {
                this[0, 0] = c1;
                this[0, 1] = 0;
                this[0, 2] = s1;
                this[1, 0] = 0;
                this[1, 1] = 1;
                this[1, 2] = 0;
                this[2, 0] = -s1;
                this[2, 1] = 0;
                this[2, 2] = c1;
            }
            else if (axis == "z")
            {
                this[0, 0] = c1;
                this[0, 1] = -s1;
                this[0, 2] = 0;
                this[1, 0] = s1;
                this[1, 1] = c1;
                this[1, 2] = 0;
                this[2, 0] = 0;
                this[2, 1] = 0;
                this[2, 2] = 1;
            }
            else
            {
                // The axis name is compared exactly; only lowercase "x", "y" and "z" are accepted,
                // and anything else throws.
                throw new Exception(App.LoadString("Matrix_AxisDescriptor"));
            }
        }

        /// <summary>
        /// set rotation with Euler angles a,b,c (degrees)
        /// </summary>
        /// <param name="ori"></param>
        public void SetRotationABCDeg(Vector3 ori)
        {
            SetRotationABCDeg((double)ori.x, (double)ori.y, (double)ori.z);
        }

        /// <summary>
        /// set rotation with Euler angles a,b,c
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        public void SetRotationABCDeg(double a, double b, double c)
        {
            // The rotation is built in scratch matrices and only their upper 3x3 is copied, so
            // this matrix keeps its translation.
            Matrix44 A = new Matrix44();
            Matrix44 B = new Matrix44();
            A.SetRotationDeg("z", a);
            B.SetRotationDeg("y", b);
            // Combined as z by a, then y by b, then x by c, using operator * as defined above.
            A = A * B;
            B.SetRotationDeg("x", c);
            A = A * B;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                    this[i, j] = A[i, j];
            }
        }

        /// <summary>
        /// set rotation with Euler angles a,b,c (degrees) in closed form (ABCToMatrix), the rotation
        /// that MatrixToABC/GetABCDeg read back; the translation is kept
        /// </summary>
        public void SetRotationABCDeg2(double a, double b, double c)
        {
            ABCToMatrix((float)a, (float)b, (float)c);
        }

        /// <summary>
        /// set translation
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public void SetTranslation(float x, float y, float z)
        {
            // Only column 3 changes; the orientation and bottom row are untouched.
            this[0, 3] = x;
            this[1, 3] = y;
            this[2, 3] = z;
        }

        /// <summary>
        /// set translation
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public void SetTranslation(double x, double y, double z)
        {
            this[0, 3] = (float)x;
            this[1, 3] = (float)y;
            this[2, 3] = (float)z;
        }

        /// <summary>
        /// Convert rot matrix to axis and angle representation
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="angle"></param>
        public void GetAxisAngle(ref Vector3 axis, ref double angle)
        {
            // For a rotation by phi about unit axis n, the skew-symmetric part gives 2 sin(phi) n,
            // so this vector has length 2 sin(phi).
            axis.x = this[2, 1] - this[1, 2];
            axis.y = this[0, 2] - this[2, 0];
            axis.z = this[1, 0] - this[0, 1];
            // cos(phi) = (trace - 1) / 2, clamped to -1..1 against rounding. sinus is half a
            // length, so it is not negative and phi lies in 0..pi.
            double cosin = ((Trace() - 1) / 2) > 1 ? 1 : ((Trace() - 1) / 2) < -1 ? -1 : ((Trace() - 1) / 2);
            double sinus = ((Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z)) / 2) > 1 ? 1 : ((Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z)) / 2);
            double phi = Math.Atan2(sinus, cosin);
            if ((sinus > 0.000001) || (sinus < -0.000001))
            {
                // Worked example: 90 degrees about z gives vector (0,0,2), trace 1, cosin 0, sinus
                // 1, phi = pi/2. The multiplier pi/4 scales the length to pi/2, which normalizes
                // to axis (0,0,1) and 90 degrees.
                float multiplier = (float)(phi / (2 * sinus));
                axis.x *= multiplier;
                axis.y *= multiplier;
                axis.z *= multiplier;
                angle = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
                if (Math.Abs(angle) > 0.000001)
                {
                    axis = axis / angle;
                }
                // The angle is returned in degrees, with an axis of unit length unless the vector
                // was too short to normalize.
                angle = angle * rad2deg;
            }
            else
            {
                // Near-zero angle case. For the identity the vector is (0,0,0), normalization is
                // skipped below 1e-6, and the result is axis (0,0,0) with angle 0.
                if (cosin > 0)  //angle = 0
                {
                    axis.x *= 0.5f;
                    axis.y *= 0.5f;
                    axis.z *= 0.5f;
                    angle = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
                    if (Math.Abs(angle) > 0.000001)
                    {
                        axis = axis / angle;
                    }
                    angle = angle * rad2deg;
                }
                else // Assuming at PI
                {
                    // Near pi the skew part vanishes, so the axis comes from the diagonal: R[i,i]
                    // - cos(phi) = (1 - cos(phi)) n_i^2, and c scales this back to n_i^2. Here
                    // cosin <= 0, so 1 - cosin is at least 1.
                    double c = 1 / (1 - cosin);
                    axis.x = (float)(phi * Math.Sqrt(Math.Max(0, this[0, 0] - cosin) * c));
                    if (((sinus < 0) && (axis.x > 0)) || ((sinus > 0) && (axis.x < 0)))
                        axis.x = -axis.x;
                    axis.y = (float)(phi * Math.Sqrt(Math.Max(0, this[1, 1] - cosin) * c));
                    if (((sinus < 0) && (axis.y > 0)) || ((sinus > 0) && (axis.y < 0)))
                        axis.y = -axis.y;
                    axis.z = (float)(phi * Math.Sqrt(Math.Max(0, this[2, 2] - cosin) * c));
                    if (((sinus < 0) && (axis.z > 0)) || ((sinus > 0) && (axis.z < 0)))
                        axis.z = -axis.z;

                    angle = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
                    if (Math.Abs(angle) > 0.000001)
                    {
                        axis = axis / angle;
                    }
                    angle = angle * rad2deg;
                    if (angle > 180)
                    {
                        angle = angle - 360;
                    }
                    if (angle < -180)
                    {
                        angle = angle + 360;
                    }
                    if (angle < 0)
                    {
                        angle = angle * -1;
                        axis = -axis;
                    }
                }
            }
        }

        /// <summary>
        /// Rotates the orientation around the provided axis by the angle. Angle in degrees!
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="angle"></param>
        public void RotateAxisAngle(Vector3 axis, double angle)
        {
            // Angles below 0.0001 degrees leave the matrix unchanged.
            if (Math.Abs(angle) < 0.0001)
                return;
            double cos = Math.Cos(angle * deg2rad);
            double sin = Math.Sin(angle * deg2rad);
            Vector3 x = new Vector3(this[0, 0], this[1, 0], this[2, 0]);
            Vector3 y = new Vector3(this[0, 1], this[1, 1], this[2, 1]);
            Vector3 z = new Vector3(this[0, 2], this[1, 2], this[2, 2]);
            
            // Rodrigues' rotation of each column about axis. The formula assumes axis has unit
            // length, and the translation column is not touched.
            x = cos * x + sin * Vector3.Cross(axis, x) + (Vector3.Dot(axis, x)* (1-cos)*axis);
            y = cos * y + sin * Vector3.Cross(axis, y) + (Vector3.Dot(axis, y) * (1-cos) * axis);
            z = cos * z + sin * Vector3.Cross(axis, z) + (Vector3.Dot(axis, z) * (1-cos)  * axis);
            
            this[0, 0] = x.x;
            this[1, 0] = x.y;
            this[2, 0] = x.z;
            this[0, 1] = y.x;
            this[1, 1] = y.y;
            this[2, 1] = y.z;
            this[0, 2] = z.x;
            this[1, 2] = z.y;
            this[2, 2] = z.z;
        }

        /// <summary>
        /// return the trace
        /// </summary>
        /// <returns></returns>
        public double Trace()
        {
            // Covers the rotation part only; row and column 3 are excluded.
            return this[0, 0] + this[1, 1] + this[2, 2];
        }

        /// <summary>
        /// transpose the matrix
        /// </summary>
        public void transpose()
        {
            int i, j;
            float dat;
            // Full 4x4 transpose, so the translation moves into the bottom row.
            for (i = 0; i < 4; i++)
                for (j = i + 1; j < 4; j++)
                {
                    dat = this[i, j];
                    this[i, j] = this[j, i];
                    this[j, i] = dat;
                }
        }

        /// <summary>
        /// compute the inverse of the matrix
        /// </summary>
        /// <param name="orig"></param>
        /// <returns></returns>
        public static Matrix44 inverse(Matrix44 orig)
        {
            // Gauss-Jordan elimination with full pivoting, done in place on a copy; orig is not
            // changed.
            Matrix44 inv = new Matrix44(orig);
            int i, j, k;
            int[] pvt_i = new int[4], pvt_j = new int[4]; // Locations of pivot matrix
            float pvt_val;    // Value of current pivot element
            float hold;       // Temporary storage 
            float determinat; // Determinant

            determinat = 1.0f;
            for (k = 0; k < 4; k++)
            {
                // Locate k'th pivot element
                pvt_val = inv[k, k];       // Initialize for search 
                pvt_i[k] = k;
                pvt_j[k] = k;
                // The entry of largest magnitude in the block from (k,k) to (3,3) becomes the
                // pivot. Its row and column are recorded so the swaps can be undone later.
                for (i = k; i < 4; i++)
                {
                    for (j = k; j < 4; j++)
                    {
                        if (Math.Abs(inv[i, j]) > Math.Abs(pvt_val))
                        {
                            pvt_i[k] = i;
                            pvt_j[k] = j;
                            pvt_val = inv[i, j];
                        }
                    }
                }

                // Product of pivots, gives determinant when finished
                determinat *= pvt_val;
                // The check is on the running product of pivots, not on single pivots. A diagonal
                // matrix with all four entries 0.001 has product 1e-12 and throws.
                if (Math.Abs(determinat) < 1.0e-10)
                {
                    throw new Exception(App.LoadString("Matrix_Determinant"));
                }
                // "Interchange" rows (with sign change stuff)
                i = pvt_i[k];                // Work on pivot row
                if (i != k)
                {               // Swap rows 
                    for (j = 0; j < 4; j++)
                    {
                        // The negation on swap tracks the sign of the exchange; the final loop
                        // negates again when swapping back.
                        hold = -inv[k, j];
                        inv[k, j] = inv[i, j];
                        inv[i, j] = hold;
                    }
                }

                //  "Interchange" columns 
                j = pvt_j[k];             // Work on pivot column 
                if (j != k)
                {            // Swap columns 
                    for (i = 0; i < 4; i++)
                    {
                        hold = -inv[i, k];
                        inv[i, k] = inv[i, j];
                        inv[i, j] = hold;
                    }
                }
                // divide column by minus pivot value
                for (i = 0; i < 4; i++)
                    if (i != k)
                        inv[i, k] /= -pvt_val;

                // Reduce matrix
                for (i = 0; i < 4; i++)
                {
                    hold = inv[i, k];
                    for (j = 0; j < 4; j++)
                    {
                        if (i != k)
                            if (j != k)
                                inv[i, j] += hold * inv[k, j];
                    }
                }
                // Divide row by pivot
                for (j = 0; j < 4; j++)
                    if (j != k)
                        inv[k, j] /= pvt_val;

                // Replace pivot by reciprocal(at last we can touch it).
                inv[k, k] = 1.0f / pvt_val;
            }
            // That was most of the work, one final layer of inv-mapping remains,
            // done in reverse order
            for (k = 3; k >= 0; k--)
            {/* Do columns in reverse order */
                // Swaps from elimination are undone in reverse order with roles exchanged: a
                // column swap on the input becomes a row swap on the inverse, and the reverse.
                i = pvt_j[k];
                if (i != k) // Swap rows..sign change stuff
                    for (j = 0; j < 4; j++)
                    {
                        hold = inv[k, j];
                        inv[k, j] = -inv[i, j];
                        inv[i, j] = hold;
                    }
                j = pvt_i[k];
                if (j != k)   // Swap columns..sign change
                    for (i = 0; i < 4; i++)
                    {
                        hold = inv[i, k];
                        inv[i, k] = -inv[i, j];
                        inv[i, j] = hold;
                    }
            }
            return inv;
        }

        /// <summary>
        /// get OpenGL matrix - normal matrix is transposed
        /// </summary>
        /// <returns></returns>
        public float[] GetOpenGLMatrix()
        {
            // Transposes into the column-major order OpenGL expects, so the position ends up in
            // elements 12, 13 and 14.
            float[] opengl = new float[16];
            for (int i = 0; i < 16; i++)
            {
                opengl[i] = 0.0f;
            }
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    opengl[4 * i + j] = this[j, i];
                }
            }
            // Element 15 is forced to 1 whatever this[3,3] holds.
            opengl[15] = 1.0f;
            return opengl;
        }

        /// <summary>
        /// printing the matrix
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            // Three decimals per entry, one row per line.
            return (Environment.NewLine +
                "( " + this[0,0].ToString("0.000") + " " + this[0,1].ToString("0.000") + " " + this[0,2].ToString("0.000") + " "+ this[0,3].ToString("0.000") + " )" + Environment.NewLine +
                "( " + this[1,0].ToString("0.000") + " " + this[1,1].ToString("0.000") + " " + this[1,2].ToString("0.000") + " "+ this[1,3].ToString("0.000") + " )" + Environment.NewLine +
                "( " + this[2,0].ToString("0.000") + " " + this[2,1].ToString("0.000") + " " + this[2,2].ToString("0.000") + " "+ this[2,3].ToString("0.000") + " )" + Environment.NewLine +
                "( " + this[3,0].ToString("0.000") + " " + this[3,1].ToString("0.000") + " " + this[3,2].ToString("0.000") + " "+ this[3,3].ToString("0.000") + " )" + Environment.NewLine);
        }

        //Equality operators
        #region Equality Operators
        public override bool Equals(object obj)
        {
            return Equals(obj as Matrix44);
        }

        /// <summary>
        /// XOR of the element hashes. Equal matrices hash alike, but any reordering of the entries
        /// gives the same hash, and equal pairs cancel out.
        /// </summary>
        public override int GetHashCode()
        {
            int ret = 0;
            for (int i = 0; i < 16; i++)
            {
                ret ^= mat[i].GetHashCode();
            }
            return ret;
        }

        public bool Equals(Matrix44 other)
        {
            // Exact per-element comparison with no tolerance; a NaN entry makes a matrix unequal
            // even to itself.
            if ((Object)other == null) return false;
            for (int i = 0; i < 16; i++)
            {
                if (mat[i] != other.mat[i])
                    return false;
            }
            return true;
        }

        public static bool operator ==(Matrix44 A, Matrix44 B)
        {
            // Casting to object avoids calling this operator recursively, and two nulls compare
            // equal.
            if ((Object)A == null)
                return ((Object)B == null);
            if ((Object)B == null)
                return false;
            for (int i = 0; i < 16; i++)
            {
                if (A.mat[i] != B.mat[i])
                    return false;
            }
            return true;
        }

        public static bool operator !=(Matrix44 A, Matrix44 B)
        {
            if ((Object)A == null)
                return ((Object)B != null);
            if ((Object)B == null)
                return true;
            for (int i = 0; i < 16; i++)
            {
                if (A.mat[i] != B.mat[i])
                    return true;
            }
            return false;
        }

        #endregion

    }
}
