/*
 * Loads a robot XML file into inherited limit, velocity, acceleration, trail and joint-offset
 * fields, then stores a zero joint vector as the starting state and initializes the tool. Each
 * joint is handled on its own: SetJoints adds the per-axis offset read from
 * ManufacturerJointConfig and stores the result in lastJoints. Init shifts the limits by the same
 * offsets, so CheckJoints compares values in one frame. Init must run before checked SetJoints
 * calls, since Init is what puts the offsets into the limits. SetPosition does no work, and
 * GetJointType answers per index, treating robot axes as linear.
 */
using DravaLix;
using log4net;
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace Kinematic
{
    /// <summary>
    /// Kinematic for up to six independent linear joints with no Cartesian transform. A pose is
    /// never computed, and SetPosition accepts any target.
    /// </summary>
    public class RobotKinematicSeparateJointsLinear : RobotKinematic
    {
        /// <summary>
        /// Shared by all instances; Init logs the robot name on success and the element where it
        /// stopped on error.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Defaults for use before Init: one robot axis, and 100 for velocity, acceleration and
        /// acceleration increment in each of the maxAxisCount slots. brandTrafoJointOffsets is not
        /// set here.
        /// </summary>
        public RobotKinematicSeparateJointsLinear()
        {
            // init for unknown robot state
            nrOfRobotAxis = 1;
            for (var i = 0; i < maxAxisCount; i++)
            {
                jointMaxVelocities[i] = 100;
                jointAccelerations[i] = 100;
                jointAccelerationIncs[i] = 100;
            }
            cartAcceleration = 1000;
            cartAccelerationInc = 2000;
        }
        ~RobotKinematicSeparateJointsLinear()
        {
        }

        /// <summary>
        /// The XML order matters: Joints must come before SoftwareMinMax, because only
        /// nrOfRobotAxis limit pairs are read. Joints is clamped to 0..6.
        /// </summary>
        public override void Init(string name, string type, string path, int velocitySetting)
        {
            // Runs before the file is read, so any value the XML sets below replaces what the base
            // stored.
            base.Init(name, type, path, velocitySetting);
            // Keeps the name of the last element reached; if the file cannot be opened, the error
            // message shows "not started".
            string lineNr = "not started";
            string robotName = "";
            // Nine entries, because SetJoints reads indices 6 to 8 directly and a shorter array
            // would throw there.
            double[] jointVectorInit = new double[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
            // Six zero values handed to the tool once the joints are set.
            double[] toolVectorStart = new double[] { 0, 0, 0, 0, 0, 0 };
            try
            {
                // A missing file or malformed XML throws here or while reading and ends in the
                // catch below, and values parsed before that point are kept.
                using (XmlTextReader xmlReader = new XmlTextReader(path))
                {
                    xmlReader.MoveToContent();
                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            lineNr = xmlReader.Name;
                            if (xmlReader.Name == "INFO")
                            {
                                robotName = xmlReader.GetAttribute("NAME");
                            }
                            else if (xmlReader.Name == "Joints")
                            {
                                // A missing attribute or a non-number throws and goes to the
                                // catch. Out-of-range counts are clamped: 8 becomes 6, and -2
                                // becomes 0.
                                int joints = Int32.Parse(xmlReader.GetAttribute("NrOfJoints"));
                                if (joints <= 0)
                                    joints = 0;
                                if (joints > 6)
                                    joints = 6;
                                nrOfRobotAxis = joints;
                            }
                            else if (xmlReader.Name == "SoftwareMinMax")
                            {
                                // Overrides the element name so an error names the limits section
                                // even when an attribute is missing.
                                lineNr = "SoftwareMinMax";
                                // Starts at 1 so the attribute names match: with three axes it
                                // reads A1Min to A3Max into rows 0 to 2. Rows above nrOfRobotAxis
                                // keep their earlier values.
                                for (int i = 1; i <= nrOfRobotAxis; i++)
                                {
                                    string minAx = "A" + i.ToString() + "Min";
                                    minMaxValues[i - 1, 0] = float.Parse(xmlReader.GetAttribute(minAx), CultureInfo.InvariantCulture);
                                    string maxAx = "A" + i.ToString() + "Max";
                                    minMaxValues[i - 1, 1] = float.Parse(xmlReader.GetAttribute(maxAx), CultureInfo.InvariantCulture);
                                }
                            }
                            else if (xmlReader.Name.StartsWith("JointVelocities"))
                            {
                                // Prefix match, so any element whose name begins with
                                // JointVelocities goes here, with the reader still on that
                                // element.
                                ParseJointVelocities(xmlReader);
                            }
                            else if (xmlReader.Name.StartsWith("JointAccelerations"))
                            {
                                ParseJointAccelerations(xmlReader);
                            }
                            else if (xmlReader.Name.StartsWith("JointAccelerationIncs"))
                            {
                                ParseJointAccelerationIncs(xmlReader);
                            }
                            else if (xmlReader.Name.StartsWith("CartVelocities"))
                            {
                                ParseCartVelocities(xmlReader);
                            }
                            else if (xmlReader.Name.StartsWith("CartAccelerations"))
                            {
                                ParseCartAccelerations(xmlReader);
                            }
                            else if (xmlReader.Name != "Graphics")
                            {
                                // Reached for every element except Graphics and the names handled
                                // above; only Trail and ManufacturerJointConfig are used, and
                                // others are skipped.
                                if (xmlReader.Name == "Trail")
                                {
                                    ReadTrailSettings(xmlReader);
                                }
                                else if (xmlReader.Name == "ManufacturerJointConfig")
                                {
                                    // All six offset attributes are required; a missing one makes
                                    // float.Parse throw and the fallback limits are used.
                                    string joint1Offset, joint2Offset, joint3Offset, joint4Offset, joint5Offset, joint6Offset;

                                    joint1Offset = xmlReader.GetAttribute("A1Offset");
                                    joint2Offset = xmlReader.GetAttribute("A2Offset");
                                    joint3Offset = xmlReader.GetAttribute("A3Offset");
                                    joint4Offset = xmlReader.GetAttribute("A4Offset");
                                    joint5Offset = xmlReader.GetAttribute("A5Offset");
                                    joint6Offset = xmlReader.GetAttribute("A6Offset");
                                    // Offsets go into slots 0 to 5 whatever nrOfRobotAxis is; they
                                    // are applied to the limits after the try and added to joints
                                    // in SetJoints.
                                    brandTrafoJointOffsets[0] = float.Parse(joint1Offset, CultureInfo.InvariantCulture);
                                    brandTrafoJointOffsets[1] = float.Parse(joint2Offset, CultureInfo.InvariantCulture);
                                    brandTrafoJointOffsets[2] = float.Parse(joint3Offset, CultureInfo.InvariantCulture);
                                    brandTrafoJointOffsets[3] = float.Parse(joint4Offset, CultureInfo.InvariantCulture);
                                    brandTrafoJointOffsets[4] = float.Parse(joint5Offset, CultureInfo.InvariantCulture);
                                    brandTrafoJointOffsets[5] = float.Parse(joint6Offset, CultureInfo.InvariantCulture);
                                }
                            }
                        }
                    }
                    xmlReader.Close();
                    log.InfoFormat("Robot ini file for {0} read", robotName);
                }
            }
            catch (Exception e)
            {
                string imfs = DravaLix.App.LoadString("RobotKinematic_ErrorInIniFileLong", new object[] { lineNr });
                log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})", lineNr, e.Message);
                DataTypes.ComCentral.ShowErrorMessage(imfs, DravaLix.App.LoadString("RobotKinematic_ErrorInIniFile"));
                // Fallback limits cover rows 0 to 2 only. Rows 3 to 5, and any offsets parsed
                // before the failure, stay as they were.
                minMaxValues[0, 0] = 0;
                minMaxValues[0, 1] = 1000;
                minMaxValues[1, 0] = 0;
                minMaxValues[1, 1] = 400;
                minMaxValues[2, 0] = 0;
                minMaxValues[2, 1] = 2000;
            }
            // Apply brand joint offsets because of their calibration system (range of motion starts at 0)
            for (int i = 0; i < 6; i++)
            {
                // Runs on both paths, so the fallback limits are shifted too: with offset 5,
                // 0..1000 becomes 5..1005. Adding one offset to both ends never reorders them, so
                // the swap only orders a pair the file gave with min above max.
                minMaxValues[i, 0] += brandTrafoJointOffsets[i];
                minMaxValues[i, 1] += brandTrafoJointOffsets[i];
                if (minMaxValues[i, 0] > minMaxValues[i, 1])
                {
                    var dummy = minMaxValues[i, 0];
                    minMaxValues[i, 0] = minMaxValues[i, 1];
                    minMaxValues[i, 1] = dummy;
                }
            }
            // Calls SetJoints before ToolInit with checks off, so the zero start vector is stored
            // even if it lies outside the limits.
            SetJoints(jointVectorInit, false);
            tool.ToolInit(toolVectorStart);
        }

        /// <summary>
        /// Adds the offset to each robot axis and copies external axes 6 to 8 unchanged. j must
        /// have at least 9 entries. Limit errors from CheckJoints throw, because noException is
        /// false.
        /// </summary>
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {
            // Same length as j; only indices 0 to 8 are written, and any further entries stay 0.
            double[] tj = new double[j.Length];

            // Example: offset 5 on axis 0 turns a user value of 10 into 15, and 15 is what gets
            // checked and stored.
            for (var i = 0; i < MaxAxisIndex; i++)
            {
                tj[i] = j[i] + brandTrafoJointOffsets[i];
            }

            // External axes get no offset, so they are stored exactly as passed.
            tj[6] = j[6];
            tj[7] = j[7];
            tj[8] = j[8];

            if (flagCheckJoints)
            {
                // If CheckJoints throws, lastJoints keeps the previous vector, since the copy
                // below has not run yet.
                CheckJoints(tj, false);
            }
            for (var i = 0; i < MaxAxisIndex; i++)
            {
                lastJoints[i] = tj[i];
            }
            lastJoints[6] = tj[6];
            lastJoints[7] = tj[7];
            lastJoints[8] = tj[8];
        }

        public override bool SetPosition(DataTypes.Matrix44 pos, double[] joints, bool noException)
        {
            // Ignores pos, joints and noException and leaves lastJoints unchanged, so callers get
            // true without any check.
            return true;
        }

        /// <summary>
        /// Indices 0..8 are valid. External axes within nrOfExternalAxis follow flagLinearAxis;
        /// every other index reports Linear.
        /// </summary>
        public override JointType GetJointType(int joint)
        {
            // Throws for any index outside 0 to 8, without naming the parameter.
            if (joint < 0 || joint >= 9)
            {
                throw new ArgumentOutOfRangeException();
            }
            else if (joint >= 6 && joint < 6 + nrOfExternalAxis)  // special handling of A7-A9
            {
                // flagLinearAxis starts at axis 6: with nrOfExternalAxis 1, index 6 reads
                // flagLinearAxis[0], while 7 and 8 fall to the final branch.
                if (!flagLinearAxis[joint - 6])
                {
                    return JointType.Angular;
                }
                else
                {
                    return JointType.Linear;
                }
            }
            else
                return JointType.Linear;
        }
    }
}
