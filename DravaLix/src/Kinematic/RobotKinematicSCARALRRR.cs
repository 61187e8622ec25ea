/*
 * Computes forward and inverse kinematics for a robot with a linear vertical axis followed by two
 * or three rotary axes about z. Init reads link lengths, joint limits and joint velocity and
 * acceleration limits from an XML ini file. SetJoints runs the forward chain from joint values,
 * and SetPosition runs the inverse solution from a Cartesian pose. Both update lastJoints and
 * lastPos, which the velocity checks read on the next call. SetJoints also records the elbow side
 * that the next SetPosition solves for.
 */
using DravaLix;
using DataTypes;
using System;

namespace Kinematic
{
	public class RobotKinematicSCARALRRR : RobotKinematic
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Set by Init from the FourthAxis attribute; it sets nrOfAxis to 3 or 4 and selects the
		/// chain used in both ForwardKin and InverseKin.
		/// </summary>
		private bool flagFourthAxis = false;   // axis 4

		// radian to degree
		private double rad2deg = 180 / Math.PI;

		// DH parameters for standard values
		private float hbase = 200;
		/// <summary>
		/// Kept when Init cannot read the file: distx1 and hbase place the first rotary axis,
		/// radius1 and radius2 are the two arm links, and radius3 is the last offset, used only
		/// with the fourth axis.
		/// </summary>
		private float distx1 = 70;
		private float radius1 = 120;
		private float radius2 = 100;
		private float radius3 = 30;

		// wrist point position
		private DataTypes.Vector3 wristPoint = new DataTypes.Vector3();
		/// <summary>
		/// Selects between the two inverse solutions: true gives j[2] ≤ 0 and false gives j[2] ≥ 0.
		/// </summary>
		private bool flagEllbowLeft = true;

		/// <summary>
		/// The arrays have room for nine joints, but only the first nrOfAxis entries are read or
		/// written here.
		/// </summary>
		public RobotKinematicSCARALRRR()
		{
			nrOfAxis = 4;
			lastPos = new Matrix44();
			lastJoints = new double[9];
			lastJointVel = new double[9];
			minMaxValues = new double[9, 2];
			jointMaxVelocities = new double[9];
			jointMaxVelocities[0] = 90f;
			jointMaxVelocities[1] = 90f;
			jointMaxVelocities[2] = 90f;
			jointMaxVelocities[3] = 90f;
		}

		~RobotKinematicSCARALRRR()
		{
		}

		public virtual void Dispose()
		{
		}

		public override void Init(string name, string type, string path)
		{
			this.RobotName = name;
			this.RobotType = type;
			// Names the last section entered, so the error message points at the element whose
			// attributes failed to parse.
			string error_string = "not started";
			string k_name = "";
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
								error_string = "INFO";
								k_name = reader.GetAttribute("NAME");
							}
							else if (reader.Name == "Kinematic")
							{
								error_string = "Kinematic";
								hbase = float.Parse(reader.GetAttribute("hbase"), System.Globalization.CultureInfo.InvariantCulture);
								distx1 = float.Parse(reader.GetAttribute("distx1"), System.Globalization.CultureInfo.InvariantCulture);
								radius1 = float.Parse(reader.GetAttribute("radius1"), System.Globalization.CultureInfo.InvariantCulture);
								radius2 = float.Parse(reader.GetAttribute("radius2"), System.Globalization.CultureInfo.InvariantCulture);
								radius3 = float.Parse(reader.GetAttribute("radius3"), System.Globalization.CultureInfo.InvariantCulture);
								flagFourthAxis = bool.Parse(reader.GetAttribute("FourthAxis"));
								if (flagFourthAxis)
								{
									nrOfAxis = 4;
								}
								else
								{
									nrOfAxis = 3;									
								}
							}
							else if (reader.Name == "SoftwareMinMax")
							{
								error_string = "SoftwareMinMax";
								minMaxValues[0, 0] = float.Parse(reader.GetAttribute("A1Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[0, 1] = float.Parse(reader.GetAttribute("A1Max"), System.Globalization.CultureInfo.InvariantCulture);

								minMaxValues[1, 0] = float.Parse(reader.GetAttribute("A2Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[1, 1] = float.Parse(reader.GetAttribute("A2Max"), System.Globalization.CultureInfo.InvariantCulture);

								minMaxValues[2, 0] = float.Parse(reader.GetAttribute("A3Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[2, 1] = float.Parse(reader.GetAttribute("A3Max"), System.Globalization.CultureInfo.InvariantCulture);

								minMaxValues[3, 0] = float.Parse(reader.GetAttribute("A4Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[3, 1] = float.Parse(reader.GetAttribute("A4Max"), System.Globalization.CultureInfo.InvariantCulture);

							}
							else if (reader.Name == "JointVelocities")
							{
								error_string = "JointVelocities";
								jointMaxVelocities[0] = float.Parse(reader.GetAttribute("A1"), System.Globalization.CultureInfo.InvariantCulture);
								jointMaxVelocities[1] = float.Parse(reader.GetAttribute("A2"), System.Globalization.CultureInfo.InvariantCulture);
								jointMaxVelocities[2] = float.Parse(reader.GetAttribute("A3"), System.Globalization.CultureInfo.InvariantCulture);
								jointMaxVelocities[3] = float.Parse(reader.GetAttribute("A4"), System.Globalization.CultureInfo.InvariantCulture);
								// The cart attribute is optional; a missing joint attribute makes
								// float.Parse throw and ends the whole read.
								if (reader.GetAttribute("cart") != null)
								{
									cartMaxVelocity = float.Parse(reader.GetAttribute("cart"), System.Globalization.CultureInfo.InvariantCulture);
								}
							}
							else if (reader.Name == "JointAccelerations")
							{
								// This section does not update error_string, so a failure here is
								// reported under the previous section's name.
								jointMaxAccelerations[0] = float.Parse(reader.GetAttribute("A1"), System.Globalization.CultureInfo.InvariantCulture);
								jointMaxAccelerations[1] = float.Parse(reader.GetAttribute("A2"), System.Globalization.CultureInfo.InvariantCulture);
								jointMaxAccelerations[2] = float.Parse(reader.GetAttribute("A3"), System.Globalization.CultureInfo.InvariantCulture);
								jointMaxAccelerations[3] = float.Parse(reader.GetAttribute("A4"), System.Globalization.CultureInfo.InvariantCulture);
							}
						}
					}
					reader.Close();
					log.InfoFormat("Robot ini file for {0} read", k_name);
				}
			}
			catch (Exception e)
			{
				// Values parsed before the failure are kept; only the min/max limits of the first
				// three axes are reset here.
				string mb_error = "Could not read kinematic SCARA-LRRR ini file!" + System.Environment.NewLine +
				"Line: " + error_string + System.Environment.NewLine +
				"Using standard values.";
				log.ErrorFormat("Could not read kinematic SCARA-LRRR ini file - Line {0} - using standard values ({1})", error_string, e.Message);
				DataTypes.ComCentral.ShowErrorMessage(mb_error, "Error in Ini File");
				minMaxValues[0, 0] = 0;
				minMaxValues[0, 1] = 1000;

				minMaxValues[1, 0] = 0;
				minMaxValues[1, 1] = 400;

				minMaxValues[2, 0] = 0;
				minMaxValues[2, 1] = 2000;

			}
		}

		public override void SetJoints(double[] j, bool flagCheckJoints)
		{
			// Velocity is computed against lastJoints before they are overwritten, so it reflects
			// the step from the previous call.
			ComputeJointVel(lastJoints, j);
			if (flagCheckJoints)
			{
				CheckJoints(j);
			}

			Matrix44 result = new Matrix44(lastPos);
			ForwardKin(j, ref result);

			if (flagCheckJoints)
			{
				CheckCartVelocity(ref result);
			}

			for (int i = 0; i < nrOfAxis; i++)
			{
				lastJoints[i] = j[i];
			}
			lastPos = result;
													
			// The elbow side follows the sign of the third joint, so a later SetPosition stays on
			// the same branch as the last joint command.
			if (j[2] >= 0)
			{
				flagEllbowLeft = false;
			} else {
				flagEllbowLeft = true;
			}

		}


		/// <summary>
		/// Builds one transform per link from joint values in degrees (joints[0] is the linear
		/// offset added to hbase), chains them with the tool matrix, and caches the resulting
		/// translation in wristPoint.
		/// </summary>
		private void ForwardKin(double[] joints, ref Matrix44 result)
		{

			Matrix44 TC1 = new Matrix44();
			Matrix44 T10 = new Matrix44();
			Matrix44 T21 = new Matrix44();
			Matrix44 T32 = new Matrix44();

			TC1.SetTranslation(distx1, 0, hbase + joints[0]);
			TC1.SetRotationDeg("z", joints[1]);
			TC1[3, 3] = 1;
			
			T10.SetRotationDeg("z", joints[2]);
			T10.SetTranslation(radius1, 0, 0);
			T10[3, 3] = 1;
			
			if (flagFourthAxis)
			{
				T21.SetTranslation((double)radius2, 0, 0);
				T21.SetRotationDeg("z", joints[3]);
				T21[3, 3] = 1;
				T32.SetTranslation((double)radius3, 0, 0);
				T32.SetRotationDeg("y", 90);
				T32[3, 3] = 1;
			}
			else
			{
				T21.SetTranslation((double)radius2, 0, 0);
				T21.SetRotationDeg("y", 90);
				T21[3, 3] = 1;
				T32[3, 3] = 1;
			}
			result = tool.mat * T32 * T21 * (T10 * TC1);

			wristPoint = new Vector3(result[0, 3], result[1, 3], result[2, 3]);
		}

		/// <summary>
		/// Unlike SetJoints, the joint and Cartesian velocity checks always run; the pose is then
		/// recomputed by ForwardKin from the solved joints.
		/// </summary>
		public override void SetPosition(Matrix44 pos, double[] joints)
		{
			double[] j = new double[9];
			InverseKin(pos, ref j);
			ComputeJointVel(lastJoints, j);

			CheckJoints(j);

			Matrix44 result = new Matrix44(lastPos);
			ForwardKin(j, ref result);
			CheckCartVelocity(ref result);

			lastPos = new Matrix44(result);

			for (int i = 0; i < nrOfAxis; i++)
			{
				lastJoints[i] = j[i];
			}			
		}


		/// <summary>
		/// Removes the tool transform, finds the wrist point, and solves the planar two-link
		/// triangle by the law of cosines.
		/// </summary>
		private void InverseKin(Matrix44 pos, ref double[] joints)
		{
			Matrix44 temp = new Matrix44();
			temp = tool.matInv * pos;
			Vector3 wp = new Vector3(); // wrist point position
			double angle4 = 0;

			if (flagFourthAxis)
			{
				// Steps back from the target along the pose's third column by radius3 to reach the
				// wrist point.
				double wrist_x = temp[0, 3] - temp[0, 2] * radius3;
				double wrist_y = temp[1, 3] - temp[1, 2] * radius3;
				double wrist_z = temp[2, 3] - temp[2, 2] * radius3;
				wp = new Vector3(wrist_x, wrist_y, wrist_z);
				// 4th axis
				double wrist_xyx = temp[0, 3] - wrist_x;
				double wrist_xyy = temp[1, 3] - wrist_y;
				// Heading of that offset in the xy plane, later reduced by the arm angles to give
				// joint 4.
				angle4 = rad2deg * Math.Atan2(wrist_xyy, wrist_xyx);
			}
			else
			{
				wp = new Vector3(temp.GetColumnVector(3));
			}


			//All other joint angles (first 3 joint angles)
			double[] j = new double[4];

			// joint 1
			j[0] = wp.z - hbase;

			//for the 2 joints (joint 2 - 3)
			double r = Vector3.Magnitude(new Vector3(distx1, 0.0f, wp.z) - wp); // Hypothenuse
			double a = radius1;	// Radius/ Joint2 - Joint3
			double c = radius2;	// Radius/ Joint3 - TCP
			// Five-unit safety margin: with radius1 = 120 and radius2 = 100, any r above 215
			// throws before acos is evaluated.
			double dist = 5;
			if (r > (a + c - dist))
			{
				ComCentral.Instance.SetKinematicError("Out of reach!", (int)(ComCentral.ErrorID.EMERGENCY_STOP_OUT_OF_REACH));
				throw new Exception("Kinematic error: Out of Range");
			}

			// Angle at joint 2 between link a and the line r. Example: r = 156.2 gives (10000 −
			// 24400 − 14400)/(−2·156.2·120) ≈ 0.768, so alpha ≈ 39.8°.
			double alpha = rad2deg * Math.Acos((c * c - r * r - a * a) / (-2 * r * a));
			// Direction from the first rotary axis at (distx1, 0) to the wrist point.
			double beta = rad2deg * Math.Atan2(wp.y, wp.x - distx1);

			// Inner angle of the inner triangle;
			j[2] = Math.Acos((r * r - a * a - c * c) / (-2 * a * c));
			// Interior elbow angle in degrees, 180 when the arm is straight; for r = 156.2 it is
			// 90.
			j[2] *= rad2deg;
			// Subtracting 180 makes a straight arm 0 and a bent one negative, −90 in the example.
			j[2] -= 180;

			// Left elbow keeps j[2] negative and adds alpha; right elbow mirrors both, e.g. j[1] =
			// beta − 39.8 and j[2] = +90.
			if (flagEllbowLeft)
			{
				j[1] = alpha + beta;
			}
			else
			{
				j[1] = beta - alpha;
				j[2] = j[2] * -1;
			}

			joints[0] = j[0];
			joints[1] = j[1];
			joints[2] = j[2];
			if (flagFourthAxis)
			{
				// Subtracts the two rotary arm angles so that joint 4 holds the wrist heading
				// relative to the second link.
				angle4 = angle4 - j[1] - j[2]; //(tilt angle - all previous angles)
				joints[3] = angle4;
			}
		}
	}
}
