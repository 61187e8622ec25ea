/*
 * Holds pose and joint state for an eight-axis robot. Init sets the name, type and a default pose,
 * then reads lz0, lx0, ly0 and per-axis software limits from an XML file. If reading fails for any
 * reason, it falls back to built-in values and then zeroes all joints through SetJoints.
 * SetPosition stores the requested pose with its diagonal forced to the same fixed orientation
 * that Init uses. SetJoints copies joint values with no limit checks.
 */
using log4net;
using System;
using System.Reflection;

using DataTypes;
using System.Xml;

namespace Kinematic
{
	public class RobotKinematicWireRobot : RobotKinematic
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		#region Constructor / Destructor
		public RobotKinematicWireRobot() : base()
		{
			// jointMaxVelocities has nine entries, one more than nrOfAxis, and every one of them
			// is set to 1000.
			nrOfAxis = 8;
			lastPos = new Matrix44();
			lastJoints = new double[nrOfAxis];
			lastJointVel = new double[nrOfAxis];
			minMaxValues = new double[8, 2];
			jointMaxVelocities = new double[9];
			jointMaxVelocities[0] = 1000.0;
			jointMaxVelocities[1] = 1000.0;
			jointMaxVelocities[2] = 1000.0;
			jointMaxVelocities[3] = 1000.0;
			jointMaxVelocities[4] = 1000.0;
			jointMaxVelocities[5] = 1000.0;
			jointMaxVelocities[6] = 1000.0;
			jointMaxVelocities[7] = 1000.0;
			jointMaxVelocities[8] = 1000.0;


			// rest in Init -method
		}
		~RobotKinematicWireRobot()
		{
		}
		public virtual void Dispose()
		{
		}
		#endregion
		
		private float lz0;
		private float ly0;
		private float lx0;


		/// <summary>
		/// Initialization of the Kinematic
		/// </summary>
		/// <param name="name">Name of the kinematic</param>
		/// <param name="type">Type of the kinematic as string</param>
		/// <param name="path">Path of the robot files</param>
		public override void Init(string name, string type, string path)
		{
			RobotName = name;
			RobotType = type;
			// Stays all zeros. Passing it to SetJoints at the end of Init resets every axis to 0.
			double[] joints = new double[8];
			string robotName = "";

			// init of position
			lastPos[0, 0] = 1.0f;
			// Diagonal 1, -1, -1 turns the Y and Z axes around.
			lastPos[1, 1] = -1.0f;
			lastPos[2, 2] = -1.0f;
			lastPos[0, 3] = 0f;
			lastPos[1, 3] = 0f;
			lastPos[2, 3] = 5000f;

			// read min max software values
			# region parse ini file
			try
			{
				using (XmlTextReader xmlRdr = new XmlTextReader(path))
				{
					// With no resolver, the reader does not load external resources such as DTDs
					// that the file refers to.
					xmlRdr.XmlResolver = null;
					xmlRdr.MoveToContent();
					while (xmlRdr.Read())
					{
						if (xmlRdr.NodeType == XmlNodeType.Element)
						{
							if (xmlRdr.Name == "INFO")
							{
								robotName = xmlRdr.GetAttribute("NAME");
							}
							else if (xmlRdr.Name == "Kinematic")
							{
								// Invariant culture keeps '.' as the decimal separator whatever
								// the system locale is. A missing attribute makes float.Parse
								// throw, which sends control to the fallback in the catch block.
								lz0 = float.Parse(xmlRdr.GetAttribute("lz0"), System.Globalization.CultureInfo.InvariantCulture);
								lx0 = float.Parse(xmlRdr.GetAttribute("lx0"), System.Globalization.CultureInfo.InvariantCulture);
								ly0 = float.Parse(xmlRdr.GetAttribute("ly0"), System.Globalization.CultureInfo.InvariantCulture);
							}
							else if (xmlRdr.Name == "SoftwareMinMax")
							{
								// Row i holds axis i+1, with column 0 as the minimum and column 1
								// as the maximum.
								minMaxValues[0, 0] = float.Parse(xmlRdr.GetAttribute("A1Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[0, 1] = float.Parse(xmlRdr.GetAttribute("A1Max"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[1, 0] = float.Parse(xmlRdr.GetAttribute("A2Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[1, 1] = float.Parse(xmlRdr.GetAttribute("A2Max"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[2, 0] = float.Parse(xmlRdr.GetAttribute("A3Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[2, 1] = float.Parse(xmlRdr.GetAttribute("A3Max"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[3, 0] = float.Parse(xmlRdr.GetAttribute("A4Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[3, 1] = float.Parse(xmlRdr.GetAttribute("A4Max"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[4, 0] = float.Parse(xmlRdr.GetAttribute("A5Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[4, 1] = float.Parse(xmlRdr.GetAttribute("A5Max"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[5, 0] = float.Parse(xmlRdr.GetAttribute("A6Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[5, 1] = float.Parse(xmlRdr.GetAttribute("A6Max"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[6, 0] = float.Parse(xmlRdr.GetAttribute("A7Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[6, 1] = float.Parse(xmlRdr.GetAttribute("A7Max"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[7, 0] = float.Parse(xmlRdr.GetAttribute("A8Min"), System.Globalization.CultureInfo.InvariantCulture);
								minMaxValues[7, 1] = float.Parse(xmlRdr.GetAttribute("A8Max"), System.Globalization.CultureInfo.InvariantCulture);
							}
						}
					}

					xmlRdr.Close();

					log.InfoFormat("Robot ini file for {0} read", robotName);
				}
			}
			catch (System.Exception e)
			{
				log.ErrorFormat("Could not read robot ini file - using standard values ({0})", e.Message);

				// Limits that were parsed before the exception are kept. Only axis 1 gets fallback
				// limits, and the new lastPos keeps whatever diagonal Matrix44's constructor gives
				// it, not the 1, -1, -1 set above.
				lz0 = 5000;
				lx0 = 9000;
				ly0 = 6000;
				lastPos = new Matrix44();
				lastPos[0, 3] = 0f;
				lastPos[1, 3] = 0f;
				lastPos[2, 3] = 4500f;

				minMaxValues[0, 0] = -2000.0;
				minMaxValues[0, 1] = 2000.0;
			}
			# endregion


			// move to default position
			SetJoints(joints, false);
		}


		public override void SetJoints(double[] j, bool flagCheckJoints)
		{
			// Reads the first eight entries of j, so a shorter array throws
			// IndexOutOfRangeException.
			for (int i = 0; i < nrOfAxis; i++)
				lastJoints[i] = j[i];
		}


		public override void SetPosition(Matrix44 pos, double[] joints)
		{
			// The rotation part of pos is replaced by the fixed 1, -1, -1 diagonal, so only the
			// translation and off-diagonal entries come from pos.
			lastPos = new Matrix44(pos);
			lastPos[0, 0] = 1.0f;
			lastPos[1, 1] = -1.0f;
			lastPos[2, 2] = -1.0f;
		}

		void ForwardKin(double[] joints, ref Matrix44 result)
		{
		}

		void InverseKin(Matrix44 pos, ref double[] joints)
		{
		}
	}
}
