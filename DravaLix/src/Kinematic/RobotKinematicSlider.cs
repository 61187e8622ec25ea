/*
 * Turns pose changes of a four-wheeled platform into angle increments for its four wheel axes.
 * SetPosition takes the difference between the requested Matrix44 and lastPos, rotates the planar
 * part by the mean of the old and new angle, and adds increments for forward, sideways and turning
 * motion to lastJoints. SetJoints overwrites lastJoints directly. Both call the base
 * ComputeJointVel before lastJoints changes, and lastPos[2,3] stays at platformHeight throughout.
 */
using log4net;
using System;
using System.Reflection;

using DataTypes;

namespace Kinematic
{
	public class RobotKinematicSlider : RobotKinematic
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private float wheelRadius = 52.5f;
		private float platformHeight = 160f;

		#region Constructor / Destructor
		public RobotKinematicSlider() : base()
		{

			nrOfAxis = 4;
			lastPos = new Matrix44();
			lastPos[2, 3] = platformHeight;
			lastJoints = new double[4];
			lastJointVel = new double[6];
			minMaxValues = new double[4, 2];
			jointMaxVelocities = new double[9];
		}
		~RobotKinematicSlider()
		{
		}
		public virtual void Dispose()
		{
		}
		#endregion


		public override void Init(string name, string type, string path)
		{
			lastPos = new Matrix44();
			lastPos[2, 3] = platformHeight;
		}

		public override void SetJoints(double[] j, bool flagCheckJoints)
		{
			ComputeJointVel(lastJoints, j);
			for (int i = 0; i < nrOfAxis; i++)
				lastJoints[i] = j[i];

		}

		public override void SetPosition(Matrix44 pos, double[] joints)
		{
			double px = pos[0, 3] - lastPos[0, 3];
			double py;
			double pz;
			double ry;
			double rx;

			// Sideways change with its sign flipped; it is used only to add a turning share to
			// dry.
			double dx = -1 * (pos[1, 3] - lastPos[1, 3]);
			py = pos[2, 3] - lastPos[2, 3];
			lastPos[2, 3] = platformHeight;

			rx = 0;
			ry = 0;
			pz = 0;
			pos.MatrixToABC(ref pz, ref ry, ref rx);
			double ryLast = 0;
			double rxLast = 0;
			double rzLast = 0;
			lastPos.MatrixToABC(ref rzLast, ref rxLast, ref ryLast);
			// Copies pos into lastPos except entry [2,3], so the stored height stays at
			// platformHeight.
			for (int i = 0; i < 3; i++)
				for (int j = 0; j < 4; j++)
					if (i != 2 || j != 3)
						lastPos[i, j] = pos[i, j];
			double dry = pz - rzLast;
			dry += 0.3 * dx;

			double phi = 0.5 * (pz + rzLast);
			Vector3 vec_offset = new Vector3(px, py, 0);
			vec_offset.RotateZDeg(-phi);
			px = vec_offset.x;
			py = vec_offset.y;

			try
			{
				RobotState newState = new RobotState();
				double cParam = 6.282 * wheelRadius;
				// With cParam = 6.282 * 52.5 = 329.805, px = 329.805 gives -360 added to every
				// axis.
				double secur = -360 * (px / cParam);
				for (int axis = 0; axis < 4; axis++)
					newState.axis[axis] += secur;

				double dyam = 360 * (py / cParam);
				newState.axis[0] -= dyam;
				newState.axis[1] += dyam;
				newState.axis[2] -= dyam;
				newState.axis[3] += dyam;

				double modulation = 200;
				// This reduces to dry * 6.282 * 200 / cParam, so dry = 1 gives about 3.81 per
				// axis, applied with signs +, -, -, + to axes 0 to 3.
				double dryam = 360 * (dry * (6.282 * modulation) / 360 / cParam);
				newState.axis[0] += dryam;
				newState.axis[1] -= dryam;
				newState.axis[2] -= dryam;
				newState.axis[3] += dryam;

				double[] tempJoints = new double[6];
				for (int i = 0; i < nrOfAxis; i++)
					tempJoints[i] = lastJoints[i] + newState.axis[i];

				ComputeJointVel(lastJoints, tempJoints);

				for (int i = 0; i < nrOfAxis; i++)
				{
					lastJointVel[i] *= 0.6;
					lastJoints[i] = tempJoints[i];
				}
			}
			catch (System.Exception e)
			{
				log.Debug(e.Message);  // at least show error messages
			}
		}
	}
}
