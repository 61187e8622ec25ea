/*
 * Float vector of x, y and z plus a fourth field h, with the same basic arithmetic, products,
 * normalization and coordinate-system helper as Vector3. Every operation reads and writes only x,
 * y and z. Each result comes from the three-component constructor, so its h is 1, and only the
 * copy constructor carries another h across. There are no equality overrides, so == compares
 * references.
 */
using System;

namespace DataTypes
{
    public class Vector4
    {
        public float x;
        public float y;
        public float z;
        public float h;

        public Vector4()
        {
            x = 0;
            y = 0;
            z = 0;
            // h starts at 1 in every constructor except the copy constructor.
            h = 1;
        }

        /// <summary>
        /// Covers only x, y and z; index 3 reads as 0, and writes to it are ignored like any other
        /// index.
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

        public Vector4(float px, float py, float pz)
        {
            x = px;
            y = py;
            z = pz;
            h = 1;
        }
        public Vector4(double px, double py, double pz)
        {
            x = (float)px;
            y = (float)py;
            z = (float)pz;
            h = 1;
        }

        public Vector4(Vector4 orig)
        {
            x = orig.x;
            y = orig.y;
            z = orig.z;
            h = orig.h;
        }

        public static Vector4 operator +(Vector4 l, Vector4 r)
        {
            return new Vector4(l.x + r.x, l.y + r.y, l.z + r.z);
        }
        public static Vector4 operator -(Vector4 l, Vector4 r)
        {
            return new Vector4(l.x - r.x, l.y - r.y, l.z - r.z);
        }
        public static Vector4 operator -(Vector4 r)
        {
            return new Vector4(-r.x, -r.y, -r.z);
        }
        public static Vector4 operator *(float f, Vector4 p)
        {
            return new Vector4(f * p.x, f * p.y, f * p.z);
        }
        public static Vector4 operator *(double f, Vector4 p)
        {
            return new Vector4((float)f * p.x, (float)f * p.y, (float)f * p.z);
        }
        public static Vector4 operator *(Vector4 p, float f)
        {
            return new Vector4(f * p.x, f * p.y, f * p.z);
        }
        /// <summary>
        /// The scalar is written first, yet each component of p is divided by f.
        /// </summary>
        public static Vector4 operator /(float f, Vector4 p)
        {
            return new Vector4(p.x / f, p.y / f, p.z / f);
        }
        public static float Dot(Vector4 V1, Vector4 V2)
        {
            return V1.x * V2.x + V1.y * V2.y + V1.z * V2.z;
        }
        public static Vector4 Cross(Vector4 V1, Vector4 V2)
        {
            return new Vector4(V1.y * V2.z - V1.z * V2.y, V1.z * V2.x - V1.x * V2.z, V1.x * V2.y - V1.y * V2.x);
        }
        public static float Magnitude(Vector4 V)
        {
            return (float)Math.Sqrt(V.x * V.x + V.y * V.y + V.z * V.z);
        }
        /// <summary>
        /// Only x, y and z are scaled and h is unchanged; a zero-length vector is left as is.
        /// </summary>
        public static void Normalize(ref Vector4 V)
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
        /// Absolute cosine of the angle over x, y and z, or 0 when the length product is below
        /// 1e-8.
        /// </summary>
        public static double Cos(Vector4 V1, Vector4 V2)
        {
            double dist = Math.Abs(Dot(V1, V2));
            double magnitude = Magnitude(V1) * Magnitude(V2);

            if (Math.Abs(magnitude) < 0.00000001)
                return 0;
            else
                return dist / magnitude;
        }

        /// <summary>
        /// Unlike the Vector3 version, up's incoming value is ignored. It is set to (0,0,1), or to
        /// (1,0,0) when x lies within about 5 degrees of that axis, before y and up are rebuilt by
        /// cross products.
        /// </summary>
        public static void CreateCoordSystem(ref Vector4 x, ref Vector4 up, ref Vector4 y)
        {
            Normalize(ref x);
            up.x = 0;
            up.y = 0;
            up.z = 1;

            if (System.Math.Acos(Cos(x, up)) * 180.0 / 3.141 < 5)
            {
                up.x = 1;
                up.y = 0;
                up.z = 0;
            }

            y = Cross(up, x);
            up = Cross(x, y);
        }

        public override string ToString()
        {
            // Uses default float formatting, unlike the two-decimal Vector3 output.
            return "( " + x.ToString() + " " + y.ToString() + " " + z.ToString() + " )";
        }
    }
}
