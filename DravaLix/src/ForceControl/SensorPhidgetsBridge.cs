/*
 * Holds per-channel calibration for a bridge-type force sensor and serves force readings by
 * channel. The calibration arrays are static, so every instance shares them and each new instance
 * resets them to built-in defaults. Init then overwrites the device serial number and the scale
 * and zero of channels 0 to 2 from an XML file. GetForce only reads the shared force array, which
 * the constructor sets to zero.
 */
using Phidget22;
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;
using log4net;

namespace ForceControl
{
    class SensorPhidgetsBridge
    {
        public static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private int deviceID;

        /// <summary>
        /// Static, so it is shared by all instances, and a later constructor call clears values an
        /// earlier instance held.
        /// </summary>
        private static double[] forces = new double[6];

        /// <summary>
        /// Every channel defaults to scale 1e5 and zero 0.0, except channels 0 to 2, which the
        /// constructor sets to their own constants.
        /// </summary>
        private static double[] scale = new double[6];
        private static double[] scaleZero = new double[6];

        /// <summary>
        /// ch must lie in 0 to 5 or the read throws; the stored double is narrowed to float.
        /// </summary>
        public float GetForce(int ch)
        {
            return (float)forces[ch];
        }

        //////////////////////////////////////////////////////////////////////////////////////////////

        private static int[] flagIniting = new int[6];
        private static double[,] iniValues = new double[6, 10];

        public SensorPhidgetsBridge()
        {
            log.Info("*************** SensorPhidgetsBridge *********************");

            for(int ic=0; ic<6; ic++)
            {
                forces[ic] = 0;

                scaleZero[ic] = 0.0;
                scale[ic] = 1e5;

                flagIniting[ic] = 10;
            }

            // These constants remain in effect when Init is never called or fails before reaching
            // the matching attribute.
            scale[0] = 17000;
            scale[1] = -17000;
            scale[2] = 8000;


            scaleZero[0] = -3.83699313e-05;
            scaleZero[1] = -3.45432529e-05;
            scaleZero[2] = -7.09759072e-05;            
        }

        ~SensorPhidgetsBridge()
        {

        }

        /// <summary>
        /// Every TorqueSensor element in the file is applied in turn, so with duplicates the last
        /// one wins. Any exception, including a missing file, is caught and logged, which leaves
        /// earlier values in place and skips the summary log lines.
        /// </summary>
        public void Init(string name, string type, string path)
        {
            log.InfoFormat("Reading ini file for SensorPhidgetsBridge: {0}", path);

            try
            {

            using (XmlTextReader reader = new XmlTextReader(path))
            {
                // A null resolver stops the reader from fetching external entities or DTDs that
                // the file refers to.
                reader.XmlResolver = null;

                reader.MoveToContent();
                // parse the message
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "TorqueSensor")
                    {
                        string type0 = reader.GetAttribute("Type");

                        // A missing attribute makes Parse throw. Values parsed before it stay, and
                        // the rest keep their defaults. Double.Parse reads numbers in the invariant
                        // culture.
                        deviceID = Int32.Parse(reader.GetAttribute("DeviceSN"));

                        scaleZero[0] = Double.Parse(reader.GetAttribute("Ch0Zero"), CultureInfo.InvariantCulture);
                        scaleZero[1] = Double.Parse(reader.GetAttribute("Ch1Zero"), CultureInfo.InvariantCulture);
                        scaleZero[2] = Double.Parse(reader.GetAttribute("Ch2Zero"), CultureInfo.InvariantCulture);

                        scale[0] = Double.Parse(reader.GetAttribute("Ch0Scale"), CultureInfo.InvariantCulture);
                        scale[1] = Double.Parse(reader.GetAttribute("Ch1Scale"), CultureInfo.InvariantCulture);
                        scale[2] = Double.Parse(reader.GetAttribute("Ch2Scale"), CultureInfo.InvariantCulture);
                    }
                }
                      
                reader.Close();

                log.InfoFormat("Phidgets4Bridge with SN {0}", deviceID);
                log.InfoFormat("   Ch0 - Scale: {0}  Zero: {1}", scale[0], scaleZero[0]);
                log.InfoFormat("   Ch1 - Scale: {0}  Zero: {1}", scale[1], scaleZero[1]);
                log.InfoFormat("   Ch2 - Scale: {0}  Zero: {1}", scale[2], scaleZero[2]);
            }

            }
            catch (Exception)
            {
                log.InfoFormat("Error in reading SensorPhidgetBridge ini file!");
            }
        }

    }
}
