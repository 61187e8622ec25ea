/*
 * Models a Cartesian robot with three linear axes. Each joint value moves the flange along its own
 * configurable direction vector, starting from a base offset. An optional fourth rotary axis turns
 * the flange about the vertical. Init fills the geometry, limits and speeds from an XML file, and
 * WriteToFile writes the same values back. SetJoints is the forward transform and SetPosition the
 * inverse; both update the shared lastPos and lastJoints. SetPosition relies on dirMatrixInv,
 * which Init builds only when the file has a Kinematic element.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Globalization;
using log4net;
using System.Xml;
using DataTypes;

namespace Kinematic
{
	public class RobotKinematicParallel2Axis : RobotKinematic
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public bool m_bVariableJoints = false;
		private float m_OffsetX0 = 0;
		private float m_OffsetY0 = 0;
		private float m_OffsetZ0 = 0;
		public float m_LengthX0 = 0;
		public float m_LengthY0 = 0;
		private float m_OffsetX1 = 0;
		private float m_OffsetY1 = 0;
		private float m_OffsetZ1 = 0;
		private float m_OffsetX3 = 0;
		private float m_OffsetY3 = 0;
		private float m_OffsetZ3 = 0;
		public float m_LengthZ3 = 0;

		/// <summary>
		/// Default axis directions: A1 along x, A2 along z, A3 along y. With a zero offset, joints
		/// (100, 50, 20) give the position (100, 20, 50).
		/// </summary>
		private DataTypes.Vector3 dirA1 = new DataTypes.Vector3(1, 0, 0);
		private DataTypes.Vector3 dirA2 = new DataTypes.Vector3(0, 0, 1);
		private DataTypes.Vector3 dirA3 = new DataTypes.Vector3(0, 1, 0);

		/// <summary>
		/// dirMatrix turns joint values into a Cartesian displacement. Its inverse turns a
		/// displacement back into joint values, so the two must be rebuilt together whenever a
		/// direction vector changes.
		/// </summary>
		private DataTypes.Matrix44 dirMatrix = new DataTypes.Matrix44();
		private DataTypes.Matrix44 dirMatrixInv = new DataTypes.Matrix44();
		private DataTypes.Vector3 offset = new DataTypes.Vector3(0, 0, 0);
		private string nm = "";
		/// <summary>
		/// Decides whether index 3 is a rotary flange axis and whether the A4 entries are read and
		/// written.
		/// </summary>
		private bool flagFourthAxis = false;
		/// <summary>
		/// Read only from the Graphics element, but WriteToFile writes it to both Graphics and
		/// Trail.
		/// </summary>
		public bool flagDetails = false;

		/// <summary>
		/// Sets defaults for all 9 joint slots. Indexes 6 to 8 hold external axes, and
		/// nrOfRobotAxis becomes 4 only if Init finds a fourth axis.
		/// </summary>
		public RobotKinematicParallel2Axis()
			: base()
		{
			nrOfRobotAxis = 3;
			for(int ii=0; ii<9; ii++) { 
				jointMaxVelocities[ii] = 100.0;
			    jointAccelerations[ii] = 100.0;
			    jointAccelerationIncs[ii] = 100.0;
            }
			cartAcceleration = 1000.0;
			cartAccelerationInc = 2000.0;

		}

		~RobotKinematicParallel2Axis()
		{
		}

		/// <summary>
		/// Every number is written with the invariant culture, so Init's invariant parsing reads it
		/// back the same on any locale. Booleans come out as "True" or "False", which bool.Parse
		/// accepts again.
		/// </summary>
		public override void WriteToFile(System.Xml.XmlDocument xmlDoc)
		{
			Replace(xmlDoc, "Robot/INFO", "NAME", nm);
			Replace(xmlDoc,"Robot/Kinematic","xOffset",offset.x.ToString(CultureInfo.InvariantCulture));
            Replace(xmlDoc,"Robot/Kinematic","yOffset",offset.y.ToString(CultureInfo.InvariantCulture));
            Replace(xmlDoc,"Robot/Kinematic","zOffset",offset.z.ToString(CultureInfo.InvariantCulture));

            Replace(xmlDoc,"Robot/Kinematic","dirA1",dirA1.x.ToString(CultureInfo.InvariantCulture)+" "+dirA1.y.ToString(CultureInfo.InvariantCulture)+" "+dirA1.z.ToString(CultureInfo.InvariantCulture));
            Replace(xmlDoc,"Robot/Kinematic","dirA2",dirA2.x.ToString(CultureInfo.InvariantCulture)+" "+dirA2.y.ToString(CultureInfo.InvariantCulture)+" "+dirA2.z.ToString(CultureInfo.InvariantCulture));
            Replace(xmlDoc,"Robot/Kinematic","dirA3",dirA3.x.ToString(CultureInfo.InvariantCulture)+" "+dirA3.y.ToString(CultureInfo.InvariantCulture)+" "+dirA3.z.ToString(CultureInfo.InvariantCulture));
		    Replace(xmlDoc,"Robot/Kinematic","FourthAxis",flagFourthAxis.ToString());

		    // Row i holds the limits of axis i+1: column 0 is the minimum and column 1 the
		    // maximum.
		    double[,] m = MinMaxValuesConfig;

			Replace(xmlDoc, "Robot/SoftwareMinMax", "A1Min", m[0, 0].ToString(CultureInfo.InvariantCulture));
			Replace(xmlDoc, "Robot/SoftwareMinMax", "A1Max", m[0, 1].ToString(CultureInfo.InvariantCulture));
			Replace(xmlDoc, "Robot/SoftwareMinMax", "A2Min", m[1, 0].ToString(CultureInfo.InvariantCulture));
			Replace(xmlDoc, "Robot/SoftwareMinMax", "A2Max", m[1, 1].ToString(CultureInfo.InvariantCulture));
			Replace(xmlDoc, "Robot/SoftwareMinMax", "A3Min", m[2, 0].ToString(CultureInfo.InvariantCulture));
			Replace(xmlDoc, "Robot/SoftwareMinMax", "A3Max", m[2, 1].ToString(CultureInfo.InvariantCulture));

		    // The A4 entries are written only with a fourth axis, matching the rows Init reads
		    // under the same flag.
		    if (flagFourthAxis) 
		    {
			    Replace(xmlDoc, "Robot/SoftwareMinMax", "A4Min", m[3, 0].ToString(CultureInfo.InvariantCulture));
			    Replace(xmlDoc, "Robot/SoftwareMinMax", "A4Max", m[3, 1].ToString(CultureInfo.InvariantCulture));
		    }

		    Replace(xmlDoc, "Robot/JointVelocities", "A1", jointMaxVelocities[0].ToString(CultureInfo.InvariantCulture));
			Replace(xmlDoc, "Robot/JointVelocities", "A2", jointMaxVelocities[1].ToString(CultureInfo.InvariantCulture));
			Replace(xmlDoc, "Robot/JointVelocities", "A3", jointMaxVelocities[2].ToString(CultureInfo.InvariantCulture));
		    if (flagFourthAxis) 
		    {
			    Replace(xmlDoc, "Robot/JointVelocities", "A4", jointMaxVelocities[3].ToString(CultureInfo.InvariantCulture));
		    }

		    Replace(xmlDoc, "Robot/JointVelocities", "cart", cartMaxVelocity.ToString(CultureInfo.InvariantCulture));

		    Replace(xmlDoc, "Robot/JointAccelerations", "A1", jointAccelerations[0].ToString(CultureInfo.InvariantCulture));
			Replace(xmlDoc, "Robot/JointAccelerations", "A2", jointAccelerations[1].ToString(CultureInfo.InvariantCulture));
			Replace(xmlDoc, "Robot/JointAccelerations", "A3", jointAccelerations[2].ToString(CultureInfo.InvariantCulture));
		    if (flagFourthAxis)
		    {
				Replace(xmlDoc, "Robot/JointAccelerations", "A4", jointAccelerations[3].ToString(CultureInfo.InvariantCulture));
			}

			Replace(xmlDoc, "Robot/Graphics", "detailed", flagDetails.ToString());
			Replace(xmlDoc, "Robot/Trail", "detailed", flagDetails.ToString());

		    Replace(xmlDoc, "Robot/Trail", "active", flagTrail.ToString());
			Replace(xmlDoc, "Robot/Trail", "PointSize", trailPointSize.ToString(CultureInfo.InvariantCulture));
		    Replace(xmlDoc, "Robot/Trail", "PointDist", trailDist.ToString(CultureInfo.InvariantCulture));
		    Replace(xmlDoc, "Robot/Trail", "ColorR", trailColor3[0].ToString(CultureInfo.InvariantCulture));
		    Replace(xmlDoc, "Robot/Trail", "ColorG", trailColor3[1].ToString(CultureInfo.InvariantCulture));
		    Replace(xmlDoc, "Robot/Trail", "ColorB", trailColor3[2].ToString(CultureInfo.InvariantCulture));

		    // Parameter for variable UPI and FUI joint
			if (m_bVariableJoints == true)
			{
		        // This section is written only after Init has parsed every VariableJoints
		        // attribute successfully.
		        Replace(xmlDoc, "Robot/VariableJoints","OffsetX0",m_OffsetX0.ToString(CultureInfo.InvariantCulture));
		        Replace(xmlDoc, "Robot/VariableJoints","OffsetY0",m_OffsetY0.ToString(CultureInfo.InvariantCulture));
                Replace(xmlDoc, "Robot/VariableJoints", "OffsetZ0", m_OffsetZ0.ToString(CultureInfo.InvariantCulture));
                Replace(xmlDoc, "Robot/VariableJoints", "LengthX0", m_LengthX0.ToString(CultureInfo.InvariantCulture));
                Replace(xmlDoc, "Robot/VariableJoints", "LengthY0", m_LengthY0.ToString(CultureInfo.InvariantCulture));

                Replace(xmlDoc, "Robot/VariableJoints", "OffsetX1", m_OffsetX1.ToString(CultureInfo.InvariantCulture));
                Replace(xmlDoc, "Robot/VariableJoints", "OffsetY1", m_OffsetY1.ToString(CultureInfo.InvariantCulture));
                Replace(xmlDoc, "Robot/VariableJoints", "OffsetZ1", m_OffsetZ1.ToString(CultureInfo.InvariantCulture));

                Replace(xmlDoc, "Robot/VariableJoints", "OffsetX3", m_OffsetX3.ToString(CultureInfo.InvariantCulture));
                Replace(xmlDoc, "Robot/VariableJoints", "OffsetY3", m_OffsetY3.ToString(CultureInfo.InvariantCulture));
                Replace(xmlDoc, "Robot/VariableJoints", "OffsetZ3", m_OffsetZ3.ToString(CultureInfo.InvariantCulture));
                Replace(xmlDoc, "Robot/VariableJoints", "LengthZ3", m_LengthZ3.ToString(CultureInfo.InvariantCulture));
			}

		}

		/// <summary>
		/// Runs base.Init first, then overwrites its values from the XML file at path. If any parse
		/// fails, the outer catch keeps whatever was already read and resets only the three axis
		/// limits.
		/// </summary>
		public override void Init(string name, string type, string path, int velocitySetting)
		{
			base.Init(name, type, path, velocitySetting);
            
            // Holds the name of the last element reached, so the error message can show where
            // reading stopped.
            string sectionName = "not started";
        
			// All zeros, so the final SetJoints places the flange at the base offset without
			// checking limits.
			double[] polyJoints = new double[9];
		    string[] strArray = null;


			//set default maxJointVelocities etc.
			this.jointMaxVelocities[0] = 90.0;
			this.jointMaxVelocities[1] = 90.0;
			this.jointMaxVelocities[2] = 90.0;

			//decode ini-file
			try
			{

				using(XmlTextReader reader = new XmlTextReader(path))
				{  
					reader.MoveToContent();
		
					while(reader.Read()) 

					{
						// Only start tags are handled. All values come from attributes of the
						// current element, so the order of elements matters.
						if (reader.NodeType == XmlNodeType.Element)
						{ 
							sectionName = reader.Name;
							if(reader.Name == "INFO")
							{
								nm = reader.GetAttribute("NAME");
							}
							else if(reader.Name == "Kinematic")
							{   
								//basic offset: vector to 0-position of frame  
								offset.x = System.Single.Parse(reader.GetAttribute("xOffset"),CultureInfo.InvariantCulture);
								offset.y = System.Single.Parse(reader.GetAttribute("yOffset"),CultureInfo.InvariantCulture);
								offset.z = System.Single.Parse(reader.GetAttribute("zOffset"),CultureInfo.InvariantCulture);

							    // axis directions
							    strArray = reader.GetAttribute("dirA1").Split(' ');
							    dirA1 = new DataTypes.Vector3(double.Parse(strArray[0], CultureInfo.InvariantCulture), double.Parse(strArray[1], CultureInfo.InvariantCulture), double.Parse(strArray[2], CultureInfo.InvariantCulture));

							    strArray = reader.GetAttribute("dirA2").Split(' ');
							    dirA2 = new DataTypes.Vector3(double.Parse(strArray[0], CultureInfo.InvariantCulture), double.Parse(strArray[1], CultureInfo.InvariantCulture), double.Parse(strArray[2], CultureInfo.InvariantCulture));

							    strArray = reader.GetAttribute("dirA3").Split(' ');
							    dirA3 = new DataTypes.Vector3(double.Parse(strArray[0], CultureInfo.InvariantCulture), double.Parse(strArray[1], CultureInfo.InvariantCulture), double.Parse(strArray[2], CultureInfo.InvariantCulture));

							    // matrix with the unit vectors of the axis as columns
							    dirMatrix = new Matrix44(dirA1, dirA2, dirA3, new DataTypes.Vector3(0, 0, 0));
							    // Without a 1 here the homogeneous matrix would be singular and
							    // could not be inverted.
							    dirMatrix[3, 3] = 1;

							    // Computed once here; every SetPosition call reuses it.
							    dirMatrixInv = Matrix44.inverse(dirMatrix);

							    // Reset first, so a missing or unreadable FourthAxis attribute,
							    // which makes bool.Parse throw into the empty catch, leaves a
							    // three-axis robot.
							    flagFourthAxis = false;
							    nrOfRobotAxis = 3;
							    try
							    {
								    // fourth axis
								    flagFourthAxis = bool.Parse(reader.GetAttribute("FourthAxis"));
								    if (flagFourthAxis) nrOfRobotAxis = 4;
							    }
							    catch (System.Exception) 
							    { 
							    }
							}
							else if (reader.Name == "SoftwareMinMax")
							{
								this.minMaxValues[0, 0] = System.Single.Parse(reader.GetAttribute("A1Min"),CultureInfo.InvariantCulture);
								this.minMaxValues[0, 1] = System.Single.Parse(reader.GetAttribute("A1Max"),CultureInfo.InvariantCulture);
								this.minMaxValues[1, 0] = System.Single.Parse(reader.GetAttribute("A2Min"),CultureInfo.InvariantCulture);
								this.minMaxValues[1, 1] = System.Single.Parse(reader.GetAttribute("A2Max"),CultureInfo.InvariantCulture);
								this.minMaxValues[2, 0] = System.Single.Parse(reader.GetAttribute("A3Min"),CultureInfo.InvariantCulture);
								this.minMaxValues[2, 1] = System.Single.Parse(reader.GetAttribute("A3Max"),CultureInfo.InvariantCulture);
							    // A4 limits are read only if the Kinematic element came earlier in
							    // the file and enabled the fourth axis.
							    if (flagFourthAxis)
							    {
								    this.minMaxValues[3, 0] = System.Single.Parse(reader.GetAttribute("A4Min"),CultureInfo.InvariantCulture);
								    this.minMaxValues[3, 1] = System.Single.Parse(reader.GetAttribute("A4Max"),CultureInfo.InvariantCulture);
							    }
							}
							else if(reader.Name.StartsWith("JointVelocities"))
							{
								ParseJointVelocities(reader);
							}
							else if(reader.Name.StartsWith("JointAccelerations"))
							{
								ParseJointAccelerations(reader);
							}
							else if(reader.Name.StartsWith("JointAccelerationIncs"))
							{
								ParseJointAccelerationIncs(reader);
							}
							else if(reader.Name.StartsWith("CartVelocities"))
							{
								ParseCartVelocities(reader);
							}
							else if(reader.Name.StartsWith("CartAccelerations"))
							{
								ParseCartAccelerations(reader);
							}
							else if(reader.Name == "Graphics")
							{
								// A missing detailed attribute throws and ends reading through the
								// outer catch.
								flagDetails = Boolean.Parse(reader.GetAttribute("detailed"));
							}
							else if(reader.Name == "Trail")
							{
								ReadTrailSettings(reader);
							}
							else if(reader.Name == "VariableJoints")
							{
								// The strings are collected first and parsed inside their own try,
								// so a bad VariableJoints element is logged without stopping the
								// rest of the file. Fields parsed before the failing one keep
								// their new values.
								string strOffsetX0 = reader.GetAttribute("OffsetX0");
								string strOffsetY0 = reader.GetAttribute("OffsetY0");
                                string strOffsetZ0 = reader.GetAttribute("OffsetZ0");
                                string strLengthX0 = reader.GetAttribute("LengthX0");
                                string strLengthY0 = reader.GetAttribute("LengthY0");

                                string strOffsetX1 = reader.GetAttribute("OffsetX1");
								string strOffsetY1 = reader.GetAttribute("OffsetY1");
                                string strOffsetZ1 = reader.GetAttribute("OffsetZ1");

                                string strOffsetX3 = reader.GetAttribute("OffsetX3");
                                string strOffsetY3 = reader.GetAttribute("OffsetY3");
                                string strOffsetZ3 = reader.GetAttribute("OffsetZ3");
                                string strLengthZ3 = reader.GetAttribute("LengthZ3");
								try
								{
                                    this.m_OffsetX0 = float.Parse(strOffsetX0, CultureInfo.InvariantCulture);
                                    this.m_OffsetY0 = float.Parse(strOffsetY0, CultureInfo.InvariantCulture);
                                    this.m_OffsetZ0 = float.Parse(strOffsetZ0, CultureInfo.InvariantCulture);
                                    this.m_LengthX0 = float.Parse(strLengthX0, CultureInfo.InvariantCulture);
                                    this.m_LengthY0 = float.Parse(strLengthY0, CultureInfo.InvariantCulture);

                                    this.m_OffsetX1 = float.Parse(strOffsetX1, CultureInfo.InvariantCulture);
                                    this.m_OffsetY1 = float.Parse(strOffsetY1, CultureInfo.InvariantCulture);
                                    this.m_OffsetZ1 = float.Parse(strOffsetZ1, CultureInfo.InvariantCulture);

                                    this.m_OffsetX3 = float.Parse(strOffsetX3, CultureInfo.InvariantCulture);
                                    this.m_OffsetY3 = float.Parse(strOffsetY3, CultureInfo.InvariantCulture);
                                    this.m_OffsetZ3 = float.Parse(strOffsetZ3, CultureInfo.InvariantCulture);
                                    this.m_LengthZ3 = float.Parse(strLengthZ3, CultureInfo.InvariantCulture);

                                    // Reached only when all twelve values parse.
                                    this.m_bVariableJoints = true;
								}
								catch(Exception exc)
								{
									log.Error("VisualizationRobotCartesian: VariableJoints tag ill-formed: " + exc.Message);
									this.m_bVariableJoints = false;
								}
							}
						}
					}
					reader.Close();
					log.InfoFormat("Robot ini file for {0} read", nm);
				}
			}
			catch(Exception e)
			{
				// Fallback limits: axis 1 from 0 to 1000, axis 2 from 0 to 400, axis 3 from 0 to
				// 2000. Other settings read before the failure stay as read.
				string str = DravaLix.App.LoadString("RobotKinematic_ErrorInIniFileLong", sectionName);
				log.ErrorFormat("Could not read robot ini file - Line {0} - using standard values ({1})",sectionName, e.Message);
                DataTypes.ComCentral.ShowErrorMessage(str, DravaLix.App.LoadString("RobotKinematic_ErrorInIniFile"));
                minMaxValues[0, 0] = 0;
				minMaxValues[0, 1] = 1000;
				minMaxValues[1, 0] = 0;
				minMaxValues[1, 1] = 400;
				minMaxValues[2, 0] = 0;
				minMaxValues[2, 1] = 2000;
			}

			// Gives lastPos and lastJoints a valid pose from the loaded geometry.
			SetJoints(polyJoints, false);
		}


		/// <summary>
		/// Set joint position.
		/// </summary>
		/// <param name="j">Joint positions in degrees, meters or radians</param>
		public override void SetJoints(double[] j, bool flagCheckJoints)
		{
			ComputeJointVel(lastJoints, j);

			if(flagCheckJoints) CheckJoints(j, false);

			Vector3 newPos = offset + j[0] * dirA1 + j[1]*dirA2 + j[2] * dirA3;

			// The velocity check gets a copy of the old pose with the new translation, before
			// lastPos is overwritten.
			if (flagCheckJoints)
			{
				DataTypes.Matrix44 newPosMat = new Matrix44(lastPos);
				newPosMat[0, 3] = newPos.x;
				newPosMat[1, 3] = newPos.y;
				newPosMat[2, 3] = newPos.z;
				CheckCartVelocity(newPosMat, false);
			}

			// The translation is stored first. The rotation part is then replaced by the fixed
			// orientation, so the previous rotation never carries over.
			lastPos.SetColumnVector(3, newPos);

			//constant orientation of the cart. pos !! (A3-axis parallel to radT.z)
			for (int j1 = 0; j1 < 3; j1++)
			{
				for (int j2 = 0; j2 < 3; j2++)
				{
					lastPos[j1, j2] = 0;
				}
			}

			lastPos[0, 0] = 1; lastPos[1, 1] = -1; lastPos[2, 2] = -1; //flange pointing downwards

			// With a fourth axis, the rotation is instead set from A = -j[3], B = 0 and C = 180.
			if (flagFourthAxis)
			{
				// Winkel B konstant
				lastPos.SetRotationABCDeg(-j[3], 0, 180);
			}

			// The tool transform is applied last, so lastPos describes the tool pose rather than
			// the flange.
			lastPos = this.tool.mat * lastPos;

			for(int ii=0; ii<MaxAxisIndex; ii++) {
				lastJoints[ii] = j[ii];
			}
			//copy external axis
			lastJoints[6] = j[6]; lastJoints[7] = j[7]; lastJoints[8] = j[8];

			// External linear axis offsets are added to the final tool pose. SetPosition removes
			// them before inverting.
			AddLinearAxisPositionOffset(j, ref lastPos);
		}

		/// <summary>
		/// Inverse transform. It strips the tool and the external axis offset, subtracts the base
		/// offset and maps the rest through dirMatrixInv. Example: target (110, 20, 550) with
		/// offset (10, 0, 500) and default directions gives joints (100, 50, 20). If a check fails
		/// it returns false, and lastPos and lastJoints keep their old values.
		/// </summary>
		public override bool SetPosition(Matrix44 pos, double[] joints, bool noException)
		{
            double[] j1 = new double[9];

			DataTypes.Matrix44 matPos = this.tool.matInv * pos;

			// Uses the external axis values passed in joints, not the stored ones.
			SubtractLinearAxisPositionOffset(joints, ref matPos);

			DataTypes.Vector3 posNew = matPos.GetColumnVector(3);
			posNew = posNew - offset; 

			DataTypes.Vector3 j123 = dirMatrixInv * posNew;

			j1[0] = j123.x;
			j1[1] = j123.y;
			j1[2] = j123.z;

            // Winkel Flansch um z-Achse im Weltkoordinatensystem (-1) Vorzeichen beachten!
			if (flagFourthAxis)
			{
				// The angle comes from the x column of the requested pose, including the tool, not
				// from matPos. Example: an x column of (0, 1, 0) gives 90 degrees.
				DataTypes.Vector3 xAxis = new DataTypes.Vector3(pos.GetColumnVector(0));
				j1[3] = RobotKinematic.rad2deg * Math.Atan2(xAxis.y, xAxis.x);
			}

			ComputeJointVel(lastJoints, j1);

			if (!CheckJoints(j1, noException)) return false;
			if (!CheckCartVelocity(pos, noException)) return false;

			// The requested pose is stored as given. With three axes its rotation is then forced
			// to the fixed downward orientation, so any requested orientation is dropped.
			lastPos = new Matrix44(pos);
			for (int ii = 0; ii < MaxAxisIndex; ii++) {
				lastJoints[ii] = j1[ii];
			}
			//copy external axis
			lastJoints[6] = joints[6]; lastJoints[7] = joints[7]; lastJoints[8] = joints[8];

			if (nrOfRobotAxis == 3)
			{
				for (int ii = 0; ii < 3; ii++)
				{
					for (int jj = 0; jj < 3; jj++)
					{
						lastPos[ii, jj] = 0;
					}
				}
				lastPos[0, 0] = 1; lastPos[1, 1] = -1; lastPos[2, 2] = -1; //flange pointing downwards
			}

			return true;
		}

		/// <summary>
		/// Indexes 6 up to 6+nrOfExternalAxis-1 follow flagLinearAxis. Index 3 is angular only with
		/// a fourth axis. Every other index in 0..8 is reported as linear, including 4, 5 and
		/// unused external slots.
		/// </summary>
		public override JointType GetJointType(int joint)
		{
			if(joint < 0 || joint >= 9) throw new ArgumentOutOfRangeException();

			if(joint >= 6 && joint < 6+nrOfExternalAxis)
			{
				if(flagLinearAxis[joint - 6] == false) return JointType.Angular;
				return JointType.Linear;
			}

			if(joint == 3 && flagFourthAxis == true) return JointType.Angular;
			return JointType.Linear;
		}
	}
}
