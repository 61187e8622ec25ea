/*
 * Forward and inverse kinematics for a five-axis arm, with an optional linear axis and a two-axis
 * table. Init loads link lengths, manufacturer joint directions and offsets, soft limits, velocity
 * and acceleration limits and singularity margins from an XML ini file, falling back to built-in
 * values on a read error, and then places the arm at zero joints. SetJoints maps manufacturer
 * joints into the internal convention, runs ForwardKin and records the pose, the joints and the
 * elbow and front symmetry flags. SetPosition removes the linear-axis offset, bends the
 * orientation into one the five axes can reach, and solves the joints with InverseKin. InverseKin
 * reads the symmetry flags last set by SetJoints to pick its branch, so the two setters share
 * state through lastPos, lastJoints, wristPoint and those flags.
 */
using log4net;
using DataTypes;
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;

/// <summary>
/// Robot kinematic class
/// 
/// Robot-Koordinatensystem:
/// x: geradeaus
/// y: nach links
/// z: nach oben
/// Winkelnullpunkte: geradeaus
/// Rotationspunkt: 0/0/0 (Drehtisch)
/// </summary>

/// If you change this class, always check all other derived classes acording to possible similar changes nessecary

namespace Kinematic
{
    /// <summary>
    /// Joint arrays hold nine entries: indices 0 to 4 are the arm axes and 6 to 8 the external
    /// axes, with 6 used as the linear axis.
    /// </summary>
    public class RobotKinematicMover5 : RobotKinematic
    {
        private static readonly ILog log = LogManager.GetLogger
            (MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Link lengths from the ini file. lz0+lz1 is the height of the lz2/lz3 triangle above the
        /// base, lz2 and lz3 are its two sides as solved in ComputeA1toA3, lz4+lz5 is the
        /// wrist-to-flange distance along the tool z axis, and ly0 is the sideways wrist offset.
        /// </summary>
        private float lz0, lz1, lz2, lz3, lz4, lz5, ly0;

        double rad2deg = 180.0 / Math.PI;

        /// <summary>
        /// Half-width of the square around the A1 axis in which the wrist centre counts as
        /// singular; ComputeA1toA3 throws when both |x| and |y| fall inside it.
        /// </summary>
        double EpsilonCenter = 5;
        /// <summary>
        /// Margin taken off full stretch lz2+lz3. With the fallback lengths, 250+300-30 caps the
        /// reachable wrist distance at 520.
        /// </summary>
        double EpsilonEllbow = 30;

        /// <summary>
        /// Wrist position from the latest ForwardKinJ1toJ3 call. SetJoints reads it to decide front
        /// or back, so it only matches the current joints after ForwardKin has run for them.
        /// </summary>
        DataTypes.Vector3 wristPoint = new DataTypes.Vector3();

        /// <summary>
        /// Starts the manufacturer transform as identity (direction 1, offset 0) for the five arm
        /// axes, so joints pass through unchanged until Init reads a config.
        /// </summary>
        public RobotKinematicMover5()
        {
            nrOfAxis		= 5;
            lastPos			= new DataTypes.Matrix44();
            lastJoints		= new double[9];
            lastJointVel	= new double[9];
            minMaxValues	= new double[9, 2];
            jointMaxVelocities = new double[9];
            //robot specifications:
            brandTrafoZOffset = 0;
            for(int i = 0; i < nrOfAxis; i++)
            {
                brandTrafoJointOffsets[i] = 0;
                brandTrafoJointDirections[i] = 1;
            }
        }
        ~RobotKinematicMover5()
        {
        }

        /// <summary>
        /// Defaults are set first, each recognised XML element then overwrites its part, and
        /// afterwards the soft limits are converted into the internal joint convention. SetJoints
        /// and ToolInit run on both the success and the failure path.
        /// </summary>
        public override void Init(string name, string type, string path)
        {
            RobotName = name;
            RobotType = type;
            double[] joints = new double[9];

            //read robot data out of robot-ini file
            string robProcName = "";
            double[] toolTemp = new double[6];
            // These defaults (90 per joint, and 100 per joint for accelerations below) stay in
            // force for any element the file lacks.
            jointMaxVelocities[0]=90;
            jointMaxVelocities[1]=90;
            jointMaxVelocities[2]=90;
            jointMaxVelocities[3]=90;
            jointMaxVelocities[4]=90;
            jointMaxVelocities[5]=90;
            jointMaxVelocities[6]=90;   // for external axes
            jointMaxVelocities[7]=90;   // for external axes
            jointMaxVelocities[8]=90;   // for external axes
            jointMaxAccelerations = new double[9];
            jointMaxAccelerations[0] = 100;
            jointMaxAccelerations[1] = 100;
            jointMaxAccelerations[2] = 100;
            jointMaxAccelerations[3] = 100;
            jointMaxAccelerations[4] = 100;
            jointMaxAccelerations[5] = 100;
            jointMaxAccelerations[6] = 100;   // for external axes
            jointMaxAccelerations[7] = 100;   // for external axes
            jointMaxAccelerations[8] = 100;   // for external axes
			try{
			using (XmlTextReader xmlIn = new XmlTextReader(path))
				{
				// With XmlResolver set to null the reader does not fetch external resources
				// referenced by the file.
				xmlIn.XmlResolver = null;
				xmlIn.MoveToContent();
                // Elements are matched by name anywhere in the document, so a repeated element
                // overwrites the values read earlier.
                while (xmlIn.Read())
                    {
                    //read Member Content
                    if (xmlIn.NodeType == XmlNodeType.Element)
                        {
                        if (xmlIn.Name == "INFO")
                            {
                            robProcName = xmlIn.GetAttribute("NAME");
                            }
                        else if (xmlIn.Name == "Kinematic")
						    {
						    // These attributes are required: a missing one makes float.Parse throw
						    // on null, which jumps to the catch block and its fallback values.
						    // InvariantCulture means decimals must use a dot.
						    lz0 = float.Parse(xmlIn.GetAttribute("lz0"), System.Globalization.CultureInfo.InvariantCulture);
						    lz1 = float.Parse(xmlIn.GetAttribute("lz1"), System.Globalization.CultureInfo.InvariantCulture);
						    lz2 = float.Parse(xmlIn.GetAttribute("lz2"), System.Globalization.CultureInfo.InvariantCulture);
						    lz3 = float.Parse(xmlIn.GetAttribute("lz3"), System.Globalization.CultureInfo.InvariantCulture);
						    lz4 = float.Parse(xmlIn.GetAttribute("lz4"), System.Globalization.CultureInfo.InvariantCulture);
						    lz5 = float.Parse(xmlIn.GetAttribute("lz5"), System.Globalization.CultureInfo.InvariantCulture);
						    // ly0 is optional and keeps its previous value (0 on a fresh instance)
						    // when absent.
						    if (xmlIn.GetAttribute("ly0") != null)
                                {
                                ly0 = 0;    // location of the tool / bracket, important to compute offset correctly                                
                                ly0 = float.Parse(xmlIn.GetAttribute("ly0"), System.Globalization.CultureInfo.InvariantCulture);
                                }
                            // Optional flag; bool.Parse accepts true or false in any case and
                            // throws on anything else, which also lands in the catch block.
                            string attribute = xmlIn.GetAttribute("TCPXDirToFront");
                            if (attribute != null)
                            {
                                bool kinematicXtf = false;
                                kinematicXtf = bool.Parse(attribute);
                                flagXToFront = kinematicXtf;
                            }
						    }
						else if (xmlIn.Name == "ManufacturerJointConfig")
						    {
						    // Maps manufacturer values to internal ones as internal = direction *
						    // value + offset. SetJoints applies this to the joints, and the loop
						    // after parsing applies it to the soft limits.
						    brandTrafoZOffset       = float.Parse(xmlIn.GetAttribute("zOffset"), System.Globalization.CultureInfo.InvariantCulture);
						    brandTrafoJointDirections[0]    = float.Parse(xmlIn.GetAttribute("A1Dir"), System.Globalization.CultureInfo.InvariantCulture);
						    brandTrafoJointDirections[1]    = float.Parse(xmlIn.GetAttribute("A2Dir"), System.Globalization.CultureInfo.InvariantCulture);
						    brandTrafoJointDirections[2]    = float.Parse(xmlIn.GetAttribute("A3Dir"), System.Globalization.CultureInfo.InvariantCulture);
						    brandTrafoJointDirections[3]    = float.Parse(xmlIn.GetAttribute("A4Dir"), System.Globalization.CultureInfo.InvariantCulture);
						    brandTrafoJointDirections[4]    = float.Parse(xmlIn.GetAttribute("A5Dir"), System.Globalization.CultureInfo.InvariantCulture);
                            brandTrafoJointOffsets[0]   = float.Parse(xmlIn.GetAttribute("A1Offset"), System.Globalization.CultureInfo.InvariantCulture);
						    brandTrafoJointOffsets[1]   = float.Parse(xmlIn.GetAttribute("A2Offset"), System.Globalization.CultureInfo.InvariantCulture);
						    brandTrafoJointOffsets[2]   = float.Parse(xmlIn.GetAttribute("A3Offset"), System.Globalization.CultureInfo.InvariantCulture);
						    brandTrafoJointOffsets[3]   = float.Parse(xmlIn.GetAttribute("A4Offset"), System.Globalization.CultureInfo.InvariantCulture);
						    brandTrafoJointOffsets[4]   = float.Parse(xmlIn.GetAttribute("A5Offset"), System.Globalization.CultureInfo.InvariantCulture);
                            }
                        else if (xmlIn.Name == "SoftwareMinMax")
						    {
						    // Limits are given in manufacturer convention here and converted once
						    // parsing ends.
						    minMaxValues[0,0] = float.Parse(xmlIn.GetAttribute("A1Min"), System.Globalization.CultureInfo.InvariantCulture);
						    minMaxValues[0,1] = float.Parse(xmlIn.GetAttribute("A1Max"), System.Globalization.CultureInfo.InvariantCulture);
						    minMaxValues[1,0] = float.Parse(xmlIn.GetAttribute("A2Min"), System.Globalization.CultureInfo.InvariantCulture);
						    minMaxValues[1,1] = float.Parse(xmlIn.GetAttribute("A2Max"), System.Globalization.CultureInfo.InvariantCulture);
						    minMaxValues[2,0] = float.Parse(xmlIn.GetAttribute("A3Min"), System.Globalization.CultureInfo.InvariantCulture);
						    minMaxValues[2,1] = float.Parse(xmlIn.GetAttribute("A3Max"), System.Globalization.CultureInfo.InvariantCulture);
						    minMaxValues[3,0] = float.Parse(xmlIn.GetAttribute("A4Min"), System.Globalization.CultureInfo.InvariantCulture);
						    minMaxValues[3,1] = float.Parse(xmlIn.GetAttribute("A4Max"), System.Globalization.CultureInfo.InvariantCulture);
						    minMaxValues[4,0] = float.Parse(xmlIn.GetAttribute("A5Min"), System.Globalization.CultureInfo.InvariantCulture);
						    minMaxValues[4,1] = float.Parse(xmlIn.GetAttribute("A5Max"), System.Globalization.CultureInfo.InvariantCulture);
						    }
                        else if (xmlIn.Name == "JointVelocities")
                            {
                            jointMaxVelocities[0] = float.Parse(xmlIn.GetAttribute("A1"), System.Globalization.CultureInfo.InvariantCulture);
                            jointMaxVelocities[1] = float.Parse(xmlIn.GetAttribute("A2"), System.Globalization.CultureInfo.InvariantCulture);
                            jointMaxVelocities[2] = float.Parse(xmlIn.GetAttribute("A3"), System.Globalization.CultureInfo.InvariantCulture);
                            jointMaxVelocities[3] = float.Parse(xmlIn.GetAttribute("A4"), System.Globalization.CultureInfo.InvariantCulture);
                            jointMaxVelocities[4] = float.Parse(xmlIn.GetAttribute("A5"), System.Globalization.CultureInfo.InvariantCulture);
                            // cart is optional; without it cartMaxVelocity keeps its existing
                            // value.
                            if (xmlIn.GetAttribute("cart") != null)
                                {
                                cartMaxVelocity = float.Parse(xmlIn.GetAttribute("cart"), System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }
                        else if (xmlIn.Name == "JointAccelerations")
                            {
                            jointMaxAccelerations[0] = float.Parse(xmlIn.GetAttribute("A1"), System.Globalization.CultureInfo.InvariantCulture);
                            jointMaxAccelerations[1] = float.Parse(xmlIn.GetAttribute("A2"), System.Globalization.CultureInfo.InvariantCulture);
                            jointMaxAccelerations[2] = float.Parse(xmlIn.GetAttribute("A3"), System.Globalization.CultureInfo.InvariantCulture);
                            jointMaxAccelerations[3] = float.Parse(xmlIn.GetAttribute("A4"), System.Globalization.CultureInfo.InvariantCulture);
                            jointMaxAccelerations[4] = float.Parse(xmlIn.GetAttribute("A5"), System.Globalization.CultureInfo.InvariantCulture);
                            }
                        else if (xmlIn.Name == "SINGULARITIES")
                            {
                            // Both attributes are required whenever this element is present.
                            EpsilonCenter = double.Parse(xmlIn.GetAttribute("Center"), System.Globalization.CultureInfo.InvariantCulture);
							EpsilonEllbow = double.Parse(xmlIn.GetAttribute("Ellbow"), System.Globalization.CultureInfo.InvariantCulture);
                            }
                        }
                    }
                xmlIn.Close();
				log.InfoFormat("Robot ini file for {0} read", robProcName); 
				}

                // Converts each limit with the same direction and offset as the joints. Example:
                // A1Dir -1, A1Offset 10 and limits -170..170 give 180 and -160, which the swap
                // reorders to -160..180, so min never exceeds max.
                for (int i = 0; i < nrOfAxis; i++)
                {
                    minMaxValues[i, 0] = brandTrafoJointDirections[i] * minMaxValues[i, 0] + brandTrafoJointOffsets[i];
                    minMaxValues[i, 1] = brandTrafoJointDirections[i] * minMaxValues[i, 1] + brandTrafoJointOffsets[i];
                    if (minMaxValues[i, 0] > minMaxValues[i, 1])
                    {
                        double tmpMinMax = minMaxValues[i, 0];
                        minMaxValues[i, 0] = minMaxValues[i, 1];
                        minMaxValues[i, 1] = tmpMinMax;
                    }
                }

                if (flagXToFront == true)
                    {
                    log.InfoFormat("Kinematic 5Axis: TCP X-Direction points forward (not compatible with old programs) - Change in robot ini file, line \"Kinematic\", tag \"TCPXDirToFront\"");
                    }
                 else
                    {
                    log.InfoFormat("Kinematic 5Axis: TCP X-Direction points backwards (legacy setting) - Change in robot ini file, line \"Kinematic\", tag \"TCPXDirToFront\"");
                    }
                
			}
			catch (Exception ex)
			{
				// Any file or parse error lands here. Only lz0 to lz4, the five limits and a tool
				// are reset. lz5, ly0, the manufacturer transform and the velocity and
				// acceleration values keep whatever was set before the failure, and these limits
				// are stored without the direction/offset conversion.
				log.ErrorFormat("Could not read robot ini file - using standard values ({0})", ex.Message);
                lz0 = 110;         
                lz1 = 60;
                lz2 = 250;           
                lz3 = 300;
                lz4 = 70;
				minMaxValues[0,0] = -170;
				minMaxValues[0,1] =  170;
				minMaxValues[1,0] =  -60;
				minMaxValues[1,1] =  130;
				minMaxValues[2,0] = -130;
				minMaxValues[2,1] =  160;
				minMaxValues[3,0] = -180;
				minMaxValues[3,1] =  180;
				minMaxValues[4,0] =  -90;
				minMaxValues[4,1] =   90;

                // Fallback tool values; on the success path toolTemp stays all zeros.
                toolAttached = true;
                toolTemp[0] = 250;
                toolTemp[1] = 0;
                toolTemp[2] = 300;
                toolTemp[3] = 0;
                toolTemp[4] = 65;
                toolTemp[5] = 0;
			}

			// Computes the pose for all-zero manufacturer joints, which internally become the
			// offsets, so lastPos, lastJoints, wristPoint and the symmetry flags start out
			// consistent. Passing false skips the limit, velocity and virtual-box checks.
			SetJoints(joints, false);
			tool.ToolInit(toolTemp);
        }

        /// <summary>
        /// tj holds manufacturer-convention joints and must have at least nine entries.
        /// </summary>
        public override void SetJoints(double[] tj, bool flagCheckJoints)
        {
            double[] joints = new double[9];
            //transform joints due to manufacturer robot differences
            for (int i = 0; i < 9; i++)
            {
                // All nine slots are converted, external axes included.
                joints[i] = brandTrafoJointDirections[i] * tj[i] + brandTrafoJointOffsets[i];
            }
            // Velocity is computed against lastJoints before they are overwritten below, so this
            // call must stay ahead of that update.
            ComputeJointVel(lastJoints, joints);
            if (flagCheckJoints)
            {
                CheckJoints(joints);
            }

            // The copy of lastPos is only a starting value; ForwardKin replaces it.
            Matrix44 resultMatrix = new Matrix44(lastPos);
            ForwardKin(joints, ref resultMatrix);
            if (flagCheckJoints)
            {
                CheckCartVelocity(ref resultMatrix);
            }
            if (flagCheckJoints)
            {
                // Compares the new TCP translation with the previous one in column 3 of lastPos,
                // which still holds the old pose at this point.
                CheckVirtualBox(resultMatrix.GetColumnVector(3), lastPos.GetColumnVector(3));
            }
            for (int i = 0; i < nrOfAxis; i++)
            {
                lastJoints[i] = joints[i];
            }
            // Of the external slots only the linear axis is stored; slots 7 and 8 keep their old
            // values.
            if (flagLinearAxis)
            {
                lastJoints[6] = joints[6];
            }
            lastPos = resultMatrix;

            // update symmetries
            if (joints[2] >= 0)
            {
                flagSymmetryEllbowUp = true;
            }
            else
            {
                flagSymmetryEllbowUp = false;
            }

            // wristPoint was just set by ForwardKin for these joints. Turning it back by -A1 puts
            // it in the arm's own frame, where negative x means the wrist lies behind the base. In
            // that case the elbow flag is inverted, matching the mirrored solution ComputeA1toA3
            // builds when front is false.
            Vector3 wp = new Vector3(wristPoint);
            wp.RotateZDeg(-(joints[0]));
            if (wp.x >= 0)
            {
                flagSymmetryFront = true;
            }
            else
            {
                flagSymmetryFront = false;
                if (flagSymmetryEllbowUp)
                {
                    flagSymmetryEllbowUp = false;
                }
                else
                {
                    flagSymmetryEllbowUp = true;
                }
            }

            //compute world coordinates linear axis position
            if (flagLinearAxis && !flagExtAxisIndependent)
            {
                //compute offset of TCP due to linearaxis movement                
                if (dirAngleLinAxis == -90)
                {
                    //linear axis direction to the left
                    positionLinearAxis[0] = (float)tj[6];
                    positionLinearAxis[1] = 0;
                }
                else if (dirAngleLinAxis == 90)
                {
                    //linear axis direction to the right
                    positionLinearAxis[0] = (float)-tj[6];
                    positionLinearAxis[1] = 0;
                }
                else if (dirAngleLinAxis == 180)
                {
                    //linear axis direction to the back
                    positionLinearAxis[0] = 0;
                    positionLinearAxis[1] = (float)-tj[6];
                }
                else
                {
                    //linear axis direction to the front
                    positionLinearAxis[0] = 0;
                    positionLinearAxis[1] = (float)tj[6];
                }

                // The z offset is fixed from offsetLinearAxis. x and y come from the raw tj[6]
                // according to the direction angle, and any angle other than -90, 90 or 180 takes
                // the front case. Example: dirAngleLinAxis 90 and tj[6] = 200 shift x by -200. The
                // converted value, not tj[6], goes into lastJoints[6].
                positionLinearAxis[2] = (float)offsetLinearAxis[2];        

                // Write Linear axis position into robot position matrix:
                lastPos[0, 3] += positionLinearAxis[0];
                // Added after lastPos was taken from ForwardKin, so lastPos holds the world pose
                // including the linear axis, which SetPosition subtracts back out.
                lastPos[1, 3] += positionLinearAxis[1];
                lastPos[2, 3] += positionLinearAxis[2];
            }
            if (flagTwoAxisTable)
            {
                // Runs once lastPos and lastJoints are final for this call.
                ComputeTwoAxisTablePosition();
            }
        }
        /// <summary>
        /// pos is the world TCP pose with the linear axis included, and joints supplies only slots
        /// 6 to 8; the arm joints are solved. The symmetry flags are read but not updated here, so
        /// the branch stays as SetJoints last set it.
        /// </summary>
        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            double[] j = new double[9];

            // Checked on the requested pose before any limiting, against the previous lastPos.
            CheckVirtualBox(pos.GetColumnVector(3), lastPos.GetColumnVector(3));
            Matrix44 newPos = new Matrix44(pos);
            if (flagLinearAxis && !flagExtAxisIndependent)
            {
                //compute offset of TCP due to linearaxis movement
                if (dirAngleLinAxis == -90)
                {
                    //linear axis direction to the left
                    positionLinearAxis[0] = (float)joints[6];
                    positionLinearAxis[1] = 0;
                }
                else if (dirAngleLinAxis == 90)
                {
                    //linear axis direction to the right
                    positionLinearAxis[0] = (float)-joints[6];
                    positionLinearAxis[1] = 0;
                }
                else if (dirAngleLinAxis == 180)
                {
                    //linear axis direction to the back
                    positionLinearAxis[0] = 0;
                    positionLinearAxis[1] = (float)-joints[6];
                }
                else
                {
                    //linear axis direction to the front
                    positionLinearAxis[0] = 0;
                    positionLinearAxis[1] = (float)joints[6];
                }

                // Same direction mapping as in SetJoints, computed from joints[6], so the
                // subtraction below undoes exactly what SetJoints adds and leaves a pose in the
                // arm's own base frame.
                positionLinearAxis[2] = (float)offsetLinearAxis[2];


                //Undo linear axis movement
                newPos[0, 3] -= positionLinearAxis[0];
                newPos[1, 3] -= positionLinearAxis[1];
                newPos[2, 3] -= positionLinearAxis[2];
            }

            //inverse tool
            newPos = tool.matInv * newPos;

            // Applied to the pose with the tool removed, so the orientation projection acts on the
            // flange; the tool is then put back. The translation is left unchanged.
            LimitOrientation(ref newPos);


            //new tool
            newPos = tool.mat * newPos;
            // InverseKin removes the tool again itself, so newPos must carry the tool here.
            InverseKin(newPos, ref j);

            // External axes are taken as given, not solved.
            j[6] = joints[6];
            j[7] = joints[7];
            j[8] = joints[8];

            // Unlike in SetJoints, CheckJoints and CheckCartVelocity always run here, and the
            // velocity is again computed before lastJoints is updated.
            ComputeJointVel(lastJoints, j);
            CheckJoints(j);
            CheckCartVelocity(ref newPos);

            // Stores the requested pose, not the orientation-limited one that the solved joints
            // reach.
            lastPos = new Matrix44(pos);
            // The solved joints are already in the internal convention, so they are stored without
            // the manufacturer transform.
            for (int i = 0; i < 5; i++)
            {
                lastJoints[i] = j[i];
            }
            lastJoints[6] = joints[6];
            lastJoints[7] = joints[7];
            lastJoints[8] = joints[8];
            flagJustLogged = false;
            if (flagTwoAxisTable)
            {
                ComputeTwoAxisTablePosition();
            }
        }

        /// <summary>
        /// Composes the A1–A3 chain and the wrist chain with the tool matrix leftmost; SetPosition
        /// and InverseKin remove the tool with tool.matInv on the same side.
        /// </summary>
        private void ForwardKin(double[] joints, ref Matrix44 result)
        { 
            Matrix44 resTemp1 = new Matrix44();
            Matrix44 resTemp2 = new Matrix44();

            // This call also refreshes wristPoint as a side effect.
            ForwardKinJ1toJ3(joints, ref resTemp1);
            ForwardKinJ4toJ6(joints, ref resTemp2);

            //apply the tool attached to end of axis4
            result = tool.mat * resTemp2 * resTemp1;
        }

        /// <summary>
        /// Builds A1 about z and A2 and A3 about y, each with its z offset, then a final lz3
        /// segment; the translation of the product is the wrist point.
        /// </summary>
        private void ForwardKinJ1toJ3(double[] joints, ref Matrix44 res)
        {
            Matrix44 resTemp = new Matrix44();
            Matrix44 resA1 = new Matrix44();
            Matrix44 resA2 = new Matrix44();
            Matrix44 resA3 = new Matrix44();
            Matrix44 resBase = new Matrix44();

            resA1.SetRotationDeg("z", joints[0]);
            resA1.SetTranslation(0, 0, lz0);
            // The homogeneous element is set explicitly after the rotation and translation.
            resA1[3, 3] = 1.0f;

            resA2.SetRotationDeg("y", joints[1]);
            resA2.SetTranslation(0, 0, lz1);
            resA2[3, 3] = 1.0f;

            resA3.SetRotationDeg("y", joints[2]);
            resA3.SetTranslation(0, 0, lz2);
            resA3[3, 3] = 1.0f;

            resBase.SetTranslation(0, 0, lz3);
            resBase[3, 3] = 1.0f;

            res = resBase * resA3 * (resA2 * resA1);

            //store last point for singularity handling
            wristPoint = new Vector3(res[0, 3], res[1, 3], res[2, 3]);
        }

        /// <summary>
        /// A4 turns about y with the sideways -ly0 offset, A5 turns about z, and lz4+lz5 along z
        /// then reaches the flange.
        /// </summary>
        private void ForwardKinJ4toJ6(double[] joints, ref Matrix44 res)
        {
            Matrix44 resA4 = new Matrix44();
            Matrix44 resA5 = new Matrix44();
            Matrix44 resToolFlange = new Matrix44();

            resA4.SetRotationDeg("y", joints[3]);
            resA4.SetTranslation(0, -ly0, 0);
            resA4[3, 3] = 1.0f;

            // With flagXToFront, A5 is shifted by 180 degrees; InverseKin applies the matching
            // ±180 so both directions agree.
            if (flagXToFront)
            {
                resA5.SetRotationDeg("z", joints[4] - 180);
            }
            else
            {
                resA5.SetRotationDeg("z", joints[4]);
            }
            resA5.SetTranslation(0, 0, 0);
            resA5[3, 3] = 1.0f;

            resToolFlange.SetTranslation(0, 0, (lz4+lz5));
            resToolFlange[3, 3] = 1.0f;

            res = resToolFlange * (resA5 * resA4);
        }

        /// <summary>
        /// Solves A1 to A3 geometrically from the wrist position, then recovers A4 and A5 from the
        /// rotation left once the A1–A3 chain is divided out. When ComputeA1toA3 throws, joints has
        /// not been changed.
        /// </summary>
        private void InverseKin(Matrix44 pos, ref double[] joints)
        {
            //compute position of center of wrist
            Matrix44 resA5234 = new Matrix44();
            resA5234 = tool.matInv * pos;

            //compute axes 1-3
            double[] jointsTemp = new double[nrOfAxis];
            ComputeA1toA3(resA5234, ref jointsTemp);

            //rotation 5-T
            Matrix44 resAllAx = new Matrix44();
            // This call overwrites wristPoint with the solved wrist position.
            ForwardKinJ1toJ3(jointsTemp, ref resAllAx);

            Matrix44 worldP5 = Matrix44.inverse(resAllAx);
            // The residual transform is what A4, A5 and the flange must provide.
            Matrix44 PosRes = resA5234 * worldP5;

            // A4 comes from the tool z-axis components of the residual. Its y rotation is then
            // undone, so only the z turn of A5 remains for the atan2 below.
            double j3 = -Math.Atan2(-PosRes[0, 2], PosRes[2, 2]);
            jointsTemp[3] = j3 * rad2deg;

            Matrix44 tempMat1 = new Matrix44();
            tempMat1.SetRotationDeg("y", -j3 * rad2deg);
            Matrix44 posRot4 = PosRes * tempMat1;

            jointsTemp[4] = rad2deg * Math.Atan2(posRot4[1, 0], posRot4[0, 0]);

            // Keeps the result within -180..180: 30 becomes -150 and -30 becomes 150, and
            // ForwardKinJ4toJ6 subtracts 180 again, so both give the same rotation.
            if (flagXToFront)
            {
                // new add 180° to this solution in order to get x to be pointing forward
                if (jointsTemp[4] >= 0)
                {
                    jointsTemp[4] = jointsTemp[4] - 180;
                }
                else
                {
                    jointsTemp[4] = jointsTemp[4] + 180;
                }
            }

            for (int i = 0; i < nrOfAxis; i++)
            {
                joints[i] = jointsTemp[i];
            }
        }

        /// <summary>
        /// The five axes can only point the tool within the vertical plane at the arm's azimuth.
        /// This removes the tool z-axis component perpendicular to that plane and rebuilds x and y
        /// around the result, keeping the requested y axis as reference. Example with ly0 0: at
        /// position (0,100) the plane runs along y, so a z axis of (0.6,0,-0.8) loses its x part
        /// and becomes (0,0,-1).
        /// </summary>
        private void LimitOrientation(ref Matrix44 pos)
        {
            // The azimuth is taken from the horizontal TCP position shifted by the ly0 offset,
            // matching the shift ComputeA1toA3 applies.
            Vector3 yy0 = YTranslation(pos);
            Vector3 wpos = new Vector3(pos[0, 3], pos[1, 3], 0);
            wpos += yy0;
            Vector3.Normalize(ref wpos);
            double alpha = Math.Atan2(wpos.y, wpos.x);
            Matrix44 rot = new Matrix44();
            Vector3 v1 = new Vector3();
            rot.SetRotationRad("z", -alpha); // make negative to compensate for the turn around -z
            v1 = rot * pos.GetColumnVector(2);
            // Zeroing y in the rotated frame drops the part that lies outside the arm plane.
            v1.y = 0;
            Vector3.Normalize(ref v1);
            rot.SetRotationRad("z", alpha);
            Vector3 nz_old = new Vector3();
            nz_old = rot * v1;
            // Cross products rebuild an orthonormal frame: x from the old y and the new z, then y
            // from z and x. The translation column is untouched.
            Vector3 nx_old = Vector3.Cross(pos.GetColumnVector(1), nz_old);
            Vector3.Normalize(ref nx_old);
            Vector3 ny_old = Vector3.Cross(nz_old, nx_old);
            pos.SetColumnVector(0, nx_old);
            pos.SetColumnVector(1, ny_old);
            pos.SetColumnVector(2, nz_old);
        }

        /// <summary>
        /// Returns a horizontal vector of length ly0 turned to the target's azimuth plus
        /// atan(ly0/d). Example: with ly0 50 and the target at horizontal distance 100 on the x
        /// axis, alpha ≈ 26.6°, so (0,50,0) is turned by about 26.6°. With ly0 0 and a target off
        /// the A1 axis, the result is the zero vector.
        /// </summary>
        private Vector3 YTranslation(Matrix44 targetMat)
        {
            double d = Vector3.Magnitude(new Vector3(targetMat[0, 3], targetMat[1, 3], 0));
            double alpha = Math.Atan(ly0 / d);

            double beta = Math.Atan2(targetMat[1, 3], targetMat[0, 3]);
            beta += alpha;

            Vector3 temp = new Vector3(0, ly0, 0);
            temp.RotateZRad(beta);
            return temp;
        }

        /// <summary>
        /// Writes A1 to A3 into joints[0..2] in degrees, choosing the branch from
        /// flagSymmetryEllbowUp and flagSymmetryFront. For an unusable wrist position it reports
        /// code 21 or 22 to ComCentral and throws before writing anything.
        /// </summary>
        private void ComputeA1toA3(Matrix44 targetMat, ref double[] joints)
        {
            //Compute center of the working plane from orientation xaxis and below
            double xc = targetMat[0, 3] - targetMat[0, 2] * (lz4+lz5);
            double yc = targetMat[1, 3] - targetMat[1, 2] * (lz4+lz5);
            double zc = targetMat[2, 3] - targetMat[2, 2] * (lz4+lz5);

            // Adds the sideways ly0 shift, then removes the base height lz0+lz1, so xc, yc and zc
            // are measured from the base corner of the lz2/lz3 triangle.
            Vector3 yy0 = YTranslation(targetMat);
            xc += yy0.x;
            yc += yy0.y;

            zc -= lz0 + lz1;

            // This is a square test, not a circle: it trips only when both |xc| and |yc| are below
            // EpsilonCenter (default 5).
            if (Math.Abs(xc) < EpsilonCenter && Math.Abs(yc) < EpsilonCenter)
            {
                DataTypes.ComCentral.Instance.SetKinematicError("Too close to center axis!", 21);
                throw new Exception("Kinematic error: too close to center axis");
            }

            //compute joint angle 1
            double j1 = Math.Atan2(yc, xc);
            double dc = Math.Sqrt(xc * xc + yc * yc);
            double L = Math.Sqrt(dc * dc + zc * zc);

            // Reach window: L must lie between |lz3-lz2| and lz2+lz3-EpsilonEllbow, which is
            // 50..520 with the fallback lengths and margin. Outside this window the acos arguments
            // below would leave the range -1..1.
            if (L > lz2 + lz3 - EpsilonEllbow || L < Math.Abs(lz3 - lz2))
            {
                DataTypes.ComCentral.Instance.SetKinematicError("Out of reach!", 22);
                throw new Exception("Kinematic error: out of reach");
            }

            // alpha is the elevation of the wrist seen from the triangle's base corner; h and
            // gamma come from the law of cosines on sides lz2, lz3 and L.
            double alpha = Math.Asin(zc / L);
            double b = lz3;

            //compute joint angle 2
            double h = Math.Acos((-(b * b) + (L * L) + lz2 * lz2) / (2 * L * lz2));
            // Example with lz2 250, lz3 300, L 400 and zc 0: h ≈ 48.5° and gamma ≈ 92.9°. That
            // gives A2 ≈ 41.5° and A3 ≈ 87.1° with the elbow up, or A2 ≈ 138.5° and A3 ≈ -87.1° in
            // the other branch.
            double j2 = 90.0 - rad2deg * (alpha + h);

            //compute joint angle 3

            double gamma = Math.Acos((-(L * L) + (b * b) + lz2 * lz2) / (2 * b * lz2));
            double j3 = 180.0 - rad2deg * gamma; //remaining angle in triangle

            //compute angle A1
            double j1deg = rad2deg * j1;

            joints[0] = j1deg;

            if (flagSymmetryEllbowUp == true)
            {
                joints[1] = j2;
                joints[2] = j3;
            }
            else
            {
                joints[1] = 90.0 + rad2deg * (h - alpha);
                joints[2] = -j3;
            }

            //compute axes 1-3 due to chosen symmetries
            if (flagSymmetryFront == false)
            {
                // Back branch: A1 turns by 180 and wraps to stay within -180..180 (30 becomes
                // -150), and A2 and A3 are mirrored by negating them.
                joints[0] += 180;
                if (joints[0] > 180)
                {
                    joints[0] -= 360;
                }
                joints[1] *= -1;
                joints[2] *= -1;
            }
        }
    }
}
