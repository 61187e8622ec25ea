/*
 * Models a planar two-axis robot whose tool point lies where two circles of radius lengthJoint,
 * centred on two carriages that slide along straight rails in the XZ plane, meet. Init reads rail
 * geometry, limits and motion parameters from an XML file. PrepareKinematic turns them into rail
 * start, end and unit direction vectors, and SetJoints places the carriages and solves the forward
 * pose. SetPosition runs the inverse path: it undoes the tool and tip offsets, then intersects an
 * arm circle with each rail line to get the two carriage distances. Both directions share the rail
 * arrays and the carriage positions in linAxisCurrent, and lastPos and lastJoints change only
 * after the checks pass.
 */
using DravaLix;
using DataTypes;
using Kinematic.Error;
using log4net;
using System;
using System.Xml;
using static DataTypes.Matrix44;

namespace Kinematic
{
    public class RobotKinematicDelta2Linear : RobotKinematic
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Geometry defaults stay in force when the XML file has no Kinematic element or fails
        /// before reaching it. The rail values set endpoints relative to mountZ, and lengthJoint is
        /// the circle radius used in both kinematic directions. tcpLeft and tcpHeight shift the tip
        /// in ForwardKin and are taken back out in InverseKin.
        /// </summary>
        private float mountZ = 760.0f;
        private float posLUX = 100.0f;
        private float posLUZ = 200.0f;
        private float posLDX = 250.0f;
        private float posLDZ = 50.0f;
        private float posRUX = 100.0f;
        private float posRUZ = 200.0f;
        private float posRDX = 250.0f;
        private float posRDZ = 50.0f;
        private float distStab = 30.0f;
        private float lengthJoint = 400.0f;
        private float tcpLeft = 10.0f;
        private float tcpRight = 10.0f;
        private float tcpHeight = 20.0f;
        private float connectorDepth = 10.0f;
        /// <summary>
        /// Index 0 is the rail on the negative X side and index 1 the mirrored rail on the positive
        /// X side. linAxisDirection holds unit vectors from start to end. linAxisCurrent is written
        /// by SetJoints and read by ForwardKin, so ForwardKin reflects only joints already passed
        /// through SetJoints.
        /// </summary>
        private readonly Vector3[] linAxisStart = new Vector3[2];
        private readonly Vector3[] linAxisEnd = new Vector3[2];
        private readonly Vector3[] linAxisDirection = new Vector3[2];
        private readonly Vector3[] linAxisCurrent = new Vector3[2];
        private readonly Vector3[] tcpOffsets = new Vector3[3];
        private readonly Vector3[] jointOffsets = new Vector3[3];

        /// <summary>
        /// Declares two robot axes and gives all nine joint slots, including the external slots 6
        /// to 8, the same velocity and acceleration defaults; Init may replace them from the XML
        /// file.
        /// </summary>
        public RobotKinematicDelta2Linear() : base()
        {
            nrOfRobotAxis = 2;
            for (int i = 0; i < 9; i++)
            {
                jointMaxVelocities[i] = 100.0;
                jointAccelerations[i] = 100.0;
                jointAccelerationIncs[i] = 100.0;
            }
            cartAcceleration = 1000.0;
            cartAccelerationInc = 2000.0;
        }

        ~RobotKinematicDelta2Linear()
        {

        }

        /// <summary>
        /// Reading the file, building the rail vectors and placing the carriages must run in this
        /// order: PrepareKinematic needs the parsed geometry, and the closing SetJoints call needs
        /// the prepared rails.
        /// </summary>
        public override void Init(string name, string type, string path, int velocitySetting)
        {
            base.Init(name, type, path, velocitySetting);

            // ini_category holds the name of the last element reached, so the error message can
            // name the section whose parsing failed; it stays "not started" if the file cannot be
            // opened.
            String ini_category = "not started";
            double[] tmpJoints = new double[9];
            string robot_name = "";

            // Start pose with the X and Z axes flipped and the tip 300 along Z; the SetJoints call
            // at the end of Init replaces it with the forward pose of all-zero joints.
            lastPos[0, 0] = -1.0f; lastPos[1, 1] = 1.0f; lastPos[2, 2] = -1.0f;
            lastPos[0, 3] = 0.0f; lastPos[1, 3] = 0.0f; lastPos[2, 3] = 300.0f;

            try
            {
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            ini_category = reader.Name;
                            switch (reader.Name)
                            {
                                case "INFO":
                                    robot_name = reader.GetAttribute("NAME");
                                    break;
                                case "Kinematic":
                                    // Every attribute here is required: a missing one makes
                                    // GetAttribute return null and float.Parse throw, which lands
                                    // in the catch block with the fields read so far already
                                    // overwritten. InvariantCulture keeps the dot as the decimal
                                    // separator whatever the system locale.
                                    mountZ = float.Parse(reader.GetAttribute("mountZ"), System.Globalization.CultureInfo.InvariantCulture);
                                    posLUX = float.Parse(reader.GetAttribute("railLUX"), System.Globalization.CultureInfo.InvariantCulture);
                                    posLUZ = float.Parse(reader.GetAttribute("railLUZ"), System.Globalization.CultureInfo.InvariantCulture);
                                    posLDX = float.Parse(reader.GetAttribute("railLDX"), System.Globalization.CultureInfo.InvariantCulture);
                                    posLDZ = float.Parse(reader.GetAttribute("railLDZ"), System.Globalization.CultureInfo.InvariantCulture);
                                    posRUX = float.Parse(reader.GetAttribute("railRUX"), System.Globalization.CultureInfo.InvariantCulture);
                                    posRUZ = float.Parse(reader.GetAttribute("railRUZ"), System.Globalization.CultureInfo.InvariantCulture);
                                    posRDX = float.Parse(reader.GetAttribute("railRDX"), System.Globalization.CultureInfo.InvariantCulture);
                                    posRDZ = float.Parse(reader.GetAttribute("railRDZ"), System.Globalization.CultureInfo.InvariantCulture);
                                    lengthJoint = float.Parse(reader.GetAttribute("lengthJoint"), System.Globalization.CultureInfo.InvariantCulture);
                                    distStab = float.Parse(reader.GetAttribute("distStab"), System.Globalization.CultureInfo.InvariantCulture);
                                    connectorDepth = float.Parse(reader.GetAttribute("connDepth"), System.Globalization.CultureInfo.InvariantCulture);
                                    tcpLeft = float.Parse(reader.GetAttribute("tcpLeft"), System.Globalization.CultureInfo.InvariantCulture);
                                    tcpRight = float.Parse(reader.GetAttribute("tcpRight"), System.Globalization.CultureInfo.InvariantCulture);
                                    tcpHeight = float.Parse(reader.GetAttribute("tcpHeight"), System.Globalization.CultureInfo.InvariantCulture);
                                    break;
                                // Only the first two axes get software limits; the row is the
                                // axis, column 0 the minimum and column 1 the maximum.
                                case "SoftwareMinMax":
                                    minMaxValues[0, 0] = float.Parse(reader.GetAttribute("A1Min"), System.Globalization.CultureInfo.InvariantCulture);
                                    minMaxValues[0, 1] = float.Parse(reader.GetAttribute("A1Max"), System.Globalization.CultureInfo.InvariantCulture);
                                    minMaxValues[1, 0] = float.Parse(reader.GetAttribute("A2Min"), System.Globalization.CultureInfo.InvariantCulture);
                                    minMaxValues[1, 1] = float.Parse(reader.GetAttribute("A2Max"), System.Globalization.CultureInfo.InvariantCulture);
                                    break;
                                default:
                                    // Motion parameter elements are matched by name prefix, so any
                                    // element whose name begins with one of these words goes to
                                    // the matching parser; ManufacturerJointConfig alone needs the
                                    // exact name.
                                    if (reader.Name.StartsWith("JointVelocities"))
                                        ParseJointVelocities(reader);
                                    else  if (reader.Name.StartsWith("JointAccelerations"))
                                        ParseJointAccelerations(reader);
                                    else if (reader.Name.StartsWith("JointAccelerationIncs"))
                                        ParseJointAccelerationIncs(reader);
                                    else if (reader.Name.StartsWith("CartVelocities"))
                                        ParseCartVelocities(reader);
                                    else if (reader.Name.StartsWith("CartAccelerations"))
                                        ParseCartAccelerations(reader);
                                    else if (reader.Name == "ManufacturerJointConfig")
                                    {
                                        brandTrafoZOffset = float.Parse(reader.GetAttribute("zOffset"), System.Globalization.CultureInfo.InvariantCulture);
                                        brandTrafoJointDirections[0] = float.Parse(reader.GetAttribute("A1Dir"), System.Globalization.CultureInfo.InvariantCulture);
                                        brandTrafoJointDirections[1] = float.Parse(reader.GetAttribute("A2Dir"), System.Globalization.CultureInfo.InvariantCulture);
                                        brandTrafoJointOffsets[0] = float.Parse(reader.GetAttribute("A1Offset"), System.Globalization.CultureInfo.InvariantCulture);
                                        brandTrafoJointOffsets[1] = float.Parse(reader.GetAttribute("A2Offset"), System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    break;
                            }
                        }
                    }
                    reader.Close();
                    log.InfoFormat("Robot ini file for {0} read", robot_name);
                }
            }
            catch (Exception ex)
            {
                // On any failure the dialog names the section held in ini_category, and lastPos
                // falls back to a fresh matrix moved to Z 300. Geometry fields keep whatever was
                // parsed before the failure, with their defaults for the rest.
                string errorText = DravaLix.App.LoadString("RobotKinematic_ErrorInIniFileLong", ini_category);
                log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})", ini_category, ex.Message);
                DataTypes.ComCentral.ShowErrorMessage(errorText, DravaLix.App.LoadString("RobotKinematic_ErrorInIniFile"));
                lastPos = new Matrix44();
                lastPos[0, 3] = 0.0f; lastPos[1, 3] = 0.0f; lastPos[2, 3] = 300.0f;
            }

            PrepareKinematic();

            // All-zero joints without checks put both carriages at their rail starts and derive
            // lastPos and lastJoints from forward kinematics, so the robot starts from a pose that
            // matches its joints.
            SetJoints(tmpJoints, false);
        }

        private void PrepareKinematic()
        {
            // Rail endpoints lie at mountZ minus the configured heights, with the left rail
            // mirrored to negative X. With the defaults the left rail runs from (-100, 0, 560) to
            // (-250, 0, 710), giving the direction (-0.707, 0, 0.707), and the right rail runs
            // from (100, 0, 560) to (250, 0, 710).
            linAxisStart[0] = new Vector3(-posLUX, 0.0f,  mountZ - posLUZ);
            linAxisEnd[0] = new Vector3(-posLDX, 0.0f,  mountZ - posLDZ);
            linAxisDirection[0] = new Vector3(linAxisEnd[0] - linAxisStart[0]);
            linAxisDirection[0].Normalize();
            // A carriage at its rail start corresponds to a joint value of 0.
            linAxisCurrent[0] = linAxisStart[0];

            linAxisStart[1] = new Vector3(posRUX, 0.0f, mountZ - posRUZ);
            linAxisEnd[1] = new Vector3(posRDX, 0.0f, mountZ - posRDZ);
            linAxisDirection[1] = new Vector3(linAxisEnd[1] - linAxisStart[1]);
            linAxisDirection[1].Normalize();
            linAxisCurrent[1] = linAxisStart[1];

            jointOffsets[0] = new Vector3(0.0f, connectorDepth, 0.0f);
            tcpOffsets[0] = new Vector3(-tcpLeft, connectorDepth, 0.0f);

            jointOffsets[1] = new Vector3(45.0f, connectorDepth, 0.0f);
            tcpOffsets[1] = new Vector3(tcpRight, connectorDepth, 0.0f);

            jointOffsets[2] = new Vector3(0.0f, 0.0f, 0.0f);
            tcpOffsets[2] = new Vector3(-tcpLeft, 0.0f, 0.0f);
        }

        /// <summary>
        /// With flagCheckJoints false, as Init passes it, both the joint check and the Cartesian
        /// velocity check are skipped.
        /// </summary>
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {
            if (flagCheckJoints)
            {
                CheckJoints(j, false);
            }

            for (int i = 0; i < 2; i++)
            {
                // The carriage sits at start plus j times the unit direction, so joints 0 and 1
                // are signed distances along each rail; j[0] = 100 on the default left rail gives
                // (-170.7, 0, 630.7). The carriages move before ForwardKin runs, so if it throws
                // OutOfReachException, linAxisCurrent holds the new positions while lastPos and
                // lastJoints keep the old ones.
                linAxisCurrent[i] = linAxisStart[i] + (float)j[i] * linAxisDirection[i];
            }

            // result starts as a copy of lastPos, but ForwardKin overwrites it entirely.
            Matrix44 result = new Matrix44(lastPos);
            ForwardKin(j, ref result);

            // Y is forced to zero whatever the tool matrix leaves there, because motion is
            // confined to XZ and SetPosition rejects any pose with a nonzero Y.
            result[1, 3] = 0.0f;

            // The velocity check runs before lastPos is replaced, so it receives the new pose
            // while lastPos still holds the previous one.
            if (flagCheckJoints)
            {
                CheckCartVelocity(result, false);
            }

            // Copies the robot joints up to MaxAxisIndex plus the three external slots 6 to 8.
            for (int i = 0; i < MaxAxisIndex; i++)
                lastJoints[i] = j[i];
            lastJoints[6] = j[6];
            lastJoints[7] = j[7];
            lastJoints[8] = j[8];

            lastPos = new Matrix44(result);
        }

        /// <summary>
        /// The Y check throws even when noException is true. The remaining checks run in a fixed
        /// order: virtual box, Cartesian velocity, inverse kinematics, then joints. Any failing
        /// check leaves the method before lastPos or lastJoints change, so a rejected target keeps
        /// the previous state.
        /// </summary>
        public override bool SetPosition(Matrix44 pos, double[] joints, bool noException)
        {
            if (pos[1,3] != 0.0f)
            {
                throw new Exception("Kinematics Error Delta2: Y motion is not allowed");
            }

            double[] jnt = new double[9];
            Matrix44 parallelPos = new Matrix44(pos);
            parallelPos[1,3] = 0.0f;

            if (!CheckVirtualBox(pos.GetColumnVector(3), lastPos.GetColumnVector(3), noException))
            {
                return false;
            }

            if (!CheckCartVelocity(parallelPos, noException))
            {
                return false;
            }

            if (!InverseKin(parallelPos, ref jnt, noException))
            {
                return false;
            }

            // External slots 6 to 8 are not solved here; they are taken from the caller's joints.
            jnt[6] = joints[6];
            jnt[7] = joints[7];
            jnt[8] = joints[8];

            // ComputeJointVel receives the last committed joints together with the new solution,
            // so lastJoints must not be updated before this call.
            ComputeJointVel(lastJoints, jnt);

            if (!CheckJoints(jnt, noException))
            {
                return false;
            }

            // State is committed only here. Indices 2 and 3 receive the zeros left in jnt, since
            // InverseKin fills only 0 and 1, and indices 4 and 5 are untouched.
            lastPos = new Matrix44(pos);
            lastJoints[0] = jnt[0];
            lastJoints[1] = jnt[1];
            lastJoints[2] = jnt[2];
            lastJoints[3] = jnt[3];
            lastJoints[6] = jnt[6];
            lastJoints[7] = jnt[7];
            lastJoints[8] = jnt[8];

            return true;
        }

        /// <summary>
        /// The joints argument is not read, because SetJoints has already moved linAxisCurrent; the
        /// tool point is taken from the two carriage circles in the XZ plane.
        /// </summary>
        private void ForwardKin(double[] joints, ref Matrix44 result)
        {
            Vector3 tmpCenter1 = new Vector3(linAxisCurrent[0]);
            Vector3 tmpCenter2 = new Vector3(linAxisCurrent[1]);
            float radius1 = lengthJoint;
            float radius2 = lengthJoint;
            Vector3 intsec1 = new Vector3();
            Vector3 intsec2 = new Vector3();
            // A zero count means the carriages are more than two arm lengths apart or sit on the
            // same spot, so the pose is unreachable; this throws whatever check flag the caller
            // passed.
            if (FindCircleCircleIntersections(tmpCenter1, radius1, tmpCenter2, radius2, out intsec1, out intsec2) == 0)
            {
                throw new OutOfReachException();
            }

            Vector3 pos3 = new Vector3();
            // Of the two intersections, the one with the smaller Z is kept. With both joints at 0
            // and the defaults, the carriages sit at (-100, 0, 560) and (100, 0, 560), the
            // intersections are (0, 0, 172.7) and (0, 0, 947.3), and (0, 0, 172.7) is chosen.
            if (intsec1.z < intsec2.z)
            {
                pos3 = new Vector3(intsec1);
            }
            else
            {
                pos3 = new Vector3(intsec2);
            }

            Matrix44 tip;
            // The tip frame keeps X and flips Y and Z, so its Z axis points down.
            tip = new Matrix44(new Vector3(1.0f, 0.0f, 0.0f), new Vector3(0.0f, -1.0f, 0.0f), new Vector3(0.0f, 0.0f, -1.0f), pos3);

            //Lot punktuell
            tip[0, 3] += tcpLeft;
            // In the example above the shifts give (10, 0, 152.7) before tool.mat is multiplied in
            // from the left; InverseKin reverses both steps.
            tip[2, 3] -= tcpHeight;

            tip = tool.mat * tip;
            result = new Matrix44(tip);
        }

        /// <summary>
        /// Works only on X and Z: the inputs' Y is ignored and the results get Y = 0. Returns 0
        /// with NaN outputs when the circles are apart, nested or identical, 1 when they touch from
        /// outside (exact equality only), and otherwise 2.
        /// </summary>
        private int FindCircleCircleIntersections(Vector3 c0, float r0, Vector3 c1, float r1, out Vector3 intersec1, out Vector3 intersec2)
        {
            float xDistance = c0.x - c1.x;
            float zDistance = c0.z - c1.z;
            double distance = Math.Sqrt((xDistance * xDistance) + (zDistance * zDistance));
            if (distance > r0 + r1)
            {
                intersec1 = new Vector3(float.NaN, float.NaN, float.NaN);
                intersec2 = new Vector3(float.NaN, float.NaN, float.NaN);
                return 0;
            }

            if (distance < Math.Abs(r0 - r1))
            {
                intersec1 = new Vector3(float.NaN, float.NaN, float.NaN);
                intersec2 = new Vector3(float.NaN, float.NaN, float.NaN);
                return 0;
            }
            // With equal radii, as ForwardKin passes, coincident carriages reach this branch,
            // because the previous test compares against zero.
            if ((distance == 0.0) && (r0 == r1))
            {
                intersec1 = new Vector3(float.NaN, float.NaN, float.NaN);
                intersec2 = new Vector3(float.NaN, float.NaN, float.NaN);
                return 0;
            }

            // a is the distance from c0 to the midpoint of the common chord along the centre line,
            // h is half the chord length, and (x2, y2) is that midpoint, with y2 holding a Z
            // value. The results lie h away on either side, perpendicular to the centre line. For
            // centres (-100, 560) and (100, 560) with radius 400: distance 200, a 100, h 387.3,
            // midpoint (0, 560).
            double a = ((r0 * r0) - (r1 * r1) + (distance * distance)) / (2 * distance);
            double h = Math.Sqrt((r0 * r0) - (a * a));
            double x2 = c0.x + (a * (c1.x - c0.x)) / distance;
            double y2 = c0.z + (a * (c1.z - c0.z)) / distance;
            intersec1 = new Vector3((float)(x2 + (h * (c1.z - c0.z)) / distance), 0.0f, (float)(y2 - (h * (c1.x - c0.x)) / distance));
            intersec2 = new Vector3((float)(x2 - (h * (c1.z - c0.z)) / distance), 0.0f, (float)(y2 + (h * (c1.x - c0.x)) / distance));

            // For touching circles h is zero, so both results are the same point.
            if (distance == (r0 + r1))
                return 1;

            return 2;
        }

        /// <summary>
        /// Reverses ForwardKin: tool.matInv removes the tool matrix, the tcpLeft and tcpHeight
        /// shifts are undone, and for each rail a circle of radius lengthJoint around that point is
        /// intersected with the rail line. Only joints 0 and 1 are written.
        /// </summary>
        private bool InverseKin(Matrix44 pos, ref double[] joints, bool noException)
        {
            //Tip shifting
            Vector3 pPoint = new Vector3((tool.matInv * pos).GetColumnVector(3));
            pPoint.x -= tcpLeft;
            pPoint.z += tcpHeight;

            float radius1 = lengthJoint;
            float radius2 = lengthJoint;
            Vector3 intsec;
            Vector3 steering_point;
            float lEnd0;
            // The rail is treated as an infinite line through its start and end, so the result may
            // lie beyond either end. Of the two roots, the second out value is used: the one with
            // the smaller line parameter, lying further back against the rail direction.
            if (FindLineCircleIntersections(pPoint, radius1, linAxisStart[0], linAxisEnd[0], out steering_point, out intsec) == 0)
            {
                if (noException)
                    return false;
                else
                    throw new OutOfReachException();
            }
            else
            {
                // The distance from the rail start becomes the joint value. It is negative when
                // the point lies behind the start along the rail direction, so it matches
                // SetJoints, where start + j * direction gives the carriage position.
                lEnd0 = (intsec - linAxisStart[0]).Magnitude();
                if (Vector3.Dot(intsec - linAxisStart[0], linAxisDirection[0]) < 0.0f) lEnd0 *= -1.0f;
            }

            float lEnd1;
            if (FindLineCircleIntersections(pPoint, radius2, linAxisStart[1], linAxisEnd[1], out steering_point, out intsec) == 0)
            {
                if (noException)
                    return false;
                else
                    throw new OutOfReachException();
            }
            else
            {
                lEnd1 = (intsec - linAxisStart[1]).Magnitude();
                if (Vector3.Dot(intsec - linAxisStart[1], linAxisDirection[1]) < 0.0f) lEnd1 *= -1.0f;
            }

            joints[0] = lEnd0;
            joints[1] = lEnd1;
            return true;
        }

        /// <summary>
        /// Solves |p1 + t(p2 - p1) - center| = radius in XZ as the quadratic a t² + b t + c = 0,
        /// with t = 0 at p1 and t = 1 at p2. Returns 0 with NaN points when p1 and p2 nearly
        /// coincide or the line misses the circle. A tangent returns 1 with the second point NaN;
        /// otherwise it returns 2, with intsec1 from the larger t and intsec2 from the smaller.
        /// </summary>
        private int FindLineCircleIntersections(Vector3 center, float radius, Vector3 p1, Vector3 p2, out Vector3 intsec1, out Vector3 intsec2)
        {
            float dx = p2.x - p1.x;
            float dz = p2.z - p1.z;
            float a = dx * dx + dz * dz;
            float b = 2 * (dx * (p1.x - center.x) + dz * (p1.z - center.z));
            float c = (p1.x - center.x) * (p1.x - center.x) + (p1.z - center.z) * (p1.z - center.z) - radius * radius;
            float det = b * b - 4 * a * c;

            // The threshold on a keeps the later division by 2a away from a near-zero rail length.
            if ((a <= 0.0000001) || (det < 0.0))
            {
                intsec1 = new Vector3(float.NaN, float.NaN, float.NaN);
                intsec2 = new Vector3(float.NaN, float.NaN, float.NaN);
                return 0;
            }

            float t;
            // Only an exact zero discriminant counts as tangent; any positive value yields two
            // points, however close.
            if (det == 0.0)
            {
                t = -b / (2.0f * a);
                intsec1 = new Vector3(p1.x + t * dx, 0.0f, p1.z + t * dz);
                intsec2 = new Vector3(float.NaN, float.NaN, float.NaN);
                return 1;
            }

            t = (float)((-b + Math.Sqrt(det)) / (2.0f * a));
            intsec1 = new Vector3(p1.x + t * dx, 0.0f, p1.z + t * dz);
            t = (float)((-b - Math.Sqrt(det)) / (2.0f * a));
            intsec2 = new Vector3(p1.x + t * dx, 0.0f, p1.z + t * dz);
            return 2;
        }

       

        /// <summary>
        /// Get the joint type
        /// </summary>
        /// <param name="joint"></param>
        /// <returns></returns>
        public override JointType GetJointType(int joint)
        {
            // Valid indices are 0 to 8, matching the nine joint slots.
            if (joint < 0 || joint >= 9)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Indices 6 up to 6 + nrOfExternalAxis - 1 are external axes whose type comes from
            // flagLinearAxis; every other valid index, including both rail axes, is reported as
            // linear.
            if (joint >= 6 && joint < 6 + nrOfExternalAxis)
            {
                if (!flagLinearAxis[joint - 6])
                    return JointType.Angular;
                else
                    return JointType.Linear;
            }
            else
            {
                return JointType.Linear;
            }
        }
    }
}
