/*
 * Models a robot with three revolute joints on a raised base: two links turn in the XY plane, and
 * a last link's heading gives the third joint. Init reads geometry, joint limits and motion
 * settings from an XML file, then seeds the state with the all-zero joint pose. SetJoints maps
 * caller joints through a per-axis direction and offset and runs ForwardKin to get the tool pose.
 * SetPosition removes the linear axis offset and the tool transform, then runs InverseKin. Both
 * methods share lastJoints, lastPos and flagEllbowLeft, which later calls use for velocity checks
 * and to pick the inverse solution.
 */
using DravaLix;
using System;
using System.Xml;

using log4net;
using System.Reflection;
using static System.Math;
using DataTypes;
using System.Globalization;
using Kinematic.Error;

namespace Kinematic
{
    public class RobotKinematicSCARARRR : RobotKinematic
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Per-link height offsets, 0 unless the Kinematic element sets them; ForwardKin stacks
        /// them on hbase, and InverseKin requires the wrist height to equal hbase + h1 + h2 + h3.
        /// </summary>
        private float h1, h2, h3;
        /// <summary>
        /// Geometry defaults stay in force when Init's Kinematic element is absent or fails before
        /// reaching a given attribute.
        /// </summary>
        private float hbase = 200; // base height
        private float distx1 = 70; // distance axis 1 to axis 2
        private float radius1 = 120; // radius arm 1
        private float radius2 = 100; // radius arm 2
        private float radius3 = 30;  // last arm after joint 3
        /// <summary>
        /// Picks which of the two elbow solutions InverseKin returns; true gives a negative second
        /// joint. Only SetJoints updates it, from the sign of the second joint it was given.
        /// </summary>
        bool flagEllbowLeft = true;

        public RobotKinematicSCARARRR()
        {
            // init for unknown robot state
            nrOfRobotAxis = 3;
            // Fills every slot up to maxAxisCount, not just the three robot axes, so extra axes
            // also get usable motion values.
            for (var i = 0; i < maxAxisCount; i++)
            {
                jointMaxVelocities[i] = 100;
                jointAccelerations[i] = 100;
                jointAccelerationIncs[i] = 100;
            }
            cartAcceleration = 1000;
            cartAccelerationInc = 2000;
            brandTrafoZOffset = 0;
            // Direction 1 and offset 0 make the caller-to-kinematic joint mapping the identity
            // until Init reads the ManufacturerJointConfig offsets.
            for (var i = 0; i < brandTrafoJointOffsets.Length; i++)
            {
                brandTrafoJointOffsets[i] = 0;
                brandTrafoJointDirections[i] = 1;
            }
        }

        public virtual void Dispose()
        {
        }

        public override void Init(string name, string type, string path, int velocitySetting)
        {
            base.Init(name, type, path, velocitySetting);
            // Holds the name of the last element read, so the error message can say where parsing
            // stopped.
            string lineNr = "not started";
            string robotName = "";
            // Nine entries: indices 6 to 8 carry the extra axes that SetJoints and SetPosition
            // copy separately.
            double[] jointVectorInit = new double[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };
            try
            {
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
                            else if (xmlReader.Name == "Kinematic")
                            {
                                // hbase, distx1 and the radii are required: a missing attribute
                                // makes float.Parse throw, which jumps to the catch block and its
                                // fallback limits.
                                hbase = float.Parse(xmlReader.GetAttribute("hbase"), CultureInfo.InvariantCulture);
                                string h1 = xmlReader.GetAttribute("h1");
                                string h2 = xmlReader.GetAttribute("h2");
                                string h3 = xmlReader.GetAttribute("h3");
                                // The heights are optional; a missing attribute keeps the current
                                // value.
                                if (h1 != null) this.h1 = float.Parse(h1, CultureInfo.InvariantCulture);
                                if (h2 != null) this.h2 = float.Parse(h2, CultureInfo.InvariantCulture);
                                if (h3 != null) this.h3 = float.Parse(h3, CultureInfo.InvariantCulture);
                                distx1 = float.Parse(xmlReader.GetAttribute("distx1"), CultureInfo.InvariantCulture);
                                radius1 = float.Parse(xmlReader.GetAttribute("radius1"), CultureInfo.InvariantCulture);
                                radius2 = float.Parse(xmlReader.GetAttribute("radius2"), CultureInfo.InvariantCulture);
                                radius3 = float.Parse(xmlReader.GetAttribute("radius3"), CultureInfo.InvariantCulture);
                            }
                            else if (xmlReader.Name == "SoftwareMinMax")
                            {
                                // Limits are read in the caller's joint frame and converted to the
                                // kinematic frame after the file is read.
                                minMaxValues[0, 0] = float.Parse(xmlReader.GetAttribute("A1Min"), CultureInfo.InvariantCulture);
                                minMaxValues[0, 1] = float.Parse(xmlReader.GetAttribute("A1Max"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 0] = float.Parse(xmlReader.GetAttribute("A2Min"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 1] = float.Parse(xmlReader.GetAttribute("A2Max"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 0] = float.Parse(xmlReader.GetAttribute("A3Min"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 1] = float.Parse(xmlReader.GetAttribute("A3Max"), CultureInfo.InvariantCulture);
                            }
                            else if (xmlReader.Name.StartsWith("JointVelocities"))
                            {
                                // StartsWith lets element names with any suffix reach the same
                                // parser.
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
                            else if (xmlReader.Name == "ManufacturerJointConfig")
                            {
                                // These offsets are added to every joint in SetJoints and to the
                                // limits below, so both share one frame.
                                brandTrafoZOffset = float.Parse(xmlReader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[0] = float.Parse(xmlReader.GetAttribute("A1Offset"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[1] = float.Parse(xmlReader.GetAttribute("A2Offset"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[2] = float.Parse(xmlReader.GetAttribute("A3Offset"), CultureInfo.InvariantCulture);
                            }
                        }
                    }
                    xmlReader.Close();
                    log.InfoFormat("Robot ini file for {0} read", robotName);
                }
                // Applies the same mapping as SetJoints to the limits. Example: direction -1 and
                // offset 10 turn a range of -90..90 into 100..-80, which the swap below turns back
                // into -80..100.
                for (int i = 0; i < brandTrafoJointOffsets.Length; i++)
                {
                    // use signum to handle inverted axes
                    minMaxValues[i, 0] = brandTrafoJointDirections[i] * minMaxValues[i, 0] + brandTrafoJointOffsets[i];
                    minMaxValues[i, 1] = brandTrafoJointDirections[i] * minMaxValues[i, 1] + brandTrafoJointOffsets[i];
                    // A negative direction reverses the order of min and max; the swap keeps min
                    // first.
                    if (minMaxValues[i, 0] > minMaxValues[i, 1])
                    {
                        var dummy = minMaxValues[i, 0];
                        minMaxValues[i, 0] = minMaxValues[i, 1];
                        minMaxValues[i, 1] = dummy;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the limits are reset here. Values parsed before the failing element remain,
                // and the offset mapping above is not applied to these fallback limits.
                string imfs = DravaLix.App.LoadString("RobotKinematic_ErrorInIniFileLong", new object[] { lineNr });
                log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})", lineNr, e.Message);
                DataTypes.ComCentral.ShowErrorMessage(imfs, DravaLix.App.LoadString("RobotKinematic_ErrorInIniFile"));
                minMaxValues[0, 0] = 0;
                minMaxValues[0, 1] = 1000;
                minMaxValues[1, 0] = 0;
                minMaxValues[1, 1] = 400;
                minMaxValues[2, 0] = 0;
                minMaxValues[2, 1] = 2000;
            }
            // Runs without checks so that lastJoints and lastPos hold a valid reference pose
            // before the first checked move.
            SetJoints(jointVectorInit, false);
        }

        public override void SetJoints(double[] tj, bool flagCheckJoints)
        {
            double[] tjt = new double[9];
            // xyz - euler
            Matrix44 posNew;
            // Only indices covered by the offset array and by the input are mapped; any other tjt
            // entries stay 0.
            for (int i = 0; i < brandTrafoJointOffsets.Length && i < tj.Length; i++)
            {
                tjt[i] = brandTrafoJointDirections[i] * tj[i] + brandTrafoJointOffsets[i];
            }

            if (flagCheckJoints)
            {
                // The joint velocity is computed against lastJoints before the loop below
                // overwrites it, so the order of these steps matters.
                ComputeJointVel(lastJoints, tjt);
                CheckJoints(tjt, false);
            }
            ForwardKin(tjt, out posNew);

            // Added after ForwardKin, so lastPos includes the linear axis offset; SetPosition
            // subtracts it before solving.
            AddLinearAxisPositionOffset(tjt, ref posNew);

            // Check virtual box constraints
            if (flagCheckJoints)
            {
                CheckCartVelocity(posNew, false);
                // Column 3 holds the translation, so the box check compares the new and previous
                // tool positions.
                Vector3 n1 = posNew.GetColumnVector(3);
                Vector3 n2 = lastPos.GetColumnVector(3);
                CheckVirtualBox(n1, n2, false);
            }

            for (var i = 0; i < MaxAxisIndex; i++)
            {
                lastJoints[i] = tjt[i];
            }
            lastJoints[6] = tjt[6];
            lastJoints[7] = tjt[7];
            lastJoints[8] = tjt[8];
            lastPos = posNew;
            // Stored so the next InverseKin keeps the elbow on the side the robot is currently on.
            flagEllbowLeft = tjt[1] < 0;
        }

        private void ForwardKin(double[] joints, out Matrix44 result)
        {
            Matrix44 basetraf = new Matrix44();
            Matrix44 tr1 = new Matrix44();
            Matrix44 tr2 = new Matrix44();
            Matrix44 tr3 = new Matrix44();
            // The base frame sits distx1 along x and hbase up, turned by the first joint about Z.
            basetraf.SetTranslation(distx1, 0, hbase);
            basetraf.SetRotationDeg(Axis.Z, joints[0]);
            // Sets the homogeneous element explicitly so translations take effect in the product.
            basetraf[3, 3] = 1;

            tr1.SetRotationDeg(Axis.Z, joints[1]);
            tr1.SetTranslation(radius1, 0, h1);
            tr1[3, 3] = 1;

            tr2.SetTranslation(radius2, 0, h2);
            tr2.SetRotationDeg(Axis.Z, joints[2]);
            tr2[3, 3] = 1;

            tr3.SetTranslation(radius3, 0, h3);
            tr3.SetRotationDeg(Axis.Y, 90);
            tr3[3, 3] = 1;
            // Chains tool, last link, second link, first link and base into one pose. The last
            // link is turned 90 degrees about Y, which matches InverseKin taking the tool's third
            // column as the last link's direction.
            result = tool.mat * tr3 * tr2 * (tr1 * basetraf);
        }

        public override bool SetPosition(Matrix44 pos, double[] joints, bool noException)
        {
            double[] tj = new double[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };  // return value

            Vector3 n1 = pos.GetColumnVector(3);
            Vector3 n2 = lastPos.GetColumnVector(3);
            // Rejects the move before any solving if the requested position leaves the virtual
            // box.
            if (!CheckVirtualBox(n1, n2, noException))
            {
                return false;
            }

            Matrix44 tmatrix = new Matrix44(pos);

            // The pose is reduced to the robot's own frame in two steps, first removing the linear
            // axis offset from the caller's joints, then the tool transform below.
            Vector3 linOffset = SubtractLinearAxisPositionOffset(joints, ref tmatrix);
            //
            // get transformation to robot basis
            //
            tmatrix = tool.matInv
                        * tmatrix;
            if (!InverseKin(tmatrix, ref tj, noException))
            {
                return false;
            }
            // The extra axes are not solved; they pass through from the caller unchanged.
            tj[6] = joints[6];
            tj[7] = joints[7];
            tj[8] = joints[8];

            ComputeJointVel(lastJoints, tj);
            if (!CheckJoints(tj, noException))
            {
                return false;
            }

            // Recomputes the pose from the solved joints, so lastPos holds the pose these joints
            // actually reach.
            ForwardKin(tj, out tmatrix);

            // if ok, return position and update lastPos
            // return offset to position
            Matrix44 result = tmatrix;
            result[0, 3] += linOffset[0];
            result[1, 3] += linOffset[1];
            result[2, 3] += linOffset[2];

            if (!CheckCartVelocity(tmatrix, noException))
            {
                return false;
            }

            // State is updated only after every check passes, so a rejected move leaves the
            // previous pose as the reference for the next velocity check.
            lastPos = tmatrix;
            for (var i = 0; i < MaxAxisIndex; i++)
            {
                lastJoints[i] = tj[i];
            }
            lastJoints[6] = tj[6];
            lastJoints[7] = tj[7];
            lastJoints[8] = tj[8];
            return true;
        }

        private bool InverseKin(Matrix44 pos, ref double[] joints, bool noException)
        {
            Matrix44 m = pos;
            // Steps back radius3 along the tool's third column from the tool point to reach the
            // start of the last link.
            double xe = m[0, 3] - m[0, 2] * radius3;
            double ye = m[1, 3] - m[1, 2] * radius3;
            double ze = m[2, 3] - m[2, 2] * radius3;
            Vector3 vend = new Vector3(xe, ye, ze); // start point of last arm
            Vector3 vbase = new Vector3(distx1, 0, vend.z); // start point of first arm
            // vbase takes the wrist's height, so len is the horizontal distance from the first
            // joint's axis to the wrist.
            double len = (vbase - vend).Magnitude(); // distance vbase to vend

            double dx = m[0, 3] - xe;
            double dy = m[1, 3] - ye;

            // The last link's heading in the XY plane, from which the third joint is derived once
            // the first two angles are known.
            double ydegreesTCP = rad2deg * Atan2(dy, dx); // ori of tool

            double[] angle = new double[3];
            // Check height of TCP
            angle[0] = vend.z - hbase - h1 - h2 - h3;
            // All link heights are fixed offsets, so any wrist height other than their sum by more
            // than 0.0001 cannot be reached.
            if (Abs(angle[0]) > 0.0001f)
            {
                SetKinematicErrorIfNotSim(KinematicState.ErrOutOfReach);
                if (noException) return false;
                else throw new OutOfReachException();
            }

            // Check Norm < Sum of Radii
            if ((len) > (radius1 + radius2 - 5))
            {
                // Reached when len is greater than radius1 + radius2 minus a margin of 5; with the
                // defaults of 120 and 100, any len above 215 is refused.
                SetKinematicErrorIfNotSim(KinematicState.ErrOutOfReach);
                if (noException) return false;
                else throw new OutOfReachException();
            }
            // Law of Cosines (angle of arm1 to vbase-vend line)
            double gamma = rad2deg * Acos(
              (radius2 * radius2
              - len * len - radius1 * radius1)
              / (-2 * len * radius1));
            // Angle between x-axis and len (shorted distance from vbase vend)
            double beta = rad2deg * Atan2((ye),
              (xe - distx1));
            // Law of Cosines between arms 1 and 2
            angle[2] = rad2deg * Acos((len * len - radius1 * radius1
              - radius2 * radius2)
              / (-2 * radius1 * radius2));
            // The law of cosines gives the inner angle between the links, and subtracting 180
            // turns it into a joint angle. Example with len 150 and the default radii: the cosine
            // is 1900/24000 = 0.079, giving 85.5 degrees and then -94.5. For the same len, gamma
            // has a cosine of 26900/36000 = 0.747, giving 41.7 degrees.
            angle[2] -= 180;

            // Acos yields NaN when its argument leaves -1..1; with len 0, for example, the
            // division by zero in gamma gives an infinite argument.
            if (float.IsNaN((float)gamma) || float.IsNaN((float)beta) || float.IsNaN((float)angle[2]))
            {
                // Point out of Reach
                SetKinematicErrorIfNotSim(KinematicState.ErrOutOfReach);
                if (noException) return false;
                else throw new OutOfReachException();
            }
            // The left elbow adds gamma to the wrist direction beta and keeps the negative second
            // joint. The other side subtracts gamma and mirrors the second joint to a positive
            // value.
            if (flagEllbowLeft)
            {
                angle[1] = gamma + beta;
            }
            else
            {
                angle[1] = beta - gamma;
                angle[2] *= -1;
            }

            // The first joint is brought into (-180, 180] before the limit check: 210 becomes -150.
            if (angle[1] > 180.0)
                angle[1] -= 360.0;
            else if (angle[1] <= -180.0)
                angle[1] += 360.0;
            // The first two joints are returned in the kinematic frame without the caller's
            // direction and offset mapping, the same frame SetJoints stores in lastJoints.
            joints[0] = angle[1];
            joints[1] = angle[2];
            // The tool orientation is what remains after both arm angles, brought into
            // (-180, 180] before the limit check: -229.4 becomes 130.6.
            ydegreesTCP = ydegreesTCP - angle[1] - angle[2];
            if (ydegreesTCP > 180.0)
                ydegreesTCP -= 360.0;
            else if (ydegreesTCP <= -180.0)
                ydegreesTCP += 360.0;
            // Each wrap adds or subtracts 360 only once, so it brings the value into range only
            // when it lies within one turn of it.
            joints[2] = ydegreesTCP;

            return true;
        }
    }
}
