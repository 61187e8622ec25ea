/*
 * Reads current and voltage from two Phidget22 hub channels and feeds them into the PowerSensor
 * setters on a periodic multimedia timer. The constructor parses SerialNumber, Frequency and the
 * two port attributes, opens both channels, marks itself initialized and connected, then starts
 * the timer; any failure is logged and leaves the timer unstarted and the flag false. Each tick
 * derives power and accumulated energy and reports connection state by whether reading the
 * channels threw.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Xml.Serialization;
using System.Reflection;
using ZenriVan;
using log4net;
using Multimedia;
using Phidget22;

namespace DravaLix.PkgSensor
{
    public sealed class PhidgetPowerSensor : PowerSensor
    {
        public int SerialNumber => m_SerialNumber;

        public PhidgetPowerSensor(System.Xml.XmlTextReader reader, string sensorName)
            : base(reader, sensorName)
        {
            try
            {
                // Load necessary attributes
                m_SerialNumber = int.Parse(reader.GetAttribute("SerialNumber"), NumberFormatInfo.InvariantInfo);
                // The period is in milliseconds and truncated: a Frequency of 20 gives 50, one of
                // 3 gives 333.
                m_Period = (int)(1000.0f / float.Parse(reader.GetAttribute("Frequency"), System.Globalization.CultureInfo.InvariantCulture));

                // Create and open current input
                m_CurrentInput = new CurrentInput();
                m_CurrentInput.HubPort = int.Parse(reader.GetAttribute("CurrentPort"), NumberFormatInfo.InvariantInfo);
                m_CurrentInput.DeviceSerialNumber = m_SerialNumber;
                // Open waits up to 5000 ms for the channel to attach and throws if it does not,
                // which lands in the catch below.
                m_CurrentInput.Open(5000);
                m_CurrentInput.DataInterval = 50; // Data interval of 50ms.

                // Create and open voltage input
                m_VoltageInput = new VoltageInput();
                m_VoltageInput.HubPort = int.Parse(reader.GetAttribute("VoltagePort"), NumberFormatInfo.InvariantInfo);
                m_VoltageInput.DeviceSerialNumber = m_SerialNumber;
                m_VoltageInput.Open(5000);
                m_VoltageInput.DataInterval = 50; // Data interval of 50ms.

                m_Timer.Mode = TimerMode.Periodic;
                m_Timer.Period = (int)m_Period;
                m_Timer.Resolution = 1;
                m_Timer.Tick += OnTimer_Tick;
                m_bInitialized = true;
                SignalConnected(true);
                m_Timer.Start();
            }
            catch (Exception e)
            {
                m_Log.Error("Could not initialize PhidgetPowerSensor: " + e.Message);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_Timer.IsRunning)
                {
                    m_Timer.Stop();
                }
                // The channels are closed only when the constructor finished, since a failed
                // constructor may have left them null or unopened.
                if (m_bInitialized)
                {
                    m_CurrentInput.Close();
                    m_VoltageInput.Close();
                }
            }
            base.Dispose(disposing);
        }

        private void OnTimer_Tick(object sender, System.EventArgs e)
        {
            if (!m_bInitialized)
            {
                // Since the timer can't be stopped instantly, use this flag to make it stop doing stuff
                return;
            }

            try
            {
                // Negative readings are clamped to zero, so the computed power is never negative.
                double current = Math.Max(0, m_CurrentInput.Current);
                double voltage = Math.Max(0, m_VoltageInput.Voltage);
                double power = current * voltage;
                // Energy per tick is power times the period in seconds; at a 50 ms period and 24 W
                // this adds 1.2.
                double consumedEnergy = m_Period * power / 1000.0;

                SetCurrent(current);
                SetVoltage(voltage);
                SetPower(power);
                SetConsumedEnergy(ConsumedEnergy + consumedEnergy);
                // A successful read restores the connected state after an earlier failure; a
                // thrown read marks it disconnected until the next good tick.
                SignalConnected(true);
            }
            catch (Exception)
            {
                SignalConnected(false);
            }
        }

        public override void Draw(DataTypes.Matrix44 transformWorldToRobot)
        {
        }

        private CurrentInput m_CurrentInput = null;
        private VoltageInput m_VoltageInput = null;
        private double m_Period;

        private Multimedia.Timer m_Timer = new Multimedia.Timer();
        private int m_SerialNumber;
        private bool m_bInitialized = false;

        // Log instance
        private static readonly ILog m_Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
