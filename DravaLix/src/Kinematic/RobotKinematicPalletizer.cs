/*
 * Models a four-axis palletizing robot. Init loads link lengths, joint limits, speed limits and a
 * manufacturer joint mapping from an XML file, or falls back to built-in values, and then places
 * the robot at its home joints. SetJoints turns manufacturer joint angles into the internal
 * convention, runs ForwardKin to get the tool pose, and records the joints, the pose and the
 * front/back and elbow flags. SetPosition goes the other way, through InverseKin and
 * ComputeA1toA3. lastJoints, lastPos and the symmetry flags are shared state: each call compares
 * against the previous values and then overwrites them, so the side chosen by the last SetJoints
 * steers later inverse solutions.
 */
using DataTypes;
using log4net;
using System;
using System.Linq;
using System.Xml;
using System.Reflection;
using System.Globalization;

namespace Kinematic
{
    public class RobotKinematicPalletizer : RobotKinematic
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Link lengths from the Kinematic section. In the frames ForwardKin builds, lz0, lz1, lz2
        /// and lx1 are z translations, lx0 and -lx2 are x translations, and lz3 is the z
        /// translation of the last frame.
        /// </summary>
        private float lz0, lx0, lz1, lz2, lx1, lx2, lz3;

        private double rad2deg = 180.0f / Math.PI;
        /// <summary>
        /// Radius in the XY plane around the A1 axis inside which ComputeA1toA3 refuses a target;
        /// the SINGULARITIES Center attribute replaces it.
        /// </summary>
        private double EpsilonCenter = 5.0f;
        /// <summary>
        /// Default for the SINGULARITIES Ellbow attribute.
        /// </summary>
        private double EpsilonEllbow = 30.0f;

        /// <summary>
        /// Translation of the frame at the end of the lx1 link, as set by the last ForwardKin;
        /// SetJoints rotates it back by A1 to tell whether the arm reaches to the front or the
        /// back.
        /// </summary>
        private Vector3 wristPoint = new Vector3();

        public RobotKinematicPalletizer()
        {
            nrOfAxis = 4;

            lastPos = new Matrix44();

            lastJoints = new double[4];
            lastJointVel = new double[6];
            minMaxValues = new double[4, 2];
            // Nine entries, but the file supplies only the first four; the others keep the values
            // Init sets first.
            jointMaxVelocities = new double[9];

            brandTrafoZOffset = 0.0f;
            // Direction 1 and offset 0 make manufacturer and internal joints identical until Init
            // reads ManufacturerJointConfig.
            for (int i = 0; i < nrOfAxis; i++)
            {
                brandTrafoJointOffsets[i] = 0.0f;
                brandTrafoJointDirections[i] = 1.0f;
            }
        }

        ~RobotKinematicPalletizer()
        {
        }

        public virtual void Dispose()
        {
        }
        /// <summary>
        /// Home joints are in the manufacturer convention. SetJoints converts them with the mapping
        /// read here, after the limits have been converted, and with all checks off, so the home
        /// pose is not tested against those limits.
        /// </summary>
        public override void Init(string name, string type, string path)
        {
            RobotName = name;
            RobotType = type;
            // Stays all zero unless the fallback branch fills it; tool.ToolInit receives it either
            // way.
            double[] toolDims = new double[6];

            // read data from robot*.ini
            double[] homeJoints = { 0.0f, 30.0f, 10.0f, 0.0f };
            // Defaults that remain when the JointVelocities or JointAccelerations sections are
            // absent.
            jointMaxVelocities[0] = 20.0f;
            jointMaxVelocities[1] = 20.0f;
            jointMaxVelocities[2] = 20.0f;
            jointMaxVelocities[3] = 20.0f;
            jointMaxVelocities[4] = 20.0f;
            jointMaxVelocities[5] = 0.0f;
            jointMaxVelocities[6] = 0.0f;
            jointMaxVelocities[7] = 0.0f;
            jointMaxVelocities[8] = 0.0f;
            jointMaxAccelerations = new double[9];
            jointMaxAccelerations[0] = 100.0f;
            jointMaxAccelerations[1] = 100.0f;
            jointMaxAccelerations[2] = 100.0f;
            jointMaxAccelerations[3] = 100.0f;
            jointMaxAccelerations[4] = 100.0f;
            jointMaxAccelerations[5] = 100.0f;
            jointMaxAccelerations[6] = 100.0f;
            jointMaxAccelerations[7] = 100.0f;
            jointMaxAccelerations[8] = 100.0f;

            string sName = "";
            string sSerial = "";
            try
            {
                // A missing velocity, acceleration, manufacturer or singularity section keeps the
                // values set before. Kinematic and SoftwareMinMax must be there, as only the catch
                // block sets theirs; a section missing one of its required attributes makes
                // float.Parse throw, and everything falls to the catch block.
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();

                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "INFO")
                            {
                                sName = reader.GetAttribute("NAME");
                                try
                                {
                                    sSerial = reader.GetAttribute("SERIAL");
                                    // Publishes the serial number to the shared Blackboard;
                                    // GetAttribute gives null when SERIAL is missing.
                                    Blackboard.Instance.robotSerialNumber = sSerial;
                                } 
                                catch (Exception) { }
                            }
                            else if (reader.Name == "Kinematic")
                            {
                                lz0 = float.Parse(reader.GetAttribute("lz0"), CultureInfo.InvariantCulture);
                                lz1 = float.Parse(reader.GetAttribute("lz1"), CultureInfo.InvariantCulture);
                                lz2 = float.Parse(reader.GetAttribute("lz2"), CultureInfo.InvariantCulture);
                                lz3 = float.Parse(reader.GetAttribute("lz3"), CultureInfo.InvariantCulture);
                                lx0 = float.Parse(reader.GetAttribute("lx0"), CultureInfo.InvariantCulture);
                                lx1 = float.Parse(reader.GetAttribute("lx1"), CultureInfo.InvariantCulture);
                                lx2 = float.Parse(reader.GetAttribute("lx2"), CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "ManufacturerJointConfig")
                            {
                                brandTrafoZOffset = float.Parse(reader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[0] = float.Parse(reader.GetAttribute("A1Dir"), CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[1] = float.Parse(reader.GetAttribute("A2Dir"), CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[2] = float.Parse(reader.GetAttribute("A3Dir"), CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[3] = float.Parse(reader.GetAttribute("A4Dir"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[0] = float.Parse(reader.GetAttribute("A1Offset"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[1] = float.Parse(reader.GetAttribute("A2Offset"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[2] = float.Parse(reader.GetAttribute("A3Offset"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[3] = float.Parse(reader.GetAttribute("A4Offset"), CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "SoftwareMinMax")
                            {
                                minMaxValues[0, 0] = float.Parse(reader.GetAttribute("A1Min"), CultureInfo.InvariantCulture);
                                minMaxValues[0, 1] = float.Parse(reader.GetAttribute("A1Max"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 0] = float.Parse(reader.GetAttribute("A2Min"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 1] = float.Parse(reader.GetAttribute("A2Max"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 0] = float.Parse(reader.GetAttribute("A3Min"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 1] = float.Parse(reader.GetAttribute("A3Max"), CultureInfo.InvariantCulture);
                                minMaxValues[3, 0] = float.Parse(reader.GetAttribute("A4Min"), CultureInfo.InvariantCulture);
                                minMaxValues[3, 1] = float.Parse(reader.GetAttribute("A4Max"), CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "JointVelocities")
                            {
                                jointMaxVelocities[0] = float.Parse(reader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                jointMaxVelocities[1] = float.Parse(reader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                jointMaxVelocities[2] = float.Parse(reader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                                jointMaxVelocities[3] = float.Parse(reader.GetAttribute("A4"), CultureInfo.InvariantCulture);

                                // The cart attribute is optional; without it cartMaxVelocity keeps
                                // its earlier value.
                                if (reader.GetAttribute("cart") != null)
                                {
                                    cartMaxVelocity = float.Parse(reader.GetAttribute("cart"), CultureInfo.InvariantCulture);
                                }
                            }
                            else if (reader.Name == "JointAccelerations")
                            {
                                jointMaxAccelerations[0] = float.Parse(reader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                jointMaxAccelerations[1] = float.Parse(reader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                jointMaxAccelerations[2] = float.Parse(reader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                                jointMaxAccelerations[3] = float.Parse(reader.GetAttribute("A4"), CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "SINGULARITIES")
                            {
                                EpsilonCenter = Double.Parse(reader.GetAttribute("Center"), CultureInfo.InvariantCulture);
                                EpsilonEllbow = Double.Parse(reader.GetAttribute("Ellbow"), CultureInfo.InvariantCulture);
                            }

                        }
                    }
                    reader.Close();
                    log.InfoFormat("Robot ini file for {0} read", sName);
                }
                for (int i = 0; i < nrOfAxis; i++)
                {
                    // File limits are in the manufacturer convention and are mapped like joints in
                    // SetJoints. With direction -1 and offset 0, min -60 and max 130 become 60 and
                    // -130, and the swap below restores the order to -130 and 60.
                    minMaxValues[i, 0] = brandTrafoJointDirections[i] * minMaxValues[i, 0] + brandTrafoJointOffsets[i];
                    minMaxValues[i, 1] = brandTrafoJointDirections[i] * minMaxValues[i, 1] + brandTrafoJointOffsets[i];
                    if (minMaxValues[i, 0] > minMaxValues[i, 1])
                    {
                        double swap = minMaxValues[i, 0];
                        minMaxValues[i, 0] = minMaxValues[i, 1];
                        minMaxValues[i, 1] = swap;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(" ");
                log.ErrorFormat("Could not read robot ini file - using standard values ({0})", ex.Message);
                log.Error(" ");
                //standard values
                lz0 = 80;
                lz1 = 100;
                lz2 = 200;
                lz3 = 100;
                lx0 = 50;
                lx1 = 250;
                lx2 = 50;
                minMaxValues[0, 0] = -170.0f;
                minMaxValues[0, 1] = 170.0f;
                minMaxValues[1, 0] = -60.0f;
                minMaxValues[1, 1] = 130.0f;
                minMaxValues[2, 0] = -130.0f;
                minMaxValues[2, 1] = 160.0f;
                minMaxValues[3, 0] = -180.0f;
                minMaxValues[3, 1] = 180.0f;
                // Only this branch sets toolAttached and real tool dimensions.
                toolAttached = true;
                toolDims[0] = 250;
                toolDims[1] = 0;
                toolDims[2] = 300;
                toolDims[3] = 0;
                toolDims[4] = 65;
                toolDims[5] = 0;

            }

            // Must follow the limit and mapping setup, since SetJoints uses
            // brandTrafoJointDirections and brandTrafoJointOffsets.
            SetJoints(homeJoints, false);
            tool.ToolInit(toolDims);
        }
        /// <summary>
        /// tj holds manufacturer-convention angles in degrees. They are mapped to internal angles,
        /// and with flagCheckJoints the joint, Cartesian speed and virtual-box checks run against
        /// the previous state before it is replaced.
        /// </summary>
        public override void SetJoints(double[] tj, bool flagCheckJoints)
        {
            double[] jointCopy = new double[nrOfAxis];

            for (int i = 0; i < nrOfAxis; i++)
            {
                // Example: direction -1, offset 90 and tj 30 give an internal angle of 60.
                jointCopy[i] = brandTrafoJointDirections[i] * tj[i] + brandTrafoJointOffsets[i];
            }

            // Uses lastJoints before the loop below overwrites them, so this call must stay ahead
            // of it.
            ComputeJointVel(lastJoints, jointCopy);
            if (flagCheckJoints)
            {
                CheckJoints(jointCopy);
            }

            // Only a starting value; ForwardKin replaces it through the ref parameter.
            Matrix44 pos = new Matrix44(lastPos);

            ForwardKin(jointCopy, ref pos);

            if (flagCheckJoints)
            {
                CheckCartVelocity(ref pos);
            }

            if (flagCheckJoints)
            {
                // Compares the new flange position with the previous one, so it has to run before
                // lastPos is assigned.
                CheckVirtualBox(pos.GetColumnVector(3), lastPos.GetColumnVector(3));
            }

            for (int i = 0; i < nrOfAxis; i++)
            {
                lastJoints[i] = jointCopy[i];
            }

            lastPos = pos;

            // Elbow-up means a non-negative internal A3. This is the absolute angle that
            // ComputeA1toA3 rebuilds as 180 - eta + A2.
            if (jointCopy[2] >= 0)
            {
                flagSymmetryEllbowUp = true;
            }
            else
            {
                flagSymmetryEllbowUp = false;
            }

            // ForwardKin updated wristPoint just above. Rotating it by -A1 turns it into the arm's
            // own plane, so x shows whether the wrist lies ahead of the A1 axis or behind it. For
            // example, A1 = 90 with the wrist at (0, 300) gives x = 300, which is front.
            Vector3 wp = new Vector3(wristPoint);
            wp.RotateZDeg(-jointCopy[0]);
            if (wp.x >= 0)
            {
                flagSymmetryFront = true;
            }
            else
            {
                flagSymmetryFront = false;
                // When the arm reaches over the back, the elbow flag is inverted, because the
                // mirrored solution negates A2 and A3.
                if (flagSymmetryEllbowUp)
                {
                    flagSymmetryEllbowUp = false;
                }
                else
                {
                    flagSymmetryEllbowUp = true;
                }
            }
        }

        /// <summary>
        /// pos is the target tool pose. lastJoints receives the internal-convention angles from
        /// InverseKin. The symmetry flags are read but not updated, so the front/back side set by
        /// the last SetJoints is kept.
        /// </summary>
        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            double[] jointCopy = new double[4];

            // Runs before the inverse solution. If ComputeA1toA3 throws, lastPos and lastJoints
            // are left unchanged, since they are assigned only at the end.
            CheckVirtualBox(pos.GetColumnVector(3), lastPos.GetColumnVector(3));

            InverseKin(pos, ref jointCopy);

            Vector3 axisPos = new Vector3(pos.GetColumnVector(3));
            ComputeJointVel(lastJoints, jointCopy);
            CheckJoints(jointCopy);
            CheckCartVelocity(ref pos);

            lastPos = new Matrix44(pos);

            for (int i = 0; i < 4; i++)
            {
                lastJoints[i] = jointCopy[i];
            }
            flagJustLogged = false;
        }

        /// <summary>
        /// Builds one frame per link and multiplies them, then applies tool.mat. The y rotations of
        /// mat12, mat23 and mat45 add up to j1 + (j2 - j1) + (180 - j2) = 180, and only
        /// translations lie between them. The flange orientation therefore depends only on A1 and
        /// A4, never on A2 or A3.
        /// </summary>
        private void ForwardKin(double[] joints, ref Matrix44 result)
        {
            Matrix44 mat01 = new Matrix44();
            Matrix44 mat12 = new Matrix44();
            Matrix44 mat23 = new Matrix44();
            Matrix44 mat34 = new Matrix44();
            Matrix44 mat45 = new Matrix44();
            Matrix44 mat56 = new Matrix44();

            mat01.SetRotationDeg("z", joints[0]);
            mat01.SetTranslation(0, 0, lz0);
            mat01[3, 3] = 1;

            mat12.SetRotationDeg("y", joints[1]);
            mat12.SetTranslation(lx0, 0, lz1);
            mat12[3, 3] = 1;

            // A3 enters as an absolute angle; this link turns by its difference from A2.
            mat23.SetRotationDeg("y", joints[2] - joints[1]);
            mat23.SetTranslation(0, 0, lz2);
            mat23[3, 3] = 1;

            mat34.SetTranslation(0, 0, lx1);
            mat34[3, 3] = 1;

            mat45.SetRotationDeg("y", 180.0f - joints[2]);
            mat45[3, 3] = 1;

            mat56.SetRotationDeg("z", 180.0f - joints[3]);
            mat56.SetTranslation(-lx2, 0, lz3);
            mat56[3, 3] = 1;

            // Taken from the partial chain before mat45 and mat56, so it has no lx2, lz3 or tool
            // offset.
            wristPoint = new Vector3((mat34 * mat23 * mat12 * mat01).GetColumnVector(3));
            result = (tool.mat * (mat56 * mat45 * mat34 * mat23 * mat12 * mat01));
        }

        private void InverseKin(Matrix44 pos, ref double[] joints)
        {
            //comute transform [flan_target0]
            Matrix44 mat06 = new Matrix44();
            // Removes the tool transform, so the arm is solved for the flange pose.
            mat06 = tool.matInv * pos;

            //sollutions for first three axis
            double[] jointsA1toA3 = new double[nrOfAxis];
            ComputeA1toA3(mat06, ref jointsA1toA3);

            double jointA4 = 0;
            Vector3 world7 = new Vector3(pos.GetColumnVector(0));
            // A4 comes from the direction of the target's x axis in the XY plane, in pos before
            // the tool is removed, minus A1. Example: an x axis at 45 degrees with A1 = 30 gives
            // A4 = 15.
            jointA4 = (Math.Atan2((double)world7.y, (double)world7.x));
            jointsA1toA3[3] = jointA4 * rad2deg - jointsA1toA3[0];
            // Brought into (-180, 180] before the limit check: 240 becomes -120.
            if (jointsA1toA3[3] > 180.0)
                jointsA1toA3[3] -= 360.0;
            else if (jointsA1toA3[3] <= -180.0)
                jointsA1toA3[3] += 360.0;

            for (int i = 0; i < nrOfAxis; i++)
            {
                joints[i] = jointsA1toA3[i];
            }
        }

        /// <summary>
        /// Solves A1 to A3 in degrees by walking back from the flange to the wrist point and
        /// solving the upper-arm/forearm triangle in the vertical plane of A1.
        /// </summary>
        private void ComputeA1toA3(Matrix44 targetMat, ref double[] joints)
        {
            Vector3 axisPos = new Vector3(targetMat.GetColumnVector(3));
            // Undoes the lz3 z offset of the last frame.
            axisPos.z += lz3;

            Vector3 wpXY = new Vector3(axisPos);
            wpXY.z = 0;
            Vector3.Normalize(ref wpXY);
            Vector3 d3Pos = new Vector3(axisPos);
            // Removes the horizontal lx2 offset along the line from the A1 axis to the target,
            // which leaves the wrist point.
            d3Pos -= lx2 * wpXY;

            Vector3 axis1Pos = new Vector3(0.0f, 0.0f, lz0 + lz1);
            // Position of the A2 axis: lz0 + lz1 high and lx0 out toward the target.
            axis1Pos += lx0 * wpXY;
            // Near the A1 axis the direction alpha is undefined. The error is reported with code
            // 21 and the exception ends the call before any joint is written.
            if(Math.Abs(d3Pos.x) < EpsilonCenter && Math.Abs(d3Pos.y) < EpsilonCenter)
            {
                ComCentral.Instance.SetKinematicError("Too close to center axis!", 21);
                throw new Exception("Kinematic error: too close to center axis");
            }

            double alpha = Math.Atan2((double)d3Pos.y, (double)d3Pos.x);
            // r is the straight-line distance from the A2 axis to the wrist, and delta is its
            // elevation above the horizontal.
            double r = Vector3.Magnitude(d3Pos - axis1Pos);
            double delta = Math.Asin((d3Pos.z - lz0 - lz1) / r);

            double v = lz2;
            double b = lx1;

            // Law of cosines on the triangle with sides r, v = lz2 and b = lx1. With v = 200, b =
            // 250 and r = 300, beta = acos(0.5625) ≈ 55.77 degrees at A2 and eta = acos(0.125) ≈
            // 82.82 degrees at the elbow. A target out of reach pushes the argument outside [-1,
            // 1], and Math.Acos then returns NaN.
            double beta = Math.Acos((-b * b + r * r + v * v) / (2 * r * v));
            double eta = Math.Acos((-r * r + b * b + v * v) / (2 * b * v));

            joints[0] = rad2deg * alpha;
            // A2 is measured from vertical. Continuing the example with delta = 0, A2 = 90 - 55.77
            // = 34.23 and A3 = 180 - 82.82 + 34.23 = 131.41.
            joints[1] = 90.0f - rad2deg * (delta + beta);
            joints[2] = 180.0f - rad2deg * eta;
            joints[2] += joints[1];


            // Back-side solution: A1 is turned half a revolution and wrapped, so 30 becomes 210
            // and then -150, and A2 and A3 are mirrored by negation.
            if (!flagSymmetryFront)
            {
                joints[0] += 180;
                if (joints[0] > 180.0)
                    joints[0] -= 360.0f;
                joints[1] *= -1.0f;
                joints[2] *= -1.0f;
            }
        }

        private void ComputeA4toA6(Matrix44 targetMat, Matrix44 mat13, ref double[] joints)
        {
        }
    }
}
