/*
 * Models a two-axis Cartesian robot whose tool point is a fixed offset plus one multiple of each
 * of two configurable direction vectors, with a fixed tool orientation. Init reads the axis
 * geometry, software limits, velocity and acceleration limits, and display and trail settings from
 * an XML ini file. WriteToFile writes the same values back into an existing file of that layout.
 * SetJoints maps joint values to a pose and SetPosition maps a pose back to joint values; both
 * update the shared lastPos and lastJoints state and call the base-class joint and
 * Cartesian-velocity checks. SetPosition depends on dirMatrixInv, which is only derived from dirA1
 * and dirA2 when Init reads a Kinematic element.
 */
using DravaLix;
using DataTypes;
using log4net;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml;

namespace Kinematic
{
    public class RobotKinematicCartesian2AxisLine : RobotKinematic
    {
        /// <summary>
        /// Set only when every attribute of a VariableJoints element parses; it also decides
        /// whether WriteToFile writes that element back.
        /// </summary>
        public bool m_bVariableJoints;
        /// <summary>
        /// The VariableJoints offsets and lengths are read in Init and written back in WriteToFile;
        /// no other code in this class reads them.
        /// </summary>
        private float m_OffsetX0;
        private float m_OffsetY0;
        private float m_OffsetZ0;
        public float m_LengthX0;
        private float m_OffsetX2;
        private float m_OffsetY2;
        private float m_OffsetZ2;
        public float m_LengthZ2;

        public bool flagDetails;

        /// <summary>
        /// Direction moved by joint 0 per unit of joint value; the default moves along X until Init
        /// reads dirA1.
        /// </summary>
        private Vector3 dirA1 = new Vector3(1, 0, 0);
        /// <summary>
        /// Direction moved by joint 1 per unit of joint value; the default moves along Z until Init
        /// reads dirA2.
        /// </summary>
        private Vector3 dirA2 = new Vector3(0, 0, 1);
        /// <summary>
        /// Built in Init from dirA1, dirA2 and the Y unit vector; its inverse turns a point
        /// relative to offset into joint values.
        /// </summary>
        private Matrix44 dirMatrix = new Matrix44();
        private Matrix44 dirMatrixInv = new Matrix44();
        /// <summary>
        /// Tool position when both joints are zero.
        /// </summary>
        private Vector3 offset = new Vector3(0, 0, 0);
        private Vector3 wristPoint = new Vector3();

        /// <summary>
        /// Robot name from the INFO element's NAME attribute, kept so WriteToFile can store it
        /// again.
        /// </summary>
        private string nm = "";

        /// <summary>
        /// logger for log4net logging (output) mechanism
        /// </summary>
        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Joint arrays have nine slots even though only two axes are used, so index 6 (linear
        /// axis) and the base-class checks can address them.
        /// </summary>
        public RobotKinematicCartesian2AxisLine()
            : base()
        {
            nrOfAxis = 2;
            lastPos = new Matrix44();
            lastJoints = new double[9];
            lastJointVel = new double[9];
            minMaxValues = new double[9, 2];

            jointMaxVelocities = new double[9];

            this.jointMaxVelocities[0] = 90;
            this.jointMaxVelocities[1] = 90;
            this.jointMaxVelocities[2] = 90;
            this.jointMaxVelocities[3] = 90;

        }
        ~RobotKinematicCartesian2AxisLine()
        {
           
        }


        /// <summary>
        /// Sets one attribute on the first node matching the path, creating the attribute if
        /// absent; a missing node is only logged, so WriteToFile never adds new elements.
        /// </summary>
        private void Replace(XmlDocument doc, string element, string attribute, string value)
        {
            XmlNode node = doc.SelectSingleNode(element);
            if (node != null)
            {
                XmlAttribute att = node.Attributes[attribute];
                if (att == null)
                {
                    att = doc.CreateAttribute(attribute);
                    node.Attributes.Append(att);
                }

                att.Value = value;
            }
            else
            {
                log.Warn("Saving robot configuration: Could not replace attribute " + attribute + " in element " + element + ", node not found");
            }
        }

        /// <summary>
        /// Rewrites an existing ini file in place: the file is loaded first, matching attributes
        /// are replaced and all other content is kept, so the file must already exist and have a
        /// Robot root.
        /// </summary>
        public override void WriteToFile(string filename)
        {
            XmlDocument doc = new XmlDocument();
            using (System.IO.StreamReader sr = new System.IO.StreamReader(filename))
            {
                doc.Load(sr);
            }

            // Numbers use the invariant culture so Init, which parses with the invariant format,
            // can read them back regardless of the machine's locale.
            Replace(doc, "Robot/INFO", "NAME", nm);
            Replace(doc, "Robot/Kinematic", "xOffset", this.offset.x.ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Kinematic", "yOffset", this.offset.y.ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Kinematic", "zOffset", this.offset.z.ToString(CultureInfo.InvariantCulture));
            // Direction vectors are stored as three space-separated numbers, the form Init splits
            // on spaces.
            Replace(doc, "Robot/Kinematic", "dirA1", this.dirA1.x.ToString(CultureInfo.InvariantCulture) + " " + this.dirA1.y.ToString(CultureInfo.InvariantCulture) + " " + this.dirA1.z.ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Kinematic", "dirA2", this.dirA2.x.ToString(CultureInfo.InvariantCulture) + " " + this.dirA2.y.ToString(CultureInfo.InvariantCulture) + " " + this.dirA2.z.ToString(CultureInfo.InvariantCulture));

            Replace(doc, "Robot/SoftwareMinMax", "A1Min", this.minMaxValues[0, 0].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/SoftwareMinMax", "A1Max", this.minMaxValues[0, 1].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/SoftwareMinMax", "A2Min", this.minMaxValues[1, 0].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/SoftwareMinMax", "A2Max", this.minMaxValues[1, 1].ToString(CultureInfo.InvariantCulture));

            Replace(doc, "Robot/JointVelocities", "A1", this.jointMaxVelocities[0].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/JointVelocities", "A2", this.jointMaxVelocities[1].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/JointVelocities", "cart", this.cartMaxVelocity.ToString(CultureInfo.InvariantCulture));

            Replace(doc, "Robot/JointAccelerations", "A1", this.jointMaxAccelerations[0].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/JointAccelerations", "A2", this.jointMaxAccelerations[1].ToString(CultureInfo.InvariantCulture));

            // flagDetails is written to both Graphics and Trail, while Init reads it from Graphics
            // only.
            Replace(doc, "Robot/Graphics", "detailed", this.flagDetails.ToString());
            Replace(doc, "Robot/Trail", "detailed", this.flagDetails.ToString());
            Replace(doc, "Robot/Trail", "active", this.flagTrail.ToString());
            Replace(doc, "Robot/Trail", "PointSize", this.trailPointSize.ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Trail", "PointDist", this.trailDist.ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Trail", "ColorR", this.trailColor3[0].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Trail", "ColorG", this.trailColor3[1].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Trail", "ColorB", this.trailColor3[2].ToString(CultureInfo.InvariantCulture));
            // VariableJoints is only written when it was read successfully, leaving that element
            // in the file untouched otherwise.
            if (this.m_bVariableJoints)
            {
                Replace(doc, "Robot/VariableJoints", "OffsetX0", this.m_OffsetX0.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetY0", this.m_OffsetY0.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetZ0", this.m_OffsetZ0.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "LengthX0", this.m_LengthX0.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetX2", this.m_OffsetX2.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetY2", this.m_OffsetY2.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetZ2", this.m_OffsetZ2.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "LengthZ2", this.m_LengthZ2.ToString(CultureInfo.InvariantCulture));
            }

            // The file is reopened for writing only after the reader above has been disposed, so
            // both streams never hold it at once.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(filename))
            {
                doc.Save(sw);
            }

        }

        /// <summary>
        /// Reads the ini file element by element; sections may appear in any order and missing ones
        /// leave current values. Any exception outside the VariableJoints section aborts reading,
        /// shows an error dialog and resets the software limits to defaults.
        /// </summary>
        public override void Init(string name, string type, string path)
        {
            RobotName = name;
            RobotType = type;
            string step = "not started";
            // Velocity defaults are set before reading so they stay in place if the file has no
            // JointVelocities element.
            this.jointMaxVelocities[0] = 90;
            this.jointMaxVelocities[1] = 90;
            this.jointMaxVelocities[2] = 90;



            try
            {
                // Disabling the resolver stops the reader from fetching external resources such as
                // a DTD named in the file.
                using (XmlTextReader textReader = new XmlTextReader(path))//get a copy of the file
                {
                    textReader.XmlResolver = null;
                    textReader.MoveToContent();

                    while (textReader.Read())
                    {
                        if (textReader.NodeType == XmlNodeType.Element)
                        {
                            if (textReader.Name == "INFO")
                            {
                                // step names the section being read for the error message; only
                                // INFO, Kinematic, SoftwareMinMax and JointVelocities set it, so a
                                // failure elsewhere reports the last of these reached.
                                step = "INFO";
                                this.nm = textReader.GetAttribute("NAME");
                            }
                            else if (textReader.Name == "Kinematic")
                            {
                                step = "Kinematic";
                                // A missing attribute returns null and float.Parse then throws,
                                // which lands in the outer catch.
                                this.offset.x = float.Parse(textReader.GetAttribute("xOffset"), CultureInfo.InvariantCulture.NumberFormat);
                                this.offset.y = float.Parse(textReader.GetAttribute("yOffset"), CultureInfo.InvariantCulture.NumberFormat);
                                this.offset.z = float.Parse(textReader.GetAttribute("zOffset"), CultureInfo.InvariantCulture.NumberFormat);
                                // Expects exactly three space-separated numbers; fewer parts
                                // throw, and extra parts are ignored.
                                string[] sa = textReader.GetAttribute("dirA1").Split(' ');
                                this.dirA1 = new Vector3(double.Parse(sa[0], CultureInfo.InvariantCulture.NumberFormat), double.Parse(sa[1], CultureInfo.InvariantCulture.NumberFormat), double.Parse(sa[2], CultureInfo.InvariantCulture.NumberFormat));
                                sa = textReader.GetAttribute("dirA2").Split(' ');
                                this.dirA2 = new Vector3(double.Parse(sa[0], CultureInfo.InvariantCulture.NumberFormat), double.Parse(sa[1], CultureInfo.InvariantCulture.NumberFormat), double.Parse(sa[2], CultureInfo.InvariantCulture.NumberFormat));

                                // The fourth vector is zero, so setting element [3,3] to 1 below
                                // is what makes the matrix invertible at all.
                                this.dirMatrix = new Matrix44(this.dirA1, this.dirA2, new Vector3(0, 1, 0), new Vector3(0, 0, 0));
                                this.dirMatrix[3, 3] = 1.0f;
                                this.dirMatrixInv = Matrix44.inverse(dirMatrix);
                                nrOfAxis = 2;
                            }
                            else if (textReader.Name == "SoftwareMinMax")
                            {
                                step = "SoftwareMinMax";
                                this.minMaxValues[0, 0] = float.Parse(textReader.GetAttribute("A1Min"), CultureInfo.InvariantCulture.NumberFormat);
                                this.minMaxValues[0, 1] = float.Parse(textReader.GetAttribute("A1Max"), CultureInfo.InvariantCulture.NumberFormat);
                                this.minMaxValues[1, 0] = float.Parse(textReader.GetAttribute("A2Min"), CultureInfo.InvariantCulture.NumberFormat);
                                float a2max2 = float.Parse(textReader.GetAttribute("A2Max"), CultureInfo.InvariantCulture.NumberFormat);
                                this.minMaxValues[1, 1] = a2max2;
                            }
                            else if (textReader.Name == "JointVelocities")
                            {
                                step = "JointVelocities";
                                this.jointMaxVelocities[0] = float.Parse(textReader.GetAttribute("A1"), CultureInfo.InvariantCulture.NumberFormat);
                                this.jointMaxVelocities[1] = float.Parse(textReader.GetAttribute("A2"), CultureInfo.InvariantCulture.NumberFormat);
                                // cart is optional; without it cartMaxVelocity keeps its previous
                                // value.
                                if (textReader.GetAttribute("cart") != null)
                                {
                                    this.cartMaxVelocity = float.Parse(textReader.GetAttribute("cart"), CultureInfo.InvariantCulture.NumberFormat);
                                }
                            }
                            else if (textReader.Name == "JointAccelerations")
                            {
                                this.jointMaxAccelerations[0] = float.Parse(textReader.GetAttribute("A1"), CultureInfo.InvariantCulture.NumberFormat);
                                this.jointMaxAccelerations[1] = float.Parse(textReader.GetAttribute("A2"), CultureInfo.InvariantCulture.NumberFormat);
                            }
                            else if (textReader.Name == "Graphics")
                            {
                                this.flagDetails = bool.Parse(textReader.GetAttribute("detailed"));
                            }
                            else if (textReader.Name == "Trail")
                            {
                                // Trail attributes are parsed by the base class from the reader
                                // positioned on this element.
                                this.ReadTrailSettings(textReader);
                            }
                            else if (textReader.Name == "VariableJoints")
                            {
                                string a0ox = textReader.GetAttribute("OffsetX0");
                                string a0oy = textReader.GetAttribute("OffsetY0");
                                string a0oz = textReader.GetAttribute("OffsetZ0");
                                string a0lx = textReader.GetAttribute("LengthX0");
                                string a2ox = textReader.GetAttribute("OffsetX2");
                                string a2oy = textReader.GetAttribute("OffsetY2");
                                string a2oz = textReader.GetAttribute("OffsetZ2");
                                string a2lz = textReader.GetAttribute("LengthZ2");
                                // Parse errors here are contained so a bad VariableJoints element
                                // disables only that feature; fields parsed before the failing one
                                // keep their new values.
                                try
                                {
                                    this.m_OffsetX0 = float.Parse(a0ox, CultureInfo.InvariantCulture.NumberFormat);
                                    this.m_OffsetY0 = float.Parse(a0oy, CultureInfo.InvariantCulture.NumberFormat);
                                    this.m_OffsetZ0 = float.Parse(a0oz, CultureInfo.InvariantCulture.NumberFormat);
                                    this.m_LengthX0 = float.Parse(a0lx, CultureInfo.InvariantCulture.NumberFormat);
                                    this.m_OffsetX2 = float.Parse(a2ox, CultureInfo.InvariantCulture.NumberFormat);
                                    this.m_OffsetY2 = float.Parse(a2oy, CultureInfo.InvariantCulture.NumberFormat);
                                    this.m_OffsetZ2 = float.Parse(a2oz, CultureInfo.InvariantCulture.NumberFormat);
                                    this.m_LengthZ2 = float.Parse(a2lz, CultureInfo.InvariantCulture.NumberFormat);
                                    this.m_bVariableJoints = true;
                                }
                                catch (Exception e0)
                                {
                                    log.Error("VisualizationRobotCartesian: VariableJoints tag ill-formed: " + e0.Message);
                                    m_bVariableJoints = false;
                                }
                            }
                        }
                    }

                    textReader.Close();
                    log.InfoFormat("Robot ini file for {0} read", nm);
                }

            }
            catch (Exception e)
            {                                
                // The remaining values stay as far as they were read; only the software limits
                // below are reset.
                string str = "Could not read robot ini file!" + Environment.NewLine +
                    "Line: " + step + Environment.NewLine +
                    "Using standard values.";
                log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})", step, e.Message);
                DataTypes.ComCentral.ShowErrorMessage(str, "Error in Ini File");

                // Default limits: joint 0 from 0 to 1000, joint 1 from 0 to 400, joint 2 from 0 to
                // 2000.
                minMaxValues[0, 0] = 0;
                minMaxValues[0, 1] = 1000;
                minMaxValues[1, 0] = 0;
                minMaxValues[1, 1] = 400;
                minMaxValues[2, 0] = 0;
                minMaxValues[2, 1] = 2000;                
            }
        }

        /// <summary>
        /// Sets a new position for the robotKinematic using the given axis angles, given position and orientation data will be overwritten.
        /// </summary>
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {
            // Velocity is derived from the previous joints before lastJoints is overwritten at the
            // end.
            ComputeJointVel(lastJoints, j);

            if (flagCheckJoints)
            {
                // The point below is computed after this call, so it uses j as CheckJoints leaves
                // it.
                CheckJoints(j);
            }

            Vector3 point;

            // Worked example: offset (100,0,50), dirA1 (1,0,0), dirA2 (0,0,1), j[0]=200, j[1]=30
            // gives point (300,0,80).
            point = offset + j[0] * dirA1 + j[1] * dirA2;

            if (flagCheckJoints)
            {
                // The check is given a copy of the previous pose with only the new translation and
                // Y set to 0, so lastPos stays unchanged until the check has run.
                Matrix44 tmpPos = new Matrix44(lastPos);
                tmpPos[0, 3] = point.x;
                tmpPos[1, 3] = 0;
                tmpPos[2, 3] = point.z;
                CheckCartVelocity(ref tmpPos);
            }

            // The translation column is set first; the loop below then replaces the whole rotation
            // part.
            lastPos.SetColumnVector(3, point);

            for (int i = 0; i < 3; i++)
                for (int j2 = 0; j2 < 3; j2++)
                    lastPos[i, j2] = 0;
            // Fixed orientation diag(1,-1,-1), a 180-degree turn about X, whatever the joint
            // values.
            lastPos[0, 0] = 1; lastPos[1, 1] = -1; lastPos[2, 2] = -1;

            for (int i = 0; i < nrOfAxis; i++)
            {
                lastJoints[i] = j[i];
            }

            // When a linear axis is configured, j must have at least seven elements so index 6
            // exists.
            if (flagLinearAxis)
            {
                lastJoints[6] = j[6];
            }
        }

        /// <summary>
        /// sets the new position for the robotKinematic using the given position and orientation data.
        /// </summary> 
        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            // Nine slots so the array matches lastJoints; only the first two are filled, the rest
            // stay zero.
            double[] j = new double[9];

            // This writes into the caller's matrix, so the passed pose loses its Y translation for
            // the caller too.
            pos[1, 3] = 0;

            Vector3 p = pos.GetColumnVector(3);
            p -= this.offset;
            // Joint 0 is the x component and joint 1 the y component of the inverse direction
            // matrix applied to the point relative to offset.
            Vector3 p2 = dirMatrixInv * p;
            j[0] = p2.x;
            j[1] = p2.y;

            ComputeJointVel(lastJoints, j);

            // Unlike SetJoints, the joint check here always runs.
            CheckJoints(j);

            // Passed by reference, so lastPos below takes pos as this check leaves it.
            CheckCartVelocity(ref pos);

            // A copy is stored so later changes by the caller to pos do not affect lastPos.
            lastPos = new Matrix44(pos);

            for (int i = 0; i < this.nrOfAxis; i++)
            {
                lastJoints[i] = j[i];
            }

            // With two axes the requested orientation is discarded and replaced by the same fixed
            // diag(1,-1,-1) rotation that SetJoints uses.
            if (this.nrOfAxis == 2)
            {
                for (int i = 0; i < 3; i++)
                {
                    for (int j2 = 0; j2 < 3; j2++)
                    {
                        lastPos[i, j2] = 0;
                    }
                }
                lastPos[0, 0] = 1;
                lastPos[1, 1] = -1;
                lastPos[2, 2] = -1;
            }
        }

        /// <summary>
        /// Every valid joint is linear; indices 3 to 5 are rejected and anything outside 0 to 8 is
        /// out of range.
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
