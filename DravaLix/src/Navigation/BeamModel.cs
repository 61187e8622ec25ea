using System;

namespace Navigation
{
    /// <summary>
    /// Beam model of a range finder: the likelihood of a measured distance when the map expects
    /// another one (distances in m). A mix of a hit near the expected distance, an early hit on an
    /// unmapped obstacle and a random reading; a measurement matching the expected distance gives
    /// about 0.9, one far off gives nearly 0.
    /// </summary>
    public class BeamModel
    {
        /// <summary>
        /// weights of the parts: hit, short (unexpected obstacle), random
        /// </summary>
        public double zHit = 0.85;
        public double zShort = 0.1;
        public double zRand = 0.05;
        /// <summary>
        /// standard deviation of a hit (m)
        /// </summary>
        public double sigmaHit = 0.1;
        /// <summary>
        /// decay of the short part (1/m)
        /// </summary>
        public double lambdaShort = 1.0;
        /// <summary>
        /// maximum range of the sensor (m)
        /// </summary>
        public double maxRange = 10.0;

        public double GetProbability(double expected, double measured)
        {
            double d = (measured - expected) / sigmaHit;
            double pHit = Math.Exp(-0.5 * d * d);

            double pShort = 0.0;
            if (measured >= 0.0 && measured < expected)
                pShort = Math.Exp(-lambdaShort * measured) * (1.0 - measured / expected);

            double pRand = (measured >= 0.0 && measured <= maxRange) ? 1.0 / maxRange : 0.0;

            return zHit * pHit + zShort * pShort + zRand * pRand;
        }
    }
}
