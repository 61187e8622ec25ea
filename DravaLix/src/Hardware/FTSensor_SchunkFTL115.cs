using log4net;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Hardware
{
    /// <summary>
    /// Force torque sensor on the CAN bus of the CANopen Schunk protocol. A request frame (one
    /// byte 0x00) on the sensor's base id makes it send its six strain gauge values in two frames:
    /// base id + 1 with status, gauge 0, 2, 4 and base id + 2 with gauges 1, 3, 5 (16-bit, high
    /// byte first). The calibration matrix of the calibration file turns the gauges into forces
    /// (N) and torques (Nm); the first complete reading after Init is taken as zero.
    /// </summary>
    public class FTSensor_SchunkFTL115
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public int baseId = 0x20;
        public string type = "";
        /// <summary>Distance of the tool point from the sensor along z (m), for the torques.</summary>
        public double distTZ = 0;
        /// <summary>Rotation of the sensor about z relative to the flange (deg).</summary>
        public double offsetRZ = 0;
        public int operationTime = 0;
        public double scaleTrans = 1;
        public double scaleRot = 1;

        private readonly double[,] calibration = new double[6, 6];
        private readonly double[] bias = new double[6];
        private bool flagBiasSet = false;

        public FTSensor_SchunkFTL115()
        {
            for (int i = 0; i < 6; i++)
                calibration[i, i] = 1.0;
        }

        /// <summary>
        /// Stores the settings and reads the calibration matrix: six UserAxis elements whose values
        /// attribute holds six numbers each, or six lines of six numbers. Without a readable file
        /// the gauges are passed on unscaled.
        /// </summary>
        public void Init(string type, double distTZ, double offsetRZ, string fileName, int operationTime, double scaleTrans, double scaleRot)
        {
            this.type = type;
            this.distTZ = distTZ;
            this.offsetRZ = offsetRZ;
            this.operationTime = operationTime;
            this.scaleTrans = scaleTrans;
            this.scaleRot = scaleRot;
            flagBiasSet = false;

            try
            {
                int row = 0;
                string text = File.ReadAllText(fileName);
                if (text.TrimStart().StartsWith("<"))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(text);
                    foreach (XmlNode axis in doc.GetElementsByTagName("UserAxis"))
                    {
                        if (row < 6 && axis.Attributes?["values"] != null)
                            ReadRow(axis.Attributes["values"].Value, row++);
                    }
                }
                else
                {
                    foreach (string line in text.Split('\n'))
                    {
                        if (row < 6 && line.Trim().Length > 0 && !line.Trim().StartsWith(";"))
                            ReadRow(line, row++);
                    }
                }
                log.InfoFormat("FT sensor {0}: calibration {1} read ({2} rows)", type, fileName, row);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("FT sensor {0}: could not read calibration {1} ({2})", type, fileName, ex.Message);
            }
        }

        private void ReadRow(string values, int row)
        {
            string[] parts = values.Split(new char[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int c = 0; c < 6 && c < parts.Length; c++)
                calibration[row, c] = double.Parse(parts[c], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Asks the sensor for the next set of gauge values.
        /// </summary>
        public void RequestFTValues()
        {
            HardwareInterface hw = HardwareInterface.Instance;
            if (hw != null && hw.connected)
                hw.WriteCAN(baseId, new byte[] { 0x00 }, 1, false);
        }

        /// <summary>
        /// Forces and torques (Fx, Fy, Fz, Tx, Ty, Tz) of the last answer, zeroed on the first
        /// complete reading. Left unchanged when no answer arrived.
        /// </summary>
        public void GetFTValues(ref double[] ftValues)
        {
            HardwareInterface hw = HardwareInterface.Instance;
            if (hw == null || ftValues == null || ftValues.Length < 6)
                return;

            byte[] d1 = new byte[8];
            byte[] d2 = new byte[8];
            int l1 = 0, l2 = 0;
            long t1 = 0, t2 = 0;
            hw.GetLastMessage(baseId + 1, ref d1, ref l1, ref t1);
            hw.GetLastMessage(baseId + 2, ref d2, ref l2, ref t2);
            if (l1 < 8 || l2 < 6)
                return;

            double[] gauges = new double[6];
            gauges[0] = (short)(d1[2] << 8 | d1[3]);
            gauges[2] = (short)(d1[4] << 8 | d1[5]);
            gauges[4] = (short)(d1[6] << 8 | d1[7]);
            gauges[1] = (short)(d2[0] << 8 | d2[1]);
            gauges[3] = (short)(d2[2] << 8 | d2[3]);
            gauges[5] = (short)(d2[4] << 8 | d2[5]);

            double[] ft = new double[6];
            for (int r = 0; r < 6; r++)
                for (int c = 0; c < 6; c++)
                    ft[r] += calibration[r, c] * gauges[c];

            if (!flagBiasSet)
            {
                Array.Copy(ft, bias, 6);
                flagBiasSet = true;
            }
            for (int i = 0; i < 6; i++)
                ftValues[i] = ft[i] - bias[i];
        }

        /// <summary>
        /// Turns sensor values into flange values (rotation offsetRZ about z, torques moved by
        /// distTZ along z) and scales forces by scaleTrans and torques by scaleRot.
        /// </summary>
        public void ScaleFTValues(ref double[] ftValues)
        {
            if (ftValues == null || ftValues.Length < 6)
                return;

            double a = offsetRZ * Math.PI / 180.0;
            double ca = Math.Cos(a), sa = Math.Sin(a);
            double fx = ca * ftValues[0] - sa * ftValues[1];
            double fy = sa * ftValues[0] + ca * ftValues[1];
            double tx = ca * ftValues[3] - sa * ftValues[4];
            double ty = sa * ftValues[3] + ca * ftValues[4];

            // Torques about the tool point: T' = T - r x F with r = (0, 0, distTZ).
            tx += distTZ * fy;
            ty -= distTZ * fx;

            ftValues[0] = fx * scaleTrans;
            ftValues[1] = fy * scaleTrans;
            ftValues[2] = ftValues[2] * scaleTrans;
            ftValues[3] = tx * scaleRot;
            ftValues[4] = ty * scaleRot;
            ftValues[5] = ftValues[5] * scaleRot;
        }
    }
}
