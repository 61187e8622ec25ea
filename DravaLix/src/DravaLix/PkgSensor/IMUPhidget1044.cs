/*
 * Turns gyroscope and accelerometer samples from a Phidget spatial device into smoothed roll,
 * pitch and yaw in degrees, and reports yaw minus an offset as the heading. Connect opens the
 * device by serial number and subscribes the static SpatialData handler. That handler feeds each
 * sample through a MadgwickAHRS filter, converts its quaternion with QuaternionToRPY and passes
 * each angle through a moving average. The fusion and filter state is static, so all instances
 * share one set of angles, one yaw offset and one zeroing countdown.
 */
using log4net;
using Navigation;
using Phidget22;
using Phidget22.Events;
using System;
using System.Globalization;
using System.Xml;
using System.Windows;
using DataTypes;

namespace DravaLix.PkgSensor
{
    public class IMUPhidget1044
    {
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Member
        /// <summary>
        /// One moving average per angle: index 0 roll, 1 pitch, 2 yaw. Connect must fill them
        /// before the first sample reaches the data handler.
        /// </summary>
        private static readonly FilterAverage[] filterOri = new FilterAverage[3];
        private static int filterSize = 10;                     // filter size for filtering RPY values
        /// <summary>
        /// Subtracted from yaw by GetHeading; because it is static, the value read by the most
        /// recently constructed instance applies to all of them until SetHeading or a finished
        /// zeroing pass replaces it.
        /// </summary>
        private static double yawOffset = 0;                    // offset value for zeroing the yaw while driving
        private static double m_Heading = 0;
        private static int zeroCnt = 10;                        // buffer size for averaging the last 10 heading values before setting m_Heading to 0 while in operation
        /// <summary>
        /// Newest yaw sits at index 0. This is declared after zeroCnt because static initializers
        /// run in text order; placed above it, the array would get length 0.
        /// </summary>
        private static readonly double[] m_HeadingLast = new double[zeroCnt];
        /// <summary>
        /// Number of algorithm events left in a zeroing pass; 0 means none is running.
        /// </summary>
        private static int m_ZeroingRequested = 0;              // Marker to account for averaging the last 10 heading values, clear others and set current heading zero (Default = 0)
        private Phidget22.Spatial spatial0;
        private int m_SerialNumber;                            // serial number of the phidget 1044_1
        /// <summary>
        /// Used both as the device DataInterval in ms and, divided by 1000, as the AHRS sample
        /// period in seconds, so the two stay equal.
        /// </summary>
        private static float sampleTime = 50;                   // sample time in ms
        /// <summary>
        /// Madgwick filter gain, which sets how strongly the accelerometer corrects gyroscope
        /// drift.
        /// </summary>
        private static float betaGain = 0.1f;
        public double m_DriftCompensation = 3.0;

        private static MadgwickAHRS m_AHRS;
        #endregion Member

        #region EventHandler
        // log output of RPY angles for debugging
        static bool flagOutput = false;
        static int outputCycle = 10;
        static int outputCnt = 0;

        #endregion EventHandler

        /// <summary>
        /// Converts the device's angular rates from degrees per second to radians per second for
        /// the AHRS.
        /// </summary>
        const float d2r = (float)(Math.PI / 180.0);

        public IMUPhidget1044(XmlTextReader reader)
        {
            try
            {
                // A missing attribute yields null, which int.Parse rejects, so it reaches the
                // catch just like a malformed value.
                m_SerialNumber = int.Parse(reader.GetAttribute("SerialNumber"),
                                                  CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                m_Log.Warn("SerialNumber attribute missing or invalid in " + reader.Name + ". Defaulting to 607257.");
                m_SerialNumber = 607257;
            }

            try
            {
                // InvariantCulture makes a value such as 3.5 parse the same under any system
                // locale.
                m_DriftCompensation = double.Parse(reader.GetAttribute("DriftCompensation"),
                                                  CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                m_Log.Warn("DriftCompensation missing or invalid in " + reader.Name + ". Defaulting to 0.");
                yawOffset = 0;
            }

            try
            {
                yawOffset = double.Parse(reader.GetAttribute("YawOffset"), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                m_Log.Warn("YawOffset missing or invalid in " + reader.Name + ". Defaulting to 0.");
                yawOffset = 0;
            }
            m_Log.Info(reader.Name + " Phidget_1044_1: serial number=" + m_SerialNumber + " DriftCompensation = " + m_DriftCompensation.ToString("0.000") + " YawOffset = " + yawOffset.ToString("0.0"));
        }

        // Getter for yaw (in degrees)
        public double GetHeading()
        {
            // Returns the smoothed yaw in degrees relative to the offset set by SetHeading.
            return (yaw - yawOffset);
        }

        // Setter for yaw offset
        public void SetHeading(double h)
        {
            yawOffset = h;
        }

        #region Connect/Disconnect/SetToZero
        /// <summary>
        /// Resets the shared angles, creates new filters and a fresh AHRS, then opens the device;
        /// any failure is only logged, so the caller gets no signal that the device is absent.
        /// </summary>
        public void Connect()
        {
            try
            {
                qw = qz = qy = qx = 0;
                roll = pitch = yaw = 0;
                yawUnwrapped = 0;

                filterOri[0] = new FilterAverage(filterSize);
                filterOri[1] = new FilterAverage(filterSize);
                filterOri[2] = new FilterAverage(filterSize);

                m_AHRS = new MadgwickAHRS(sampleTime/1000f, betaGain);

                spatial0 = new Phidget22.Spatial();
                spatial0.DeviceSerialNumber = m_SerialNumber;

                // Waits up to 5000 ms for the device with this serial number to attach and throws
                // on timeout. The properties below are set afterwards because the channel must be
                // open to accept them.
                spatial0.Open(5000);
                spatial0.DataInterval = (int)sampleTime;
                spatial0.AlgorithmMagnetometerGain = 0.05; // (0 is no ... 1 full)
                spatial0.Algorithm = Phidget22.SpatialAlgorithm.IMU;

                // Subscribed last, so no sample reaches the handler before the filters and the
                // AHRS exist.
                spatial0.SpatialData += Spatial0_SpatialData;
            }
            catch (Exception ex)
            {
                m_Log.ErrorFormat("ERROR: Could not open Phidget 1044_1 IMU: {0}", ex.Message);
            }
        }

        public void Disconnect()
        {
            try
            {
                // The null-conditional call makes Disconnect before Connect do nothing; any close
                // error is ignored.
                spatial0?.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Acts only while the device is attached. The countdown of 20 (10 + zeroCnt) works like
        /// this: the first 10 algorithm events after the reset are only recorded, and the last 10
        /// are averaged into the new yaw offset.
        /// </summary>
        public void SetToZero(double initialValue)
        {
            if (spatial0 != null && spatial0.Attached)
            {
                spatial0.ZeroGyroscope();
                spatial0.ZeroAlgorithm();

                m_ZeroingRequested = 10 + zeroCnt;
            }
        }
        #endregion Connect/Disconnect/SetToZero

        #region EventHandler
        /// <summary>
        /// Derives roll, pitch and yaw in degrees from the device quaternion, which arrives ordered
        /// x, y, z, w, and advances any running zeroing countdown.
        /// </summary>
        private static void Spatial0_AlgorithmData(object sender, SpatialAlgorithmDataEventArgs e)
        {
            qx = e.Quaternion[0];
            qy = e.Quaternion[1];
            qz = e.Quaternion[2];
            qw = e.Quaternion[3];

            // Quaternion-to-Euler formulas giving roll about x, pitch about y and yaw about z, in
            // radians: Atan2 spans ±π and Asin ±π/2.
            roll = Math.Atan2(2 * (qx * qw + qy * qz), 1 - 2 * (qx * qx + qy * qy));
            pitch = Math.Asin(2 * (qw * qy - qz * qx));
            yaw = Math.Atan2(2 * (qw * qz + qx * qy), 1 - 2 * (qy * qy + qz * qz));

            yaw *= 180d / Math.PI;
            pitch *= 180d / Math.PI;
            roll *= 180d / Math.PI;

            if (m_ZeroingRequested == 0)
            {
                m_Heading = yaw - yawOffset;
                m_Log.DebugFormat("IMU Heading: {0} (original Values: {1}, {2}, {3})",
                    m_Heading.ToString("0.00"), yaw.ToString("0.00"), pitch.ToString("0.00"), roll.ToString("0.00"));
            }
            else
            {
                m_ZeroingRequested--;

                // Shifts the history one slot toward the end, copying from the top down so no
                // value is overwritten before it moves; the value at index zeroCnt-1 drops out.
                for (int i = 0; i < zeroCnt - 1; i++)
                {
                    m_HeadingLast[zeroCnt - i - 1] = m_HeadingLast[zeroCnt - i - 2];
                }
                m_HeadingLast[0] = yaw;

                if (m_ZeroingRequested > 0)
                {
                    // Set values for zeroing
                    m_Heading = 0;
                    m_Log.DebugFormat("IMU Heading: Calibrating... {0}, {1}", m_ZeroingRequested, m_HeadingLast[0].ToString("0.000"));
                }
                else
                {
                    // Average over last values
                    double sum = 0;
                    // Example: if the last ten yaws are 2.0, 2.1, …, 2.9, they sum to 24.5, so
                    // yawOffset becomes 2.45 and a later yaw of 2.45 reads as heading 0.
                    for (int i = 0; i < zeroCnt; i++)
                    {
                        sum += m_HeadingLast[i];
                    }
                    // Set yaw bias
                    yawOffset = sum / zeroCnt;
                    m_Heading = 0;
                    m_Log.DebugFormat("IMU Heading: Calibration done with yawOffset = {0}", yawOffset.ToString("0.000"));
                }
            }
        }

        private static void Spatial0_SpatialData(object sender, SpatialSpatialDataEventArgs e)
        {
            // Axes are passed in the order z, y, -x, so the AHRS x axis is the device z axis and
            // its z axis is the negated device x. Rates are converted to radians per second, while
            // accelerations are passed unchanged.
            m_AHRS.Update(
                d2r * (float)e.AngularRate[2],
                d2r * (float)e.AngularRate[1],
                d2r * (float)-e.AngularRate[0],
                (float)e.Acceleration[2],
                (float)e.Acceleration[1],
                (float)-e.Acceleration[0]
            );

            var q = m_AHRS.Quaternion;
            // The AHRS quaternion is passed as w, x, y, z. Despite the local name, the returned
            // array holds roll, pitch and yaw in that order.
            float[] yrp = QuaternionToRPY(q[0], q[1], q[2], q[3]);

            roll = filterOri[0].GetNewAverage(yrp[0]);
            pitch = filterOri[1].GetNewAverage(yrp[1]);
            // Unwrapping keeps the averaged yaw continuous across ±180. Example: the previous
            // unwrapped value is 179 and the new yaw is -179; IEEERemainder(-358, 360) is 2, so
            // 181 is averaged instead of a jump to -179.
            yawUnwrapped = filterOri[2].GetNewAverage(yawUnwrapped + Math.IEEERemainder(yrp[2] - yawUnwrapped, 360));
            // Folds the unwrapped value back into [-180, 180]; for example, 181 becomes -179.
            yaw = Math.IEEERemainder(yawUnwrapped, 360);

            // With output enabled, every tenth sample is logged, which at 50 ms is about twice a
            // second.
            if (flagOutput)
            {
                if (outputCnt >= outputCycle)
                {
                    outputCnt = 0;

                    m_Log.DebugFormat("myAHRS at T={0}: roll={1} pitch={2} yaw={3}", e.Timestamp,
                        roll.ToString("0.0"), pitch.ToString("0.0"), yaw.ToString("0.0"));
                }
            }
            outputCnt++;
        }

        // Calculate pitch, roll, and yaw from quaternion
        private static float[] QuaternionToRPY(float qw, float qx, float qy, float qz)
        {
            float roll = (float)(Math.Atan2(2 * (qx * qw + qy * qz), 1 - 2 * (qx * qx + qy * qy)));
            float pitch = (float)(Math.Asin(2 * (qw * qy - qz * qx)));
            float yaw = (float)(Math.Atan2(2 * (qw * qz + qx * qy), 1 - 2 * (qy * qy + qz * qz)));

            // convert to degrees
            yaw *= (float)(180d / Math.PI);
            pitch *= (float)(180d / Math.PI);
            roll *= (float)(180d / Math.PI);

            return new float[] { roll, pitch, yaw };
        }



        private static double qx = 0, qy = 0, qz = 0, qw = 0, yaw, pitch, roll;
        private static double yawUnwrapped = 0;
        #endregion EventHandler
    }
}
