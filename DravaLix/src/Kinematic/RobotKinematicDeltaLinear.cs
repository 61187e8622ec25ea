/*
 * Models a delta robot whose three arms ride on straight carriage axes spaced 120° apart about z,
 * with an optional rotary fourth axis. Init reads geometry, limits and options from an XML file,
 * PrepareKinematic then builds the per-axis start, end, direction and offset vectors, and
 * SetJoints pushes zeroed joints through the forward path to set the first pose. SetJoints solves
 * the platform position by intersecting three spheres around the carriages, while SetPosition and
 * CartesianCompensation go through InverseKin, which solves each carriage on its own with a
 * triangle. linAxisCurrent is shared state: SetJoints, ComputeOneJoint and checkLinkages all
 * overwrite it, and ForwardKin and Fitness read it, so PrepareKinematic must run before any of
 * them.
 */
using System;
using System.IO;
using System.Xml;
using DataTypes;
using log4net;
using System.Collections.Concurrent;
using System.Windows;
using System.Reflection;
using System.Globalization;

namespace Kinematic
{
    public class RobotKinematicDeltaLinear : RobotKinematic
    {
        /// <summary>
        /// Call counter stepped by CartesianCompensation; it cycles through 0 to 10.
        /// </summary>
        private int cntLow;
        /// <summary>
        /// Degrees per radian, about 57.2958, used for the fourth-axis angle and the ball-joint
        /// angle check.
        /// </summary>
        private double rad2deg = 180 / Math.PI;
        /// <summary>
        /// Default geometry used when the Kinematic element is missing or fails to parse;
        /// PrepareKinematic turns these values into the axis vectors.
        /// </summary>
        private float mountZ = 700f, distZ1 = 100f, distZ2 = 200f, radius1 = 250f, radius2 = 50f, lengthJoint = 400f, distJoint = 30f, tcpRadius = 30f, tcpHeight = 20f;
        private bool flagFourthAxis = true;

        /// <summary>
        /// Each array below holds one entry per arm, where index i is the arm rotated by i*120°
        /// about z.
        /// </summary>
        private Vector3[] linAxisStart = new Vector3[3];
        private Vector3[] linAxisEnd = new Vector3[3];
        private Vector3[] linAxisDirection = new Vector3[3];
        private Vector3[] linAxisCurrent = new Vector3[3];
        private Vector3[] tcpOffsets = new Vector3[3];
        private Vector3[] jointOffsets = new Vector3[3];

        /// <summary>
        /// Largest allowed deviation, in degrees, of a rod from a right angle to its ball-joint
        /// pair axis, as tested in checkLinkages; the Linkage element overrides it.
        /// </summary>
        private float linkageLimit = 30f;
        private Vector3 lastDeviation = new Vector3();
        /// <summary>
        /// Loaded from the same ini path only when the CartesianOffset element enables
        /// compensation.
        /// </summary>
        private CartesianOffset cartOffset = new CartesianOffset();

        /// <summary>
        /// method to init delta robot without ini file
        /// </summary>
        public RobotKinematicDeltaLinear()
        {
            // Matches the default flagFourthAxis of true; Init lowers it to 3 when FourthAxis is
            // false.
            nrOfAxis = 4;
            lastPos = new Matrix44();
            // Sized nine to cover every index GetJointType accepts (0-5 brand, 6-8 extended), even
            // though this robot only fills the first four.
            lastJoints = new double[9];
            lastJointVel = new double[9];
            minMaxValues = new double[9, 2];
            jointMaxVelocities = new double[9];
            // Every axis starts at 1000 so velocity checks have a limit before or without a
            // JointVelocities element.
            jointMaxVelocities[0] = 1000;
            jointMaxVelocities[1] = 1000;
            jointMaxVelocities[2] = 1000;
            jointMaxVelocities[3] = 1000;
            jointMaxVelocities[4] = 1000;
            jointMaxVelocities[5] = 1000;
            jointMaxVelocities[6] = 1000;
            jointMaxVelocities[7] = 1000;
            jointMaxVelocities[8] = 1000;
        }

        ~RobotKinematicDeltaLinear()
        {
        }

        /// <summary>
        /// Initialize the robot basics - reads from default robot.xml file
        /// (name, type and kinematic direction vectors
        /// </summary>
        /// <param name="name">Name of the robot</param>
        /// <param name="type">Robot type string</param>
        /// <param name="path">Path to robot ini file</param>
        public override void Init(string name, string type, string path)
        {
            RobotName = name;
            RobotType = type;
            // Names the last section that started to be read, so the error message can point at
            // it. INFO and the sections below set it, but Kinematic does not, so a bad Kinematic
            // attribute is reported under the section read before it.
            string ReadData = "not started";
            double[] j = new double[8];
            string robotNameFile = "";

            // set up the start position
            lastPos[0, 0] = -1;
            // Together with the entries above this is a 180° turn about y (x and z flipped) at
            // height 300; the SetJoints call at the end of Init replaces it with the forward
            // result for zero joints.
            lastPos[1, 1] = 1;
            lastPos[2, 2] = -1;
            lastPos[0, 3] = 0;
            lastPos[1, 3] = 0;
            lastPos[2, 3] = 300;

            // Read the robot ini file
            try
            {
                using (XmlTextReader xmlReader = new XmlTextReader(path))
                {
                    // Without a resolver the reader does not fetch external DTDs or entities named
                    // in the file.
                    xmlReader.XmlResolver = null;

                    // Move the reader back to the root node
                    xmlReader.MoveToContent();

                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            if (xmlReader.Name == "INFO")
                            {
                                ReadData = "INFO";
                                robotNameFile = xmlReader.GetAttribute("NAME");
                            }
                            else
                                if (xmlReader.Name == "Kinematic")
                            {
                                // Parsing with the invariant culture expects a dot as the decimal
                                // separator on every locale. A missing attribute gives null to
                                // float.Parse, which throws into the catch below, and the values
                                // already parsed before it are kept.
                                mountZ = float.Parse(xmlReader.GetAttribute("mountZ"), CultureInfo.InvariantCulture);
                                distZ1 = float.Parse(xmlReader.GetAttribute("distZ1"), CultureInfo.InvariantCulture);
                                distZ2 = float.Parse(xmlReader.GetAttribute("distZ2"), CultureInfo.InvariantCulture);
                                radius1 = float.Parse(xmlReader.GetAttribute("radius1"), CultureInfo.InvariantCulture);
                                radius2 = float.Parse(xmlReader.GetAttribute("radius2"), CultureInfo.InvariantCulture);
                                lengthJoint = float.Parse(xmlReader.GetAttribute("lengthJoint"), CultureInfo.InvariantCulture);
                                distJoint = float.Parse(xmlReader.GetAttribute("distJoint"), CultureInfo.InvariantCulture);
                                tcpRadius = float.Parse(xmlReader.GetAttribute("tcpRadius"), CultureInfo.InvariantCulture);
                                tcpHeight = float.Parse(xmlReader.GetAttribute("tcpHeight"), CultureInfo.InvariantCulture);
                                // The axis count and the later A4 reads depend on this flag, so
                                // the Kinematic element must come before SoftwareMinMax,
                                // JointVelocities, JointAccelerations and ManufacturerJointConfig;
                                // otherwise those sections see the default of true.
                                flagFourthAxis = bool.Parse(xmlReader.GetAttribute("FourthAxis"));
                                if (flagFourthAxis == true)
                                {
                                    nrOfAxis = 4;
                                }
                                else
                                {
                                    nrOfAxis = 3;
                                }
                            }

                            // This test starts a new if chain, so it also runs for elements
                            // already matched above, but no other branch uses the name Linkage.
                            if (xmlReader.Name == "Linkage")
                            {
                                ReadData = "Linkage";
                                // MaxAngle is compared in degrees against the rod angle minus 90
                                // in checkLinkages.
                                linkageLimit = float.Parse(xmlReader.GetAttribute("MaxAngle"), CultureInfo.InvariantCulture);
                            }
                            else if (xmlReader.Name == "SoftwareMinMax")
                            {
                                ReadData = "SoftwareMinMax";
                                // Row k holds the lower (column 0) and upper (column 1) limit for
                                // axis k, and CheckJoints reads these.
                                minMaxValues[0, 0] = float.Parse(xmlReader.GetAttribute("A1Min"), CultureInfo.InvariantCulture);
                                minMaxValues[0, 1] = float.Parse(xmlReader.GetAttribute("A1Max"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 0] = float.Parse(xmlReader.GetAttribute("A2Min"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 1] = float.Parse(xmlReader.GetAttribute("A2Max"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 0] = float.Parse(xmlReader.GetAttribute("A3Min"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 1] = float.Parse(xmlReader.GetAttribute("A3Max"), CultureInfo.InvariantCulture);

                                if (flagFourthAxis == true)
                                {
                                    // A4 limits are only required when the fourth axis is on; with
                                    // three axes row 3 keeps its zeros.
                                    minMaxValues[3, 0] = float.Parse(xmlReader.GetAttribute("A4Min"), CultureInfo.InvariantCulture);
                                    minMaxValues[3, 1] = float.Parse(xmlReader.GetAttribute("A4Max"), CultureInfo.InvariantCulture);
                                }
                            }
                            else if (xmlReader.Name == "JointVelocities")
                            {
                                ReadData = "JointVelocities";
                                jointMaxVelocities[0] = float.Parse(xmlReader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                jointMaxVelocities[1] = float.Parse(xmlReader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                jointMaxVelocities[2] = float.Parse(xmlReader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                                if (flagFourthAxis == true)
                                {
                                    jointMaxVelocities[3] = float.Parse(xmlReader.GetAttribute("A4"), CultureInfo.InvariantCulture);
                                }
                                // The cart attribute is optional; without it cartMaxVelocity keeps
                                // the value set in the base class.
                                if (xmlReader.GetAttribute("cart") != null)
                                {
                                    cartMaxVelocity = float.Parse(xmlReader.GetAttribute("cart"), CultureInfo.InvariantCulture);
                                }
                            }
                            else if (xmlReader.Name == "JointAccelerations")
                            {
                                ReadData = "JointAccelerations";

                                jointMaxAccelerations[0] = float.Parse(xmlReader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                jointMaxAccelerations[1] = float.Parse(xmlReader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                jointMaxAccelerations[2] = float.Parse(xmlReader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                                if (flagFourthAxis == true)
                                {
                                    jointMaxAccelerations[3] = float.Parse(xmlReader.GetAttribute("A4"), CultureInfo.InvariantCulture);
                                }
                            }
                            else if (xmlReader.Name == "ManufacturerJointConfig")
                            {
                                ReadData = "ManufacturerJointConfig";
                                // These brand offsets and directions are only stored here for the
                                // base class; no method in this class reads them.
                                brandTrafoZOffset = float.Parse(xmlReader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[0] = float.Parse(xmlReader.GetAttribute("A1Dir"), CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[1] = float.Parse(xmlReader.GetAttribute("A2Dir"), CultureInfo.InvariantCulture);
                                brandTrafoJointDirections[2] = float.Parse(xmlReader.GetAttribute("A3Dir"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[0] = float.Parse(xmlReader.GetAttribute("A1Offset"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[1] = float.Parse(xmlReader.GetAttribute("A2Offset"), CultureInfo.InvariantCulture);
                                brandTrafoJointOffsets[2] = float.Parse(xmlReader.GetAttribute("A3Offset"), CultureInfo.InvariantCulture);
                                if (flagFourthAxis == true)
                                {
                                    brandTrafoJointDirections[3] = float.Parse(xmlReader.GetAttribute("A4Dir"), CultureInfo.InvariantCulture);
                                    brandTrafoJointOffsets[3] = float.Parse(xmlReader.GetAttribute("A4Offset"), CultureInfo.InvariantCulture);
                                }
                            }
                            else if (xmlReader.Name == "VirtualBox")
                            {
                                ReadData = "VirtualBox";
                                // The box corners are read in pairs per coordinate, and all six
                                // attributes are required whenever the element is present.
                                flagVirtualBoxActive = bool.Parse(xmlReader.GetAttribute("active"));
                                virtualBoxMin.x = float.Parse(xmlReader.GetAttribute("xMin"), CultureInfo.InvariantCulture);
                                virtualBoxMax.x = float.Parse(xmlReader.GetAttribute("xMax"), CultureInfo.InvariantCulture);
                                virtualBoxMin.y = float.Parse(xmlReader.GetAttribute("yMin"), CultureInfo.InvariantCulture);
                                virtualBoxMax.y = float.Parse(xmlReader.GetAttribute("yMax"), CultureInfo.InvariantCulture);
                                virtualBoxMin.z = float.Parse(xmlReader.GetAttribute("zMin"), CultureInfo.InvariantCulture);
                                virtualBoxMax.z = float.Parse(xmlReader.GetAttribute("zMax"), CultureInfo.InvariantCulture);
                            }
                            else if (xmlReader.Name == "CartesianOffset")
                            {
                                ReadData = "CartesianOffset";
                                // Only the flag is read here; the actual offset data comes from
                                // cartOffset.Init once the reader has finished.
                                flagCartesianCompensation = bool.Parse(xmlReader.GetAttribute("Enabled"));
                            }


                        }
                    }
                    // Close and clean up the StreamReader
                    xmlReader.Close();

                    log.InfoFormat("Robot ini file for {0} read", robotNameFile);
                }

                // Placed inside the try, so a failure while loading the offsets also leads to the
                // error dialog and the default pose.
                if (flagCartesianCompensation == true)
                {
                    cartOffset.Init(path);// cartesian corrections for 6 axis
                }
            }
            catch (Exception grr)
            {
                // On any failure the user gets a dialog and the log gets the section name.
                // Geometry fields keep their defaults or whatever was parsed before the failure.
                String message = "Could not read robot ini file!" + Environment.NewLine + "Line: " + ReadData + Environment.NewLine + "Using standard values.";
                log.ErrorFormat("Could not read DeltaLinear robot ini file for robot kinematic - Line {0} - using standard values ({1})", ReadData, grr.Message);
                DataTypes.ComCentral.ShowErrorMessage(message, "Error in Ini File");

                // Set default Initialization if failed
                lastPos = new Matrix44();
                // The orientation falls back to the identity from the new Matrix44, unlike the
                // flipped start pose of the success path.
                lastPos[0, 3] = 0;
                lastPos[1, 3] = 0;
                lastPos[2, 3] = 300;
            }

            // Runs on both the success and the failure path, so the axis vectors always match the
            // current geometry fields before the first forward pass.
            PrepareKinematic();
            // Zero joints with checks off give the start pose: each carriage sits at its
            // linAxisStart and lastPos becomes the forward result.
            SetJoints(j, false);
        }

        /// <summary>
        /// Initialize the robot kinematic parameters
        /// includes robot specific parameters and brand specific parameters
        /// </summary>
        private void PrepareKinematic()
        {
            // Fresh vectors are created for every arm, so a second call does not rotate vectors
            // that were already rotated.
            for (int i = 0; i < 3; i++)
            {
                linAxisDirection[i] = new Vector3();
                linAxisStart[i] = new Vector3();
                linAxisEnd[i] = new Vector3();
                linAxisCurrent[i] = new Vector3();
                tcpOffsets[i] = new Vector3();
                jointOffsets[i] = new Vector3();
            }

            // define original delta configuration
            Vector3 bottomPos1 = new Vector3(radius1, 0, mountZ - distZ1);
            // Arm 0 lies in the xz plane. With the defaults, start is (250,0,600) and end is
            // (50,0,400), so the carriage runs inward and down along (-200,0,-200).
            Vector3 bottomPos2 = new Vector3(radius2, 0, mountZ - distZ1 - distZ2);
            Vector3 dirVect1 = new Vector3(bottomPos2 - bottomPos1);
            Vector3 tcpVect1 = new Vector3(tcpRadius, 0, tcpHeight);
            // Half the spacing of a rod pair, placed sideways (along y) to the arm. checkLinkages
            // uses it as the axis of the ball-joint pair.
            Vector3 jointOffset = new Vector3(0, distJoint / 2, 0);

            // rotate axes to match three equals angles between axes
            for (int i = 0; i < 3; i++)
            {
                linAxisStart[i] = new Vector3(bottomPos1);
                linAxisEnd[i] = new Vector3(bottomPos2);
                linAxisDirection[i] = new Vector3(dirVect1);
                // Normalizing makes a joint value the travel distance from linAxisStart; with the
                // defaults the direction is about (-0.707,0,-0.707).
                Vector3.Normalize(ref linAxisDirection[i]);
                tcpOffsets[i] = new Vector3(tcpVect1);
                jointOffsets[i] = new Vector3(jointOffset);

                // Arms 1 and 2 are arm 0 turned by 120° and 240° about z, and every per-arm vector
                // is turned the same way so the three arms stay congruent.
                linAxisStart[i].RotateZDeg(i * 120);
                linAxisEnd[i].RotateZDeg(i * 120);
                linAxisDirection[i].RotateZDeg(i * 120);
                tcpOffsets[i].RotateZDeg(i * 120);
                jointOffsets[i].RotateZDeg(i * 120);
            }
        }

        /// <summary>
        /// Calculate forward kinematic and set joints
        /// </summary>
        /// <param name="j">joints</param>
        /// <param name="flagCheckJoints">flag to check joint boundaries</param>
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {
            if (flagCheckJoints == true)
            {
                CheckJoints(j);
            }

            // Calculate forward transformation
            // update linear axis current position
            for (int i = 0; i < 3; i++)
            {
                // The carriage position moves along the unit direction. With the default arm 0 and
                // j[0]=100 it is (250,0,600)+100*(-0.707,0,-0.707), about (179.3,0,529.3).
                linAxisCurrent[i] = linAxisStart[i] + j[i] * linAxisDirection[i];
            }

            // ForwardKin writes the full result matrix, so the copied lastPos only seeds p44.
            Matrix44 p44 = new Matrix44(lastPos);
            ForwardKin(j, ref p44);

            if (flagCheckJoints == true)
            {
                // Check velocity / acceleration
                CheckCartVelocity(ref p44);
            }
            // check previously computed linkages between tcp and joints
            // update joint current position
            if (flagCheckJoints == true)
            {
                // Any exception from the checks leaves lastJoints and lastPos unchanged, although
                // linAxisCurrent has already moved.
                checkLinkages(j, p44.GetColumnVector(3));
            }

            // Store joint values
            for (int i = 0; i < nrOfAxis; i++)
            {
                // Only the first nrOfAxis entries are copied, so with three axes lastJoints[3]
                // keeps its earlier value.
                lastJoints[i] = j[i];
            }

            lastPos = new Matrix44(p44);
        }

        /// <summary>
        /// Perform the reverse kinematic calculation and store the result
        /// </summary>
        /// <param name="pos">position for reverse kinematics</param>
        /// <param name="joints">last joint values</param>
        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            // Four slots because InverseKin fills indices 0 to 2 and the fourth-axis code fills
            // index 3; without the fourth axis j[3] stays 0.
            double[] j = new double[4];
            Vector3 posi = new Vector3(pos.GetColumnVector(3));

            // Check velocity / acceleration
            CheckCartVelocity(ref pos);
            // The requested translation is written back after CheckCartVelocity, so only that
            // call's changes to the other columns carry into the inverse solution.
            pos.SetColumnVector(3, posi);

            InverseKin(pos, ref j);

            if (flagFourthAxis == true)
            {
                // calculate J4 indirectly z axis angle of final orientation
                Vector3 x_temp = new Vector3(pos.GetColumnVector(0));
                // J4 comes from the direction of the target x axis in the xy plane, measured with
                // both components negated.
                j[3] = rad2deg * Math.Atan2(-x_temp.y, -x_temp.x);

                // rearrange angle to allow smooth movements after the joint value was negative
                if (j[3] >= 0)
                {
                    // The two remaps below fold the angle. For an x axis of (1,1,0)/√2, Atan2
                    // gives -135, which becomes -(180-135) = -45; for (1,-1,0)/√2 it gives 135,
                    // which becomes 180-135 = 45.
                    j[3] = 180 - j[3];
                }
                if (j[3] < 0)
                {
                    j[3] = -(180 + j[3]);
                }
                if (j[3] >= 180)
                {
                    j[3] -= 180;
                }
                else if (j[3] <= -180)
                {
                    j[3] += 180;
                }
            }

            // Joint velocities are computed from the stored joints before the limit checks, so
            // they are computed even for a target that is then refused.
            ComputeJointVel(lastJoints, j);

            // Check value boundaries for all 3 selected axis
            CheckJoints(j);

            // check linkage if tcp is not reachable
            checkLinkages(j, pos.GetColumnVector(3));

            // The pose and all four joints are committed only when CheckJoints and checkLinkages
            // return without throwing.
            lastPos = new Matrix44(pos);
            lastJoints[0] = j[0];
            lastJoints[1] = j[1];
            lastJoints[2] = j[2];
            lastJoints[3] = j[3];
        }

        /// <summary>
        /// Perform the reverse kinematic calculation for cartesian compensation offsets and store the resulting angles
        /// </summary>
        /// <param name="rs">Robot state including cartesian position and angles</param>
        public override void CartesianCompensation(ref RobotState rs)
        {
            double[] angs = new double[3];
            double[] offsetAngs = new double[3];

            angs[0] = rs.axis[0];
            angs[1] = rs.axis[1];
            angs[2] = rs.axis[2];

            // The deviation is looked up at the uncompensated position and added to it. rs.mat is
            // changed in place for the caller.
            Vector3 posi = rs.mat.GetColumnVector(3);
            Vector3 dev = cartOffset.GetDeviation(rs.mat.GetColumnVector(3));
            rs.mat.SetColumnVector(3, posi + dev);
            // InverseKin writes only rs.axis[0..2], so a fourth-axis value in rs.axis is left as
            // it was. Each ComputeOneJoint call also moves linAxisCurrent.
            InverseKin(rs.mat, ref rs.axis);

            cntLow++;
            // The counter wraps back to 0 once it passes 10, so it cycles through 0 to 10.
            if (cntLow > 10)
            {
                cntLow = 0;
            }
        }

        /// <summary>
        /// Reset the Cartesian Compensation calculator if Cartesian Deviations are set to 0 and the scale factor was > 0
        /// </summary>
        public override void CartesianCompensationReset()
        {
            // Zeroes the scale field of the offset calculator; the ini data loaded into it is
            // kept.
            cartOffset.scale = 0.0;
        }

        /// <summary>
        /// Calculates the 3D intersection of three spheres
        /// </summary>
        /// <param name="sphere1">first sphere vector</param>
        /// <param name="sphere2">second sphere vector</param>
        /// <param name="sphere3">third sphere vector</param>
        /// <param name="radius1">first sphere radius</param>
        /// <param name="radius2">second sphere radius</param>
        /// <param name="radius3">third sphere radius</param>
        /// <returns>3D point if intersection exists. Point (0,0,0) if intersection doesnot exist.</returns>
        private Vector3 Trilateration(Vector3 sphere1, Vector3 sphere2, Vector3 sphere3, float radius1, float radius2, float radius3)
        {
            Vector3 point = new Vector3();
            // Tolerance under which two sphere centers count as being at the same height.
            float dStep = 0.001f;
            float dist12 = (float)Math.Abs(sphere1.z - sphere2.z);
            float dist13 = (float)Math.Abs(sphere1.z - sphere3.z);
            float dist23 = (float)Math.Abs(sphere2.z - sphere3.z);

            // All three centers level makes the z terms cancel in every pairwise difference, so
            // the dedicated solver is used. Otherwise the spheres are reordered so that the third
            // one passed differs in height from the first two, because
            // TrilaterationDifferentZHeight divides by both of those height differences.
            if ((dist12 < dStep) && (dist13 < dStep))
            {
                point = TrilaterationSameZHeight(sphere1, sphere2, sphere3, radius1, radius2, radius3);
            }
            else if (dist13 < dStep)
            {
                // With sphere 1 and sphere 3 level, the order (3,1,2) puts sphere 2 last. Its
                // height differs from both others, since dist12 is not small in this branch.
                point = TrilaterationDifferentZHeight(sphere3, sphere1, sphere2, radius3, radius1, radius2);
            }
            else if (dist23 < dStep)
            {
                // Rotating about z keeps every height, so the case choice still holds, and the
                // -240° rotation after solving maps the point back to the robot frame. The order
                // (2,3,1) puts sphere 1, which differs in height from the other two, last.
                sphere1.RotateZDeg(240);
                sphere2.RotateZDeg(240);
                sphere3.RotateZDeg(240);
                point = TrilaterationDifferentZHeight(sphere2, sphere3, sphere1, radius2, radius3, radius1);
                point.RotateZDeg(-240);
            }
            else
            {
                // Covers the case of only spheres 1 and 2 level as well, since sphere 3 differs in
                // height from both there.
                point = TrilaterationDifferentZHeight(sphere1, sphere2, sphere3, radius1, radius2, radius3);
            }
            return point;
        }

        /// <summary>
        /// Calculates the 3D intersection of three spheres where two of them have same z
        /// height more information at http://www.nttcom.co.jp/technology/tec_rd/details/08.html
        /// </summary>
        /// <param name="sphere1">first sphere vector</param>
        /// <param name="sphere2">second sphere vector</param>
        /// <param name="sphere3">third sphere vector</param>
        /// <param name="radius1">first sphere radius</param>
        /// <param name="radius2">second sphere radius</param>
        /// <param name="radius3">third sphere radius</param>
        /// <returns>3D point if intersection exists. Point (0,0,0) if intersection doesnot exist.</returns>
        private Vector3 TrilaterationSameZHeight(Vector3 sphere1, Vector3 sphere2, Vector3 sphere3, float radius1, float radius2, float radius3)
        {
            Vector3 point = new Vector3();

            // Subtracting the sphere-3 equation from spheres 1 and 2 removes the squared terms
            // and, with equal heights, z too. That leaves k1*x+k2*y=k3 and k4*x+k5*y=k6.
            float k1 = 2 * (sphere3.x - sphere1.x);
            float k2 = 2 * (sphere3.y - sphere1.y);
            float k3 = (radius1 * radius1) - (radius3 * radius3) - (sphere1.x * sphere1.x) - (sphere1.y * sphere1.y) + (sphere3.x * sphere3.x) + (sphere3.y * sphere3.y);
            float k4 = 2 * (sphere3.x - sphere2.x);
            float k5 = 2 * (sphere3.y - sphere2.y);
            float k6 = (radius2 * radius2) - (radius3 * radius3) - (sphere2.x * sphere2.x) - (sphere2.y * sphere2.y) + (sphere3.x * sphere3.x) + (sphere3.y * sphere3.y);

            // Cramer's rule for that 2x2 system; the shared denominator is its determinant and is
            // nonzero only when the three centers are not on one line in xy.
            float p = ((k3 * k5) - (k2 * k6)) / ((k1 * k5) - (k2 * k4));
            float q = ((k1 * k6) - (k3 * k4)) / ((k1 * k5) - (k2 * k4));

            float b = -2 * sphere1.z;
            // With x=p and y=q, sphere 1 becomes (z-z1)² = r1² - (p-x1)² - (q-y1)², written as z²
            // + b*z + c = 0.
            float c = (sphere1.z * sphere1.z) - (radius1 * radius1) + ((p - sphere1.x) * (p - sphere1.x)) + ((q - sphere1.y) * (q - sphere1.y));


            float root = b * b - 4 * c;
            // A negative discriminant means the spheres have no common point, so no pose exists
            // for these carriage positions.
            if (root < 0)
            {
                throw new Exception("Trilateration Error");
            }

            float z1 = (-b + (float)Math.Sqrt(root)) / 2f;
            float z2 = (-b - (float)Math.Sqrt(root)) / 2f;

            point.x = p;
            point.y = q;
            // Of the two mirror solutions the lower one is taken, which is the platform hanging
            // below the carriages.
            point.z = Math.Min(z1, z2);

            return point;
        }

        /// <summary>
        /// Calculates the 3D intersection of two spheres.
        /// more information at http://www.nttcom.co.jp/technology/tec_rd/details/08.html
        /// </summary>
        /// <param name="sphere1">first sphere vector</param>
        /// <param name="sphere2">second sphere vector</param>
        /// <param name="sphere3">third sphere vector</param>
        /// <param name="radius1">first sphere radius</param>
        /// <param name="radius2">second sphere radius</param>
        /// <param name="radius3">third sphere radius</param>
        /// <returns>3D point if intersection exists. Point (0,0,0) if intersection doesnot exist.</returns>
        private Vector3 TrilaterationDifferentZHeight(Vector3 sphere1, Vector3 sphere2, Vector3 sphere3, float radius1, float radius2, float radius3)
        {
            Vector3 point = new Vector3();

            float a, b; // general equation (ax^2+by^2+z^2+cx*y+dx*z+ey*z+fx+gy+hz+c=0)
            float c = 0.0f;

            // Subtracting the sphere-3 equation gives the planes k1*x+k2*y+k3*z=k7 (from sphere 1)
            // and k4*x+k5*y+k6*z=k8 (from sphere 2).
            float k1 = (2 * sphere3.x - 2 * sphere1.x);
            float k2 = 2 * (sphere3.y - sphere1.y);
            float k3 = 2 * (sphere3.z - sphere1.z);
            // A zero height difference would make the division below impossible, so the all-zero
            // point is returned instead. Trilateration's reordering keeps this from happening
            // through that path.
            if (k3 == 0.0f)
            {
                return point;
            }

            float k4 = 2 * (sphere3.x - sphere2.x);
            float k5 = 2 * (sphere3.y - sphere2.y);
            float k6 = 2 * (sphere3.z - sphere2.z);
            if (k6 == 0.0f)
            {
                return point;
            }

            float k7 = (radius1 * radius1) - (radius3 * radius3) - (sphere1.x * sphere1.x) - (sphere1.y * sphere1.y) - (sphere1.z * sphere1.z) + (sphere3.x * sphere3.x) + (sphere3.y * sphere3.y) + (sphere3.z * sphere3.z);
            float k8 = (radius2 * radius2) - (radius3 * radius3) - (sphere2.x * sphere2.x) - (sphere2.y * sphere2.y) - (sphere2.z * sphere2.z) + (sphere3.x * sphere3.x) + (sphere3.y * sphere3.y) + (sphere3.z * sphere3.z);

            // Solving each plane for z and setting them equal gives bing*x + y*y_coeff = -z; the
            // locals y and z are these coefficients, not coordinates.
            float bing = (k1 / k3) - (k4 / k6);
            if (bing == 0.0f)
            {
                throw new Exception("Trilateration Error");
            }

            float y = (k2 / k3) - (k5 / k6);
            float z = (k8 / k6) - (k7 / k3);
            // That leaves x = k9*y + k10, and putting this into the sphere-2 plane gives z = k11*y
            // + k12, so every coordinate is linear in y.
            float k9 = -y / bing;
            float k10 = -z / bing;
            float k11 = (-k4 * k9 - k5) / k6;
            float k12 = (k8 - k4 * k10) / k6;

            a = k9 * k9 + 1 + k11 * k11;
            if (a == 0.0f)
            {
                throw new Exception("Trilateration Error");
            }

            // Putting x and z in terms of y into sphere 1 gives a*y² + b*y + c = 0; a is at least
            // 1, so its zero test cannot fire for finite values.
            b = 2 * k9 * (k10 - sphere1.x) - 2 * sphere1.y + 2 * k11 * (k12 - sphere1.z);
            c = k10 * (k10 - 2 * sphere1.x) + k12 * (k12 - 2 * sphere1.z) + sphere1.x * sphere1.x + sphere1.y * sphere1.y + sphere1.z * sphere1.z - radius1 * radius1;

            float root = b * b - 4 * a * c;
            if (root < 0)
            {
                throw new Exception("Trilateration Error");
            }

            float y1 = (float)((-b + Math.Sqrt(root)) / (2 * a));
            float y2 = (float)((-b - Math.Sqrt(root)) / (2 * a));
            float x1 = (float)(k9 * y1 + k10);
            float x2 = (float)(k9 * y2 + k10);
            float z1 = (float)(k11 * y1 + k12);
            float z2 = (float)(k11 * y2 + k12);

            // As in the same-height case, the lower of the two intersections is the platform
            // position.
            if (z1 <= z2)
            {
                point.x = x1;
                point.y = y1;
                point.z = z1;
            }
            else
            {
                point.x = x2;
                point.y = y2;
                point.z = z2;
            }
            return point;
        }

        /// <summary>
        /// Delta robot forward kinematic
        /// </summary>
        /// <param name="joints">Consecutive Joint angle</param>
        /// <param name="result">New Position Matrix</param>
        private void ForwardKin(double[] joints, ref Matrix44 result)
        {
            // Each rod joins its carriage to the platform point tcp+tcpOffsets[i], so the platform
            // center lies on a sphere of radius lengthJoint around the carriage minus that offset.
            Vector3 center1 = linAxisCurrent[0] - tcpOffsets[0];
            Vector3 center2 = linAxisCurrent[1] - tcpOffsets[1];
            Vector3 center3 = linAxisCurrent[2] - tcpOffsets[2];
            Vector3 tcp = new Vector3();

            tcp = Trilateration(center1, center2, center3, lengthJoint, lengthJoint, lengthJoint);
            // Fixed orientation with y and z flipped, so the tool z axis points down, and the
            // trilateration result as the translation.
            Matrix44 pm = new Matrix44(new Vector3(1, 0, 0),
                            new Vector3(0, -1, 0),
                            new Vector3(0, 0, -1),
                            tcp);

            if (flagFourthAxis)
            {
                Matrix44 r4 = new Matrix44();
                // The z rotation by joints[3] degrees is multiplied on the left, so it acts in
                // base coordinates on the whole pose.
                r4.SetRotationDeg("z", joints[3]);
                // rotate tcp 
                pm = r4 * pm;
            }
            // The tool transform comes last, which InverseKin reverses with tool.matInv.
            pm = tool.mat * pm;
            result = pm;
        }

        /// <summary>
        /// computes delta robot fitness for a given position and orientation
        /// </summary>
        /// <param name="joints">joint values</param>
        /// <param name="pos">desired TCP position</param>
        /// <returns>fitness value</returns>
        private double Fitness(double[] joints, Vector3 pos)
        {
            // Root of the summed squared errors between each rod's current length (carriage to
            // attachment point) and lengthJoint. It is 0 exactly when pos fits the carriages
            // stored in linAxisCurrent.
            Vector3[] tcpPos = new Vector3[3];
            double[] currentLen = new double[3];
            double fit = 0;

            for (int i = 0; i < 3; i++)
            {
                tcpPos[i] = new Vector3(pos + tcpOffsets[i]);
                currentLen[i] = Vector3.Magnitude(tcpPos[i] - linAxisCurrent[i]);

                fit += Math.Pow(currentLen[i] - lengthJoint, 2);
            }
            fit = Math.Sqrt(fit);

            return fit;
        }

        /// <summary>
        /// calculates the inverse kinematics for a delta robot in linear configuration
        /// </summary>
        /// <param name="pos">new position as matrix 4x4</param>
        /// <param name="joints">returns the resulting joint angles in rad for each axis depending on the brand trafo</param>
        private void InverseKin(Matrix44 pos, ref double[] joints)
        {
            // The tool transform is removed first, so the per-axis solution works on the platform
            // center that ForwardKin trilaterates.
            Matrix44 p44 = new Matrix44();
            Vector3 tcpPos = new Vector3();

            // deconstruct tcp position from new TCP and tool length information
            p44 = tool.matInv * pos;
            tcpPos = new Vector3(p44.GetColumnVector(3));

            // The three arms are solved independently; index 3 is left for the caller to set.
            joints[0] = ComputeOneJoint(0, tcpPos);
            joints[1] = ComputeOneJoint(1, tcpPos);
            joints[2] = ComputeOneJoint(2, tcpPos);
        }

        /// <summary>
        /// calculates the linear axis position + difference to diagonal arm position
        /// </summary>
        /// <param name="i">Numer of actual axis</param>
        /// <param name="tp">TCP position</param>
        private double ComputeOneJoint(int i, Vector3 tp)
        {
            float s_i = 0;
            Vector3 tcpPos = new Vector3(tp);
            tcpPos = tcpPos + tcpOffsets[i];
            float currentLen = lengthJoint;
            float reach = 0;
            float dmin = 0;
            // Triangle of the axis end E, the attachment point T and the carriage C: path is E to
            // T, and the sought side EC runs from E toward the start.
            Vector3 path = tcpPos - linAxisEnd[i];
            Vector3 linDirVectInv = linAxisStart[i] - linAxisEnd[i];
            Vector3 nJoint = new Vector3(path);
            Vector3.Normalize(ref nJoint);
            Vector3 nDir = new Vector3(linDirVectInv);
            Vector3.Normalize(ref nDir);
            reach = Vector3.Magnitude(path);

            // A point farther than the rod length from E is rejected here, which also keeps the
            // Asin argument below within [-1,1] at the reported error code 22.
            if (reach > lengthJoint)
            {
                string message = "Out of Reach J" + (i + 1).ToString();
                ComCentral.Instance.SetKinematicError(message, 22);
                throw new Exception("Kinematic error: Out of Reach!");
            }

            double alpha = Vector3.Dot(nJoint, nDir);
            double theta1 = Math.Acos(alpha);
            // Law of sines: sin(theta2)/reach = sin(theta1)/L gives the angle at the carriage, and
            // Asin returns the acute solution. Example: theta1 = 90°, reach = 200, L = 400 gives
            // theta2 = 30° and theta3 = 60°.
            double theta2 = Math.Asin(Math.Sin(theta1) * 1 / currentLen * (reach));
            double theta3 = Math.PI - theta2 - theta1;
            double cos = Math.Cos(theta3);

            // Law of cosines for EC: in the example, 400²+200²-2*400*200*0.5 = 120000, so dmin is
            // about 346.4, the same as sqrt(400²-200²).
            dmin = currentLen * currentLen + reach * reach - 2 * currentLen * reach * (float)cos;

            if (dmin > 0)
            {
                dmin = (float)Math.Sqrt(dmin);
            }
            else
            {
                string message = "Out of Reach J" + (i + 1).ToString();
                ComCentral.Instance.SetKinematicError(message, 22);
                throw new Exception("Kinematic error: Out of Reach!");
            }

            // EC is measured from the end, so the joint value, which counts from the start, is the
            // axis length minus dmin; with the defaults that length is about 282.8.
            s_i = Vector3.Magnitude(linDirVectInv) - dmin;
            // Side effect: the carriage position is updated here so Fitness and later checks see
            // the new solution.
            linAxisCurrent[i] = linAxisStart[i] + s_i * linAxisDirection[i];

            return s_i;
        }

        /// <summary>
        /// check for linkage angles, if they exceed then a exception is thrown and an error messagebox is shown!
        /// </summary>
        /// <param name="joints">actual joint angles</param>
        /// <param name="pos">position of the robot</param>
        private void checkLinkages(double[] joints, Vector3 pos)
        {
            double[] linkAngle = new double[3];

            for (int i = 0; i < 3; i++)
            {
                // current ball joint position
                linAxisCurrent[i] = linAxisStart[i] + joints[i] * linAxisDirection[i];

                // check ball joint angle to exclude rotations above 90\deg
                Vector3 armDir = new Vector3(linAxisCurrent[i] - pos - tcpOffsets[i]);
                Vector3.Normalize(ref armDir);
                Vector3 jointDir = new Vector3(jointOffsets[i]);
                Vector3.Normalize(ref jointDir);

                // The angle between the rod (from attachment point to carriage) and the sideways
                // joint-pair axis, less 90, is the rod's tilt out of the perpendicular. For
                // example, 115° gives 25, within the default limit of 30.
                linkAngle[i] = rad2deg * Math.Acos(Vector3.Cos(armDir, jointDir));
                linkAngle[i] -= 90;

                if (Math.Abs(linkAngle[i]) > linkageLimit)
                {
                    // show error and stop action
                    string message = "Linkage Limit J" + (i + 1).ToString();
                    // Error code 23 marks a linkage violation, unlike code 22 for out of reach.
                    // The exception stops SetJoints and SetPosition before they commit anything.
                    ComCentral.Instance.SetKinematicError(message, 23);
                    throw new Exception("Kinematic error: Ball joints in linkage limited!");
                }
            }
        }

        /// <summary>
        /// Returns the joint type for a specific joint
        /// </summary>
        /// <param name="joint">joints (0-5 brand, 6-8 extended)</param>
        /// <returns></returns>
        public override JointType GetJointType(int joint)
        {
            // Valid indices are 0..8. Brand indices 0..5 must also be below nrOfAxis, while 6..8
            // are always accepted. Every joint is reported as linear except the rotary fourth axis.
            if (joint < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (joint >= 9)
            {
                throw new ArgumentOutOfRangeException();
            }
            // With three axes, index 3 is rejected here, so Angular is only returned when the
            // fourth axis is configured.
            if (joint < 6 && joint >= nrOfAxis)
            {
                throw new ArgumentException();
            }
            if (joint == 3)
            {
                return JointType.Angular;
            }

            return JointType.Linear;
        }

        // Logger
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
