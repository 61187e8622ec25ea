using System.Reflection;
using System;

namespace Navigation
{
    class MotionModelVelocity
    {
        public static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        const double deg2rad = Math.PI / 180.0;
        const double rad2deg = 180.0 / Math.PI;

        /// <summary>
        /// The comments on alpha1 to alpha6 do not match how they are used below.
        /// </summary>
        public double alpha1 = 0.01; // 1/8m Standardabweichung for 1m Translation  RMS 11.3 cm  10.8 cm / m
        public double alpha2 = 0.01; // 1/8m Standardabweichung for 1° Rotation     RMS 1.67 deg 0.79 deg / 90°
        public double alpha3 = 0.04; // 1/8m Standardabweichung for 1m Translation
        public double alpha4 = 0.01; // 1/8m Standardabweichung for 1° Rotation
        public double alpha5 = 0.01; // 1/8m Standardabweichung for 1° Rotation
        public double alpha6 = 0.01; // 1/8m Standardabweichung for 1° Rotation

        public MotionModelVelocity()
        {
        }

        public DataTypes.Pose sample_motion_model_velocity(ControlVelocity u, DataTypes.Pose pos)
        {
            // sample_motion_velocity_model

            double deltaT = 0.1;

            double v2 = u.vel * u.vel;
            double omega2 = u.omega * u.omega;

            // Noise variance grows with squared speed and squared turn rate. The arc below stays
            // finite as omegaSample approaches zero.
            double velSample = u.vel + Sampler.Sample(alpha1 * v2 + alpha2 * omega2);
            double omegaSample = u.omega + Sampler.Sample(alpha3 * v2 + alpha4 * omega2);
            double gammaSample = Sampler.Sample(alpha5 * v2 + alpha6 * omega2);

            double oldTheta = pos.HeadingRad;

            double halfTurn = omegaSample * deltaT / 2.0;
            double sinc = (halfTurn == 0.0) ? 1.0 : Math.Sin(halfTurn) / halfTurn;
            double x = pos.Position.x + velSample * deltaT * sinc * Math.Cos(oldTheta + halfTurn);
            double y = pos.Position.y + velSample * deltaT * sinc * Math.Sin(oldTheta + halfTurn);
            double theta = pos.HeadingRad + omegaSample * deltaT + gammaSample * deltaT;
            return new DataTypes.Pose(x, y, theta);
        }

        /// <summary>
        /// Splits the odometry into rotate, move, rotate, each with noise, and applies them to pos.
        /// </summary>
        public DataTypes.Pose sample_motion_model_odometry(ControlPosition u, DataTypes.Pose pos) // odometry is in Radians
        {
            // u.deltaRot in Rad
            // u.deltaPos Vector3

            double a = 0.0;
            double deltadist = u.deltaPos.Magnitude();
            // Under 5 mm the move direction is too uncertain, so the whole rotation goes to the
            // second step.
            if(deltadist < 0.005)
                a = 0.0;          // ambiguous angles
            else
                a = angle_diffRad(Math.Atan2(u.deltaPos.y, u.deltaPos.x), pos.HeadingRad);  // leftover rotation is included in angle difference

            double aDiff = angle_diffRad(u.deltaRot, a);

            double d1, d3, d2;   // d1 first rotation step, d3 second rotation step, d2 translational offset
            // How far the move direction is from straight ahead or straight back, so reversing is
            // not counted as a large turn.
            double transPercentRot1 = Math.Min(Math.Abs(angle_diffRad(a, 0.0)), Math.Abs(angle_diffRad(a, Math.PI))); // percental const > correct both backward movements
            double transPercentRot2 = Math.Min(Math.Abs(angle_diffRad(aDiff, 0.0)), Math.Abs(angle_diffRad(aDiff, Math.PI)));

            d1 = angle_diffRad(a, Sampler.Sample(alpha1 * transPercentRot1 * transPercentRot1 + alpha2 * deltadist * deltadist));
            d2 = deltadist -  Sampler.Sample(alpha3 * deltadist * deltadist + alpha4 * transPercentRot1 * transPercentRot1 + alpha4 * transPercentRot2 * transPercentRot2);  // not angle_diffRad, because d2 cannot become negative!
            d3 = angle_diffRad(aDiff, Sampler.Sample(alpha1 * transPercentRot2 * transPercentRot2 + alpha2 * deltadist * deltadist));
            DataTypes.Pose p = new DataTypes.Pose(pos);
            p.Position.x = p.Position.x + (float)(d2 * Math.Cos(p.HeadingRad + d1));
            p.Position.y = p.Position.y + (float)(d2 * Math.Sin(p.HeadingRad + d1));
            p.HeadingRad = p.HeadingRad + d1 + d3;
            return p;
        }

        public static double normalizeDeg(double z)
        {
            return rad2deg * normalizeRad(z * deg2rad);
        }

        public static double normalizeRad(double z)
        {
            // Wraps into (-pi, pi]; for example 3pi/2 becomes -pi/2.
            return Math.Atan2(Math.Sin(z), Math.Cos(z));
        }

        public static double angle_diffDeg(double a, double b)
        {

            return rad2deg * angle_diffRad(a * deg2rad, b * deg2rad);
        }

        /// <summary>
        /// Signed shortest difference a - b in (-pi, pi]; for example 170 degrees minus -170
        /// degrees gives -20 degrees.
        /// </summary>
        public static double angle_diffRad(double a, double b)
        {
            a = normalizeRad(a);
            b = normalizeRad(b);
            double d1 = a - b;
            double d2 = 2 * Math.PI - Math.Abs(d1);
            if (d1 > 0)
                d2 *= -1.0;
            if (Math.Abs(d1) < Math.Abs(d2))
                return d1;
            else
                return d2;
        }
    }
}
