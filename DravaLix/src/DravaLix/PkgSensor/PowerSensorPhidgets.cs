/*
 * Reads a voltage channel and a current channel from one Phidget22 hub device, identified by the
 * serial number given in XML. Once connect opens both channels, the library's change events store
 * the latest readings in static fields. GetVoltage and GetCurrent return those readings only while
 * connected, and −1 otherwise.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;
using log4net;
using Phidget22;

namespace DravaLix.PkgSensor
{
    public class PowerSensorPhidgets
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Hub port 0 carries the voltage input and port 1 the current input.
        /// </summary>
        private int phidgetsHubPortVoltage = 0;
        private int phidgetsHubPortCurrent = 1;
        private int phidgetsSerial = 607257;
        /// <summary>
        /// Data interval in milliseconds, applied to both channels.
        /// </summary>
        private int samplingTime = 500;
        private VoltageInput voltageInput0;
        private CurrentInput currentInput0;
        private bool m_flagConnected = false;
        /// <summary>
        /// These are static because the static event handlers write them, so every instance shares
        /// the last readings. They stay −1 until the first event arrives.
        /// </summary>
        private static double m_Voltage = -1.0;
        private static double m_Current = -1.0;

        /// <summary>
        /// A missing or malformed SerialNumber attribute falls back to the default and is logged as
        /// a warning.
        /// </summary>
        public PowerSensorPhidgets(XmlTextReader reader)
        {
            try
            {
                phidgetsSerial = int.Parse(reader.GetAttribute("SerialNumber"), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                log.Warn("PowerSensorPhidgets: SerialNumber attribute missing or invalid in " + reader.Name + ". Defaulting to 607257.");
                phidgetsSerial = 607257;
            }
            log.Info(reader.Name + "PowerSensorPhidgets read: serial number=" + phidgetsSerial.ToString());
        }
        public double GetVoltage()
        {
            if (m_flagConnected)
            {
                return m_Voltage;
            }
            else
            {
                return -1.0;
            }
        }
        public double GetCurrent()
        {
            if (m_flagConnected)
            {
                return m_Current;
            }
            else
            {
                return -1.0;
            }
        }
        /// <summary>
        /// Opens the voltage channel and then the current channel, each waiting up to 5000 ms. The
        /// flag is set only if both succeed. If the current channel fails, the voltage channel has
        /// already been opened and stays open while the getters return −1.
        /// </summary>
        public void connect()
        {
            m_flagConnected = false;
            try
            {
                voltageInput0 = new VoltageInput();
                voltageInput0.HubPort = this.phidgetsHubPortVoltage;
                voltageInput0.DeviceSerialNumber = this.phidgetsSerial;
                voltageInput0.VoltageChange += VoltageInput0_VoltageChange;
                voltageInput0.Open(5000);
                // DataInterval is set only after Open has returned.
                voltageInput0.DataInterval = samplingTime;
                currentInput0 = new CurrentInput();
                currentInput0.HubPort = this.phidgetsHubPortCurrent;
                currentInput0.DeviceSerialNumber = this.phidgetsSerial;
                currentInput0.CurrentChange += CurrentInput0_CurrentChange;
                currentInput0.Open(5000);
                currentInput0.DataInterval = samplingTime;
                m_flagConnected = true;
            }
            catch (Exception)
            {
                log.Error("PowerSensorPhidgets: could not connect to sensor!");
            }
        }
        /// <summary>
        /// Closes whichever channels were created; it is safe to call when connect never ran.
        /// </summary>
        public void Disconnect()
        {
            if (voltageInput0 != null)
                voltageInput0.Close();
            if (currentInput0 != null)
                currentInput0.Close();
        }

        private static void VoltageInput0_VoltageChange(object sender, Phidget22.Events.VoltageInputVoltageChangeEventArgs e)
        {
            m_Voltage = e.Voltage;
        }

        private static void CurrentInput0_CurrentChange(object sender, Phidget22.Events.CurrentInputCurrentChangeEventArgs e)
        {
            m_Current = e.Current;
        }
    }
}
