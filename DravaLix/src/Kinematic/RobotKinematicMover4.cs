/*
 * Maps between joint values and Cartesian poses for a four-axis arm: a base turn about z, shoulder
 * and elbow pitches about y, and a single wrist pitch. Init reads link lengths, manufacturer joint
 * direction/offset pairs, limits, speeds and singularity margins from an XML file, or falls back
 * to built-in defaults. SetJoints converts UI joints to kinematic joints, runs the forward chain
 * and stores lastPos, lastJoints and the elbow and front/back flags. SetPosition first flattens
 * the target orientation so the one wrist pitch can reach it, then solves the inverse chain; which
 * of its branches it takes depends on the flags the last SetJoints left behind.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;

using DataTypes;

using log4net;
using System.Reflection;

namespace Kinematic
{
    public class RobotKinematicMover4 : RobotKinematic
    {
        #region FIELDS
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// lz0 and lz1 add up to the shoulder height above the base, lz2 and lz3 are the two arm
        /// links that the cosine law uses, and lz4 is the distance from the wrist point to the
        /// flange along the target z axis.
        /// </summary>
        private float lz0;
        private float lz1;
        private float lz2;
        private float lz3;
        private float lz4;
        /// <summary>
        /// Sideways offset of the flange along minus y after the wrist joint. It is optional in the
        /// file, so it stays 0 when the attribute is absent.
        /// </summary>
        private float ly0;
        
        private double rad2deg = 180 / Math.PI;
        /// <summary>
        /// Half-width of a square around the base z axis. A wrist point with both |x| and |y| below
        /// this value is rejected as singular.
        /// </summary>
        private double EpsilonCenter = 5; // 5mm around z-axis is singularity !
        /// <summary>
        /// Subtracted from the fully stretched reach lz2 + lz3, so a target counts as out of reach
        /// before the arm is completely straight.
        /// </summary>
        private double EpsilonEllbow = 30; // 30mm length of arms maximum
        /// <summary>
        /// Written as a side effect of every ForwardKinJ1toJ3 call and read by SetJoints to decide
        /// the front or back flag.
        /// </summary>
        private Vector3 wristPoint = new Vector3(0, 0, 0);

        #endregion

        #region CONSTRUCTORS
        public RobotKinematicMover4()
        {
            // Sizes below assume four joints. lastJointVel and the velocity and acceleration
            // tables are larger, so their spare slots are never indexed through nrOfAxis.
            nrOfAxis = 4;
            lastPos = new Matrix44();
            lastJoints = new double[4];
            lastJointVel = new double[6];
            minMaxValues = new double[4, 2];

            // init velocity values
            jointMaxVelocities = new double[9];

            //set standard values to zero
            brandTrafoZOffset = 0;
            // Identity manufacturer transform (direction 1, offset 0), so joints pass through
            // unchanged unless Init reads a ManufacturerJointConfig element.
            for (int idx = 0; idx < nrOfAxis; idx++)
            {
                brandTrafoJointOffsets[idx] = 0;
                brandTrafoJointDirections[idx] = 1;
            }
        }

        ~RobotKinematicMover4()
        {
        }

        public virtual void Dispose()
        {
        }
        #endregion

        #region PUBLIC METHODS
        /// <summary>
        /// All values parsed before a failing attribute keep what was read. The catch branch resets
        /// only the link lengths, the limits and the tool; ly0, the manufacturer transform, speeds
        /// and epsilons keep whatever was reached.
        /// </summary>
        public override void Init(string name,string type, string path)
        {
            RobotName = name;
            RobotType = type;

            // All-zero UI joints, used at the end of Init to compute a starting lastPos.
            double[] dummyPos = new double[4];

            string robotName = "";
            #region set dummy data if reading data went wrong
            // Six tool values, stored as three translations followed by three angles. They stay
            // all zero unless the catch branch fills them in.
            double[] tool = new double[6];
            #endregion

            // init default max velocities and accelerations
            jointMaxVelocities[0] = 20;
            // Slots 0 to 4 get 20 and slots 5 to 8 get 0. Only A1 to A4 can later be overwritten
            // from the file.
            jointMaxVelocities[1] = 20;
            jointMaxVelocities[2] = 20;
            jointMaxVelocities[3] = 20;
            jointMaxVelocities[4] = 20;
            jointMaxVelocities[5] = 0;
            jointMaxVelocities[6] = 0;
            jointMaxVelocities[7] = 0;
            jointMaxVelocities[8] = 0;

            jointMaxAccelerations = new double[9];
            jointMaxAccelerations[0] = 100;
            jointMaxAccelerations[1] = 100;
            jointMaxAccelerations[2] = 100;
            jointMaxAccelerations[3] = 100;
            jointMaxAccelerations[4] = 100;
            jointMaxAccelerations[5] = 100;
            jointMaxAccelerations[6] = 100;
            jointMaxAccelerations[7] = 100;
            jointMaxAccelerations[8] = 100;

            // read settings for robot from ini file
            try
            {
                // Reads the file as a flat stream of elements. Each known element name is handled
                // wherever it appears, and a later duplicate overwrites an earlier one.
                using (XmlTextReader xmlReader = new XmlTextReader(path))
                {
                    xmlReader.MoveToContent();

                    while (xmlReader.Read())
                    {
                        // new section marker found: remember which section to read!
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            if (xmlReader.Name == "INFO")
                            {
                                robotName = xmlReader.GetAttribute("NAME");
                            }

                            if (xmlReader.Name == "Kinematic")
                            {
                                lz0 = float.Parse(xmlReader.GetAttribute("lz0"), CultureInfo.InvariantCulture);
                                lz1 = float.Parse(xmlReader.GetAttribute("lz1"), CultureInfo.InvariantCulture);
                                lz2 = float.Parse(xmlReader.GetAttribute("lz2"), CultureInfo.InvariantCulture);
                                lz3 = float.Parse(xmlReader.GetAttribute("lz3"), CultureInfo.InvariantCulture);
                                lz4 = float.Parse(xmlReader.GetAttribute("lz4"), CultureInfo.InvariantCulture);
                                //nonmandatory parameters
                                string ly0String = xmlReader.GetAttribute("ly0");
                                // A missing attribute leaves ly0 untouched, while a present but
                                // malformed one throws into the catch below.
                                if (ly0String != null)
                                {
                                    ly0 = 0;
                                    ly0 = float.Parse(ly0String, CultureInfo.InvariantCulture);
                                }
                            }

                            // Each joint's mapping is kinematic = direction * UI + offset. The
                            // same formula is used in SetJoints.
                            if (xmlReader.Name == "ManufacturerJointConfig")
                            {
                                brandTrafoZOffset = float.Parse(xmlReader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);

                                brandTrafoJointDirections[0] = float.Parse(xmlReader.GetAttribute("A1Dir"), CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[1] = float.Parse(xmlReader.GetAttribute("A2Dir"), CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[2] = float.Parse(xmlReader.GetAttribute("A3Dir"), CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[3] = float.Parse(xmlReader.GetAttribute("A4Dir"), CultureInfo.InvariantCulture);

                                brandTrafoJointOffsets[0] = float.Parse(xmlReader.GetAttribute("A1Offset"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[1] = float.Parse(xmlReader.GetAttribute("A2Offset"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[2] = float.Parse(xmlReader.GetAttribute("A3Offset"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[3] = float.Parse(xmlReader.GetAttribute("A4Offset"), CultureInfo.InvariantCulture);
                            }

                            if (xmlReader.Name == "SoftwareMinMax")
                            {
                                minMaxValues[0, 0] = float.Parse(xmlReader.GetAttribute("A1Min"), CultureInfo.InvariantCulture);
                                minMaxValues[0, 1] = float.Parse(xmlReader.GetAttribute("A1Max"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 0] = float.Parse(xmlReader.GetAttribute("A2Min"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 1] = float.Parse(xmlReader.GetAttribute("A2Max"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 0] = float.Parse(xmlReader.GetAttribute("A3Min"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 1] = float.Parse(xmlReader.GetAttribute("A3Max"), CultureInfo.InvariantCulture);
                                minMaxValues[3, 0] = float.Parse(xmlReader.GetAttribute("A4Min"), CultureInfo.InvariantCulture);
                                minMaxValues[3, 1] = float.Parse(xmlReader.GetAttribute("A4Max"), CultureInfo.InvariantCulture);
                            }

                            if (xmlReader.Name == "JointVelocities")
                            {
                                jointMaxVelocities[0] = float.Parse(xmlReader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                jointMaxVelocities[1] = float.Parse(xmlReader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                jointMaxVelocities[2] = float.Parse(xmlReader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                                jointMaxVelocities[3] = float.Parse(xmlReader.GetAttribute("A4"), CultureInfo.InvariantCulture);
                                // The Cartesian speed limit is optional, and the base class value
                                // stays in place when it is absent.
                                if (xmlReader.GetAttribute("cart") != null)
                                {
                                    cartMaxVelocity = float.Parse(xmlReader.GetAttribute("cart"), CultureInfo.InvariantCulture);
                                }
                            }

                            if (xmlReader.Name == "JointAccelerations")
                            {
                                jointMaxAccelerations[0] = float.Parse(xmlReader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                jointMaxAccelerations[1] = float.Parse(xmlReader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                jointMaxAccelerations[2] = float.Parse(xmlReader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                                jointMaxAccelerations[3] = float.Parse(xmlReader.GetAttribute("A4"), CultureInfo.InvariantCulture);
                            }

                            // Both attributes are required here, and a missing one makes Parse
                            // throw.
                            if (xmlReader.Name == "SINGULARITIES")
                            {
                                EpsilonCenter = double.Parse(xmlReader.GetAttribute("Center"), CultureInfo.InvariantCulture);
                                EpsilonEllbow = double.Parse(xmlReader.GetAttribute("Ellbow"), CultureInfo.InvariantCulture);
                            }
                        }
                    }
                    xmlReader.Close();
                    log.InfoFormat("Robot ini file for {0} read", robotName);
                }

                // Apply manufacturer transformation to angles
                for (int axis = 0; axis < nrOfAxis; ++axis)
                {
                    // The limits in the file are in UI joint terms, so they go through the same
                    // direction and offset as the joints. Example: direction -1, offset 90, min
                    // -60 and max 130 give 150 and -40, which the swap below turns into [-40,
                    // 150].
                    minMaxValues[axis, 0] = brandTrafoJointDirections[axis] * minMaxValues[axis, 0] + brandTrafoJointOffsets[axis];
                    minMaxValues[axis, 1] = brandTrafoJointDirections[axis] * minMaxValues[axis, 1] + brandTrafoJointOffsets[axis];

                    // Swap min/max if necessary
                    if (minMaxValues[axis, 0] > minMaxValues[axis, 1])
                    {
                        // A negative direction reverses the order of the limits, and keeping min
                        // <= max lets CheckJoints compare in one direction.
                        var tmp = minMaxValues[axis, 0];
                        minMaxValues[axis, 0] = minMaxValues[axis, 1];
                        minMaxValues[axis, 1] = tmp;
                    }
                }
            }
            catch (Exception e)
            {
                // The defaults set below are not passed through the manufacturer transform, unlike
                // limits read from the file.
                log.Error(" ");
                log.ErrorFormat("Could not read robot ini file - using standard values ({0})",e.Message);
                log.Error(" ");

                lz0 = (float)110;
                lz1 = (float)60;
                lz2 = (float)250;
                lz3 = (float)300;
                lz4 = (float)70;

                minMaxValues[0, 0] = (float)-170;
                minMaxValues[0, 1] = (float)170;
                minMaxValues[1, 0] = (float)-60;
                minMaxValues[1, 1] = (float)130;
                minMaxValues[2, 0] = (float)-130;
                minMaxValues[2, 1] = (float)160;
                minMaxValues[3, 0] = (float)-180;
                minMaxValues[3, 1] = (float)180;

                // Only this fallback marks a tool as attached and fills in a non-zero tool offset.
                toolAttached = true;
                tool[0] = 250;
                tool[1] = 0;
                tool[2] = 300;
                tool[3] = 0;
                tool[4] = 65;
                tool[5] = 0;
            }

            #region compute current tcp pos
            // compute initial position on startup from joint values
            SetJoints( dummyPos, false );
            #endregion

            // create a new tool
            this.tool.ToolInit(tool);
        }

        /// <summary>
        /// With flagCheckJoints false, the range, Cartesian speed and virtual box checks are all
        /// skipped, but joint velocity is still computed and all state is overwritten.
        /// </summary>
        public override void SetJoints(double[] tj, bool flagCheckJoints)
        {
            // brand trafo betwen UI and kinematic on joint values
            double[] j = new double[nrOfAxis];

            for (int i = 0; i < this.nrOfAxis; i++)
            {
                // Example: direction -1, offset 90 and UI value 30 give a kinematic joint of 60.
                // Everything after this point works in kinematic joint terms.
                j[i] = brandTrafoJointDirections[i] * tj[i] + brandTrafoJointOffsets[i];
            }

            // compute velocity of joints
            ComputeJointVel(lastJoints, j);

            // check valid range of joints
            if (flagCheckJoints)
            {
                CheckJoints(j);
            }
            // new position
            Matrix44 new_pos = new Matrix44(lastPos);

            // The copy of lastPos passed in is replaced completely, because ForwardKin assigns
            // result from scratch.
            ForwardKin(
                j,
            ref new_pos);

            // CheckCartVelocity takes new_pos by reference, so the pose stored below is whatever
            // it leaves.
            if (flagCheckJoints)
            {
               CheckCartVelocity(ref new_pos);
            }

            // Must run before lastPos is overwritten, because it compares the new translation with
            // the previous one.
            if (flagCheckJoints)
            {
                // check for virtual box violation
                CheckVirtualBox(new_pos.GetColumnVector(3), this.lastPos.GetColumnVector(3));
            }

            // store last joints
            for (int i = 0; i < this.nrOfAxis; i++)
            {
                // lastJoints holds kinematic values, not the UI values that were passed in.
                lastJoints[i] = j[i];
            }

            // store last position
            lastPos = new_pos;

            // determine symmetry ellbow up or down
            if (j[2] >= 0)
            {
                // A non-negative elbow joint selects the elbow-up branch in ComputeA1toA3.
                flagSymmetryEllbowUp = true;
            }
            else
            {
                flagSymmetryEllbowUp = false;
            }
            // determine symmetry front flip or back flip
            Vector3 wristPointPrime = new Vector3(wristPoint);
            // Rotating the wrist point by minus A1 brings it into the arm's own vertical plane.
            // There, a negative x means the wrist has swung over the top to the far side of the
            // base axis.
            wristPointPrime.RotateZDeg(-j[0]);
            if (wristPointPrime.x >= 0)
            {
                flagSymmetryFront = true;
            }
            else
            {
                flagSymmetryFront = false;
                // On the back side the arm is mirrored through the base axis, so the elbow reading
                // is inverted to match the mirrored branch in ComputeA1toA3.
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

        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            // The joints parameter is not read, and the solution goes only into lastJoints.
            // Nothing in this method sets the symmetry flags, so the branch comes from the last
            // SetJoints.
            double[] j = new double[4];

            // check for virtual box violation
            CheckVirtualBox(pos.GetColumnVector(3), this.lastPos.GetColumnVector(3));

            // consider tool and limit orientation + check velocity in joints
            pos = tool.matInv * pos;

            // limit orientation for specialist task
            LimitOrientation(ref pos);

            // The tool is stripped, the flange orientation is limited, and then the tool is put
            // back, so the limit applies to the flange rather than to the tool tip.
            pos = tool.mat * pos;

            // check max. TCP-velocity
            CheckCartVelocity(ref pos);

            // compute inverse kinematics with orientation limitation
            InverseKin(
                pos,
            ref j);

            Vector3 originalTranslation = new Vector3(pos.GetColumnVector(3));

            // compute joint velocity
            ComputeJointVel(lastJoints, j);

            // check valid range of joints
            CheckJoints(j);

            // store last position
            lastPos = new Matrix44(pos);

            // store joints
            for (int i = 0; i < this.nrOfAxis; i++)
            {
                // The stored values are kinematic joints, and lastPos above is the limited target
                // pose rather than a forward result.
                lastJoints[i] = j[i];
            }

            // Cleared after every successful Cartesian move. Nothing here sets it back to true.
            flagJustLogged = false;
        }
        #endregion

        #region PRIVATE METHODS
        #region FORWARD KINEMATIC

        // computes cartesian coordinates from joint values
        private void ForwardKin(
            double[] joints,
        ref Matrix44 result)
        {
            // build homogenous robot transformation matrixes
            Matrix44 matJ1toJ3 = new Matrix44();
            // The composed result applies the tool last, so tool.mat must already hold the current
            // tool.
            Matrix44 matJ4toJ6 = new Matrix44();

            ForwardKinJ1toJ3(joints, ref matJ1toJ3);
            ForwardKinJ4toJ6(joints, ref matJ4toJ6);

            // The arm chain comes first, then the wrist, then the tool. InverseKin undoes the tool
            // with tool.matInv in the same position.
            result = tool.mat * matJ4toJ6 * matJ1toJ3;
        }

        // computes cartesian coordinates from joint values
        private void ForwardKinJ1toJ3(
            double[] joints,
        ref Matrix44 res)
        {
            Matrix44 test = new Matrix44();

            // build homogenous robot transformation matrixes
            Matrix44 mat12 = new Matrix44();
            Matrix44 mat23 = new Matrix44();
            Matrix44 mat34 = new Matrix44();
            Matrix44 mat45 = new Matrix44();

            // Base turn about z by A1, with the first height lz0 along z.
            mat12.SetRotationDeg("z", joints[0]);
            mat12.SetTranslation(0, 0, (double)lz0);
            mat12[3, 3] = (float)1;

            // Shoulder pitch A2 about y, followed by lz1. Together with lz0 this gives the
            // shoulder height that ComputeA1toA3 subtracts.
            mat23.SetRotationDeg("y", joints[1]);
            mat23.SetTranslation(0, 0, lz1);
            mat23[3, 3] = (float)1;

            // Elbow pitch A3 about y, followed by the link lz2.
            mat34.SetRotationDeg("y", joints[2]);
            mat34.SetTranslation(0, 0, lz2);
            mat34[3, 3] = (float)1;

            // The pure translation lz3 ends at the wrist point that is stored below.
            mat45.SetTranslation(0, 0, lz3);
            mat45[3, 3] = (float)1;

            // compute complete transformation
            res = mat45 * mat34 * (mat23 * mat12);

            // store wrist point
            wristPoint = new Vector3(res[0, 3], res[1, 3], res[2, 3]);
        }

        // computes cartesian coordinates from joint values
        private void ForwardKinJ4toJ6(
            double[] joints,
        ref Matrix44 res)
        {
            // build homogenous robot transformation matrixes
            Matrix44 mat45 = new Matrix44();
            Matrix44 mat56 = new Matrix44();

            // The only wrist joint, A4, pitches about y, so the flange orientation can only tilt
            // in the arm's vertical plane.
            mat45.SetRotationDeg("y", joints[3]);
            // The sign matches ComputeA1toA3, which adds back the target y axis times ly0 to find
            // the wrist point.
            mat45.SetTranslation(0, -ly0, 0);
            mat45[3, 3] = (float)1;

            // The final lz4 along z reaches the flange, and ComputeA1toA3 subtracts it along the
            // target z axis.
            mat56.SetTranslation(0, 0, lz4);
            mat56[3, 3] = (float)1;

            // compute complete transformation
            res = mat56 * mat45;
        }
        #endregion

        #region INVERSE KINEMATIC

        /// <summary>
        /// Solves A1 to A3 from the wrist position alone, then reads A4 from whatever rotation is
        /// left after those three joints.
        /// </summary>
        private void InverseKin(
            Matrix44 pos,
        ref double[] joints)
        {
            // Despite its name, this holds the flange target with the tool removed.
            Matrix44 matJ1toJ3 = new Matrix44();

            // consider tool
            matJ1toJ3 = this.tool.matInv * pos;

            // compute A1 to A3
            double[] j = new double[this.nrOfAxis];
            // Can throw for the center singularity or for out of reach, in which case SetPosition
            // stops before any state is stored.
            ComputeA1toA3(matJ1toJ3, ref j);

            // do a forward kin to get mat13
            Matrix44 mat13 = new Matrix44();
            // This also overwrites the wristPoint field with the wrist point of the inverse
            // solution.
            ForwardKinJ1toJ3(j, ref mat13);

            // compute missing joint A4
            Matrix44 mat = Matrix44.inverse(mat13);

            // Removing the A1 to A3 frame leaves only the wrist rotation, which LimitOrientation
            // has reduced to a pitch about y.
            Matrix44 speZero = matJ1toJ3 * mat;

            // hardcoded for mover 4 with little helping functions
            double a5 = -Math.Atan2(-speZero[0, 2], speZero[2, 2]);
            // The value goes into j[3], which stays zero during ForwardKinJ1toJ3 because that
            // method reads only joints 0 to 2.
            j[3] = a5 * rad2deg;

            // return joints
            for (int i = 0; i < this.nrOfAxis; i++)
            {
                // All four kinematic joints are copied into the caller's array, which must hold at
                // least nrOfAxis entries.
                joints[i] = j[i];
            }
        }

        // limitation of orientation for some specialist tasks
        private void LimitOrientation(ref Matrix44 pos)
        {
            // Only the horizontal direction of the target matters here, and its height is ignored.
            Vector3 p = new Vector3(pos[0, 3], pos[1, 3], 0);
            Vector3.Normalize(ref p);

            // Azimuth of the target seen from the base axis. Example: a target at (100, 100) gives
            // 45 degrees.
            double betaZ = Math.Atan2(p.y, p.x);

            double posBetaDeg = (betaZ * 180 / Math.PI);

            // compute A6Zero
            Matrix44 rotationZ = new Matrix44();
            Vector3 betaZeroZ = new Vector3();

            // Turns the approach axis into a frame where the arm's vertical plane is x-z.
            rotationZ.SetRotationRad("z", -betaZ);
            betaZeroZ = rotationZ * pos.GetColumnVector(2);
            // Dropping the y component removes any sideways tilt that a single pitch joint cannot
            // produce, and the result is normalized back to unit length.
            betaZeroZ.y = 0;

            Vector3.Normalize(ref betaZeroZ);

            // build other direction vectors
            Vector3 XZero = Vector3.Cross(new Vector3(0, 1, 0), betaZeroZ);
            // With X = (0,1,0) × Z and Y = Z × X, a straight-down Z of (0,0,-1) gives X = (-1,0,0)
            // and Y = (0,1,0), which is a right-handed frame.
            Vector3 YZero = Vector3.Cross(betaZeroZ, XZero);

            // compose matrix with vectors
            rotationZ.SetRotationRad("z", betaZ);
            // These are the rebuilt axes turned back by +betaZ into base coordinates.
            Vector3 xNew = new Vector3();
            Vector3 yNew = new Vector3();
            Vector3 zNew = new Vector3();

            xNew = rotationZ * XZero;
            yNew = rotationZ * YZero;
            zNew = rotationZ * betaZeroZ;

            // Only the rotation columns are replaced, so the translation in column 3 is unchanged.
            pos.SetColumnVector(0, xNew);
            pos.SetColumnVector(1, yNew);
            pos.SetColumnVector(2, zNew);
        }

        // computes A1-A3 to reach cartesian target point
        private void ComputeA1toA3(
            Matrix44 targetMat, // target matrix
        ref double[] joints) // result joints
        {
            // compute wrist vector
            double px = targetMat[0, 3] - targetMat[0, 2] * lz4 + targetMat[0, 1] * ly0;
            // The wrist point is the flange position minus lz4 along the target z axis, plus ly0
            // along the target y axis, which reverses the offsets in ForwardKinJ4toJ6.
            double py = targetMat[1, 3] - targetMat[1, 2] * lz4 + targetMat[1, 1] * ly0;
            double pz = targetMat[2, 3] - targetMat[2, 2] * lz4 + targetMat[2, 1] * ly0;

            // Shifts the wrist point so it is measured from the shoulder pivot.
            pz -= lz0 + lz1; // consider height of mover3 base

            // test of singularity case
            if ((Math.Abs(px) < EpsilonCenter) &&
                (Math.Abs(py) < EpsilonCenter))
            {
                // The error is reported and then thrown. The check is a square, so with
                // EpsilonCenter 5 the point (3,4) is rejected and (3,6) is accepted.
                DataTypes.ComCentral.Instance.SetKinematicError("Too close to center axis!",21);
                throw new Exception("Kinematic error: too close to center axis");
            }


            // A1 points the arm straight at the wrist point.
            double alpha = Math.Atan2(py, px);

            // rest vector
            double l = Math.Sqrt(px * px + py * py);
            // s is the straight-line distance from the shoulder to the wrist.
            double s = Math.Sqrt(l * l + pz * pz);
            // t is the elevation of that line above horizontal.
            double t = Math.Asin(pz / s);
            // Example with the defaults 250 and 300 and an elbow margin of 30: s must lie between
            // 50 and 520 or the reach check below throws.
            double l4 = lz3;

            // check possible reach
            if (s > lz2 + lz3 - EpsilonEllbow || s < Math.Abs(lz3 - lz2))
            {
                // Both acos arguments stay within [-1, 1] only when s passes this triangle check,
                // so the check must come first.
                DataTypes.ComCentral.Instance.SetKinematicError("Out of reach!",22);
                throw new Exception("Kinematic error: out of reach");
            }
            // compute angles via cosine law
            double g = Math.Acos((-l4 * l4 + s * s + lz2 * lz2) / (2.0 * s * lz2));
            // g is the shoulder angle between s and link lz2, and d is the elbow angle between the
            // two links. With lz2 250, lz3 300 and s 400, g is about 48.5 degrees and d about 92.9
            // degrees.
            double d = Math.Acos((-s * s + l4 * l4 + lz2 * lz2) / (2.0 * l4 * lz2));

            // rotate z joint accroding to x/y position
            joints[0] = rad2deg * alpha;

            // Continuing that example with t = 0, elbow up gives A2 about 41.5 and A3 about 87.1,
            // and elbow down mirrors both across the line s.
            if (flagSymmetryEllbowUp)
            {
                joints[1] = 90.0 - rad2deg * (t + g);
                joints[2] = 180.0 - rad2deg * (d);
            }
            else
            {
                joints[1] = 90.0 + rad2deg * (g - t);
                joints[2] = -180.0 + rad2deg * (d);
            }
            // On the back side the arm reaches over the base axis: A1 turns 180 degrees and A2 and
            // A3 are mirrored.
            if (!flagSymmetryFront)
            {
                joints[0] = joints[0] + 180;
                // Keeps A1 in (-180, 180]. For example, 90 + 180 = 270 becomes -90, and -30
                // becomes 150.
                if(joints[0] > 180)
                {
                    joints[0] = joints[0] - 360;
                }
                joints[1] = -joints[1];
                joints[2] = -joints[2];
            }
        }

        // computes A4-A6 to reach orientation E
        private void ComputeA4toA6(
            Matrix44 targetMat,
            Matrix44 mat13,
        ref double[] joints)
        {
            // delta a2 and delta a3 not supported now

            /*
                    - concept spe * mat12(0) * mat23(q2)* ... * mat56(0)

                        mat12 and mat23 is the fix transformation between
                        a1 to a3 (no differenc between real mover and spe
                        because robot cell positioner does not consider
                        orientation yet)

                        J4 * J5 * J6:
                        T45(q4)*T56(q5)*T60(q6)

                        [cos(q4) * cos(q5) * cos(q6) - sin(q4) * sin(q6)   -cos(q4) * cos(q5) * sin(q6) - sin(q4) * cos(q6)  cos(q4) * sin(q5)  a4]
                spe  =  [sin(q5)*cos(q6)                                   -sin(q5)*sin(q6)                       -cos(q5)         d4   ]
                        [sin(q4) * cos(q5) * cos(q6) + cos(q4) * sin(q6)   -sin(q4) * cos(q5) * sin(q6) + cos(q4) * cos(q6)  sin(q4) * sin(q5)  0    ]
                        [    0                                                 0                                              0    1    ]

                we have spe = O-T * C-T * a = mat13
                and we want to calculate mat 45, mat 56 => q4, q5, q6
                so we build up the inverse of mat 13 ( mat13 ^ -1)
                and mat13^-1 * spe ^ -1 * O-T * C-T * a = mat45 * mat46 someting like
                this will leave us with the possibility to compute joints from this

                spe ist known and mat13... has been calculated before with first
                part of algorithm                     
            */

            double j4 = 0.0;
            // Solves a three-joint wrist (A4 to A6) in radians and writes joints[3] to joints[5],
            // so the array must have at least six entries.
            double j5 = 0.0;
            double j6 = 0.0;
            // Taking the target relative to the A1 to A3 frame leaves only the wrist rotation.
            Matrix44 mat = Matrix44.inverse(mat13);
            Matrix44 speZeroInvTimesTargetMat = targetMat * mat;

            double x = Math.Sqrt(
                speZeroInvTimesTargetMat[0, 2] * speZeroInvTimesTargetMat[0, 2] +
                speZeroInvTimesTargetMat[1, 2] * speZeroInvTimesTargetMat[1, 2]);

            // The first wrist angle comes from the direction of the approach column in x-y.
            j4 = -1 * Math.Atan2(speZeroInvTimesTargetMat[1, 2], -speZeroInvTimesTargetMat[0, 2]);

            // Undoes j4 with a z rotation so that the next angle can be read off directly.
            Matrix44 Y45 = new Matrix44();
            Y45.SetRotationDeg("z", -1 * j4 * rad2deg);

            Matrix44 temp = speZeroInvTimesTargetMat * Y45;
            // j5 is the tilt that remains about y after j4 is removed.
            j5 = -1 * Math.Atan2(-temp[0, 2], temp[2, 2]);

            Y45.SetRotationDeg("y", -1 * j5 * rad2deg);

            // Removing j5 as well leaves a pure z rotation, whose angle is j6.
            Matrix44 temp2 = temp * Y45;
            j6 = Math.Atan2(temp2[1, 0], temp2[0, 0]);

            // Every wrist has two equivalent solutions. The flip is applied when the sign of j5
            // disagrees with flagSymmetryHandUp.
            if(
                (flagSymmetryHandUp && (j5 > 0)) ||
                (flagSymmetryHandUp == false && (j5 < 0))
                )
            {
                // Shifts by pi toward the other half-turn, keeping the result within plus or minus
                // pi. Example: j4 of 30 degrees becomes -150.
                if (j4 > 0)
                {
                    j4 -= Math.PI;
                }
                else
                {
                    j4 += Math.PI;
                }
                // Negating j5 together with the pi shifts of j4 and j6 gives the same flange
                // orientation.
                j5 *= -1;
                if (j6 > 0)
                {
                    j6 -= Math.PI;
                }
                else
                {
                    j6 += Math.PI;
                }
            }

            // The radian results are converted to degrees only here.
            joints[3] = rad2deg * j4;
            joints[4] = rad2deg * j5;
            joints[5] = rad2deg * j6;
        }

        #endregion
        #endregion
    }
}
