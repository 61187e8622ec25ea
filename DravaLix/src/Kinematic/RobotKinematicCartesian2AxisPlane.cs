/*
 * Models a two-axis Cartesian gantry in which each joint value moves the wrist linearly along a
 * configurable direction vector, starting from a fixed base offset. Init reads the geometry, joint
 * limits, velocity and acceleration limits, display and trail settings from an XML robot file.
 * WriteToFile writes the current values back into the existing elements of that same file.
 * SetJoints turns joint values into a wrist pose with a fixed orientation, and SetPosition turns a
 * pose back into joint values through the inverted direction matrix that Init builds. Both update
 * lastJoints and lastPos as the shared current state, and SetPosition depends on Init having read
 * a Kinematic element first.
 */
using DataTypes;
using log4net;
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using DravaLix;

namespace Kinematic
{
    /// <summary>
    /// The forward kinematics is offset + j0*dirA1 + j1*dirA2, so both axes are prismatic and the
    /// reachable wrist points lie in the plane through the offset spanned by the two direction
    /// vectors.
    /// </summary>
    public class RobotKinematicCartesian2AxisPlane : RobotKinematic
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Init sets this true only when every VariableJoints attribute parses, and WriteToFile
        /// writes the VariableJoints attributes only while it is true.
        /// </summary>
        public bool m_bVariableJoints;

        /// <summary>
        /// The VariableJoints values are only parsed by Init and written back by WriteToFile;
        /// neither SetJoints nor SetPosition reads them.
        /// </summary>
        private float m_OffsetX0; // Base Point of joint 0 when joints = 0
        private float m_OffsetY0; // Base point of joint 0 when joints = 0
        private float m_OffsetZ0; // Base point of joint 0 when joints = 0
        /// <summary>
        /// Joint 0 moves along x and joint 1 along z until Init replaces these from the dirA1 and
        /// dirA2 attributes.
        /// </summary>
        private Vector3 dirA1 = new Vector3(1, 0, 0);
        private Vector3 dirA2 = new Vector3(0, 0, 1);
        /// <summary>
        /// These stay default-constructed until Init parses a Kinematic element, so SetPosition
        /// called before that multiplies by whatever a default Matrix44 holds.
        /// </summary>
        private Matrix44 dirMatrix = new Matrix44();
        private Matrix44 dirMatrixInv = new Matrix44();

        public float m_LengthX0; // x length of the bar when drive is in one end position (joints[0] = 0)
        public float m_LengthY0; // y length of the bar when drive is in one end position (joints[0] = 0)

        private float m_OffsetX1; // Base Point of joint 1 when joints = 0
        private float m_OffsetY1; // Base point of joint 1 when joints = 0
        private float m_OffsetZ1; // Base point of joint 1 when joints = 0

        /// <summary>
        /// Wrist position when both joints are zero, read from the xOffset, yOffset and zOffset
        /// attributes.
        /// </summary>
        private Vector3 offset = new Vector3(0, 0, 0);

        private Vector3 wristPoint = new Vector3();

        public bool flagDetails = false;

        /// <summary>
        /// Robot name from the NAME attribute of the INFO element, written back by WriteToFile.
        /// </summary>
        private string nm = "";

        /// <summary>
        /// Arrays have nine joint slots although only two axes move, because SetJoints also copies
        /// index 6 for the linear axis and GetJointType accepts indices up to 8.
        /// </summary>
        public RobotKinematicCartesian2AxisPlane()
        {
            nrOfAxis = 2;
            lastPos = new Matrix44();
            lastJoints = new double[9];
            lastJointVel = new double[9];
            minMaxValues = new double[9, 2];
            jointMaxVelocities = new double[9]; // deg/s oder mm/s
            jointMaxVelocities[0] = 90;
            jointMaxVelocities[1] = 90;
            jointMaxVelocities[2] = 90;
            jointMaxVelocities[3] = 90; // lineare Achse
        }

        ~RobotKinematicCartesian2AxisPlane()
        {
        }

        /// <summary>
        /// Sets one attribute on the first node matched by the XPath element, taken from the
        /// document node, so "Robot/INFO" matches only when the root element is Robot. A missing
        /// attribute is created and appended, while a missing node only logs a warning, so a save
        /// goes on when the file lacks a section.
        /// </summary>
        private void Replace(XmlDocument doc, string element, string attribute, string value)
        {
            XmlNode nd        = doc.SelectSingleNode(element);
            if (nd != null)
            {
                XmlAttribute xa = nd.Attributes[attribute];
                if (xa == null)
                {
                    xa = doc.CreateAttribute(attribute);
                    nd.Attributes.Append(xa);
                }

                xa.Value = value;
            }
            else
                log.Warn("Saving robot configuration: Could not replace attribute " + attribute + 
                    " in element "+ element + ", node not found");
        }

        /// <summary>
        /// Edits the file in place, so it must already exist and hold valid XML, and elements not
        /// found in it are skipped rather than added. Numbers use the invariant culture, the same
        /// culture Init parses with, so they round-trip with a '.' decimal separator on any system
        /// locale.
        /// </summary>
        public override void WriteToFile(string filename)
        {
            XmlDocument doc = new XmlDocument();

            // The reader is disposed before the StreamWriter below opens the same path for
            // writing.
            using (StreamReader str = new StreamReader(filename))
            {
                doc.Load(str);
            }

            Replace(doc, "Robot/INFO",            "NAME",    nm);
            Replace(doc, "Robot/Kinematic",       "xOffset", offset.x.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Kinematic",       "yOffset", offset.y.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Kinematic",       "zOffset", offset.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Directions are stored as three space-separated numbers, the format Init splits on a
            // single space; for example, the default dirA1 becomes "1 0 0".
            Replace(doc, "Robot/Kinematic",       "dirA1", dirA1.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + dirA1.y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + dirA1.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Kinematic",       "dirA2", dirA2.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + dirA2.y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + dirA2.z.ToString(System.Globalization.CultureInfo.InvariantCulture));

            Replace(doc, "Robot/SoftwareMinMax",  "A1Min",   minMaxValues[0, 0].ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/SoftwareMinMax",  "A1Max",   minMaxValues[0, 1].ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/SoftwareMinMax",  "A2Min",   minMaxValues[1, 0].ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/SoftwareMinMax",  "A2Max",   minMaxValues[1, 1].ToString(System.Globalization.CultureInfo.InvariantCulture));

            Replace(doc, "Robot/JointVelocities", "A1",      jointMaxVelocities[0].ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/JointVelocities", "A2",      jointMaxVelocities[1].ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/JointVelocities", "cart",    cartMaxVelocity.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/JointAccelerations", "A1",   jointMaxAccelerations[0].ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/JointAccelerations", "A2",    jointMaxAccelerations[1].ToString(System.Globalization.CultureInfo.InvariantCulture));

            // bool.ToString gives "True" or "False", which bool.Parse in Init accepts; flagDetails
            // is written to both Graphics and Trail.
            Replace(doc, "Robot/Graphics",        "detailed",         flagDetails.ToString());
            Replace(doc, "Robot/Trail",           "detailed",         flagDetails.ToString());
            Replace(doc, "Robot/Trail",           "active",           flagTrail.ToString());
            Replace(doc, "Robot/Trail",           "PointSize",        trailPointSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Trail",           "PointDist",        trailDist.ToString(System.Globalization.CultureInfo.InvariantCulture));

            Replace(doc, "Robot/Trail",           "ColorR",           trailColor3[0].ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Trail",           "ColorG",           trailColor3[1].ToString(System.Globalization.CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Trail",           "ColorB",           trailColor3[2].ToString(System.Globalization.CultureInfo.InvariantCulture));

            // When Init did not parse VariableJoints successfully, the existing attributes of that
            // element are left in the file as they are.
            if (m_bVariableJoints)
            {
                Replace(doc, "Robot/VariableJoints", "OffsetX0", m_OffsetX0.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetY0", m_OffsetY0.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetZ0", m_OffsetZ0.ToString(System.Globalization.CultureInfo.InvariantCulture));

                Replace(doc, "Robot/VariableJoints", "LengthX0", m_LengthX0.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "LengthY0", m_LengthY0.ToString(System.Globalization.CultureInfo.InvariantCulture));

                Replace(doc, "Robot/VariableJoints", "OffsetX1", m_OffsetX1.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetY1", m_OffsetY1.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetZ1", m_OffsetZ1.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // StreamWriter truncates the file, so the whole edited document replaces its old
            // content.
            using (StreamWriter str = new StreamWriter(filename))
            {
                doc.Save(str);
            }
        }

        /// <summary>
        /// Handles elements in document order, and a repeated element overwrites the values of an
        /// earlier one. The first parse failure outside VariableJoints aborts the whole read:
        /// values parsed before it remain, and only the joint limits get the fallback values in the
        /// catch.
        /// </summary>
        public override void Init(string name, string type, string path)
        {
            RobotName = name;
            RobotType = type;

            // Records the last section entered so the error message can name it;
            // JointAccelerations, Graphics, Trail and VariableJoints do not update it, so a
            // failure in one of them reports the section read before it.
            string line = "not started";

            // Resets these defaults before parsing, so a file without JointVelocities leaves 90
            // for the first three slots.
            jointMaxVelocities[0] = 90;
            jointMaxVelocities[1] = 90;
            jointMaxVelocities[2] = 90;

            try
            {
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    // With no resolver, external DTDs and entities that the file refers to are not
                    // fetched.
                    reader.XmlResolver = null;
                    // Moves to the root element; the first Read of the loop steps past it, so the
                    // root itself is never compared with the names below.
                    reader.MoveToContent();

                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "INFO")
                            {
                                line = "INFO";
                                nm = reader.GetAttribute("NAME");
                            }

                            if (reader.Name == "Kinematic")
                            {
                                line = "Kinematic";
                                // float.Parse throws on a missing attribute (null) as well as on
                                // malformed text, and either case lands in the outer catch.
                                offset.x = float.Parse(reader.GetAttribute("xOffset"), System.Globalization.CultureInfo.InvariantCulture);
                                offset.y = float.Parse(reader.GetAttribute("yOffset"), System.Globalization.CultureInfo.InvariantCulture);
                                offset.z = float.Parse(reader.GetAttribute("zOffset"), System.Globalization.CultureInfo.InvariantCulture);

                                // A value with fewer than three tokens, or with a doubled space
                                // that yields an empty token, throws and aborts the read.
                                string[] tk = reader.GetAttribute("dirA1").Split(' ');
                                dirA1        = new Vector3(double.Parse(tk[0],     System.Globalization.CultureInfo.InvariantCulture), 
                                                           double.Parse(tk[1],     System.Globalization.CultureInfo.InvariantCulture), 
                                                           double.Parse(tk[2],     System.Globalization.CultureInfo.InvariantCulture));

                                tk                           = reader.GetAttribute("dirA2").Split(' ');
                                dirA2                        = new Vector3(double.Parse(tk[0],     System.Globalization.CultureInfo.InvariantCulture), 
                                                                           double.Parse(tk[1],     System.Globalization.CultureInfo.InvariantCulture), 
                                                                           double.Parse(tk[2],     System.Globalization.CultureInfo.InvariantCulture));

                                // The direction matrix is built from both axis directions plus their
                                // cross product. Element [3,3] is set to 1 so the matrix is
                                // a proper homogeneous transform that can be inverted for
                                // SetPosition.
                                dirMatrix                    = new Matrix44(dirA1, dirA2, Vector3.Cross(dirA1, dirA2), new Vector3(0, 0, 0));
                                dirMatrix[3, 3]              = 1;

                                // For the defaults (1,0,0) and (0,0,1) the third vector is their
                                // cross product (0,-1,0); parallel directions give a zero cross
                                // product and a singular matrix.
                                dirMatrixInv                 = Matrix44.inverse(dirMatrix);

                                // Set again here so that SetJoints and SetPosition copy exactly
                                // two joints into lastJoints.
                                nrOfAxis = 2;
                            }

                            if (reader.Name == "SoftwareMinMax")
                            {
                                line = "SoftwareMinMax";

                                // Limits are stored per axis as [axis, 0] for the minimum and
                                // [axis, 1] for the maximum, the layout that WriteToFile writes
                                // back and the catch fallback fills.
                                minMaxValues[0, 0] = float.Parse(reader.GetAttribute("A1Min"), System.Globalization.CultureInfo.InvariantCulture);
                                minMaxValues[0, 1] = float.Parse(reader.GetAttribute("A1Max"), System.Globalization.CultureInfo.InvariantCulture);
                                minMaxValues[1, 0] = float.Parse(reader.GetAttribute("A2Min"), System.Globalization.CultureInfo.InvariantCulture);
                                minMaxValues[1, 1] = float.Parse(reader.GetAttribute("A2Max"), System.Globalization.CultureInfo.InvariantCulture);
                            }

                            if (reader.Name == "JointVelocities")
                            {
                                line = "JointVelocities";
                                jointMaxVelocities[0]  = float.Parse(reader.GetAttribute("A1"), System.Globalization.CultureInfo.InvariantCulture);
                                jointMaxVelocities[1]  = float.Parse(reader.GetAttribute("A2"), System.Globalization.CultureInfo.InvariantCulture);
                                
                                // cart is optional and cartMaxVelocity keeps its previous value
                                // when it is absent, whereas A1 and A2 must be present.
                                if (reader.GetAttribute("cart") != null)
                                    cartMaxVelocity = float.Parse(reader.GetAttribute("cart"), System.Globalization.CultureInfo.InvariantCulture);
                            }

                            if (reader.Name == "JointAccelerations")
                            {
                                jointMaxAccelerations[0] = float.Parse(reader.GetAttribute("A1"), System.Globalization.CultureInfo.InvariantCulture);
                                jointMaxAccelerations[1] = float.Parse(reader.GetAttribute("A2"), System.Globalization.CultureInfo.InvariantCulture);
                            }

                            if (reader.Name == "Graphics")
                            {
                                flagDetails = bool.Parse(reader.GetAttribute("detailed"));
                            }

                            // ReadTrailSettings receives the reader while it is positioned on the
                            // Trail element.
                            if (reader.Name == "Trail")
                                ReadTrailSettings(reader);

                            if (reader.Name == "VariableJoints")
                            {
                                string offsetX0 = reader.GetAttribute("OffsetX0");
                                string offsetY0 = reader.GetAttribute("OffsetY0");
                                string offsetZ0 = reader.GetAttribute("OffsetZ0");
                                string lengthX0 = reader.GetAttribute("LengthX0");
                                string lengthY0 = reader.GetAttribute("LengthY0");

                                string offsetX1 = reader.GetAttribute("OffsetX1");
                                string offsetY1 = reader.GetAttribute("OffsetY1");
                                string offsetZ1 = reader.GetAttribute("OffsetZ1");

                                // This inner try means a bad or missing value here only logs and
                                // disables VariableJoints, without aborting the rest of the file;
                                // fields parsed before the failing one keep their new values.
                                try
                                {
                                    m_OffsetX0 = float.Parse(offsetX0, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetY0 = float.Parse(offsetY0, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetZ0 = float.Parse(offsetZ0, System.Globalization.CultureInfo.InvariantCulture);

                                    m_LengthX0 = float.Parse(lengthX0, System.Globalization.CultureInfo.InvariantCulture);
                                    m_LengthY0 = float.Parse(lengthY0, System.Globalization.CultureInfo.InvariantCulture);

                                    m_OffsetX1 = float.Parse(offsetX1, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetY1 = float.Parse(offsetY1, System.Globalization.CultureInfo.InvariantCulture);
                                    m_OffsetZ1 = float.Parse(offsetZ1, System.Globalization.CultureInfo.InvariantCulture);
                                    
                                    m_bVariableJoints = true;
                                }
                                catch (Exception e)
                                {
                                    log.Error("VisualizationRobotCartesian: VariableJoints tag ill-formed: " + e.Message);
                                    m_bVariableJoints = false;
                                }
                            }
                        }
                    }
                    reader.Close();
                    log.InfoFormat("Robot ini file for {0} read", nm);
                }
            }
            catch (Exception e)
            {
                // The dialog names the last recorded section; the read has stopped, so any later
                // elements in the file are not applied.
                string sMsgBox = "Could not read robot ini file!" + Environment.NewLine +
                                 "Line: " + line + Environment.NewLine + "Using standard values.";
                log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})", line, e.Message);

                DataTypes.ComCentral.ShowErrorMessage(sMsgBox, "Error in Ini File");

                // These fallback limits replace any limits parsed before the failure, for example
                // axis 0 from 0 to 1000 and axis 1 from 0 to 400.
                minMaxValues[0, 0] = 0;
                minMaxValues[0, 1] = 1000;
                minMaxValues[1, 0] = 0;
                minMaxValues[1, 1] = 400;
                minMaxValues[2, 0] = 0;
                minMaxValues[2, 1] = 2000;
            }
        }

        /// <summary>
        /// For example, with offset (100, 0, 50), the default dirA1 (1,0,0) and dirA2 (0,0,1), j =
        /// {200, 30} puts the wrist at (300, 0, 80).
        /// </summary>
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {
            // Called before lastJoints is overwritten at the end, because it needs the previous
            // joint values.
            ComputeJointVel(lastJoints, j);

            if (flagCheckJoints)
            {
                CheckJoints(j);
            }

            Vector3 vecWrist = offset + j[0] * dirA1 + j[1] * dirA2;

            if (flagCheckJoints)
            {
                // The check gets the previous orientation with the new translation; m is passed by
                // reference, so the callee may replace it, but lastPos below is built from
                // vecWrist either way.
                Matrix44 m = new Matrix44(lastPos);
                m[0, 3] = vecWrist.x;
                m[1, 3] = vecWrist.y;
                m[2, 3] = vecWrist.z;
                CheckCartVelocity(ref m);
            }

            lastPos.SetColumnVector(3, vecWrist);

            // The rotation block is forced to diag(1, -1, -1), a half turn about x, so the tool z
            // axis points along -z whatever orientation was stored before.
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    lastPos[r, c] = 0;

            lastPos[0, 0] = 1;
            lastPos[1, 1] = -1;
            lastPos[2, 2] = -1;

            // Only the first nrOfAxis entries are stored; index 6 is also copied when
            // flagLinearAxis is set, so j then needs at least seven entries.
            for (int i = 0; i < nrOfAxis; i++)
                lastJoints[i] = j[i];

            if(flagLinearAxis)
                lastJoints[6] = j[6];
        }

        /// <summary>
        /// Subtracts the offset and maps the rest through dirMatrixInv, reading x and y of the
        /// result as joints 0 and 1; while nrOfAxis is 2 the orientation of pos is stored as given,
        /// unlike in SetJoints. For example, a translation of (300, 0, 80) with offset (100, 0, 50)
        /// becomes (200, 0, 30) before the inverse transform.
        /// </summary>
        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            // Entries beyond index 1 stay zero, so CheckJoints sees zero in every other joint
            // slot.
            double[] j = new double[9];

            Vector3 position = pos.GetColumnVector(3);
            position = position - offset;
            Vector3 cartPos = dirMatrixInv * position;
            j[0] = cartPos.x;
            j[1] = cartPos.y;

            ComputeJointVel(lastJoints, j);
            CheckJoints(j);
            // pos is passed by reference, so lastPos below copies whatever the check leaves in it.
            CheckCartVelocity(ref pos);

            lastPos = new Matrix44(pos);

            for (int i = 0; i < nrOfAxis; i++)
                lastJoints[i] = j[i];

            // With nrOfAxis at 3 the orientation is forced to diag(1, -1, -1), as in SetJoints.
            if (nrOfAxis == 3)
            {
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                        lastPos[r, c] = 0;

                lastPos[0, 0] = 1;
                lastPos[1, 1] = -1;
                lastPos[2, 2] = -1;
            }
        }

        /// <summary>
        /// Indices 0 to 2 and 6 to 8 are valid and all linear; 3 to 5 raise ArgumentException, and
        /// anything outside 0 to 8 raises ArgumentOutOfRangeException. For example, joint 4 throws
        /// and joint 7 returns Linear.
        /// </summary>
        public override JointType GetJointType(int joint)
        {
            if (joint < 0)
                throw new ArgumentOutOfRangeException();

            if (joint >= 9)
                throw new ArgumentOutOfRangeException();

            if (joint < 6 && joint >= 3)
                throw new ArgumentException();

            return JointType.Linear;
        }
    }
}
