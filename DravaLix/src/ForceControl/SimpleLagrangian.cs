/*
 * Supplies a one-degree-of-freedom Lagrangian for a mass m at radius r: kinetic energy ½·m·r²·v²
 * minus potential m·g·r·cos q, with g = 9.807, and time ignored. Mass and Radius can be changed
 * after construction and take effect on the next evaluation.
 */
namespace ForceControl
{
    public class SimpleLagrangian : Lagrangian
    {
        private const double m_Gravity = 9.807;
        private double m_Mass;
        private double m_Radius;

        public override int DegreesOfFreedom => 1;
        protected override double Evaluate(double[] positions, double[] velocities, double time)
        {
            return 0.5 * m_Mass * m_Radius * m_Radius * velocities[0] * velocities[0] - m_Gravity * m_Radius * m_Mass * System.Math.Cos(positions[0]);
        }

        public SimpleLagrangian(double mass, double radius)
        {
            m_Mass = mass;
            m_Radius = radius;
        }

        public double Mass
        {
            get
            {
                return m_Mass;
            }
            set
            {
                m_Mass = value;
            }
        }

        public double Radius
        {
            get
            {
                return m_Radius;
            }
            set
            {
                m_Radius = value;
            }
        }
    }
}
