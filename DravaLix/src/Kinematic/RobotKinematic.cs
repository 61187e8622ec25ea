using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

using DataTypes;
using Kinematic.Error;
using log4net;

namespace Kinematic
{
    /// <summary>
    /// Base of all robot kinematics. SetJoints computes the forward kinematics into lastPos,
    /// SetPosition the inverse kinematics into lastJoints. Joint arrays hold MAX_AXIS entries: the
    /// robot axes from index 0, the external axes from index 6 (E1 = 6, E2 = 7, E3 = 8).
    /// </summary>
    public abstract class RobotKinematic
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Joint slots: six robot axes and three external axes.</summary>
        public const int MAX_AXIS = 9;
        public const int MaxAxisIndex = MAX_AXIS;
        public const int maxAxisCount = MAX_AXIS;
        public const double rad2deg = 180.0 / Math.PI;

        /// <summary>Joint index names, J1 = 0.</summary>
        public enum JointNames { J1, J2, J3, J4, J5, J6, J7, J8, J9 }

        /// <summary>Codes passed to ComCentral.SetKinematicError; same numbers as KinematicState.</summary>
        public enum KinematicErrors
        {
            AlertCenter = KinematicState.ErrCenterSingularity,
            AlertOutOfReach = KinematicState.ErrOutOfReach
        }

        /// <summary>Codes passed to ComCentral.SetKinematicError; same numbers as KinematicState.</summary>
        public enum ErrorIdent
        {
            TooCloseToCenterAxis = KinematicState.ErrCenterSingularity,
            OutOfReach = KinematicState.ErrOutOfReach,
            HandSingularity = KinematicState.ErrWristSingularity
        }

        /// <summary>
        /// Which external axes are linear. The older kinematics read it as one flag, "the robot
        /// rides on a linear axis" (E1), the newer ones index it per external axis
        /// (flagLinearAxis[joint - 6]); both read the same entries.
        /// </summary>
        public class LinearAxisFlags
        {
            private readonly bool[] flags = new bool[MAX_AXIS - 6];

            public bool this[int externalAxis]
            {
                get { return flags[externalAxis]; }
                set { flags[externalAxis] = value; }
            }

            public static implicit operator bool(LinearAxisFlags f)
            {
                return f != null && f.flags[0];
            }
        }

        public string RobotName = "";
        public string RobotType = "";

        /// <summary>Number of robot axes (without external axes); nrOfRobotAxis is the newer name.</summary>
        public int nrOfAxis = 6;
        public int nrOfRobotAxis
        {
            get { return nrOfAxis; }
            set { nrOfAxis = value; }
        }
        public int nrOfExternalAxis = 0;
        /// <summary>All joint slots, robot and external axes.</summary>
        public int nrOfJoints = MAX_AXIS;

        /// <summary>Joint limits [joint, 0 = min / 1 = max] in the kinematic's own joint range.</summary>
        public double[,] minMaxValues = new double[MAX_AXIS, 2];

        public double[] lastJoints = new double[MAX_AXIS];
        /// <summary>Joint change of the last step (set by ComputeJointVel).</summary>
        public double[] lastJointVel = new double[MAX_AXIS];
        public Matrix44 lastPos = new Matrix44();

        public double[] jointMaxVelocities = new double[MAX_AXIS];
        public double[] jointMaxAccelerations = new double[MAX_AXIS];
        public double[] jointAccelerations = new double[MAX_AXIS];
        public double[] jointAccelerationIncs = new double[MAX_AXIS];
        public double cartMaxVelocity = 500.0;
        public double cartAcceleration = 1000.0;
        public double cartAccelerationInc = 2000.0;

        /// <summary>Manufacturer joint transformation: brand joint = direction * joint + offset.</summary>
        public double[] brandTrafoJointOffsets = new double[MAX_AXIS];
        public double[] brandTrafoJointDirections = new double[MAX_AXIS];
        public float brandTrafoZOffset = 0.0f;

        public ToolOffset tool = new ToolOffset();
        public bool toolAttached = false;

        public bool flagVirtualBoxActive = false;
        public Vector3 virtualBoxMin = new Vector3(-10000.0f, -10000.0f, -10000.0f);
        public Vector3 virtualBoxMax = new Vector3(10000.0f, 10000.0f, 10000.0f);

        public bool flagSymmetryEllbowUp = true;
        public bool flagSymmetryFront = true;
        public bool flagSymmetryHandUp = true;

        /// <summary>Set after a limit was logged, so it is logged once until the next successful move resets it.</summary>
        public bool flagJustLogged = false;

        /// <summary>
        /// True for the kinematic that only simulates (path precomputation): its errors are not
        /// reported to ComCentral.
        /// </summary>
        public bool flagSimulation = false;

        // trail
        public bool flagTrail = false;
        public float[] trailColor3 = new float[] { 1.0f, 0.0f, 0.0f };
        public float trailDist = 5.0f;
        public float trailPointSize = 2.0f;

        // external axes
        public LinearAxisFlags flagLinearAxis = new LinearAxisFlags();
        public bool flagExtAxisIndependent = false;
        public bool flagTwoAxisTable = false;
        public float[] positionLinearAxis = new float[3];
        public double[] offsetLinearAxis = new double[3];
        /// <summary>Direction of the linear axis about z in degrees: 0 = +y, 180 = -y, -90 = +x, 90 = -x.</summary>
        public double dirAngleLinAxis = 0.0;

        public bool flagCartesianCompensation = false;
        public bool flagXToFront = false;

        /// <summary>Velocity set chosen in Init: JointVelocities&lt;n&gt; etc. apply when n is this number.</summary>
        protected int velocitySetting = 0;

        protected RobotKinematic()
        {
            for (int i = 0; i < MAX_AXIS; i++)
            {
                brandTrafoJointOffsets[i] = 0.0;
                brandTrafoJointDirections[i] = 1.0;
                jointMaxVelocities[i] = 90.0;
                jointMaxAccelerations[i] = 100.0;
                jointAccelerations[i] = 100.0;
                jointAccelerationIncs[i] = 100.0;
                minMaxValues[i, 0] = -180.0;
                minMaxValues[i, 1] = 180.0;
            }
        }

        /// <summary>
        /// Factory for the kinematic named in the robot file (&lt;Kinematic Type=...&gt;). The name is the
        /// class name without "RobotKinematic"; the six-axis arm is "StandardSixAxisPlus". An unknown
        /// name throws.
        /// </summary>
        public static RobotKinematic Parse(string kinematicType)
        {
            switch (kinematicType)
            {
                case "3AxisPlane": return new RobotKinematic3AxisPlane();
                case "Cartesian": return new RobotKinematicCartesian();
                case "Cartesian1Axis": return new RobotKinematicCartesian1Axis();
                case "Cartesian2AxisLine": return new RobotKinematicCartesian2AxisLine();
                case "Cartesian2AxisPlane": return new RobotKinematicCartesian2AxisPlane();
                case "Cartesian3Axis": return new RobotKinematicCartesian3Axis();
                case "Delta": return new RobotKinematicDelta();
                case "Delta2Linear": return new RobotKinematicDelta2Linear();
                case "DeltaLinear": return new RobotKinematicDeltaLinear();
                case "LinearAxis": return new RobotKinematicLinearAxis();
                case "Mover3": return new RobotKinematicMover3();
                case "Mover4": return new RobotKinematicMover4();
                case "Mover5": return new RobotKinematicMover5();
                case "Palletizer": return new RobotKinematicPalletizer();
                case "Parallel2Axis": return new RobotKinematicParallel2Axis();
                case "RebelKid": return new RobotKinematicRebelKid();
                case "SCARALRRR": return new RobotKinematicSCARALRRR();
                case "SCARARRLR": return new RobotKinematicSCARARRLR();
                case "SCARARRR": return new RobotKinematicSCARARRR();
                case "SeparateJoints": return new RobotKinematicSeparateJoints();
                case "SeparateJointsLinear": return new RobotKinematicSeparateJointsLinear();
                case "SeparateJointsRotational": return new RobotKinematicSeparateJointsRotational();
                case "StandardSixAxisPlus": return new RobotKinematicSixAxisPlus();
                case "Slider": return new RobotKinematicSlider();
                case "WireRobot": return new RobotKinematicWireRobot();
                default:
                    throw new ArgumentException(string.Format("Unknown kinematic type \"{0}\"", kinematicType), "kinematicType");
            }
        }

        #region Overridables

        /// <summary>
        /// Reads the robot file. Kinematics that override only this form are initialised through it;
        /// it forwards to the four-argument form with the standard velocity set.
        /// </summary>
        public virtual void Init(string name, string type, string path)
        {
            Init(name, type, path, 0);
        }

        /// <summary>
        /// Common part of the newer kinematics, which call it first from their override: name, type
        /// and the velocity set that the Parse* readers apply.
        /// </summary>
        public virtual void Init(string name, string type, string path, int velocitySetting)
        {
            RobotName = name;
            RobotType = type;
            this.velocitySetting = velocitySetting;
        }

        /// <summary>Forward kinematics into lastPos.</summary>
        public abstract void SetJoints(double[] j, bool flagCheckJoints);

        /// <summary>Inverse kinematics into lastJoints; throws when the target is refused.</summary>
        public virtual void SetPosition(Matrix44 pos, double[] joints)
        {
            SetPosition(pos, joints, false);
        }

        /// <summary>
        /// Inverse kinematics into lastJoints. A refused target returns false with noException, and
        /// throws otherwise.
        /// </summary>
        public virtual bool SetPosition(Matrix44 pos, double[] joints, bool noException)
        {
            if (!noException)
            {
                SetPosition(pos, joints);
                return true;
            }
            try
            {
                SetPosition(pos, joints);
                return true;
            }
            catch (Exception ex)
            {
                log.Debug(ex.Message);
                return false;
            }
        }

        /// <summary>Robot axes are angular; external axes are linear where flagLinearAxis says so.</summary>
        public virtual JointType GetJointType(int joint)
        {
            if (joint < 0 || joint >= MAX_AXIS)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (joint >= 6 && joint < 6 + nrOfExternalAxis)
            {
                return flagLinearAxis[joint - 6] ? JointType.Linear : JointType.Angular;
            }
            return JointType.Angular;
        }

        /// <summary>Writes the kinematic's parameters into the existing robot file.</summary>
        public virtual void WriteToFile(string filename)
        {
            XmlDocument doc = new XmlDocument();
            using (System.IO.StreamReader sr = new System.IO.StreamReader(filename))
            {
                doc.Load(sr);
            }
            WriteToFile(doc);
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(filename))
            {
                doc.Save(sw);
            }
        }

        /// <summary>Kinematics without editable parameters do not write.</summary>
        public virtual void WriteToFile(XmlDocument doc)
        {
            throw new NotImplementedException();
        }

        public virtual void CartesianCompensation(ref RobotState rs)
        {
        }

        public virtual void CartesianCompensationReset()
        {
        }

        /// <summary>Joint values to motor values for coupled axes; the identity for uncoupled ones.</summary>
        public virtual void AdaptJointsToMotors(ref double[] j)
        {
        }

        /// <summary>Motor values to joint values for coupled axes; the identity for uncoupled ones.</summary>
        public virtual void AdaptMotorsToJoints(ref double[] m)
        {
        }

        #endregion

        #region Access

        public void GetJoints(ref double[] j)
        {
            int n = Math.Min(j.Length, lastJoints.Length);
            for (int i = 0; i < n; i++)
            {
                j[i] = lastJoints[i];
            }
        }

        public void GetPosition(ref Matrix44 m)
        {
            m = new Matrix44(lastPos);
        }

        /// <summary>
        /// The limits as the robot file holds them: minMaxValues with the manufacturer joint
        /// transformation taken off again.
        /// </summary>
        public double[,] MinMaxValuesConfig
        {
            get
            {
                int rows = minMaxValues.GetLength(0);
                double[,] m = new double[rows, 2];
                for (int i = 0; i < rows; i++)
                {
                    double dir = (i < brandTrafoJointDirections.Length && brandTrafoJointDirections[i] != 0.0) ? brandTrafoJointDirections[i] : 1.0;
                    double off = i < brandTrafoJointOffsets.Length ? brandTrafoJointOffsets[i] : 0.0;
                    double a = (minMaxValues[i, 0] - off) / dir;
                    double b = (minMaxValues[i, 1] - off) / dir;
                    m[i, 0] = Math.Min(a, b);
                    m[i, 1] = Math.Max(a, b);
                }
                return m;
            }
        }

        #endregion

        #region Checks

        /// <summary>Joint change of this step, per joint, into lastJointVel.</summary>
        protected void ComputeJointVel(double[] last, double[] now)
        {
            int n = Math.Min(Math.Min(last.Length, now.Length), lastJointVel.Length);
            for (int i = 0; i < n; i++)
            {
                lastJointVel[i] = now[i] - last[i];
            }
        }

        /// <summary>Throws when a joint is not a number or outside its limits.</summary>
        protected void CheckJoints(double[] j)
        {
            CheckJoints(j, false);
        }

        /// <summary>
        /// Checks the robot axes and the configured external axes against minMaxValues. A violation
        /// is reported as kinematic error and returns false with noException, and throws otherwise.
        /// </summary>
        protected bool CheckJoints(double[] j, bool noException)
        {
            int rows = Math.Min(j.Length, minMaxValues.GetLength(0));
            for (int i = 0; i < rows; i++)
            {
                bool robotAxis = i < nrOfAxis && i < 6;
                bool externalAxis = i >= 6 && i < 6 + nrOfExternalAxis;
                if (!robotAxis && !externalAxis)
                {
                    continue;
                }

                KinematicError error = null;
                KinematicState state = KinematicState.Normal;
                string unit = (i >= 6 && flagLinearAxis[i - 6]) ? "mm" : "°";
                if (double.IsNaN(j[i]) || double.IsInfinity(j[i]))
                {
                    state = KinematicState.ErrJointNAN;
                }
                else if (j[i] < minMaxValues[i, 0])
                {
                    state = KinematicState.ErrJointLimitMin;
                    error = new EndSwitchMinException(i, j[i], minMaxValues[i, 0], unit);
                }
                else if (j[i] > minMaxValues[i, 1])
                {
                    state = KinematicState.ErrJointLimitMax;
                    error = new EndSwitchMaxException(i, j[i], minMaxValues[i, 1], unit);
                }

                if (state != KinematicState.Normal)
                {
                    SetKinematicErrorIfNotSim(state);
                    if (noException)
                    {
                        return false;
                    }
                    if (error != null)
                    {
                        throw error;
                    }
                    throw new Exception(KinematicErrorHelper.JointNANUIString);
                }
            }
            return true;
        }

        /// <summary>Checks the Cartesian step from lastPos to pos; see the two-argument form.</summary>
        protected void CheckCartVelocity(ref Matrix44 pos)
        {
            CheckCartVelocity(pos, false);
        }

        /// <summary>
        /// A pose that is not a number is refused (false with noException, else an exception). A
        /// step from lastPos faster than cartMaxVelocity, taken over one interpolation slice, is
        /// logged once until the next move resets flagJustLogged.
        /// </summary>
        protected bool CheckCartVelocity(Matrix44 pos, bool noException)
        {
            for (int i = 0; i < 16; i++)
            {
                if (float.IsNaN(pos[i]) || float.IsInfinity(pos[i]))
                {
                    SetKinematicErrorIfNotSim(KinematicState.ErrJointNAN);
                    if (noException)
                    {
                        return false;
                    }
                    throw new Exception(KinematicErrorHelper.JointNANUIString);
                }
            }

            double sliceS = Blackboard.Instance.pathGeneratorSlicingMS / 1000.0;
            if (cartMaxVelocity > 0.0 && sliceS > 0.0 && lastPos != null)
            {
                double vel = Vector3.Magnitude(pos.GetColumnVector(3) - lastPos.GetColumnVector(3)) / sliceS;
                if (vel > cartMaxVelocity && !flagJustLogged)
                {
                    log.WarnFormat("{0}: cartesian velocity {1:0.0} mm/s above maximum {2:0.0} mm/s", RobotName, vel, cartMaxVelocity);
                    flagJustLogged = true;
                }
            }
            return true;
        }

        /// <summary>Throws when the move leaves the virtual box; see the three-argument form.</summary>
        protected void CheckVirtualBox(Vector3 newPos, Vector3 oldPos)
        {
            CheckVirtualBox(newPos, oldPos, false);
        }

        /// <summary>
        /// With an active virtual box, a move that ends outside the box and further out than oldPos
        /// is refused: reported as kinematic error, false with noException, an exception otherwise.
        /// A move from outside back towards the box is allowed.
        /// </summary>
        protected bool CheckVirtualBox(Vector3 newPos, Vector3 oldPos, bool noException)
        {
            if (!flagVirtualBoxActive)
            {
                return true;
            }

            KinematicState state = KinematicState.Normal;
            string text = null;
            if (newPos.x > virtualBoxMax.x && newPos.x > oldPos.x) { state = KinematicState.ErrVirtualBoxXPos; text = KinematicErrorHelper.VirtualBoxXPosUIString; }
            else if (newPos.x < virtualBoxMin.x && newPos.x < oldPos.x) { state = KinematicState.ErrVirtualBoxXNeg; text = KinematicErrorHelper.VirtualBoxXNegUIString; }
            else if (newPos.y > virtualBoxMax.y && newPos.y > oldPos.y) { state = KinematicState.ErrVirtualBoxYPos; text = KinematicErrorHelper.VirtualBoxYPosUIString; }
            else if (newPos.y < virtualBoxMin.y && newPos.y < oldPos.y) { state = KinematicState.ErrVirtualBoxYNeg; text = KinematicErrorHelper.VirtualBoxYNegUIString; }
            else if (newPos.z > virtualBoxMax.z && newPos.z > oldPos.z) { state = KinematicState.ErrVirtualBoxZPos; text = KinematicErrorHelper.VirtualBoxZPosUIString; }
            else if (newPos.z < virtualBoxMin.z && newPos.z < oldPos.z) { state = KinematicState.ErrVirtualBoxZNeg; text = KinematicErrorHelper.VirtualBoxZNegUIString; }

            if (state == KinematicState.Normal)
            {
                return true;
            }
            SetKinematicErrorIfNotSim(state);
            if (noException)
            {
                return false;
            }
            throw new Exception(text);
        }

        /// <summary>Reports a kinematic error to ComCentral unless this kinematic only simulates.</summary>
        protected void SetKinematicErrorIfNotSim(KinematicState state)
        {
            if (flagSimulation)
            {
                return;
            }
            string text;
            switch (state)
            {
                case KinematicState.ErrJointLimitMin: text = KinematicErrorHelper.JointLimitMinUIString; break;
                case KinematicState.ErrJointLimitMax: text = KinematicErrorHelper.JointLimitMaxUIString; break;
                case KinematicState.ErrCenterSingularity: text = KinematicErrorHelper.CenterSingularityUIString; break;
                case KinematicState.ErrOutOfReach: text = KinematicErrorHelper.OutOfReachUIString; break;
                case KinematicState.ErrWristSingularity: text = KinematicErrorHelper.WristSingularityUIString; break;
                case KinematicState.ErrVirtualBoxXPos: text = KinematicErrorHelper.VirtualBoxXPosUIString; break;
                case KinematicState.ErrVirtualBoxXNeg: text = KinematicErrorHelper.VirtualBoxXNegUIString; break;
                case KinematicState.ErrVirtualBoxYPos: text = KinematicErrorHelper.VirtualBoxYPosUIString; break;
                case KinematicState.ErrVirtualBoxYNeg: text = KinematicErrorHelper.VirtualBoxYNegUIString; break;
                case KinematicState.ErrVirtualBoxZPos: text = KinematicErrorHelper.VirtualBoxZPosUIString; break;
                case KinematicState.ErrVirtualBoxZNeg: text = KinematicErrorHelper.VirtualBoxZNegUIString; break;
                case KinematicState.ErrJointNAN: text = KinematicErrorHelper.JointNANUIString; break;
                case KinematicState.ErrBrakeActive: text = KinematicErrorHelper.BrakeActiveUIString; break;
                case KinematicState.ErrMotionNotAllowed: text = KinematicErrorHelper.MotionNotAllowedUIString; break;
                default: text = KinematicErrorHelper.GeneralUIString; break;
            }
            ComCentral.Instance.SetKinematicError(text, (int)state);
        }

        #endregion

        #region External axes

        /// <summary>Position of the robot base on the linear axis E1 (joints[6]).</summary>
        private void ComputeLinearAxisPosition(double[] joints)
        {
            if (dirAngleLinAxis == -90)
            {
                positionLinearAxis[0] = (float)joints[6];
                positionLinearAxis[1] = 0;
            }
            else if (dirAngleLinAxis == 90)
            {
                positionLinearAxis[0] = (float)-joints[6];
                positionLinearAxis[1] = 0;
            }
            else if (dirAngleLinAxis == 180)
            {
                positionLinearAxis[0] = 0;
                positionLinearAxis[1] = (float)-joints[6];
            }
            else
            {
                positionLinearAxis[0] = 0;
                positionLinearAxis[1] = (float)joints[6];
            }
            positionLinearAxis[2] = (float)offsetLinearAxis[2];
        }

        /// <summary>Robot base pose to world pose: adds the linear axis travel when the robot rides on it.</summary>
        protected void AddLinearAxisPositionOffset(double[] joints, ref Matrix44 pos)
        {
            if (flagLinearAxis && !flagExtAxisIndependent)
            {
                ComputeLinearAxisPosition(joints);
                pos[0, 3] += positionLinearAxis[0];
                pos[1, 3] += positionLinearAxis[1];
                pos[2, 3] += positionLinearAxis[2];
            }
        }

        /// <summary>World pose to robot base pose; returns the offset taken off (zero without linear axis).</summary>
        protected Vector3 SubtractLinearAxisPositionOffset(double[] joints, ref Matrix44 pos)
        {
            Vector3 offset = new Vector3();
            if (flagLinearAxis && !flagExtAxisIndependent)
            {
                ComputeLinearAxisPosition(joints);
                offset = new Vector3(positionLinearAxis[0], positionLinearAxis[1], positionLinearAxis[2]);
                pos[0, 3] -= positionLinearAxis[0];
                pos[1, 3] -= positionLinearAxis[1];
                pos[2, 3] -= positionLinearAxis[2];
            }
            return offset;
        }

        /// <summary>
        /// Pose of the two-axis table (E2, E3). Nothing draws or checks the table and no robot file
        /// sets flagTwoAxisTable, so there is nothing to compute.
        /// </summary>
        protected void ComputeTwoAxisTablePosition()
        {
        }

        #endregion

        #region Robot file

        /// <summary>Reads the Trail element (active, PointSize, PointDist, ColorR/G/B); missing attributes keep their values.</summary>
        protected void ReadTrailSettings(XmlReader reader)
        {
            string s = reader.GetAttribute("active");
            if (s != null) flagTrail = bool.Parse(s);
            s = reader.GetAttribute("PointSize");
            if (s != null) trailPointSize = float.Parse(s, CultureInfo.InvariantCulture);
            s = reader.GetAttribute("PointDist");
            if (s != null) trailDist = float.Parse(s, CultureInfo.InvariantCulture);
            s = reader.GetAttribute("ColorR");
            if (s != null) trailColor3[0] = float.Parse(s, CultureInfo.InvariantCulture);
            s = reader.GetAttribute("ColorG");
            if (s != null) trailColor3[1] = float.Parse(s, CultureInfo.InvariantCulture);
            s = reader.GetAttribute("ColorB");
            if (s != null) trailColor3[2] = float.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An element named baseName applies always, baseName&lt;n&gt; only for velocity set n, so a
        /// set given after the standard one overrides it.
        /// </summary>
        private bool IsActiveSetting(XmlReader reader, string baseName)
        {
            string suffix = reader.Name.Substring(baseName.Length);
            return suffix.Length == 0 || suffix == velocitySetting.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Attributes A1..A9 into values; missing attributes keep their values.</summary>
        private static void ParseAxisValues(XmlReader reader, double[] values)
        {
            for (int i = 0; i < Math.Min(MAX_AXIS, values.Length); i++)
            {
                string s = reader.GetAttribute("A" + (i + 1).ToString(CultureInfo.InvariantCulture));
                if (s != null)
                {
                    values[i] = double.Parse(s, CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>JointVelocities: A1..A9 in °/s or mm/s, optional cart in mm/s.</summary>
        protected void ParseJointVelocities(XmlReader reader)
        {
            if (!IsActiveSetting(reader, "JointVelocities")) return;
            ParseAxisValues(reader, jointMaxVelocities);
            string s = reader.GetAttribute("cart");
            if (s != null) cartMaxVelocity = double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>JointAccelerations: A1..A9.</summary>
        protected void ParseJointAccelerations(XmlReader reader)
        {
            if (!IsActiveSetting(reader, "JointAccelerations")) return;
            ParseAxisValues(reader, jointAccelerations);
            ParseAxisValues(reader, jointMaxAccelerations);
        }

        /// <summary>JointAccelerationIncs: A1..A9.</summary>
        protected void ParseJointAccelerationIncs(XmlReader reader)
        {
            if (!IsActiveSetting(reader, "JointAccelerationIncs")) return;
            ParseAxisValues(reader, jointAccelerationIncs);
        }

        /// <summary>CartVelocities: cart in mm/s.</summary>
        protected void ParseCartVelocities(XmlReader reader)
        {
            if (!IsActiveSetting(reader, "CartVelocities")) return;
            string s = reader.GetAttribute("cart");
            if (s != null) cartMaxVelocity = double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>CartAccelerations: cart and cartInc.</summary>
        protected void ParseCartAccelerations(XmlReader reader)
        {
            if (!IsActiveSetting(reader, "CartAccelerations")) return;
            string s = reader.GetAttribute("cart");
            if (s != null) cartAcceleration = double.Parse(s, CultureInfo.InvariantCulture);
            s = reader.GetAttribute("cartInc");
            if (s != null) cartAccelerationInc = double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>Required float attribute; a missing one throws.</summary>
        protected float ParseFloat(string attribute, XmlReader reader)
        {
            return float.Parse(reader.GetAttribute(attribute), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets an attribute on the first node matching the XPath, adding the attribute if needed; a
        /// missing node is only logged.
        /// </summary>
        protected static void Replace(XmlDocument doc, string element, string attribute, string value)
        {
            XmlNode node = doc.SelectSingleNode(element);
            if (node != null)
            {
                XmlAttribute attr = node.Attributes[attribute];
                if (attr == null)
                {
                    attr = doc.CreateAttribute(attribute);
                    node.Attributes.Append(attr);
                }
                attr.Value = value;
            }
            else
            {
                log.Warn("Saving robot configuration: Could not replace attribute " + attribute + " in element " + element + ", node not found");
            }
        }

        #endregion
    }
}
