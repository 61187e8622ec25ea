using DataTypes;
using log4net;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Kinematic
{
    /// <summary>
    /// Kinematics for a three-axis arm. The wrist pitch is not a free joint: it is derived from
    /// joint 3, so every pose is fully set by three joint angles.
    /// </summary>
    public class RobotKinematicMover3 : RobotKinematic
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // transform constants for mover 3
        private float lz0;
        private float lz1;
        private float lz2;
        private float lz3;
        private float lz4;

        /// <summary>
        /// Factor for converting radians to degrees. All joint angles in this class are in degrees,
        /// while Math trig functions work in radians.
        /// </summary>
        private double rad2deg = 180 / Math.PI;
        /// <summary>
        /// A target is rejected when its wrist point lies within this distance of the base z-axis
        /// in both x and y. This tests a square, not a circle: px=3, py=4 is rejected at the
        /// default of 5 even though its radius is exactly 5.
        /// </summary>
        private double EpsilonCenter = 5; // 5mm around z-axis is singularity !
        /// <summary>
        /// Written by ForwardKinJ1toJ3 on every call, so it always holds the wrist of the last
        /// forward computation, including the ones made inside InverseKin.
        /// </summary>
        private Vector3 wristPoint = new Vector3(0, 0, 0);

        public RobotKinematicMover3()
        {
            nrOfAxis = 3;
            lastPos = new Matrix44();
            lastJoints = new double[3];
            lastJointVel = new double[6];
            minMaxValues = new double[3, 2];
        }

        ~RobotKinematicMover3()
        {
        }

        /// <summary>
        /// Loads geometry, joint limits, virtual box and singularity margin from the robot XML
        /// file. Any exception falls back to built-in geometry, limits and tool. The tool stays all
        /// zero when the file is read successfully.
        /// </summary>
        public override void Init(string name,string type,string path)
        {
            double[] dummyPos = new double[3];

            string robotName = "";
            #region set dummy data if reading data went wrong
            double[] tool = new double[6];
            #endregion

            // read settings for robot from ini file
            try
            {
                // float.Parse throws on a missing attribute (null). That means one absent
                // attribute sends the whole read into the catch block.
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
                            }

                            if (xmlReader.Name == "SoftwareMinMax")
                            {
                                minMaxValues[0, 0] = float.Parse(xmlReader.GetAttribute("A1Min"), CultureInfo.InvariantCulture);
                                minMaxValues[0, 1] = float.Parse(xmlReader.GetAttribute("A1Max"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 0] = float.Parse(xmlReader.GetAttribute("A2Min"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 1] = float.Parse(xmlReader.GetAttribute("A2Max"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 0] = float.Parse(xmlReader.GetAttribute("A3Min"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 1] = float.Parse(xmlReader.GetAttribute("A3Max"), CultureInfo.InvariantCulture);
                            }
                            if (xmlReader.Name == "VirtualBox")
                            {
                                flagVirtualBoxActive = bool.Parse(xmlReader.GetAttribute("active"));
                                virtualBoxMin.x = float.Parse(xmlReader.GetAttribute("xMin"), CultureInfo.InvariantCulture);
                                virtualBoxMax.x = float.Parse(xmlReader.GetAttribute("xMax"), CultureInfo.InvariantCulture);
                                virtualBoxMin.y = float.Parse(xmlReader.GetAttribute("yMin"), CultureInfo.InvariantCulture);
                                virtualBoxMax.y = float.Parse(xmlReader.GetAttribute("yMax"), CultureInfo.InvariantCulture);
                                virtualBoxMin.z = float.Parse(xmlReader.GetAttribute("zMin"), CultureInfo.InvariantCulture);
                                virtualBoxMax.z = float.Parse(xmlReader.GetAttribute("zMax"), CultureInfo.InvariantCulture);
                            }

                            if (xmlReader.Name == "SINGULARITIES")
                            {
                                EpsilonCenter = double.Parse(xmlReader.GetAttribute("Center"), CultureInfo.InvariantCulture);
                            }
                        }
                    }
                    xmlReader.Close();
                    log.InfoFormat("Robot ini file for {0} read", robotName);
                }
            }
            catch (Exception e)
            {
                // Only lengths, limits and tool are reset here. Virtual box or singularity values
                // parsed before the failure are kept.
                log.ErrorFormat("Could not read robot ini file - using standard values ({0})", e.Message);

                // Default geometry gives a maximum reach of lz2 + lz3 = 550 for the wrist point
                // measured from the shoulder.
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
            SetJoints(dummyPos, false);
            #endregion

            // create a new tool
            this.tool.ToolInit(tool);
        }

        /// <summary>
        /// Applies UI joint values directly, with no manufacturer transform, and updates lastPos.
        /// Whether joint 3 is at least -90 degrees selects the elbow branch that the next inverse
        /// computation will use.
        /// </summary>
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {
            // compute velocity of joints
            ComputeJointVel(lastJoints, j);

            // check valid range of joints
            CheckJoints(j);

            // store last joint values
            for (int i = 0; i < this.nrOfAxis; i++)
            {
                // Stored only after ComputeJointVel, which needs the previous values to compute
                // the velocity.
                lastJoints[i] = j[i];
            }

            // compute new cartesian values
            Matrix44 new_pos = new Matrix44(lastPos);

            ForwardKin(
                j,
            ref new_pos);

            if (flagCheckJoints)
            {
                // check max. TCP-velocity
               CheckCartVelocity( ref new_pos);
            }
            // store last position
            lastPos = new_pos;

            // storeage for the current robot configuration
            if (j[2] >= -90.0)
            {
                // Keeps inverse kinematics on the same elbow branch as the current pose, so a jog
                // does not flip the arm.
                flagSymmetryEllbowUp = true;
            }
            else
            {
                flagSymmetryEllbowUp = false;
            }
        }

        /// <summary>
        /// Only the translation of pos is honoured. The orientation follows from the joints,
        /// because this arm cannot set it freely.
        /// </summary>
        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            // Sized 4, but InverseKin fills only the first three entries.
            double[] j = new double[4];

            // compute inverse kinematics
            InverseKin(
                pos,
            ref j);

            // store translation part for restore after limiting orientation
            Vector3 originalTranslation = new Vector3(pos.GetColumnVector(3));

            // compute joint velocity
            ComputeJointVel(lastJoints, j);

            // check valid range of joints
            CheckJoints(j);

            // compute forward kin to consider robot restrictions (max axis velocity)
            ForwardKin(
                j,
            ref pos);

            // check max. TCP-velocity
            CheckCartVelocity(ref pos);

            // restore original translation
            pos.SetColumnVector(3, originalTranslation);

            // store last position
            lastPos = new Matrix44(pos);

            // store joints
            for (int i = 0; i < 3; i++)
            {
                lastJoints[i] = j[i];
            }

            flagJustLogged = false;
        }

        #region FORWARD KINEMATIC

        // computes cartesian coordinates from joint values
        private void ForwardKin(
            double[] joints,
        ref Matrix44 result)
        {
            // build homogenous robot transformation matrixes
            Matrix44 matJ1toJ3 = new Matrix44();
            Matrix44 matJ4toJ6 = new Matrix44();

            ForwardKinJ1toJ3(joints, ref matJ1toJ3);
            ForwardKinJ4toJ6(joints, ref matJ4toJ6);

            // Order matters: the arm chain is applied first, then the wrist, then the tool.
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

            mat12.SetRotationDeg("z", joints[0]);
            mat12.SetTranslation(0, 0, (double)lz0);
            mat12[3, 3] = 1;

            mat23.SetRotationDeg("y", joints[1]);
            mat23.SetTranslation(0, 0, lz1);
            mat23[3, 3] = 1;

            // The +90 shift here is undone by the -90 at the end of ComputeA1toA3. Both places
            // must change together.
            mat34.SetRotationDeg("y", joints[2] + (double)90);
            mat34.SetTranslation(0, 0, lz2);
            mat34[3, 3] = 1;

            mat45.SetTranslation(0, 0, lz3);
            mat45[3, 3] = 1;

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

            // The wrist angle is coupled to joint 3. For example, j3 = 0 gives -45 degrees and j3
            // = 90 gives -90 degrees.
            mat45.SetRotationDeg("y", (-1 * (joints[2] / 2)) - 45);
            mat45.SetTranslation(0, 0, 0);
            mat45[3, 3] = (float)1;

            mat56.SetTranslation(0, 0, lz4);
            mat56[3, 3] = (float)1;

            // compute complete transformation
            res = mat56 * mat45;
        }
        #endregion

        #region INVERSE KINEMATIC

        private void InverseKin(
            Matrix44 pos,
        ref double[] joints)
        {
            // inverse kinematic only to compute j1-j3 ; try to keep j4 to j6
            Matrix44 targetMat = new Matrix44(pos);
            // The orientation is taken from lastPos so the unreachable rotation of the request
            // does not affect the wrist point.
            Matrix44 tempMat = new Matrix44(lastPos);
            // take position from new point, but orientation from last config
            tempMat.SetColumnVector(3, pos.GetColumnVector(3));
            // consider tool orientation
            targetMat = this.tool.matInv * tempMat;

            // compute A1 to A3
            double[] j = new double[this.nrOfAxis];
            // ComputeA1toA3 throws on singularity or out-of-reach, and then no joints are changed.
            ComputeA1toA3(targetMat, ref j);

            // do a forward kin to get mat13
            Matrix44 mat13 = new Matrix44();
            ForwardKinJ1toJ3(j, ref mat13);

            // compute missing joints

            for (int i = 0; i < this.nrOfAxis; i++)
            {
                joints[i] = j[i];
            }
        }

        // computes A1-A3 to reach cartesian target point
        private void ComputeA1toA3(
            Matrix44 targetMat, // target matrix
        ref double[] joints) // result joints
        {
            // compute wrist vector
            double px = targetMat[0, 3] - targetMat[0, 2] * lz4;
            double py = targetMat[1, 3] - targetMat[1, 2] * lz4;
            double pz = targetMat[2, 3] - targetMat[2, 2] * lz4;

            // consider height of mover3 base
            pz -= lz0 + lz1; 

            // test of singularity case
            if ((Math.Abs(px) < EpsilonCenter) &&
                (Math.Abs(py) < EpsilonCenter))
            {
                throw new Exception("Kinematic error: too close to center axis");
            }


            // Reaching this line means px and py are not both near zero. That makes l > 0 and s >
            // 0, so pz / s cannot divide by zero.
            double alpha = Math.Atan2(py, px);

            // rest vector
            double l = Math.Sqrt(px * px + py * py);
            double s = Math.Sqrt(l * l + pz * pz);
            double t = Math.Asin(pz / s);
            double l4 = lz3;

            // check possible reach
            if (s > lz2 + lz3 || s < Math.Abs(lz3 - lz2))
            {
                throw new Exception("Kinematic error: out of reach");
            }
            // compute angles via cosine law
            double g = Math.Acos((-l4 * l4 + s * s + lz2 * lz2) / (2.0 * s * lz2));
            double d = Math.Acos((-s * s + l4 * l4 + lz2 * lz2) / (2.0 * l4 * lz2));

            // rotate z joint accroding to x/y position
            joints[0] = rad2deg * alpha;

            // The two branches mirror the elbow about the line s for the same wrist point.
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

            // finally consider standard robot settings at y axis :
            // right hand rule for + 90 deg and so on..
            joints[2] -= 90.0;
        }

        #endregion
    }
}
