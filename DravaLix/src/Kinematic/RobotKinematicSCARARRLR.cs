/*
 * Models a four-axis SCARA-style robot, with joint limits, speeds, accelerations and a virtual box
 * for the first three axes read from an XML settings file. Init should run first: it reads the
 * file element by element into inherited fields, and if any read fails it logs the error, shows a
 * dialog and falls back to fixed joint limits. SetJoints and SetPosition pass the stored last
 * joints and the new ones to ComputeJointVel, then run the inherited checks. Both overwrite
 * lastJoints afterwards, so each call's velocities depend on what the previous call stored.
 */
using log4net;
using System;
using System.Linq;
using System.Xml;
using System.Globalization;
using DataTypes;
using System.Windows;

namespace Kinematic
{
    public class RobotKinematicSCARARRLR : RobotKinematic
    {
        /// <summary>
        /// Logger named after the declaring type, which is found by reflection.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        Vector3 wristPoint = new Vector3();   // point of rotatios between joint 3 and 4
        
        public RobotKinematicSCARARRLR()
        {
            // The arrays below hold nine entries, more than the four axes used here; this file
            // writes only indexes 0 to 3 of lastJoints and rows 0 to 2 of minMaxValues.
            nrOfAxis = 4;
            

            lastPos = new Matrix44();
            lastJoints = new double[9];
            lastJointVel = new double[9];
            minMaxValues = new double[9, 2];

            jointMaxVelocities = new double[9];
            // Default speed limits for the first three axes. Init sets them again before parsing,
            // so a file without a JointVelocities element leaves 90 in place.
            jointMaxVelocities[0] = 90;
            jointMaxVelocities[1] = 90;
            jointMaxVelocities[2] = 90;
        }


        ~RobotKinematicSCARARRLR()
        {

        }

        virtual public void Dispose()
        {

        }

        public override void Init(String name, String type, String path)
        {
            RobotName = name;
            RobotType = type;

            // Records the last section reached so that a failed read names it in the error
            // message. It stays "not started" if the file cannot be opened or fails before any
            // known element.
            String line = "not started";
            String robotName = "";
            double[] lenArm = new double[6];

            jointMaxVelocities[0] = 90;
            jointMaxVelocities[1] = 90;
            jointMaxVelocities[2] = 90;

            try
            {
                // read settings from ini file
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    // With a null resolver, the reader does not fetch external resources such as
                    // DTDs while parsing.
                    reader.XmlResolver = null;
                    reader.MoveToContent();

                    // Only element nodes are examined, and each known name is handled on its own.
                    // Sections may therefore come in any order, unknown elements are skipped, and
                    // a repeated element overwrites the earlier values.
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            //get correct robot name
                            if (reader.Name == "INFO")
                            {
                                line = "INFO";
                                robotName = reader.GetAttribute("NAME");
                            } // get kinematic paramters
                            else if (reader.Name == "Kinematic")
                            {
                                line = "Kinematic";
                            }
                            else if (reader.Name == "SoftwareMinMax")
                            {
                                line = "SoftwareMinMax";
                                // float.Parse throws on a missing attribute (null) or on bad text,
                                // which jumps straight to the catch block. InvariantCulture makes
                                // the dot the decimal separator whatever the system locale is.
                                minMaxValues[0, 0] = float.Parse(reader.GetAttribute("A1Min"), CultureInfo.InvariantCulture);
                                minMaxValues[0, 1] = float.Parse(reader.GetAttribute("A1Max"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 0] = float.Parse(reader.GetAttribute("A2Min"), CultureInfo.InvariantCulture);
                                minMaxValues[1, 1] = float.Parse(reader.GetAttribute("A2Max"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 0] = float.Parse(reader.GetAttribute("A3Min"), CultureInfo.InvariantCulture);
                                minMaxValues[2, 1] = float.Parse(reader.GetAttribute("A3Max"), CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "JointVelocities")
                            {
                                line = "JointVelocities";
                                jointMaxVelocities[0] = float.Parse(reader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                jointMaxVelocities[1] = float.Parse(reader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                jointMaxVelocities[2] = float.Parse(reader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                                // The cart attribute is optional; without it, cartMaxVelocity
                                // keeps its previous value.
                                if (reader.GetAttribute("cart") != null)
                                    cartMaxVelocity = float.Parse(reader.GetAttribute("cart"), CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "JointAccelerations")
                            {
                                jointMaxAccelerations[0] = float.Parse(reader.GetAttribute("A1"), CultureInfo.InvariantCulture);
                                jointMaxAccelerations[1] = float.Parse(reader.GetAttribute("A2"), CultureInfo.InvariantCulture);
                                jointMaxAccelerations[2] = float.Parse(reader.GetAttribute("A3"), CultureInfo.InvariantCulture);
                            }
                            else if (reader.Name == "VirtualBox")
                            {
                                line = "VirtualBox";
                                // bool.Parse accepts only "true" or "false", ignoring case, so any
                                // other text for active ends in the catch block.
                                flagVirtualBoxActive = bool.Parse(reader.GetAttribute("active"));
                                virtualBoxMin.x = float.Parse(reader.GetAttribute("xMin"), CultureInfo.InvariantCulture);
                                virtualBoxMax.x = float.Parse(reader.GetAttribute("xMax"), CultureInfo.InvariantCulture);
                                virtualBoxMin.y = float.Parse(reader.GetAttribute("yMin"), CultureInfo.InvariantCulture);
                                virtualBoxMax.y = float.Parse(reader.GetAttribute("yMax"), CultureInfo.InvariantCulture);
                                virtualBoxMin.z = float.Parse(reader.GetAttribute("zMin"), CultureInfo.InvariantCulture);
                                virtualBoxMax.z = float.Parse(reader.GetAttribute("zMax"), CultureInfo.InvariantCulture);
                            }

                        }
                    }

                    reader.Close();
                    log.InfoFormat("Robot ini file for {0} read", robotName);
                }
            }
            catch (Exception ex)
            {
                String failMessageKin = "Could not read kinematic SCARA-LRRR ini file!" + Environment.NewLine + "Line: " + line + Environment.NewLine +
                    "Using standard values.";

                log.ErrorFormat("Could not read kinematic SCARA-LRRR ini file - Line {0} - using standard values ({1})", line, ex.Message);
                DataTypes.ComCentral.ShowErrorMessage(failMessageKin, "Error in Ini File");
                // standard values robot properties
                minMaxValues[0, 0] = 0;
                minMaxValues[0, 1] = 1000;
                minMaxValues[1, 0] = 0;
                minMaxValues[1, 1] = 400;
                minMaxValues[2, 0] = 0;
                minMaxValues[2, 1] = 2000;
            }
        }


        // set joint values and compute joint velocities                                   
        public override void SetJoints(double[] j, bool flagCheckJoints)
        {                         
            // Velocities are computed from the stored joints and the new ones before lastJoints is
            // overwritten below. Reversing that order would compare the new values with
            // themselves. CheckJoints runs only when the caller asks for it.
            ComputeJointVel(lastJoints, j);
            if(flagCheckJoints)
                 CheckJoints(j);
            // Only the first nrOfAxis (4) entries are copied, so j must hold at least four values;
            // any extra entries are ignored.
            for (int i = 0; i < nrOfAxis; i++)
            {
                lastJoints[i] = j[i];
            }
        }


        // compute joints and joint velocities out of position 
		// (This function is used mostly by Jog instructions or one single line IPO to compute joint values)
        public override void SetPosition(Matrix44 pos, double[] joints)
        {
            double[] j = new double[9];
            // first compute joint velocites
            ComputeJointVel(lastJoints, j);

            // check if joint velocities are valid
            CheckJoints(j);

            // check if cartesian velocity is valid
            CheckCartVelocity(ref pos);

            // pos is passed by ref to the cartesian velocity check just above, so the stored pose
            // is whatever that call leaves in pos.
            lastPos = new Matrix44(pos);
            // save last joint values
            for (int i = 0; i < 3; ++i)
            {
                // Only the first three joints are saved here, while SetJoints saves four.
                lastJoints[i] = j[i];
            }
            // ignore orientation, set it to standard values
            for (int i = 0; i < 3; i++)
            {
                for (int j1 = 0; j1 < 3; j1++)
                {
                    lastPos[i, j1] = 0;
                }
            }
            // The 3x3 rotation block is cleared and set to the diagonal 1, -1, -1, a 180 degree
            // turn about x, so the tool z axis points along negative base z whatever orientation
            // came in. Entries outside that block, such as the position, keep their values from
            // pos.
            lastPos[0, 0] = 1;
            lastPos[1, 1] = -1;
            lastPos[2, 2] = -1;
        }
    }
}
