/*
 * Models a line through two points as p + t*d with d = q - p, so t 0 gives p and t 1 gives q; each
 * method returns or fills such a parameter t.
 */
using DravaLix;
using System;

namespace DataTypes
{
    /// <summary>
    /// parametric 3D line
    /// </summary>
    public class Line
    {
        public Vector3 p = new Vector3();
        public Vector3 q = new Vector3();
        public Vector3 d = new Vector3();

        public Line(Vector3 p1, Vector3 p2)
        {
            p = new Vector3(p1);
            q = new Vector3(p2);
            d = new Vector3(p2 - p1);
        }

        public double ClosestPoint(Line l2)
        {
            double a = Vector3.Dot(this.d, this.d);
            double b = Vector3.Dot(this.d, l2.d);
            double c = Vector3.Dot(this.d, this.p - l2.p);
            double e = Vector3.Dot(l2.d, l2.d);
            double f = Vector3.Dot(l2.d, this.p - l2.p);
            // This is never negative, and a value near zero means the two directions are parallel,
            // so no single closest pair exists.
            double denom = a * e - b * b;

            if(denom<0.000001)
            {
                throw new Exception(App.LoadString("Line_Parallel"));
            }

            double sc = (b * f - c * e) / denom;
            double tc = (a * f - b * c) / denom;

            // The result is the parameter on this line, so the nearest point is p + sc*d.
            return sc;
        }

        public void ClosestPointToSegment(Vector3 c, ref float t, ref Vector3 res)
        {
            t = Vector3.Dot(c - this.p, this.d) / Vector3.Dot(this.d, this.d);
            // Example: p (0,0,0), q (2,0,0), c (3,1,0) gives t = 6/4 = 1.5, clamped to 1, so res
            // is (2,0,0); ClosestPointToLine keeps 1.5 and gives (3,0,0).
            if (t < 0.0f)
                t = 0.0f;
            if (t > 1.0f)
                t = 1.0f;
            res = new Vector3(p + t * d);
        }

        public void ClosestPointToLine(Vector3 c, ref float t, ref Vector3 res)
        {
            t = Vector3.Dot(c - this.p, this.d) / Vector3.Dot(this.d, this.d);
            res = new Vector3(p + t * d);
        }


    }
}
