/*
 * Models a Cartesian gantry robot with three linear axes and an optional fourth rotary axis, and
 * keeps its settings in an XML robot file. Init walks the file element by element and fills the
 * base offset, the three axis directions, the direction matrix and its inverse, software limits,
 * velocity and acceleration limits, and display and trail options. WriteToFile loads the same file
 * and overwrites those attributes through Replace, so it expects Init's values to be in place.
 * SetJoints maps joint values to a pose as offset plus each joint times its direction, with a
 * fixed tool orientation. SetPosition maps a pose back through the inverse matrix, which exists
 * only after Init has read a Kinematic element. Both calls run the inherited joint-velocity,
 * joint-limit and Cartesian-velocity checks before they update lastJoints and lastPos.
 */
using DataTypes;
using System;

namespace Kinematic
{
    public class RobotKinematicCartesian3Axis : RobotKinematic
    {
        /// <summary>
        /// Set true only when every VariableJoints attribute parsed in Init, and false when any of
        /// them failed; WriteToFile writes the VariableJoints section only while this is true.
        /// </summary>
        public bool m_bVariableJoints;
         //kinematics
        private float m_OffsetX0;
        /// <summary>
        /// Values of the VariableJoints section, read in Init and written back by WriteToFile.
        /// </summary>
        private float m_OffsetY0;
        private float m_OffsetZ0;
        public float m_LengthX0;
        public float m_LengthY0;
        private float m_OffsetX1;
        private float m_OffsetY1;
        private float m_OffsetZ1;
        private float m_OffsetX3;
        private float m_OffsetY3;
        private float m_OffsetZ3;
        public float m_LengthZ3;       //length of end effector

        /// <summary>
        /// Factor from radians to degrees, about 57.2958; SetPosition uses it to turn the Atan2
        /// result into the fourth joint value.
        /// </summary>
        private double rad2deg = 180.0d / Math.PI;

        /// <summary>
        /// Unit direction of axis A1 in base coordinates; A2 defaults to z and A3 to y, and Init
        /// replaces all three from the Kinematic element.
        /// </summary>
        private DataTypes.Vector3 dirA1 = new Vector3(1.0f,0.0f,0.0f);
        private DataTypes.Vector3 dirA2 = new Vector3(0.0f, 0.0f, 1.0f);
        private DataTypes.Vector3 dirA3 = new Vector3(0.0f, 1.0f, 0.0f);
        /// <summary>
        /// Built in Init from the three directions; its inverse turns a wrist point back into the
        /// three linear joint values in SetPosition.
        /// </summary>
        private DataTypes.Matrix44 dirMatrix = new DataTypes.Matrix44();
        private DataTypes.Matrix44 dirMatrixInv = new DataTypes.Matrix44();

        /// <summary>
        /// Base position of the robot table: SetJoints adds it to the wrist point and SetPosition
        /// subtracts it before inverting.
        /// </summary>
        private DataTypes.Vector3 offset = new Vector3(0.0d, 0.0d, 0.0d);
        private DataTypes.Vector3 wristPoint = new Vector3();

        /// <summary>
        /// True when the Kinematic element enables a rotary fourth axis; it switches nrOfAxis to 4
        /// and enables every A4 read, A4 write and joint-index-3 branch.
        /// </summary>
        private bool flagFourthAxis;
        
        /// <summary>
        /// Read from the Graphics detailed attribute and written to both the Graphics and the Trail
        /// detailed attributes.
        /// </summary>
        public bool flagDetails;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public RobotKinematicCartesian3Axis()
        {
            // Starts with three axes; Init raises this to 4 when FourthAxis is true.
            nrOfAxis = 3;

            lastPos = new Matrix44();
            
            // Joint arrays hold nine slots, so index 6 can be used for the linear axis and indices
            // 6 to 8 stay valid for GetJointType. The first four velocity limits default to 90
            // until Init reads JointVelocities.
            lastJoints = new double[9];
            lastJointVel = new double[9];
            minMaxValues = new double[9,2];
            jointMaxVelocities = new double[9];
            jointMaxVelocities[0] = 90.0d;
            jointMaxVelocities[1] = 90.0d;
            jointMaxVelocities[2] = 90.0d;
            jointMaxVelocities[3] = 90.0d;
        }

        ~RobotKinematicCartesian3Axis()
        {
        }

        
        /// <summary>
        /// Robot name from the INFO element's NAME attribute, kept apart from RobotName, which
        /// comes from Init's name parameter; WriteToFile writes this value back.
        /// </summary>
        private string nm = "";

        /// <summary>
        /// Sets one attribute on the first node that the path selects from the document root, for
        /// example "Robot/Kinematic". A missing attribute is created and appended, while a missing
        /// node only logs a warning, so a file without that section is saved without the value.
        /// </summary>
        private void Replace(System.Xml.XmlDocument doc, string element, string attribute, string value)
        {
            System.Xml.XmlNode xmlAttrib = doc.SelectSingleNode(element);

            if (xmlAttrib != null)
            {
                System.Xml.XmlAttribute valueAttrib = xmlAttrib.Attributes[attribute];

                if (valueAttrib == null)
                {
                    valueAttrib = doc.CreateAttribute(attribute);
                    xmlAttrib.Attributes.Append(valueAttrib);
                }
                valueAttrib.Value = value;
            }
            else
            {
                log.Warn("Saving robot configuration: Could not replace attribute " + attribute + " in element " + element + ", node not found");
            }
        }

        /// <summary>
        /// Writes the robot settings to the robot.ini file
        /// </summary>
        /// <param name="filename">Robot.ini file name</param>
        public override void WriteToFile(string filename)
        {
            // The existing file is loaded and edited in place, so elements and attributes that
            // this method does not touch survive the save. The file must already exist for the
            // reader to open it, and no exception here is caught.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // A null resolver keeps the loader from fetching external DTDs or entities that the
            // file refers to.
            doc.XmlResolver = null;

            using (System.IO.StreamReader sr = new System.IO.StreamReader(filename))
            {
                // The reader is disposed before the writer below opens the same path.
                doc.Load(sr);
            }
            // writing the values back to the robot.ini file
            {
                // info tag 
                Replace(doc, "Robot/INFO", "NAME", nm);

                // offset of the robot table
                Replace(doc, "Robot/Kinematic", "xOffset", offset.x.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Invariant culture writes '.' as the decimal separator, which matches the
                // invariant parsing in Init, so values survive a save-and-load round trip on any
                // locale.
                Replace(doc, "Robot/Kinematic", "yOffset", offset.y.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/Kinematic", "zOffset", offset.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // directions of axis
                Replace(doc, "Robot/Kinematic", "dirA1", dirA1.x.ToString(System.Globalization.CultureInfo.InvariantCulture) +" "+ dirA1.y.ToString(System.Globalization.CultureInfo.InvariantCulture) +" "+dirA1.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/Kinematic", "dirA2", dirA2.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + dirA2.y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + dirA2.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/Kinematic", "dirA3", dirA3.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + dirA3.y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + dirA3.z.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // bool.ToString gives "True" or "False", which bool.Parse in Init accepts.
                Replace(doc, "Robot/Kinematic", "FourthAxis", flagFourthAxis.ToString());

                // axis limits
                Replace(doc, "Robot/SoftwareMinMax", "A1Min", this.minMaxValues[0,0].ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/SoftwareMinMax", "A1Max", this.minMaxValues[0,1].ToString(System.Globalization.CultureInfo.InvariantCulture));

                Replace(doc, "Robot/SoftwareMinMax", "A2Min", this.minMaxValues[1, 0].ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/SoftwareMinMax", "A2Max", this.minMaxValues[1, 1].ToString(System.Globalization.CultureInfo.InvariantCulture));

                Replace(doc, "Robot/SoftwareMinMax", "A3Min", this.minMaxValues[2, 0].ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/SoftwareMinMax", "A3Max", this.minMaxValues[2, 1].ToString(System.Globalization.CultureInfo.InvariantCulture));

                // A4 limits, velocities and accelerations are written only with the fourth axis
                // enabled; otherwise any A4 attributes already in the file stay as they were.
                if (flagFourthAxis == true)
                {
                    Replace(doc, "Robot/SoftwareMinMax", "A4Min", this.minMaxValues[3, 0].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/SoftwareMinMax", "A4Max", this.minMaxValues[3, 1].ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                // joint velocities
                Replace(doc, "Robot/JointVelocities", "A1", this.jointMaxVelocities[0].ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/JointVelocities", "A2", this.jointMaxVelocities[1].ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/JointVelocities", "A3", this.jointMaxVelocities[2].ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (flagFourthAxis == true)
                {
                    Replace(doc, "Robot/JointVelocities", "A4", this.jointMaxVelocities[3].ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                // cartMaxVelocity is always written, although Init reads it only when the
                // attribute is present.
                Replace(doc, "Robot/JointVelocities", "cart", this.cartMaxVelocity.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // joint accelerations
                Replace(doc, "Robot/JointAccelerations", "A1", this.jointMaxAccelerations[0].ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/JointAccelerations", "A2", this.jointMaxAccelerations[1].ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/JointAccelerations", "A3", this.jointMaxAccelerations[2].ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (flagFourthAxis == true)
                {
                    Replace(doc, "Robot/JointAccelerations", "A4", this.jointMaxAccelerations[3].ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                //graphics
                Replace(doc, "Robot/Graphics", "detailed", this.flagDetails.ToString());
                //trail
                Replace(doc, "Robot/Trail", "detailed", flagDetails.ToString());
                Replace(doc, "Robot/Trail", "active", flagTrail.ToString());
                Replace(doc, "Robot/Trail", "PointSize", this.trailPointSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/Trail", "PointDist", this.trailDist.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/Trail", "ColorR", this.trailColor3[0].ToString(System.Globalization.CultureInfo.InvariantCulture)); 
                Replace(doc, "Robot/Trail", "ColorG", this.trailColor3[1].ToString(System.Globalization.CultureInfo.InvariantCulture));
                Replace(doc, "Robot/Trail", "ColorB", this.trailColor3[2].ToString(System.Globalization.CultureInfo.InvariantCulture));

                // VariableJoints values are saved only after a complete, successful parse in Init,
                // so a partly parsed set is not written back.
                if (m_bVariableJoints == true)
                {
                    Replace(doc, "Robot/VariableJoints", "OffsetX0", m_OffsetX0.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/VariableJoints", "OffsetY0", m_OffsetY0.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/VariableJoints", "OffsetZ0", m_OffsetZ0.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/VariableJoints", "LengthX0", m_LengthX0.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/VariableJoints", "LengthY0", m_LengthY0.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/VariableJoints", "OffsetX1", m_OffsetX1.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/VariableJoints", "OffsetY1", m_OffsetY1.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/VariableJoints", "OffsetZ1", m_OffsetZ1.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/VariableJoints", "OffsetX3", m_OffsetX3.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/VariableJoints", "OffsetY3", m_OffsetY3.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/VariableJoints", "OffsetZ3", m_OffsetZ3.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    Replace(doc, "Robot/VariableJoints", "LengthZ3", m_LengthZ3.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

            }

            // Opening the StreamWriter truncates the file before the whole edited document is
            // saved into it.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(filename))
            {
                doc.Save(sw);
            }

        }

        /// <summary>
        /// Reads the robot settings from the robot.ini file
        /// </summary>
        /// <param name="name">Robot Name</param>
        /// <param name="type">Robot Type</param>
        /// <param name="path">Path to the robot.ini file</param>
        public override void Init(string name, string type, string path)
        {
            // The name and type come from the caller and are kept apart from nm, which is read
            // from the file.
            RobotName = name;
            RobotType = type;

            // Holds the last section label reached, so the error message can point to where
            // reading failed. Only the INFO, Kinematic, SoftwareMinMax and JointVelocities
            // branches set it, so a failure in a later section reports the last of these.
            string m_lastLine = "not started";
            // Resetting the first three velocity limits means a file without JointVelocities
            // leaves 90 for A1 to A3; index 3 keeps its current value.
            jointMaxVelocities[0] = 90.0d;
            jointMaxVelocities[1] = 90.0d;
            jointMaxVelocities[2] = 90.0d;

            try
            {
                using (System.Xml.XmlTextReader myXmlReader = new System.Xml.XmlTextReader(path))
                {
                    // MoveToContent stops on the root element and the first Read moves past it, so
                    // the root is never matched against the section names below.
                    myXmlReader.XmlResolver = null;
                    myXmlReader.MoveToContent();

                    {
                        // Every element at any depth is matched by name alone, in file order.
                        // Kinematic must come before SoftwareMinMax, JointVelocities and
                        // JointAccelerations, because those branches read A4 values only once
                        // flagFourthAxis is set.
                        while (myXmlReader.Read())
                        {
                            if (myXmlReader.NodeType == System.Xml.XmlNodeType.Element)
                            {
                                if (myXmlReader.Name == "INFO")
                                {
                                    m_lastLine = "INFO";
                                    nm = myXmlReader.GetAttribute("NAME");
                                }
                                else if (myXmlReader.Name == "Kinematic")
                                {
                                    m_lastLine = "Kinematic";

                                    // A missing attribute makes GetAttribute return null, which
                                    // float.Parse rejects with an exception. That exception ends
                                    // the whole read in the outer catch, and values already parsed
                                    // stay in place.
                                    offset.x = float.Parse(myXmlReader.GetAttribute("xOffset"), System.Globalization.CultureInfo.InvariantCulture);
                                    offset.y = float.Parse(myXmlReader.GetAttribute("yOffset"), System.Globalization.CultureInfo.InvariantCulture);
                                    offset.z = float.Parse(myXmlReader.GetAttribute("zOffset"), System.Globalization.CultureInfo.InvariantCulture);

                                    // comput direction matrix

                                    string[] values = myXmlReader.GetAttribute("dirA1").Split( new char[]{' '});

                                    // Each direction needs at least three space-separated numbers;
                                    // fewer raise an index exception that ends the read.
                                    dirA1 = new Vector3(double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture));

                                    values = myXmlReader.GetAttribute("dirA2").Split(new char[] { ' ' });
                                    dirA2 = new Vector3(double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture));

                                    values = myXmlReader.GetAttribute("dirA3").Split(new char[] { ' ' });
                                    dirA3 = new Vector3(double.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture));
                                    
                                    // The three directions are combined with a zero fourth vector
                                    // into a homogeneous matrix.
                                    dirMatrix = new Matrix44(dirA1, dirA2, dirA3, new Vector3(0.0f, 0.0f, 0.0f));
                                    // The fourth vector is zero, so the matrix can be inverted
                                    // only with a non-zero homogeneous corner. The three
                                    // directions must also be linearly independent for the inverse
                                    // to exist.
                                    dirMatrix[3, 3] = 1.0f;
                                    dirMatrixInv = Matrix44.inverse(dirMatrix);



                                    // Defaults to three axes first; a missing or unparsable
                                    // FourthAxis attribute makes bool.Parse throw, the empty catch
                                    // swallows that, and the robot stays at three axes.
                                    flagFourthAxis = false;
                                    nrOfAxis = 3;
                                    try
                                    {
                                        flagFourthAxis = bool.Parse(myXmlReader.GetAttribute("FourthAxis"));
                                        if (flagFourthAxis)
                                        {
                                            nrOfAxis = 4;
                                        }
                                    }
                                    catch (Exception)
                                    { }  
                                }
                                else if (myXmlReader.Name == "SoftwareMinMax")
                                {
                                    m_lastLine = "SoftwareMinMax";
                                    this.minMaxValues[0, 0] = float.Parse(myXmlReader.GetAttribute("A1Min"), System.Globalization.CultureInfo.InvariantCulture);
                                    this.minMaxValues[0, 1] = float.Parse(myXmlReader.GetAttribute("A1Max"), System.Globalization.CultureInfo.InvariantCulture);

                                    this.minMaxValues[1, 0] = float.Parse(myXmlReader.GetAttribute("A2Min"), System.Globalization.CultureInfo.InvariantCulture);
                                    this.minMaxValues[1, 1] = float.Parse(myXmlReader.GetAttribute("A2Max"), System.Globalization.CultureInfo.InvariantCulture);

                                    this.minMaxValues[2, 0] = float.Parse(myXmlReader.GetAttribute("A3Min"), System.Globalization.CultureInfo.InvariantCulture);
                                    this.minMaxValues[2, 1] = float.Parse(myXmlReader.GetAttribute("A3Max"), System.Globalization.CultureInfo.InvariantCulture);
                                    
                                    if (flagFourthAxis)
                                    {
                                        this.minMaxValues[3, 0] = float.Parse(myXmlReader.GetAttribute("A4Min"), System.Globalization.CultureInfo.InvariantCulture);
                                        this.minMaxValues[3, 1] = float.Parse(myXmlReader.GetAttribute("A4Max"), System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                }
                                else if (myXmlReader.Name == "JointVelocities")
                                {
                                    m_lastLine = "JointVelocities";

                                    this.jointMaxVelocities[0] = float.Parse(myXmlReader.GetAttribute("A1"), System.Globalization.CultureInfo.InvariantCulture);
                                    this.jointMaxVelocities[1] = float.Parse(myXmlReader.GetAttribute("A2"), System.Globalization.CultureInfo.InvariantCulture);
                                    this.jointMaxVelocities[2] = float.Parse(myXmlReader.GetAttribute("A3"), System.Globalization.CultureInfo.InvariantCulture);
                                    if (flagFourthAxis)
                                    {
                                        this.jointMaxVelocities[3] = float.Parse(myXmlReader.GetAttribute("A4"), System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    if (myXmlReader.GetAttribute("cart") != null)
                                    {
                                        this.cartMaxVelocity = float.Parse(myXmlReader.GetAttribute("cart"), System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                }
                                else if (myXmlReader.Name == "JointAccelerations")
                                {
                                    this.jointMaxAccelerations[0] = float.Parse(myXmlReader.GetAttribute("A1"), System.Globalization.CultureInfo.InvariantCulture);
                                    this.jointMaxAccelerations[1] = float.Parse(myXmlReader.GetAttribute("A2"), System.Globalization.CultureInfo.InvariantCulture);
                                    this.jointMaxAccelerations[2] = float.Parse(myXmlReader.GetAttribute("A3"), System.Globalization.CultureInfo.InvariantCulture);
                                    if (flagFourthAxis)
                                    {
                                        this.jointMaxAccelerations[3] = float.Parse(myXmlReader.GetAttribute("A4"), System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                }
                                else if (myXmlReader.Name == "Graphics")
                                {
                                    // A missing detailed attribute makes bool.Parse throw and ends
                                    // the read in the outer catch.
                                    flagDetails = bool.Parse(myXmlReader.GetAttribute("detailed"));
                                }
                                else if (myXmlReader.Name == "Trail")
                                {
                                    // trail
                                    ReadTrailSettings(myXmlReader);
                                }
                                else if (myXmlReader.Name == "VariableJoints")
                                {
                                    // All twelve strings are fetched first and parsed in a local
                                    // try, so a bad or missing value disables variable joints
                                    // without ending the rest of the file read. Fields parsed
                                    // before the failing one keep their new values.
                                    string sOffsetX0 = myXmlReader.GetAttribute("OffsetX0");
                                    string sOffsetY0 = myXmlReader.GetAttribute("OffsetY0");
                                    string sOffsetZ0 = myXmlReader.GetAttribute("OffsetZ0");
                                    string sLengthX0 = myXmlReader.GetAttribute("LengthX0");
                                    string sLengthY0 = myXmlReader.GetAttribute("LengthY0");

                                    string sOffsetX1 = myXmlReader.GetAttribute("OffsetX1");
                                    string sOffsetY1 = myXmlReader.GetAttribute("OffsetY1");
                                    string sOffsetZ1 = myXmlReader.GetAttribute("OffsetZ1");

                                    string sOffsetX3 = myXmlReader.GetAttribute("OffsetX3");
                                    string sOffsetY3 = myXmlReader.GetAttribute("OffsetY3");
                                    string sOffsetZ3 = myXmlReader.GetAttribute("OffsetZ3");
                                    string sLengthZ3 = myXmlReader.GetAttribute("LengthZ3");

                                    try
                                    {
                                        m_OffsetX0 = float.Parse(sOffsetX0, System.Globalization.CultureInfo.InvariantCulture);
                                        m_OffsetY0 = float.Parse(sOffsetY0, System.Globalization.CultureInfo.InvariantCulture);
                                        m_OffsetZ0 = float.Parse(sOffsetZ0, System.Globalization.CultureInfo.InvariantCulture);
                                        m_LengthX0 = float.Parse(sLengthX0, System.Globalization.CultureInfo.InvariantCulture);
                                        m_LengthY0 = float.Parse(sLengthY0, System.Globalization.CultureInfo.InvariantCulture);

                                        m_OffsetX1 = float.Parse(sOffsetX1, System.Globalization.CultureInfo.InvariantCulture);
                                        m_OffsetY1 = float.Parse(sOffsetY1, System.Globalization.CultureInfo.InvariantCulture);
                                        m_OffsetZ1 = float.Parse(sOffsetZ1, System.Globalization.CultureInfo.InvariantCulture);

                                        m_OffsetX3 = float.Parse(sOffsetX3, System.Globalization.CultureInfo.InvariantCulture);
                                        m_OffsetY3 = float.Parse(sOffsetY3, System.Globalization.CultureInfo.InvariantCulture);
                                        m_OffsetZ3 = float.Parse(sOffsetZ3, System.Globalization.CultureInfo.InvariantCulture);
                                        m_LengthZ3 = float.Parse(sLengthZ3, System.Globalization.CultureInfo.InvariantCulture);

                                        m_bVariableJoints = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Error("VisualizationRobotCartesian: VariableJoints tag ill-formed: " + ex.Message);

                                        m_bVariableJoints = false;
                                    }
                                }
                            }
                        }
                        myXmlReader.Close();
                        log.InfoFormat("Robot ini file for {0} read", nm);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure above lands here: the error is logged and shown with the section
                // label, and limits for the first three axes fall back to 0 to 1000, 0 to 400 and
                // 0 to 2000. Elements after the failing one are not read, so their fields keep
                // whatever values they had.
                string message = 
                    "Could not read robot ini file!" + System.Environment.NewLine +
                    "Line: " + m_lastLine + System.Environment.NewLine +
                    "Using standard values.";
                log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})", m_lastLine, e.Message);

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
        /// Transforms from joint angles to positions and orientation
        /// </summary>
        /// <param name="j">Joint values</param>
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {
            // The joint velocity is computed from lastJoints before this call overwrites them, so
            // it sees the previous joint values.
            ComputeJointVel(lastJoints, j);

            if (flagCheckJoints)
            {
                CheckJoints(j);
            }

            // The wrist point is the offset plus each joint value times its axis direction. For
            // example, with a zero offset, the default directions and joints 100, 50, 20, it is
            // (100, 20, 50), because A2 runs along z and A3 along y.
            DataTypes.Vector3 wristPoint = offset + j[0] * dirA1 + j[1] * dirA2 + j[2] * dirA3;

            // check wrist cart velocity
            if (flagCheckJoints)
            {
                // The Cartesian check receives the previous orientation from lastPos with the new
                // translation, and it runs before lastPos is updated, so lastPos still holds the
                // previous pose at that point.
                DataTypes.Matrix44 wristPos = new Matrix44(lastPos);
                wristPos[0, 3] = wristPoint.x;
                wristPos[1, 3] = wristPoint.y;
                wristPos[2, 3] = wristPoint.z;

                CheckCartVelocity(ref wristPos);
            }
            lastPos.SetColumnVector(3, wristPoint);


            // The 3×3 orientation block is cleared and then set to diag(1, -1, -1), a 180° turn
            // about x that points the tool z axis down along -z.
            for (int i = 0; i < 3; i++)
            {
                for (int c = 0; c < 3; c++)
                {
                    lastPos[i, c] = 0.0f;
                }
            }

            lastPos[0, 0] = 1.0f; lastPos[1, 1] = -1.0f; lastPos[2, 2] = -1.0f; // bolt holes towards top


            // With a fourth axis, the orientation is set from angles instead, using the joint
            // value with its sign inverted.
            if (flagFourthAxis)
            {
                lastPos.SetRotationABCDeg(-j[3], 0.0, 180.0);
            }

            // Only the active axes are stored, three or four, plus index 6 when flagLinearAxis is
            // set. j must therefore be long enough for those indices.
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
        /// Transforms from position and orientation to joint angles
        /// </summary>
        /// <param name="pos">Position </param>
        /// <param name="joints">Current robot joints</param>
        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            // Nine slots to match the joint arrays; entries not set below stay zero.
            double[] j = new double[9];
            
            // Only the translation column of pos is used for the linear axes. It is shifted by the
            // offset and mapped through the inverse direction matrix. With directions 1 0 0, 0 0 1
            // and 0 1 0, that matrix swaps y and z and is its own inverse, so wrist (110, 20, 50)
            // with offset (10, 0, 0) gives joints 100, 50, 20.
            Vector3 pWrist = pos.GetColumnVector(3);
            pWrist -= offset;
            Vector3 pJoints = dirMatrixInv * pWrist;

            j[0] = pJoints.x;
            j[1] = pJoints.y;
            j[2] = pJoints.z;

            // The fourth joint is the heading of the tool x axis in the xy-plane. For example, a
            // column 0 of (0, 1, 0) gives Atan2(1, 0) = π/2, which is 90 degrees.
            if (flagFourthAxis)
            {
                Vector3 dir = new Vector3( pos.GetColumnVector(0) );
                j[3] =rad2deg* Math.Atan2( dir.y, dir.x );
            }

            // Velocity and limit checks run on every call here, unlike SetJoints, where they are
            // optional. Both run before lastJoints is overwritten.
            ComputeJointVel(lastJoints, j);
            CheckJoints(j);

            // axis velocities
            CheckCartVelocity(ref pos);
            lastPos = new Matrix44(pos);
            
            for (int i = 0; i < this.nrOfAxis; i++)
            {
                this.lastJoints[i] = j[i];
            }

            // With three axes, the stored orientation is replaced by the same fixed diag(1, -1,
            // -1) used in SetJoints. With four, the requested orientation is kept.
            if (nrOfAxis == 3)
            {
                for (int i = 0; i < 3; i++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        lastPos[i, c] = 0.0f;
                    }
                }
                lastPos[0, 0] = 1.0f; lastPos[1, 1] = -1.0f; lastPos[2, 2] = -1.0f;
            }
        }

        /// <summary>
        /// Gets the joint type of the robot joint
        /// </summary>
        /// <param name="joint">Zero-based Joint Index</param>
        /// <returns>Joint type of the joint</returns>
        public override JointType GetJointType(int joint)
        {
            // Valid indices are 0 to 3 and 6 to 8. Indices outside 0 to 8 throw
            // ArgumentOutOfRangeException, while 4 and 5, and 3 without a fourth axis, throw
            // ArgumentException. Indices 0 to 2 and 6 to 8 report Linear.
            if (joint < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (joint >= 9)
            {
                throw new ArgumentOutOfRangeException();
            }
            if ((joint < 6) && (joint >= 4))
            {
                throw new ArgumentException();
            }

            if ((joint == 3) && !(flagFourthAxis))
            {
                throw new ArgumentException();
            }

            // The fourth axis is the rotation about the tool axis; every other index is linear.
            if (joint == 3)
            {
                return JointType.Angular;
            }
            return JointType.Linear;
        }
    }
}
