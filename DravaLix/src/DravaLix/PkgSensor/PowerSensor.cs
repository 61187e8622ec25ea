/*
 * Holds the latest voltage, current, power, consumed energy, connection state and charge
 * percentage of a power source, with each setter updating its field and raising its event only
 * when the value changes. Subclasses push readings through the protected setters; a new voltage
 * also recomputes the percentage from the configured full and empty voltages through an averaging
 * filter. RecommendShutdown compares that percentage with an optional configured threshold.
 */
using System;
using System.Xml.Serialization;
using System.Reflection;
using ZenriVan;
using log4net;
using System.Globalization;

namespace DravaLix.PkgSensor
{
    public abstract class PowerSensor : Sensor
    {
        protected PowerSensor(System.Xml.XmlTextReader reader, string sensorName) : base(sensorName)
        {
            try
            {
                // A missing or malformed attribute throws into the catch, which only logs, leaving
                // the remaining fields at their defaults.
                m_FullVoltage = double.Parse(reader.GetAttribute("FullVoltage"), NumberFormatInfo.InvariantInfo);
                m_EmptyVoltage = double.Parse(reader.GetAttribute("EmptyVoltage"), NumberFormatInfo.InvariantInfo);

                // This might be missing in configuration file
                string attribValue = reader.GetAttribute("ShutdownPercentage");
                if (attribValue != null)
                {
                    m_ShutdownPercent = int.Parse(attribValue, NumberFormatInfo.InvariantInfo);
                }
            }
            catch (Exception e)
            {
                m_Log.Error($"Could not initialize PowerSensor: {e.Message}");
            }
        }

        //
        // Public properties
        //
        public double Voltage => m_Voltage;
        public event DataTypes.ChangedHandler VoltageChanged;
        public double Current => m_Current;
        public event DataTypes.ChangedHandler CurrentChanged;
        public double Power => m_Power;
        public event DataTypes.ChangedHandler PowerChanged;
        public double ConsumedEnergy => m_ConsumedEnergy;
        public event DataTypes.ChangedHandler ConsumedEnergyChanged;
        /// <summary>
        /// With no ShutdownPercentage the threshold stays -1, and since Percent is clamped to
        /// 0..100 this is then always false.
        /// </summary>
        public bool RecommendShutdown => m_Percent <= m_ShutdownPercent;
        public bool IsConnected => m_bConnected;
        public event DataTypes.ChangedHandler ConnectedChanged;
        public int Percent => m_Percent;
        public event DataTypes.ChangedHandler PercentChanged;

        //
        // Protected setters
        //
        protected void SetConsumedEnergy(double consumed)
        {
            if (m_ConsumedEnergy != consumed)
            {
                m_ConsumedEnergy = consumed;
                ConsumedEnergyChanged?.Invoke();
            }
        }

        protected void SetPower(double power)
        {
            if (m_Power != power)
            {
                m_Power = power;

                PowerChanged?.Invoke();
            }
        }

        protected void SetCurrent(double current)
        {
            if (m_Current != current)
            {
                m_Current = current;
                CurrentChanged?.Invoke();
            }
        }

        protected void SetVoltage(double voltage)
        {
            if (m_Voltage != voltage)
            {
                m_Voltage = voltage;
                VoltageChanged?.Invoke();

                // Only a voltage change recomputes the percentage; current and power do not affect
                // it.
                ComputePercent();
            }
        }

        protected void SignalConnected(bool bConnected)
        {
            if (m_bConnected != bConnected)
            {
                m_bConnected = bConnected;
                ConnectedChanged?.Invoke();
            }
        }

        //
        // Private members
        //
        private void ComputePercent()
        {
            // Voltage maps linearly onto 0..1 between empty and full: with empty 10.5, full 12.6
            // and 11.55 volts, remaining 1.05 over span 2.1 gives 0.5, which enters the filter
            // before scaling.
            double span = m_FullVoltage - m_EmptyVoltage;
            double remaining = Voltage - m_EmptyVoltage;
            double normalized = m_FilterPercent.GetNewAverage(remaining / span);
            // The cast truncates, then the value is clamped to 0..100, so readings above full or
            // below empty report 100 or 0.
            int percent = (int)(100.0 * normalized);
            if (percent < 0) { percent = 0; }
            if (percent > 100) { percent = 100; }
            if (m_Percent != percent)
            {
                m_Percent = percent;
                PercentChanged?.Invoke();
            }
        }

        private double m_Voltage;
        private double m_Current;
        private double m_Power;
        private double m_ConsumedEnergy;
        private bool m_bConnected = false;
        /// <summary>
        /// Reported as 50 until the first voltage arrives.
        /// </summary>
        private int m_Percent = 50;
        private int m_ShutdownPercent = -1;

        private double m_FullVoltage;
        private double m_EmptyVoltage;

        // Log instance
        private static readonly ILog m_Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Smooths successive normalized fractions through GetNewAverage, so Percent follows the
        /// filter's average rather than the single latest reading.
        /// </summary>
        private DataTypes.FilterAverage m_FilterPercent = new DataTypes.FilterAverage(100);
    }
}
