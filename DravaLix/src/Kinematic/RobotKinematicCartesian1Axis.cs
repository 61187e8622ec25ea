/*
 * Computes the kinematics of a gantry-style robot whose first three joints are linear axes along
 * configurable direction vectors, with an optional rotary fourth joint about the vertical. Init
 * reads an XML robot ini file and sets the base offset, the three direction vectors, the direction
 * matrix and its inverse, joint limits, velocities, accelerations, trail, graphics and
 * variable-joint settings. WriteToFile loads that same file again and overwrites these attributes
 * in place. SetJoints maps joint values to a flange pose, and SetPosition maps a pose back to
 * joint values through the inverse direction matrix. Both update the shared lastPos and
 * lastJoints, so Init must run first to build the matrices from the file.
 */
using System;
using System.Windows;
using DataTypes;
using log4net;
using System.Reflection;
using System.Globalization;
using DravaLix;

namespace Kinematic
{
    /// <summary>
    /// instanz representing the kinematic chain of a 3- or 4-axis robot - joint 3 is a linear axis along the z-axis
    /// the joint and world coordinate system have the same rotation
    /// </summary>
	public class RobotKinematicCartesian1Axis : RobotKinematic
    {
        /// <summary>
        /// Set to true only when every attribute of a VariableJoints element parses in Init;
        /// WriteToFile writes that section only while this is true.
        /// </summary>
        public bool m_bVariableJoints = false;// joints 0 and 1 are variable length
        float m_OffsetX0; // m_OffsetX is the x coordinate of the point at which the axis 0 crosses the... 
        float m_OffsetY0; // m_OffsetY is the y coordinate of the point at which the axis 0 crosses the...
        float m_OffsetZ0; // m_OffsetZ is the z coordinate of the point at which the axis 0 crosses the...
        public float m_LengthX0;	// length of the cable in x direction
        public float m_LengthY0;	// length of the cable in y direction
        float m_OffsetX1; // m_OffsetX is the x coordinate of the point at which the axis 1 crosses the...
        float m_OffsetY1; // m_OffsetY is the y coordinate of the point at which the axis 1 crosses the...
        float m_OffsetZ1; // m_OffsetZ is the z coordinate of the point at which the axis 1 crosses the...
        /// <summary>
        /// In this class the joint-3 offsets and lengths are only read from and written back to the
        /// ini file; the kinematic methods below do not use them.
        /// </summary>
        float m_OffsetX3 = 0;	// x offset of the joint 3
        float m_OffsetY3 = 0;	// y offset of the joint 3
        float m_OffsetZ3 = 0;	// z offset of the joint 3
        public float m_LengthZ3 = 0;	// length of the z-axis (joint 3)
        /// <summary>
        /// Factor 180/π, about 57.2958. It converts the radian result of Math.Atan2 in SetPosition
        /// into degrees.
        /// </summary>
        double rad2deg = 180 / Math.PI;

        /// <summary>
        /// Defaults until Init replaces them: joint 0 moves along world x, joint 1 along world z
        /// and joint 2 along world y. SetJoints therefore takes joint 1 as the height axis unless
        /// the file says otherwise.
        /// </summary>
        DataTypes.Vector3 dirA1 = new Vector3(1, 0, 0);
        DataTypes.Vector3 dirA2 = new Vector3(0, 0, 1);
        DataTypes.Vector3 dirA3 = new Vector3(0, 1, 0);
        /// <summary>
        /// Built from dirA1..dirA3 only in the Kinematic branch of Init; until then both matrices
        /// keep the default Matrix44 content, so SetPosition depends on Init having run.
        /// </summary>
        DataTypes.Matrix44 dirMatrix = new Matrix44();
        DataTypes.Matrix44 dirMatrixInv = new Matrix44();
        /// <summary>
        /// World position of the flange when all linear joints are zero; it is added in SetJoints
        /// and subtracted in SetPosition.
        /// </summary>
        DataTypes.Vector3 offset = new Vector3(0, 0, 0);
        DataTypes.Vector3 wristPoint = new Vector3();

        /// <summary>
        /// additional joint for orientation of fourth axis relative to third axis
        /// necessary for Cartwheel
        /// </summary>
        private bool flagFourthAxis = false;
        /// <summary>
        /// Read from the Graphics element only, but written to both the Graphics and Trail elements
        /// by WriteToFile.
        /// </summary>
        public bool flagDetails = false;

        /// <summary>
        /// Robot name from the NAME attribute of the INFO element; it is written back unchanged and
        /// used in the log message after reading.
        /// </summary>
        private string nm = "";

        /// <summary>
        /// One log4net logger for the class, named after the declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Sizes the joint, velocity and limit arrays for nine joints, matching the 0..8 range
        /// accepted by GetJointType. Slot 6 is used for the linear axis in SetJoints.
        /// </summary>
        public RobotKinematicCartesian1Axis():base()
		{
            // Starts as a three-axis robot; Init raises this to 4 only when the file sets
            // FourthAxis to true.
            nrOfAxis = 3; // cartwheel has 3+1 Axes

			lastPos = new DataTypes.Matrix44();
			lastJoints = new double[9];

			lastJointVel = new double[9];

            minMaxValues = new double[9, 2];
            jointMaxVelocities = new double[9];
			jointMaxVelocities[0] = 90;
			jointMaxVelocities[1] = 90;
			jointMaxVelocities[2] = 90;
            // All four axes get a default of 90 so that a fourth axis has a limit even if the file
            // gives none. Init resets only the first three.
            jointMaxVelocities[3] = 90;
        }

        ~RobotKinematicCartesian1Axis()
        {
        }

        /// <summary>
        /// Sets one attribute on the first node that matches an XPath. A missing attribute is
        /// created and appended. A missing node only logs a warning, so WriteToFile never adds new
        /// elements and silently keeps the file's structure.
        /// </summary>
        private void Replace(System.Xml.XmlDocument doc, string element, string attribute, string value)
        {
            System.Xml.XmlNode Node = doc.SelectSingleNode(element);
            if (Node != null)
            {
                System.Xml.XmlAttribute Attribute = Node.Attributes[attribute];
                if (Attribute == null)
                {
                    Attribute = doc.CreateAttribute(attribute);
                    Node.Attributes.Append(Attribute);
                }
                Attribute.Value = value;
            }
            else
            {
                log.Warn("Saving robot configuration: Could not replace attribute " + attribute + " in element " + element + ", node not found");
            }
        }

        /// <summary>
        /// Rewrites the settings into an existing robot ini file rather than creating a new one:
        /// the file is fully loaded and its reader closed before a StreamWriter reopens the same
        /// path, which truncates and saves the edited document. Numbers use the invariant culture,
        /// so they match what Init parses regardless of system locale.
        /// </summary>
        public override void WriteToFile(string filename)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

            using (System.IO.StreamReader sr = new System.IO.StreamReader(filename))
            {
                doc.Load(sr);
            }

            Replace(doc, "Robot/INFO", "NAME", this.nm);

            Replace(doc, "Robot/Kinematic", "xOffset", offset.x.ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Kinematic", "yOffset", offset.y.ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Kinematic", "zOffset", offset.z.ToString(CultureInfo.InvariantCulture));

            // Each direction vector is stored as three space-separated numbers, the format Init
            // splits on a single space.
            Replace(doc, "Robot/Kinematic", "dirA1", dirA1.x.ToString(CultureInfo.InvariantCulture) + " " + dirA1.y.ToString(CultureInfo.InvariantCulture) + " " + dirA1.z.ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Kinematic", "dirA2", dirA2.x.ToString(CultureInfo.InvariantCulture) + " " + dirA2.y.ToString(CultureInfo.InvariantCulture) + " " + dirA2.z.ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Kinematic", "dirA3", dirA3.x.ToString(CultureInfo.InvariantCulture) + " " + dirA3.y.ToString(CultureInfo.InvariantCulture) + " " + dirA3.z.ToString(CultureInfo.InvariantCulture));

            // bool.ToString writes "True" or "False"; bool.Parse in Init accepts both cases, so
            // the value round-trips.
            Replace(doc, "Robot/Kinematic", "FourthAxis", flagFourthAxis.ToString());

            Replace(doc, "Robot/SoftwareMinMax", "A1Min", this.minMaxValues[0, 0].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/SoftwareMinMax", "A1Max", this.minMaxValues[0, 1].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/SoftwareMinMax", "A2Min", this.minMaxValues[1, 0].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/SoftwareMinMax", "A2Max", this.minMaxValues[1, 1].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/SoftwareMinMax", "A3Min", this.minMaxValues[2, 0].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/SoftwareMinMax", "A3Max", this.minMaxValues[2, 1].ToString(CultureInfo.InvariantCulture));

            // Fourth-axis limits, velocity and acceleration are written only when the axis is
            // enabled, so existing A4 attributes in the file stay untouched otherwise.
            if (flagFourthAxis)
            {
                Replace(doc, "Robot/SoftwareMinMax", "A4Min", this.minMaxValues[3, 0].ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/SoftwareMinMax", "A4Max", this.minMaxValues[3, 1].ToString(CultureInfo.InvariantCulture));
            }

            Replace(doc, "Robot/JointVelocities", "A1", this.jointMaxVelocities[0].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/JointVelocities", "A2", this.jointMaxVelocities[1].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/JointVelocities", "A3", this.jointMaxVelocities[2].ToString(CultureInfo.InvariantCulture));
            if (flagFourthAxis)
            {
                Replace(doc, "Robot/JointVelocities", "A4", this.jointMaxVelocities[3].ToString(CultureInfo.InvariantCulture));
            }
            Replace(doc, "Robot/JointVelocities", "cart", this.cartMaxVelocity.ToString(CultureInfo.InvariantCulture));

            Replace(doc, "Robot/JointAccelerations", "A1", this.jointMaxAccelerations[0].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/JointAccelerations", "A2", this.jointMaxAccelerations[1].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/JointAccelerations", "A3", this.jointMaxAccelerations[2].ToString(CultureInfo.InvariantCulture));
            if (flagFourthAxis)
            {
                Replace(doc, "Robot/JointAccelerations", "A4", this.jointMaxAccelerations[3].ToString(CultureInfo.InvariantCulture));
            }

            Replace(doc, "Robot/Graphics", "detailed", flagDetails.ToString());

            Replace(doc, "Robot/Trail", "detailed", flagDetails.ToString());
            Replace(doc, "Robot/Trail", "active", flagTrail.ToString());
            Replace(doc, "Robot/Trail", "PointSize", trailPointSize.ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Trail", "PointDist", trailDist.ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Trail", "ColorR", trailColor3[0].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Trail", "ColorG", trailColor3[1].ToString(CultureInfo.InvariantCulture));
            Replace(doc, "Robot/Trail", "ColorB", trailColor3[2].ToString(CultureInfo.InvariantCulture));

            // The variable-joint values are written only when they were fully read in Init.
            if (this.m_bVariableJoints)
            {
                Replace(doc, "Robot/VariableJoints", "OffsetX0", this.m_OffsetX0.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetY0", this.m_OffsetY0.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetZ0", this.m_OffsetZ0.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "LengthX0", this.m_LengthX0.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "LengthY0", this.m_LengthY0.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetX1", this.m_OffsetX1.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetY1", this.m_OffsetY1.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetZ1", this.m_OffsetZ1.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetX3", this.m_OffsetX3.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetY3", this.m_OffsetY3.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "OffsetZ3", this.m_OffsetZ3.ToString(CultureInfo.InvariantCulture));
                Replace(doc, "Robot/VariableJoints", "LengthZ3", this.m_LengthZ3.ToString(CultureInfo.InvariantCulture));
            }
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(filename))
            {
                doc.Save(sw);
            }
        }

        /// <summary>
        /// Parses the robot ini file element by element in document order. The Kinematic element
        /// sets flagFourthAxis, and later sections read their A4 attributes only if it is already
        /// true, so Kinematic must come before SoftwareMinMax, JointVelocities and
        /// JointAccelerations in the file. A missing required attribute makes GetAttribute return
        /// null, and float.Parse then throws. That lands in the outer catch, which keeps whatever
        /// was parsed before the failure.
        /// </summary>
        public override void Init(string name, string type, string path)
        {
            RobotName = name;
            RobotType = type;

            // Holds the name of the section being parsed, so the error message in the catch block
            // can point the user to the failing part of the file.
            string step = "not started";

            // Resets the three joint velocities to 90 before parsing, so a file without a
            // JointVelocities element leaves these defaults in place.
            this.jointMaxVelocities[0] = 90;
            this.jointMaxVelocities[1] = 90;
            this.jointMaxVelocities[2] = 90;

            try
            {
                using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(path))
                {
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element)
                        {
                            if (reader.Name == "INFO")
                            {
                                step = "INFO";
                                nm = reader.GetAttribute("NAME");
                                continue;
                            }

                            else
                            if (reader.Name == "Kinematic")
                            {
                                step = "Kinematic";
                                // for the kinematic chain
                                offset.x = float.Parse(reader.GetAttribute("xOffset"), CultureInfo.InvariantCulture);
                                offset.y = float.Parse(reader.GetAttribute("yOffset"), CultureInfo.InvariantCulture);
                                offset.z = float.Parse(reader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);

                                string[] strDirA1 = reader.GetAttribute("dirA1").Split(' ');
                                dirA1 = new Vector3(double.Parse(strDirA1[0], CultureInfo.InvariantCulture), double.Parse(strDirA1[1], CultureInfo.InvariantCulture), double.Parse(strDirA1[2], CultureInfo.InvariantCulture));
                                string[] strDirA2 = reader.GetAttribute("dirA2").Split(' ');
                                dirA2 = new Vector3(double.Parse(strDirA2[0], CultureInfo.InvariantCulture), double.Parse(strDirA2[1], CultureInfo.InvariantCulture), double.Parse(strDirA2[2], CultureInfo.InvariantCulture));
                                string[] strDirA3 = reader.GetAttribute("dirA3").Split(' ');
                                dirA3 = new Vector3(double.Parse(strDirA3[0], CultureInfo.InvariantCulture), double.Parse(strDirA3[1], CultureInfo.InvariantCulture), double.Parse(strDirA3[2], CultureInfo.InvariantCulture));

                                // The matrix holds the three direction vectors with zero
                                // translation. Setting [3,3] to 1 makes it a homogeneous transform
                                // that can be inverted, and its inverse turns a Cartesian
                                // displacement into joint values in SetPosition.
                                this.dirMatrix = new Matrix44(dirA1, dirA2, dirA3, new Vector3(0, 0, 0));
                                this.dirMatrix[3, 3] = 1;
                                this.dirMatrixInv = Matrix44.inverse(this.dirMatrix);

                                // Defaults are set before parsing, so a missing or unparsable
                                // FourthAxis attribute leaves a three-axis robot. The empty catch
                                // turns that case into normal behaviour instead of aborting the
                                // whole file.
                                this.flagFourthAxis = false;
                                this.nrOfAxis = 3;
                                try
                                {
                                    this.flagFourthAxis = bool.Parse(reader.GetAttribute("FourthAxis"));
                                    if (this.flagFourthAxis) this.nrOfAxis = 4;
                                }
                                catch (Exception)
                                {
                                }
                                continue;
                            }

                            else
                            if (reader.Name == "SoftwareMinMax")
                            {
                                step = "SoftwareMinMax";
                                // software min max for axis
                                this.minMaxValues[0, 0] = float.Parse(reader.GetAttribute("A1Min"), CultureInfo.InvariantCulture);
                                this.minMaxValues[0, 1] = float.Parse(reader.GetAttribute("A1Max"), CultureInfo.InvariantCulture);
                                this.minMaxValues[1, 0] = float.Parse(reader.GetAttribute("A2Min"), CultureInfo.InvariantCulture);
                                this.minMaxValues[1, 1] = float.Parse(reader.GetAttribute("A2Max"), CultureInfo.InvariantCulture);
                                this.minMaxValues[2, 0] = float.Parse(reader.GetAttribute("A3Min"), CultureInfo.InvariantCulture);
                                this.minMaxValues[2, 1] = float.Parse(reader.GetAttribute("A3Max"), CultureInfo.InvariantCulture);

                                // A4 limits are read only if FourthAxis was already parsed as true
                                // in an earlier Kinematic element.
                                if (flagFourthAxis)
                                {
                                    this.minMaxValues[3, 0] = float.Parse(reader.GetAttribute("A4Min"), CultureInfo.InvariantCulture);
                                    this.minMaxValues[3, 1] = float.Parse(reader.GetAttribute("A4Max"), CultureInfo.InvariantCulture);
                                }
                                continue;
                            }

                            else
                            if (reader.Name == "JointVelocities")
                            {
                                step = "JointVelocities";
                                // maximum velocity for each axis
                                this.jointMaxVelocities[0] = float.Parse(reader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                this.jointMaxVelocities[1] = float.Parse(reader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                this.jointMaxVelocities[2] = float.Parse(reader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                                if (flagFourthAxis)
                                {
                                    this.jointMaxVelocities[3] = float.Parse(reader.GetAttribute("A4"), CultureInfo.InvariantCulture);
                                }
                                // The cart attribute is optional; without it cartMaxVelocity keeps
                                // its previous value.
                                if (reader.GetAttribute("cart") != null)
                                {
                                    this.cartMaxVelocity = float.Parse(reader.GetAttribute("cart"), CultureInfo.InvariantCulture);
                                }
                            }

                            else
                            if (reader.Name == "JointAccelerations")
                            {
                                // maximum acceleration for each axis
                                this.jointMaxAccelerations[0] = float.Parse(reader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                this.jointMaxAccelerations[1] = float.Parse(reader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                this.jointMaxAccelerations[2] = float.Parse(reader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                                if (flagFourthAxis)
                                {
                                    this.jointMaxAccelerations[3] = float.Parse(reader.GetAttribute("A4"), CultureInfo.InvariantCulture);
                                }
                            }
                            else
                            if (reader.Name == "Trail")
                            {
                                // Trail parsing is delegated, and its values are written back by
                                // WriteToFile through flagTrail, trailPointSize, trailDist and
                                // trailColor3.
                                ReadTrailSettings(reader);
                            }
                            else
                            if (reader.Name == "Graphics")
                            {
                                this.flagDetails = bool.Parse(reader.GetAttribute("detailed"));
                            }
                            else
                            if( reader.Name == "VariableJoints" ) 
                            {
                                // All attributes are fetched first and parsed inside a local try.
                                // A malformed or missing value disables the variable joints and
                                // logs an error, but does not abort reading the rest of the file.
                                // Fields parsed before the failing one keep their new values.
                                string offsetX0 = reader.GetAttribute("OffsetX0");
                                string offsetY0 = reader.GetAttribute("OffsetY0");
                                string offsetZ0 = reader.GetAttribute("OffsetZ0");
                                string lengthX0 = reader.GetAttribute("LengthX0");
                                string lengthY0 = reader.GetAttribute("LengthY0");
                                string offsetX1 = reader.GetAttribute("OffsetX1");
                                string offsetY1 = reader.GetAttribute("OffsetY1");
                                string offsetZ1 = reader.GetAttribute("OffsetZ1");
                                string offsetX3 = reader.GetAttribute("OffsetX3");
                                string offsetY3 = reader.GetAttribute("OffsetY3");
                                string offsetZ3 = reader.GetAttribute("OffsetZ3");
                                string lengthZ3 = reader.GetAttribute("LengthZ3");
                                try
                                {
                                    this.m_OffsetX0 = float.Parse(offsetX0, CultureInfo.InvariantCulture);
                                    this.m_OffsetY0 = float.Parse(offsetY0, CultureInfo.InvariantCulture);
                                    this.m_OffsetZ0 = float.Parse(offsetZ0, CultureInfo.InvariantCulture);
                                    this.m_LengthX0 = float.Parse(lengthX0, CultureInfo.InvariantCulture);
                                    this.m_LengthY0 = float.Parse(lengthY0, CultureInfo.InvariantCulture);
                                    this.m_OffsetX1 = float.Parse(offsetX1, CultureInfo.InvariantCulture);
                                    this.m_OffsetY1 = float.Parse(offsetY1, CultureInfo.InvariantCulture);
                                    this.m_OffsetZ1 = float.Parse(offsetZ1, CultureInfo.InvariantCulture);
                                    this.m_OffsetX3 = float.Parse(offsetX3, CultureInfo.InvariantCulture);
                                    this.m_OffsetY3 = float.Parse(offsetY3, CultureInfo.InvariantCulture);
                                    this.m_OffsetZ3 = float.Parse(offsetZ3, CultureInfo.InvariantCulture);
                                    this.m_LengthZ3 = float.Parse(lengthZ3, CultureInfo.InvariantCulture);
                                    this.m_bVariableJoints = true;
                                }
                                catch (Exception ex)
                                {
                                    log.Error("VisualizationRobotCartesian: VariableJoints tag ill-formed: " + ex.Message);
                                    this.m_bVariableJoints = false;
                                }
                            }
                        }
                    }
                    reader.Close();
                    log.InfoFormat("Robot ini file for {0} read", this.nm);
                }
            }
            catch (Exception e)
            {
                // On any parse or I/O failure the user is shown a message naming the section
                // reached, and the first three joint limits fall back to fixed ranges: 0..1000,
                // 0..400 and 0..2000. Other values keep whatever was set before the failure.
                string message = "Could not read robot ini file!" + System.Environment.NewLine
                    + "Line: " + step + System.Environment.NewLine
                    + "Using standard values.";
                log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})", step, e.Message);
                DataTypes.ComCentral.ShowErrorMessage(message, "Error in Ini File");

                this.minMaxValues[0, 0] = 0;
                this.minMaxValues[0, 1] = 1000;
                this.minMaxValues[1, 0] = 0;
                this.minMaxValues[1, 1] = 400;
                this.minMaxValues[2, 0] = 0;
                this.minMaxValues[2, 1] = 2000;
            }
        }

        /// <summary>
        /// Forward kinematics. The flange position is offset + j[0]·dirA1 + j[1]·dirA2 +
        /// j[2]·dirA3. With offset (100,0,50), the default directions and joints (10,20,30), this
        /// gives (110,30,70). The joint velocity is computed from lastJoints before they are
        /// overwritten at the end, so this order must be kept.
        /// </summary>
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {
            ComputeJointVel(lastJoints, j);
            if (flagCheckJoints) CheckJoints(j);

            Vector3 dvec = this.offset + j[0] * this.dirA1 + j[1] * this.dirA2 + j[2] * this.dirA3;

            // The velocity check gets a copy of the last pose with only the new translation
            // inserted, so lastPos is not touched until the check has run.
            if (flagCheckJoints)
            {
                Matrix44 ddPos = new Matrix44(lastPos);
                ddPos[0, 3] = dvec.x;
                ddPos[1, 3] = dvec.y;
                ddPos[2, 3] = dvec.z;

                CheckCartVelocity(ref ddPos); // check velocity of flange
            }

            this.lastPos.SetColumnVector(3, dvec);

            // The orientation is fixed to diag(1,-1,-1), a 180° turn about x, whatever the
            // previous pose held. The fourth axis then replaces it with a rotation built from the
            // negated j[3].
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    this.lastPos[r, c] = 0.0f;
                }
            }
            this.lastPos[0, 0] = 1;
            this.lastPos[1, 1] = -1;
            this.lastPos[2, 2] = -1;

            if (flagFourthAxis)
                this.lastPos.SetRotationABCDeg(-j[3], 0, 180);

            // Only the first nrOfAxis joints are stored, so j must hold at least that many
            // entries. Slot 6 is copied separately when the base class's linear-axis flag is set.
            for (int i = 0; i < this.nrOfAxis; i++)
            {
                this.lastJoints[i] = j[i];
            }

            if (flagLinearAxis)
            {
                this.lastJoints[6] = j[6];
            }
        }

        /// <summary>
        /// Inverse kinematics. The translation minus the base offset is multiplied by dirMatrixInv
        /// to get the three linear joint values. The joints argument is not read; all values come
        /// from pos. The result is limit-checked and stored in lastJoints.
        /// </summary>
        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            double[] j = new double[9];

            Vector3 vec = pos.GetColumnVector(3);
            vec -= this.offset;

            Vector3 res = this.dirMatrixInv * vec;
            j[0] = res.x;
            j[1] = res.y;
            j[2] = res.z;

            // The fourth joint is the heading of the pose's x-axis in the horizontal plane, in
            // degrees. For example, an x column of (0,1,0) gives atan2(1,0)·rad2deg = 90.
            if (this.flagFourthAxis)
            {
                Vector3 vecX = new Vector3(pos.GetColumnVector(0));
                j[3] = rad2deg * Math.Atan2(vecX.y, vecX.x);
            }
            ComputeJointVel(lastJoints, j);
            CheckJoints(j);

            // pos is passed by reference, so any change the velocity check makes to it is what
            // gets copied into lastPos next.
            CheckCartVelocity(ref pos); // check velocity of flange

            this.lastPos = new Matrix44(pos);

            for (int i = 0; i < this.nrOfAxis; i++)
            {
                this.lastJoints[i] = j[i];
            }

            // set the orientation
            if (this.nrOfAxis == 3)
            {
                for (int r = 0; r < 3; r++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        this.lastPos[r, c] = 0.0f;
                    }
                }
                this.lastPos[0, 0] = 1;
                this.lastPos[1, 1] = -1;
                this.lastPos[2, 2] = -1;
            }
        }

        /// <summary>
        /// Joints 0..2 and the extra slots 6..8 are linear. Joint 3 is angular only when the fourth
        /// axis is enabled, and otherwise throws, as joints 4 and 5 always do. Indices outside 0..8
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        public override JointType GetJointType(int joint)
        {
            if (joint < 0) throw new System.ArgumentOutOfRangeException();
            if (joint >= 9) throw new System.ArgumentOutOfRangeException();
            if (joint < 6 && joint >= 4) throw new System.ArgumentException();

            if (joint == 3)
            {
                if (!flagFourthAxis) throw new System.ArgumentException();

                // The fourth axis is a rotation.
                return JointType.Angular;
            }
            else
            {
                return JointType.Linear;
            }
        }


    }
}
