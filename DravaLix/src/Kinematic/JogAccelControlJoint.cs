/*
 * Ramps nine joint velocities toward their targets, each by at most its own rate times the cycle
 * per call. The ramped velocities are kept between calls and zeroed by Reset, and an inactive ramp
 * copies targets straight through.
 */
using log4net;
using System;
using System.Reflection;
using System.Windows;

namespace Kinematic
{
    internal class JogAccelControlJoint
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private bool flagActive = false;
        private double[] maxAccel = new double[9];
        private double[] quickDecel = new double[9];
        private double[] m_CurrVel = new double[9]; // reached joint velocity over time
        private double cycle = .001;
        public JogAccelControlJoint()
        {
            for (int i = 0; i < 9; i++)
            {
                m_CurrVel[i] = 0;
                maxAccel[i] = 45;
                quickDecel[i] = 180;
            }
            flagActive = false;
        }

        /// <summary>
        /// acc and qDecel must each hold at least nine entries, because all nine are read; their
        /// values are copied into this object's own arrays.
        /// </summary>
        public void Init(bool active, int cycleTimeMS, double[] acc, double[] qDecel)
        {
            flagActive = active;
            cycle = cycleTimeMS / 1000.0;
            for (int i = 0; i < 9; i++)
            {
                maxAccel[i] = acc[i];
                quickDecel[i] = qDecel[i];
            }
        }
       
        public void Reset()
        {
            for (int i = 0; i < 9; i++)
            {
                m_CurrVel[i] = 0;
            }
        }

        /// <summary>
        /// Both targetVel and currentVel need at least nine slots; currentVel is written in place,
        /// element by element.
        /// </summary>
        public void SetTargetVel(double[] targetVel, ref double[] currentVel)
        {
            if (flagActive == false)
            {
                for (int i = 0; i < 9; i++)
                {
                    currentVel[i] = targetVel[i];
                }
                return;
            }

            // Summing absolute targets means the quick rate is used only when every joint target
            // is zero; if joint 0 still targets 10 while joint 2 targets 0, joint 2 slows at its
            // normal maxAccel.
            double targetVelTotal = 0;
            for (int i = 0; i < 9; i++)
            {
                targetVelTotal += Math.Abs(targetVel[i]);
            }
            double accInc = 0;
            for (int i = 0; i < 9; i++)
            {
                accInc = maxAccel[i];
                if (targetVelTotal == 0)
                {
                    accInc = quickDecel[i];
                }
                // With a rate of 45 and a 1 ms cycle the velocity changes by 0.045 per call, and
                // the clamp below stops it exactly at the target.
                if (targetVel[i] > m_CurrVel[i])
                {	// Beschl. bis maxVel
                    m_CurrVel[i] += accInc * cycle;
                    if (m_CurrVel[i] > targetVel[i])
                    {
                        m_CurrVel[i] = targetVel[i];
                    }
                }
                if (targetVel[i] < m_CurrVel[i])
                {	// decel down to MaxVel
                    m_CurrVel[i] -= accInc * cycle;
                    if (m_CurrVel[i] < targetVel[i])
                    {
                        m_CurrVel[i] = targetVel[i];
                    }
                }
                currentVel[i] = m_CurrVel[i];
            }
        }
    }
}
