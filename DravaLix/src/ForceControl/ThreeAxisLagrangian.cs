/*
 * Supplies a three-degree-of-freedom Lagrangian, kinetic minus potential energy, for two links
 * with masses Mass1 and Mass2 and lengths JointLength1 and JointLength2, with time ignored.
 * positions[0] never enters the energies; only its rate velocities[0] does. positions[1] and the
 * sum positions[1] + positions[2] set the links' orientations. The four parameters can be changed
 * through the properties and are read again on each evaluation, which the base class's gradients
 * call repeatedly.
 */
namespace ForceControl
{
    public class ThreeAxisLagrangian : Lagrangian
    {
        private const double m_Gravity = 9.807;
        private double m_Mass1;
        private double m_Mass2;
        private double m_JointLength1;
        private double m_JointLength2;

        public override int DegreesOfFreedom => 3;

        /// <summary>
        /// Sums four contributions: the first link's own motion with factor 1/8 = ½·¼ on its length
        /// squared, the second mass at the first link's length, a cross term coupling both lengths,
        /// and the second link's own terms with 1/8 of its length squared. sin12 and cos12 hold the
        /// squared sine and cosine of positions[1].
        /// </summary>
        private double KineticEnergy(double[] positions, double[] velocities)
        {
            var T = 0.0;
            var t1DT1 = velocities[0] * velocities[0];
            var t2DT2 = velocities[1] * velocities[1];
            var sin12 = System.Math.Sin(positions[1]) * System.Math.Sin(positions[1]);
            var cos12 = System.Math.Cos(positions[1]) * System.Math.Cos(positions[1]);
            T += 0.125 * m_Mass1 * m_JointLength1 * m_JointLength1 * (t1DT1 * sin12 + t2DT2);
            T += 0.5 * m_Mass2 * m_JointLength1 * m_JointLength1 * (t1DT1 * sin12 + t2DT2 * cos12);
            T += 0.5 * m_Mass2 * m_JointLength1 * m_JointLength2
                * (t1DT1 * System.Math.Sin(positions[1]) * System.Math.Sin(positions[1] + positions[2])
                + velocities[1] * (velocities[1] + velocities[2]) * System.Math.Cos(positions[1]) * System.Math.Cos(positions[1] + positions[2]));
            T += 0.125 * m_Mass2 * m_JointLength2 * m_JointLength2
                * (t1DT1 * System.Math.Sin(positions[1] + positions[2]) * System.Math.Sin(positions[1] + positions[2])
                + (velocities[1] + velocities[2]) * (velocities[1] + velocities[2]) * System.Math.Cos(positions[1] + positions[2]) * System.Math.Cos(positions[1] + positions[2])
                + t2DT2 * sin12
                + 2 * velocities[1] * (velocities[1] + velocities[2]) * System.Math.Sin(positions[1]) * System.Math.Sin(positions[1] + positions[2])
                + (velocities[1] + velocities[2]) * (velocities[1] + velocities[2]) * System.Math.Sin(positions[1] + positions[2]) * System.Math.Sin(positions[1] + positions[2]));
            return T;
        }

        private double PotentialEnergy(double[] positions)
        {
            var U = 0.0;
            // Heights use cos positions[1] for the first link and cos(positions[1] + positions[2])
            // for the second. Half-length factors apply to the first link's own mass and to the
            // second link's length.
            U += m_Gravity * m_JointLength1 * (0.5 * m_Mass1 + m_Mass2) * System.Math.Cos(positions[1]);
            U += 0.5 * m_Gravity * m_JointLength2 * m_Mass2 * System.Math.Cos(positions[1] + positions[2]);
            return U;
        }

        protected override double Evaluate(double[] positions, double[] velocities, double time)
        {
            var T = KineticEnergy(positions, velocities);
            var U = PotentialEnergy(positions);
            return T - U;
        }
        public double Mass1
        {
            get
            {
                return m_Mass1;
            }
            set
            {
                m_Mass1 = value;
            }
        }
        public double Mass2
        {
            get
            {
                return m_Mass2;
            }
            set
            {
                m_Mass2 = value;
            }
        }
        public double JointLength1
        {
            get
            {
                return m_JointLength1;
            }
            set
            {
                m_JointLength1 = value;
            }
        }
        public double JointLength2
        {
            get
            {
                return m_JointLength2;
            }
            set
            {
                m_JointLength2 = value;
            }
        }

        public ThreeAxisLagrangian(double mass1, double mass2, double jointLength1, double jointLength2)
        {
            m_Mass1 = mass1;
            m_Mass2 = mass2;
            m_JointLength1 = jointLength1;
            m_JointLength2 = jointLength2;
        }
    }
}
