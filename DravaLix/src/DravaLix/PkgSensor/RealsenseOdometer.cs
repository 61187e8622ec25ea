using System;
using System.Runtime.InteropServices;
using DataTypes;
using System.Xml;

namespace DravaLix.PkgSensor
{
	/// <summary>
	/// Class for Realsense odometry
	/// </summary>
	public sealed class RealsenseOdometer : Odometer
	{
		private IntPtr m_pHandle;
		/// <summary>
		/// Inverse of the raw pose at the last ResetPose. Multiplying it into every tick makes
		/// positions relative to the reset point.
		/// </summary>
		private Matrix44 m_InvInitialPose = Matrix44.Identity;
		private Matrix44 m_RobotToSensor; // robot-to-sensor transform
		private Matrix44 m_SensorToRobot; // sensor-to-robot transform
		private Multimedia.Timer m_Timer;

		/// <summary>
		/// Reset the pose
		/// </summary>
		public void ResetPose()
		{
			// UpdatePose is called first so the stored reference uses fresh native values rather
			// than those from the last tick.
			T200_UpdatePose(m_pHandle);
			m_InvInitialPose = Matrix44.inverse(GetRawPose());
		}

		/// <summary>
		/// Gets the raw translation.
		/// </summary>
		/// <returns>The Translation raw</returns>
		private Matrix44 GetRawTranslation()
		{
			// Scales native translation by 1000, so 0.5 becomes 500.
			const float scale = 1000.0f;
			return Matrix44.Translation(new Vector3(scale * T200_GetTranslationX(m_pHandle), scale * T200_GetTranslationY(m_pHandle), scale * T200_GetTranslationZ(m_pHandle)));
		}


		/// <summary>
		/// Gets the raw rotation.
		/// </summary>
		/// <returns>The raw rotation</returns>
		private Matrix44 GetRawRotation()
		{
			float qi = T200_GetRotationQi(m_pHandle);
			float qj = T200_GetRotationQj(m_pHandle);
			float qk = T200_GetRotationQk(m_pHandle);
			float qr = T200_GetRotationQr(m_pHandle);

			// normSq is fixed at 1, which assumes a unit quaternion from the device. The
			// quaternion (0, 0, 0, 1) yields identity.
			float normSq = 1.0f;
			Matrix44 result = Matrix44.Identity;

			result[0, 0] = 1.0f - 2.0f * normSq * (qj * qj + qk * qk);
			result[0, 1] = 2.0f * normSq * (qi * qj - qk * qr);
			result[0, 2] = 2.0f * normSq * (qi * qk + qj * qr);
			result[1, 0] = 2.0f * normSq * (qi * qj + qk * qr);
			result[1, 1] = 1.0f - 2.0f * normSq * (qi * qi + qk * qk);
			result[1, 2] = 2.0f * normSq * (qj * qk - qi * qr);
			result[2, 0] = 2.0f * normSq * (qi * qk - qj * qr);
			result[2, 1] = 2.0f * normSq * (qj * qk + qi * qr);
			result[2, 2] = 1.0f - 2.0f * normSq * (qi * qi + qj * qj);

			return result;
		}

		/// <summary>
		/// Gets the raw pose.
		/// </summary>
		/// <returns>The Matrix raw pose.</returns>
		private Matrix44 GetRawPose()
		{
			// Rotation first, then translation. OnTick and ResetPose must use this same order for
			// the reset to cancel out.
			return GetRawRotation() * GetRawTranslation();
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="RealsenseOdometer"/> class.
		/// </summary>
		/// <param name="reader">The reader.</param>
		/// <param name="name">The name.</param>
		/// <param name="offset">The offset for the positioning.</param>
		/// <param name="rotation">The rotation of the sensor.</param>
		/// <param name="trailResolution">The trail resolution in mm.</param>
		/// <param name="maxTrailLength">The maximum trail length in mm.</param>
		/// <param name="trailRed">The trail red value, red component.</param>
		/// <param name="trailGreen">The trail green value, green component.</param>
		/// <param name="trailBlue">The trail blue value, blue component.</param>
		public RealsenseOdometer(XmlTextReader reader, string name, Vector3 offset, Vector3 rotation, float trailResolution, float maxTrailLength, float trailRed, float trailGreen, float trailBlue) :
			base(name, trailResolution, maxTrailLength, trailRed, trailGreen, trailBlue)
		{
			// Defaults apply when an attribute is absent: everything is enabled except map
			// preservation.
			bool enableMapping = true;
			bool enablePoseJumping = true;
			bool enableDynamicCalibration = true;
			bool enableRelocalization = true;
			bool enableMapPreservation = false;

			string strEnableMapping = reader.GetAttribute("EnableMapping");
			// A present attribute must parse with bool.Parse, which accepts "true" or "false" in
			// any case. Any other text throws FormatException.
			if (strEnableMapping != null) { enableMapping = bool.Parse(strEnableMapping); }
			string strEnablePoseJumping = reader.GetAttribute("EnablePoseJumping");
			if (strEnablePoseJumping != null) { enablePoseJumping = bool.Parse(strEnablePoseJumping); }
			string strEnableDynamicCalibration = reader.GetAttribute("EnableDynamicCalibration");
			if (strEnableDynamicCalibration != null) { enableDynamicCalibration = bool.Parse(strEnableDynamicCalibration); }
			string strEnableRelocalization = reader.GetAttribute("EnableRelocalization");
			if (strEnableRelocalization != null) { enableRelocalization = bool.Parse(strEnableRelocalization); }
			string strEnableMapPreservation = reader.GetAttribute("EnableMapPreservation");
			if (strEnableMapPreservation != null) { enableMapPreservation = bool.Parse(strEnableMapPreservation); }

			// Offset and rotation come from the caller, not from the reader. SensorToRobot is
			// derived as the inverse.
			m_RobotToSensor = Matrix44.RotationABC(rotation) * Matrix44.Translation(offset);
			m_SensorToRobot = Matrix44.inverse(m_RobotToSensor);
			m_Timer = new Multimedia.Timer();
			m_Timer.Mode = Multimedia.TimerMode.Periodic;
			// A periodic tick every 50 ms gives 20 pose updates per second at 1 ms timer
			// resolution.
			m_Timer.Period = 50;
			m_Timer.Resolution = 1;
			m_Timer.Tick += new System.EventHandler(OnTick);
			// Device index 0 is always used, with the mapping flags read above.
			m_pHandle = T200_AllocateHandle(RealsenseEngine.Instance.Handle, 0, enableMapping, enablePoseJumping, enableDynamicCalibration, enableRelocalization, enableMapPreservation);
			// Pose must be enabled and the reference pose taken before the timer starts, so the
			// first tick already has a valid handle and reset point.
			T200_EnablePose(m_pHandle);
			ResetPose();
			m_Timer.Start();
		}

		private void OnTick(object sender, System.EventArgs e)
		{
			T200_UpdatePose(m_pHandle);
			// Position is raw * invInitial * RobotToSensor. Right after a reset, raw * invInitial
			// is identity, so the position equals RobotToSensor.
			SetPosition(GetRawPose() * m_InvInitialPose * this.TransformRobotToSensor);
		}

		/// <inheritdoc/>
		protected override void Dispose(bool disposing)
		{
			if (!this.IsDisposed)
			{
				if (disposing)
				{
					m_Timer.Stop();
				}
				T200_DisablePose(m_pHandle);
				T200_DeallocateHandle(m_pHandle);
			}
			base.Dispose(disposing);
		}

		/// <inheritdoc/>
		public override Matrix44 TransformSensorToRobot
		{
			get { return m_SensorToRobot; }
		}

		/// <inheritdoc/>
		public override Matrix44 TransformRobotToSensor
		{
			get { return m_RobotToSensor; }
		}

		#region realsense wrapper dll import functions
		/// <summary>
		/// Allocates the instance pointer handle.
		/// </summary>
		/// <param name="pEngine">pointer to engine to allocate.</param>
		/// <param name="deviceIndex">The device index.</param>
		/// <param name="bEnableMapping">if set to <c>true</c> [b enable mapping].</param>
		/// <param name="bEnablePoseJumping">if set to <c>true</c> [b enable pose jumping].</param>
		/// <param name="bEnableDynamicCalibration">if set to <c>true</c> [b enable dynamic calibration].</param>
		/// <param name="bEnableRelocalization">if set to <c>true</c> [b enable relocalization].</param>
		/// <param name="bEnableMapPreservation">if set to <c>true</c> [b enable map preservation].</param>
		/// <returns>Returns pointer IntPtr</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr T200_AllocateHandle(IntPtr pEngine,int deviceIndex, bool bEnableMapping, bool bEnablePoseJumping, bool bEnableDynamicCalibration, bool bEnableRelocalization, bool bEnableMapPreservation);
		/// <summary>
		/// Deallocates the T200 instance pointer.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void T200_DeallocateHandle(IntPtr pHandle);
		/// <summary>
		/// Enables the pose.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void T200_EnablePose(IntPtr pHandle);
		/// <summary>
		/// Disables the pose.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void T200_DisablePose(IntPtr pHandle);
		/// <summary>
		/// Updates the pose.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern bool T200_UpdatePose(IntPtr pHandle);
		/// <summary>
		/// Gets the translation x.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		/// <returns>Returns x value of translation as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float T200_GetTranslationX(IntPtr pHandle);
		/// <summary>
		/// Gets the translation y.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		/// <returns>Returns y value of translation as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float T200_GetTranslationY(IntPtr pHandle);
		/// <summary>
		/// Gets the translation z.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		/// <returns>Returns z value of translation as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float T200_GetTranslationZ(IntPtr pHandle);
		/// <summary>
		/// Gets the rotation q value i.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		/// <returns>Returns i value of rotation as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float T200_GetRotationQi(IntPtr pHandle);
		/// <summary>
		/// Gets the rotation q value j.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		/// <returns>Returns j value of rotation as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float T200_GetRotationQj(IntPtr pHandle);
		/// <summary>
		/// Gets the rotation q value k.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		/// <returns>Returns k value of rotation as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float T200_GetRotationQk(IntPtr pHandle);
		/// <summary>
		/// Gets the rotation q value r.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		/// <returns>Returns r value of rotation as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float T200_GetRotationQr(IntPtr pHandle);
		/// <summary>
		/// Gets the T200 tracker confidence.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		/// <returns>Returns the tracker confidence as uint</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern uint T200_GetTrackerConfidence(IntPtr pHandle);
		/// <summary>
		/// Gets the mapper confidence.
		/// </summary>
		/// <param name="pHandle">The pointer handle.</param>
		/// <returns>Returns the mapper position confidence value</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern uint T200_GetMapperConfidence(IntPtr pHandle);
		#endregion
	}
}
