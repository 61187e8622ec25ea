/*
 * Models a three-arm delta robot. Init loads arm dimensions, limits and options from an XML file,
 * and SetJoints and SetPosition then convert between the three joint angles and a Cartesian pose.
 * Inverse kinematics is solved separately for each arm: the target is rotated 120° about Z for
 * each following arm and solved with the law of cosines in that arm's plane. Forward kinematics
 * instead searches a grid of points around the last pose and scores each with Fitness, which
 * measures how far the three rod lengths are from lx3. SetJoints and SetPosition both check the
 * rod tilt and share lastPos and lastJoints as state, and lastPos also seeds the next forward
 * search.
 */
using DataTypes;
using System;
using System.IO;
using System.Reflection;
using System.Xml;

using DravaLix;
using System.Windows.Controls;

namespace Kinematic
{
    /// <summary>
    /// Delta robot kinematics
    /// </summary>
    public class RobotKinematicDelta : RobotKinematic
    {

        // robot arm dimension
        float lz0;   // in mm
        /// <summary>
        /// Together with lz0, lx1 places each arm's pivot at (lx1, 0, lz0) in that arm's own frame.
        /// lx2 is the length of the joint-driven upper arm, lx3 is the distance that must fit
        /// between its end and the effector-side joint, and lx4 with lz5 forms the effector offset
        /// (lx4, 0, -lz5).
        /// </summary>
        float lx1;   // in mm
        float lx2;   // in mm
        float lx3;   // in mm
        float lx4;   // in mm
        float lz5;   // in mm

        /// <summary>
        /// Call counter advanced by CartesianCompensation.
        /// </summary>
        int cntLow;

        // radiant 2 deg factor
        double rad2deg = (1.0 / (Math.PI / 180));

        // linkage limit angle
        float linkageLimit = 30;

        // maximum reach for linear velocity
        float maxReachRemaining = 20;

        // cartesian compensation
        Vector3 lastDeviation = new Vector3();
        /// <summary>
        /// Offset table used by CartesianCompensation; it is loaded from the robot file only when
        /// the CartesianOffset element enables compensation.
        /// </summary>
        CartesianOffset cartOffset = new CartesianOffset();

        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The constructor
        /// </summary>
        public RobotKinematicDelta()
        {
            // The arrays are sized for nine axes, but the kinematics below only read and write
            // indices 0 to 2; Init later lowers these velocity placeholders to 90.
            this.nrOfAxis = 3;
            this.lastPos = new Matrix44();
            this.lastJoints = new double[9];
            this.lastJointVel = new double[9];
            this.minMaxValues = new double[9, 2];
            this.jointMaxVelocities = new double[9];
            this.jointMaxVelocities[0] = 1000;
            this.jointMaxVelocities[1] = 1000;
            this.jointMaxVelocities[2] = 1000;
            this.jointMaxVelocities[3] = 1000;
            this.jointMaxVelocities[4] = 1000;
            this.jointMaxVelocities[5] = 1000;
            this.jointMaxVelocities[6] = 1000;
            this.jointMaxVelocities[7] = 1000;
            this.jointMaxVelocities[8] = 1000;
        }

        /// <summary>
        /// The destructor
        /// </summary>
        ~RobotKinematicDelta()
        {
        }

        /// <summary>
        /// Frees all used resources
        /// </summary>
        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Loads all robot specific settings from a file
        /// </summary>
        /// <param name="name">The name of the robot</param>
        /// <param name="type">The type of the robot (path to the robot type library file)</param>
        /// <param name="path">The path to the robot-specifiy XML file</param>
        public override void Init(string name, string type, string path)
        {
            RobotName = name;
            RobotType = type;

            // line records the XML section being parsed so the error message can say where reading
            // stopped. axisValues stays all zero and feeds the closing SetJoints call, which reads
            // only its first three entries.
            string line = "not started";
            double[] axisValues = new double[8];
            string robotname = "";

            // Seed pose set before the file is read: the diagonal is set to 1 and the translation
            // to (0, 0, 300). The closing SetJoints starts its forward search from this
            // translation.
            lastPos[0, 0] = 1.0f;
            lastPos[1, 1] = 1.0f;
            lastPos[2, 2] = 1.0f;
            lastPos[0, 3] = 0.0f;
            lastPos[1, 3] = 0.0f;
            lastPos[2, 3] = 300.0f;

            // Every axis defaults to 90; a JointVelocities element overrides only A1 to A3.
            jointMaxVelocities[0] = 90.0f;
            jointMaxVelocities[1] = 90.0f;
            jointMaxVelocities[2] = 90.0f;
            jointMaxVelocities[3] = 90.0f;
            jointMaxVelocities[4] = 90.0f;
            jointMaxVelocities[5] = 90.0f;
            jointMaxVelocities[6] = 90.0f;
            jointMaxVelocities[7] = 90.0f;
            jointMaxVelocities[8] = 90.0f;

            // A1 to A3 default to 1000 and the rest to 100; a JointAccelerations element overrides
            // A1 to A5.
            this.jointMaxAccelerations = new double[9];
            this.jointMaxAccelerations[0] = 1000.0f;
            this.jointMaxAccelerations[1] = 1000.0f;
            this.jointMaxAccelerations[2] = 1000.0f;
            this.jointMaxAccelerations[3] = 100.0f;
            this.jointMaxAccelerations[4] = 100.0f;
            this.jointMaxAccelerations[5] = 100.0f;
            this.jointMaxAccelerations[6] = 100.0f;
            this.jointMaxAccelerations[7] = 100.0f;
            this.jointMaxAccelerations[8] = 100.0f;
            try
            {
                // A missing or malformed file throws here and lands in the catch, which falls back
                // to built-in dimensions.
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    // With no resolver, external references in the file, such as DTDs, are not
                    // fetched.
                    reader.XmlResolver = null;
                    // After MoveToContent the reader sits on the root element and the first Read
                    // moves past it, so the root's own attributes are never inspected.
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        // Only start tags matter and values come from their attributes; if an
                        // element appears twice, the later one wins.
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "INFO")
                            {
                                line = "INFO";
                                robotname = reader.GetAttribute("NAME");
                            }
                            else if (reader.Name == "Kinematic")
                            {
                                // Each float.Parse uses the invariant culture, so '.' is the
                                // decimal separator on any locale. A missing attribute gives null,
                                // the parse throws, and the catch reports this section.
                                line = "Kinematic";
                                lz0 = float.Parse(reader.GetAttribute("lz0"), System.Globalization.CultureInfo.InvariantCulture);
                                lx1 = float.Parse(reader.GetAttribute("lx1"), System.Globalization.CultureInfo.InvariantCulture);
                                lx2 = float.Parse(reader.GetAttribute("lx2"), System.Globalization.CultureInfo.InvariantCulture);
                                lx3 = float.Parse(reader.GetAttribute("lx3"), System.Globalization.CultureInfo.InvariantCulture);
                                lx4 = float.Parse(reader.GetAttribute("lx4"), System.Globalization.CultureInfo.InvariantCulture);
                                lz5 = float.Parse(reader.GetAttribute("lz5"), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            // These values bound the rod tilt in checkLinkages and set the reach
                            // margin in ComputeOneJoint.
                            if (reader.Name == "Linkage")
                            {
                                line = "Linkage";
                                linkageLimit = float.Parse(reader.GetAttribute("MaxAngle"), System.Globalization.CultureInfo.InvariantCulture);
                                maxReachRemaining = float.Parse(reader.GetAttribute("MaxReachRemaining"), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "SoftwareMinMax")
                            {
                                line = "SoftwareMinMax";
                                // The row index is the axis; column 0 holds the minimum and column
                                // 1 the maximum.
                                minMaxValues[0, 0] = float.Parse(reader.GetAttribute("A1Min"), System.Globalization.CultureInfo.InvariantCulture);
                                minMaxValues[0, 1] = float.Parse(reader.GetAttribute("A1Max"), System.Globalization.CultureInfo.InvariantCulture);
                                minMaxValues[1, 0] = float.Parse(reader.GetAttribute("A2Min"), System.Globalization.CultureInfo.InvariantCulture);
                                minMaxValues[1, 1] = float.Parse(reader.GetAttribute("A2Max"), System.Globalization.CultureInfo.InvariantCulture);
                                minMaxValues[2, 0] = float.Parse(reader.GetAttribute("A3Min"), System.Globalization.CultureInfo.InvariantCulture);
                                minMaxValues[2, 1] = float.Parse(reader.GetAttribute("A3Max"), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "JointVelocities")
                            {
                                line = "JointVelocities";
                                jointMaxVelocities[0] = float.Parse(reader.GetAttribute("A1"), System.Globalization.CultureInfo.InvariantCulture);
                                jointMaxVelocities[1] = float.Parse(reader.GetAttribute("A2"), System.Globalization.CultureInfo.InvariantCulture);
                                jointMaxVelocities[2] = float.Parse(reader.GetAttribute("A3"), System.Globalization.CultureInfo.InvariantCulture);
                                // cart is optional; without it, cartMaxVelocity keeps its earlier
                                // value.
                                if (reader.GetAttribute("cart") != null)
                                {
                                    cartMaxVelocity = float.Parse(reader.GetAttribute("cart"), System.Globalization.CultureInfo.InvariantCulture);
                                }
                            }
                            else if (reader.Name == "JointAccelerations")
                            {
                                line = "JointAccelerations";
                                jointMaxAccelerations[0] = float.Parse(reader.GetAttribute("A1"), System.Globalization.CultureInfo.InvariantCulture);
                                jointMaxAccelerations[1] = float.Parse(reader.GetAttribute("A2"), System.Globalization.CultureInfo.InvariantCulture);
                                jointMaxAccelerations[2] = float.Parse(reader.GetAttribute("A3"), System.Globalization.CultureInfo.InvariantCulture);
                                jointMaxAccelerations[3] = float.Parse(reader.GetAttribute("A4"), System.Globalization.CultureInfo.InvariantCulture);
                                jointMaxAccelerations[4] = float.Parse(reader.GetAttribute("A5"), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "ManufacturerJointConfig")
                            {
                                line = "ManufacturerJointConfig";
                                brandTrafoZOffset = float.Parse(reader.GetAttribute("zOffset"), System.Globalization.CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[0] = float.Parse(reader.GetAttribute("A1Dir"), System.Globalization.CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[1] = float.Parse(reader.GetAttribute("A2Dir"), System.Globalization.CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[2] = float.Parse(reader.GetAttribute("A3Dir"), System.Globalization.CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[0] = float.Parse(reader.GetAttribute("A1Offset"), System.Globalization.CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[1] = float.Parse(reader.GetAttribute("A2Offset"), System.Globalization.CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[2] = float.Parse(reader.GetAttribute("A3Offset"), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "VirtualBox")
                            {
                                line = "VirtualBox";
                                // Boolean.Parse accepts True or False in any letter case; any
                                // other text, or a missing attribute, throws.
                                flagVirtualBoxActive = Boolean.Parse(reader.GetAttribute("active"));
                                virtualBoxMin.x = float.Parse(reader.GetAttribute("xMin"), System.Globalization.CultureInfo.InvariantCulture);
                                virtualBoxMax.x = float.Parse(reader.GetAttribute("xMax"), System.Globalization.CultureInfo.InvariantCulture);
                                virtualBoxMin.y = float.Parse(reader.GetAttribute("yMin"), System.Globalization.CultureInfo.InvariantCulture);
                                virtualBoxMax.y = float.Parse(reader.GetAttribute("yMax"), System.Globalization.CultureInfo.InvariantCulture);
                                virtualBoxMin.z = float.Parse(reader.GetAttribute("zMin"), System.Globalization.CultureInfo.InvariantCulture);
                                virtualBoxMax.z = float.Parse(reader.GetAttribute("zMax"), System.Globalization.CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "CartesianOffset")
                            {
                                line = "CartesianOffset";
                                flagCartesianCompensation = Boolean.Parse(reader.GetAttribute("Enabled"));
                            }
                        }
                    }
                    reader.Close();

                    log.InfoFormat("Robot ini file for {0} read", robotname);
                }

                // cartOffset.Init runs inside the same try, so its failures go to the same catch,
                // with line naming the last element read.
                if (flagCartesianCompensation)
                {
                    cartOffset.Init(path);
                }

            }
            catch (Exception exc)
            {
                string msg = ("Could not read robot ini file!" + Environment.NewLine +
                    "Line: " + line + Environment.NewLine +
                    "Using standard values.");

                log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})", line, exc.Message);

                DataTypes.ComCentral.ShowErrorMessage(msg, "Error in Ini File");
                // Fallback dimensions in mm: lx2 + lx3 = 320, so with a maxReachRemaining of 20,
                // ComputeOneJoint rejects any arm vector t longer than 300. Limits, velocities and
                // flags are not reset here and keep whatever was parsed before the failure.
                lz0 = 20;
                lx1 = 50;
                lx2 = 140;
                lx3 = 180;
                lx4 = 30;
                lz5 = 10;

                // The pose is rebuilt from a new matrix with translation (0, 0, 300) as the seed
                // for the closing SetJoints. That call sits outside the try, so a linkage error
                // there propagates out of Init.
                this.lastPos = new Matrix44();
                this.lastPos[0, 3] = 0.0f;
                this.lastPos[1, 3] = 0.0f;
                this.lastPos[2, 3] = 300f;             
            }

            // init to sth.
            SetJoints(axisValues, false);
        }

        

        /// <summary>
        /// Sets new joint positions as base for kinematic calculations and computes the resulting cartesian position
        /// </summary>
        /// <param name="j">New joint positions</param>
        /// <param name="flagCheckJoints">Flag to select if the joint positions should be clipped to minMax values</param>
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {
            // check joint limits
            if (flagCheckJoints)
            {
                CheckJoints(j);
            }

            // The forward search starts from a copy of the last pose, so joints close to the
            // previous ones converge in few iterations; ForwardKin replaces pos with a new matrix.
            Matrix44 pos = new Matrix44(lastPos);

            ForwardKin(j, ref pos);

            if (flagCheckJoints)
            {
                CheckCartVelocity(ref pos);
            }

            // checkLinkages throws on too much rod tilt. Because lastJoints and lastPos are
            // written only after it, a rejected joint set leaves the stored state unchanged.
            checkLinkages(j, pos.GetColumnVector(3));

            for (int i = 0; i < nrOfAxis; ++i)
            {
                this.lastJoints[i] = j[i];
            }
            this.lastPos = new Matrix44(pos);
        }


        /// <summary>
        /// Sets a new cartesian position as target for the inverse kinematics calculations to compute the joint angles
        /// </summary>
        /// <param name="pos">The new cartesian target position</param>
        /// <param name="joints">The resulting joint angles</param>
        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            // Holds one angle per arm, in arm order 0, 1, 2.
            double[] computedJoints = new double[3];

            // compute inverse kinematics to get joint values
            Vector3 targetPos = new Vector3(pos.GetColumnVector(3));
            // targetPos was copied from pos before CheckCartVelocity, and after CheckVirtualBox
            // that copy is written back as pos's translation.
            CheckCartVelocity(ref pos);
            CheckVirtualBox(targetPos, lastPos.GetColumnVector(3));              
            pos.SetColumnVector(3, targetPos);
            // InverseKin throws when an arm cannot reach the target. Like checkLinkages, this
            // happens before lastPos and lastJoints change, so the previous state is kept.
            InverseKin(pos, ref computedJoints);
            checkLinkages(computedJoints, pos.GetColumnVector(3));

            // ComputeJointVel runs before lastJoints are overwritten below, so it receives both
            // the previous and the new angles.
            ComputeJointVel(this.lastJoints, computedJoints);
            CheckJoints(computedJoints);

            // set robot movement parameters
            this.lastPos = new Matrix44(pos);

            this.lastJoints[0] = computedJoints[0];
            this.lastJoints[1] = computedJoints[1];
            this.lastJoints[2] = computedJoints[2];

            Fitness(computedJoints, pos.GetColumnVector(3));
        }


        /// <summary>
        /// Perorms a compensation using on robot internal, robot specific cartesian compensation mechnism
        /// </summary>
        /// <param name="rs">The robot state which shoud be adjusted</param>
        public override void CartesianCompensation(ref RobotState rs)
        {
            double[] rob_joints = new double[3];
            
            //make a backup of the real position
            rob_joints[0] = rs.axis[0];
            rob_joints[1] = rs.axis[1];
            rob_joints[2] = rs.axis[2];

            Vector3 tempPos = rs.mat.GetColumnVector(3);

            // The deviation is looked up at the current translation and added to it. InverseKin
            // then writes the corrected angles straight into rs.axis, which needs at least three
            // entries.
            Vector3 correction = cartOffset.GetDeviation(rs.mat.GetColumnVector(3));

            rs.mat.SetColumnVector(3, tempPos + correction);

            // If an arm is out of reach, InverseKin throws after rs.mat has been shifted and
            // possibly after earlier entries of rs.axis were overwritten.
            InverseKin(rs.mat, ref rs.axis);

            // cntLow rises by one per call and is set back to 0 when it reaches 11, so between
            // calls it stays within 0 to 10.
            cntLow++;

            if (cntLow > 10)
            {
                cntLow = 0;
            }
        }

        /// <summary>
        /// Resets all robot specific cartesian compensation settings
        /// </summary>
        public override void CartesianCompensationReset()
        {
            // Only the scale of the offset table is zeroed; flagCartesianCompensation is not
            // touched here.
            this.cartOffset.scale = 0;
        }

        /// <summary>
        /// Computes the forward kinematics
        /// </summary>
        /// <param name="joints">The joint angles</param>
        /// <param name="result">The pointer for the resulting cartesian position</param>
        private void ForwardKin(double[] joints, ref Matrix44 result)
        {
            // Initial grid step in mm for each axis. The steps are halved whenever an iteration
            // brings no improvement, for example 10, 5, 2.5.
            float delta1 = 10;
            float delta2 = 10;
            float delta3 = 10;

            Vector3 pos = new Vector3(result.GetColumnVector(3));
            Vector3 bestPos = new Vector3();

            // At most 20 iterations, each moving the centre by at most one step per axis, so the
            // search reaches at most 20 × 10 = 200 mm from the starting translation along each
            // axis.
            int its = 0;

            // best_fitness starts high so the first finite grid value replaces it. last_fitness
            // starts higher still, so the first iteration never halves the steps.
            double best_fitness = 999999999;
            double last_fitness = 9999999999;

            while (its < 20)
            {
                // A 3 × 3 × 3 grid with offsets -delta, 0 and +delta per axis gives 27 candidates,
                // including the unmoved centre.
                for (int x = 0; x < 3; x++)
                {
                    for (int y = 0; y < 3; y++)
                    {
                        for (int z = 0; z < 3; z++)
                        {
                            Vector3 pos_dx = new Vector3(pos);
                            pos_dx.x += (x - 1) * delta1;

                            Vector3 pos_dy = new Vector3(pos_dx);
                            pos_dy.y += (y - 1) * delta2;

                            Vector3 cur_pos = new Vector3(pos_dy);
                            cur_pos.z += (z - 1) * delta3;

                            double cfitness = Fitness(joints, cur_pos);
                            if (cfitness < best_fitness)
                            {
                                best_fitness = cfitness;
                                bestPos = new Vector3(cur_pos);
                            }
                        }
                    }
                }

                pos = new Vector3(bestPos);

                // Stop once the combined rod-length error falls below 0.005 mm.
                double minFitness = 0.005f;
                if (best_fitness < minFitness)
                {
                    break;
                }

                // The centre point is part of the grid, so best_fitness never rises; when it did
                // not fall, the centre stayed best and the step is refined.
                if (last_fitness - best_fitness <= 0)
                {
                    delta1 /= 2;
                    delta2 /= 2;
                    delta3 /= 2;
                }

                last_fitness = best_fitness;
                best_fitness = 999999999;
                its++;
            }

            // The orientation comes from tool.mat multiplied with a fresh matrix, and the found
            // point becomes the translation; the rotation of the incoming pose is not carried
            // over.
            result = new Matrix44();

            result = tool.mat * result;

            result.SetColumnVector(3, bestPos);
        }

        /// <summary>
        /// Compute the delta between the current robot position vs the given joint and position values
        /// </summary>
        /// <param name="joints">The joints</param>
        /// <param name="pos">The current cartesian position</param>
        /// <returns>The fitness value</returns>
        private double Fitness(double[] joints, Vector3 pos)
        {
            // Adds the squared error of each arm and returns the square root. A perfect fit gives
            // 0, and arm errors of 3, 4 and 0 mm give 5.
            double result = 0.0;

            for (int i = 0; i < 3; ++i)
            {
                result += Math.Pow(ComputeError(joints[i], pos), 2);
                // Rotating 120° about Z per step expresses the point in the next arm's frame, in
                // the same order as InverseKin: arm 0 unrotated, arm 1 at 120°, arm 2 at 240°.
                pos.RotateZDeg(120);
            }

            result = Math.Sqrt(result);
            return result;
        }

        /// <summary>
        /// Compute the error
        /// </summary>
        /// <param name="j">The joint values</param>
        /// <param name="pos">The position</param>
        /// <returns>The error</returns>
        private double ComputeError(double j, Vector3 pos)
        {
            // p0 is the arm's pivot in its own frame and dp the effector offset, so t = pos - p0 +
            // dp is the vector from the pivot to the rod's lower end.
            Vector3 p0 = new Vector3(lx1, 0d, lz0);
            Vector3 dp = new Vector3(lx4, 0d, -lz5);

            Vector3 t = new Vector3();
            t = pos - p0 + dp;

            // The upper arm of length lx2 starts along +Z and is turned about Y by 90 - j degrees;
            // at j = 90 no rotation is applied and v stays (0, 0, lx2).
            Vector3 v = new Vector3(0f, 0f, lx2);
            
            v.RotateYDeg(-j + 90);

            double dist = Vector3.Magnitude(t - v);
            // Positive when the gap between the upper-arm end and the rod end is shorter than lx3,
            // negative when longer. Example with lx2 = 140, lx3 = 180, j = 90 and t = (0, 0, -40):
            // |t - v| = 180, so the error is 0.
            double result = lx3 - dist;
           
            return result;
        }

        /// <summary>
        /// The inverse kinematics
        /// </summary>
        /// <param name="pos">The cartesian position</param>
        /// <param name="joints">A pointer to the resulting joint angles</param>
        private void InverseKin(Matrix44 pos, ref double[] joints)
        {
            // Each arm is solved in its own frame by rotating a copy of the target 120° about Z
            // before the next arm. Joints are written in order, so a throw on arm 1 or 2 leaves
            // the earlier entries already updated.
            Vector3 p = new Vector3(pos.GetColumnVector(3));

            joints[0] = ComputeOneJoint(0, p);
            p.RotateZDeg(120);
            joints[1] = ComputeOneJoint(1, p);
            p.RotateZDeg(120);
            joints[2] = ComputeOneJoint(2, p);
        }

        /// <summary>
        /// Computes one joint angle based on the inverse kaniamtics
        /// </summary>
        /// <param name="i">The joint index</param>
        /// <param name="targetPos">The target position vector</param>
        /// <returns>The resulting joint angle</returns>
        private double ComputeOneJoint(int i, Vector3 targetPos)
        {
            Vector3 p0 = new Vector3(lx1, 0d, lz0);
            Vector3 dp = new Vector3(lx4, 0d, -lz5);

            Vector3 t = new Vector3();

            t = targetPos - p0 + dp;

            double phi;
            double x;
            double y;

            // Reach check with a margin: with lx2 = 140, lx3 = 180 and maxReachRemaining = 20, any
            // |t| above 300 mm is reported to ComCentral as J1 to J3 and then throws.
            if (Vector3.Magnitude(t) + maxReachRemaining > lx2 + lx3)
            {
                string errorText = ("Out of Reach J" + (i + 1).ToString());
                ComCentral.Instance.SetKinematicError(errorText, ComCentral.CParam.eParam.KIN_ERROR);
                throw new Exception("Kinematic error: Out of Reach!");
            }

            // phi is the direction of t in the arm's XZ plane, measured from +Z toward +X; t.y is
            // the part out of that plane.
            phi = Math.Atan2(t.x, t.z);
            y = t.y;
            x = lx2;

            // Projecting the rod into the XZ plane shortens it to d3 = sqrt(lx3² - y²); d1 is the
            // length of t within that plane.
            double d3 = Math.Sqrt(lx3 * lx3 - y * y);

            double tMag = Vector3.Magnitude(t);

            double d1 = Math.Sqrt(tMag * tMag - y * y);

            // The law of cosines in the triangle with sides lx2, d1 and d3 gives t1, the angle at
            // the pivot between the upper arm and the projection of t. If the triangle cannot
            // close, Math.Acos returns NaN.
            double t1 = Math.Acos((-d3 * d3 + x * x + d1 * d1) / (2 * x * d1));

            // The angle is converted to degrees and offset by 90, the same offset that
            // ComputeError and checkLinkages use when they rotate the upper arm by 90 - j.
            double angle = (-phi - t1) * rad2deg + 90;
           
            return angle;
        }

        /// <summary>
        /// Checks the linkage angle
        /// </summary>
        /// <param name="joints">The join values</param>
        /// <param name="pos">The cartesian position</param>
        private void checkLinkages(double[] joints, Vector3 pos)
        {
            // p is a new vector built from pos and rotated 120° after each arm, in the same order
            // as InverseKin.
            Vector3 p = new Vector3(pos);

            for (int i = 0; i < 3; ++i)
            {
                Vector3 p0 = new Vector3(lx1, 0.0f, lz0);
                Vector3 dp = new Vector3(lx4, 0.0f, -lz5);

                Vector3 t = new Vector3();

                t = p - p0 + dp;

                Vector3 v = new Vector3(0f, 0f, lx2);
                v.RotateYDeg(90 - joints[i]);

                // d is the rod from the upper-arm end to the effector-side joint. Vector3.Cos with
                // (0, 100, 0) gives its cosine to the Y axis; the length of that reference vector
                // does not matter.
                Vector3 d = (t - v);

                double angle = Math.Acos(Vector3.Cos(d, new Vector3(0.0f, 100.0f, 0.0f)));
                angle *= rad2deg;
                // 90 minus the angle to Y is the rod's tilt out of the arm's XZ plane. A rod lying
                // in that plane gives 0, and one at 60° to Y gives 30, which still passes the
                // default linkageLimit of 30.
                angle = 90 - angle;

                // The first arm over the limit is reported as J1 to J3, and the exception stops
                // SetJoints or SetPosition before either stores any state.
                if (angle > linkageLimit)
                {
                    string errorText = ("Linkage Limit J" + (i + 1).ToString());
                    ComCentral.Instance.SetKinematicError(errorText, ComCentral.CParam.eParam.KIN_ERROR);
                    throw new Exception("Kinematic error: Ball joints in linkage limited!");
                }

                p.RotateZDeg(120);
            }
        }
    }
}
