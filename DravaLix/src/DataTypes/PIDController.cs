using System;

namespace DataTypes
{
    /// <summary>
    /// PID controller with a clamped integral (anti-windup) and a clamped output.
    /// </summary>
    public class PIDController
    {
        private readonly double m_Kp, m_Ki, m_Kd;
        private readonly double m_AntiWindup;
        private readonly double m_Max;
        private double m_Integral;
        private double m_LastError;
        private bool m_HasLastError;

        /// <summary>
        /// antiwindup limits the integral term to +-antiwindup, max the output to +-max.
        /// </summary>
        public PIDController(double kp, double ki, double kd, double antiwindup, double max)
        {
            m_Kp = kp;
            m_Ki = ki;
            m_Kd = kd;
            m_AntiWindup = Math.Abs(antiwindup);
            m_Max = Math.Abs(max);
        }

        /// <summary>
        /// Clears the integral and the stored error.
        /// </summary>
        public void Reset()
        {
            m_Integral = 0;
            m_LastError = 0;
            m_HasLastError = false;
        }

        /// <summary>
        /// Output for the control error error after dt seconds.
        /// </summary>
        public double Update(double error, double dt)
        {
            double derivative = 0;
            if (dt > 0)
            {
                m_Integral += m_Ki * error * dt;
                m_Integral = Math.Max(-m_AntiWindup, Math.Min(m_AntiWindup, m_Integral));
                if (m_HasLastError)
                    derivative = (error - m_LastError) / dt;
            }
            m_LastError = error;
            m_HasLastError = true;
            double output = m_Kp * error + m_Integral + m_Kd * derivative;
            return Math.Max(-m_Max, Math.Min(m_Max, output));
        }
    }
}
