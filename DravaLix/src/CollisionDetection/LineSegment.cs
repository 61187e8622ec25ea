using System;
using DataTypes;

namespace CollisionDetection
{
    /// <summary>
    /// Straight segment from start to end; type is a free tag for the user (walls use it for their
    /// kind).
    /// </summary>
    public class LineSegment
    {
        public Vector3 start;
        public Vector3 end;
        public int type;

        public LineSegment(Vector3 s, Vector3 e)
        {
            start = new Vector3(s);
            end = new Vector3(e);
        }

        public LineSegment(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            start = new Vector3(x1, y1, z1);
            end = new Vector3(x2, y2, z2);
        }

        /// <summary>
        /// Shortest distance between the two segments.
        /// </summary>
        public static double Distance(LineSegment a, LineSegment b)
        {
            Vector3 ip = new Vector3();
            Vector3 cp = new Vector3();
            return Distance(a, b, ref ip, ref cp);
        }

        /// <summary>
        /// Shortest distance between the two segments; ip gets the closest point on a, cp the
        /// closest point on b. Crossing segments give 0 with ip at the crossing.
        /// </summary>
        public static double Distance(LineSegment a, LineSegment b, ref Vector3 ip, ref Vector3 cp)
        {
            const double eps = 1e-12;
            double[] p1 = { a.start.x, a.start.y, a.start.z };
            double[] p2 = { b.start.x, b.start.y, b.start.z };
            double[] d1 = { a.end.x - a.start.x, a.end.y - a.start.y, a.end.z - a.start.z };
            double[] d2 = { b.end.x - b.start.x, b.end.y - b.start.y, b.end.z - b.start.z };
            double[] r = { p1[0] - p2[0], p1[1] - p2[1], p1[2] - p2[2] };
            double aa = Dot(d1, d1);
            double ee = Dot(d2, d2);
            double f = Dot(d2, r);
            double s, t;

            if (aa <= eps && ee <= eps)
            {
                s = 0; t = 0;
            }
            else if (aa <= eps)
            {
                s = 0;
                t = Clamp(f / ee);
            }
            else
            {
                double c = Dot(d1, r);
                if (ee <= eps)
                {
                    t = 0;
                    s = Clamp(-c / aa);
                }
                else
                {
                    double bb = Dot(d1, d2);
                    double denom = aa * ee - bb * bb;
                    // parallel segments: any s works, take the start of a
                    s = denom > eps ? Clamp((bb * f - c * ee) / denom) : 0;
                    t = (bb * s + f) / ee;
                    if (t < 0)
                    {
                        t = 0;
                        s = Clamp(-c / aa);
                    }
                    else if (t > 1)
                    {
                        t = 1;
                        s = Clamp((bb - c) / aa);
                    }
                }
            }

            ip = new Vector3(p1[0] + d1[0] * s, p1[1] + d1[1] * s, p1[2] + d1[2] * s);
            cp = new Vector3(p2[0] + d2[0] * t, p2[1] + d2[1] * t, p2[2] + d2[2] * t);
            double dx = (p1[0] + d1[0] * s) - (p2[0] + d2[0] * t);
            double dy = (p1[1] + d1[1] * s) - (p2[1] + d2[1] * t);
            double dz = (p1[2] + d1[2] * s) - (p2[2] + d2[2] * t);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static double Dot(double[] u, double[] v)
        {
            return u[0] * v[0] + u[1] * v[1] + u[2] * v[2];
        }

        private static double Clamp(double v)
        {
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }
    }
}
