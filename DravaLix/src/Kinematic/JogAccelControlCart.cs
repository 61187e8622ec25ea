/*
 * Ramps a Cartesian jog velocity toward its target by a bounded step each control cycle, with
 * linear and orientation parts kept apart. Init sets the cycle and rates. SetTargetVel is then
 * called once per cycle with the latest targets and writes the ramped values through its ref
 * arguments. The stored velocities carry the ramp from one call to the next, and Reset zeroes
 * them; when inactive, targets pass straight through.
 */
using log4net;
using System;
using System.Reflection;
using System.Windows;

namespace Kinematic
{
    internal class JogAccelControlCart
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private bool flagActive = false;
        private double maxAccelLin = 45; //[mm/s/s]
        private double quickDecelLin = 90; //[mm/s/s]
        private double maxAccelOri = 45; //[°/s/s]
        private double quickDecelOri = 90; //[°/s/s]
        private double m_CurrVelLin = 0; //[mm/s]
        private double m_CurrVelOri = 0; //[°/s]
        private double cycle = 0.001; //[1ms]

        /// <summary>
        /// These values replace the field initializers, so a fresh instance ramps at 100 mm/s²
        /// linear and 30 °/s² orientation until Init runs; the cycle stays 1 ms.
        /// </summary>
        public JogAccelControlCart()
        {
            // Defaults
            maxAccelLin = 100; //[mm/s/s]
            quickDecelLin = 500; //[mm/s/s]
            maxAccelOri = 30; //[°/s/s]
            quickDecelOri = 180; //[°/s/s]
            m_CurrVelLin = 0; //[mm/s]
            m_CurrVelOri = 0; //[°/s]
            flagActive = false;
        }

        public void Init(bool active, int cycleTimeMS, double accLin, double qDecelLin, double accOri, double qDecelOri)
        {
            flagActive = active;
            // Integer milliseconds become seconds, e.g. 2 gives 0.002 s, so each call steps by
            // rate × cycle.
            cycle = cycleTimeMS / 1000.0; //[s]
            maxAccelLin = accLin; //[mm/s/s]
            quickDecelLin = qDecelLin; //[mm/s/s]
            maxAccelOri = accOri; //[°/s/s]
            quickDecelOri = qDecelOri; //[°/s/s]            
        }
        
        public void Reset()
        {
            m_CurrVelLin = 0; //[mm/s]
            m_CurrVelOri = 0; //[°/s]
        }

        /// <summary>
        /// Each call moves the stored velocity by at most rate × cycle toward the target and clamps
        /// there, so it never overshoots; e.g. 100 mm/s² at 1 ms adds 0.1 mm/s per call and reaches
        /// 50 mm/s after 500 calls.
        /// </summary>
        public void SetTargetVel(double targetVelLin, double targetVelOri, ref double currentVelLin, ref double currentVelOri)
        {
            double accLinInc, accOriInc;
            // The stored velocities are left as they are here, so turning the ramp on later
            // resumes from their last values unless Reset runs first.
            if (flagActive == false)
            {
                currentVelLin = targetVelLin;
                currentVelOri = targetVelOri;
                return;
            }
            double targetVelTotal = Math.Abs(targetVelLin) + Math.Abs(targetVelOri);
            accLinInc = maxAccelLin; //[mm/s/s]
            accOriInc = maxAccelOri; //[°/s/s]            
            // The quick rate applies only when both targets are zero, a full stop; slowing to a
            // nonzero target uses the normal rate.
            if (targetVelTotal == 0)
            {
                accLinInc = quickDecelLin; //[mm/s/s]
                accOriInc = quickDecelOri; //[°/s/s]
            }

            if (targetVelLin > m_CurrVelLin)
            {	// Beschl. bis maxVel
                m_CurrVelLin += accLinInc * cycle; //[mm/s]
                if (m_CurrVelLin > targetVelLin) //[mm/s]
                {
                    m_CurrVelLin = targetVelLin; //[mm/s]
                }
            }
            if (targetVelLin < m_CurrVelLin)
            {	// decel down to MaxVel
                m_CurrVelLin -= accLinInc * cycle; //[mm/s]
                if (m_CurrVelLin < targetVelLin) //[mm/s]
                {
                    m_CurrVelLin = targetVelLin;	 //[mm/s]
                }
            }
            currentVelLin = m_CurrVelLin; //[mm/s]
            if (targetVelOri > m_CurrVelOri)
            {	// Beschl. bis maxVel
                m_CurrVelOri += accOriInc * cycle; //[°/s]
                if (m_CurrVelOri > targetVelOri) //[°/s]
                {
                    m_CurrVelOri = targetVelOri; //[°/s]
                }
            }
            if (targetVelOri < m_CurrVelOri)
            {	// decel down to MaxVel
                m_CurrVelOri -= accOriInc * cycle; //[°/s]
                if (m_CurrVelOri < targetVelOri) //[°/s]
                {
                    m_CurrVelOri = targetVelOri; //[°/s]
                }
            }
            currentVelOri = m_CurrVelOri; //[°/s]
        }
    }
}
