using System;
using DataTypes;

namespace Programs
{
    /// <summary>
    /// Circle through three points p1 (start), p2 (helper) and p3 (end). Angles are measured in
    /// radians around the circle normal, starting at p1; the normal is oriented so that the arc
    /// p1 -> p2 -> p3 runs in positive direction, so TargetAngle of the three-point form lies in
    /// (0, 2*pi). With an explicit angle (in degrees) the arc runs that far instead; a negative
    /// angle runs against the direction defined by the helper point.
    /// </summary>
    public class CircleParameters
    {
        /// <summary>
        /// centre of the circle
        /// </summary>
        public Vector3 Center { get; private set; }

        /// <summary>
        /// unit normal of the circle plane
        /// </summary>
        public Vector3 Normal { get; private set; }

        /// <summary>
        /// radius in mm
        /// </summary>
        public double CircleRadius { get; private set; }

        /// <summary>
        /// angle from the start point to the end point in radians
        /// </summary>
        public double TargetAngle { get; private set; }

        // in-plane unit vectors: u points from the centre to the start point, v = normal x u
        private Vector3 m_U;
        private Vector3 m_V;

        public CircleParameters(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            Compute(p1, p2, p3);
            TargetAngle = AngleOf(p3);
            if (TargetAngle <= 0) TargetAngle += 2 * Math.PI;
        }

        public CircleParameters(Vector3 p1, Vector3 p2, Vector3 p3, double angle)
        {
            Compute(p1, p2, p3);
            TargetAngle = angle * Math.PI / 180.0;
        }

        /// <summary>
        /// point on the circle at the given angle (radians) from the start point
        /// </summary>
        public Vector3 CalculatePosition(double angle)
        {
            return Center + (CircleRadius * Math.Cos(angle)) * m_U + (CircleRadius * Math.Sin(angle)) * m_V;
        }

        private void Compute(Vector3 p1, Vector3 p2, Vector3 p3)
        {
            // circumcentre of the triangle p1 p2 p3
            Vector3 a = p2 - p1;
            Vector3 b = p3 - p1;
            Vector3 n = Vector3.Cross(a, b);
            double n2 = Vector3.Dot(n, n);
            if (n2 < 1e-12)
            {
                throw new Exception("Circle: the three points are on one line or not distinct");
            }
            Vector3 c = (Vector3.Dot(a, a) * Vector3.Cross(b, n) + Vector3.Dot(b, b) * Vector3.Cross(n, a)) / (2.0 * n2);
            Center = p1 + c;
            CircleRadius = Vector3.Magnitude(c);

            Vector3 normal = new Vector3(n);
            Vector3.Normalize(ref normal);
            Normal = normal;

            m_U = p1 - Center;
            Vector3.Normalize(ref m_U);
            m_V = Vector3.Cross(Normal, m_U);
            Vector3.Normalize(ref m_V);
        }

        private double AngleOf(Vector3 p)
        {
            Vector3 d = p - Center;
            return Math.Atan2(Vector3.Dot(d, m_V), Vector3.Dot(d, m_U));
        }
    }
}
