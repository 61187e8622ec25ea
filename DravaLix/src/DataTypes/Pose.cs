using System;

namespace DataTypes
{
    /// <summary>
    /// Pose of a mobile platform in the plane: x, y (m) and heading (rad).
    /// </summary>
    public class Pose
    {
        public double x;
        public double y;
        public double HeadingRad;

        public double HeadingDeg
        {
            get { return HeadingRad * 180.0 / Math.PI; }
            set { HeadingRad = value * Math.PI / 180.0; }
        }

        public Vector3 Position
        {
            get { return new Vector3(x, y, 0.0); }
        }

        public Pose()
        {
        }

        public Pose(Pose orig)
        {
            x = orig.x;
            y = orig.y;
            HeadingRad = orig.HeadingRad;
        }

        public Pose(double x, double y, double headingRad)
        {
            this.x = x;
            this.y = y;
            HeadingRad = headingRad;
        }

        /// <summary>
        /// The angle brought into (-pi, pi].
        /// </summary>
        public static double NormalizeAngle(double angle)
        {
            angle = Math.IEEERemainder(angle, 2.0 * Math.PI);
            return angle <= -Math.PI ? angle + 2.0 * Math.PI : angle;
        }

        /// <summary>
        /// Distance of the two positions in the plane.
        /// </summary>
        public static double Distance(Pose a, Pose b)
        {
            double dx = a.x - b.x, dy = a.y - b.y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public override string ToString()
        {
            return string.Format("x={0:F3} y={1:F3} h={2:F1}°", x, y, HeadingDeg);
        }
    }
}
