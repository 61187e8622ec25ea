/*
 * Models a Cartesian robot with three linear axes and an optional fourth rotary axis. Init reads
 * the geometry, limits, velocities, accelerations and a virtual box from an XML file, and falls
 * back to built-in values if anything throws. SetJoints does forward kinematics: it adds each
 * joint value times its axis direction to a fixed offset and builds a downward-facing pose.
 * SetPosition inverts this with the inverse direction matrix and takes the fourth-axis angle from
 * the tool's x column. Both compute joint velocities against lastJoints before overwriting them.
 * dirMatrixInv is only rebuilt in Init, so Init must run before SetPosition uses file directions.
 */
using System;
using System.Globalization;
using System.Xml;

using DataTypes;

namespace Kinematic
{
    /// <summary>
    /// Kinematics for a robot whose first three joints are straight translations along configurable
    /// directions.
    /// </summary>
    public class RobotKinematicCartesian : RobotKinematic  
    {
        /// <summary>
        /// Link lengths from the Kinematic element or the fallback values; SetJoints and
        /// SetPosition do not read them.
        /// </summary>
        private float lx,ly,lz;
        /// <summary>
        /// When true, joint index 3 is a rotation in degrees about the tool axis and nrOfAxis
        /// becomes 4.
        /// </summary>
        private bool flagFourthAxis;

        private double deg2rad = (Math.PI/180.0);
        /// <summary>
        /// Used by SetPosition to turn the Atan2 result into the degree value stored in joint 3.
        /// </summary>
        private double rad2deg = (180.0/Math.PI);

        /// <summary>
        /// Default axis directions: joint 1 moves along x, joint 2 along z and joint 3 along y.
        /// </summary>
        private Vector3 dirA1 = new Vector3(1.0f,0.0f,0.0f);
        private Vector3 dirA2 = new Vector3(0.0f,0.0f,1.0f);
        private Vector3 dirA3 = new Vector3(0.0f,1.0f,0.0f);
        private Matrix44 dirMatrix = new Matrix44();
        /// <summary>
        /// Maps a world displacement back to joint values, which only works if the three directions
        /// are linearly independent.
        /// </summary>
        private Matrix44 dirMatrixInv = new Matrix44();
        /// <summary>
        /// World position of the tool when all linear joints are zero.
        /// </summary>
        private Vector3 offset = new Vector3(0.0,0.0,0.0);

        // Wristpose:
        Vector3 wristPoint = new Vector3();

        /// <summary>
        /// Arrays have nine slots so that index 6, the linear-axis joint, and the base class's
        /// nine-entry layout fit; the first four velocity limits start at 90.
        /// </summary>
        public RobotKinematicCartesian()
        {
            this.nrOfAxis = 3;
            lastPos = new Matrix44();
            lastJoints = new double[9];
            lastJointVel = new double[9];
            minMaxValues = new double[9,2];
            jointMaxVelocities = new double[9];
            for (int i = 0; i < 4; i++)
            {
                this.jointMaxVelocities[i] = 90;
            }
        }

        ~RobotKinematicCartesian()
        {
        }

        public virtual void Dispose()	
        {
		}

        // virtual
        public override void Init(string name, string type, string path)
        {
            // Sections are recognised by element name in any order, but A4 values are only read if
            // a Kinematic element with FourthAxis true came earlier in the file.
            RobotName = name;

            RobotType = type;
            // Records the last section entered so the error message can say where parsing failed;
            // JointAccelerations does not update it.
            string lastLine = "not started";
            string iniName = "";

            // Resets the first three velocity limits so a file without a JointVelocities element
            // still gets 90 for them.
            for (int i = 0; i < 3; i++)
            {
                this.jointMaxVelocities[i] = 90;
            }

            try
            {
                // A missing or unreadable file throws here and goes straight to the fallback
                // values.
                XmlTextReader myXmlTextReader = new XmlTextReader(path);

                // Parse the file and display each of the nodes.
                myXmlTextReader.MoveToContent();
                // A required attribute that is absent makes GetAttribute return null, and
                // float.Parse then throws, which aborts the whole read.
                while (myXmlTextReader.Read())
                {
                    switch (myXmlTextReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (myXmlTextReader.Name == "INFO")
                            {
                                lastLine = "INFO";
                                iniName = myXmlTextReader.GetAttribute("NAME");
                            }

                            if (myXmlTextReader.Name == "Kinematic")
                            {
                                lastLine = "Kinematic";

                                // Values are parsed with the invariant culture, so the file uses
                                // a dot as decimal separator on every machine.
                                this.lx = float.Parse(myXmlTextReader.GetAttribute("lx"), CultureInfo.InvariantCulture);
                                this.ly = float.Parse(myXmlTextReader.GetAttribute("ly"), CultureInfo.InvariantCulture);
                                this.lz = float.Parse(myXmlTextReader.GetAttribute("lz"), CultureInfo.InvariantCulture);

                                this.offset.x = float.Parse(myXmlTextReader.GetAttribute("xOffset"), CultureInfo.InvariantCulture);
                                this.offset.y = float.Parse(myXmlTextReader.GetAttribute("yOffset"), CultureInfo.InvariantCulture);
                                this.offset.z = float.Parse(myXmlTextReader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);

                                // Directions:
                                string[] sep = {" "};
                                // Splits on single spaces with empty entries kept, so "0 0 1"
                                // gives (0,0,1), but a doubled space yields an empty entry that
                                // fails to parse.
                                string[] attribs = myXmlTextReader.GetAttribute("dirA1").Split(sep, StringSplitOptions.None);
                                this.dirA1 = new Vector3(Convert.ToDouble(attribs[0], CultureInfo.InvariantCulture), Convert.ToDouble(attribs[1], CultureInfo.InvariantCulture), Convert.ToDouble(attribs[2], CultureInfo.InvariantCulture));
                                attribs = myXmlTextReader.GetAttribute("dirA2").Split(sep, StringSplitOptions.None);
                                this.dirA2 = new Vector3(Convert.ToDouble(attribs[0], CultureInfo.InvariantCulture), Convert.ToDouble(attribs[1], CultureInfo.InvariantCulture), Convert.ToDouble(attribs[2], CultureInfo.InvariantCulture));
                                attribs = myXmlTextReader.GetAttribute("dirA3").Split(sep, StringSplitOptions.None);
                                this.dirA3 = new Vector3(Convert.ToDouble(attribs[0], CultureInfo.InvariantCulture), Convert.ToDouble(attribs[1], CultureInfo.InvariantCulture), Convert.ToDouble(attribs[2], CultureInfo.InvariantCulture));
                                // The fourth vector is zero and [3,3] is set to 1, so the matrix
                                // is a homogeneous transform with no translation and can be
                                // inverted.
                                this.dirMatrix = new Matrix44(dirA1, dirA2, dirA3, new Vector3(0.0f, 0.0f, 0.0f));
                                this.dirMatrix[3, 3] = 1.0f;
                                this.dirMatrixInv = Matrix44.inverse(dirMatrix);
                                flagFourthAxis = false;
                                nrOfAxis = 3;
                                // FourthAxis is optional: bool.Parse throws on a missing or
                                // malformed value, the exception is swallowed, and the robot stays
                                // at three axes.
                                try
                                {
                                    flagFourthAxis = bool.Parse(myXmlTextReader.GetAttribute("FourthAxis"));
                                    if (flagFourthAxis)
                                        nrOfAxis = 4;
                                }
                                catch (Exception)
                                {
                                }
                            }


                            if (myXmlTextReader.Name == "SoftwareMinMax")
                            {
                                lastLine = "SoftwareMinMax";

                                // Limits are stored as doubles but parsed as floats, so they keep
                                // float precision only.
                                this.minMaxValues[0, 0] = float.Parse(myXmlTextReader.GetAttribute("A1Min"), CultureInfo.InvariantCulture);
                                this.minMaxValues[0, 1] = float.Parse(myXmlTextReader.GetAttribute("A1Max"), CultureInfo.InvariantCulture);

                                this.minMaxValues[1, 0] = float.Parse(myXmlTextReader.GetAttribute("A2Min"), CultureInfo.InvariantCulture);
                                this.minMaxValues[1, 1] = float.Parse(myXmlTextReader.GetAttribute("A2Max"), CultureInfo.InvariantCulture);

                                this.minMaxValues[2, 0] = float.Parse(myXmlTextReader.GetAttribute("A3Min"), CultureInfo.InvariantCulture);
                                this.minMaxValues[2, 1] = float.Parse(myXmlTextReader.GetAttribute("A3Max"), CultureInfo.InvariantCulture);

                                if (flagFourthAxis)
                                {
                                    this.minMaxValues[3, 0] = float.Parse(myXmlTextReader.GetAttribute("A4Min"), CultureInfo.InvariantCulture);
                                    this.minMaxValues[3, 1] = float.Parse(myXmlTextReader.GetAttribute("A4Max"), CultureInfo.InvariantCulture);
                                }
                            }

                            else if (myXmlTextReader.Name == "JointVelocities")
                            {
                                lastLine = "JointVelocities";

                                this.jointMaxVelocities[0] = float.Parse(myXmlTextReader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                this.jointMaxVelocities[1] = float.Parse(myXmlTextReader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                this.jointMaxVelocities[2] = float.Parse(myXmlTextReader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                                if (flagFourthAxis)
                                    this.jointMaxVelocities[3] = float.Parse(myXmlTextReader.GetAttribute("A4"), CultureInfo.InvariantCulture);
                            }
                            else if (myXmlTextReader.Name == "JointAccelerations")
                            {
                                // jointMaxAccelerations is allocated by RobotKinematic with nine entries.
                                this.jointMaxAccelerations[0] = float.Parse(myXmlTextReader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                this.jointMaxAccelerations[1] = float.Parse(myXmlTextReader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                this.jointMaxAccelerations[2] = float.Parse(myXmlTextReader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                                if (flagFourthAxis)
                                {
                                    this.jointMaxAccelerations[3] = float.Parse(myXmlTextReader.GetAttribute("A4"), CultureInfo.InvariantCulture);
                                }
                            }
                            else if (myXmlTextReader.Name == "VirtualBox")
                            {
                                lastLine = "VirtualBox";
                                // active must be exactly a value bool.Parse accepts, such as
                                // "true" or "False", or the whole file falls back.
                                this.flagVirtualBoxActive = bool.Parse(myXmlTextReader.GetAttribute("active"));
                                this.virtualBoxMin.x = float.Parse(myXmlTextReader.GetAttribute("xMin"), CultureInfo.InvariantCulture);
                                this.virtualBoxMax.x = float.Parse(myXmlTextReader.GetAttribute("xMax"), CultureInfo.InvariantCulture);
                                this.virtualBoxMin.y = float.Parse(myXmlTextReader.GetAttribute("yMin"), CultureInfo.InvariantCulture);
                                this.virtualBoxMax.y = float.Parse(myXmlTextReader.GetAttribute("yMax"), CultureInfo.InvariantCulture);
                                this.virtualBoxMin.z = float.Parse(myXmlTextReader.GetAttribute("zMin"), CultureInfo.InvariantCulture);
                                this.virtualBoxMax.z = float.Parse(myXmlTextReader.GetAttribute("zMax"), CultureInfo.InvariantCulture);
                            }
                            break;
                        case XmlNodeType.EndElement: //Display the end of the element.
                            break;
                    }
                }

                // Reached only when parsing finished; on an exception the reader is left to the
                // catch path.
                myXmlTextReader.Close();

                log.InfoFormat("Robot ini file for {0} read", iniName);
            }
            catch (Exception e)
            {
                // The user sees the section where parsing stopped, and the log also records the
                // exception message.
                string ErrorStr = "Could not read robot ini file!" + Environment.NewLine;
                ErrorStr = ErrorStr + "Line: " + lastLine + Environment.NewLine;
                ErrorStr += "Using standard values.";

                log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})",lastLine,e.Message);

                DataTypes.ComCentral.ShowErrorMessage(ErrorStr, "Error in Ini File");

                // Only the lengths and the three axis limits are reset; offset, directions,
                // velocities and the fourth-axis flag keep whatever was parsed before the failure.
                this.lx = 1000;
                this.ly = 400;
                this.lz = 200;

                this.minMaxValues[0, 0] = 0.0;
                this.minMaxValues[0, 1] = 1000.0;

                this.minMaxValues[1, 0] = 0.0;
                this.minMaxValues[1, 1] = 400.0;

                this.minMaxValues[2, 0] = 0.0;
                this.minMaxValues[2, 1] = 2000.0;
            }
        }

        // virtual
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {
            // compute Velocities:
            ComputeJointVel(this.lastJoints, j);

            // Check Limits:
            if (flagCheckJoints)
                CheckJoints(j);

            // With default directions and zero offset, joints (100, 50, 20) give
            // (100,0,0)+(0,0,50)+(0,20,0) = (100, 20, 50).
            Vector3 pos = this.offset + j[0] * this.dirA1 + j[1] * this.dirA2 + j[2] * this.dirA3;
            lastPos.SetColumnVector(3, pos);

            // rot:
            for (int i = 0; i < 3; i++)
            {
                for (int k = 0; k < 3; k++)
                    lastPos[i, k] = 0.0f;
            }
            // Fixed orientation diag(1,-1,-1), a half turn about x, so the tool z axis points
            // down.
            lastPos[0, 0] = 1.0f;
            lastPos[1, 1] = -1.0f;
            lastPos[2, 2] = -1.0f;

            // rotate 4. axis:
            if (this.flagFourthAxis)
                this.lastPos.SetRotationABCDeg(-j[3], 0, 180);


            // Update LastJoints:
            for (int i = 0; i < this.nrOfAxis; i++)
            {
                // Only now are lastJoints overwritten, after ComputeJointVel has used the previous
                // values; entries beyond nrOfAxis stay unchanged.
                this.lastJoints[i] = j[i];
            }

            // Index 6 carries the extra linear axis when the base class enables it.
            if (flagLinearAxis)
                lastJoints[6] = j[6];
        }

        // position in m
        // abc in rad
        // virtual
        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            // Unused entries stay zero; the joints argument is not read here.
            double[] j = new double[9];

            // Compute new Joints:
            Vector3 p3 = pos.GetColumnVector(3);

            // Point correct Offset:
            p3 = p3 - this.offset;

            // Point correct rotation
            Vector3 p4 = this.dirMatrixInv * p3;

            // Joints:
            j[0] = p4.x;
            // With default directions the inverse swaps y and z, so position (100, 20, 50) gives
            // joints (100, 50, 20), matching the forward example in SetJoints.
            j[1] = p4.y;
            j[2] = p4.z;

            // solver 4. axis depending on the orientation of the tool
            if (this.flagFourthAxis)
            {
                Vector3 toolAngle = new Vector3(pos.GetColumnVector(0));
                // Angle of the tool x column in the xy plane: a column of (0,1,0) gives 90
                // degrees; the result lies between -180 and 180.
                j[3] = this.rad2deg * Math.Atan2(toolAngle.y, toolAngle.x);
            }

            // Compute Velocities
            ComputeJointVel(this.lastJoints, j);

            // Check
            CheckJoints(j);

            // set Position
            lastPos = new Matrix44(pos);

            // Update LastJoints:
            for (int i = 0; i < this.nrOfAxis; i++)
            {
                // As in SetJoints, the velocities were computed from the old values first. Unlike
                // SetJoints, limits are checked on every call.
                this.lastJoints[i] = j[i];
            }

            // Normalize for 3 axes robot to a downward form
            if (this.nrOfAxis == 3)
            {
                // A three-axis robot cannot rotate the tool, so the requested orientation is
                // replaced by the fixed downward pose; with four axes the given rotation is kept.
                for (int i = 0; i < 3; i++)
                {
                    for (int k = 0; k < 3; k++)
                        lastPos[i, k] = 0.0f;
                }
                lastPos[0, 0] = 1.0f;
                lastPos[1, 1] = -1.0f;
                lastPos[2, 2] = -1.0f;
            }
        }

    }
}
