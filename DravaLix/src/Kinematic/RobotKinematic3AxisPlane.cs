/*
 * Computes and parameterizes forward and inverse kinematics for a three-joint arm that works in
 * the x–z plane, on top of the base RobotKinematic state. Init reads link lengths, the
 * manufacturer joint mapping, soft limits, velocity and acceleration caps and singularity margins
 * from an XML file. If reading or parsing throws, it falls back to fixed lengths, limits and tool
 * data, and it then calls SetJoints with zero joints to set the start pose. SetJoints maps
 * manufacturer joints to internal ones, runs ForwardKin, stores the pose and derives the elbow and
 * front/back flags from the wrist point. SetPosition runs the checks and InverseKin, whose
 * solution branch comes from those flags.
 */
namespace Kinematic
{
	using log4net;
	using System;
	using System.IO;
	using System.Reflection;
	using System.Windows;
	using System.Xml;
	using System.Globalization;
	using System.Runtime.InteropServices;

	using DataTypes;
	
	/// <summary>
	///  In this Dll only the forward and inverse kinematic (IK) shall be parameterized. The parameterization is stored into
	///  a inifile. IK depends on the description of the robots (e.g. denavit-hardenberg, relative or absolut coordinates for Joints, ...)
	///  Therfore it is left to the robot manufacturer to write the Dll.
	///  THIS IS A TEMPLATE! Koordinate transfomation usually is not network standard compilant. This file uses the definition of vectors and angles
	///  according to the Bosch-Rexroth ctrlX system description. If you want to use a different set of coordinates, please be aware of the
	///  transformation between the coordinate systems of the robots. This Dll needs to have implemented the transformation, since the SafeOutOfBox
	///  transformation cannot be used anymore and is dependend on the implementation in this Dll. Reffering Position Abstraction Layer , check the unity file "SItypes" for the standard implementation of the robots structures.
	/// </summary>
	public class RobotKinematic3AxisPlane : RobotKinematic
	{
		/// <summary>
		/// Link lengths used as successive translations: lz0 to lz3 along z in ForwardKinJ1toJ3 and
		/// lz4 along z after the third joint. ComputeA1toA3 treats lz0 + lz1 as the fixed shoulder
		/// height and lz2 and lz3 as the two arm segments.
		/// </summary>
		private float lz0;
		private float lz1;
		private float lz2;
		private float lz3;
		private float lz4;
		/// <summary>
		/// Offset along negative y at the third joint; its attribute is optional, so it stays 0
		/// when absent.
		/// </summary>
		private float ly0;


		private double rad2deg = 180 / Math.PI;
		/// <summary>
		/// Singularity margins that the SINGULARITIES element can override. EpsilonCenter is the
		/// minimum |x| of the wrist from the base axis, and EpsilonEllbow is subtracted from lz2 +
		/// lz3 so the arm never fully stretches.
		/// </summary>
		private double EpsilonCenter = 5;
		private double EpsilonEllbow = 30;

		/// <summary>
		/// Written by ForwardKinJ1toJ3 and ComputeA1toA3; SetJoints reads the sign of its x to
		/// choose the front or back configuration.
		/// </summary>
		Vector3 wristPoint = new Vector3();

		//constructor
		public RobotKinematic3AxisPlane()
		{
			nrOfAxis = 3;

			lastPos = new Matrix44();
			lastJoints = new double[nrOfAxis + 1];  // +1 --> axis7 (tool) added
			lastJointVel = new double[2 * nrOfAxis];
			minMaxValues = new double[4, 2];

			jointMaxVelocities = new double[nrOfJoints];
			brandTrafoZOffset = 0;

			// Identity manufacturer mapping (direction 1, offset 0) until Init reads
			// ManufacturerJointConfig.
			for (int i = 0; i < nrOfAxis; i++)
			{
				brandTrafoJointOffsets[i] = 0;
				brandTrafoJointDirections[i] = 1;
			}
		}

		~RobotKinematic3AxisPlane()
		{
		}

		// Returns joint type of joint with number 'joint' (first joint has number 0).
		public override JointType GetJointType(int joint){
			// Joints 0 to 2 are angular, 3 to 5 throw ArgumentException, and 6 up to nrOfJoints -
			// 1 are linear.
			if (joint < 0)
				throw new System.ArgumentOutOfRangeException();
			else if (joint >= nrOfJoints)
				throw new System.ArgumentOutOfRangeException();
			else if (joint >= 3 && joint < 6)
				throw new System.ArgumentException();
			else if (joint >= 6)
				return JointType.Linear;
			else
				return JointType.Angular;
		}

		//Init parses the XML-ini-File and sets the corresponding member variables
		//-->RobotName
		//-->lz are the kinematic values
		//-->min Max values
		public override void Init(string name, string type, string path)
		{
			this.RobotName = name;
			this.RobotType = type;
			double[] joints = new double[nrOfAxis + 1];
			string robotName = "";
			double[] toolData = new double[6];

			// Defaults before parsing: 20 for J1–J5 and 0 for J6–J9. The JointVelocities element
			// overrides only J1–J3.
			jointMaxVelocities[(int)JointNames.J1] = 20;
			jointMaxVelocities[(int)JointNames.J2] = 20;
			jointMaxVelocities[(int)JointNames.J3] = 20;
			jointMaxVelocities[(int)JointNames.J4] = 20;
			jointMaxVelocities[(int)JointNames.J5] = 20;
			jointMaxVelocities[(int)JointNames.J6] = 0;
			jointMaxVelocities[(int)JointNames.J7] = 0;
			jointMaxVelocities[(int)JointNames.J8] = 0;
			jointMaxVelocities[(int)JointNames.J9] = 0;

			// Every joint defaults to 100, and the JointAccelerations element overrides only
			// J1–J3.
			jointMaxAccelerations = new double[nrOfJoints];
			jointMaxAccelerations[(int)JointNames.J1] = 100;
			jointMaxAccelerations[(int)JointNames.J2] = 100;
			jointMaxAccelerations[(int)JointNames.J3] = 100;
			jointMaxAccelerations[(int)JointNames.J4] = 100;
			jointMaxAccelerations[(int)JointNames.J5] = 100;
			jointMaxAccelerations[(int)JointNames.J6] = 100;
			jointMaxAccelerations[(int)JointNames.J7] = 100;
			jointMaxAccelerations[(int)JointNames.J8] = 100;
			jointMaxAccelerations[(int)JointNames.J9] = 100;

			try
			{
				using (XmlTextReader reader = new XmlTextReader(path))
				{
					// With no resolver, the reader does not fetch external entities or DTDs
					// referenced by the file.
					reader.XmlResolver = null;
					reader.MoveToContent();

					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
						{
							if (reader.Name == "INFO")
							{
								robotName = reader.GetAttribute("NAME");
							}

							else if (reader.Name == "Kinematic")
							{
								// A missing required attribute makes float.Parse throw on null,
								// which jumps to the fallback values in the catch block.
								lz0 = float.Parse(reader.GetAttribute("lz0"), CultureInfo.InvariantCulture);
								lz1 = float.Parse(reader.GetAttribute("lz1"), CultureInfo.InvariantCulture);
								lz2 = float.Parse(reader.GetAttribute("lz2"), CultureInfo.InvariantCulture);
								lz3 = float.Parse(reader.GetAttribute("lz3"), CultureInfo.InvariantCulture);
								lz4 = float.Parse(reader.GetAttribute("lz4"), CultureInfo.InvariantCulture);

								string lengthy = reader.GetAttribute("ly0");
								if (lengthy != null)  // currently optional
								{
									ly0 = 0;
									ly0 = float.Parse(lengthy, CultureInfo.InvariantCulture);
								}
							}
							else if (reader.Name == "ManufacturerJointConfig")
							{
								// Manufacturer mapping: internal = direction * manufacturer +
								// offset. SetJoints applies it to joints, and the loop below
								// applies it to the soft limits.
								brandTrafoZOffset = float.Parse(reader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);
								brandTrafoJointDirections[0] = float.Parse(reader.GetAttribute("A1Dir"), CultureInfo.InvariantCulture);
								brandTrafoJointDirections[1] = float.Parse(reader.GetAttribute("A2Dir"), CultureInfo.InvariantCulture);
								brandTrafoJointDirections[2] = float.Parse(reader.GetAttribute("A3Dir"), CultureInfo.InvariantCulture);
								brandTrafoJointOffsets[0] = float.Parse(reader.GetAttribute("A1Offset"), CultureInfo.InvariantCulture);
								brandTrafoJointOffsets[1] = float.Parse(reader.GetAttribute("A2Offset"), CultureInfo.InvariantCulture);
								brandTrafoJointOffsets[2] = float.Parse(reader.GetAttribute("A3Offset"), CultureInfo.InvariantCulture);
							}
							else if (reader.Name == "SoftwareMinMax")
							{
								minMaxValues[0, 0] = float.Parse(reader.GetAttribute("A1Min"), CultureInfo.InvariantCulture);
								minMaxValues[0, 1] = float.Parse(reader.GetAttribute("A1Max"), CultureInfo.InvariantCulture);
								minMaxValues[1, 0] = float.Parse(reader.GetAttribute("A2Min"), CultureInfo.InvariantCulture);
								minMaxValues[1, 1] = float.Parse(reader.GetAttribute("A2Max"), CultureInfo.InvariantCulture);
								minMaxValues[2, 0] = float.Parse(reader.GetAttribute("A3Min"), CultureInfo.InvariantCulture);
								minMaxValues[2, 1] = float.Parse(reader.GetAttribute("A3Max"), CultureInfo.InvariantCulture);
							}

							else if (reader.Name == "JointVelocities")
							{
								jointMaxVelocities[(int)JointNames.J1] = float.Parse(reader.GetAttribute("A1"), CultureInfo.InvariantCulture);
								jointMaxVelocities[(int)JointNames.J2] = float.Parse(reader.GetAttribute("A2"), CultureInfo.InvariantCulture);
								jointMaxVelocities[(int)JointNames.J3] = float.Parse(reader.GetAttribute("A3"), CultureInfo.InvariantCulture);
								if (reader.GetAttribute("cart") != null)
								{
									cartMaxVelocity = float.Parse(reader.GetAttribute("cart"), CultureInfo.InvariantCulture);
								}
							}

							else if (reader.Name == "JointAccelerations")
							{
								jointMaxAccelerations[(int)JointNames.J1] = float.Parse(reader.GetAttribute("A1"), CultureInfo.InvariantCulture);
								jointMaxAccelerations[(int)JointNames.J2] = float.Parse(reader.GetAttribute("A2"), CultureInfo.InvariantCulture);
								jointMaxAccelerations[(int)JointNames.J3] = float.Parse(reader.GetAttribute("A3"), CultureInfo.InvariantCulture);
							}

							else if (reader.Name == "SINGULARITIES")
							{
								EpsilonCenter = double.Parse(reader.GetAttribute("Center"), CultureInfo.InvariantCulture);
								EpsilonEllbow = double.Parse(reader.GetAttribute("Ellbow"), CultureInfo.InvariantCulture);
							}
						}
					}
					reader.Close();
					log.InfoFormat("Robot ini file for {0} read", robotName);
				}

				// Converts limits into internal joint values and swaps them when a negative
				// direction reverses them. Example: min -170, max 170, direction -1, offset 10
				// gives 180 and -160, stored as [-160, 180].
				for (int ax = 0; ax < nrOfAxis; ax++)
				{
					minMaxValues[ax, 0] = brandTrafoJointDirections[ax] * minMaxValues[ax, 0] + brandTrafoJointOffsets[ax];
					minMaxValues[ax, 1] = brandTrafoJointDirections[ax] * minMaxValues[ax, 1] + brandTrafoJointOffsets[ax];
					if (minMaxValues[ax, 0] > minMaxValues[ax, 1])
					{
						double interim = minMaxValues[ax, 0];
						minMaxValues[ax, 0] = minMaxValues[ax, 1];
						minMaxValues[ax, 1] = interim;
					}
				}

			}

			catch (System.Exception ex)
			{

				// Values parsed before the failure stay set. The fallback overwrites lengths,
				// limits and tool data, but not velocities, accelerations, margins, ly0 or the
				// mapping, and the limit conversion above is skipped.
				log.Error(" ");
				log.ErrorFormat("Could not read robot ini file - using standard values ({0})", ex.Message);
				log.Error(" ");
				// Standard values:

				lz0 = 110;
				lz1 = 60;
				lz2 = 250;
				lz3 = 300;
				lz4 = 70;
               

				minMaxValues[0,0] = -170;
				minMaxValues[0, 1] = 170;
				minMaxValues[1, 0] = -60;
				minMaxValues[1, 1] = 130;
				minMaxValues[2, 0] = -130;
				minMaxValues[2, 1] = 160;

				// Only this fallback fills toolData; after a successful read, ToolInit receives
				// all zeros.
				toolAttached = true;
				toolData[0] = 250;
				toolData[1] = 0;
				toolData[2] = 300;
				toolData[3] = 0;
				toolData[4] = 65;
				toolData[5] = 0;

			}

			// Sets lastPos, lastJoints and the symmetry flags from zero manufacturer joints
			// without limit checks; SetJoints does not read the fourth array element.
			SetJoints(joints, false);
			tool.ToolInit(toolData);
		}

		// calculate pos from joint values + correction from brand trafo
		public override void SetJoints(double[] tj, bool flagCheckJoints)
		{
			double[] joints = new double[nrOfAxis];

			for (int i = 0; i < nrOfAxis; i++)
			{
				// tj holds manufacturer values; only the first nrOfAxis entries are read.
				joints[i] = brandTrafoJointDirections[i] * tj[i] + brandTrafoJointOffsets[i];
			}

			// Velocity is computed against the previous internal joints, so it must happen before
			// lastJoints is overwritten below.
			ComputeJointVel(lastJoints, joints);

			if (flagCheckJoints)
				CheckJoints(joints);

			Matrix44 pos = new Matrix44(lastPos);
			ForwardKin(joints, ref pos);

			if (flagCheckJoints)
				CheckCartVelocity(ref pos);

			// Compares the new and previous flange translations, so it must run before lastPos is
			// replaced.
			if (flagCheckJoints)
				CheckVirtualBox(pos.GetColumnVector(3), lastPos.GetColumnVector(3));

			for (int i = 0; i < nrOfAxis; i++)
			{
				lastJoints[i] = joints[i];
			}

			lastPos = pos;

			// Elbow up when J2 is non-negative. If the wrist lies at negative x, the flag is
			// inverted, matching ComputeA1toA3, which negates J1 and J2 when flagSymmetryFront is
			// false.
			if (joints[(int)JointNames.J2] >= 0)
			{
				flagSymmetryEllbowUp = true;	

			}	
				
			else
			{
				flagSymmetryEllbowUp = false;	
			}
				
			// wristPoint was just set by ForwardKin through ForwardKinJ1toJ3.
			Vector3 tmp = new Vector3(wristPoint);

			if(tmp.x>=0)
			{
				flagSymmetryFront = true;
			}
			else
			{
				flagSymmetryFront = false;
				if(flagSymmetryEllbowUp==true)
				{
					flagSymmetryEllbowUp = false;
				}
				else
				{
					flagSymmetryEllbowUp = true;
				}
			}

		}

		// Position abstraction layer: calculate joint values from a given frame.
		// the joints-argument is not used.
		public override void SetPosition(Matrix44 pos, double[] joints)
		{
			// Forces the target into the x–z plane by zeroing its y translation.
			pos[1, 3] = 0;
			double[] joints1 = new double[4];
			// Order: box check on the raw translation, orientation projection, velocity check,
			// then InverseKin on the adjusted pose. An exception thrown from ComputeA1toA3 leaves
			// lastPos and lastJoints unchanged.
			CheckVirtualBox(pos.GetColumnVector(3), lastPos.GetColumnVector(3));
			LimitOrientation(ref pos);
			CheckCartVelocity(ref pos);
			InverseKin(pos, ref joints1);

			Vector3 newTrans = new Vector3(pos.GetColumnVector(3));

			ComputeJointVel(lastJoints, joints1);
			CheckJoints(joints1);

			lastPos = new Matrix44(pos);

			// InverseKin never writes joints1[3], so the tool entry of lastJoints becomes 0. The
			// symmetry flags are not updated here, so repeated SetPosition calls keep the branch
			// set by the last SetJoints.
			for (int j = 0; j < 4; j++)
				lastJoints[j] = joints1[j];

			flagJustLogged = false;
		}

		// comp. pos for joints
		private void ForwardKin(double[] joints, ref Matrix44 result)
		{
			Matrix44 temp1 = new Matrix44();
			Matrix44 temp2 = new Matrix44();

			// The flange pose is tool.mat * (third joint part) * (J1–J2 part); InverseKin first
			// removes the tool with tool.matInv.
			ForwardKinJ1toJ3(joints, ref temp1);
			ForwardKinJ4toJ6(joints, ref temp2);

			// world = base * joints * tool
			result = tool.mat * temp2 * temp1;
		}

		private void ForwardKinJ1toJ3(double[] joints, ref Matrix44 res)
		{
			Matrix44 j0 = new Matrix44();
			Matrix44 j1 = new Matrix44();
			Matrix44 j2 = new Matrix44();
			Matrix44 j3 = new Matrix44();
			Matrix44 j4 = new Matrix44();

			// The base segment is a pure translation lz0. J1 and J2 rotate about y, so the chain
			// stays in the x–z plane.
			j0.SetRotationDeg("z", 0);
			j0.SetTranslation(0, 0, lz0);
			j0[3, 3] = 1;

			j1.SetRotationDeg("y", joints[(int)JointNames.J1]);
			j1.SetTranslation(0, 0, lz1);
			j1[3, 3] = 1;

			j2.SetRotationDeg("y", joints[(int)JointNames.J2]);
			j2.SetTranslation(0, 0, lz2);
			j2[3, 3] = 1;

			j3.SetTranslation(0, 0, lz3);
			j3[3, 3] = 1;

			res = j3 * j2 * j1 * j0;
			// Overwrites the wrist point that ComputeA1toA3 stored when this runs from InverseKin.
			wristPoint = new Vector3(res[0, 3], res[1, 3], res[2, 3]);

		}

		private void ForwardKinJ4toJ6(double[] joints, ref Matrix44 res)
		{
			Matrix44 j5 = new Matrix44();
			Matrix44 j6 = new Matrix44();

			// The third joint also rotates about y, followed by the -ly0 y offset and the flange
			// length lz4.
			j5.SetRotationDeg("y", joints[(int)JointNames.J3]);
			j5.SetTranslation(0, -ly0, 0);
			j5[3, 3] = 1;

			j6.SetTranslation(0, 0, lz4);
			j6[3, 3] = 1;

			res = j6 * j5;
		}

		/// <summary>
		/// Inverse Kinematics only supporting Position, flange stays at default Orientation.
		/// </summary>
		/// <param name="pos"></param>
		/// <param name="joints"></param>
		private void InverseKin(Matrix44 pos, ref double[] joints)
		{
			// compute gripper matrix (4): world_to_base x x_wanted x tool^-1
			Matrix44 desiredTarget = new Matrix44();
			desiredTarget =  tool.matInv * pos;

			// compute joint values for gripper position
			double[] jointsTemp = new double[nrOfAxis];
			ComputeA1toA3(desiredTarget, ref jointsTemp);

			// compute T( 0->3 )
			Matrix44 j0tj3 = new Matrix44();
			// Rebuilds the J1–J2 chain from the computed angles so the residual rotation up to the
			// target can be isolated.
			ForwardKinJ1toJ3(jointsTemp, ref j0tj3);

			// compute T( 0->6 )
			// now, joint 5 (j4) can be computed
			Matrix44 invJ0toJ3 = Matrix44.inverse(j0tj3);
			Matrix44 j4pos = desiredTarget * invJ0toJ3;
			// The residual holds the rotation about y by the third joint; its angle is taken by
			// atan2 from elements [0,2] and [2,2] and converted to degrees.
			double j4 = -Math.Atan2(-j4pos[0, 2], j4pos[2, 2]);

			jointsTemp[(int)JointNames.J3] = j4 * rad2deg;

			// apply result to output
			for (int i = 0; i < nrOfAxis; i++)
			{
				joints[i] = jointsTemp[i];
			}
		}

		/// <summary>
		/// Orientation Limiting reduces pos to valid area. Flange orientation stays the same
		/// </summary>
		/// <param name="pos"></param>
		private void LimitOrientation(ref Matrix44 pos)
		{
			// Azimuth of the target position. Because SetPosition zeroes y first, theta is 0 for
			// positive x and pi for negative x.
			Vector3 r = new Vector3(pos[0, 3], pos[1, 3], 0);
			Vector3.Normalize(ref r);
			double theta = Math.Atan2(r.y, r.x);
			double thetaDeg = theta * 180 / Math.PI;

			Matrix44 rz = new Matrix44();
			Vector3 colNz = new Vector3();

			rz.SetRotationRad("z", -theta);
			// In that local frame, the approach column is projected onto the x–z plane and
			// renormalized. Two cross products then rebuild an orthonormal frame around it before
			// it is rotated back by theta.
			colNz = rz * pos.GetColumnVector(2);
			colNz.y = 0;
			Vector3.Normalize(ref colNz);
			Vector3 colOz = Vector3.Cross(new Vector3(0, 1, 0), colNz);
			Vector3 colAz = Vector3.Cross(colNz, colOz);

			rz.SetRotationRad("z", theta);

			Vector3 nVector = new Vector3();
			Vector3 oVector = new Vector3();
			Vector3 aVector = new Vector3();
			nVector=rz*colOz;
			oVector = rz*colAz;
			aVector = rz*colNz;
			// Only the rotation columns are replaced; translation column 3 is kept.
			pos.SetColumnVector(0,nVector);
			pos.SetColumnVector(1,oVector);
			pos.SetColumnVector(2,aVector);
		}

		private void ComputeA1toA3(Matrix44 targetMat, ref double[] joints)
		{
			// compute vw
			double UVWx = targetMat[0, 3] - ((targetMat[0, 2]) * lz4)+ (targetMat[0, 1] * ly0);
			double UVWy = 0.0;
			double UVWz = targetMat[2, 3] - ((targetMat[2, 2]) * lz4) + (targetMat[2, 1] * ly0);
			wristPoint = new Vector3(UVWx, UVWy, UVWz);
			UVWz = UVWz - (lz0 + lz1);

			// UVWy is always 0, so only |x| below EpsilonCenter triggers this error.
			if (Math.Abs(UVWx) < EpsilonCenter && Math.Abs(UVWy) < EpsilonCenter)
			{
				ComCentral.Instance.SetKinematicError("Too close to center axis!", (int)KinematicErrors.AlertCenter );
				throw new System.Exception("Kinematic error: too close to center axis");
			}

			double uvDist = Math.Sqrt(UVWx * UVWx + UVWy * UVWy);
			double vwDist = Math.Sqrt(uvDist * uvDist + UVWz * UVWz);

			// Reachable only if the shoulder–wrist distance is at least |lz2 - lz3| and no more
			// than lz2 + lz3 - EpsilonEllbow; with the fallback lengths 250 and 300 and margin 30,
			// that is 50 to 520.
			if (vwDist > lz2 + lz3 - EpsilonEllbow || vwDist < Math.Abs(lz2 - lz3))
			{
				ComCentral.Instance.SetKinematicError("Out of reach!", (int)KinematicErrors.AlertOutOfReach);
				throw new System.Exception("Kinematic error: out of reach");
			}

			// psi is the wrist elevation, and phi and delta come from the law of cosines for the
			// triangle lz2, lz3, vwDist. Example: wrist at x 300, relative z 250 gives vwDist
			// 390.5, psi 39.8°, phi 50.2° and delta 90°, so elbow up yields J1 0 and J2 90.
			double psi = Math.Asin(UVWz / vwDist);
			double gammaInner = lz3;
			double phi = Math.Acos((-gammaInner * gammaInner + vwDist * vwDist + lz2 * lz2) / (2 * vwDist * lz2));
			double delta = Math.Acos((-vwDist * vwDist + gammaInner * gammaInner + lz2 * lz2) / (2 * gammaInner * lz2));
			if (flagSymmetryEllbowUp)
			{
				joints[(int)JointNames.J1] = 90 - rad2deg * (psi + phi);
				joints[(int)JointNames.J2] = 180 - rad2deg * delta;
			}
			else
			{
				joints[(int)JointNames.J1] = 90 + rad2deg * (phi - psi);
				joints[(int)JointNames.J2] = -180 + rad2deg * delta;
			}
			// For a wrist behind the base, the solution is mirrored by negating both angles.
			if(!flagSymmetryFront)
			{
				joints[(int)JointNames.J1] *= -1;
				joints[(int)JointNames.J2] *= -1;		
			}
		}

		/// <summary>
		/// Shared static logger named after the declaring type.
		/// </summary>
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
