/*
 * Models a five-axis arm for the kinematics base class: it reads link lengths, manufacturer joint
 * directions and offsets, software limits and motion parameters from an XML file, or uses built-in
 * values if reading fails. Joint values come in the manufacturer's convention and are turned into
 * internal angles as direction × value + offset. These angles feed a forward chain of alternating
 * Z and Y rotations, each followed by a Z offset. The chain gives the pose stored as the last
 * position. SetJoints also updates the last joint values, after the optional joint, velocity and
 * workspace checks have compared the new values against the previous ones.
 */
using System;
using System.Windows.Media.Media3D;
using DataTypes;
using System.Windows;
using System.Xml;

namespace Kinematic
{
    public class RobotKinematicRebelKid : RobotKinematic
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Link lengths along z, read from the Kinematic element: lz0 to lz4 follow the five joint
        /// frames and lz5 is the flange offset.
        /// </summary>
        private float lz0;
        private float lz1;
        private float lz2;
        private float lz3;
        private float lz4;
        private float lz5;

        /// <summary>
        /// Starts with an identity mapping (offset 0, direction 1), so joint values pass unchanged
        /// until a configuration file is read.
        /// </summary>
        public RobotKinematicRebelKid() : base()
        {
            nrOfRobotAxis = 5;
			brandTrafoZOffset = 0;
            for (int i = 0; i < brandTrafoJointOffsets.Length; i++)
            {
                brandTrafoJointOffsets[i] = 0;
                brandTrafoJointDirections[i] = 1;
            }
            for (int i = 0; i < 9; i++)
            {
                jointMaxVelocities[i] = 100;
                jointAccelerations[i] = 100;
                jointAccelerationIncs[i] = 100;
            }
            cartAcceleration = 1000;
            cartAccelerationInc = 2000;
        }

        ~RobotKinematicRebelKid()
        {
        }

        /// <summary>
        /// base.Init runs first; the hard-coded velocities and accelerations below are set before
        /// the file is read, so the parse calls run after them.
        /// </summary>
        public override void Init(string name, string type, string path, int velocitySetting)
        {
            base.Init(name, type, path, velocitySetting);
            double[] startJoints = new double[9];

            string robotname = "";
            string line = "not started";
            double[] po = new double[6];

            jointMaxVelocities[0] = 90;
            jointMaxVelocities[1] = 90;
            jointMaxVelocities[2] = 90;
            jointMaxVelocities[3] = 90;
            jointMaxVelocities[4] = 90;
            jointMaxVelocities[5] = 90;
            jointMaxVelocities[6] = 90;
            jointMaxVelocities[7] = 90;
            jointMaxVelocities[8] = 90;

            jointAccelerations[0] = 100;
            jointAccelerations[1] = 100;
            jointAccelerations[2] = 100;
            jointAccelerations[3] = 100;
            jointAccelerations[4] = 100;
            jointAccelerations[5] = 100;
            jointAccelerations[6] = 100;
            jointAccelerations[7] = 100;
            jointAccelerations[8] = 100;

            // Elements are matched by name in document order, and any exception in reading or in
            // the limit conversion ends up in the fallback below.
            try
            {
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Keeps the last element name reached, so the error log shows where
                            // reading stopped.
                            line = reader.Name;
                            if (reader.Name == ("INFO"))
                            {
                                robotname = reader.GetAttribute("NAME");
                            }
                            else if (reader.Name == ("Kinematic"))
                            {
                                lz0 = ParseFloat("lz0", reader);
                                lz1 = ParseFloat("lz1", reader);
                                lz2 = ParseFloat("lz2", reader);
                                lz3 = ParseFloat("lz3", reader);
                                lz4 = ParseFloat("lz4", reader);
                                lz5 = ParseFloat("lz5", reader);
                            }
                            else if (reader.Name == "ManufacturerJointConfig")
                            {
                                brandTrafoZOffset = ParseFloat("zOffset", reader);
                                brandTrafoJointDirections[0] = ParseFloat("A1Dir", reader);
                                brandTrafoJointDirections[1] = ParseFloat("A2Dir", reader);
                                brandTrafoJointDirections[2] = ParseFloat("A3Dir", reader);
                                brandTrafoJointDirections[3] = ParseFloat("A4Dir", reader);
                                brandTrafoJointDirections[4] = ParseFloat("A5Dir", reader);
                                brandTrafoJointOffsets[0] = ParseFloat("A1Offset", reader);
                                brandTrafoJointOffsets[1] = ParseFloat("A2Offset", reader);
                                brandTrafoJointOffsets[2] = ParseFloat("A3Offset", reader);
                                brandTrafoJointOffsets[3] = ParseFloat("A4Offset", reader);
                                brandTrafoJointOffsets[4] = ParseFloat("A5Offset", reader);
                            }
                            else if (reader.Name == ("SoftwareMinMax"))
                            {
                                minMaxValues[0, 0] = ParseFloat("A1Min", reader);
                                minMaxValues[0, 1] = ParseFloat("A1Max", reader);
                                minMaxValues[1, 0] = ParseFloat("A2Min", reader);
                                minMaxValues[1, 1] = ParseFloat("A2Max", reader);
                                minMaxValues[2, 0] = ParseFloat("A3Min", reader);
                                minMaxValues[2, 1] = ParseFloat("A3Max", reader);
                                minMaxValues[3, 0] = ParseFloat("A4Min", reader);
                                minMaxValues[3, 1] = ParseFloat("A4Max", reader);
                                minMaxValues[4, 0] = ParseFloat("A5Min", reader);
                                minMaxValues[4, 1] = ParseFloat("A5Max", reader);
                            }
                            else if (reader.Name.StartsWith("JointVelocities"))
                            {
                                ParseJointVelocities(reader);
                            }
                            else if (reader.Name.StartsWith("JointAccelerations"))
                            {
                                ParseJointAccelerations(reader);
                            }
                            else if (reader.Name.StartsWith("JointAccelerationIncs"))
                            {
                                ParseJointAccelerationIncs(reader);
                            }
                            else if (reader.Name.StartsWith("CartVelocities"))
                            {
                                ParseCartVelocities(reader);
                            }
                            else if (reader.Name.StartsWith("CartAccelerations"))
                            {
                                ParseCartAccelerations(reader);
                            }

                        }
                    }
                    reader.Close();
                    log.InfoFormat("Robot ini file for {0} read", robotname);
                }
                // File limits are in manufacturer terms and are mapped into internal angles; a
                // negative direction reverses their order, so they are swapped. E.g. A2Min -60,
                // A2Max 130, direction -1, offset 90 give 150 and -40, stored as -40 and 150.
                for (int i = 0; i < brandTrafoJointOffsets.Length; i++)
                {
                    minMaxValues[i, 0] = brandTrafoJointDirections[i] * minMaxValues[i, 0] + brandTrafoJointOffsets[i];
                    minMaxValues[i, 1] = brandTrafoJointDirections[i] * minMaxValues[i, 1] + brandTrafoJointOffsets[i];
                    if (minMaxValues[i, 0] > minMaxValues[i, 1])
                    {
                        double min = minMaxValues[i, 0];
                        minMaxValues[i, 0] = minMaxValues[i, 1];
                        minMaxValues[i, 1] = min;
                    }
                }
            }
            catch (Exception e)
            {
                // In the fallback the limits are set directly, without the direction and offset
                // mapping. lz5 is not assigned here, so it keeps any value it already had. Any
                // directions and offsets read before the failure also stay.
                log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})", line, e.Message);
                lz0 = 110;
                lz1 = 60;
                lz2 = 250;
                lz3 = 300;
                lz4 = 70;
                minMaxValues[0, 0] = -170;
                minMaxValues[0, 1] = 170;
                minMaxValues[1, 0] = -60;
                minMaxValues[1, 1] = 130;
                minMaxValues[2, 0] = -130;
                minMaxValues[2, 1] = 160;
                minMaxValues[3, 0] = -180;
                minMaxValues[3, 1] = 180;
                minMaxValues[4, 0] = -90;
                minMaxValues[4, 1] = 90;

                // Only this path sets toolAttached; po is all zeros on both paths, so the tool is
                // initialised with the same array either way.
                toolAttached = true;
                po[0] = 0;
                po[1] = 0;
                po[2] = 0;
                po[3] = 0;
                po[4] = 0;
                po[5] = 0;
            }

            // All-zero manufacturer joints map to the offsets; with checks off, this only sets the
            // last joints and the last pose.
            SetJoints(startJoints, false);
            tool.ToolInit(po);
        }

        /// <summary>
        /// Converts tj into internal angles, checks them if asked, computes the pose and stores
        /// both as the new last state. Slots of nj beyond both array lengths stay zero.
        /// </summary>
        public override void SetJoints(double[] tj, bool flagCheckJoints)
        {
            double[] nj = new double[9];
            for (int i = 0; i < brandTrafoJointOffsets.Length && i < tj.Length; i++)
            {
                nj[i] = brandTrafoJointDirections[i] * tj[i] + brandTrafoJointOffsets[i];
            }

            if (flagCheckJoints)
            {
                // The velocity is computed from lastJoints before they are overwritten below, so
                // this call must come before the copy.
                ComputeJointVel(lastJoints, nj);
                CheckJoints(nj, false);
            }

            // ForwardKin assigns res anew, so the copied lastPos only survives as nmat's value if
            // nothing is assigned.
            Matrix44 nmat = new Matrix44(lastPos);
            ForwardKin(nj, ref nmat);
            AddLinearAxisPositionOffset(nj, ref nmat);
            if (flagCheckJoints)
            {
                CheckCartVelocity(nmat, false);
                // Column 3 holds the translation, so the new and previous tool positions are
                // compared before lastPos is replaced.
                CheckVirtualBox(nmat.GetColumnVector(3), lastPos.GetColumnVector(3), false);
            }

            // Slots 6 to 8 are copied as well, whatever MaxAxisIndex is.
            for (int i = 0; i < MaxAxisIndex; i++)
            {
                lastJoints[i] = nj[i];
            }

            lastJoints[6] = nj[6];
            lastJoints[7] = nj[7];
            lastJoints[8] = nj[8];

            lastPos = nmat;
        }

        public override bool SetPosition(Matrix44 pos, double[] joints, bool noException)
        {
            return true;
        }

        /// <summary>
        /// Builds one matrix per joint from a rotation in degrees about the axis named there and a
        /// Z translation by its link length. The five matrices, the flange offset and the tool
        /// matrix are then multiplied. Only joints[0] to joints[4] are used. The product order
        /// matters because matrix multiplication does not commute; the parentheses around o12 * o01
        /// do not change the result.
        /// </summary>
        private void ForwardKin(double[] joints, ref Matrix44 res)
        {
            Matrix44 o01 = new Matrix44();		// trafo O0 -> O1
            Matrix44 o12 = new Matrix44();		// trafo O1 -> O2
            Matrix44 o23 = new Matrix44();		// trafo O2 -> O3
            Matrix44 o34 = new Matrix44();		// trafo O3 -> O4
            Matrix44 o45 = new Matrix44();		// trafo O4 -> O5
            Matrix44 o56 = new Matrix44();			// z-Offset Tool zum Flansch 

            // Rotationsachse Z O0 nach O1
            o01.SetRotationDeg(Axis.Z, joints[0]);
            o01.SetTranslation(0, 0, lz0);
            o01[3, 3] = 1;

            // Rotationsachse Y 
            o12.SetRotationDeg(Axis.Y, joints[1]);
            o12.SetTranslation(0, 0, lz1);
            o12[3, 3] = 1;

            // Rotationsachse Z
            o23.SetRotationDeg(Axis.Z, joints[2]);
            o23.SetTranslation(0, 0, lz2);
            o23[3, 3] = 1;

            // Rotationsachse Y
            o34.SetRotationDeg(Axis.Y, joints[3]);
            o34.SetTranslation(0, 0, lz3);
            o34[3, 3] = 1;

            // Rotationsachse Z
            o45.SetRotationDeg(Axis.Z, joints[4]);
            o45.SetTranslation(0, 0, lz4);
            o45[3, 3] = 1;

            // Hinweis: Koordsys am Flansch nicht identisch mit Koordsys am Achse 5 Drehachse!
            // Hinweis 2: Koordsys am Flansch nicht identisch mit Koordsys am Werkzeug (TCP)

            o56.SetTranslation(0, 0, lz5);
            // o56 has no rotation, only the lz5 shift along z.
            o56[3, 3] = 1;

            // Summe der Transformationen ergibt Trafo von Basis zu TCP
            // Reihenfolge nicht vergessen, wobei von Links nach Rechts transformiert wird
            res = tool.mat * o56 * o45 * o34 * o23 * (o12 * o01);

        }
    }
}
