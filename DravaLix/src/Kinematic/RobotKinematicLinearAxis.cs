using DataTypes;
using log4net;
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace Kinematic
{
    /// <summary>
    /// Class containing the robot model and kinematic for linear axis only applications.
    /// </summary>
    public class RobotKinematicLinearAxis : RobotKinematic
    {
        /// <summary>Length of vertical arm [mm]</summary>
        private float lz0;
        /// <summary>Length of horizontal arm [mm]</summary>
        private float lx0;
        // Logger
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public RobotKinematicLinearAxis()
        {
            nrOfAxis = 1;
            lastPos = new Matrix44();
            lastJoints = new double[1];
            // lastJointVel has 6 entries, although only one axis exists.
            lastJointVel = new double[6];
            minMaxValues = new double[1, 2];
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~RobotKinematicLinearAxis()
        {
        }

        public virtual void Dispose()
        {
        }

        public override void Init(string name, string type, string path)
        {
            double[] j = new double[1];
            string robotNameFile = "";

            // Read the robot ini file
            try
            {
                using (XmlTextReader xmlReader = new XmlTextReader(path))
                {
                    xmlReader.XmlResolver = null;
                    xmlReader.MoveToContent();

                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.Element)
                        {
                            if (xmlReader.Name == "INFO")
                            {
                                robotNameFile = xmlReader.GetAttribute("NAME");
                            }
                            else
                                if (xmlReader.Name == "Kinematic")
                            {
                                // Both attributes are required; a missing one sends the whole read
                                // to the fallback values.
                                lz0 = float.Parse(xmlReader.GetAttribute("lz0"), CultureInfo.InvariantCulture);
                                lx0 = float.Parse(xmlReader.GetAttribute("lx0"), CultureInfo.InvariantCulture);
                            }
                            else if (xmlReader.Name == "SoftwareMinMax")
                            {
                                minMaxValues[0, 0] = float.Parse(xmlReader.GetAttribute("A1Min"), CultureInfo.InvariantCulture);
                                minMaxValues[0, 1] = float.Parse(xmlReader.GetAttribute("A1Max"), CultureInfo.InvariantCulture);
                            }
                        }
                    }

                    xmlReader.Close();
                    log.InfoFormat("Robot ini file for {0} read", robotNameFile);
                }
            }
            catch (Exception grr)
            {
                log.ErrorFormat("Could not read robot ini file - using standard values ({0})", grr.Message);

                // Set default Initialization if failed
                lz0 = 4200;
                lx0 = 1100;
                minMaxValues[0, 0] = -2000;
                minMaxValues[0, 1] = 2000;
            }

            // Sets the initial pose from joint 0 = 0 without limit checks.
            SetJoints(j, false);
        }

        /// <summary>
        /// Calculate forward kinematic and set joints
        /// </summary>
        /// <param name="j">joints</param>
        /// <param name="flagCheckJoints">flag to check joint boundaries</param>
        public override void SetJoints(Double[] j, bool flagCheckJoints)
        {
            if (flagCheckJoints == true)
            {
                CheckJoints(j);
            }

            Matrix44 p44;

            // Store joint values
            for (int i = 0; i < nrOfAxis; i++)
            {
                // Joints are stored before the checks run. CheckJoints is expected to throw before
                // this point when a value is out of range.
                lastJoints[i] = j[i];
            }

            // Check velocity / acceleration
            p44 = new Matrix44(lastPos);
            ForwardKin(j, ref lastPos);

            if (flagCheckJoints == true)
            {
                CheckCartVelocity(ref p44);
            }
        }

        /// <summary>
        /// Perform the reverse kinematic calculation and store the result
        /// </summary>
        /// <param name="pos">position for reverse kinematics</param>
        /// <param name="joints">last joint values</param>
        public override void SetPosition(Matrix44 pos, Double[] joints)
        {
            double[] j = new double[1];
            InverseKin(pos, ref j);

            // A target outside the joint limits is refused; joints and pose stay unchanged.
            ComputeJointVel(lastJoints, j);
            CheckJoints(j);

            lastJoints[0] = j[0];
            ForwardKin(j, ref lastPos);
        }

        /// <summary>
        /// Perform the direct kinematic calculation and store the result
        /// </summary>
        /// <param name="joints">Aktuelle Gelenkwinkel / current joint angles</param>
        /// <param name="result">Position and Orientation</param>
        private void ForwardKin(double[] joints, ref Matrix44 result)
        {
            result = new Matrix44();
            result[0, 3] = lx0;                 //x
            // Joint 0 is the Y travel, narrowed to float. The diagonal, with 1 in X and -1 in Y
            // and Z, sets a downward tool frame.
            result[1, 3] = (float)joints[0];    //y
            result[2, 3] = lz0;                 //z
            result[1, 1] = -1;
            result[2, 2] = -1;
        }

        private void InverseKin(Matrix44 pos, ref double[] joints)
        {
            // The carriage travels along y; x and z are fixed by the frame.
            joints[0] = pos[1, 3];
        }

        /// <summary>
        /// Returns the joint type for a specific joint
        /// </summary>
        /// <param name="joint">joints (0-5 brand, 6-8 extended)</param>
        /// <returns></returns>
        public override JointType GetJointType(int joint)
        {
            if (joint < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (joint >= 9)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (joint < 6 && joint >= nrOfAxis)
            {
                throw new ArgumentException();
            }

            return JointType.Linear;
        }
    }
}
