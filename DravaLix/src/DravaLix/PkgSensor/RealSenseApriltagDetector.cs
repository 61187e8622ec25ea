using System;
using System.Runtime.InteropServices;
using DataTypes;
using Kinematic;

namespace DravaLix.PkgSensor
{
	/// <summary>
	/// Implements an Apriltag detector, using a Realsense engine to process images. The signs of positions/rotations of the tagdetector and
	/// tags are different so the corrections matrices are also different.
	/// </summary>
	public sealed class RealsenseApriltagDetector : ApriltagDetector
	{
		/// <summary>
		/// The handle is allocated in the constructor against the shared engine. It is reset to
		/// zero on dispose, and DetectTags skips all native calls while it is zero.
		/// </summary>
		private IntPtr m_pDetector = IntPtr.Zero;
		/// <summary>
		/// Inverse of the raw camera pose at the last ResetPose. It stays identity until the
		/// constructor calls ResetPose.
		/// </summary>
		private Matrix44 m_InvInitialPose = Matrix44.Identity;
		private Matrix44 m_Correction1; // correct for differences between detector and tag positions / orientations first part
		private Matrix44 m_Correction2; // correct for differences between detector and tag positions / orientations second part
		private Matrix44 m_RobotToSensor; // robot-to-sensor correction
		private Matrix44 m_SensorToRobot; // sensor-to-robot correction
		private System.Collections.Generic.List<AprilTag> m_Tags;
		private System.Threading.Mutex m_HandleMutex;

		/// <summary>
		/// The robot in world transform.
		/// </summary>
		/// <value>
		/// The transform sensor to robot.
		/// </value>
		public override Matrix44 TransformSensorToRobot
		{
			get
			{
				return m_SensorToRobot;
			}
		}

		/// <summary>
		/// Transform a robot from the world.
		/// </summary>
		/// <value>
		/// The transform robot to sensor.
		/// </value>
		public override Matrix44 TransformRobotToSensor
		{
			get
			{
				return m_RobotToSensor;
			}
		}

		/// <summary>
		/// Reset the pose
		/// </summary>
		public void ResetPose()
		{
			m_InvInitialPose = Matrix44.inverse(GetRawPose());
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RealsenseApriltagDetector"/> class.
		/// </summary>
		/// <param name="reader">The reader with the data from XMLfile.</param>
		/// <param name="sensorName">The name of the sensor.</param>
		public RealsenseApriltagDetector(System.Xml.XmlTextReader reader, string sensorName) : base(reader, sensorName)
		{
			m_pDetector = IntPtr.Zero;
			m_InvInitialPose = Matrix44.Identity;
			m_Tags = new System.Collections.Generic.List<AprilTag>();
			bool initiallyOwned = false;
			System.Guid guid = Guid.NewGuid();
			// A new GUID names each mutex, so it only serializes calls on this instance's handle
			// and is never shared with another detector. Because it is not initially owned, every
			// use must call WaitOne first.
			m_HandleMutex = new System.Threading.Mutex(initiallyOwned, guid.ToString());

			// All six attributes X, Y, Z, A, B, C are required. A missing one gives null, and
			// float.Parse then throws. InvariantCulture makes "12.5" parse the same on any system
			// locale.
			float x = float.Parse(reader.GetAttribute("X"), System.Globalization.CultureInfo.InvariantCulture);
			float y = float.Parse(reader.GetAttribute("Y"), System.Globalization.CultureInfo.InvariantCulture);
			float z = float.Parse(reader.GetAttribute("Z"), System.Globalization.CultureInfo.InvariantCulture);
			float a = float.Parse(reader.GetAttribute("A"), System.Globalization.CultureInfo.InvariantCulture);
			float b = float.Parse(reader.GetAttribute("B"), System.Globalization.CultureInfo.InvariantCulture);
			float c = float.Parse(reader.GetAttribute("C"), System.Globalization.CultureInfo.InvariantCulture);

			Vector3 rotationSensor = new Vector3(a, b, c);
			Vector3 translationSensor = new Vector3(x, y, z);

			// Correction1 is RotZ(180) * RotY(180) * T(-TagSize/2, 0, TagSize/2), applied in that
			// order. Matrix products do not commute, so reordering gives a different pose. With
			// TagSize 160 the translation part is (-80, 0, 80).
			Matrix44 correction1RotationZ = Matrix44.Identity;
			correction1RotationZ.RotateAxisAngle(new Vector3(0, 0, 1), 180.0);
			Matrix44 correction1RotationY = Matrix44.Identity;
			correction1RotationY.RotateAxisAngle(new Vector3(0, 1, 0), 180.0);
			Matrix44 correction1Translation = Matrix44.Translation(new Vector3(-this.TagSize * 0.5, 0.0, this.TagSize * 0.5));
			m_Correction1 = correction1RotationZ * correction1RotationY * correction1Translation;
			// Correction2 is a 180 degree turn on the third ABC angle only. It is applied after
			// the detector's rotation and translation in GetTagPose.
			m_Correction2 = Matrix44.RotationABC(new Vector3(0.0, 0.0, 180));

			// Rotation first, then translation. SensorToRobot is derived as the inverse, so the
			// two always stay consistent with each other.
			m_RobotToSensor = Matrix44.RotationABC(rotationSensor) * Matrix44.Translation(translationSensor);
			m_SensorToRobot = Matrix44.inverse(m_RobotToSensor);
			m_HandleMutex.WaitOne();
			try
			{
				// TagSize is scaled by 0.001 for the native side, so a TagSize of 160 is passed as
				// 0.16. Native translations are scaled back by 1000 when read.
				m_pDetector = Apriltag_AllocateHandle(RealsenseEngine.Instance.Handle, 0.001 * this.TagSize, (int)this.TagFamily);
			}
			finally
			{
				m_HandleMutex.ReleaseMutex();
			}
			// Must come after the handle is allocated, because GetRawPose reads the camera pose
			// through m_pDetector.
			ResetPose();
		}

		/// <summary>
		/// Releases the handle.
		/// </summary>
		/// <param name="disposing">if set to <c>true</c> [disposing].</param>
		protected override void Dispose(bool disposing)
		{
			// Taking the mutex makes dispose wait for any DetectTags in progress before the native
			// handle is freed.
			m_HandleMutex.WaitOne();
			try
			{
				Apriltag_DeallocateHandle(m_pDetector);
				// Zeroing the handle makes later DetectTags calls return an empty array instead of
				// using a freed handle.
				m_pDetector = IntPtr.Zero;
			}
			finally
			{
				m_HandleMutex.ReleaseMutex();
				// Runs in finally so the base class is marked disposed even if the native call
				// throws.
				base.Dispose(disposing);
			}
		}

		private Matrix44 GetTagTranslation(int tag)
		{
			Matrix44 result = Matrix44.Identity;
			// Indices 0, 1 and 2 are x, y and z. They are written into column 3 and scaled by
			// 1000, so a native 0.25 becomes 250.
			result[0, 3] = 1000.0f * Apriltag_GetTagTranslation(m_pDetector, tag, 0);
			result[1, 3] = 1000.0f * Apriltag_GetTagTranslation(m_pDetector, tag, 1);
			result[2, 3] = 1000.0f * Apriltag_GetTagTranslation(m_pDetector, tag, 2);
			return result;
		}

		private Matrix44 GetTagRotation(int tag)
		{
			Matrix44 result = Matrix44.Identity;
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					// The native rotation is read as a row-major 3x3 with index i*3+j. For
					// example, row 1, column 2 is index 5.
					result[i, j] = Apriltag_GetTagRotation(m_pDetector, tag, i * 3 + j);
				}
			}
			return result;
		}

		private Matrix44 GetTagPose(int tag)
		{
			// Order is Correction1 * R * T * Correction2. Swapping any factor changes the
			// resulting tag pose.
			return m_Correction1 * GetTagRotation(tag) * GetTagTranslation(tag) * m_Correction2;
		}


		/// <summary>
		/// Detects the tags.
		/// </summary>
		/// <returns>A collection of detected Apriltags</returns>
		protected override System.Collections.Generic.IEnumerable<AprilTag> DetectTags()
		{
			// The mutex is taken before Clear so two concurrent calls cannot interleave on the
			// shared m_Tags list.
			m_HandleMutex.WaitOne();
			m_Tags.Clear();
			try
			{
				if (m_pDetector != IntPtr.Zero)
				{
					// If there is no valid active robot, identity is used and tag poses are not
					// moved into that robot's frame.
					Matrix44 nwInverseActiveRobot = Matrix44.Identity;
					if (KinematicsManager.Instance.IsValidRobotNr(Blackboard.Instance.ActiveRobot))
					{
						nwInverseActiveRobot = KinematicsManager.Instance.Robot(Blackboard.Instance.ActiveRobot).TransformWorldToRobot;
					}

					// Detect must run before CountTags. Tag indices 0 to numTags-1 refer to this
					// detection only.
					Apriltag_Detect(m_pDetector);
					int numTags = Apriltag_CountTags(m_pDetector);
					for (int i = 0; i < numTags; i++)
					{
						AprilTag tag = new AprilTag(Apriltag_GetTagId(m_pDetector, i), this.TagFamily, this.TagSize, nwInverseActiveRobot * GetTagPose(i) * this.TransformRobotToSensor);
						m_Tags.Add(tag);
					}
				}
				// ToArray hands out a copy, so the next call's Clear does not change what a caller
				// already holds. When the handle is zero the result is empty.
				return m_Tags.ToArray();
			}
			finally
			{
				m_HandleMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Gets the translation.
		/// </summary>
		/// <returns>The translation</returns>
		private Matrix44 GetRawTranslation()
		{
			// Scales native translations by 1000, the same factor used for tag translations.
			const float scale = 1000.0f;
			return Matrix44.Translation(new Vector3(scale * Apriltag_GetCameraTranslationX(m_pDetector), scale * Apriltag_GetCameraTranslationY(m_pDetector), scale * Apriltag_GetCameraTranslationZ(m_pDetector)));
		}

		/// <summary>
		/// Gets raw pose.
		/// </summary>
		/// <returns>Raw pose as 44matrix</returns>
		private Matrix44 GetRawPose()
		{
			// Rotation first, then translation, matching the order used for the sensor transforms.
			return GetRawRotation() * GetRawTranslation();
		}


		/// <summary>
		/// Gets the raw rotation.
		/// </summary>
		/// <returns>Raw rotation</returns>
		private Matrix44 GetRawRotation()
		{
			float qi = Apriltag_GetCameraRotationQi(m_pDetector);
			float qj = Apriltag_GetCameraRotationQj(m_pDetector);
			float qk = Apriltag_GetCameraRotationQk(m_pDetector);
			float qr = Apriltag_GetCameraRotationQr(m_pDetector);

			// normSq is fixed at 1, which assumes a unit quaternion; a non-unit input gives a
			// scaled, non-orthogonal matrix. The quaternion (0, 0, 0, 1) yields identity.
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

		// realsense wrapper dll import
		/// <summary>
		/// Allocate detector handle
		/// </summary>
		/// <param name="pEngine">The engine</param>
		/// <param name="tagSize">Int value with the size of the tag</param>
		/// <param name="family">Int value with the family of the tag</param>
		/// <returns>Returns pointer to instance</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr Apriltag_AllocateHandle(IntPtr pEngine, double tagSize, int family);
		/// <summary>
		/// Des-alocate detector handle
		/// </summary>
		/// <param name="pDetector">The detector.</param>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void Apriltag_DeallocateHandle(IntPtr pDetector);
		/// <summary>
		/// Gets the camera translation in x axes
		/// </summary>
		/// <param name="pDetector">The detector.</param>
		/// <returns>Returns x as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float Apriltag_GetCameraTranslationX(IntPtr pDetector);
		/// <summary>
		/// Gets the camera translation in y axes
		/// </summary>
		/// <param name="pDetector">The detector.</param>
		/// <returns>Returns y as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float Apriltag_GetCameraTranslationY(IntPtr pDetector);
		/// <summary>
		/// Gets the camera translation in z axes
		/// </summary>
		/// <param name="pDetector">The detector.</param>
		/// <returns>Returns z as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float Apriltag_GetCameraTranslationZ(IntPtr pDetector);
		/// <summary>
		/// Gets the camera rotation in q axes
		/// </summary>
		/// <param name="pDetector">The detector.</param>
		/// <returns>Returns qi as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float Apriltag_GetCameraRotationQi(IntPtr pDetector);
		/// <summary>
		/// Gets the camera rotation in q axes
		/// </summary>
		/// <param name="pDetector">The detector.</param>
		/// <returns>Returns qj as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float Apriltag_GetCameraRotationQj(IntPtr pDetector);
		/// <summary>
		/// Gets the camera rotation in q axes
		/// </summary>
		/// <param name="pDetector">The detector.</param>
		/// <returns>Returns qk as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float Apriltag_GetCameraRotationQk(IntPtr pDetector);
		/// <summary>
		/// Gets the camera rotation in q axes
		/// </summary>
		/// <param name="pDetector">The detector.</param>
		/// <returns>Returns qr as float</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float Apriltag_GetCameraRotationQr(IntPtr pDetector);
		/// <summary>
		/// Counts the apriltags
		/// </summary>
		/// <param name="pDetector">The detector.</param>
		/// <returns>Returns integer with number of tags</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int Apriltag_CountTags(IntPtr pDetector);
		/// <summary>
		/// Detects the in apriltag.
		/// </summary>
		/// <param name="pDetector">The pDetector.</param>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern void Apriltag_Detect(IntPtr pDetector);
		/// <summary>
		/// Gets the tag translation.
		/// </summary>
		/// <param name="pDetector">Pointer to the apriltag detection object.</param>
		/// <param name="tag">int value indicating the tag.</param>
		/// <param name="idx">int value with index.</param>
		/// <returns>Returns float with the given translation</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float Apriltag_GetTagTranslation(IntPtr pDetector, int tag, int idx);
		/// <summary>
		/// Gets the apriltag rotation.
		/// </summary>
		/// <param name="pDetector">The pDetector.</param>
		/// <param name="tag">The tag.</param>
		/// <param name="idx">The index.</param>
		/// <returns>Returns float with the given rotation</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern float Apriltag_GetTagRotation(IntPtr pDetector, int tag, int idx);
		/// <summary>
		/// Gets the apriltag identifier.
		/// </summary>
		/// <param name="pDetector">The pDetector.</param>
		/// <param name="tag">The tag.</param>
		/// <returns>Returns tag value as integer</returns>
		[DllImport("Tracking_Wrapper.dll", CallingConvention = CallingConvention.Cdecl)]
		private static extern int Apriltag_GetTagId(IntPtr pDetector, int tag);
	}
}
