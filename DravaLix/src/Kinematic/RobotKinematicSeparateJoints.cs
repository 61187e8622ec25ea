/*
 * Provides kinematics for a robot of up to six independent linear axes plus three external axes,
 * with no inverse kinematics. Init reads the joint count, software limits, motion settings, trail
 * settings and per-axis manufacturer offsets from the robot XML file. If reading fails, it falls
 * back to fixed limits for the first three axes. It then shifts all six limit pairs by the offsets
 * and stores an all-zero joint set. SetJoints adds the same offsets before checking and storing
 * joints, so limits and stored joints share one offset frame. GetJointType reports the robot axes
 * as linear and takes the external axis types from per-axis flags.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

using log4net;

using DravaLix;

#nullable enable

namespace Kinematic
{
    /// <summary>
    /// Each robot axis is a plain translation, so forward and inverse transforms reduce to adding
    /// or removing the manufacturer offsets.
    /// </summary>
    public class RobotKinematicSeparateJoints : RobotKinematic
    {
        #region Management

        /// <summary>
        /// Starts with one axis and 100 for the velocity, acceleration and acceleration-increment
        /// entries of all nine joints, until Init reads the file.
        /// </summary>
        public RobotKinematicSeparateJoints()
        {
            this.nrOfRobotAxis = 1;
            for (int i = 0; i < 9; i++)
            {
                this.jointMaxVelocities[i] = 100.0;
                this.jointAccelerations[i] = 100.0;
                this.jointAccelerationIncs[i] = 100.0;
            }
            this.cartAcceleration = 1000.0;
            this.cartAccelerationInc = 2000.0;
        }
        ~RobotKinematicSeparateJoints()
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Base Init runs first, then this file parse overrides its values; the limit offsetting
        /// and the initial SetJoints run after the parse whether it succeeded or failed.
        /// </summary>
        public override void Init(string name, string type, string path, int velocitySetting)
        {
            base.Init(name, type, path, velocitySetting);

            // Tracks the last element name read so that the error message can name where parsing
            // stopped.
            String tag = "not started";
            String nm = "";

            double[] joints = new double[9] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
            double[] defaultToolInitValue = new double[6] { 0, 0, 0, 0, 0, 0 };

            try
            {
                using (XmlTextReader? reader = new XmlTextReader(path))
                {
                    reader.XmlResolver = null;
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            tag = reader.Name;

                            if (reader.Name == "INFO")
                            {
                                nm = reader.GetAttribute("NAME");
                            }
                            else if (reader.Name == "Joints")
                            {
                                // Clamps the count into 0..6, for example 8 becomes 6; the count
                                // bounds how many limit pairs SoftwareMinMax reads.
                                int jointsCount = int.Parse(reader.GetAttribute("NrOfJoints"));
                                if (jointsCount <= 0) jointsCount = 0;
                                if (jointsCount > 6) jointsCount = 6;
                                nrOfRobotAxis = jointsCount;
                            }
                            else if (reader.Name == "SoftwareMinMax")
                            {
                                tag = "SoftwareMinMax";
                                // Reads A1Min/A1Max up to the count known at this point, so a
                                // Joints element must come earlier in the file for its count to
                                // apply; a missing attribute makes float.Parse throw into the
                                // catch below.
                                for (int i = 1; i <= nrOfRobotAxis; i++)
                                {
                                    string minStr = "A" + i.ToString() + "Min";
                                    minMaxValues[i - 1, 0] = float.Parse(reader.GetAttribute(minStr), CultureInfo.InvariantCulture);
                                    string maxStr = "A" + i.ToString() + "Max";
                                    minMaxValues[i - 1, 1] = float.Parse(reader.GetAttribute(maxStr), CultureInfo.InvariantCulture);
                                }
                            }
                            else if (reader.Name.StartsWith("JointVelocities"))
                            {
                                ParseJointVelocities(reader);
                            }
                            else if (reader.Name.StartsWith("JointAccelerations"))
                            {
                                ParseJointAccelerations(reader);
                            }
                            else if (reader.Name.StartsWith("JointAccelerationIncs"))
                            {
                                ParseJointAccelerationIncs(reader);
                            }
                            else if (reader.Name.StartsWith("CartVelocities"))
                            {
                                ParseCartVelocities(reader);
                            }
                            else if (reader.Name.StartsWith("CartAccelerations"))
                            {
                                ParseCartAccelerations(reader);
                            }
                            else if (reader.Name == "Graphics")
                            {
                                // do not use the visualization settings from xml file
                            }
                            else if (reader.Name == "Trail")
                            {
                                ReadTrailSettings(reader);
                            }
                            else if (reader.Name == "ManufacturerJointConfig")
                            {
                                string sA1Offset = reader.GetAttribute("A1Offset");
                                string sA2Offset = reader.GetAttribute("A2Offset");
                                string sA3Offset = reader.GetAttribute("A3Offset");
                                string sA4Offset = reader.GetAttribute("A4Offset");
                                string sA5Offset = reader.GetAttribute("A5Offset");
                                string sA6Offset = reader.GetAttribute("A6Offset");
                        
                                // All six attributes are required; a missing one throws in
                                // float.Parse and jumps to the catch, leaving only the offsets
                                // parsed before it set.
                                this.brandTrafoJointOffsets[0] = float.Parse(sA1Offset, CultureInfo.InvariantCulture);
                                this.brandTrafoJointOffsets[1] = float.Parse(sA2Offset, CultureInfo.InvariantCulture);
                                this.brandTrafoJointOffsets[2] = float.Parse(sA3Offset, CultureInfo.InvariantCulture);
                                this.brandTrafoJointOffsets[3] = float.Parse(sA4Offset, CultureInfo.InvariantCulture);
                                this.brandTrafoJointOffsets[4] = float.Parse(sA5Offset, CultureInfo.InvariantCulture);
                                this.brandTrafoJointOffsets[5] = float.Parse(sA6Offset, CultureInfo.InvariantCulture);
                        
                            }
                        }
                    }
                    reader.Close();

                    log.InfoFormat("Robot ini file for {0} read", nm);
                }
            }
            catch (Exception e)
            {
                // On any read error the user sees a message and the first three axes get fixed
                // limits of 0..1000, 0..400 and 0..2000; other limits and settings keep what was
                // set before the failure.
                string robotError1 = App.LoadString("RobotKinematic_ErrorInIniFileLong", tag);
                log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})", tag, e.Message);
                DataTypes.ComCentral.ShowErrorMessage(robotError1, App.LoadString("RobotKinematic_ErrorInIniFile"));
                minMaxValues[0,0] = 0;
                minMaxValues[0,1] = 1000;
                minMaxValues[1,0] = 0;
                minMaxValues[1,1] = 400;
                minMaxValues[2,0] = 0;
                minMaxValues[2,1] = 2000;
            }

            // apply brand specific min/max
            for (int i = 0; i < 6; ++i)
            {

                // Shifts both limits into the offset frame used by SetJoints: a range of -100..200
                // with offset 50 becomes -50..250.
                minMaxValues[i, 0] += this.brandTrafoJointOffsets[i];
                minMaxValues[i, 1] += this.brandTrafoJointOffsets[i];

                // Adding the same offset to both ends keeps their order, so this swap only fires
                // for limits already read inverted, for example min 500 and max 100 become 100 and
                // 500.
                if (minMaxValues[i, 0] > minMaxValues[i, 1])
                {
                    double tmp = minMaxValues[i, 0];
                    minMaxValues[i, 0] = minMaxValues[i, 1];
                    minMaxValues[i, 1] = tmp;
                }
            }

            // Stores the zero joint set without a limit check, so each robot axis starts at its
            // manufacturer offset.
            SetJoints(joints, false);
            tool.ToolInit(defaultToolInitValue);
        }

        /// <summary>
        /// Checks a set of joint values wether they are within the software limits and sets them
        /// </summary>
        /// <param name="j">the double array of joints to set</param>
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {
            // Indices 6 to 8 are read below, so the input array needs at least nine elements.
            double[] jBrand = new double[j.Length];
            for (int i = 0; i < MaxAxisIndex; i++)
            {
                jBrand[i] = j[i] + this.brandTrafoJointOffsets[i];
            }

            // The three external axes are copied without any offset.
            jBrand[6] = j[6];
            jBrand[7] = j[7]; 
            jBrand[8] = j[8]; 

            // The check sees offset values, for example j[0] = 10 with offset 5 is checked as 15,
            // matching limits shifted the same way in Init.
            if (flagCheckJoints)
            {
                CheckJoints(jBrand);
            }

            for (int i = 0; i < MaxAxisIndex; i++)
            {
                lastJoints[i] = jBrand[i];
            }
            lastJoints[6] = jBrand[6];
            lastJoints[7] = jBrand[7];
            lastJoints[8] = jBrand[8];
        }

        public override void SetPosition(DataTypes.Matrix44 pos, double[] joints)
        {
            // no inverse kinematics available
        }

        /// <summary>
        /// determine whether joint given is linear or angular
        /// </summary>
        /// <param name="joint">index of joint, zero-based</param>
        /// <returns>joint type</returns>
        public override JointType GetJointType(int joint)
        {
            // Only indices 0 to 8 are valid: six robot axes followed by three external axes.
            if (joint < 0 || joint >= 9)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Only configured external axes use their flag: with two external axes, joints 6 and 7
            // read flagLinearAxis[0] and [1], while joint 8 falls through to linear.
            if (joint >= 6 && joint < 6 + nrOfExternalAxis)
            {
                if (flagLinearAxis[joint - 6])
                {
                    return JointType.Linear;
                }
                else
                {
                    return JointType.Angular;
                }
            }
            else
            {
                // Robot axes 0 to 5 and unconfigured external slots are always reported as linear.
                return JointType.Linear;
            }
        }
        #endregion
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
