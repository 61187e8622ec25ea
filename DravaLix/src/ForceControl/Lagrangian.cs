/*
 * Defines a Lagrangian L(positions, velocities, time) whose concrete form a subclass supplies
 * through DegreesOfFreedom and Evaluate, and derives from it the quantities an inverse-dynamics
 * computation needs. The indexer and every public method first check that each array has
 * DegreesOfFreedom entries, and they throw an ArgumentException otherwise. PositionGradient and
 * VelocityGradient estimate partial derivatives by forward differences. ExternalForces combines
 * these estimates from two samples of the motion into generalized forces from the Euler-Lagrange
 * equation.
 */
namespace ForceControl
{
    public abstract class Lagrangian
    {
        /// <summary>
        /// Fixed forward-difference step for both gradients. Each estimate carries an error roughly
        /// proportional to this step, and a much smaller step would lose digits to cancellation.
        /// </summary>
        private const double m_Epsilon = 1e-5;
        public abstract int DegreesOfFreedom { get; }

        protected abstract double Evaluate(double[] positions, double[] velocities, double time);


        /// <summary>
        /// Checked entry point for evaluating L; subclasses implement the unchecked Evaluate.
        /// </summary>
        public double this[double[] positions, double[] velocities, double time]
        {
            get
            {
                if (positions.Length != this.DegreesOfFreedom) throw new System.ArgumentException(DravaLix.App.LoadString("Lagrangian_DimensionMismatch", "positions", positions.Length.ToString(), this.DegreesOfFreedom.ToString()));
                if (velocities.Length != this.DegreesOfFreedom) throw new System.ArgumentException(DravaLix.App.LoadString("Lagrangian_DimensionMismatch", "velocities", velocities.Length.ToString(), this.DegreesOfFreedom.ToString()));
                return Evaluate(positions, velocities, time);
            }
        }
        public double[] PositionGradient(double[] positions, double[] velocities, double time)
        {
            if (positions.Length != this.DegreesOfFreedom) throw new System.ArgumentException(DravaLix.App.LoadString("Lagrangian_DimensionMismatch", "positions", positions.Length.ToString(), this.DegreesOfFreedom.ToString()));
            if (velocities.Length != this.DegreesOfFreedom) throw new System.ArgumentException(DravaLix.App.LoadString("Lagrangian_DimensionMismatch", "velocities", velocities.Length.ToString(), this.DegreesOfFreedom.ToString()));
            var qdot = new double[this.DegreesOfFreedom];
            var perturbedPositions = new double[this.DegreesOfFreedom];
            // One coordinate is perturbed per pass, and the copy restores the unperturbed
            // positions before the next offset. L at the unperturbed point is evaluated again on
            // every pass, so a call costs 2·DegreesOfFreedom evaluations.
            for (var i = 0; i < this.DegreesOfFreedom; i++)
            {
                positions.CopyTo(perturbedPositions, 0);
                perturbedPositions[i] += m_Epsilon;
                qdot[i] = (Evaluate(perturbedPositions, velocities, time) - Evaluate(positions, velocities, time)) / m_Epsilon;
            }
            return qdot;
        }

        public double[] VelocityGradient(double[] positions, double[] velocities, double time)
        {
            if (positions.Length != this.DegreesOfFreedom) throw new System.ArgumentException(DravaLix.App.LoadString("Lagrangian_DimensionMismatch", "positions", positions.Length.ToString(), this.DegreesOfFreedom.ToString()));
            if (velocities.Length != this.DegreesOfFreedom) throw new System.ArgumentException(DravaLix.App.LoadString("Lagrangian_DimensionMismatch", "velocities", velocities.Length.ToString(), this.DegreesOfFreedom.ToString()));
            var qdot = new double[this.DegreesOfFreedom];
            var perturbedVelocities = new double[this.DegreesOfFreedom];
            // Same forward difference as PositionGradient, applied to velocities, giving the
            // generalized momenta dL/dv.
            for (var i = 0; i < this.DegreesOfFreedom; i++)
            {
                velocities.CopyTo(perturbedVelocities, 0);
                perturbedVelocities[i] += m_Epsilon;
                qdot[i] = (Evaluate(positions, perturbedVelocities, time) - Evaluate(positions, velocities, time)) / m_Epsilon;
            }
            return qdot;
        }

        /// <summary>
        /// Evaluate the external forces acting on the mechanical system described by the Lagrangian,
        /// Assuming that the invocation occurs as a tracking loop.
        /// </summary>
        /// <param name="positions1">The positions at the first time</param>
        /// <param name="velocities1">The velocities at the first time</param>
        /// <param name="time1">The first time</param>
        /// <param name="positions2">The positions at the second time</param>
        /// <param name="velocities2">The velocities at the second time</param>
        /// <param name="time2">The second time</param>
        public double[] ExternalForces(double[] positions1, double[] velocities1, double time1, double[] positions2, double[] velocities2, double time2)
        {
            if (positions1.Length != this.DegreesOfFreedom) throw new System.ArgumentException(DravaLix.App.LoadString("Lagrangian_DimensionMismatch", "positions1", positions1.Length.ToString(), this.DegreesOfFreedom.ToString()));
            if (velocities1.Length != this.DegreesOfFreedom) throw new System.ArgumentException(DravaLix.App.LoadString("Lagrangian_DimensionMismatch", "velocities1", velocities1.Length.ToString(), this.DegreesOfFreedom.ToString()));
            if (positions2.Length != this.DegreesOfFreedom) throw new System.ArgumentException(DravaLix.App.LoadString("Lagrangian_DimensionMismatch", "positions2", positions2.Length.ToString(), this.DegreesOfFreedom.ToString()));
            if (velocities2.Length != this.DegreesOfFreedom) throw new System.ArgumentException(DravaLix.App.LoadString("Lagrangian_DimensionMismatch", "velocities2", velocities2.Length.ToString(), this.DegreesOfFreedom.ToString()));
            // Equal times would make h zero, and h is the divisor below.
            if (time1 == time2) throw new System.ArgumentException(DravaLix.App.LoadString("Lagrangian_ZeroTimeInterval"));
            // Momenta are taken at both samples but the position gradient only at the second, so
            // the result corresponds to time2.
            var dLdq1 = VelocityGradient(positions1, velocities1, time1);
            var dLdq2 = VelocityGradient(positions2, velocities2, time2);
            var dLdQ2 = PositionGradient(positions2, velocities2, time2);

            var h = time2 - time1;
            var tau = new double[this.DegreesOfFreedom];
            for (var i = 0; i < this.DegreesOfFreedom; i++)
            {
                // Euler-Lagrange residual with a backward difference for the rate of momentum. For
                // example, momenta 2.0 and 2.5 with h = 0.1 and a position gradient of 1.0 give
                // (2.5 - 2.0)/0.1 - 1.0 = 4.0. If time2 is before time1, h is negative and the
                // quotient still spans the same interval.
                tau[i] = (dLdq2[i] - dLdq1[i]) / h - dLdQ2[i];
            }
            return tau;
        }
    }
}
