/*
 * Mutable 3D vector of float components with arithmetic operators, dot and cross products,
 * normalization, axis-swapping conversions and in-place rotations. Operators and most static
 * helpers return new instances. Normalize and the Rotate methods instead overwrite the fields of
 * the object they act on, so every reference to that object sees the change. Angle methods work in
 * radians, and the Deg variants convert to radians and delegate. Equality compares components
 * exactly, and the == operator handles null on either side.
 */
using System;

namespace DataTypes
{
    public class Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        /// <summary>
        /// Builds a fresh instance on each read, so changing the returned vector never alters later
        /// results.
        /// </summary>
        public static Vector3 Zero { get { return new Vector3(); } }

        public Vector3()
        {
            x = 0;
            y = 0;
            z = 0;
        }
        public Vector3(float px, float py, float pz)
        {
            x = px;
            y = py;
            z = pz;
        }
        /// <summary>
        /// Each double is narrowed to float, so precision beyond float is lost.
        /// </summary>
        public Vector3(double px, double py, double pz)
        {
            x = (float)px;
            y = (float)py;
            z = (float)pz;
        }

        public Vector3(Vector3 orig)
        {
            x = orig.x;
            y = orig.y;
            z = orig.z;
        }

        /// <summary>
        /// The first three entries give x, y and z.
        /// </summary>
        public Vector3(float[] v)
        {
            // The array must hold at least three entries or indexing throws; entries after the
            // third are ignored.
            x = v[0];
            y = v[1];
            z = v[2];
        }

        /// <summary>
        /// Index 0, 1 and 2 map to x, y and z; any other index reads as 0, and writes to it are
        /// dropped.
        /// </summary>
        public float this[int key]
        {
            get
            {
                if (key == 0)
                    return this.x;
                if (key == 1)
                    return this.y;
                if (key == 2)
                    return this.z;
                return 0;
            }
            set
            {
                if (key == 0)
                    this.x = value;
                if (key == 1)
                    this.y = value;
                if (key == 2)
                    this.z = value;
            }
        }

        public static Vector3 operator +(Vector3 l, Vector3 r)
        {
            return new Vector3(l.x + r.x, l.y + r.y, l.z + r.z);
        }
        public static Vector3 operator -(Vector3 l, Vector3 r)
        {
            return new Vector3(l.x - r.x, l.y - r.y, l.z - r.z);
        }
        public static Vector3 operator -(Vector3 r)
        {
            return new Vector3(-r.x, -r.y, -r.z);
        }
        public static Vector3 operator *(float f, Vector3 p)
        {
            return new Vector3(f * p.x, f * p.y, f * p.z);
        }
        /// <summary>
        /// The factor is narrowed to float before multiplying.
        /// </summary>
        public static Vector3 operator *(double f, Vector3 p)
        {
            return new Vector3((float)f * p.x, (float)f * p.y, (float)f * p.z);
        }
        public static Vector3 operator *(Vector3 p, float f)
        {
            return new Vector3(f * p.x, f * p.y, f * p.z);
        }
        public static Vector3 operator /(Vector3 p, float f)
        {
            return new Vector3(p.x / f, p.y / f, p.z / f);
        }
        public static Vector3 operator /(Vector3 p, double f)
        {
            return new Vector3(p.x / (float)f, p.y / (float)f, p.z / (float)f);
        }
        public static float Dot(Vector3 V1, Vector3 V2)
        {
            return V1.x * V2.x + V1.y * V2.y + V1.z * V2.z;
        }
        public static Vector3 Cross(Vector3 V1, Vector3 V2)
        {
            // Right-handed cross product; for example (1,0,0) × (0,1,0) gives (0,0,1).
            return new Vector3(V1.y * V2.z - V1.z * V2.y, V1.z * V2.x - V1.x * V2.z, V1.x * V2.y - V1.y * V2.x);
        }
        /// <summary>
        /// Moves z into the second slot and negates y: (1,2,3) becomes (1,3,-2), and FromOpenGL
        /// turns that back into (1,2,3).
        /// </summary>
        public static Vector3 ToOpenGL(Vector3 vec)
        {
            return new Vector3(vec.x, vec.z, -vec.y);
        }
        public static Vector3 FromOpenGL(Vector3 vec)
        {
            return new Vector3(vec.x, -vec.z, vec.y);
        }
        public static float Magnitude(Vector3 V)
        {
            return (float)Math.Sqrt(V.x * V.x + V.y * V.y + V.z * V.z);
        }
        public float Magnitude()
        {
            return Magnitude(this);
        }
        /// <summary>
        /// Squared length without the square root, e.g. 25 for (3,4,0) where Magnitude gives 5.
        /// </summary>
        public static float MagnitudeQ(Vector3 V)
        {
            return V.x * V.x + V.y * V.y + V.z * V.z;
        }
        /// <summary>
        /// Divides the fields of the object V refers to, so every holder of that object sees it
        /// normalized; a zero-length vector is left as is to avoid dividing by zero.
        /// </summary>
        public static void Normalize(ref Vector3 V)
        {
            float len = Magnitude(V);

            if (len != 0.0)
            {
                V.x /= len;
                V.y /= len;
                V.z /= len;
            }
        }
        /// <summary>
        /// Scales this vector to unit length; a zero-length vector is left unchanged.
        /// </summary>
        public void Normalize()
        {
            // v refers to this same object, so the static overload rescales this instance's
            // fields.
            Vector3 v = this;
            Normalize(ref v);
        }
        /// <summary>
        /// Works on copies so v1 and v2 stay unchanged; for (1,0,0) and (0,2,0) the unit vectors
        /// sum to (1,1,0), normalized to about (0.707,0.707,0). Opposite directions sum to zero,
        /// and the result stays zero.
        /// </summary>
        public static Vector3 BisectingLine(Vector3 v1, Vector3 v2)
        {
            Vector3 tv1 = new Vector3(v1);
            Vector3 tv2 = new Vector3(v2);
            Normalize(ref tv1);
            Normalize(ref tv2);
            Vector3 result = tv1 + tv2;
            Normalize(ref result);
            return result;
        }
        /// <summary>
        /// Returns the absolute cosine, so parallel and antiparallel vectors both give 1; if the
        /// product of lengths is below 1e-8 it returns 0.
        /// </summary>
        public static double Cos(Vector3 V1, Vector3 V2)
        {
            double dist = Math.Abs(Dot(V1, V2));
            double magnitude = Magnitude(V1) * Magnitude(V2);

            if (Math.Abs(magnitude) < 0.00000001)
                return 0;
            else
                return dist / magnitude;
        }

        /// <summary>
        /// Normalizes x in place, then builds y = up × x and replaces up with x × y, so up ends
        /// perpendicular to both x and y. up is reassigned to new objects, but the fallback below
        /// first writes into the object that was passed in.
        /// </summary>
        public static void CreateCoordSystem(ref Vector3 x, ref Vector3 up, ref Vector3 y)
        {
            Normalize(ref x);

            // Because Cos is an absolute value, this triggers when up lies within about 5 degrees
            // of x in either direction; the radians are converted with 180/3.141. In that case up
            // is forced to the x axis.
            if (Math.Acos(Cos(x, up)) * 180.0 / 3.141 < 5)
            {
                up.x = 1;
                up.y = 0;
                up.z = 0;
            }

            y = Cross(up, x);
            up = Cross(x, y);
        }
        /// <summary>
        /// Keeps the old x and z because x is overwritten before z is computed; y is untouched.
        /// </summary>
        public void RotateYRad(double rad)
        {
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            double oldx = x;
            double oldz = z;
            //          ( cos  0  sin) (x)
            //  R = ( 0  1  0   ) * (y)
            //          (-sin  0  cos) (z)
            x = (float)(cos * oldx + sin * oldz);
            z = (float)(-sin * oldx + cos * oldz);
        }
        public void RotateXRad(double rad)
        {
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            double oldy = y;
            double oldz = z;
            //          (1  0   0  ) (x)
            //  R = ( 0  cos -sin) * (y)
            //          (0  sin  cos)  (z)
            y = (float)(cos * oldy - sin * oldz);
            z = (float)(sin * oldy + cos * oldz);
        }
        /// <summary>
        /// Example: rotating (1,0,0) by π/2 gives roughly (0,1,0), a counter-clockwise turn seen
        /// from +z.
        /// </summary>
        public void RotateZRad(double rad)
        {
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            double oldx = x;
            double oldy = y;
            //          (cos -sin  0)   (x)
            //  R = (sin  cos  0) * (y)
            //          (0     0   1)    (z)
            x = (float)(cos * oldx - sin * oldy);
            y = (float)(sin * oldx + cos * oldy);
        }
        /// <summary>
        /// Rotates this point about the line through axisStart pointing toward axisEnd; (u,v,w) is
        /// a point on that line and (a,b,c) is its unit direction. If the two points coincide, the
        /// direction stays zero and each coordinate is only multiplied by cos(rad).
        /// </summary>
        public void RotateAxisRad(Vector3 axisStart, Vector3 axisEnd, double rad)
        {
            double cos = System.Math.Cos(rad);
            double sin = System.Math.Sin(rad);

            double t0 = x;
            double t1 = y;
            double t2 = z;

            double u = axisStart.x;
            double v = axisStart.y;
            double w = axisStart.z;

            Vector3 vecaxis = new Vector3(axisEnd - axisStart);
            Normalize(ref vecaxis);


            double a = vecaxis.x;
            double b = vecaxis.y;
            double c = vecaxis.z;

            // All three assignments read the saved t0, t1 and t2, so their order does not matter.
            this.x = (float)((u * (b * b + c * c) - a * (v * b + w * c - a * t0 - b * t1 - c * t2)) * (1 - cos) + t0 * cos + (-w * b + v * c - c * t1 + b * t2) * sin);
            this.y = (float)((v * (a * a + c * c) - b * (u * a + w * c - a * t0 - b * t1 - c * t2)) * (1 - cos) + t1 * cos + (w * a - u * c + c * t0 - a * t2) * sin);
            this.z = (float)((w * (a * a + b * b) - c * (u * a + v * b - a * t0 - b * t1 - c * t2)) * (1 - cos) + t2 * cos + (-v * a + u * b - b * t0 + a * t1) * sin);
        }
        public void RotateXDeg(double deg)
        {
            RotateXRad(deg * Math.PI / 180);
        }
        public void RotateYDeg(double deg)
        {
            RotateYRad(deg * Math.PI / 180);
        }
        public void RotateZDeg(double deg)
        {
            RotateZRad(deg * Math.PI / 180);
        }
        public void RotateAxisDeg(Vector3 axisStart, Vector3 axisEnd, double deg)
        {
            RotateAxisRad(axisStart, axisEnd, deg * Math.PI / 180);
        }
        /// <summary>
        /// Applies Z by radA, then Y by radB, then X by radC to a copy, then copies the result
        /// back; the order matters because rotations do not commute.
        /// </summary>
        public void RotateABCRad(double radA, double radB, double radC)
        {
            DataTypes.Vector3 temp = new DataTypes.Vector3(this);
            temp.RotateZRad(radA);
            temp.RotateYRad(radB);
            temp.RotateXRad(radC);
            x = temp.x;
            y = temp.y;
            z = temp.z;
        }
        public void RotateABCDeg(Vector3 abc)
        {
            // abc.x, abc.y and abc.z hold the A, B and C angles in degrees.
            double radA = abc.x / 180 * Math.PI;
            double radB = abc.y / 180 * Math.PI;
            double radC = abc.z / 180 * Math.PI;
            RotateABCRad(radA, radB, radC);
        }
        /// <summary>
        /// Rotation matrix about an axis through the origin. It is a pure rotation only if axis has
        /// unit length, because the axis is used without normalizing.
        /// </summary>
        public void RotateFreeRad(Vector3 axis, double rad)
        {
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            double oldx = x;
            double oldy = y;
            double oldz = z;

            x = (float)(oldx * (axis.x * axis.x * (1 - cos) + cos) + oldy * (axis.x * axis.y * (1 - cos) - axis.z * sin) + oldz * (axis.x * axis.z * (1 - cos) + axis.y * sin));
            y = (float)(oldx * (axis.y * axis.x * (1 - cos) + axis.z * sin) + oldy * (axis.y * axis.y * (1 - cos) + cos) + oldz * (axis.y * axis.z * (1 - cos) - axis.x * sin));
            z = (float)(oldx * (axis.z * axis.x * (1 - cos) - axis.y * sin) + oldy * (axis.z * axis.y * (1 - cos) + axis.x * sin) + oldz * (axis.z * axis.z * (1 - cos) + cos));
        }
        public double[] ToArray()
        {
            return new double[] { x, y, z };
        }
        public float[] ToFloatArray()
        {
            return new[] { x, y, z };
        }
        /// <summary>
        /// Same axis swap as ToOpenGL, widened to double.
        /// </summary>
        public double[] ToOpenGLArray()
        {
            return new double[] { x, z, -y };
        }
        public override string ToString()
        {
            // Two decimals per component, formatted with the current culture, e.g. "( 1.00 2.00
            // 3.00)".
            return "( " + x.ToString("0.00") + " " + y.ToString("0.00") + " " + z.ToString("0.00") + ")";
        }
        public override bool Equals(object obj)
        {
            // A non-Vector3 object becomes null through as, which the typed Equals rejects.
            return Equals(obj as Vector3);
        }
        public override int GetHashCode()
        {
            // Equal vectors hash equally, but XOR collides for permuted components such as (1,2,3)
            // and (3,2,1).
            return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode();
        }

        public bool Equals(Vector3 other)
        {
            if (Object.ReferenceEquals(other, null))
            {
                return false;
            }
            // Exact float comparison with no tolerance; a NaN component makes a vector unequal
            // even to itself.
            return x == other.x && y == other.y && z == other.z;
        }

        /// <summary>
        /// Two nulls compare equal; null against a vector is unequal.
        /// </summary>
        public static bool operator ==(Vector3 A, Vector3 B)
        {
            if (Object.ReferenceEquals(A, null))
            {
                return Object.ReferenceEquals(B, null);
            }
            return A.Equals(B);
        }
        public static bool operator !=(Vector3 A, Vector3 B)
        {
            return !(A == B);
        }
    }
}
